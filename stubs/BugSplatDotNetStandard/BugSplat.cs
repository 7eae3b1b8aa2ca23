// Stand-in for the BugSplat.DotNetStandard package (a crash-report service client, which no registry
// here serves and which is not rebuilt): Post writes one report file into a "bugsplat" folder under
// the temp directory instead of sending it.
namespace BugSplatDotNetStandard;

public class ExceptionPostOptions
{
    public string? Description { get; set; }
    public List<FileInfo> Attachments { get; } = [];
}

public class BugSplat(string database, string application, string version)
{
    public async Task Post(Exception exception, ExceptionPostOptions? options = null)
    {
        var directory = Path.Combine(Path.GetTempPath(), "bugsplat");
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, $"{application}-{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.txt");
        var attachments = string.Join(", ", options?.Attachments.Select(a => a.Name) ?? []);
        await File.WriteAllTextAsync(path,
            $"Database: {database}\nApplication: {application}\nVersion: {version}\n" +
            $"Description: {options?.Description}\nAttachments: {attachments}\n\n{exception}\n");
    }
}
