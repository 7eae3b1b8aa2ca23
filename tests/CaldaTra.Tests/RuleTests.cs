/*
 * Tests two pure helpers without a server. TextMergeTests checks how
 * XfaDocumentService.MergeConsecutiveTextShapes joins single-letter text shapes into words. The
 * expected results depend on the gap between shapes, the baseline and the style.
 * AnnotationConverterTests checks that the JSON subtype picks the annotation class during
 * Newtonsoft deserialization.
 */
using CaldaTra.Server;
using Newtonsoft.Json;

namespace CaldaTra.Tests;

public class TextMergeTests
{
    /// <summary>
    /// Each letter is 5 wide, so a letter at x starts right where the one at x - 5 ends.
    /// </summary>
    private static TextShape Letter(string text, float x, float baseline = 100, bool bold = false) => new()
    {
        Text = text,
        FontFamily = "Helvetica",
        FontSize = 10,
        Bold = bold,
        BaselineY = baseline,
        Transformation = new Transformation { TranslateX = x },
        Dimensions = new Dimensions { Width = 5, Height = 10 }
    };

    /// <summary>
    /// Non-text shapes show as "image", so the order of text and image results can be compared in
    /// one list.
    /// </summary>
    private static List<string?> Merge(params BaseShape[] shapes) =>
        XfaDocumentService.MergeConsecutiveTextShapes(shapes, 0)!.Select(s => (s as TextShape)?.Text ?? "image").ToList();

    [Fact]
    public void AdjacentLettersOfOneStyleAndLineMergeIntoWords()
    {
        var merged = (TextShape)XfaDocumentService.MergeConsecutiveTextShapes([Letter("a", 0), Letter("b", 5), Letter("c", 10)], 0)!.Single();
        Assert.Equal("abc", merged.Text);
        // Three letters from x 0 to x 15 give one shape 15 wide.
        Assert.Equal(15, merged.Dimensions.Width);

        // A space begins a new run, and the space and the letter after it form that run.
        Assert.Equal(["ab", " c"], Merge(Letter("a", 0), Letter("b", 5), Letter(" ", 10), Letter("c", 15)));
        // The image does not split the letters around it; they join into "ab" and the image
        // follows.
        Assert.Equal(["ab", "image"], Merge(Letter("a", 0), new ImageShape(), Letter("b", 5)));
        Assert.Equal(["ab"], Merge(Letter("a", 0), Letter("b", 8.4f)));
    }

    [Fact]
    public void LettersApartOrOfAnotherLineOrStyleStaySeparate()
    {
        Assert.Equal(["a", "b"], Merge(Letter("a", 0), Letter("b", 8.6f)));
        // A letter starting at 3 overlaps "a", which ends at 5, and is not merged.
        Assert.Equal(["a", "b"], Merge(Letter("a", 0), Letter("b", 3)));
        Assert.Equal(["a", "b"], Merge(Letter("a", 0), Letter("b", 5, baseline: 112)));
        Assert.Equal(["a", "b"], Merge(Letter("a", 0), Letter("b", 5, bold: true)));
        // Null, not an empty list, means that nothing merged: the two words are 25 apart, and a
        // single shape has nothing to merge with.
        Assert.Null(XfaDocumentService.MergeConsecutiveTextShapes([Letter("Hello", 0), Letter("World", 30)], 0));
        Assert.Null(XfaDocumentService.MergeConsecutiveTextShapes([Letter("a", 0)], 0));
    }
}

public class AnnotationConverterTests
{
    [Fact]
    public void TheSubtypeChoosesTheAnnotationClass()
    {
        var settings = new JsonSerializerSettings { Converters = [new AnnotationConverter()] };
        BaseAnnotation? Read(string json) => JsonConvert.DeserializeObject<BaseAnnotation>(json, settings);

        var attachment = Assert.IsType<FileAttachmentAnnotation>(Read("""{"uid":"a","subtype":"FileAttachment","filePath":"/tmp/x"}"""));
        Assert.Equal("/tmp/x", attachment.FilePath);
        // The subtype may be given as a name or as the enum's number.
        Assert.IsType<PopupAnnotation>(Read($$"""{"uid":"p","subtype":{{(int)AnnotationSubtype.Popup}}}"""));
        // No uid is needed, and Square is expected to give a MarkupAnnotation.
        Assert.Equal("note", Assert.IsType<MarkupAnnotation>(Read("""{"subtype":"Square","contents":"note"}""")).Contents);
        // Link is expected to give the base class, with no subclass.
        Assert.IsType<BaseAnnotation>(Read("""{"subtype":"Link"}"""));
        Assert.Null(Read("null"));
    }
}
