// Stand-in for the native XFA engine (a renderer and XFA form engine that is not rebuilt here).
// It reads the PDF with PdfPig and computes every answer from the document it was given; it runs no
// XFA or JavaScript and raises its events synchronously on the calling thread.
using System.Text;
using SkiaSharp;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Filters;
using UglyToad.PdfPig.Tokens;

namespace CaldaTra.Native;

public partial class XfaDocument : INativeXfaAPI
{
    private const int PreviewLength = 20;

    private byte[] _data = [];
    private PdfDocument? _pdf;
    private readonly Dictionary<string, (EmbeddedFontInfo Info, StreamToken Program)> _embeddedFonts = new();
    private readonly Dictionary<string, string> _fontIdByName = new();

    public event EventHandler? DocumentOpened;
    public event EventHandler? DocumentFailedToOpen;
    public event EventHandler? DocumentClosed;
    public event EventHandler<DocumentPagesRequestedEventArgs>? DocumentPagesRequested;
    public event EventHandler<DocumentUpdatedEventArgs>? DocumentStateChanged;
    public event EventHandler<MessageBoxEventArgs>? MessageBoxRequested;
    public event EventHandler<PrintParameters>? PrintRequested;
    public event EventHandler<SignaturesListArgs>? SignaturesListed;
    public event EventHandler<SubmissionEventArgs>? DocumentSubmitted;
    public event EventHandler<DocumentNavigationEventArgs>? NavigationRequested;
    public event EventHandler<SendFileEventArgs>? SendFileRequested;
    public event EventHandler<FilePickerRequestedEventArgs>? FilePickerRequested;
    public event EventHandler<ExecuteMenuItemEventArgs>? ExecuteMenuItemRequested;
    public event EventHandler<ExecDialogEventArgs>? ExecDialogRequested;
    public event EventHandler<RuntimeHighlightChangedEventArgs>? RuntimeHighlightChanged;

    public void Open(byte[] data, string password = "", OpenOptions? options = null)
    {
        PdfDocument pdf;
        try
        {
            pdf = PdfDocument.Open(data, new ParsingOptions { Password = password ?? "" });
            _ = pdf.NumberOfPages;
        }
        catch (Exception)
        {
            DocumentFailedToOpen?.Invoke(this, EventArgs.Empty);
            return;
        }
        _pdf?.Dispose();
        _pdf = pdf;
        _data = data;
        FindEmbeddedFonts();
        LoadForm();
        DocumentOpened?.Invoke(this, EventArgs.Empty);
        if ((options?.WarnIfDocIsNotXFA ?? true) && GetDocumentType() != "XFA")
        {
            ShowMessage("This document does not contain an XFA form.", "Warning");
        }
        RaiseSignaturesListed();
    }

    public void Close()
    {
        _pdf?.Dispose();
        _pdf = null;
        DocumentClosed?.Invoke(this, EventArgs.Empty);
    }

    private PdfDocument Pdf => _pdf ?? throw new InvalidOperationException("No document is open.");

    public int GetNumPages() => _pdf?.NumberOfPages ?? 0;

    public string GetFileName() => _pdf?.Information.Title ?? "";

    public string GetDocumentType()
    {
        if (_pdf is null || !_pdf.TryGetForm(out var form)) return "PDF";
        return form.Dictionary.ContainsKey(NameToken.Create("XFA")) ? "XFA" : "AcroForm";
    }

    public DocumentContent GetContent()
    {
        var content = new DocumentContent();
        for (int i = 0; i < GetNumPages(); i++)
        {
            content.Pages.Add(GetPage(i));
        }
        return content;
    }

    private ContentPage GetPage(int i)
    {
        var page = Pdf.GetPage(i + 1);
        var contentPage = new ContentPage { PageIndex = i, Width = page.Width, Height = page.Height };
        var shapes = contentPage.Shapes.Added;
        foreach (var letter in page.Letters)
        {
            shapes.Add(ToTextShape(letter, page.Height, letter.TextSequence));
        }
        int imageIndex = 0;
        foreach (var image in page.GetImages())
        {
            shapes.Add(new ImageShape
            {
                Name = ImageName(i, imageIndex++),
                ZIndex = shapes.Count,
                Transformation = new Transformation { TranslateX = (float)image.BoundingBox.Left, TranslateY = (float)(page.Height - image.BoundingBox.Top) },
                Dimensions = new Dimensions { Width = image.BoundingBox.Width, Height = image.BoundingBox.Height }
            });
        }
        AddFormShapes(i, shapes);
        return contentPage;
    }

    private TextShape ToTextShape(Letter letter, double pageHeight, int zIndex)
    {
        var name = BaseFontName(letter.FontName ?? "");
        return new TextShape
        {
            Text = letter.Value,
            FontFamily = name,
            FontSize = (float)letter.PointSize,
            Bold = letter.FontDetails?.IsBold ?? name.Contains("Bold", StringComparison.OrdinalIgnoreCase),
            Italic = letter.FontDetails?.IsItalic ?? IsItalicName(name),
            BaselineY = (float)(pageHeight - letter.StartBaseLine.Y),
            Transformation = new Transformation { TranslateX = (float)letter.StartBaseLine.X, TranslateY = (float)(pageHeight - letter.BoundingBox.Top) },
            Dimensions = new Dimensions { Width = letter.Width, Height = letter.PointSize },
            EmbeddedFontId = _fontIdByName.GetValueOrDefault(letter.FontName ?? ""),
            ZIndex = zIndex
        };
    }

    public void RequestPages(int firstPage, int numPages)
    {
        DocumentPagesRequested?.Invoke(this, new DocumentPagesRequestedEventArgs(firstPage, numPages));
    }

    public IList<TextSearchHit> FindOnPage(int page, string query, bool wholeWords, bool caseSensitive)
    {
        var hits = new List<TextSearchHit>();
        if (string.IsNullOrEmpty(query) || page < 0 || page >= GetNumPages()) return hits;
        var pdfPage = Pdf.GetPage(page + 1);
        var letters = pdfPage.Letters;
        // Letter i starts at letterStart[i] in the page text; a letter that starts a new line follows a space.
        var builder = new StringBuilder();
        var letterStart = new int[letters.Count];
        for (int i = 0; i < letters.Count; i++)
        {
            if (i > 0 && Math.Abs(letters[i].StartBaseLine.Y - letters[i - 1].StartBaseLine.Y) > letters[i - 1].PointSize / 2) builder.Append(' ');
            letterStart[i] = builder.Length;
            builder.Append(letters[i].Value);
        }
        var text = builder.ToString();
        var comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        for (int at = text.IndexOf(query, comparison); at >= 0; at = text.IndexOf(query, at + 1, comparison))
        {
            int end = at + query.Length;
            if (wholeWords && ((at > 0 && char.IsLetterOrDigit(text[at - 1])) || (end < text.Length && char.IsLetterOrDigit(text[end])))) continue;
            var matched = letters.Where((_, i) => letterStart[i] >= at && letterStart[i] < end).ToList();
            if (matched.Count == 0) continue;
            double left = matched.Min(l => l.BoundingBox.Left), right = matched.Max(l => l.BoundingBox.Right);
            double top = matched.Max(l => l.BoundingBox.Top), bottom = matched.Min(l => l.BoundingBox.Bottom);
            int before = Math.Max(0, at - PreviewLength);
            hits.Add(new TextSearchHit
            {
                PageIndex = page,
                PageLabel = (page + 1).ToString(),
                PreviewBefore = text[before..at],
                PreviewMatch = text[at..end],
                PreviewAfter = text[end..Math.Min(text.Length, end + PreviewLength)],
                Target = new Rect { X = left, Y = pdfPage.Height - top, Width = right - left, Height = top - bottom }
            });
        }
        return hits;
    }

    // The stand-in flattens nothing: print and print-copy data are the document as it stands.
    public byte[] GetFlattenedDocumentForPrintData(bool printAnnotations = true) => Fetch();

    public byte[] GetPrintCopyData() => Fetch();

    public List<EmbeddedFontInfo> GetEmbeddedFonts() => _embeddedFonts.Values.Select(f => f.Info).ToList();

    public byte[]? GetEmbeddedFontBytes(string id) =>
        _embeddedFonts.TryGetValue(id, out var font) ? font.Program.Decode(DefaultFilterProvider.Instance).ToArray() : null;

    private void FindEmbeddedFonts()
    {
        _embeddedFonts.Clear();
        _fontIdByName.Clear();
        for (int i = 1; i <= GetNumPages(); i++)
        {
            if (Resolve(Pdf.GetPage(i).Dictionary, "Resources") is not DictionaryToken resources
                || Resolve(resources, "Font") is not DictionaryToken fonts) continue;
            foreach (var key in fonts.Data.Keys)
            {
                if (Resolve(fonts, key) is not DictionaryToken font || Resolve(font, "BaseFont") is not NameToken baseFont) continue;
                var described = Resolve(font, "DescendantFonts") is ArrayToken descendants && descendants.Data.Count > 0
                    ? ResolveToken(descendants.Data[0]) as DictionaryToken ?? font
                    : font;
                if (Resolve(described, "FontDescriptor") is not DictionaryToken descriptor) continue;
                var program = (Resolve(descriptor, "FontFile") ?? Resolve(descriptor, "FontFile2") ?? Resolve(descriptor, "FontFile3")) as StreamToken;
                if (program is null || _fontIdByName.ContainsKey(baseFont.Data)) continue;
                var baseName = BaseFontName(baseFont.Data);
                var flags = Resolve(descriptor, "Flags") is NumericToken number ? number.Int : 0;
                var id = $"font{_embeddedFonts.Count}-{new string(baseName.Where(char.IsLetterOrDigit).ToArray())}";
                _fontIdByName[baseFont.Data] = id;
                _embeddedFonts[id] = (new EmbeddedFontInfo
                {
                    Id = id,
                    BaseName = baseName,
                    Bold = (flags & (1 << 18)) != 0 || baseName.Contains("Bold", StringComparison.OrdinalIgnoreCase),
                    Italic = (flags & (1 << 6)) != 0 || IsItalicName(baseName)
                }, program);
            }
        }
    }

    // Drops a subset prefix such as "ABCDEF+".
    private static string BaseFontName(string name) =>
        name.Length > 7 && name[6] == '+' && name[..6].All(char.IsAsciiLetterUpper) ? name[7..] : name;

    private static bool IsItalicName(string name) =>
        name.Contains("Italic", StringComparison.OrdinalIgnoreCase) || name.Contains("Oblique", StringComparison.OrdinalIgnoreCase);

    private IToken? ResolveToken(IToken? token) =>
        token is IndirectReferenceToken reference ? Pdf.Structure.GetObject(reference.Data)?.Data : token;

    private IToken? Resolve(DictionaryToken dictionary, string key) =>
        dictionary.TryGet(NameToken.Create(key), out IToken? token) ? ResolveToken(token) : null;

    private IToken? Resolve(DictionaryToken dictionary, NameToken key) =>
        dictionary.TryGet(key, out IToken? token) ? ResolveToken(token) : null;

    private static string ImageName(int page, int index) => $"p{page}-image{index}";

    public void ExtractImage(string name, ImageFormat format, bool serialize)
    {
        for (int page = 0; page < GetNumPages(); page++)
        {
            var images = Pdf.GetPage(page + 1).GetImages().ToList();
            for (int index = 0; index < images.Count; index++)
            {
                if (ImageName(page, index) != name) continue;
                var image = images[index];
                byte[]? bytes = null;
                if (format == ImageFormat.Jpeg)
                {
                    var filter = image.ImageDictionary.TryGet(NameToken.Filter, out IToken? f) ? f : null;
                    if (filter is NameToken n && n.Data == "DCTDecode" || filter is ArrayToken a && a.Data.LastOrDefault() is NameToken { Data: "DCTDecode" })
                    {
                        bytes = image.RawBytes.ToArray();
                    }
                }
                if (bytes is null && image.TryGetPng(out var png))
                {
                    bytes = png;
                    if (format == ImageFormat.Jpeg)
                    {
                        using var bitmap = SKBitmap.Decode(png);
                        using var jpeg = bitmap.Encode(SKEncodedImageFormat.Jpeg, 90);
                        bytes = jpeg.ToArray();
                    }
                }
                if (bytes is null) return;
                SendFileRequested?.Invoke(this, new SendFileEventArgs
                {
                    filename = name + (format == ImageFormat.Jpeg ? ".jpg" : ".png"),
                    base64Data = Convert.ToBase64String(bytes),
                    launchType = serialize ? FileLaunchType.Save : FileLaunchType.Open
                });
                return;
            }
        }
    }

    public void ShowMessage(string description, string title)
    {
        MessageBoxRequested?.Invoke(this, new MessageBoxEventArgs
        {
            Type = title == "Error" ? MessageBoxType.Error : MessageBoxType.Warning,
            Title = title,
            Description = description,
            ButtonLabels = ["OK"]
        });
    }

    // Nothing waits on the answer to a message box.
    public void OnMessageBoxResultReceived(string result) { }
}
