/*
 * A SignalR hub that turns each client call into a call on the document service, keyed by the
 * caller's connection id. Every handler pushes ConnectionId and ProcessId into the Serilog log
 * context, so each log line written during the call carries both. On connect the hub starts a
 * stopwatch and registers a new XfaDocument with the service. SendOpen picks up that stopwatch so
 * the open can be timed, and the stopwatch is dropped on disconnect. Requests that name a server
 * file path, whether to open a document or inside a file attachment annotation, are refused for
 * non-local connections unless the configuration turns that check off.
 */
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json;
using Serilog;
using Serilog.Context;

namespace CaldaTra.Server {
    public class XfaHub : Hub {
        private readonly IDocumentService _XfaDocumentService;
        /// <summary>
        /// Static because SignalR creates a new hub instance for each call, so an instance field
        /// would not last from OnConnectedAsync until SendOpen. It is concurrent because many
        /// connections read and write it at once.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Stopwatch> _perfTimers = new();

        public XfaHub(IDocumentService XfaDocumentService) {
            _XfaDocumentService = XfaDocumentService;
        }

        /// <summary>
        /// Check if the connection is from localhost (for file path security)
        /// </summary>
        private bool IsLocalConnection() {
            // Without an HTTP context or a remote address the connection counts as remote, so the
            // file path check denies access.
            var httpContext = Context.GetHttpContext();
            if (httpContext == null) {
                return false;
            }

            var remoteIp = httpContext.Connection.RemoteIpAddress;
            if (remoteIp == null) {
                return false;
            }

            // Check for loopback addresses (127.0.0.1, ::1)
            if (remoteIp.ToString() == "127.0.0.1" || remoteIp.ToString() == "::1") {
                return true;
            }

            // Check if IP is loopback (IPv4 or IPv6)
            if (System.Net.IPAddress.IsLoopback(remoteIp)) {
                return true;
            }

            // Check local IP address
            var localIp = httpContext.Connection.LocalIpAddress;
            if (localIp != null && remoteIp.Equals(localIp)) {
                return true;
            }

            return false;
        }

        public override async Task OnConnectedAsync() {
            // Both properties are popped when the using blocks end, so they apply only to log
            // lines written inside this handler.
            using (LogContext.PushProperty("ConnectionId", Context.ConnectionId))
            using (LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id)) {
                Log.Information("Client connected. Starting perf timer.");
                var perfTimer = new Stopwatch();
                perfTimer.Start();
                // The indexer replaces any timer already stored under this id instead of throwing.
                _perfTimers[Context.ConnectionId] = perfTimer;
                // Registers the connection's document with the service before the client can send
                // any other request for it.
                _XfaDocumentService.NewDocument(Context.ConnectionId, new XfaDocument());
            }

            await base.OnConnectedAsync();
        }

        public override async Task OnDisconnectedAsync(Exception? exception) {
            using (LogContext.PushProperty("ConnectionId", Context.ConnectionId))
            using (LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id)) {
                Log.Information("Client disconnected");
                _XfaDocumentService.Disconnect(Context.ConnectionId);
                // TryRemove does nothing if no timer was stored, so a disconnect without a
                // matching connect is harmless.
                _perfTimers.TryRemove(Context.ConnectionId, out _);
            }

            await base.OnDisconnectedAsync(exception);
        }

        /// <summary>
        /// Chooses the source in priority order: FilePath, then Data, and otherwise an error. If
        /// FilePath is set, Data is ignored.
        /// </summary>
        public async Task SendOpen(Messages.SendOpenMessage message) {
            using (LogContext.PushProperty("ConnectionId", Context.ConnectionId))
            using (LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id)) {
                Stopwatch? perfTimer = null;
                // If no timer is found, null goes to the service and the open is not timed.
                if (_perfTimers.TryGetValue(Context.ConnectionId, out var foundTimer)) {
                    Log.Information("Time to receive document data from client: {ElapsedMilliseconds} ms", foundTimer.ElapsedMilliseconds);
                    perfTimer = foundTimer;
                }

                // Handle FilePath option - read file directly on server
                string dataUri;
                if (!string.IsNullOrEmpty(message.FilePath)) {
                    // Security: Check if connection is local for file path access
                    var isLocal = IsLocalConnection();
                    // The configuration is read only when a file path is supplied, because only
                    // that case needs the security flag.
                    var config = ConfigurationService.GetConfiguration();

                    // Only allow file path access from local connections unless security check is disabled
                    if (!isLocal && !config.DisableFilePathAccessSecurityCheck) {
                        Log.Error("File path access denied for remote connection: {RemoteIp}, FilePath: {FilePath}",
                            Context.GetHttpContext()?.Connection?.RemoteIpAddress?.ToString() ?? "unknown",
                            message.FilePath);
                        // This throw sits outside the try below, so none of its catch blocks log
                        // or handle it again.
                        throw new UnauthorizedAccessException("File path access is only allowed from local connections");
                    }

                    Log.Information("Opening document from file path: {FilePath} (Local: {IsLocal})", message.FilePath, isLocal);

                    try {
                        // Read file as bytes and pass to service (avoids string conversion corruption)
                        byte[] fileData;
                        // Open file with share mode that allows other processes to read/write (important for Windows)
                        using (var stream = new FileStream(message.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete)) {
                            // The buffer is sized from the file length when the file is opened.
                            // Another process may still write to it because of the share flags. If
                            // the file shrinks meanwhile, ReadExactlyAsync throws
                            // EndOfStreamException, which the IOException catch below handles. If
                            // it grows, only the first Length bytes are read.
                            fileData = new byte[stream.Length];
                            await stream.ReadExactlyAsync(fileData);
                        }
                        Log.Information("Read {FileSize} bytes from file", fileData.Length);

                        // Pass raw bytes to service
                        Log.Information("Opening document on server from file bytes");
                        // The bytes go to the service as they are, without conversion to a base64
                        // data URI.
                        _XfaDocumentService.OpenDocumentFromBytes(Context.ConnectionId, fileData, perfTimer);
                        // Returning here skips the OpenDocument call at the end of the method,
                        // which would otherwise need dataUri.
                        return; // Early return to skip string conversion
                    }
                    catch (FileNotFoundException ex) {
                        Log.Error(ex, "File not found: {FilePath}", message.FilePath);
                        throw;
                    }
                    catch (DirectoryNotFoundException ex) {
                        Log.Error(ex, "Directory not found for file: {FilePath}", message.FilePath);
                        throw;
                    }
                    catch (UnauthorizedAccessException ex) {
                        Log.Error(ex, "Access denied to file: {FilePath}", message.FilePath);
                        throw;
                    }
                    catch (IOException ex) {
                        Log.Error(ex, "Could not read file: {FilePath}", message.FilePath);
                        throw;
                    }
                }
                else if (!string.IsNullOrWhiteSpace(message.Data)) {
                    // Data made only of whitespace fails the check above and falls to the error
                    // branch below.
                    Log.Information("Opening document from base64 data");

                    // Normalize data URI prefix (handle both raw base64 and data URI formats)
                    if (message.Data.StartsWith("data:application/pdf;base64,")) {
                        // Already correctly formatted
                        dataUri = message.Data;
                    }
                    else if (message.Data.StartsWith("data:")) {
                        // Has data URI prefix but might be incorrectly formatted, extract base64 portion
                        var base64Index = message.Data.IndexOf("base64,");
                        // Example: "data:application/octet-stream;base64,AAAA" has "base64," at
                        // index 30, so the substring starts at 37 and gives "AAAA". The result is
                        // "data:application/pdf;base64,AAAA", so a wrong media type is replaced
                        // with the PDF one.
                        if (base64Index >= 0) {
                            var base64Data = message.Data.Substring(base64Index + 7); // Remove everything before and including "base64,"
                            dataUri = "data:application/pdf;base64," + base64Data;
                            Log.Debug("Normalized data URI prefix");
                        }
                        else {
                            Log.Error("Invalid data URI format: missing base64 marker");
                            // A data URI with no base64 marker, such as "data:text/plain,hello",
                            // is refused because the service expects base64 content.
                            throw new ArgumentException("Invalid data URI format: data URIs must include 'base64,' marker");
                        }
                    }
                    else {
                        // Raw base64 data, add prefix
                        dataUri = "data:application/pdf;base64," + message.Data;
                        // Input without a "data:" prefix is taken as bare base64 and used
                        // unchanged after the added prefix.
                        Log.Debug("Added data URI prefix to raw base64");
                    }
                }
                else {
                    Log.Error("SendOpenMessage has neither FilePath nor Data");
                    // Reached when FilePath is null or empty and Data is null, empty or
                    // whitespace.
                    throw new ArgumentException("SendOpenMessage must have either FilePath or Data");
                }

                Log.Information("Opening document on server");
                // Every branch that reaches this line has assigned dataUri, because the others
                // either threw or returned after the byte-based open.
                _XfaDocumentService.OpenDocument(Context.ConnectionId, dataUri, perfTimer);
            }
        }

        /// <summary>
        /// SendClose, SendSaveAs and the handlers below only log and forward to the service method
        /// of the same meaning, using the caller's connection id.
        /// </summary>
        public void SendClose() {
            using (LogContext.PushProperty("ConnectionId", Context.ConnectionId))
            using (LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id)) {
                Log.Information("Closing document");
                _XfaDocumentService.CloseDocument(Context.ConnectionId);
            }
        }

        public void SendSaveAs(Messages.SaveAsMessage message) {
            using (LogContext.PushProperty("ConnectionId", Context.ConnectionId))
            using (LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id)) {
                Log.Information("Saving document as {Flatten} {ForPrint}", message.Flatten, message.ForPrint);
                // ForPrint is forwarded even though the service parameter defaults to false.
                _XfaDocumentService.SaveAsDocument(Context.ConnectionId, message.Flatten, message.ForPrint);
            }
        }

        public void SendUpdate(Messages.UpdateMessage message) {
            using (LogContext.PushProperty("ConnectionId", Context.ConnectionId))
            using (LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id)) {
                // Logs the field name and the new value before the whole message goes to the
                // service.
                Log.Information("Updating document: {Name} = {Value}", message.Name, message.Value);
                _XfaDocumentService.UpdateDocument(Context.ConnectionId, message);
            }
        }

        public void SendGetPages(Messages.GetPagesMessage message) {
            using (LogContext.PushProperty("ConnectionId", Context.ConnectionId))
            using (LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id)) {
                Log.Information("Getting pages: FirstPage = {FirstPage}, NumPages = {NumPages}", message.FirstPage, message.NumPages);
                // The page range is forwarded as given, with no check on FirstPage or NumPages
                // here.
                _XfaDocumentService.GetDocumentPages(Context.ConnectionId, message.FirstPage, message.NumPages);
            }
        }

        public void SendSearch(Messages.SearchMessage message) {
            using (LogContext.PushProperty("ConnectionId", Context.ConnectionId))
            using (LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id)) {
                Log.Information("Searching document: WholeWords = {WholeWords}, CaseSensitive = {CaseSensitive}, IncludeComments = {IncludeComments}", message.WholeWords, message.CaseSensitive, message.IncludeComments);
                // The whole search message is passed on. Only its option flags are logged.
                _XfaDocumentService.Search(Context.ConnectionId, message);
            }
        }

        public void SendCancelSearch() {
            using (LogContext.PushProperty("ConnectionId", Context.ConnectionId))
            using (LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id)) {
                Log.Information("Cancelling search");
                // Needs no message, because the connection id tells the service which search to
                // cancel.
                _XfaDocumentService.CancelSearch(Context.ConnectionId);
            }
        }

        public void DeleteAnnotation(Messages.DeleteAnnotationMessage message) {
            using (LogContext.PushProperty("ConnectionId", Context.ConnectionId))
            using (LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id)) {
                Log.Information("Deleting annotation: PageIndex = {PageIndex}, UID = {UID}", message.PageIndex, message.Uid);
                // The annotation is found by page index and UID.
                _XfaDocumentService.DeleteAnnotation(Context.ConnectionId, message.PageIndex, message.Uid);
            }
        }

        public void OpenFileAttachmentAnnotation(Messages.OpenFileAttachmentAnnotationMessage message) {
            using (LogContext.PushProperty("ConnectionId", Context.ConnectionId))
            using (LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id)) {
                // Unlike most handlers, this one writes no log line of its own and only forwards
                // the page, UID, launch type and serialize flag.
                _XfaDocumentService.OpenFileAttachmentAnnotation(Context.ConnectionId, message.PageIndex, message.Uid, message.LaunchType, message.Serialize);
            }
        }

        /// <summary>
        /// Validates that file path access is allowed for the connection.
        /// Throws UnauthorizedAccessException if the connection is remote and DisableFilePathAccessSecurityCheck is false.
        /// </summary>
        private void EnsureFilePathAccessAllowed(BaseAnnotation annotation) {
            // Any annotation that is not a file attachment, or is one with an empty path, passes
            // without a check. The rule is the same as the file path rule in SendOpen.
            if (annotation is FileAttachmentAnnotation fileAttachment &&
                !string.IsNullOrEmpty(fileAttachment.FilePath)) {
                var isLocal = IsLocalConnection();
                var config = ConfigurationService.GetConfiguration();

                if (!isLocal && !config.DisableFilePathAccessSecurityCheck) {
                    Log.Error("File path access denied for remote connection: {RemoteIp}, FilePath: {FilePath}",
                        Context.GetHttpContext()?.Connection?.RemoteIpAddress?.ToString() ?? "unknown",
                        fileAttachment.FilePath);
                    throw new UnauthorizedAccessException("File path access is only allowed from local connections");
                }
            }
        }

        public void UpdateAnnotation(UpdateAnnotationMessage message) {
            using (LogContext.PushProperty("ConnectionId", Context.ConnectionId))
            using (LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id)) {
                // The check runs before the service call, so a refused annotation never reaches
                // the service.
                EnsureFilePathAccessAllowed(message.Annotation);
                _XfaDocumentService.UpdateAnnotation(Context.ConnectionId, message.PageIndex, message.Annotation);
            }
        }

        public void AddMarkup(AddMarkupMessage message) {
            using (LogContext.PushProperty("ConnectionId", Context.ConnectionId))
            using (LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id)) {
                // Only the markup is checked. The popup is forwarded without any file path check.
                EnsureFilePathAccessAllowed(message.Markup);
                Log.Information("Adding markup: PageIndex = {PageIndex}", message.PageIndex);
                _XfaDocumentService.AddMarkup(Context.ConnectionId, message.PageIndex, message.Markup, message.Popup, message.AppearanceSource);
            }
        }

        public void FlattenAnnotation(Messages.FlattenAnnotationMessage message) {
            using (LogContext.PushProperty("ConnectionId", Context.ConnectionId))
            using (LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id)) {
                // The page index and UID appear in the log only when a single annotation is
                // flattened. PageIndex is nullable and is passed on as it is.
                Log.Information(message.FlattenAll ? "Flattening all annotations." : $"Flattening annotation: page {message.PageIndex} id {message.Uid}");
                _XfaDocumentService.FlattenAnnotation(Context.ConnectionId, message.FlattenAll, message.PageIndex, message.Uid);
            }
        }

        public void SendReset() {
            using (LogContext.PushProperty("ConnectionId", Context.ConnectionId))
            using (LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id)) {
                Log.Information("Resetting document");
                // Reset, undo and redo carry no message body, and each acts on this connection's
                // document through its connection id.
                _XfaDocumentService.ResetDocument(Context.ConnectionId);
            }
        }

        public void SendUndo() {
            using (LogContext.PushProperty("ConnectionId", Context.ConnectionId))
            using (LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id)) {
                Log.Information("Undoing last action");
                _XfaDocumentService.UndoDocument(Context.ConnectionId);
            }
        }

        public void SendRedo() {
            using (LogContext.PushProperty("ConnectionId", Context.ConnectionId))
            using (LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id)) {
                Log.Information("Redoing last action");
                _XfaDocumentService.RedoDocument(Context.ConnectionId);
            }
        }

        public void SendPrint() {
            using (LogContext.PushProperty("ConnectionId", Context.ConnectionId))
            using (LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id)) {
                Log.Information("Printing document");
                // Print, save, save-on-exit and email likewise pass only the connection id.
                _XfaDocumentService.PrintDocument(Context.ConnectionId);
            }
        }

        public void SendSave() {
            using (LogContext.PushProperty("ConnectionId", Context.ConnectionId))
            using (LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id)) {
                Log.Information("Saving document");
                _XfaDocumentService.SaveDocument(Context.ConnectionId);
            }
        }

        public void SendSaveOnExit() {
            using (LogContext.PushProperty("ConnectionId", Context.ConnectionId))
            using (LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id)) {
                Log.Information("Saving document on exit");
                _XfaDocumentService.SaveOnExitDocument(Context.ConnectionId);
            }
        }

        public void SendEmail() {
            using (LogContext.PushProperty("ConnectionId", Context.ConnectionId))
            using (LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id)) {
                Log.Information("Emailing document");
                _XfaDocumentService.EmailDocument(Context.ConnectionId);
            }
        }

        public void NotifyFieldEdit(Messages.UserInputMessage message) {
            using (LogContext.PushProperty("ConnectionId", Context.ConnectionId))
            using (LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id)) {
                Log.Information("Editing field");
                // The message's Value field becomes the service's previousValue argument, together
                // with the change text and the selection range.
                _XfaDocumentService.NotifyFieldEdit(Context.ConnectionId, message.Name, message.Change, message.Value, message.StartSelection, message.EndSelection);
            }
        }

        public void SendMessageBoxResult(MessageBoxResultMessage message) {
            using (LogContext.PushProperty("ConnectionId", Context.ConnectionId))
            using (LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id)) {
                Log.Information("MessageBox result received: {Result}", message.Result);
                // The result string is forwarded as received.
                _XfaDocumentService.MessageBoxResult(Context.ConnectionId, message.Result);
            }
        }

        public void SendFilePickerResult(Messages.FilePickerResultMessage message) {
            using (LogContext.PushProperty("ConnectionId", Context.ConnectionId))
            using (LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id)) {
                // Builds a log string with "; " after every path, so ["a", "b"] logs as "a; b; "
                // and an empty list logs as an empty string.
                var pathsString = new System.Text.StringBuilder();
                foreach (var path in message.Paths) {
                    pathsString.Append(path);
                    pathsString.Append("; ");
                }
                Log.Information("File picker result received. Paths: {Paths}", pathsString.ToString());
                _XfaDocumentService.FilePickerResult(Context.ConnectionId, message.Paths);
            }
        }

        public void RenderMarkupAppearance(Messages.RenderMarkupAppearanceMessage message) {
            using (LogContext.PushProperty("ConnectionId", Context.ConnectionId))
            using (LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id)) {
                // Only the appearance source from the message is passed to the service.
                _XfaDocumentService.RenderMarkupAppearance(Context.ConnectionId, message.AppearanceSource);
            }
        }

        public void SendGetEmbeddedFont(Messages.GetEmbeddedFontMessage message) {
            using (LogContext.PushProperty("ConnectionId", Context.ConnectionId))
            using (LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id)) {
                // The service method is named Async but returns void, so nothing is awaited here
                // and the handler returns once the call does.
                _XfaDocumentService.GetEmbeddedFontAsync(Context.ConnectionId, message);
            }
        }

        public void ExtractImage(Messages.ExtractImageMessage message) {
            using (LogContext.PushProperty("ConnectionId", Context.ConnectionId))
            using (LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id)) {
                // The image name, format and serialize flag are forwarded, with no log line
                // written here.
                _XfaDocumentService.ExtractImage(Context.ConnectionId, message.Name, message.Format, message.Serialize);
            }
        }
    }
}
