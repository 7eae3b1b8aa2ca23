/*
 * Tests how fonts are published. FontsFolderTests starts the server as its own process with a
 * fonts folder and checks the generated fonts.css and the served font files. It also checks how
 * FontsCssGenerator reads family, weight, style and format from each file name. FontServerTests
 * uses the shared in-process server to check the default font aliases sent when a document opens.
 * It also checks the sweep of per-connection font folders whose connection has gone.
 */
using System.Net;
using CaldaTra.Messages;
using CaldaTra.Server;
using Microsoft.Extensions.DependencyInjection;

namespace CaldaTra.Tests;

public class FontsFolderTests
{
    [Fact]
    public async Task AtStartFontsCssIsWrittenServedAndKept()
    {
        var fonts = Directory.CreateTempSubdirectory().FullName;
        // Each file holds its own name as its text, so a served file can be checked by comparing
        // it with its name.
        foreach (var name in new[] { "Roboto-BoldItalic.ttf", "OpenSans-SemiBold.woff2", "Lato-Light.otf" })
        {
            File.WriteAllText(Path.Combine(fonts, name), name);
        }
        var dataHome = Directory.CreateTempSubdirectory().FullName;
        // With XDG_DATA_HOME set to dataHome by ServerProcess, the server is expected to write
        // fonts.css under CaldaTra/fonts there.
        var fontsCss = Path.Combine(dataHome, "CaldaTra", "fonts", "fonts.css");
        using var settings = new Settings(config => config["FontsDirectory"] = fonts);

        using (var server = new ServerProcess(dataHome, 5873))
        {
            var css = await server.Http.GetStringAsync("/fonts/fonts.css");
            Assert.Equal(File.ReadAllText(fontsCss), css);
            // The src URL uses the port the process was started on, and BoldItalic becomes weight
            // 700 with style italic.
            Assert.Contains("font-family: 'Roboto';\n    src: url('http://localhost:5873/fonts/Roboto-BoldItalic.ttf') format('truetype');\n    font-weight: 700;\n    font-style: italic;", css);
            // No Helvetica-Bold file was created, yet the stylesheet is expected to hold a face of
            // that name.
            Assert.Contains("font-family: 'Helvetica-Bold';", css);
            Assert.Equal("Lato-Light.otf", await server.Http.GetStringAsync("/fonts/Lato-Light.otf"));
            // SIGTERM lets the first process end normally before a second one takes the same port
            // and data folder.
            server.Stop();
        }

        // The file is overwritten with a marker, so the second start can show that an existing
        // fonts.css is served as it is and not written again.
        File.WriteAllText(fontsCss, "/* kept */");
        using (var server = new ServerProcess(dataHome, 5873))
        {
            Assert.Equal("/* kept */", await server.Http.GetStringAsync("/fonts/fonts.css"));
        }
    }

    [Fact]
    public void FontFileNamesGiveFamilyWeightAndStyle()
    {
        var fonts = Directory.CreateTempSubdirectory().FullName;
        foreach (var name in new[] { "OpenSans-SemiBold.woff2", "Lato-Light.otf", "SourceSansPro-ExtraLight.ttf", "Inter_Black.woff",
            "Roboto-Thin.ttf", "Roboto-MediumOblique.ttf", "Roboto-ExtraBold.ttf", "Roboto-Regular.ttf", "Plain.ttf" })
        {
            // The files are empty, so each expected face below comes from a file name and its
            // extension alone.
            File.WriteAllText(Path.Combine(fonts, name), "");
        }
        var css = FontsCssGenerator.GenerateFontsCss(fonts, "http://host");
        // Builds the exact four-line block the generator must emit: a newline and four spaces
        // before each property after the family.
        void Face(string family, string file, string format, int weight, string style) => Assert.Contains(
            $"font-family: '{family}';\n    src: url('http://host/fonts/{file}') format('{format}');\n    font-weight: {weight};\n    font-style: {style};", css);
        // The family name is split into words at its capitals, SemiBold gives weight 600, and
        // .woff2 gives the woff2 format.
        Face("Open Sans", "OpenSans-SemiBold.woff2", "woff2", 600, "normal");
        Face("Lato", "Lato-Light.otf", "opentype", 300, "normal");
        Face("Source Sans Pro", "SourceSansPro-ExtraLight.ttf", "truetype", 200, "normal");
        // An underscore separates family and weight just as a hyphen does, and Black gives 900.
        Face("Inter", "Inter_Black.woff", "woff", 900, "normal");
        Face("Roboto", "Roboto-Thin.ttf", "truetype", 100, "normal");
        // MediumOblique gives weight 500 with style oblique.
        Face("Roboto", "Roboto-MediumOblique.ttf", "truetype", 500, "oblique");
        Face("Roboto", "Roboto-ExtraBold.ttf", "truetype", 800, "normal");
        Face("Roboto", "Roboto-Regular.ttf", "truetype", 400, "normal");
        // A name with no weight part gives weight 400 and style normal.
        Face("Plain", "Plain.ttf", "truetype", 400, "normal");
    }
}

[Collection("server")]
public class FontServerTests(ServerFixture server)
{
    [Fact]
    public async Task EmbeddedFontIdsCarryTheDefaultAliases()
    {
        await using var client = await server.ConnectAsync();
        await client.Send("SendOpen", new SendOpenMessage { Data = TestPdfs.Base64(TestPdfs.Text("Aliases")) });
        // ToDictionary also requires that no source font appears twice in the alias list.
        var aliases = client.Next("ReceiveEmbeddedFontIds")["aliases"]!.ToDictionary(a => (string)a["source"]!, a => (string?)a["target"]);
        Assert.Equal("Helvetica", aliases["ArialMT"]);
        Assert.Equal("Times-Roman", aliases["Times New Roman"]);
        Assert.Equal("Courier", aliases["CourierNewPSMT"]);
    }

    [Fact]
    public async Task ASweepRemovesTheFoldersOfGoneConnectionsOnly()
    {
        // Delivery set to "Both" is what this test uses to get a per-connection font folder for
        // the opened document.
        using var settings = new Settings(config => config["EmbeddedFonts"]!["Delivery"] = "Both");
        await using var client = await server.ConnectAsync();
        await client.Send("SendOpen", new SendOpenMessage { Data = TestPdfs.Base64(TestPdfs.EmbeddedFontAndImage()) });
        // Waiting for the font IDs ensures the open has been handled before the folders are
        // checked.
        client.Next("ReceiveEmbeddedFontIds");
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CaldaTra", "fonts", "perdoc");
        // A folder named for a connection ID that no live connection has stands in for the
        // leftovers of a closed connection.
        var gone = Directory.CreateDirectory(Path.Combine(root, "doc-goneconnection")).FullName;
        // The live folder is not created by the test; it must already exist from the server's
        // handling of the open.
        var live = Path.Combine(root, "doc-" + client.Connection.ConnectionId);

        server.Factory.Services.GetRequiredService<EmbeddedFontStaticFileManager>()
            .SweepOrphans(server.Factory.Services.GetRequiredService<IDocumentService>().LiveConnectionIds);
        Assert.False(Directory.Exists(gone));
        Assert.True(Directory.Exists(live));
    }
}
