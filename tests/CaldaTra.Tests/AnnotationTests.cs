/*
 * Exercises the server's annotation messages over a hub connection and checks the replies. Each
 * hub test opens a generated one-page PDF, loads its first page, sends annotation messages and
 * reads the next "ReceiveUpdated" payload to see which shapes carry a given uid and what text they
 * show. Undo is checked after updates, deletions, additions and flattening. A second class calls
 * MarkupAppearances directly to check how it caches opened appearance documents and how often it
 * asks for a source to be rendered.
 */
using CaldaTra.Messages;
using CaldaTra.Server;
using Newtonsoft.Json.Linq;

namespace CaldaTra.Tests;

/// <summary>
/// Tests in one xUnit collection run one after another, not in parallel, so these tests do not
/// interleave on the shared ServerFixture.
/// </summary>
[Collection("server")]
public class AnnotationTests(ServerFixture server)
{
    /// <summary>
    /// A one-page PDF whose only text is "Approved", which is what a stamp built from it is
    /// expected to show on the page.
    /// </summary>
    private static readonly byte[] Stamp = TestPdfs.Text("Approved");

    /// <summary>
    /// Connects, with remote passed to ConnectAsync, opens a one-page document and requests page 0,
    /// reading off the ReceiveInfo and ReceivePagesRequested replies before handing the client
    /// back.
    /// </summary>
    private async Task<HubClient> OpenAsync(bool remote = false)
    {
        var client = await server.ConnectAsync(remote);
        await client.Send("SendOpen", new SendOpenMessage { Data = TestPdfs.Base64(TestPdfs.Text("Annotated page")) });
        client.Next("ReceiveInfo");
        await client.Send("SendGetPages", new GetPagesMessage { FirstPage = 0, NumPages = 1 });
        client.Next("ReceivePagesRequested");
        return client;
    }

    /// <summary>
    /// Takes the text of every added shape on the first page of an update whose uid matches. An
    /// empty list means the annotation no longer shows, and one entry means exactly one shape
    /// carries that uid.
    /// </summary>
    private static List<string?> Texts(JToken updated, string uid) =>
        updated["pages"]![0]!["shapes"]!["added"]!.Where(s => (string?)s["uid"] == uid).Select(s => (string?)s["text"]).ToList();

    /// <summary>
    /// A Text-subtype markup at a fixed rectangle; its contents are what Texts is expected to
    /// return for its uid.
    /// </summary>
    private static MarkupAnnotation Note(string uid, string contents) =>
        new() { Uid = uid, Subtype = AnnotationSubtype.Text, Contents = contents, Rect = new Rect { X = 10, Y = 10, Width = 100, Height = 20 } };

    /// <summary>
    /// Updating an annotation twice and deleting it each show on the page, and undo reverts the
    /// latest of these changes.
    /// </summary>
    [Fact]
    public async Task UpdatedAndDeletedAnnotationsShowAndUndo()
    {
        await using var client = await OpenAsync();
        await client.Send("UpdateAnnotation", new UpdateAnnotationMessage { PageIndex = 0, Annotation = Note("note", "Remember") });
        Assert.Equal(["Remember"], Texts(client.Next("ReceiveUpdated"), "note"));
        // A second update with the same uid replaces the shape instead of adding one, so the list
        // still holds a single entry.
        await client.Send("UpdateAnnotation", new UpdateAnnotationMessage { PageIndex = 0, Annotation = Note("note", "Changed") });
        Assert.Equal(["Changed"], Texts(client.Next("ReceiveUpdated"), "note"));
        // Undo reverts only the latest update, bringing back "Remember".
        await client.Send("SendUndo");
        Assert.Equal(["Remember"], Texts(client.Next("ReceiveUpdated"), "note"));

        // After a delete no shape carries the uid, and the following undo restores the contents it
        // had before.
        await client.Send("DeleteAnnotation", new DeleteAnnotationMessage { PageIndex = 0, Uid = "note" });
        Assert.Empty(Texts(client.Next("ReceiveUpdated"), "note"));
        await client.Send("SendUndo");
        Assert.Equal(["Remember"], Texts(client.Next("ReceiveUpdated"), "note"));
    }

    /// <summary>
    /// A markup added with its own contents shows them, while a stamp takes its text from the PDF
    /// given as its appearance source.
    /// </summary>
    [Fact]
    public async Task AddedMarkupTakesItsAppearanceFromTheSource()
    {
        await using var client = await OpenAsync();
        await client.Send("AddMarkup", new AddMarkupMessage { PageIndex = 0, Markup = Note("plain", "Plain"), Popup = new PopupAnnotation { Uid = "popup", Subtype = AnnotationSubtype.Popup } });
        Assert.Equal(["Plain"], Texts(client.Next("ReceiveUpdated"), "plain"));

        // The same stamp PDF is supplied twice: as a path to a temporary file and as a data URI
        // with IsBinary set. Both are expected to give a shape showing "Approved" under the
        // source's id.
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, Stamp);
        var sources = new[]
        {
            new AppearanceSource { Id = "stamp-file", SourcePdf = path },
            new AppearanceSource { Id = "stamp-data", IsBinary = true, Data = "data:application/pdf;base64," + TestPdfs.Base64(Stamp) }
        };
        foreach (var source in sources)
        {
            var markup = new MarkupAnnotation { Uid = source.Id, Subtype = AnnotationSubtype.Stamp };
            await client.Send("AddMarkup", new AddMarkupMessage { PageIndex = 0, Markup = markup, AppearanceSource = source });
            Assert.Equal(["Approved"], Texts(client.Next("ReceiveUpdated"), source.Id));
        }
        // Undo removes only the last stamp added, the one from the data URI.
        await client.Send("SendUndo");
        Assert.Empty(Texts(client.Next("ReceiveUpdated"), "stamp-data"));

        // The markup sent here is a PopupAnnotation, not a markup annotation, and the test expects
        // no ReceiveUpdated within 500 ms.
        await client.Send("AddMarkup", new AddMarkupMessage { PageIndex = 0, Markup = new PopupAnnotation { Uid = "no-markup", Subtype = AnnotationSubtype.Popup } });
        Assert.True(client.NoneWithin("ReceiveUpdated", 500));
    }

    /// <summary>
    /// A flattened annotation still shows its text, but it can no longer be deleted as an
    /// annotation.
    /// </summary>
    [Fact]
    public async Task FlattenedAnnotationsStayOnThePageButLeaveTheList()
    {
        await using var client = await OpenAsync();
        foreach (var uid in new[] { "one", "two", "three" })
        {
            await client.Send("UpdateAnnotation", new UpdateAnnotationMessage { PageIndex = 0, Annotation = Note(uid, uid) });
            client.Next("ReceiveUpdated");
        }
        await client.Send("FlattenAnnotation", new FlattenAnnotationMessage { PageIndex = 0, Uid = "one" });
        Assert.Equal(["one"], Texts(client.Next("ReceiveUpdated"), "one"));
        // Deleting "one" after it was flattened is expected to give no update within 500 ms.
        await client.Send("DeleteAnnotation", new DeleteAnnotationMessage { PageIndex = 0, Uid = "one" });
        Assert.True(client.NoneWithin("ReceiveUpdated", 500));

        // FlattenAll is sent with no page index and flattens "two" and "three" at once.
        await client.Send("FlattenAnnotation", new FlattenAnnotationMessage { FlattenAll = true });
        var flattened = client.Next("ReceiveUpdated");
        Assert.Equal(["two"], Texts(flattened, "two"));
        Assert.Equal(["three"], Texts(flattened, "three"));
        // The undo of the flatten-all step is read and discarded, after which "two" is an
        // annotation again and a delete removes it.
        await client.Send("SendUndo");
        client.Next("ReceiveUpdated");
        await client.Send("DeleteAnnotation", new DeleteAnnotationMessage { PageIndex = 0, Uid = "two" });
        Assert.Empty(Texts(client.Next("ReceiveUpdated"), "two"));
    }

    /// <summary>
    /// A file-attachment annotation that points to a local path is refused on a remote connection
    /// and accepted on a local one. Opening it launches the file's name and contents.
    /// </summary>
    [Fact]
    public async Task FileAttachmentsEmbedLocalFilesAndOpen()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "attached");
        var attachment = new FileAttachmentAnnotation { Uid = "file", Subtype = AnnotationSubtype.FileAttachment, FilePath = path };
        await using (var remote = await OpenAsync(remote: true))
        {
            // On the remote connection the server is expected to refuse the path, which makes the
            // hub call throw.
            await Assert.ThrowsAnyAsync<Exception>(() => remote.Send("UpdateAnnotation", new UpdateAnnotationMessage { PageIndex = 0, Annotation = attachment }));
        }
        await using var client = await OpenAsync();
        await client.Send("UpdateAnnotation", new UpdateAnnotationMessage { PageIndex = 0, Annotation = attachment });
        client.Next("ReceiveUpdated");
        await client.Send("OpenFileAttachmentAnnotation", new OpenFileAttachmentAnnotationMessage { PageIndex = 0, Uid = "file", LaunchType = FileLaunchType.Open });
        // The launch carries the temporary file's own name and its contents as base64, which
        // decode here to "attached".
        var launch = client.Next("ReceiveLaunchFile");
        Assert.Equal(Path.GetFileName(path), (string?)launch["filename"]);
        Assert.Equal("attached", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String((string)launch["base64Data"]!)));
    }

    /// <summary>
    /// A readable appearance source is rendered and its page sent back, while a file that is not a
    /// PDF makes the server ask the client to render it.
    /// </summary>
    [Fact]
    public async Task MarkupAppearancesRenderOrAskForRendering()
    {
        await using var client = await server.ConnectAsync();
        var readable = Path.GetTempFileName();
        File.WriteAllBytes(readable, TestPdfs.Text("First", "Second"));
        // PageIndex 1 selects the second page of the two-page source, so the single page in the
        // reply has index 1 and its first text shape reads "Second".
        await client.Send("RenderMarkupAppearance", new RenderMarkupAppearanceMessage { AppearanceSource = new AppearanceSource { Id = "readable", SourcePdf = readable, PageIndex = 1 } });
        var page = client.Next("ReceiveRenderedMarkupAppearance")["pages"]!.Single();
        Assert.Equal(1, (int)page["pageIndex"]!);
        Assert.Equal("Second", (string?)page["shapes"]!["added"]![0]!["text"]);

        var unreadable = Path.GetTempFileName();
        File.WriteAllText(unreadable, "no pdf");
        await client.Send("RenderMarkupAppearance", new RenderMarkupAppearanceMessage { AppearanceSource = new AppearanceSource { Id = "unreadable", SourcePdf = unreadable } });
        client.Next("ReceiveRequestMarkupRendering");
    }
}

/// <summary>
/// Uses MarkupAppearances directly, with no server or hub connection.
/// </summary>
public class MarkupAppearancesTests
{
    /// <summary>
    /// A non-dynamic appearance source that reads a PDF from a file path.
    /// </summary>
    private static AppearanceSource FileSource(string id, string path) => new() { Id = id, SourcePdf = path };

    /// <summary>
    /// With the file unchanged, a second GetOrOpen returns the same Api and Get finds it by id.
    /// </summary>
    [Fact]
    public void CachedDocumentsAreReusedUntilTheirFileChanges()
    {
        var appearances = new MarkupAppearances();
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, TestPdfs.Text("Stamp"));
        var first = appearances.GetOrOpen(FileSource("stamp", path)).Api;
        Assert.NotNull(first);
        Assert.Same(first, appearances.GetOrOpen(FileSource("stamp", path)).Api);
        Assert.Same(first, appearances.Get("stamp"));

        // Moving the file's last write time forward makes the next GetOrOpen open a new document,
        // which then replaces the cached one under the same id.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(1));
        var changed = appearances.GetOrOpen(FileSource("stamp", path)).Api;
        Assert.NotSame(first, changed);
        Assert.Same(changed, appearances.Get("stamp"));

        // A dynamic source opens a new document on each call, and nothing is cached under its id.
        var dynamic = new AppearanceSource { Id = "dynamic", SourcePdf = path, IsDynamic = true };
        Assert.NotSame(appearances.GetOrOpen(dynamic).Api, appearances.GetOrOpen(dynamic).Api);
        Assert.Null(appearances.Get("dynamic"));
    }

    /// <summary>
    /// For a file that cannot be opened, NeedsRendering is granted a limited number of times per
    /// scope, and the count starts again once the file changes.
    /// </summary>
    [Fact]
    public void RenderRequestsAreBudgetedPerScopeUntilTheFileChanges()
    {
        var appearances = new MarkupAppearances();
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "no pdf");
        bool Ask(MarkupAppearances.RenderRequestScope scope) => appearances.GetOrOpen(FileSource("unreadable", path), scope).NeedsRendering;

        // Preview answers true twice and then false. Placement still answers true, because it
        // keeps its own count.
        Assert.True(Ask(MarkupAppearances.RenderRequestScope.Preview));
        Assert.True(Ask(MarkupAppearances.RenderRequestScope.Preview));
        Assert.False(Ask(MarkupAppearances.RenderRequestScope.Preview));
        Assert.True(Ask(MarkupAppearances.RenderRequestScope.Placement));

        // A newer write time resets the Preview count, and a path that does not exist also needs
        // rendering.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(1));
        Assert.True(Ask(MarkupAppearances.RenderRequestScope.Preview));
        Assert.True(appearances.GetOrOpen(new AppearanceSource { Id = "missing", SourcePdf = path + ".missing" }).NeedsRendering);
    }
}
