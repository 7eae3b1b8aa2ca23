/*
 * Keeps up to ten opened XFA documents keyed by appearance-source id, and reuses one only while
 * its recorded source write time still matches. It also limits how often a source that fails to
 * open may ask the caller to render. GetOrOpen drives everything under one lock: it checks the
 * cache, opens from a base64 PDF data URI or a file path, and on success caches the document
 * unless the source is dynamic. The cache and the budgets each keep a linked list beside a
 * dictionary, with the front node the least recently used and the first evicted. MoveToTop,
 * TakeRenderRequest and ForgetRenderBudget expect the caller to hold the lock.
 */
using Serilog;
using System.Threading;
using Microsoft.AspNetCore.SignalR;
using CaldaTra;

public class MarkupAppearances
{
    private const int MaxCachedDocuments = 10;
    /// <summary>
    /// Each CacheEntry holds its own node here, so moving or removing a key needs no search.
    /// </summary>
    private LinkedList<string> _orderedDocumentKeys = new LinkedList<string>();  

    private Dictionary<string, CacheEntry> _documents = new Dictionary<string, CacheEntry>();

    private void AddDocument(string key, CaldaTra.INativeXfaAPI document, DateTime lastWriteTime)
    {
        lock (_lock)
        {
            // Example: with ten entries cached, adding an eleventh drops the key at the front, the
            // one least recently opened or reused. The lock is re-entrant, so calling this from
            // GetOrOpen while already holding it is allowed.
            if (_documents.Count >= MarkupAppearances.MaxCachedDocuments)
            {
                string firstKey = _orderedDocumentKeys.First.Value;
                _documents.Remove(firstKey);
                _orderedDocumentKeys.RemoveFirst();
            }
            CacheEntry entry = new CacheEntry
            {
                api = document,
                lastWriteTime = lastWriteTime,
                IDNode = _orderedDocumentKeys.AddLast(key)
            };
            _documents[key] = entry;
        }

    }

    private void MoveToTop(string key)
    {
        // Moving the key to the end marks it as most recently used. The indexer throws if the key
        // isn't cached, so callers check first.
        _orderedDocumentKeys.Remove(_documents[key].IDNode);
        _documents[key].IDNode = _orderedDocumentKeys.AddLast(key);

    }

    private CaldaTra.INativeXfaAPI OpenDocumentSilent(byte[] data)
    {
        var document = new XfaDocument();
        // Either outcome event sets the handle; success tells which one fired.
        var documentOpened = new ManualResetEvent(false);
        bool success = false;
        document.DocumentOpened += (sender, e) =>
        {
            success = true;
            documentOpened.Set();
        };
        document.DocumentFailedToOpen += (sender, e) =>
        {
            documentOpened.Set();

        };
        // The result arrives through the events above, and the wait below collects it whether they
        // fire during Open or later.
        document.Open(data, "", openWithoutWarning);

        const int waitTimeoutMs = 10000;
        bool signalled = documentOpened.WaitOne(waitTimeoutMs);
        // An open that timed out may still signal the handle later, so only a signalled one is disposed.
        if (signalled) documentOpened.Dispose();
        // A timeout and the failure event both end here, closing the document and returning null.
        if (!signalled || !success)
        {
            Log.Error("Couldn't open cached document.");
            document.Close();
            return null;
        }
        return document;
    }

    private DateTime GetLastWriteTime(string filePath)
    {
        try
        {
            // A missing file doesn't throw here; .NET returns a fixed early time instead. The
            // catch covers errors such as invalid paths and yields MinValue, the same stamp binary
            // sources use.
            return File.GetLastWriteTimeUtc(filePath);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error getting last write time for file: {FilePath}", filePath);
            return DateTime.MinValue;
        }
    }

    private (CaldaTra.INativeXfaAPI document, bool fileNotFound) GetDocumentFromBinary(string data)
    {
        // The second element, named fileNotFound, is true only for null or empty data. A bad
        // prefix or bad base64 returns false, so GetOrOpen spends no render request on those.
        if (string.IsNullOrEmpty(data))
        {
            return (null, true);
        }
        if (data.StartsWith("data:application/pdf;base64,"))
        {
            var base64Data = data.AsSpan().Slice("data:application/pdf;base64,".Length);
            // Decoded bytes never exceed three quarters of the character count, so three bytes per
            // character is ample. Example: 8 characters decode to at most 6 bytes in a 24-byte
            // buffer, then Array.Resize trims the buffer to bytesWritten.
            var buffer = new byte[base64Data.Length * 3];
            if (Convert.TryFromBase64Chars(base64Data, buffer, out int bytesWritten))
            {
                Array.Resize(ref buffer, bytesWritten);
                var document = OpenDocumentSilent(buffer);
                return (document, false);
            }
            else
            {
                Log.Warning("Failed to convert base64 PDF data.");
                return (null, false);
            }
        }
        else
        {
            Log.Warning("PDF binary does not start with expected prefix.");
            return (null, false);
        }
    }

    private (CaldaTra.INativeXfaAPI document, bool fileNotFound) GetDocumentFromPath(string path)
    {
        if (!File.Exists(path))
        {
            Log.Warning("PDF file not found: {path}", path);
            return (null, true);
        }
        byte[] pdfData;
        try {
            pdfData = File.ReadAllBytes(path);
        } catch (Exception ex)
        {
            Log.Error(ex, "Unable to read PDF data for AppearanceSource: {path}", path);
            return (null, true);
        }
        var document = OpenDocumentSilent(pdfData);
        if (document == null)
        {
            Log.Error("Unable to open PDF for AppearanceSource - it may be password protected: {path}", path);
        }
        // The flag is true for a missing file, a read error or a failed open, so all three can
        // claim a render request.
        return (document, document == null);
    }

    public enum RenderRequestScope
    {
        /// <summary>
        /// Preview and placement requests count against separate budgets.
        /// </summary>
        Preview,
        Placement
    }

    // Document cache entries are reused only while their source timestamp still
    // matches the request.
    private class CacheEntry
    {
        public CaldaTra.INativeXfaAPI api;
        public DateTime lastWriteTime;
        public LinkedListNode<string> IDNode;

    }

    /// <summary>
    /// Per-id count of render requests granted since the source's write time last changed, ordered
    /// in its own least-recently-used list.
    /// </summary>
    private class RenderBudget
    {
        public DateTime lastWriteTime;
        public int previewRequests;
        public int placementRequests;
        public LinkedListNode<string> IDNode;
    }

    private bool TakeRenderRequest(string id, DateTime? fileWriteTime, RenderRequestScope scope)
    {
        // A changed source timestamp starts a fresh preview and placement budget.
        if (_renderBudgets.TryGetValue(id, out var entry))
        {
            _orderedBudgetKeys.Remove(entry.IDNode);
            entry.IDNode = _orderedBudgetKeys.AddLast(id);
            if (fileWriteTime.HasValue && entry.lastWriteTime != fileWriteTime.Value)
            {
                entry.lastWriteTime = fileWriteTime.Value;
                entry.previewRequests = 0;
                entry.placementRequests = 0;
            }
        }
        else
        {
            if (_renderBudgets.Count >= MarkupAppearances.MaxTrackedBudgets)
            {
                // At 64 tracked ids, the least recently touched budget is dropped to make room.
                ForgetRenderBudget(_orderedBudgetKeys.First.Value);
            }
            // A null time, as for binary sources, is stored as MinValue, and a later null never
            // resets the counts.
            entry = new RenderBudget
            {
                lastWriteTime = fileWriteTime ?? DateTime.MinValue,
                IDNode = _orderedBudgetKeys.AddLast(id)
            };
            _renderBudgets[id] = entry;
        }

        if (scope == RenderRequestScope.Preview)
        {
            // MaxRenderRequests is two, so the first two calls per scope return true and the third
            // returns false. Example: a missing file requested three times for placement yields
            // true, true, false until its write time changes.
            if (entry.previewRequests >= MaxRenderRequests)
            {
                return false;
            }
            entry.previewRequests++;
            return true;
        }

        if (entry.placementRequests >= MaxRenderRequests)
        {
            return false;
        }
        entry.placementRequests++;
        return true;
    }
    private const int MaxTrackedBudgets = 64;
    private const int MaxRenderRequests = 2;
    private LinkedList<string> _orderedBudgetKeys = new LinkedList<string>();
    private Dictionary<string, RenderBudget> _renderBudgets = new Dictionary<string, RenderBudget>();
    /// <summary>
    /// Guards the document cache and the render budgets together.
    /// </summary>
    private readonly object _lock = new object();

    private void ForgetRenderBudget(string id)
    {
        if (_renderBudgets.TryGetValue(id, out var entry))
        {
            _orderedBudgetKeys.Remove(entry.IDNode);
            _renderBudgets.Remove(id);
        }
    }

    public INativeXfaAPI Get(string id)
    {
        // Returns whatever is cached, without checking the write time or updating the use order.
        lock (_lock)
        {
            if (_documents.ContainsKey(id) == false)
            {
                return null;
            }
            else
            {
                return _documents[id].api;
            }
        }
    }

    public struct GetOrOpenResult
    {
        /// <summary>
        /// Api is null when the source could not be opened, and NeedsRendering can be true only in
        /// that case.
        /// </summary>
        public CaldaTra.INativeXfaAPI? Api;
        public bool NeedsRendering;
    }

    public GetOrOpenResult GetOrOpen(AppearanceSource appearanceSource, RenderRequestScope scope = RenderRequestScope.Placement)
    {
        lock (_lock)
        {
            bool needsRendering = false;
            // A file whose time can't be read also gets MinValue.
            var writeTime = appearanceSource.IsBinary ? DateTime.MinValue : GetLastWriteTime(appearanceSource.SourcePdf);
            bool stale = false;
            // Dynamic sources bypass the cache both when reading and when storing.
            if (appearanceSource.IsDynamic == false && _documents.ContainsKey(appearanceSource.Id))
            {
                // Cached document — only reuse it if its recorded write time
                // matches what we just looked up.
                var entry = _documents[appearanceSource.Id];
                MoveToTop(appearanceSource.Id);
                stale = entry.lastWriteTime != writeTime;
                if (!stale)
                {
                    // Serving a cached document drops the id's budget, unless that budget was
                    // recorded for a different write time.
                    if (!_renderBudgets.TryGetValue(appearanceSource.Id, out var budget) || budget.lastWriteTime == entry.lastWriteTime)
                    {
                        ForgetRenderBudget(appearanceSource.Id);
                    }
                    return new GetOrOpenResult { Api = entry.api, NeedsRendering = needsRendering };
                }
            }
            CaldaTra.INativeXfaAPI? document = null;
            if (appearanceSource.IsBinary)
            {
                // Binary submissions have no file timestamp, so their budget
                // is never reset by a write time.
                (document, needsRendering) = GetDocumentFromBinary(appearanceSource.Data);
                // Dynamic sources skip the budget, so an empty dynamic submission keeps
                // needsRendering true.
                if (needsRendering && !appearanceSource.IsDynamic)
                {
                    needsRendering = TakeRenderRequest(appearanceSource.Id, null, scope);
                }
            }
            else
            {
                (document, var fileNotFound) = GetDocumentFromPath(appearanceSource.SourcePdf);
                // For dynamic files needsRendering stays false even when the open fails.
                if (fileNotFound && !appearanceSource.IsDynamic)
                {
                    // File-backed budgets are stamp-scoped. Saving the PDF changes
                    // the write time and earns a fresh pass.
                    needsRendering = TakeRenderRequest(appearanceSource.Id, writeTime, scope);
                }
            }
            // Failures are not cached, so the next call tries the open again.
            if (document == null)
            {
                Log.Error("Document ID: {ID}", appearanceSource.Id);
                return new GetOrOpenResult { Api = null, NeedsRendering = needsRendering };
            }
            if (!appearanceSource.IsDynamic)
            {
                if (appearanceSource.IsBinary)
                {
                    // Binary opens carry no time of their own, so they keep a time recorded for
                    // the same id by an earlier file-backed budget or cache entry.
                    if (_renderBudgets.TryGetValue(appearanceSource.Id, out var budget) && budget.lastWriteTime != DateTime.MinValue)
                    {
                        writeTime = budget.lastWriteTime;
                    }
                    else if (_documents.TryGetValue(appearanceSource.Id, out var existing))
                    {
                        writeTime = existing.lastWriteTime;
                    }
                }
                // A successful open clears the budget, so a later failure starts counting from
                // zero.
                ForgetRenderBudget(appearanceSource.Id);
                if (stale)
                {
                    // Changed source timestamp: keep the cache slot and refresh
                    // its document and write time.
                    _documents[appearanceSource.Id].api = document;
                    _documents[appearanceSource.Id].lastWriteTime = writeTime;
                }
                else
                {
                    AddDocument(appearanceSource.Id, document, writeTime);
                }
            }
            // An opened document never asks for rendering, whether or not it was cached.
            return new GetOrOpenResult { Api = document, NeedsRendering = false };
        }

    }

    /// <summary>
    /// Shared by every open; it suppresses the warning for documents that are not XFA.
    /// </summary>
    private static readonly OpenOptions openWithoutWarning = new OpenOptions
    {
        WarnIfDocIsNotXFA = false
    };


}
