/*
 * Builds a stylesheet of @font-face rules for the font files in a directory and writes it as
 * fonts.css once, leaving any existing file untouched. GenerateFontsCssIfNeeded resolves the
 * output folder and returns early when fonts.css is already there; otherwise it calls
 * GenerateFontsCss. That method collects .ttf, .otf, .woff and .woff2 files and uses ParseFontInfo
 * to turn each file name into a family, a weight and a style. It groups the files by family and
 * maps each extension to a CSS format through GetFontFormat. AppendStandard14Faces then adds fixed
 * rules that map the fourteen standard PDF font names to bundled files under standard14/.
 */
using System.Text;
using System.Text.RegularExpressions;
using Serilog;

namespace CaldaTra.Server;

/// <summary>
/// Generates a "fonts.css" file with @font-face declarations for the font
/// files found in a fonts directory, followed by substitutes for the
/// Adobe Standard 14 PDF fonts.
/// </summary>
public static class FontsCssGenerator
{
    /// <summary>
    /// Generates a "fonts.css" file containing @font-face declarations for all
    /// font files in the specified directory. An existing fonts.css is never
    /// overwritten; generation is skipped in that case.
    /// </summary>
    /// <param name="fontsDirectory">Directory containing the font files.</param>
    /// <param name="baseUrl">Base URL that the "/fonts/..." font paths are
    /// appended to.</param>
    /// <param name="outputDirectory">Directory where fonts.css will be
    /// created (defaults to %LOCALAPPDATA%\CaldaTra\fonts).</param>
    /// <returns>The path to the fonts.css file, or null on failure.</returns>
    public static string? GenerateFontsCssIfNeeded(
        string fontsDirectory,
        string baseUrl,
        string? outputDirectory = null)
    {
        // Any exception from the file system calls below is logged together with both directories
        // and becomes a null return, so callers get null instead of a throw.
        try
        {
            // A missing source directory returns null before any output folder is created.
            if (!Directory.Exists(fontsDirectory))
            {
                Log.Warning("Fonts directory not found at {FontsDirectory}", fontsDirectory);
                return null;
            }

            // Default to the user's Local Application Data folder, so the
            // file lands at %LOCALAPPDATA%\CaldaTra\fonts\fonts.css.
            if (string.IsNullOrWhiteSpace(outputDirectory))
            {
                outputDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "CaldaTra",
                    "fonts");
            }

            // CreateDirectory also creates missing parent folders, so on a fresh profile one call
            // builds the whole CaldaTra\fonts chain.
            if (!Directory.Exists(outputDirectory))
            {
                Directory.CreateDirectory(outputDirectory);
                Log.Information("Created fonts CSS output directory at {OutputDirectory}", outputDirectory);
            }

            var fontsCssPath = Path.Combine(outputDirectory, "fonts.css");

            // An existing fonts.css is returned as it is, even if fonts were added or removed
            // after it was written. Deleting the file is what makes the next call rebuild it from
            // the current directory contents.
            if (File.Exists(fontsCssPath))
            {
                Log.Information("fonts.css already exists at {FontsCssPath}, skipping generation", fontsCssPath);
                return fontsCssPath;
            }

            // The whole content is built in memory before anything is written, so a failure while
            // scanning leaves no partial fonts.css behind.
            var fontsCssContent = GenerateFontsCss(fontsDirectory, baseUrl);
            File.WriteAllText(fontsCssPath, fontsCssContent);

            Log.Information(
                "Generated fonts.css at {FontsCssPath} (reading fonts from {FontsDirectory})",
                fontsCssPath, fontsDirectory);

            return fontsCssPath;
        }
        catch (Exception ex)
        {
            Log.Error(
                ex,
                "Error generating fonts.css. FontsDirectory: {FontsDirectory}, OutputDirectory: {OutputDirectory}",
                fontsDirectory, outputDirectory);
            return null;
        }
    }

    /// <summary>
    /// Scans the font files and derives family, weight and style from their
    /// file names to generate the @font-face CSS.
    /// </summary>
    public static string GenerateFontsCss(string fontsDirectory, string baseUrl)
    {
        // Each pattern searches only the top level of the directory, so files in subfolders such
        // as standard14 are not collected here; the fixed table covers those.
        var fontFiles = Directory.GetFiles(fontsDirectory, "*.ttf")
            .Concat(Directory.GetFiles(fontsDirectory, "*.otf"))
            .Concat(Directory.GetFiles(fontsDirectory, "*.woff"))
            .Concat(Directory.GetFiles(fontsDirectory, "*.woff2"))
            .ToList();

        var cssBuilder = new StringBuilder();
        cssBuilder.AppendLine("/* Dynamically Generated Font Face Definitions */");
        cssBuilder.AppendLine();

        // With no matching files, the header comment is followed directly by the Standard 14
        // rules, and the usage-example comment is left out.
        if (fontFiles.Any())
        {
            // Group files by font family based on file naming
            var groupedFonts = fontFiles
                .Select(file => new
                {
                    FilePath = file,
                    FileName = Path.GetFileName(file),
                    Extension = Path.GetExtension(file).TrimStart('.'),
                    FontInfo = ParseFontInfo(Path.GetFileNameWithoutExtension(file))
                })
                .GroupBy(f => f.FontInfo.FontName)
                .OrderBy(g => g.Key);

            // Files whose names reduce to the same family share one block and one font-family
            // value; for example, Roboto-Regular.ttf and Roboto-BoldItalic.woff2 both become
            // Roboto.
            foreach (var group in groupedFonts)
            {
                cssBuilder.AppendLine($"/* {group.Key} Family */");

                // Within a family, faces are ordered by numeric weight and then by the style
                // string, so for equal weights italic comes before normal and normal before
                // oblique.
                foreach (var fontFile in group.OrderBy(f => f.FontInfo.Weight).ThenBy(f => f.FontInfo.Style))
                {
                    var format = GetFontFormat(fontFile.Extension);

                    cssBuilder.AppendLine("@font-face {");
                    cssBuilder.AppendLine($"    font-family: '{group.Key}';");
                    // A slash is inserted between baseUrl and fonts, so baseUrl is expected
                    // without a trailing one. The file name is used exactly as found on disk,
                    // extension included.
                    cssBuilder.AppendLine($"    src: url('{baseUrl}/fonts/{fontFile.FileName}') format('{format}');");
                    // The weight is the number that ParseFontInfo chose, one of 100, 200, 300,
                    // 400, 500, 600, 700, 800 or 900.
                    cssBuilder.AppendLine($"    font-weight: {fontFile.FontInfo.Weight};");
                    cssBuilder.AppendLine($"    font-style: {fontFile.FontInfo.Style};");
                    cssBuilder.AppendLine("}");
                    cssBuilder.AppendLine();
                }
            }

            cssBuilder.AppendLine("/* Usage Example:");
            cssBuilder.AppendLine(" * body { font-family: 'FontName', sans-serif; font-weight: 400; }");
            cssBuilder.AppendLine(" */");
        }

        // The Standard 14 rules are appended whether or not any files were found, so every
        // generated stylesheet contains those fourteen faces.
        AppendStandard14Faces(cssBuilder, baseUrl);
        return cssBuilder.ToString();
    }

    /// <summary>
    /// Adobe Standard 14 PDF font substitutes. Maps each PDF font name to
    /// the URW Nimbus font file bundled in the fonts directory, exposing
    /// URW Nimbus (metric-compatible with Adobe's standard 14) under the
    /// same name.
    /// </summary>
    private static readonly (string FamilyName, string File, bool Bold, bool Italic)[] Standard14Map = new[]
    {
        ("Times-Roman",         "standard14/n021003l.ttf", false, false),
        ("Times-Bold",          "standard14/n021004l.ttf", true,  false),
        ("Times-Italic",        "standard14/n021023l.ttf", false, true),
        ("Times-BoldItalic",    "standard14/n021024l.ttf", true,  true),
        ("Helvetica",           "standard14/n019003l.ttf", false, false),
        ("Helvetica-Bold",      "standard14/n019004l.ttf", true,  false),
        ("Helvetica-Oblique",   "standard14/n019023l.ttf", false, true),
        ("Helvetica-BoldOblique","standard14/n019024l.ttf", true,  true),
        ("Courier",             "standard14/n022003l.ttf", false, false),
        ("Courier-Bold",        "standard14/n022004l.ttf", true,  false),
        ("Courier-Oblique",     "standard14/n022023l.ttf", false, true),
        ("Courier-BoldOblique", "standard14/n022024l.ttf", true,  true),
        ("Symbol",              "standard14/s050000l.ttf", false, false),
        ("ZapfDingbats",        "standard14/d050000l.ttf", false, false),
    };

    /// <summary>
    /// Each table entry becomes its own family named after the PDF font, so Helvetica-Bold is a
    /// separate family with weight 700, not a bold face of Helvetica. The flags only choose weight
    /// 700 or 400 and style italic or normal. Every file is declared as truetype, with its path
    /// relative to the /fonts/ URL.
    /// </summary>
    private static void AppendStandard14Faces(StringBuilder sb, string baseUrl)
    {
        sb.AppendLine();
        sb.AppendLine("/* Adobe Standard 14 Font Substitutes (URW Nimbus) */");
        sb.AppendLine();
        foreach (var (name, file, bold, italic) in Standard14Map)
        {
            sb.AppendLine("@font-face {");
            sb.AppendLine($"    font-family: '{name}';");
            sb.AppendLine($"    src: url('{baseUrl}/fonts/{file}') format('truetype');");
            sb.AppendLine($"    font-weight: {(bold ? "700" : "400")};");
            sb.AppendLine($"    font-style: {(italic ? "italic" : "normal")};");
            sb.AppendLine("    font-display: swap;");
            sb.AppendLine("}");
            sb.AppendLine();
        }
    }

    /// <summary>
    /// Attempts to parse font family name, weight, and style from a filename.
    /// </summary>
    private static (string FontName, int Weight, string Style) ParseFontInfo(string fileNameWithoutExtension)
    {
        // Keywords are found as substrings anywhere in the lowercased name, but they are removed
        // case-insensitively from the original string. This keeps the original capitals for the
        // camel-case split at the end.
        var fontName = fileNameWithoutExtension;
        var weight = 400; // Default regular
        var style = "normal"; // Default regular

        var lower = fileNameWithoutExtension.ToLowerInvariant();

        // Extract style
        if (lower.Contains("italic"))
        {
            // Italic is tested before oblique, and only one of the two applies. The style and
            // weight checks are independent, so one name can set both.
            style = "italic";
            fontName = Regex.Replace(fontName, @"Italic", "", RegexOptions.IgnoreCase).Trim();
            fontName = Regex.Replace(fontName, @"-Italic", "", RegexOptions.IgnoreCase).Trim();
            fontName = Regex.Replace(fontName, @"_Italic", "", RegexOptions.IgnoreCase).Trim();
        }
        else if (lower.Contains("oblique"))
        {
            style = "oblique";
            fontName = Regex.Replace(fontName, @"Oblique", "", RegexOptions.IgnoreCase).Trim();
            fontName = Regex.Replace(fontName, @"-Oblique", "", RegexOptions.IgnoreCase).Trim();
            fontName = Regex.Replace(fontName, @"_Oblique", "", RegexOptions.IgnoreCase).Trim();
        }

        // Extract weight
        if (lower.Contains("thin"))
        {
            // Weight keywords are tested in this order, and only the first match counts, so longer
            // words come before the shorter words they contain: extralight before light, semibold
            // and extrabold before bold. For example, OpenSans-SemiBold matches semibold, gets
            // 600, and is left as OpenSans- once SemiBold is removed.
            weight = 100;
            fontName = Regex.Replace(fontName, @"Thin", "", RegexOptions.IgnoreCase).Trim();
            fontName = Regex.Replace(fontName, @"-Thin", "", RegexOptions.IgnoreCase).Trim();
            fontName = Regex.Replace(fontName, @"_Thin", "", RegexOptions.IgnoreCase).Trim();
        }
        else if (lower.Contains("extralight") || lower.Contains("extra-light") || lower.Contains("extra_light"))
        {
            weight = 200;
            fontName = Regex.Replace(fontName, @"ExtraLight", "", RegexOptions.IgnoreCase).Trim();
            fontName = Regex.Replace(fontName, @"Extra-Light", "", RegexOptions.IgnoreCase).Trim();
            fontName = Regex.Replace(fontName, @"Extra_Light", "", RegexOptions.IgnoreCase).Trim();
            fontName = Regex.Replace(fontName, @"-ExtraLight", "", RegexOptions.IgnoreCase).Trim();
            fontName = Regex.Replace(fontName, @"_ExtraLight", "", RegexOptions.IgnoreCase).Trim();
        }
        else if (lower.Contains("light"))
        {
            weight = 300;
            fontName = Regex.Replace(fontName, @"Light", "", RegexOptions.IgnoreCase).Trim();
            fontName = Regex.Replace(fontName, @"-Light", "", RegexOptions.IgnoreCase).Trim();
            fontName = Regex.Replace(fontName, @"_Light", "", RegexOptions.IgnoreCase).Trim();
        }
        else if (lower.Contains("medium"))
        {
            weight = 500;
            fontName = Regex.Replace(fontName, @"Medium", "", RegexOptions.IgnoreCase).Trim();
            fontName = Regex.Replace(fontName, @"-Medium", "", RegexOptions.IgnoreCase).Trim();
            fontName = Regex.Replace(fontName, @"_Medium", "", RegexOptions.IgnoreCase).Trim();
        }
        else if (lower.Contains("semibold") || lower.Contains("semi-bold") || lower.Contains("semi_bold"))
        {
            weight = 600;
            fontName = Regex.Replace(fontName, @"Semibold", "", RegexOptions.IgnoreCase).Trim();
            fontName = Regex.Replace(fontName, @"SemiBold", "", RegexOptions.IgnoreCase).Trim();
            fontName = Regex.Replace(fontName, @"Semi-Bold", "", RegexOptions.IgnoreCase).Trim();
            fontName = Regex.Replace(fontName, @"Semi_Bold", "", RegexOptions.IgnoreCase).Trim();
            fontName = Regex.Replace(fontName, @"-Semibold", "", RegexOptions.IgnoreCase).Trim();
            fontName = Regex.Replace(fontName, @"_Semibold", "", RegexOptions.IgnoreCase).Trim();
        }
        else if (lower.Contains("extrabold") || lower.Contains("extra-bold") || lower.Contains("extra_bold"))
        {
            // ExtraBold has to be tested ahead of plain bold; otherwise a name like
            // Inter-ExtraBold would be read as 700.
            weight = 800;
            fontName = Regex.Replace(fontName, @"ExtraBold", "", RegexOptions.IgnoreCase).Trim();
            fontName = Regex.Replace(fontName, @"Extra-Bold", "", RegexOptions.IgnoreCase).Trim();
            fontName = Regex.Replace(fontName, @"Extra_Bold", "", RegexOptions.IgnoreCase).Trim();
            fontName = Regex.Replace(fontName, @"-ExtraBold", "", RegexOptions.IgnoreCase).Trim();
            fontName = Regex.Replace(fontName, @"_ExtraBold", "", RegexOptions.IgnoreCase).Trim();
        }
        else if (lower.Contains("bold"))
        {
            weight = 700;
            fontName = Regex.Replace(fontName, @"Bold", "", RegexOptions.IgnoreCase).Trim();
            fontName = Regex.Replace(fontName, @"-Bold", "", RegexOptions.IgnoreCase).Trim();
            fontName = Regex.Replace(fontName, @"_Bold", "", RegexOptions.IgnoreCase).Trim();
        }
        else if (lower.Contains("black"))
        {
            // Black is reached only when no earlier keyword matched, so a name containing both
            // bold and black gets 700.
            weight = 900;
            fontName = Regex.Replace(fontName, @"Black", "", RegexOptions.IgnoreCase).Trim();
            fontName = Regex.Replace(fontName, @"-Black", "", RegexOptions.IgnoreCase).Trim();
            fontName = Regex.Replace(fontName, @"_Black", "", RegexOptions.IgnoreCase).Trim();
        }
        else if (lower.Contains("regular"))
        {
            // Regular keeps the default 400 and only removes the word from the family name. A file
            // with no keyword at all keeps its full name and weight 400.
            weight = 400;
            fontName = Regex.Replace(fontName, @"Regular", "", RegexOptions.IgnoreCase).Trim();
            fontName = Regex.Replace(fontName, @"-Regular", "", RegexOptions.IgnoreCase).Trim();
            fontName = Regex.Replace(fontName, @"_Regular", "", RegexOptions.IgnoreCase).Trim();
        }

        // Clean up trailing separators
        fontName = fontName.TrimEnd('-', '_');

        // Split camel-case words with a space
        fontName = Regex.Replace(fontName, @"([a-z])([A-Z])", "$1 $2");

        // Trace for Roboto-BoldItalic: the italic step gives style italic and the name
        // Roboto-Bold, the bold step gives 700 and Roboto-, and the trailing-separator trim leaves
        // Roboto. OpenSans- trims to OpenSans, which the camel-case split turns into Open Sans.
        return (fontName, weight, style);
    }

    /// <summary>
    /// Maps font file extensions to CSS font format strings.
    /// </summary>
    private static string GetFontFormat(string extension)
    {
        // The extension arrives without its dot and in any case. Anything not listed, including an
        // empty string, falls back to truetype; from GenerateFontsCss only the four scanned
        // extensions arrive here.
        return extension.ToLowerInvariant() switch
        {
            "ttf" => "truetype",
            "otf" => "opentype",
            "woff" => "woff",
            "woff2" => "woff2",
            "eot" => "embedded-opentype",
            "svg" => "svg",
            _ => "truetype"
        };
    }
}
