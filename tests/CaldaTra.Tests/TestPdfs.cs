/*
 * Builds PDF bytes for tests in two ways. Text and EmbeddedFontAndImage use PdfPig's document
 * builder, while Form writes raw object bodies and passes them to FromObjects, which numbers the
 * objects and computes the cross-reference offsets. Png is built once, when the type is first
 * used, by assembling PNG chunks by hand, and EmbeddedFontAndImage draws it. Base64 turns any
 * result into text.
 */
using System.Text;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using System.IO.Compression;
using System.Buffers.Binary;
using UglyToad.PdfPig.Writer;

namespace CaldaTra.Tests;

/// <summary>PDFs that the tests build themselves.</summary>
public static class TestPdfs
{
    /// <summary>
    /// EmbeddedFontAndImage reads this file when it is called, so that method throws if the file is
    /// absent on the machine.
    /// </summary>
    public const string TrueTypeFont = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";

    /// <summary>One page per text, in Helvetica; lines split at '\n'.</summary>
    public static byte[] Text(params string[] pages)
    {
        var builder = new PdfDocumentBuilder();
        builder.DocumentInformation.Title = "Test document";
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        foreach (var text in pages)
        {
            var page = builder.AddPage(PageSize.A4);
            // The first line sits at y 750, and each later line is 20 points lower, so the third
            // line of a page lands at 710.
            double y = 750;
            foreach (var line in text.Split('\n'))
            {
                page.AddText(line, 12, new PdfPoint(50, y), font);
                y -= 20;
            }
        }
        return builder.Build();
    }

    /// <summary>A page with text in an embedded TrueType font and a 2x2 PNG image.</summary>
    public static byte[] EmbeddedFontAndImage()
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddTrueTypeFont(File.ReadAllBytes(TrueTypeFont));
        var page = builder.AddPage(PageSize.A4);
        page.AddText("Embedded", 14, new PdfPoint(50, 750), font);
        page.AddPng(Png, new PdfRectangle(50, 500, 150, 600));
        return builder.Build();
    }

    /// <summary>A PDF from numbered object bodies (object 1 the catalog), with a correct xref table.</summary>
    public static byte[] FromObjects(params string[] objects)
    {
        var pdf = new StringBuilder("%PDF-1.7\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Length; i++)
        {
            // The offset is measured before the "N 0 obj" header is appended, so it points at that
            // header. Latin1 writes one byte per character, so the byte count matches the position
            // in the final bytes.
            offsets.Add(Encoding.Latin1.GetByteCount(pdf.ToString()));
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        int xref = Encoding.Latin1.GetByteCount(pdf.ToString());
        // The subsection starts at object 0 and has Length+1 entries. Entry 0 is the free-list
        // head with generation 65535, and each entry line is exactly 20 bytes.
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        offsets.ForEach(offset => pdf.Append($"{offset:D10} 00000 n \n"));
        // startxref carries the byte offset of the "xref" keyword, measured before the table was
        // appended.
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(pdf.ToString());
    }

    /// <summary>
    /// A two-page AcroForm: a text field "name" (value "Ann", MaxLen 5), push buttons with GoTo page 2,
    /// SubmitForm (FDF, XFDF to a mailto: address, PDF, URL-encoded with GET), ResetForm, ImportData
    /// and Named Print and Close actions, and a signature field.
    /// </summary>
    public static byte[] Form()
    {
        string[] buttons =
        [
            "/T (goto) /A << /S /GoTo /D [15 0 R /Fit] >>",
            "/T (submitFdf) /A << /S /SubmitForm /F (https://forms.example/fdf) /Flags 0 >>",
            "/T (submitXfdf) /A << /S /SubmitForm /F (mailto:forms@example.invalid) /Flags 32 >>",
            "/T (submitPdf) /A << /S /SubmitForm /F << /Type /Filespec /F (https://forms.example/pdf) >> /Flags 256 >>",
            "/T (submitQuery) /A << /S /SubmitForm /F (https://forms.example/query) /Flags 12 >>",
            "/T (reset) /A << /S /ResetForm >>",
            "/T (import) /A << /S /ImportData /F (data.fdf) >>",
            "/T (print) /A << /S /Named /N /Print >>",
            "/T (close) /A << /S /Named /N /Close >>",
        ];
        // Objects 4 to 14 are the text field, the nine buttons (5 to 13) and the signature (14).
        // The same references serve as both the form's Fields and the page's Annots, and page 2
        // becomes object 15, which the GoTo button targets.
        var widgets = Enumerable.Range(4, 11).Select(n => $"{n} 0 R");
        var objects = new List<string>
        {
            $"<< /Type /Catalog /Pages 2 0 R /AcroForm << /Fields [{string.Join(" ", widgets)}] >> >>",
            "<< /Type /Pages /Kids [3 0 R 15 0 R] /Count 2 >>",
            $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Annots [{string.Join(" ", widgets)}] >>",
            "<< /Type /Annot /Subtype /Widget /FT /Tx /T (name) /V (Ann) /MaxLen 5 /Rect [100 700 300 720] /P 3 0 R >>",
        };
        // Ff 65536 marks each button as a push button. Each button's rectangle is 30 points lower
        // than the one before, so the first spans y 600–620 and the ninth spans 360–380.
        objects.AddRange(buttons.Select((button, i) => $"<< /Type /Annot /Subtype /Widget /FT /Btn /Ff 65536 {button} /Rect [100 {600 - 30 * i} 160 {620 - 30 * i}] /P 3 0 R >>"));
        objects.Add("<< /Type /Annot /Subtype /Widget /FT /Sig /T (signature) /Rect [300 100 500 150] /P 3 0 R >>");
        objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] >>");
        return FromObjects([.. objects]);
    }

    /// <summary>A 2x2 RGB PNG: red, green / blue, white.</summary>
    public static readonly byte[] Png = BuildPng();

    private static byte[] BuildPng()
    {
        // Each row is a filter byte 0 followed by two RGB triples, which is 7 bytes per row and 14
        // in all.
        byte[] rows = [0, 255, 0, 0, 0, 255, 0, 0, 0, 0, 255, 255, 255, 255];
        var compressed = new MemoryStream();
        // Disposing the zlib stream flushes the deflate data and its trailer, and leaveOpen keeps
        // compressed readable afterwards.
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true)) zlib.Write(rows);
        var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        void Chunk(string type, byte[] data)
        {
            var typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            var buffer = new byte[4];
            // The length field counts only the data, not the type or the CRC.
            BinaryPrimitives.WriteInt32BigEndian(buffer, data.Length);
            png.Write(buffer);
            png.Write(typed);
            // Bitwise CRC-32 over the type and data, starting at all ones and inverting at the
            // end.
            uint crc = 0xFFFFFFFF;
            foreach (var b in typed)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            BinaryPrimitives.WriteUInt32BigEndian(buffer, ~crc);
            png.Write(buffer);
        }
        // Width 2 and height 2 as big-endian integers, bit depth 8, colour type 2 (RGB).
        Chunk("IHDR", [0, 0, 0, 2, 0, 0, 0, 2, 8, 2, 0, 0, 0]);
        Chunk("IDAT", compressed.ToArray());
        Chunk("IEND", []);
        return png.ToArray();
    }

    public static string Base64(byte[] pdf) => Convert.ToBase64String(pdf);
}
