/*
 * Drives an AcroForm document through the hub and checks the messages sent back. These cover field
 * edits, undo and redo, reset, save, signatures and push-button actions. OpenFormAsync opens the
 * test form and requests its first page, so the following updates and edits have a page to report
 * shapes for. Every step sends one hub method and then takes the expected messages in order with
 * HubClient.Next. Each message taken is consumed, so a later Next or NoneWithin sees only what
 * follows. The field "name" starts as "Ann" in the form, and the tests expect its value to come
 * back as text on an added shape.
 */
using CaldaTra.Messages;
using Newtonsoft.Json.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.AcroForms.Fields;
using UglyToad.PdfPig.Annotations;

namespace CaldaTra.Tests;

[Collection("server")]
public class FormTests(ServerFixture server)
{
    /// <summary>
    /// The caller owns the returned connection and disposes it; the info and first-page messages
    /// are consumed here so they don't confuse the tests.
    /// </summary>
    private async Task<HubClient> OpenFormAsync()
    {
        var client = await server.ConnectAsync();
        await client.Send("SendOpen", new SendOpenMessage { Data = TestPdfs.Base64(TestPdfs.Form()) });
        client.Next("ReceiveInfo");
        await client.Send("SendGetPages", new GetPagesMessage { FirstPage = 0, NumPages = 1 });
        client.Next("ReceivePagesRequested");
        return client;
    }

    /// <summary>
    /// The text shape is found by widget ID in the first page reported, and Single fails if that
    /// page holds no such shape or several.
    /// </summary>
    private static string? FieldText(JToken updated) =>
        (string?)updated["pages"]![0]!["shapes"]!["added"]!.Single(s => (string?)s["widgetID"] == "name")["text"];

    /// <summary>
    /// Value and IsPending are optional, so button presses send only an event type and a name.
    /// </summary>
    private static Task Update(HubClient client, EventType type, string name, string? value = null, bool pending = false) =>
        client.Send("SendUpdate", new UpdateMessage { EventType = type, Name = name, Value = value, IsPending = pending });

    [Fact]
    public async Task OpenListsTheSignatures()
    {
        await using var client = await server.ConnectAsync();
        await client.Send("SendOpen", new SendOpenMessage { Data = TestPdfs.Base64(TestPdfs.Form()) });
        var info = client.Next("ReceiveInfo");
        Assert.Equal("AcroForm", (string?)info["docType"]);
        // The count of 11 fields matches the 11 widget annotations found in the saved document
        // below.
        Assert.Equal(11, (int)info["totalFields"]!);
        var signature = client.Next("ReceiveSignaturesListed")["signatures"]!.Single();
        Assert.Equal("signature", (string?)signature["name"]);
        Assert.False((bool)signature["isSigned"]!);
    }

    [Fact]
    public async Task FieldEditsAreCutToTheMaxLength()
    {
        await using var client = await OpenFormAsync();
        // Inserting "e" at the end of "Ann" gives "Anne", which fits, so the change is passed
        // through unmodified.
        await client.Send("NotifyFieldEdit", new UserInputMessage { Name = "name", Change = "e", Value = "Ann", StartSelection = 3, EndSelection = 3 });
        var fits = client.Next("ReceiveUserInput");
        Assert.Equal("Anne", (string?)fits["value"]);
        Assert.False((bool)fits["changeModified"]!);

        // Inserting "ette" would give "Annette", seven characters; only "et" is kept, giving
        // "Annet", so the field is expected to accept at most five characters.
        await client.Send("NotifyFieldEdit", new UserInputMessage { Name = "name", Change = "ette", Value = "Ann", StartSelection = 3, EndSelection = 3 });
        var cut = client.Next("ReceiveUserInput");
        Assert.Equal("Annet", (string?)cut["value"]);
        Assert.Equal("et", (string?)cut["change"]);
        Assert.True((bool)cut["changeModified"]!);
    }

    [Fact]
    public async Task UpdatesChangeTheFieldAndCompleteTheAction()
    {
        await using var client = await OpenFormAsync();
        await Update(client, EventType.DataChanged, "name", "Bea");
        var updated = client.Next("ReceiveUpdated");
        Assert.Equal("Bea", FieldText(updated));
        Assert.True((bool)updated["hasUndo"]!);

        // A pending Exit still updates the field, but no action is completed for it.
        await Update(client, EventType.Exit, "name", "Cy", pending: true);
        Assert.Equal("Cy", FieldText(client.Next("ReceiveUpdated")));
        await Update(client, EventType.Exit, "name", "Di");
        Assert.Equal("Di", FieldText(client.Next("ReceiveUpdated")));
        // Only the final, non-pending Exit completes a Close action.
        Assert.Equal((int)Messages.Action.Close, (int)client.Next("ReceiveActionCompleted")["action"]!);
        // Checks that the pending Exit did not also complete an action.
        Assert.True(client.NoneWithin("ReceiveActionCompleted", 300));

        // An unknown event type and an unknown field name are both expected to change nothing and
        // send no update.
        await Update(client, (EventType)99, "name", "Ed");
        await Update(client, EventType.DataChanged, "unknown", "Ed");
        Assert.True(client.NoneWithin("ReceiveUpdated", 500));
    }

    [Fact]
    public async Task UndoRedoAndResetMoveThroughTheHistory()
    {
        await using var client = await OpenFormAsync();
        await Update(client, EventType.DataChanged, "name", "Bea");
        client.Next("ReceiveUpdated");
        await client.Send("SendUndo");
        Assert.Equal("Ann", FieldText(client.Next("ReceiveUpdated")));
        Assert.Equal((int)Messages.Action.Undo, (int)client.Next("ReceiveActionCompleted")["action"]!);
        await client.Send("SendRedo");
        var redone = client.Next("ReceiveUpdated");
        Assert.Equal("Bea", FieldText(redone));
        // After a single redo nothing is left to redo.
        Assert.False((bool)redone["hasRedo"]!);
        // The completed-action message for the redo is consumed so the reset's action is the next
        // one read.
        client.Next("ReceiveActionCompleted");
        await client.Send("SendReset");
        Assert.Equal("Ann", FieldText(client.Next("ReceiveUpdated")));
        Assert.Equal((int)Messages.Action.Reset, (int)client.Next("ReceiveActionCompleted")["action"]!);

        // Saving is expected to clear the history: the update after the fetch has no undo and no
        // changed pages.
        await client.Send("SendSave");
        client.Next("ReceiveFetched");
        var cleared = client.Next("ReceiveUpdated");
        Assert.False((bool)cleared["hasUndo"]!);
        Assert.Empty(cleared["pages"]!);
    }

    [Fact]
    public async Task TheSavedDocumentKeepsFieldEditsAndAnnotations()
    {
        await using var client = await OpenFormAsync();
        await Update(client, EventType.DataChanged, "name", "Bea");
        client.Next("ReceiveUpdated");
        var note = new MarkupAnnotation { Uid = "note", Subtype = AnnotationSubtype.Text, Contents = "Remember", Rect = new Rect { Width = 100, Height = 20 } };
        await client.Send("UpdateAnnotation", new CaldaTra.Server.UpdateAnnotationMessage { PageIndex = 0, Annotation = note });
        client.Next("ReceiveUpdated");
        await client.Send("SendSave");
        var data = (string)client.Next("ReceiveFetched")["data"]!;

        // The saved data arrives as a data URL, so everything up to the first comma is dropped
        // before the base64 is decoded.
        using var saved = PdfDocument.Open(Convert.FromBase64String(data[(data.IndexOf(',') + 1)..]));
        Assert.True(saved.TryGetForm(out var form));
        // The saved form holds one text field, and it has the edited value.
        Assert.Equal("Bea", form.Fields.OfType<AcroTextField>().Single().Value);
        // PdfPig numbers pages from 1, so page 1 is the page with index 0 that the annotation was
        // sent to.
        var annotations = saved.GetPage(1).GetAnnotations().ToList();
        Assert.Equal(11, annotations.Count(a => a.Type == AnnotationType.Widget));
        Assert.Equal("Remember", annotations.Single(a => a.Type == AnnotationType.Text).Content);
    }

    [Fact]
    public async Task PushButtonsRunTheirActions()
    {
        await using var client = await OpenFormAsync();
        await Update(client, EventType.ExecEvent, "goto");
        // The goto button is expected to navigate and then send the pages at index 1.
        Assert.Equal(1, (int)client.Next("ReceiveNavigation")["navigationParameters"]!["pageNumber"]!);
        Assert.Equal(1, (int)client.Next("ReceivePagesRequested")["pages"]![0]!["pageIndex"]!);
        client.Next("ReceiveActionCompleted");

        (string Button, string Prefix, string Target, SubmissionTargetType Type, SubmissionHttpMethod Method)[] submissions =
        [
            ("submitFdf", "data:application/fdf;base64,", "https://forms.example/fdf", SubmissionTargetType.Url, SubmissionHttpMethod.Post),
            ("submitXfdf", "data:application/xfdf;base64,", "mailto:forms@example.invalid", SubmissionTargetType.Email, SubmissionHttpMethod.Post),
            ("submitPdf", "data:application/pdf;base64,", "https://forms.example/pdf", SubmissionTargetType.Url, SubmissionHttpMethod.Post),
            ("submitQuery", "data:application/x-www-form-urlencoded;base64,", "https://forms.example/query", SubmissionTargetType.Url, SubmissionHttpMethod.Get),
        ];
        // Each submit button is expected to send its data as a data URL whose media type names the
        // format, along with its target, target type and HTTP method.
        foreach (var expected in submissions)
        {
            await Update(client, EventType.ExecEvent, expected.Button);
            var submission = client.Next("ReceiveSubmission");
            Assert.StartsWith(expected.Prefix, (string?)submission["data"]);
            Assert.Equal(expected.Target, (string?)submission["target"]);
            Assert.Equal((int)expected.Type, (int)submission["targetType"]!);
            Assert.Equal((int)expected.Method, (int)submission["httpMethod"]!);
        }

        await Update(client, EventType.DataChanged, "name", "Bea");
        client.Next("ReceiveUpdated");
        // The reset button is pressed after an edit so the field can be seen to return to its
        // initial value.
        await Update(client, EventType.ExecEvent, "reset");
        Assert.Equal("Ann", FieldText(client.Next("ReceiveUpdated")));

        await Update(client, EventType.ExecEvent, "import");
        Assert.Equal((int)Messages.FilePickerType.OpenFile, (int)client.Next("ReceiveOpenFilePicker")["filePickerType"]!);
        var fdf = Path.GetTempFileName();
        // In a PDF string literal, backslash-escaped parentheses stand for plain parentheses, so
        // the imported value is expected to read "Imported (1)".
        File.WriteAllText(fdf, "%FDF-1.2\n1 0 obj\n<< /FDF << /Fields [ << /T (name) /V (Imported \\(1\\)) >> ] >> >>\nendobj\n%%EOF\n");
        await client.Send("SendFilePickerResult", new FilePickerResultMessage { Paths = [fdf] });
        Assert.Equal("Imported (1)", FieldText(client.Next("ReceiveUpdated")));

        await Update(client, EventType.ExecEvent, "print");
        Assert.Equal(1, (int)client.Next("ReceivePrintDocument")["endPage"]!);
        await Update(client, EventType.ExecEvent, "close");
        // The close button is expected to ask the viewer to run its file-close menu item rather
        // than close anything on the server.
        Assert.Equal((int)Messages.MenuItem.MENU_ITEM_FILE_CLOSE, (int)client.Next("ReceiveExecuteMenuItem")["menuItem"]!);
    }
}
