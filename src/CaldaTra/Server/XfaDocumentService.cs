/*
 * Connects SignalR clients to native XFA document instances, keeping one ConnectionState per
 * connection id and turning the document's events into hub messages for that one client.
 * NewDocument registers the state and subscribes handlers. Client requests such as open, save,
 * update, undo, search and annotation edits are queued on a single background worker, so queued
 * actions run one at a time in submission order. Message-box and file-picker answers go through
 * Task.Run instead. Page content is sent on demand: RequestedPages records what the client has
 * received, and later state changes forward differences only for those pages. The cached
 * LastContent supplies the shapes being replaced. Text shapes are merged into longer runs before
 * they are sent.
 */
using Microsoft.AspNetCore.SignalR;
using MarkupAnnotation = CaldaTra.Native.MarkupAnnotation;
using AnnotationSubtype = CaldaTra.Native.AnnotationSubtype;
using BaseAnnotation = CaldaTra.Native.BaseAnnotation;
using PopupAnnotation = CaldaTra.Native.PopupAnnotation;
using Serilog;
using System.Collections.Concurrent;
using Serilog.Context;
using CaldaTra.Native;
using System.Diagnostics;
using BlendMode = CaldaTra.Native.BlendMode;

namespace CaldaTra.Server;

/// <summary>
/// Implements IDocumentService with one instance for all connections. The primary-constructor
/// arguments are copied into readonly fields, and a single MainWorker is created with the instance.
/// </summary>
public class XfaDocumentService(IHubContext<XfaHub> xfaHubContext, EmbeddedFontStaticFileManager staticFontsManager) : IDocumentService
{
    /// <summary>
    /// Data-URI prefix put in front of base64 PDF payloads sent to clients (print, fetch, PDF
    /// submissions). OpenDocument strips it from incoming data before decoding.
    /// </summary>
    public const string PdfDataPrefix = "data:application/pdf;base64,";
    /// <summary>
    /// Used to reach a single client by connection id; every outgoing message in this class goes
    /// through it.
    /// </summary>
    private readonly IHubContext<XfaHub> _xfaHubContext = xfaHubContext;
    /// <summary>
    /// Writes embedded font files per connection when fonts are not delivered over SignalR, and
    /// deletes them in Disconnect.
    /// </summary>
    private readonly EmbeddedFontStaticFileManager _staticFontsManager = staticFontsManager;

    // Maximum horizontal gap allowed between two text shapes to be merged together,
    // measured as a fraction of the font size.
    private const double MaxMergeGapInSpaces = 0.35;

    /// <summary>
    /// One worker thread serves every connection, so work from all clients is serialized in one
    /// queue. For example, a long Search for one connection delays a Save queued later by another.
    /// </summary>
    private MainWorker worker = new();

    // Hub threads add and remove connections while the worker thread reads them.
    private readonly IDictionary<string, ConnectionState> _connectionStates = new ConcurrentDictionary<string, ConnectionState>();
    /// <summary>
    /// Builds a new HashSet on each read, so callers get a snapshot that does not follow later
    /// connects or disconnects.
    /// </summary>
    public IReadOnlySet<string> LiveConnectionIds => _connectionStates.Keys.ToHashSet();

    /// <summary>
    /// Cache shared across connections. It is only used inside worker tasks
    /// (RenderMarkupAppearance, AddMarkup), so access is serialized by the worker thread.
    /// </summary>
    readonly MarkupAppearances _markupAppearances = new();

    /// <summary>
    /// Registers the connection and wires the native document's events to the handlers below. It
    /// must run before any other method for this id, since those methods index _connectionStates
    /// directly and throw KeyNotFoundException for unknown ids.
    /// </summary>
    public void NewDocument(string connectionId, INativeXfaAPI document)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var __ = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        Log.Information("Creating a new document for connection");

        // LastContent stays null until OnDocumentOpened fills it, and RequestedPages starts empty
        // because the client has not asked for any page yet.
        var state = new ConnectionState
        {
            Document = document,
            LastContent = null,
            RequestedPages = [],
            LastNumberOfDocuments = 0
        };

        // IDictionary.Add throws ArgumentException if the id is already registered, so a
        // connection can hold only one document at a time.
        _connectionStates.Add(connectionId, state);

        // Passing state.LastContent by ref lets the handler replace the cached content inside the
        // ConnectionState object. The lambdas capture state itself, so they keep the same object
        // even after Disconnect removes it from the dictionary.
        state.Document.DocumentOpened += (_, _) => OnDocumentOpened(connectionId, state.Document, ref state.LastContent);
        state.Document.DocumentFailedToOpen += (_, _) => OnDocumentFailedToOpen(connectionId, state.Document);
        // RequestedPages is passed as the live set, so pages marked here are seen by later
        // OnDocumentUpdated calls through the same object.
        state.Document.DocumentPagesRequested += (_, eventArgs) => OnPagesRequested(connectionId, state.Document, state.RequestedPages, eventArgs);
        state.Document.DocumentClosed += (_, _) => OnDocumentClosed(connectionId);
        // Runs on every document state change with the shared cache and requested-page set, so
        // diffs are limited to pages the client already holds.
        state.Document.DocumentStateChanged += (_, eventArgs) => OnDocumentUpdated(connectionId, state.Document, ref state.LastContent, state.RequestedPages, eventArgs);
        state.Document.MessageBoxRequested += (_, eventArgs) => OnMessageBoxShow(connectionId, state.Document, eventArgs);
        state.Document.PrintRequested += (_, printParameters) => OnPrintRequested(connectionId, state.Document, printParameters);
        state.Document.SignaturesListed += (_, eventArgs) => OnSignaturesListed(connectionId, state.Document, eventArgs);
        state.Document.DocumentSubmitted += (_, eventArgs) => OnDocumentSubmitted(connectionId, state.Document, eventArgs);
        // Before forwarding a navigation, any pages past the highest requested index are sent.
        // This way the client has content for the target page.
        state.Document.NavigationRequested += (_, eventArgs) =>
        {
            // Max() would throw on an empty set, so the fill-in only happens once at least one
            // page was requested. Example: requested {0..4} and PageNumber 7 give FirstPage 5 and
            // NumPages 7 - 4 = 3, which sends pages 5, 6 and 7.
            if (state.RequestedPages.Count > 0 && eventArgs.NavigationParameters.PageNumber > state.RequestedPages.Max())
            {
                DocumentPagesRequestedEventArgs docPagesRequestedArgs = new DocumentPagesRequestedEventArgs(state.RequestedPages.Max() + 1, (eventArgs.NavigationParameters.PageNumber - state.RequestedPages.Max()));
                OnPagesRequested(connectionId, state.Document, state.RequestedPages, docPagesRequestedArgs);
            }
            // Called after the page request, so the pages message is issued before the navigation
            // message.
            OnNavigationRequested(connectionId, state.Document, eventArgs);
        };
        state.Document.SendFileRequested += (_, eventArgs) => OnSendFileRequested(connectionId, state.Document, eventArgs);
        state.Document.FilePickerRequested += (_, eventArgs) => OnFilePickerRequested(connectionId, state.Document, eventArgs);
        state.Document.ExecuteMenuItemRequested += (_, eventArgs) => OnExecuteMenuItemRequested(connectionId, state.Document, eventArgs);
        state.Document.ExecDialogRequested += (_, eventArgs) => OnExecDialogRequested(connectionId, eventArgs);
        state.Document.RuntimeHighlightChanged += (_, eventArgs) => OnRuntimeHighlightChanged(connectionId, eventArgs);
    }

    /// <summary>
    /// Sends a message to one client on "Receive" + the message class name without its "Message"
    /// suffix, e.g. ActionCompletedMessage on "ReceiveActionCompleted".
    /// </summary>
    private void SendMessage(string connectionId, object message)
    {
        // Removes only a trailing "Message". A class named StatusUpdate keeps its full name and
        // goes out as "ReceiveStatusUpdate".
        var name = message.GetType().Name;
        if (name.EndsWith("Message")) name = name[..^"Message".Length];
        // The task from SendAsync is not awaited, so the method returns at once and a failed send
        // is not observed here. The same holds for every SendAsync call in this class.
        _xfaHubContext.Clients.Client(connectionId).SendAsync("Receive" + name, message);
    }

    /// <summary>
    /// Forwards the native runtime-highlight setting (on/off and colour) to the client unchanged.
    /// </summary>
    public void OnRuntimeHighlightChanged(string connectionId, RuntimeHighlightChangedEventArgs eventArgs)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        Log.Information("Runtime highlight changed: Enabled={Enabled}, Color={Color}", eventArgs.Enabled, eventArgs.Color);
        var message = new Messages.RuntimeHighlightMessage
        {
            Enabled = eventArgs.Enabled,
            Color = eventArgs.Color
        };
        this.SendMessage(connectionId, message);
    }

    /// <summary>
    /// Forwards a script dialog description. A request without a description is logged and dropped,
    /// so the client never gets an empty dialog.
    /// </summary>
    public void OnExecDialogRequested(string connectionId, ExecDialogEventArgs eventArgs)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        if (eventArgs.Description == null)
        {
            Log.Warning("Exec dialog requested without a description, nothing is sent to the frontend");
            return;
        }
        Log.Information("Exec dialog requested: {DialogName}", eventArgs.Description.Name);
        var message = new Messages.ExecDialogMessage
        {
            Description = eventArgs.Description
        };
        this.SendMessage(connectionId, message);
    }

    /// <summary>
    /// Print is handled on the server by building a whole-document print job. Close is forwarded to
    /// the client, and any other menu item is logged and ignored.
    /// </summary>
    public void OnExecuteMenuItemRequested(string connectionId, INativeXfaAPI api, ExecuteMenuItemEventArgs eventArgs)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var __ = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        Log.Information("Menu item to be executed: {MenuItem}", eventArgs.MenuItem);
        if (eventArgs.MenuItem == MenuItem.MENU_ITEM_FILE_PRINT)
        {
            // Page range is zero-based and inclusive, so a 10-page document prints pages 0 to 9.
            // These defaults match those used by PrintDocument(connectionId).
            PrintParameters printParams = new PrintParameters
            {
                DisplayPrintDialog = true,
                StartPage = 0,
                EndPage = api.GetNumPages() - 1,
                DisplayCancelDialog = false,
                ShrinkPage = true,
                PrintAsImage = false,
                PrintInReverseOrder = false,
                PrintAnnotations = true,
            };
            // Returns here so the print item never reaches the menu-item mapping below, which
            // would treat it as unknown.
            PrintDocument(connectionId, api, printParams);
            return;
        }

        // Only the close item has a client-side counterpart; every other value maps to null.
        Messages.MenuItem? menuItem = eventArgs.MenuItem switch
        {
            MenuItem.MENU_ITEM_FILE_CLOSE => Messages.MenuItem.MENU_ITEM_FILE_CLOSE,
            _ => null
        };
        if (menuItem == null)
        {
            Log.Warning("Unknown menu item requested: {MenuItem}", eventArgs.MenuItem);
            return;
        }
        Messages.ExecuteMenuItemMessage message = new Messages.ExecuteMenuItemMessage
        {
            MenuItem = menuItem.Value
        };
        Log.Information("Sending ExecuteMenuItemMessage: MenuItem={MenuItem}", message.MenuItem);
        this.SendMessage(connectionId, message);
    }

    /// <summary>
    /// Asks the client to show an open or save file picker. The selected paths come back through
    /// FilePickerResult.
    /// </summary>
    public void OnFilePickerRequested(string connectionId, INativeXfaAPI api, FilePickerRequestedEventArgs eventArgs)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var __ = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        Log.Information("File picker requested");
        // The null arm is cast to the nullable enum so the switch expression's type is nullable
        // and unknown picker types can be detected.
        var pickerType = eventArgs.Type switch
        {
            FilePickerType.Open => Messages.FilePickerType.OpenFile,
            FilePickerType.Save => Messages.FilePickerType.SaveFile,
            _ => (Messages.FilePickerType?)null
        };
        // Unknown picker types are logged and no picker is requested, so the document gets no
        // answer from this path.
        if (pickerType == null)
        {
            Log.Warning("Unknown file picker type requested: {PickerType}", eventArgs.Type);
            return;
        }
        Messages.OpenFilePickerMessage message = new Messages.OpenFilePickerMessage
        {
            Filter = eventArgs.Filter,
            AllowMultipleFiles = eventArgs.AllowMultipleFiles,
            AllowAllFilesFilter = eventArgs.AllowAllFilesFilter,
            FilePickerType = pickerType.Value
        };
        this.SendMessage(connectionId, message);
    }

    /// <summary>
    /// Fills the content cache, sends document info, then sends font summaries. The cache filled
    /// here is later used by GenerateContentMessage and by the diff rewriting in OnDocumentUpdated.
    /// </summary>
    public void OnDocumentOpened(string connectionId, INativeXfaAPI api, ref DocumentContent lastContent)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var __ = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        Log.Information("Document opened");
        // Timings are offsets read from the optional PerfTimer handed to OpenDocument. Without a
        // timer every value is 0.
        var getContentStart = _connectionStates[connectionId].PerfTimer?.ElapsedMilliseconds ?? 0;
        Log.Information("api.GetContent: {ElapsedMilliseconds} ms", getContentStart);

        // Full content of every page is cached here. Pages are not sent yet; they go out only when
        // requested.
        lastContent = api.GetContent();
        // Difference of two PerfTimer readings, so it measures only the GetContent call.
        var getContentDuration = (_connectionStates[connectionId].PerfTimer?.ElapsedMilliseconds ?? 0) - getContentStart;
        Log.Information("api.GetContent: {ElapsedMilliseconds} ms", getContentDuration);

        // StateId lets the client line up later ReceiveUpdated messages with the history state at
        // open.
        DocumentInfoMessage infoMessage = new()
        {
            Title = api.GetFileName(),
            TotalPages = api.GetNumPages(),
            TotalFields = api.GetNumFields(),
            StateId = api.GetHistory().GetStateId(),
            docType = api.GetDocumentType(),
        };
        // Despite the field name, this stores the page count. OnDocumentUpdated compares it with
        // TotalPages to notice pages being added or removed.
        _connectionStates[connectionId].LastNumberOfDocuments = infoMessage.TotalPages;

        // Sent under a fixed method name instead of through SendMessage, so the hub method does
        // not depend on the message class name.
        _xfaHubContext.Clients.Client(connectionId).SendAsync("ReceiveInfo", infoMessage);
        Log.Information("Sent document to client: {ElapsedMilliseconds} ms", _connectionStates[connectionId].PerfTimer?.ElapsedMilliseconds ?? 0);
        // Font delivery failures are only logged. The document stays open and the client falls
        // back to whatever fonts it has.
        try
        {
            // Send embedded font information to client
            var embeddedFonts = api.GetEmbeddedFonts();
            var embeddedFontSummaries = embeddedFonts.Select(f => new EmbeddedFontSummary
            {
                Id = f.Id,
                BaseName = f.BaseName,
                Bold = f.Bold,
                Italic = f.Italic
            }).ToList();

            // Only registered families whose mapping has a non-blank target family become aliases;
            // the others are left out of the message.
            var registry = FontSubstitutionRegistry.Instance;
            var substitutionDict = registry
                .GetRegisteredFamilies()
                .Select(source => new { source, mapping = registry.GetMapping(source) })
                .Where(x => x.mapping is not null && !string.IsNullOrWhiteSpace(x.mapping.TargetFamilyName))
                .Select(x => new FontAlias
                {
                    Source = x.source,
                    Target = x.mapping!.TargetFamilyName
                })
                .ToList();

            var embeddedFontMessage = new Messages.EmbeddedFontIdsMessage
            {
                Fonts = embeddedFontSummaries,
                DocumentId = connectionId,
                Aliases = substitutionDict,
            };

            var config = ConfigurationService.GetConfiguration();
            // For non-SignalR delivery, font files are written to a static directory keyed by
            // connection id and removed in Disconnect. With SignalR delivery only the summaries go
            // out here, and bytes can be fetched per font through GetEmbeddedFontAsync.
            if (config.EmbeddedFonts.Delivery != EmbeddedFontDelivery.SignalR)
            {
                _staticFontsManager.Write(connectionId, embeddedFonts, api.GetEmbeddedFontBytes);
                Log.Information("Wrote {FontCount} embedded fonts to static directory for connection {ConnectionId}", embeddedFonts.Count, connectionId);
            }
            // The summary message is sent in both delivery modes; only where the font bytes live
            // differs.
            this.SendMessage(connectionId, embeddedFontMessage);
            Log.Information("Sent {FontCount} embedded fonts to client with documentId {DocumentId}", embeddedFontSummaries.Count, connectionId);
        }
        catch (Exception e)
        {
            Log.Warning(e, "Failed to send embedded fonts");
        }

    }

    /// <summary>
    /// Shows an error through the native document's own message box, which in turn reaches the
    /// client through OnMessageBoxShow, then tells the client the open failed.
    /// </summary>
    public void OnDocumentFailedToOpen(string connectionId, INativeXfaAPI api)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var __ = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        Log.Error("Document failed to open");
        // The native message box runs first; ReceiveFailedToOpen is sent only after ShowMessage
        // returns.
        api.ShowMessage("The file cannot be opened.", "Error");
        _xfaHubContext.Clients.Client(connectionId).SendAsync("ReceiveFailedToOpen");
    }

    /// <summary>
    /// Only notifies the client; the connection state stays registered until Disconnect.
    /// </summary>
    public void OnDocumentClosed(string connectionId)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var __ = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        Log.Information("Document closed");
        _xfaHubContext.Clients.Client(connectionId).SendAsync("ReceiveClosed");
    }

    /// <summary>
    /// Turns a native state change into a DifferenceMessage holding the changed pages the client
    /// has, undo/redo flags, state id and page count.
    /// </summary>
    public void OnDocumentUpdated(string connectionId, INativeXfaAPI api, ref DocumentContent lastContent, HashSet<int> requestedPages, DocumentUpdatedEventArgs args)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var __ = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        Log.Information("Document updated");

        // When the content did not change, a new DocumentDifference is used instead of querying
        // the document, so the message mainly carries history flags and page count.
        ChangeCollections.DocumentDifference lastUpdate = args.ContentChanged ? api.LastChange() : new ChangeCollections.DocumentDifference();

        var differencePages = new List<ChangeCollections.DifferencePage>();
        bool requestedIsChanged = false;
        // First pass only detects whether any changed page is one the client holds, so the costly
        // full GetContent happens only when needed.
        foreach (var pageDiff in lastUpdate.Pages)
        {
            if (requestedPages.Contains(pageDiff.PageIndex))
            {
                requestedIsChanged = true;
                break;
            }
        }

        // Defaults to the cached content, so the rewriting below reads the old cache when nothing
        // requested changed.
        DocumentContent newContent = lastContent;

        if (requestedIsChanged)
        {
            // get new content
            newContent = api.GetContent();
        }

        // Changed pages the client never requested are left out; the client gets them in full when
        // it asks for them later.
        foreach (var pageDiff in lastUpdate.Pages)
        {
            if (requestedPages.Contains(pageDiff.PageIndex))
            {
                differencePages.Add(pageDiff);
                // A page with added shapes is resent whole: every shape previously sent for the
                // page is removed and every current shape is added.
                if (0 < pageDiff.Shapes.Added.Count)
                {
                    // Guards against a cache shorter than the page index, such as a page added
                    // after the cache was taken; such diffs are forwarded as the native API
                    // produced them.
                    if (lastContent.Pages.Count > pageDiff.PageIndex)
                    {
                        // When the page was served from the cache, GenerateContentMessage already
                        // replaced its Added list with merged shapes, so Removed matches what the
                        // client holds.
                        pageDiff.Shapes.Removed = lastContent.Pages[pageDiff.PageIndex].Shapes.Added;
                        pageDiff.Shapes.Added = newContent.Pages[pageDiff.PageIndex].Shapes.Added;
                        // The freshly added shapes are merged the same way as in
                        // GenerateContentMessage, so the client sees the same kind of shape runs
                        // on first load and after updates.
                        MergeConsecutiveTextShapes(pageDiff);
                    }
                }
            }
        }

        DifferenceMessage differenceMessage = new()
        {
            Pages = differencePages,
            HasUndo = api.GetHistory().CanUndo(),
            HasRedo = api.GetHistory().CanRedo(),
            StateID = api.GetHistory().GetStateId(),
            TotalPages = api.GetNumPages()
        };

        // API reported a change in the number of documents,
        // This usually means that pages were added.
        // The new pages are sent in "differencePages" above.
        if (differenceMessage.TotalPages != _connectionStates[connectionId].LastNumberOfDocuments)
        {
            Log.Information("Number of documents changed from {LastNumberOfDocuments} to {NumberOfDocuments}", _connectionStates[connectionId].LastNumberOfDocuments, differenceMessage.TotalPages);
            _connectionStates[connectionId].LastNumberOfDocuments = differenceMessage.TotalPages;
        }

        // Update lastContent only after we've read from it
        if (requestedIsChanged)
        {
            lastContent = newContent;
        }

        // Sent on every update, even with no pages, so the client's undo/redo state and page count
        // stay current.
        _xfaHubContext.Clients.Client(connectionId).SendAsync("ReceiveUpdated", differenceMessage);
    }

    /// <summary>
    /// Sends document bytes as a PDF data URI. eventName ("save", "saveas", "flatten", "email",
    /// "saveonexit") tells the client which operation produced them.
    /// </summary>
    public void SendFetchMessage(string connectionId, byte[] data, string eventName)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var __ = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        Log.Information("Document fetched");
        // The whole document is base64-encoded in memory, which adds about a third to its size in
        // the message.
        string base64Data = Convert.ToBase64String(data);
        FetchMessage fetchMessage = new()
        {
            Event = eventName,
            Data = $"{PdfDataPrefix}{base64Data}"
        };
        _xfaHubContext.Clients.Client(connectionId).SendAsync("ReceiveFetched", fetchMessage);
    }

    /// <summary>
    /// Prints with the parameters chosen by the document script.
    /// </summary>
    public void OnPrintRequested(string connectionId, INativeXfaAPI api, PrintParameters printParameters)
    {
        PrintDocument(connectionId, api, printParameters);
    }

    /// <summary>
    /// Whole-document print requested by the client. The page count is read inside the worker task,
    /// so it reflects the document when the job runs, not when it was queued.
    /// </summary>
    public void PrintDocument(string connectionId)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var __ = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        var state = _connectionStates[connectionId];

        worker.Enqueue(() =>
        {
            PrintDocument(connectionId, state.Document, new PrintParameters
            {
                DisplayPrintDialog = true,
                StartPage = 0,
                EndPage = state.Document.GetNumPages() - 1,
                DisplayCancelDialog = false,
                ShrinkPage = true,
                PrintAsImage = false,
                PrintInReverseOrder = false,
                PrintAnnotations = true
            });
        });
    }

    /// <summary>
    /// Produces a flattened PDF and passes the print options to the client, which performs the
    /// actual printing; the range fields are only forwarded.
    /// </summary>
    public void PrintDocument(string connectionId, INativeXfaAPI api, PrintParameters printParameters)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var __ = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        Log.Information("Print requested");
        // Whether annotations are flattened into the output follows PrintAnnotations; the other
        // options do not change the bytes.
        byte[] data = api.GetFlattenedDocumentForPrintData(printParameters.PrintAnnotations);
        string base64Data = Convert.ToBase64String(data);
        string dataString = $"{PdfDataPrefix}{base64Data}";
        Messages.PrintDocumentMessage message = new()
        {
            DisplayPrintDialog = printParameters.DisplayPrintDialog,
            StartPage = printParameters.StartPage,
            EndPage = printParameters.EndPage,
            DisplayCancelDialog = printParameters.DisplayCancelDialog,
            ShrinkPage = printParameters.ShrinkPage,
            PrintAsImage = printParameters.PrintAsImage,
            PrintInReverseOrder = printParameters.PrintInReverseOrder,
            PrintAnnotations = printParameters.PrintAnnotations,
            Data = dataString,
        };

        this.SendMessage(connectionId, message);
    }

    /// <summary>
    /// Forwards a message box to the client. The chosen button comes back through MessageBoxResult.
    /// </summary>
    public void OnMessageBoxShow(string connectionId, INativeXfaAPI api, MessageBoxEventArgs args)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var __ = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        Log.Information("Message box shown");

        MessageBoxMessage message = new MessageBoxMessage
        {
            Type = args.Type,
            Title = args.Title,
            Description = args.Description,
            Buttons = args.ButtonLabels
        };

        _xfaHubContext.Clients.Client(connectionId).SendAsync("ReceiveMessageBoxShow", message);
    }

    /// <summary>
    /// Sends the content of a page range and marks those pages as held by the client, so later
    /// updates include diffs for them.
    /// </summary>
    public void OnPagesRequested(string connectionId, INativeXfaAPI api, HashSet<int> requestedPages, DocumentPagesRequestedEventArgs args)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var __ = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);

        // Inclusive end index: FirstPage 3 with NumPages 4 gives lastIndex 6.
        var lastIndex = args.FirstPage + args.NumPages - 1;
        ConnectionState state = _connectionStates[connectionId];

        // Uses the cache from the connection state. If any page in range is missing, the message
        // is null and null is sent as is.
        ContentMessage contentMessage = GenerateContentMessage(api, state.LastContent, args.FirstPage, args.NumPages);
        // Every index in the range is marked, including any past the end of the document that
        // GenerateContentMessage skipped.
        for (int i = args.FirstPage; i <= lastIndex; i++)
        {
            requestedPages.Add(i);
        }

        // Send page content
        _xfaHubContext.Clients.Client(connectionId).SendAsync("ReceivePagesRequested", contentMessage);
        Log.Information("Pages {FirstPage}-{LastPage} requested. {ElapsedMilliseconds} ms", args.FirstPage, lastIndex, _connectionStates[connectionId].PerfTimer?.ElapsedMilliseconds ?? 0);
    }

    /// <summary>
    /// Forwards the document's signature list unchanged.
    /// </summary>
    public void OnSignaturesListed(string connectionId, INativeXfaAPI api, SignaturesListArgs args)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var __ = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        Log.Information("{Count} signatures listed", args.Signatures.Count);

        SignatureListMessage message = new SignatureListMessage
        {
            Signatures = args.Signatures
        };
        _xfaHubContext.Clients.Client(connectionId).SendAsync("ReceiveSignaturesListed", message);
    }

    /// <summary>
    /// Forwards a form submission. The payload becomes a data URI whose media type follows the
    /// submission format.
    /// </summary>
    public void OnDocumentSubmitted(string connectionId, INativeXfaAPI api, SubmissionEventArgs args)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var __ = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        Log.Information("Email submission requested");
        var submitContent = Convert.ToBase64String(args.SubmitResult.Data);

        // Formats not listed fall back to text/plain, so the client always gets a data URI.
        var prefix = args.SubmitResult.Format switch
        {
            SubmissionFormat.Xml => "data:application/xml;base64,",
            SubmissionFormat.Xdp => "data:application/vnd.adobe.xdp+xml;base64,",
            SubmissionFormat.Pdf => PdfDataPrefix,
            SubmissionFormat.Xfd => "data:application/vnd.adobe.xfd+xml;base64,",
            SubmissionFormat.Html => "data:text/html;base64,",
            SubmissionFormat.Fdf => "data:application/fdf;base64,",
            SubmissionFormat.Xfdf => "data:application/xfdf;base64,",
            SubmissionFormat.Urlencoded => "data:application/x-www-form-urlencoded;base64,",
            _ => "data:text/plain;base64,"
        };

        var dataString = $"{prefix}{submitContent}";

        Messages.SubmissionMessage message = new()
        {
            TargetType = args.SubmitResult.TargetType,
            Target = args.SubmitResult.Target,
            Format = args.SubmitResult.Format,
            HttpMethod = args.SubmitResult.HttpMethod,
            Data = dataString
        };
        _xfaHubContext.Clients.Client(connectionId).SendAsync("ReceiveSubmission", message);
    }

    /// <summary>
    /// Forwards a page change made by document script; the fill-in of missing pages happens in the
    /// NavigationRequested handler.
    /// </summary>
    public void OnNavigationRequested(string connectionId, INativeXfaAPI api, DocumentNavigationEventArgs args)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var __ = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        Log.Information("Navigation requested");

        // If document script changed the current page, forward new page to the client

        NavigationMessage message = new()
        {
            NavigationParameters = args.NavigationParameters
        };
        _xfaHubContext.Clients.Client(connectionId).SendAsync("ReceiveNavigation", message);
    }

    /// <summary>
    /// Forwards a file launch request; the file data is already base64 in the event args and is
    /// copied across as is.
    /// </summary>
    public void OnSendFileRequested(string connectionId, INativeXfaAPI api, SendFileEventArgs args)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var __ = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        Log.Information("Sending file to the client");

        Messages.LaunchFileMessage message = new()
        {
            Filename = args.filename,
            AllowAuthorization = args.allowAuthorization,
            LaunchType = args.launchType,
            Base64Data = args.base64Data,
            WarnIfNotPdf = args.warnIfNotPdf
        };
        this.SendMessage(connectionId, message);
    }

    /// <summary>
    /// Only signals the token; the running search notices it at its next page boundary.
    /// </summary>
    public void CancelSearch(string connectionId)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var __ = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        if (!_connectionStates.TryGetValue(connectionId, out ConnectionState? state))
        {
            Log.Warning("Connection not found for CancelSearch: {ConnectionId}", connectionId);
            return;
        }

        Log.Information("Cancelling active search");
        // Does nothing when no search is active, because ActiveSearchCts is null then.
        state.ActiveSearchCts?.Cancel();
    }

    /// <summary>
    /// Stops the connection's search, forgets its state and deletes its static font files. The
    /// native document is not closed here, and tasks already queued still hold the state they
    /// captured.
    /// </summary>
    public void Disconnect(string connectionId)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var __ = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        if (_connectionStates.TryGetValue(connectionId, out var state))
        {
            state.ActiveSearchCts?.Cancel();
        }
        // IDictionary.Remove returns false for an unknown id, so disconnecting twice does not
        // throw.
        _connectionStates.Remove(connectionId);
        _staticFontsManager.Delete(connectionId);
    }

    /// <summary>
    /// Closes the native document on the worker; the client learns of it through the DocumentClosed
    /// event handler.
    /// </summary>
    public void CloseDocument(string connectionId)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var __ = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        var state = _connectionStates[connectionId];
        worker.Enqueue(() =>
        {
            state.Document.Close();
        });
    }

    /// <summary>
    /// Decoding and opening run on the worker, so a malformed base64 string throws there and is
    /// logged by MainWorker instead of reaching the caller.
    /// </summary>
    public void OpenDocument(string connectionId, string dataUri, Stopwatch? perfTimer = null)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var __ = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        var state = _connectionStates[connectionId];
        // Set on the calling thread before queuing, so the open task and the DocumentOpened
        // handler both read this timer.
        state.PerfTimer = perfTimer;

        worker.Enqueue(() =>
        {
            // skip unnecessary data prefix
            string cleanBase64 = dataUri.Replace(PdfDataPrefix, "");
            // Replace removes the prefix wherever it occurs, and input without it is decoded as
            // plain base64.
            byte[] pdfData = Convert.FromBase64String(cleanBase64);
            var elapsedBeforeOpen = state.PerfTimer?.ElapsedMilliseconds ?? 0;
            state.Document.Open(pdfData);
            var elapsed = (state.PerfTimer?.ElapsedMilliseconds ?? 0) - elapsedBeforeOpen;
            Log.Information("Document.Open: {ElapsedMilliseconds} ms", elapsed);
            Log.Information("Document.Open total time: {ElapsedMilliseconds} ms", state.PerfTimer?.ElapsedMilliseconds ?? 0);
        });
    }

    /// <summary>
    /// Same as OpenDocument but takes raw bytes, which skips the string cleanup and base64
    /// decoding.
    /// </summary>
    public void OpenDocumentFromBytes(string connectionId, byte[] documentData, Stopwatch? perfTimer = null)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var __ = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        var state = _connectionStates[connectionId];
        state.PerfTimer = perfTimer;

        worker.Enqueue(() =>
        {
            // Open document directly from bytes - no base64 decoding needed
            var elapsedBeforeOpen = state.PerfTimer?.ElapsedMilliseconds ?? 0;
            state.Document.Open(documentData);
            var elapsed = (state.PerfTimer?.ElapsedMilliseconds ?? 0) - elapsedBeforeOpen;
            Log.Information("Document.Open from bytes: {ElapsedMilliseconds} ms", elapsed);
            Log.Information("Document.Open total time: {ElapsedMilliseconds} ms", state.PerfTimer?.ElapsedMilliseconds ?? 0);
        });
    }

    /// <summary>
    /// flatten and forPrint choose among three outputs: print copy (both true), flattened print
    /// data (flatten only) or the plain document (flatten false).
    /// </summary>
    public void SaveAsDocument(string connectionId, bool flatten, bool forPrint = false)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var __ = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        var state = _connectionStates[connectionId];
        worker.Enqueue(() =>
        {
            byte[] data = flatten
            ? forPrint
                ? state.Document.GetPrintCopyData()
                : state.Document.GetFlattenedDocumentForPrintData()
            : state.Document.Fetch();
            // The event name only separates flattened from unflattened output; forPrint does not
            // change it.
            SendFetchMessage(connectionId, data, flatten ? "flatten" : "saveas");
            // Called on the worker, so it queues another task that runs after work already
            // waiting, not right away.
            ClearUndoRedoDocument(connectionId);
        });
    }

    /// <summary>
    /// Applies a client field event to the native widgets. Unknown event types are logged and
    /// ignored.
    /// </summary>
    public void UpdateDocument(string connectionId, Messages.UpdateMessage updateMessage)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var __ = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        var state = _connectionStates[connectionId];
        worker.Enqueue(() =>
        {
            // Every client event type maps one to one onto a native type; anything else becomes
            // Unknown so it can be rejected below.
            var eventType = updateMessage.EventType switch
            {
                Messages.EventType.Exit => UpdateEventType.Exit,
                Messages.EventType.ExecEvent => UpdateEventType.ExecEvent,
                Messages.EventType.ExecInitialize => UpdateEventType.ExecInitialize,
                Messages.EventType.ExecCalculate => UpdateEventType.ExecCalculate,
                Messages.EventType.ExecValidate => UpdateEventType.ExecValidate,
                Messages.EventType.DataChanged => UpdateEventType.DataChanged,
                Messages.EventType.TablePageChanged => UpdateEventType.TablePageChanged,
                Messages.EventType.TableColumnsChanged => UpdateEventType.TableColumnsChanged,
                _ => UpdateEventType.Unknown
            };

            if (eventType == UpdateEventType.Unknown)
            {
                Log.Warning("Unknown event type received: {EventType}", updateMessage.EventType);
                return;
            }

            UpdateParamaters updateParams = new()
            {
                Name = updateMessage.Name,
                Value = updateMessage.Value,
                EventType = eventType
            };
            // Widget changes raise document events whose handlers send diffs before the completion
            // message below.
            state.Document.UpdateWidgets(updateParams);
            // Completion is reported after an ExecEvent, and after an Exit that is not pending, so
            // the client knows follow-up actions may proceed.
            if (eventType == UpdateEventType.ExecEvent || (eventType == UpdateEventType.Exit && !updateMessage.IsPending))
            {
                // Post a message now that the widgets have been updated to execute subsequent operations                
                this.SendMessage(connectionId, new Messages.ActionCompletedMessage { Action = Messages.Action.Close });
            }
        });
    }

    /// <summary>
    /// Lets the document script inspect and rewrite a keystroke edit, then reports the result and
    /// whether the script changed it.
    /// </summary>
    public void NotifyFieldEdit(string connectionId, string name, string change,
        string previousValue, int startSelection, int endSelection)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var __ = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        var state = _connectionStates[connectionId];
        worker.Enqueue(() =>
        {

            // Copies are passed by ref so the script may rewrite the change text and selection,
            // while the originals stay available for comparison.
            var newChange = change;
            var newStart = startSelection;
            var newEnd = endSelection;
            var value = state.Document.OnFieldEdit(name, ref newChange,
                previousValue, ref newStart, ref newEnd);
            // True when any of the three differs. Example: change "a" at 3..3 rewritten to "A" at
            // 3..3 gives true.
            var changeModified = newChange != change
                                        || newStart != startSelection
                                        || newEnd != endSelection;
            this.SendMessage(connectionId, new Messages.UserInputMessage
            {
                Name = name,
                Change = newChange,
                StartSelection = newStart,
                EndSelection = newEnd,
                Value = value,
                ChangeModified = changeModified
            });
        });
    }

    /// <summary>
    /// Sends the unflattened document for email. Unlike SaveDocument, history is kept.
    /// </summary>
    public void EmailDocument(string connectionId)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var __ = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        var state = _connectionStates[connectionId];
        worker.Enqueue(() =>
        {
            byte[] data = state.Document.Fetch();
            SendFetchMessage(connectionId, data, "email");
        });
    }

    /// <summary>
    /// Sends the unflattened document when the client exits, with history left as is.
    /// </summary>
    public void SaveOnExitDocument(string connectionId)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var __ = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        var state = _connectionStates[connectionId];
        worker.Enqueue(() =>
        {
            byte[] data = state.Document.Fetch();
            SendFetchMessage(connectionId, data, "saveonexit");
        });
    }

    /// <summary>
    /// Sends the current document, then queues a history clear so undo does not go back past the
    /// save.
    /// </summary>
    public void SaveDocument(string connectionId)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var __ = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        var state = _connectionStates[connectionId];
        worker.Enqueue(() =>
        {
            byte[] data = state.Document.Fetch();
            SendFetchMessage(connectionId, data, "save");
            ClearUndoRedoDocument(connectionId);
        });
    }

    /// <summary>
    /// Undo changes are reported through document events; ActionCompleted is sent only after the
    /// history call returns.
    /// </summary>
    public void UndoDocument(string connectionId)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var __ = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        var state = _connectionStates[connectionId];
        worker.Enqueue(() =>
        {
            state.Document.GetHistory().Undo();
            this.SendMessage(connectionId, new Messages.ActionCompletedMessage { Action = Messages.Action.Undo });
        });
    }

    /// <summary>
    /// Same as UndoDocument, going forward in history.
    /// </summary>
    public void RedoDocument(string connectionId)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var __ = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        var state = _connectionStates[connectionId];
        worker.Enqueue(() =>
        {
            state.Document.GetHistory().Redo();
            this.SendMessage(connectionId, new Messages.ActionCompletedMessage { Action = Messages.Action.Redo });
        });
    }

    /// <summary>
    /// Clears history, then sends an update with no pages and unchanged content so the client's
    /// undo/redo flags reset.
    /// </summary>
    public void ClearUndoRedoDocument(string connectionId)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var __ = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        var state = _connectionStates[connectionId];
        worker.Enqueue(() =>
        {
            state.Document.GetHistory().Clear();
            // Passing an empty page set and ContentChanged false means no page diff is built; only
            // the history flags, state id and page count go out.
            OnDocumentUpdated(connectionId, state.Document, ref state.LastContent, [], new DocumentUpdatedEventArgs(false));
        });
    }

    /// <summary>
    /// Resets the document's form data on the worker, then reports completion to the client.
    /// </summary>
    public void ResetDocument(string connectionId)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var __ = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        var state = _connectionStates[connectionId];
        worker.Enqueue(() =>
        {
            state.Document.Reset();
            this.SendMessage(connectionId, new Messages.ActionCompletedMessage { Action = Messages.Action.Reset });
        });
    }

    /// <summary>
    /// Runs on the thread pool instead of the worker queue, so the answer is not ordered behind
    /// queued work.
    /// </summary>
    public void MessageBoxResult(string connectionId, string result)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var __ = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        var state = _connectionStates[connectionId];
        Task.Run(() =>
        {
            state.Document.OnMessageBoxResultReceived(result);
        });
    }

    /// <summary>
    /// Like MessageBoxResult, the selected paths are delivered on the thread pool, copied into a
    /// new list.
    /// </summary>
    public void FilePickerResult(string connectionId, ICollection<string> paths)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var __ = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        var state = _connectionStates[connectionId];
        Task.Run(() =>
        {
            state.Document.OnFilePickerResultReceived(paths.ToList());
        });
    }

    /// <summary>
    /// Asks the native document for pages. If the document raises DocumentPagesRequested in
    /// response, OnPagesRequested sends the content and records the range.
    /// </summary>
    public void GetDocumentPages(string connectionId, int firstPage, int numPages)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var __ = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        var state = _connectionStates[connectionId];
        worker.Enqueue(() =>
        {
            state.Document.RequestPages(firstPage, numPages);
        });
    }

    /// <summary>
    /// Counts registered connections, whether or not a document has been opened for them.
    /// </summary>
    public bool HasOpenDocs()   // NOSONAR(S2325): keep as instance method – part of IDocumentService
    {
        return _connectionStates.Count > 0;
    }

    /// <summary>
    /// Builds the content message for a page range and merges text shapes in place on each page. It
    /// returns null when a page is missing or out of order.
    /// </summary>
    static ContentMessage GenerateContentMessage(INativeXfaAPI api, DocumentContent cachedContent, int firstPage, int numPages)
    {
        // Exclusive end, clamped to the page count: firstPage 8 and numPages 5 on a 10-page
        // document give pages 8 and 9.
        int lastPage = Math.Min(firstPage + numPages, api.GetNumPages());
        ContentMessage message = new()
        {
            Pages = new(numPages)
        };

        // The cache is used only when its page count matches the document. Otherwise fresh content
        // is fetched and not stored, so merges then change only this copy.
        DocumentContent content = cachedContent is not null && cachedContent.Pages.Count == api.GetNumPages() ? cachedContent : api.GetContent();

        for (int i = firstPage; i < lastPage; i++) // Retrieve at most numPages, fewer if end of document is reached
        {
            // Each page must sit at its own index; a gap or reordering aborts the whole message
            // instead of sending wrong pages.
            if (content.Pages.Count <= i || content.Pages[i].PageIndex != i)
            {
                Log.Error("Page {PageIndex} not found in content.", i);
                return null;
            }
            var page = content.Pages[i];
            // When the cache was used, this changes the cached page too, which OnDocumentUpdated
            // relies on for its Removed lists.
            MergeConsecutiveTextShapes(page);

            message.Pages.Add(page);
        }
        return message;
    }

    /// <summary>
    /// Renders a markup appearance preview. Content is sent if the source document is available, or
    /// the client is asked to render first; otherwise an error is logged.
    /// </summary>
    public void RenderMarkupAppearance(string connectionId, AppearanceSource appearanceSource)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var __ = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        ConnectionState state = _connectionStates[connectionId];
        worker.Enqueue(() =>
        {
            var getResult = _markupAppearances.GetOrOpen(
                appearanceSource,
                MarkupAppearances.RenderRequestScope.Preview);

            if (getResult.Api is not null)
            {
                // The appearance document has no cache here, so null forces GenerateContentMessage
                // to call GetContent for the single page.
                ContentMessage message = GenerateContentMessage(getResult.Api, null, appearanceSource.PageIndex, 1);
                _xfaHubContext.Clients.Client(connectionId).SendAsync("ReceiveRenderedMarkupAppearance", message);
                return;
            }
            // The client must render the appearance and call again; nothing else is sent for this
            // request.
            if (getResult.NeedsRendering)
            {
                _xfaHubContext.Clients.Client(connectionId).SendAsync("ReceiveRequestMarkupRendering");
                return;
            }

            Log.Error("Unable to load PDF data for AppearanceSource: {AppearanceSource}", appearanceSource);
        });
    }

    /// <summary>
    /// Merges consecutive text shapes of a page that share the same style and line,
    /// so that the client receives continuous text instead of many small fragments.
    /// </summary>
    static void MergeConsecutiveTextShapes(ContentPage page)
    {
        // A null page or null shape list yields null from the core method, so the page is left
        // unchanged.
        var merged = MergeConsecutiveTextShapes(page?.Shapes?.Added, page?.PageIndex ?? -1);
        if (merged is not null && page is not null)
        {
            page.Shapes.Added = merged;
        }
    }

    /// <summary>
    /// Merges consecutive text shapes in incremental document differences, which have a
    /// different Shapes type than ContentPage. Both types use the same underlying
    /// List&lt;BaseShape&gt; for Added shapes.
    /// </summary>
    static void MergeConsecutiveTextShapes(ChangeCollections.DifferencePage page)
    {
        // Same as the ContentPage overload, applied to a page of an incremental difference.
        var merged = MergeConsecutiveTextShapes(page?.Shapes?.Added, page?.PageIndex ?? -1);
        if (merged is not null && page is not null)
        {
            page.Shapes.Added = merged;
        }
    }

    /// <summary>
    /// Core merging logic shared by both ContentPage and DifferencePage paths.
    /// Returns the merged list, or null if no merging was needed (zero or one text shape).
    /// </summary>
    internal static IList<BaseShape> MergeConsecutiveTextShapes(IList<BaseShape> shapes, int pageIndex)
    {
        // Zero or one shape cannot merge; null tells callers to keep their list.
        if (shapes is null || shapes.Count <= 1)
        {
            return null;
        }

        int originalCount = shapes.Count;

        // Pre-scan: collect only TextShape indices (avoids repeated 'is' checks in the merge loop)
        var textShapesWithIndices = new List<(TextShape Shape, int Index)>();
        // Indices are kept so merged runs can be placed back at their original position in the
        // full shape list.
        for (int i = 0; i < shapes.Count; i++)
        {
            if (shapes[i] is TextShape ts)
            {
                textShapesWithIndices.Add((ts, i));
            }
        }

        // Non-text shapes never merge, so fewer than two text shapes means nothing to do.
        if (textShapesWithIndices.Count <= 1)
        {
            return null;
        }

        // Merging is skipped unless the text looks fragmented; the counts are returned for the log
        // line below.
        if (!ShouldMergeByMicroCount(textShapesWithIndices, out int microCount, out double avgCharsPerShape))
        {
            return null;
        }

        // Second pass: merge consecutive compatible text shapes
        var mergedTextShapes = new List<(TextShape Shape, int FirstOriginalIndex)>();
        // Position in textShapesWithIndices; each pass of the outer loop produces one run.
        int j = 0;

        while (j < textShapesWithIndices.Count)
        {
            // Each run starts from a single text shape and grows while later text shapes stay
            // compatible.
            var (current, currentIndex) = textShapesWithIndices[j];
            TextShape accumulated = current;
            // Holds a position in textShapesWithIndices, not in the original list, and marks the
            // last shape taken into the run.
            int lastMergedOriginalIndex = j;

            // Only text shapes are walked, so non-text shapes lying between two text shapes do not
            // stop a run.
            for (int k = j + 1; k < textShapesWithIndices.Count; k++)
            {
                // A next shape whose text contains a space ends the run, as does any shape that
                // fails CanMergeTextShapes against the run so far.
                var (next, _) = textShapesWithIndices[k];

                // Stop merging at a shape containing a space, or at an incompatible shape
                if ((next.Text is not null && next.Text.Contains(' ')) || !CanMergeTextShapes(accumulated, next))
                {
                    break;
                }

                // Width of the merged shape: from the start of the accumulated shape to the
                // end of the next one, in the accumulated shape's unscaled units.
                float scaleX = Math.Abs(accumulated.Transformation.ScaleX);
                // Distance from the run's start to the next shape's start, in unscaled units.
                // Example: translates 100 and 130 with ScaleX 2 give 15.
                float offsetX = (next.Transformation.TranslateX - accumulated.Transformation.TranslateX) / scaleX;
                // Adding the next width gives the run width: offset 15 plus width 6 makes 21
                // units.
                float mergedWidth = (float)(offsetX + next.Dimensions.Width);

                // Merge: create new TextShape combining both
                TextShape merged = new TextShape
                {
                    Text = accumulated.Text + next.Text,
                    FontFamily = accumulated.FontFamily,
                    FontSize = accumulated.FontSize,
                    Bold = accumulated.Bold,
                    Italic = accumulated.Italic,
                    Underline = accumulated.Underline,
                    BaselineY = accumulated.BaselineY,
                    CharacterSpacing = accumulated.CharacterSpacing,
                    WordSpacing = accumulated.WordSpacing,
                    MarginTop = accumulated.MarginTop,
                    MarginBottom = accumulated.MarginBottom,
                    MarginLeft = accumulated.MarginLeft,
                    MarginRight = accumulated.MarginRight,
                    Brush = accumulated.Brush,
                    Pen = accumulated.Pen,
                    FillRule = accumulated.FillRule,
                    BlendMode = accumulated.BlendMode,
                    Transformation = accumulated.Transformation,
                    EmbeddedFontId = accumulated.EmbeddedFontId,
                    UID = accumulated.UID,
                    ZIndex = accumulated.ZIndex,
                    WidgetID = accumulated.WidgetID,
                    Dimensions = new Dimensions
                    {
                        Width = mergedWidth,
                        Height = Math.Max(accumulated.Dimensions.Height, next.Dimensions.Height)
                    }
                };

                // Style, transformation and identity come from the first shape of the run; only
                // text, width and height grow.
                accumulated = merged;
                lastMergedOriginalIndex = k;
            }

            // The run is recorded at the original index of its first shape, which decides where it
            // goes in the rebuilt list.
            mergedTextShapes.Add((accumulated, currentIndex));
            // Continues after the last shape merged, so every text shape belongs to exactly one
            // run.
            j = lastMergedOriginalIndex + 1;
        }

        // Rebuild the shapes list: original minus merged shapes, plus the merged results in order
        var result = new List<BaseShape>();
        int mergedIdx = 0;

        // Holds every text shape index, merged or not, so each text position is handled by the
        // branch below.
        var mergedIndices = new HashSet<int>(textShapesWithIndices.Select(x => x.Index));
        var firstOfEachMerged = new HashSet<int>(mergedTextShapes.Select(x => x.FirstOriginalIndex));

        // Non-text shapes keep their order, and each run is emitted at its first shape's position
        // while its other positions are dropped. Example: [T0 "a", R1, T2 "b", T3 "c"] merged into
        // one run gives [run "abc", R1].
        for (int i = 0; i < shapes.Count; i++)
        {
            if (!mergedIndices.Contains(i))
            {
                result.Add(shapes[i]);
            }
            else if (firstOfEachMerged.Contains(i) && mergedIdx < mergedTextShapes.Count
                    && mergedTextShapes[mergedIdx].FirstOriginalIndex == i)
            {
                result.Add(mergedTextShapes[mergedIdx].Shape);
                mergedIdx++;
            }
        }

        int newCount = result.Count;
        // Count of shapes removed by merging; nothing is logged when no run had more than one
        // shape.
        int reduced = originalCount - newCount;

        if (reduced > 0)
        {
            Serilog.Log.Information(
                "Page {PageIndex}: Text shape merging | {OriginalCount} → {NewCount} shapes ({Reduced} merged, {PercentReduction:F1}% reduction) | microCount={MicroCount}, avgChars/shape={AvgCharsPerShape:F2}",
                pageIndex, originalCount, newCount, reduced, (reduced * 100.0) / originalCount, microCount, avgCharsPerShape);
        }

        // A new list is returned even when no run merged, so callers replace Added with an equal
        // copy.
        return result;
    }

    // If there are at least 2 text shapes with <= 1 characters,
    // assume this is fragmented text and proceed with merging.
    internal static bool ShouldMergeByMicroCount(
        IList<(TextShape Shape, int Index)> textShapesWithIndices,
        out int microCount,
        out double avgCharsPerShape)
    {
        // Counts shapes with zero or one character, treating null text as empty. Example: "H",
        // "e", "llo" give microCount 2 and an average of 5 / 3 ≈ 1.67, so merging goes ahead.
        microCount = 0;
        int totalChars = 0;

        for (int i = 0; i < textShapesWithIndices.Count; i++)
        {
            int textLength = textShapesWithIndices[i].Shape.Text?.Length ?? 0;
            totalChars += textLength;
            if (textLength <= 1)
            {
                microCount++;
            }
        }

        avgCharsPerShape = (double)totalChars / textShapesWithIndices.Count;
        // Only the micro count decides; the average is reported for logging.
        return microCount >= 2;
    }

    /// <summary>
    /// Determines if two consecutive text shapes can be merged.
    /// Requirements:
    /// - Same font family, size, bold, italic, underline
    /// - Same embedded font and color (Brush)
    /// - Same widget and z-index
    /// - Same baseline Y coordinate (BaselineY in abstract coordinates) - critical for preventing false merges
    /// - Horizontal gap between the shapes within a fraction of the font size
    /// - Same horizontal and vertical scale
    /// </summary>
    internal static bool CanMergeTextShapes(TextShape first, TextShape second)
    {
        // Any style, font, colour, widget or layer difference stops the merge. Brush uses Equals,
        // so two null brushes count as equal.
        if (first.FontFamily != second.FontFamily ||
            first.FontSize != second.FontSize ||
            first.Bold != second.Bold ||
            first.Italic != second.Italic ||
            first.Underline != second.Underline ||
            first.EmbeddedFontId != second.EmbeddedFontId ||
            !Equals(first.Brush, second.Brush) ||
            first.WidgetID != second.WidgetID ||
            first.ZIndex != second.ZIndex)
        {
            return false;
        }

        // Critical: baseline Y must be nearly identical (prevents merging across different lines)
        // Use a tight tolerance since these are abstract coordinates, not actual screen pixels.
        if (Math.Abs(first.BaselineY - second.BaselineY) > 0.1f)
        {
            // Baselines more than 0.1 apart are treated as separate lines.
            return false;
        }

        // Gap is measured in transformed space, using the first shape's absolute horizontal scale
        // for both its width and the font-size limit.
        float firstScaleX = Math.Abs(first.Transformation.ScaleX);

        double firstEndAbsX = first.Transformation.TranslateX + (first.Dimensions.Width * firstScaleX);
        float secondStartAbsX = second.Transformation.TranslateX;
        // Example: TranslateX 100, width 20, ScaleX 1 put the first shape's end at 120, so a
        // second shape at 122 leaves a gap of 2.
        double absoluteGapPixels = secondStartAbsX - firstEndAbsX;
        double expectedWidth = first.FontSize * firstScaleX;

        // The next shape must start close to the end of the first one (and not meaningfully to its left).
        float maxRealisticExpectedWidth = (float)(expectedWidth * MaxMergeGapInSpaces);
        // With font size 10 and ScaleX 1 the limit is 10 × 1 × 0.35 = 3.5, so a gap of 2 merges, 4
        // does not, and an overlap beyond 0.1 (start at 119.8) does not.
        if (absoluteGapPixels < -0.1f || absoluteGapPixels > maxRealisticExpectedWidth)
        {
            return false;
        }

        // Both shapes must use the same scale.
        if (Math.Abs(first.Transformation.ScaleX - second.Transformation.ScaleX) > 0.01f)
        {
            return false;
        }

        // Scale is compared with sign, within 0.01 on each axis, so mirrored text never joins
        // unmirrored text.
        if (Math.Abs(first.Transformation.ScaleY - second.Transformation.ScaleY) > 0.01f)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Deletion runs on the worker; any visible change reaches the client through the document's
    /// update events.
    /// </summary>
    public void DeleteAnnotation(string connectionId, int page, string id)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var __ = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        var state = _connectionStates[connectionId];
        worker.Enqueue(() =>
        {
            state.Document.DeleteAnnotation(page, id);
        });
    }

    /// <summary>
    /// flattenAll wins over the page and id. A single flatten needs both, otherwise it is logged
    /// and skipped.
    /// </summary>
    public void FlattenAnnotation(string connectionId, bool flattenAll, int? pageIndex, string id)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var __ = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        var state = _connectionStates[connectionId];
        worker.Enqueue(() =>
        {
            if (flattenAll)
            {
                state.Document.FlattenAllAnnotations();
            }
            else if (pageIndex.HasValue && !string.IsNullOrEmpty(id))
            {
                state.Document.FlattenAnnotation(pageIndex.Value, id);
            }
            else
            {
                Log.Error("FlattenAnnotationMessage: pageIndex or ID invalid.");
            }
        });
    }

    /// <summary>
    /// Extraction runs on the worker. Nothing is sent to the client directly from here.
    /// </summary>
    public void ExtractImage(string connectionId, string name, ImageFormat format, bool serialize)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var __ = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        var state = _connectionStates[connectionId];
        worker.Enqueue(() =>
        {
            state.Document.ExtractImage(name, format, serialize);
        });
    }

    /// <summary>
    /// Opening the attachment runs on the worker with the client's chosen launch type; nothing is
    /// sent back directly from here.
    /// </summary>
    public void OpenFileAttachmentAnnotation(string connectionId, int pageIndex, string id, FileLaunchType launchType, bool serialize)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var __ = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        var state = _connectionStates[connectionId];
        worker.Enqueue(() =>
        {
            state.Document.OpenFileAttachmentAnnotation(pageIndex, id, launchType, serialize);
        });
    }

    /// <summary>
    /// A null annotation is rejected before the state lookup. This method pushes no log context,
    /// unlike its neighbours.
    /// </summary>
    public void UpdateAnnotation(string connectionId, int page, BaseAnnotation annotation)
    {
        if (annotation == null)
        {
            Log.Error("The provided annotation is null.");
            return;
        }

        var state = _connectionStates[connectionId];
        worker.Enqueue(() =>
        {
            state.Document.UpdateAnnotation(page, annotation);
        });
    }

    /// <summary>
    /// Type checks run on the caller's thread so invalid input is rejected before anything is
    /// queued; the popup is optional.
    /// </summary>
    public void AddMarkup(string connectionId, int page, BaseAnnotation markup, BaseAnnotation popup, AppearanceSource appearanceSource)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var __ = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);

        if (markup is not MarkupAnnotation asMarkup)
        {
            Log.Error("The provided annotation is not a markup.");
            return;
        }

        // Null is allowed, but a non-null popup must be a PopupAnnotation.
        if (popup is not null and not PopupAnnotation)
        {
            Log.Error("The provided annotation is not a popup.");
            return;
        }
        var asPopup = popup as PopupAnnotation;

        var state = _connectionStates[connectionId];
        worker.Enqueue(() =>
        {
            // Stays null when there is no appearance source or it cannot be loaded, and the markup
            // is then added without one.
            DocumentAppearanceSource documentAppearanceSource = null;
            if (appearanceSource is not null)
            {
                // Placement scope is used here, unlike the Preview scope in
                // RenderMarkupAppearance.
                MarkupAppearances.GetOrOpenResult getResult =
                    _markupAppearances.GetOrOpen(appearanceSource, MarkupAppearances.RenderRequestScope.Placement);

                if (getResult.Api is not null)
                {
                    documentAppearanceSource = new DocumentAppearanceSource
                    {
                        Document = getResult.Api,
                        PageIndex = appearanceSource.PageIndex,
                        SourcePdf = appearanceSource.SourcePdf
                    };
                }
                else if (getResult.NeedsRendering)
                {
                    // The markup is not added; the client is asked to render the appearance and
                    // can submit again.
                    _xfaHubContext.Clients.Client(connectionId).SendAsync("ReceiveRequestMarkupRendering");
                    return;
                }
            }

            state.Document.AddMarkup(page, asMarkup, asPopup, documentAppearanceSource);
        });
    }

    /// <summary>
    /// Queues a lookup of one embedded font's bytes and replies with them as base64, or with an
    /// error string when the document returns null. The method returns once the task is queued.
    /// </summary>
    public void GetEmbeddedFontAsync(string connectionId, CaldaTra.Messages.GetEmbeddedFontMessage message)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var __ = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        // Unlike most methods here, an unknown connection is logged instead of throwing.
        if (!_connectionStates.TryGetValue(connectionId, out ConnectionState? state))
        {
            Log.Warning("Connection not found for GetEmbeddedFont: {ConnectionId}", connectionId);
            return;
        }

        worker.Enqueue(() =>
        {
            var fontBytes = state.Document.GetEmbeddedFontBytes(message.FontId);
            // The reply always carries the requested FontId, so the client can match it whether it
            // succeeded or failed.
            CaldaTra.Messages.EmbeddedFontMessage response = fontBytes != null
                ? new CaldaTra.Messages.EmbeddedFontMessage
                {
                    FontId = message.FontId,
                    Base64Woff = Convert.ToBase64String(fontBytes)
                }
                : new CaldaTra.Messages.EmbeddedFontMessage
                {
                    FontId = message.FontId,
                    Error = "not_found_or_unsupported"
                };

            this.SendMessage(connectionId, response);
        });
    }

    /// <summary>
    /// Runs a page-by-page text search on the worker. A status message with that page's hits is
    /// sent for each page, and a later search cancels an earlier one.
    /// </summary>
    public void Search(string connectionId, CaldaTra.Messages.SearchMessage message)
    {
        using var _ = LogContext.PushProperty("ConnectionId", connectionId);
        using var __ = LogContext.PushProperty("ProcessId", Process.GetCurrentProcess().Id);
        if (!_connectionStates.TryGetValue(connectionId, out ConnectionState? state))
        {
            Log.Warning("Connection not found for Search: {ConnectionId}", connectionId);
            return;
        }

        // Only page text is searched; the flag is logged and otherwise ignored.
        if (message.IncludeComments)
        {
            Log.Information("Search requested with includeComments = true, but comment search is not yet supported; searching page text only.");
        }

        // The new source is stored before the old one is cancelled, so CancelSearch from now on
        // targets this search.
        CancellationTokenSource searchCts = new CancellationTokenSource();
        CancellationTokenSource? previousCts = state.ActiveSearchCts;
        state.ActiveSearchCts = searchCts;
        // The earlier search sees cancellation at its next page check and reports Cancelled.
        previousCts?.Cancel();
        previousCts?.Dispose();
        CancellationToken token = searchCts.Token;

        worker.Enqueue(() =>
        {
            int totalPages = state.Document.GetNumPages();
            Log.Information("Searching {TotalPages} pages for query (wholeWords={WholeWords}, caseSensitive={CaseSensitive})",
                totalPages, message.WholeWords, message.CaseSensitive);

            int pagesCompleted = 0;
            // A search cancelled before its task starts skips the loop and reports Cancelled with
            // 0 pages done.
            bool wasCancelled = token.IsCancellationRequested;
            for (int page = 0; page < totalPages && !wasCancelled; page++)
            {
                if (token.IsCancellationRequested)
                {
                    wasCancelled = true;
                    break;
                }

                IList<TextSearchHit> hits = state.Document.FindOnPage(page, message.Query, message.WholeWords, message.CaseSensitive);
                // The status of the last page is Finished, so a search that completes gives
                // exactly one Finished message.
                bool isLastPage = page == totalPages - 1;
                // Reported count is one-based: after page index 0, one page is complete.
                pagesCompleted = page + 1;

                CaldaTra.Messages.SearchStatusMessage statusMessage = new()
                {
                    Status = isLastPage ? CaldaTra.Messages.Status.Finished : CaldaTra.Messages.Status.InProgress,
                    PagesCompleted = pagesCompleted,
                    TotalPages = totalPages,
                    Hits = hits.Select(ToHitMessage).ToList()
                };

                _xfaHubContext.Clients.Client(connectionId).SendAsync("ReceiveSearchStatus", statusMessage);
            }

            // Sends Cancelled after the per-page messages already sent. Its hit list is empty
            // because hits went out page by page.
            if (wasCancelled)
            {
                CaldaTra.Messages.SearchStatusMessage cancelledMessage = new()
                {
                    Status = CaldaTra.Messages.Status.Cancelled,
                    PagesCompleted = pagesCompleted,
                    TotalPages = totalPages,
                    Hits = []
                };
                _xfaHubContext.Clients.Client(connectionId).SendAsync("ReceiveSearchStatus", cancelledMessage);
            }
            else if (totalPages == 0)
            {
                CaldaTra.Messages.SearchStatusMessage emptyMessage = new()
                {
                    Status = CaldaTra.Messages.Status.Finished,
                    PagesCompleted = 0,
                    TotalPages = 0,
                    Hits = []
                };
                _xfaHubContext.Clients.Client(connectionId).SendAsync("ReceiveSearchStatus", emptyMessage);
            }

            // Clears the field only if no newer search has replaced it, so a finished older search
            // never removes the active one.
            if (ReferenceEquals(state.ActiveSearchCts, searchCts))
            {
                state.ActiveSearchCts = null;
            }
            searchCts.Dispose();
        });
    }

    /// <summary>
    /// Copies a native hit into its message form field by field.
    /// </summary>
    private static CaldaTra.Messages.Hits ToHitMessage(TextSearchHit hit)
    {
        return new CaldaTra.Messages.Hits
        {
            PageIndex = hit.PageIndex,
            PageLabel = hit.PageLabel,
            PreviewBefore = hit.PreviewBefore,
            PreviewMatch = hit.PreviewMatch,
            PreviewAfter = hit.PreviewAfter,
            Target = hit.Target
        };
    }

    /// <summary>
    /// Single-thread FIFO executor: tasks run one at a time in the order they were added, across
    /// all connections.
    /// </summary>
    class MainWorker
    {
        /// <summary>
        /// BlockingCollection defaults to a ConcurrentQueue, which gives the FIFO order; Add can be
        /// called from any thread.
        /// </summary>
        private readonly BlockingCollection<System.Action> _tasks = [];

        public MainWorker()
        {
            // A background thread does not keep the process alive at shutdown.
            Thread thread = new(Run) { IsBackground = true, Name = "XfaMainWorker" };
            thread.Start();
        }

        public void Enqueue(System.Action task)
        {
            // Returns right away; the task runs later on the worker thread.
            _tasks.Add(task);
        }

        void Run()
        {
            // Blocks while the queue is empty. Adding is never completed, so the loop runs for the
            // life of the process.
            foreach (var task in _tasks.GetConsumingEnumerable())
            {
                try
                {
                    // A failing task is logged and the loop goes on, so one error does not stop
                    // later tasks.
                    task();
                }
                catch (Exception e)
                {
                    Log.Error(e, "Unhandled exception in XfaMainWorker task.");
                }
            }
        }
    }

    /// <summary>
    /// Per-connection data shared between hub threads, the worker and event handlers. The members
    /// are public fields so LastContent can be passed by ref.
    /// </summary>
    public class ConnectionState
    {
        public INativeXfaAPI Document;
        /// <summary>
        /// Full document content from the last GetContent. Pages sent from it have their Added
        /// shapes replaced by merged lists.
        /// </summary>
        public DocumentContent LastContent;
        /// <summary>
        /// Page indices already sent to the client; only these get diffs in OnDocumentUpdated.
        /// </summary>
        public HashSet<int> RequestedPages;
        public Stopwatch? PerfTimer;
        /// <summary>
        /// Page count at open or at the last update.
        /// </summary>
        public int LastNumberOfDocuments;
        /// <summary>
        /// Source for the running search, or null when none is active; replaced by each new Search.
        /// </summary>
        public CancellationTokenSource? ActiveSearchCts;

        public bool EnableTextShapeMerging { get; set; } = true;
    }
}
