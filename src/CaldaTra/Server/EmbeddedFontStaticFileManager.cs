using System.Text;
using CaldaTra.Native;

namespace CaldaTra.Server;

/// <summary>
/// Writes and deletes per-connection embedded-font WOFF + fonts.css under
/// {rootDirectory}/doc-{connectionId}/, where the directory name is
/// "doc-" plus a sanitized form of the SignalR connectionId (only
/// letters, digits, hyphens, and underscores are kept). Materializes a
/// document's embedded fonts where the client can reach them, and tears
/// that directory down again when it is no longer needed.
/// </summary>
public sealed class EmbeddedFontStaticFileManager
{
    private readonly string _root;

    /// <param name="rootDirectory">
    /// Root directory under which the "doc-{connectionId}" subdirectories
    /// are created. The directory is created (recursively) if missing.
    /// </param>
    public EmbeddedFontStaticFileManager(string rootDirectory)
    {
        _root = rootDirectory;
        Directory.CreateDirectory(_root);
    }

    /// <summary>
    /// Writes a WOFF file per embedded font plus a fonts.css that wires
    /// each one up as an @font-face. Overwrites any existing files in the
    /// connection's directory. The directory is created if it doesn't
    /// already exist.
    /// </summary>
    /// <param name="connectionId">SignalR connectionId, used to derive the doc directory name.</param>
    /// <param name="fonts">Manifest entries of the document's embedded fonts.</param>
    /// <param name="woffSource">
    /// Callback returning the WOFF bytes for a given font id. Returning
    /// null skips that font (its @font-face isn't emitted).
    /// </param>
    public void Write(string connectionId, IEnumerable<EmbeddedFontInfo> fonts, Func<string, byte[]?> woffSource)
    {
        // The same sanitized segment is derived in Write, Delete and SweepOrphans, so a
        // connection's directory is always found again under one name. An id with no allowed
        // characters becomes "doc-" itself.
        var safe = SanitizeConnectionId(connectionId);
        var dir = Path.Combine(_root, $"doc-{safe}");
        Directory.CreateDirectory(dir);

        var fontsCss = new StringBuilder();
        foreach (var f in fonts)
        {
            // The callback is asked once per manifest entry; a duplicate Id writes the same WOFF
            // file twice and emits two identical @font-face blocks.
            var woffBytes = woffSource(f.Id);
            if (woffBytes == null) continue;  // missing font - skip rather than 404
            // The font Id is used unchanged as the file name and the CSS family name, unlike the
            // connection id, which is sanitized.
            File.WriteAllBytes(Path.Combine(dir, f.Id + ".woff"), woffBytes);
            // URL form inside @font-face uses forward-slashes
            fontsCss.AppendLine("@font-face {");
            fontsCss.AppendLine($"  font-family: \"{f.Id}\";");
            // The url is relative, so the browser resolves it against the fonts.css location
            // inside the same doc directory.
            fontsCss.AppendLine($"  src: url(\"{f.Id}.woff\") format(\"woff\");");
            fontsCss.AppendLine($"  font-weight: normal;");
            fontsCss.AppendLine($"  font-style: normal;");
            fontsCss.AppendLine($"  font-display: swap;");
            fontsCss.AppendLine("}");
        }
        // fonts.css is rewritten on every call, even when no font produced bytes; an empty
        // manifest leaves an empty stylesheet in place of an older one.
        File.WriteAllText(Path.Combine(dir, "fonts.css"), fontsCss.ToString(), Encoding.UTF8);
    }

    /// <summary>
    /// Removes the connection's doc-{safeId} directory and everything in
    /// it (WOFF files, fonts.css). Safe to call when the directory
    /// doesn't exist - it's a no-op in that case.
    /// </summary>
    /// <param name="connectionId">SignalR connectionId, used to derive the doc directory name.</param>
    public void Delete(string connectionId)
    {
        var safe = SanitizeConnectionId(connectionId);
        var dir = Path.Combine(_root, $"doc-{safe}");
        // The existence check turns a repeated Delete, or one after a sweep, into a no-op instead
        // of an exception.
        if (Directory.Exists(dir))
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    /// <summary>
    /// Removes every doc-* directory under <see cref="_root"/> whose
    /// suffix is NOT in <paramref name="liveConnectionIds"/>. Used by
    /// <see cref="EmbeddedFontSweeper"/> to clean up dirs left behind by
    /// connections that disconnected without a graceful Delete.
    /// </summary>
    /// <param name="liveConnectionIds">
    /// Set of currently active SignalR connection IDs. A directory named
    /// "doc-foo" is preserved only if "foo" is in this set.
    /// </param>
    public void SweepOrphans(IReadOnlySet<string> liveConnectionIds)
    {
        if (!Directory.Exists(_root)) return;
        foreach (var dir in Directory.EnumerateDirectories(_root, "doc-*"))
        {
            var name = Path.GetFileName(dir);
            // The suffix compared here is the sanitized id, so the live set matches only when ids
            // survive sanitizing unchanged; any other id has its directory removed on each sweep.
            var id = name.Substring("doc-".Length);
            if (!liveConnectionIds.Contains(id))
            {
                // A directory that is in use or locked stays put and is tried again on the next
                // sweep.
                try { Directory.Delete(dir, recursive: true); } catch { /* don't let one bad dir kill the sweep */ }
            }
        }
    }

    /// <summary>
    /// Strips every character except letters, digits, hyphens, and
    /// underscores from <paramref name="id"/>. SignalR connection IDs are
    /// typically alphanumeric (with occasional hyphens), so this is a
    /// no-op for real inputs; it's a defence against path traversal
    /// when the ID is reused as a filesystem segment.
    /// </summary>
    private static string SanitizeConnectionId(string id)
    {
        // Capacity is the input length because the result can only shrink.
        var sb = new StringBuilder(id.Length);
        foreach (var ch in id)
        {
            // char.IsLetterOrDigit also accepts non-ASCII letters and digits, so such characters
            // pass through into the directory name.
            if (char.IsLetterOrDigit(ch) || ch == '-' || ch == '_') sb.Append(ch);
        }
        return sb.ToString();
    }
}
