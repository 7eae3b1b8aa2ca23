/*
 * Drives the server through a hub connection with generated PDFs and checks the replies it sends
 * back. The tests cover opening from base64, data URIs or a local path, failure on bytes that are
 * not a PDF, page content, search progress and cancellation, save and print fetches, embedded
 * fonts sent inline or served as static files, and image extraction. Each test makes its own
 * connection, and OpenAsync sends a document and reads off ReceiveInfo before the test goes on.
 */
using System.Net;
using CaldaTra.Messages;
using Newtonsoft.Json.Linq;

namespace CaldaTra.Tests;

/// <summary>
/// Shares the server fixture with the other tests of this collection, which run one after another
/// rather than in parallel.
/// </summary>
[Collection("server")]
public class DocumentTests(ServerFixture server)
{
    /// <summary>
    /// Page one has two lines and page two has one. "hello" appears once on each page, as "Hello"
    /// on the first and "hello" on the second, which the search tests rely on.
    /// </summary>
    private static readonly byte[] TwoPages = TestPdfs.Text("Hello world\nsecond line", "Page two says hello again");

    private async Task<HubClient> OpenAsync(byte[] pdf, bool remote = false)
    {
        var client = await server.ConnectAsync(remote);
        await client.Send("SendOpen", new SendOpenMessage { Data = TestPdfs.Base64(pdf) });
        client.Next("ReceiveInfo");
        return client;
    }

    /// <summary>
    /// The same bytes open as bare base64 and as data URIs with either media type. Each time the
    /// server reports the title, two pages and type "PDF".
    /// </summary>
    [Fact]
    public async Task OpensBase64DataInEachForm()
    {
        await using var client = await server.ConnectAsync();
        var base64 = TestPdfs.Base64(TwoPages);
        foreach (var data in new[] { base64, "data:application/pdf;base64," + base64, "data:application/octet-stream;base64," + base64 })
        {
            await client.Send("SendOpen", new SendOpenMessage { Data = data });
            var info = client.Next("ReceiveInfo");
            Assert.Equal("Test document", (string?)info["title"]);
            Assert.Equal(2, (int)info["totalPages"]!);
            Assert.Equal("PDF", (string?)info["docType"]);
            // The embedded-font reply that follows each open names the connection id as its
            // documentId.
            Assert.Equal(client.Connection.ConnectionId, (string?)client.Next("ReceiveEmbeddedFontIds")["documentId"]);
        }
    }

    /// <summary>
    /// A local path opens on a local connection. A remote connection is refused unless the
    /// DisableFilePathAccessSecurityCheck setting is on, here only inside the using scope of
    /// Settings.
    /// </summary>
    [Fact]
    public async Task OpensALocalFilePathAndRefusesOneFromAnotherMachine()
    {
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, TwoPages);
        await using (var local = await server.ConnectAsync())
        {
            await local.Send("SendOpen", new SendOpenMessage { FilePath = path });
            Assert.Equal(2, (int)local.Next("ReceiveInfo")["totalPages"]!);
        }
        await using (var remote = await server.ConnectAsync(remote: true))
        {
            await Assert.ThrowsAnyAsync<Exception>(() => remote.Send("SendOpen", new SendOpenMessage { FilePath = path }));
            using (new Settings(config => config["DisableFilePathAccessSecurityCheck"] = true))
            {
                await remote.Send("SendOpen", new SendOpenMessage { FilePath = path });
                remote.Next("ReceiveInfo");
            }
        }
    }

    /// <summary>
    /// Bytes that are not a PDF give ReceiveFailedToOpen followed by a message box with a fixed
    /// description.
    /// </summary>
    [Fact]
    public async Task BytesThatAreNoPdfFailToOpen()
    {
        await using var client = await server.ConnectAsync();
        await client.Send("SendOpen", new SendOpenMessage { Data = Convert.ToBase64String("not a pdf"u8.ToArray()) });
        client.Next("ReceiveFailedToOpen");
        Assert.Equal("The file cannot be opened.", (string?)client.Next("ReceiveMessageBoxShow")["description"]);
    }

    /// <summary>
    /// Asking for five pages returns only the two that exist. On page one the letters arrive merged
    /// into words: a word after a space keeps its leading space, and the first word of the second
    /// line has none.
    /// </summary>
    [Fact]
    public async Task PagesComeWithTheirTextMergedIntoWords()
    {
        await using var client = await OpenAsync(TwoPages);
        await client.Send("SendGetPages", new GetPagesMessage { FirstPage = 0, NumPages = 5 });
        var pages = (JArray)client.Next("ReceivePagesRequested")["pages"]!;
        Assert.Equal(2, pages.Count);
        var texts = pages[0]["shapes"]!["added"]!.Select(s => (string?)s["text"]).ToList();
        Assert.Equal(["Hello", " world", "second", " line"], texts);
    }

    /// <summary>
    /// A search sends one status per page. Page one's status is InProgress with its "Hello" hit,
    /// because the search ignores case by default, and page two's status is Finished.
    /// </summary>
    [Fact]
    public async Task SearchReportsEachPageAndTheHits()
    {
        await using var client = await OpenAsync(TwoPages);
        await client.Send("SendSearch", new SearchMessage { Query = "hello" });
        var first = client.Next("ReceiveSearchStatus");
        var last = client.Next("ReceiveSearchStatus");
        Assert.Equal((int)Status.InProgress, (int)first["status"]!);
        Assert.Equal("Hello", (string?)first["hits"]![0]!["previewMatch"]);
        Assert.Equal((int)Status.Finished, (int)last["status"]!);
        var hit = last["hits"]!.Single();
        Assert.Equal("2", (string?)hit["pageLabel"]);
        // The preview before the match holds the page text up to it, here all 14 characters of
        // "Page two says ".
        Assert.Equal("Page two says ", (string?)hit["previewBefore"]);
        Assert.Equal(" again", (string?)hit["previewAfter"]);

        // With case-sensitive search, page one's "Hello" no longer matches and only page two's
        // "hello" is found.
        await client.Send("SendSearch", new SearchMessage { Query = "hello", CaseSensitive = true });
        Assert.Empty(client.Next("ReceiveSearchStatus")["hits"]!);
        Assert.Single(client.Next("ReceiveSearchStatus")["hits"]!);
    }

    /// <summary>
    /// The line break after "Widgets" comes back as a space, as previewAfter shows. So the
    /// character after the match is not a letter or digit, and the whole-word search accepts the
    /// hit.
    /// </summary>
    [Fact]
    public async Task AWholeWordSearchFindsAWordAtALineEnd()
    {
        await using var client = await OpenAsync(TestPdfs.Text("Invoice for Alpine Widgets\nTotal due 4200 EUR"));
        await client.Send("SendSearch", new SearchMessage { Query = "widgets", WholeWords = true });
        var hit = client.Next("ReceiveSearchStatus")["hits"]!.Single();
        Assert.Equal("Widgets", (string?)hit["previewMatch"]);
        Assert.Equal(" Total due 4200 EUR", (string?)hit["previewAfter"]);
    }

    /// <summary>
    /// The search and the cancel are sent while the open of a 300-page document is still being
    /// handled. ReceiveInfo arrives first, then a single status reporting Cancelled.
    /// </summary>
    [Fact]
    public async Task ASearchCancelledWhileItWaitsReportsCancelled()
    {
        await using var client = await server.ConnectAsync();
        // The open of a long document keeps the worker busy while the search waits behind it.
        await client.Send("SendOpen", new SendOpenMessage { Data = TestPdfs.Base64(TestPdfs.Text(Enumerable.Repeat("words to search", 300).ToArray())) });
        await client.Send("SendSearch", new SearchMessage { Query = "search" });
        await client.Send("SendCancelSearch");
        client.Next("ReceiveInfo");
        Assert.Equal((int)Status.Cancelled, (int)client.Next("ReceiveSearchStatus")["status"]!);
    }

    /// <summary>
    /// Six requests each answer a ReceiveFetched, in the order sent, with the event name and the
    /// unchanged document as a data URI. Both flatten variants report "flatten".
    /// </summary>
    [Fact]
    public async Task SaveSaveAsEmailAndPrintSendTheDocument()
    {
        await using var client = await OpenAsync(TwoPages);
        var dataUri = "data:application/pdf;base64," + TestPdfs.Base64(TwoPages);
        await client.Send("SendSave");
        await client.Send("SendSaveAs", new SaveAsMessage());
        await client.Send("SendSaveAs", new SaveAsMessage { Flatten = true });
        await client.Send("SendSaveAs", new SaveAsMessage { Flatten = true, ForPrint = true });
        await client.Send("SendSaveOnExit");
        await client.Send("SendEmail");
        foreach (var eventName in new[] { "save", "saveas", "flatten", "flatten", "saveonexit", "email" })
        {
            var fetched = client.Next("ReceiveFetched");
            Assert.Equal(eventName, (string?)fetched["event"]);
            Assert.Equal(dataUri, (string?)fetched["data"]);
        }
        await client.Send("SendPrint");
        var print = client.Next("ReceivePrintDocument");
        // The document has two pages and endPage is 1, so the print reply gives the last page as a
        // zero-based index.
        Assert.Equal(1, (int)print["endPage"]!);
        Assert.Equal(dataUri, (string?)print["data"]);
    }

    /// <summary>
    /// The generated document has a single embedded font. Its bytes come back beginning with the
    /// TrueType signature 00 01 00 00, and an unknown id gives an error string instead.
    /// </summary>
    [Fact]
    public async Task EmbeddedFontsAreListedAndSentOverTheHub()
    {
        await using var client = await server.ConnectAsync();
        await client.Send("SendOpen", new SendOpenMessage { Data = TestPdfs.Base64(TestPdfs.EmbeddedFontAndImage()) });
        var font = client.Next("ReceiveEmbeddedFontIds")["fonts"]!.Single();
        Assert.Equal("DejaVuSans", (string?)font["baseName"]);

        await client.Send("SendGetEmbeddedFont", new GetEmbeddedFontMessage { FontId = (string)font["id"]! });
        var bytes = Convert.FromBase64String((string)client.Next("ReceiveEmbeddedFont")["base64Woff"]!);
        Assert.Equal(new byte[] { 0, 1, 0, 0 }, bytes[..4]);
        await client.Send("SendGetEmbeddedFont", new GetEmbeddedFontMessage { FontId = "missing" });
        Assert.Equal("not_found_or_unsupported", (string?)client.Next("ReceiveEmbeddedFont")["error"]);
    }

    /// <summary>
    /// With static delivery, fonts.css and each font file are served under a folder named after the
    /// connection id. The folder stops being served once the connection closes.
    /// </summary>
    [Fact]
    public async Task StaticFontDeliveryServesFilesWhileTheConnectionLives()
    {
        using var settings = new Settings(config => config["EmbeddedFonts"] = new JObject { ["Delivery"] = "Static" });
        var client = await server.ConnectAsync();
        await client.Send("SendOpen", new SendOpenMessage { Data = TestPdfs.Base64(TestPdfs.EmbeddedFontAndImage()) });
        var id = (string)client.Next("ReceiveEmbeddedFontIds")["fonts"]![0]!["id"]!;
        var folder = $"/fonts/doc-{client.Connection.ConnectionId}/";
        var http = server.Http();
        // The stylesheet declares a font-family named after the font id, and the matching .woff
        // file answers 200.
        Assert.Contains($"font-family: \"{id}\"", await http.GetStringAsync(folder + "fonts.css"));
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync(folder + id + ".woff")).StatusCode);

        // The connection is disposed here explicitly rather than at scope end. The loop then polls
        // up to 50 times, 100 ms apart (about five seconds), until fonts.css answers 404.
        await client.DisposeAsync();
        var status = HttpStatusCode.OK;
        for (int i = 0; i < 50 && status != HttpStatusCode.NotFound; i++, await Task.Delay(100))
        {
            status = (await http.GetAsync(folder + "fonts.css")).StatusCode;
        }
        Assert.Equal(HttpStatusCode.NotFound, status);
    }

    /// <summary>
    /// The image shape's name from the page content is what ExtractImage looks up.
    /// </summary>
    [Fact]
    public async Task ExtractImageLaunchesTheImageAsPngOrJpeg()
    {
        await using var client = await OpenAsync(TestPdfs.EmbeddedFontAndImage());
        await client.Send("SendGetPages", new GetPagesMessage { FirstPage = 0, NumPages = 1 });
        var image = client.Next("ReceivePagesRequested")["pages"]![0]!["shapes"]!["added"]!.Single(s => (string?)s["type"] == "ImageShape");
        // PNG with Serialize set launches for saving as name.png, and the data starts with the PNG
        // signature 137 80 78 71.
        await client.Send("ExtractImage", new ExtractImageMessage { Name = (string)image["name"]!, Format = ImageFormat.Png, Serialize = true });
        var launch = client.Next("ReceiveLaunchFile");
        Assert.Equal((string)image["name"]! + ".png", (string?)launch["filename"]);
        Assert.Equal((int)FileLaunchType.Save, (int)launch["launchType"]!);
        Assert.Equal(new byte[] { 137, 80, 78, 71 }, Convert.FromBase64String((string)launch["base64Data"]!)[..4]);

        // JPEG without Serialize returns data that starts with the JPEG start-of-image bytes FF D8
        // FF.
        await client.Send("ExtractImage", new ExtractImageMessage { Name = (string)image["name"]!, Format = ImageFormat.Jpeg });
        Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF }, Convert.FromBase64String((string)client.Next("ReceiveLaunchFile")["base64Data"]!)[..3]);
    }
}
