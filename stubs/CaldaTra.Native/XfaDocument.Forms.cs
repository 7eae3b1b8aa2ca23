// Stand-in for the native XFA engine: AcroForm fields, their actions, the history and annotations
// (see XfaDocument.cs). Every change is one step of the history.
using System.Collections.Immutable;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using UglyToad.PdfPig.AcroForms;
using UglyToad.PdfPig.AcroForms.Fields;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Tokens;

namespace CaldaTra.Native;

public partial class XfaDocument
{
    // PDF SubmitForm action flags.
    private const int SubmitExportFormat = 1 << 2, SubmitGetMethod = 1 << 3, SubmitXfdf = 1 << 5, SubmitPdf = 1 << 8;

    private sealed record Field(string Name, AcroFieldType Kind, int Page, Rect? Widget, int? MaxLength, string InitialValue, DictionaryToken Dictionary);

    private sealed record State(
        ImmutableDictionary<string, string> Values,
        ImmutableDictionary<int, ImmutableList<BaseAnnotation>> Annotations,
        ImmutableDictionary<int, ImmutableList<BaseAnnotation>> Flattened);

    private List<Field> _fields = [];
    private State _state = new(ImmutableDictionary<string, string>.Empty, ImmutableDictionary<int, ImmutableList<BaseAnnotation>>.Empty, ImmutableDictionary<int, ImmutableList<BaseAnnotation>>.Empty);
    private readonly History _history;
    private IReadOnlyCollection<int> _lastChangePages = [];

    public XfaDocument()
    {
        _history = new History(this);
    }

    private void LoadForm()
    {
        _fields = [];
        if (Pdf.TryGetForm(out var form))
        {
            foreach (var field in form.GetFields().Where(f => f is not AcroNonTerminalField))
            {
                int page = (field.PageNumber ?? 1) - 1;
                Rect? widget = null;
                if (field.Bounds is PdfRectangle bounds)
                {
                    widget = new Rect { X = bounds.Left, Y = Pdf.GetPage(page + 1).Height - bounds.Top, Width = bounds.Width, Height = bounds.Height };
                }
                _fields.Add(new Field(FullName(field.Dictionary), field.FieldType, page, widget,
                    (field as AcroTextField)?.MaxLength, ValueOf(field.Dictionary) ?? "", field.Dictionary));
            }
        }
        _state = _state with
        {
            Values = _fields.ToImmutableDictionary(f => f.Name, f => f.InitialValue),
            Annotations = ImmutableDictionary<int, ImmutableList<BaseAnnotation>>.Empty,
            Flattened = ImmutableDictionary<int, ImmutableList<BaseAnnotation>>.Empty
        };
        _history.Clear();
    }

    private string FullName(DictionaryToken dictionary)
    {
        var names = new List<string>();
        for (var node = dictionary; node != null; node = Resolve(node, "Parent") as DictionaryToken)
        {
            if (Resolve(node, "T") is StringToken partial) names.Insert(0, partial.Data);
        }
        return string.Join(".", names);
    }

    private string? ValueOf(DictionaryToken dictionary) => Resolve(dictionary, "V") switch
    {
        StringToken text => text.Data,
        NameToken name => name.Data,
        _ => null
    };

    private void RaiseSignaturesListed()
    {
        var signatures = _fields.Where(f => f.Kind == AcroFieldType.Signature)
            .Select(f => new SignatureInfo { Name = f.Name, IsSigned = Resolve(f.Dictionary, "V") != null })
            .ToList();
        if (signatures.Count > 0)
        {
            SignaturesListed?.Invoke(this, new SignaturesListArgs { Signatures = signatures });
        }
    }

    public int GetNumFields() => _fields.Count;

    private void AddFormShapes(int page, IList<BaseShape> shapes)
    {
        foreach (var field in _fields.Where(f => f.Page == page && f.Widget != null
            && f.Kind is AcroFieldType.Text or AcroFieldType.ComboBox or AcroFieldType.ListBox))
        {
            var widget = field.Widget!;
            shapes.Add(new TextShape
            {
                Text = _state.Values.GetValueOrDefault(field.Name, ""),
                FontFamily = "Helvetica",
                FontSize = (float)Math.Min(12, widget.Height * 0.7),
                BaselineY = (float)(widget.Y + widget.Height * 0.75),
                Transformation = new Transformation { TranslateX = (float)widget.X + 2, TranslateY = (float)widget.Y },
                Dimensions = new Dimensions { Width = widget.Width, Height = widget.Height },
                WidgetID = field.Name,
                ZIndex = shapes.Count
            });
        }
        foreach (var shape in _state.Flattened.GetValueOrDefault(page, []).SelectMany(AnnotationShapes))
        {
            shapes.Add(shape);
        }
        foreach (var annotation in _state.Annotations.GetValueOrDefault(page, []))
        {
            foreach (var shape in AnnotationShapes(annotation))
            {
                shapes.Add(shape);
            }
        }
    }

    private static IEnumerable<BaseShape> AnnotationShapes(BaseAnnotation annotation)
    {
        if (annotation is PopupAnnotation) return [];
        if (annotation is MarkupAnnotation { Appearance: { } appearance }) return appearance;
        var rect = annotation.Rect ?? new Rect();
        return [new TextShape
        {
            Text = annotation.Contents ?? "",
            FontFamily = "Helvetica",
            FontSize = 10,
            BaselineY = (float)(rect.Y + rect.Height),
            Transformation = new Transformation { TranslateX = (float)rect.X, TranslateY = (float)rect.Y },
            Dimensions = new Dimensions { Width = rect.Width, Height = rect.Height },
            UID = annotation.Uid
        }];
    }

    public ChangeCollections.DocumentDifference LastChange()
    {
        var difference = new ChangeCollections.DocumentDifference();
        if (_pdf is null) return difference;
        foreach (var page in _lastChangePages.Where(p => p >= 0 && p < GetNumPages()).Order())
        {
            difference.Pages.Add(new ChangeCollections.DifferencePage
            {
                PageIndex = page,
                Shapes = new ChangeCollections.ShapeChanges { Added = GetPage(page).Shapes.Added }
            });
        }
        return difference;
    }

    public IHistory GetHistory() => _history;

    /// <summary>Records one step of the history and makes its state current.</summary>
    private void Change(State after, IEnumerable<int> pages)
    {
        _history.Record(_state, after, pages.ToHashSet());
    }

    private void SetState(State state, IReadOnlyCollection<int> pages)
    {
        _state = state;
        _lastChangePages = pages;
        DocumentStateChanged?.Invoke(this, new DocumentUpdatedEventArgs(true));
    }

    private sealed class History(XfaDocument document) : IHistory
    {
        private readonly List<(State Before, State After, HashSet<int> Pages)> _steps = [];
        private int _position;
        private int _stateId;

        public void Record(State before, State after, HashSet<int> pages)
        {
            _steps.RemoveRange(_position, _steps.Count - _position);
            _steps.Add((before, after, pages));
            _position++;
            _stateId++;
            document.SetState(after, pages);
        }

        public bool CanUndo() => _position > 0;

        public bool CanRedo() => _position < _steps.Count;

        public void Undo()
        {
            if (!CanUndo()) return;
            var step = _steps[--_position];
            _stateId++;
            document.SetState(step.Before, step.Pages);
        }

        public void Redo()
        {
            if (!CanRedo()) return;
            var step = _steps[_position++];
            _stateId++;
            document.SetState(step.After, step.Pages);
        }

        public void Clear()
        {
            _steps.Clear();
            _position = 0;
        }

        public int GetStateId() => _stateId;
    }

    private Field? FindField(string? name) => _fields.FirstOrDefault(f => f.Name == name);

    private void SetValues(IEnumerable<(Field Field, string Value)> values)
    {
        var changed = values.Where(v => _state.Values.GetValueOrDefault(v.Field.Name) != v.Value).ToList();
        if (changed.Count == 0) return;
        var after = _state with { Values = _state.Values.SetItems(changed.Select(v => KeyValuePair.Create(v.Field.Name, v.Value))) };
        Change(after, changed.Select(v => v.Field.Page));
    }

    public void UpdateWidgets(UpdateParamaters parameters)
    {
        var field = FindField(parameters.Name);
        if (field is null) return;
        switch (parameters.EventType)
        {
            case UpdateEventType.DataChanged:
            case UpdateEventType.Exit:
                SetValues([(field, parameters.Value ?? "")]);
                break;
            case UpdateEventType.ExecEvent:
                if (Resolve(field.Dictionary, "A") is DictionaryToken action) RunAction(action);
                break;
        }
    }

    private void RunAction(DictionaryToken action)
    {
        switch ((Resolve(action, "S") as NameToken)?.Data)
        {
            case "GoTo":
                var destination = Resolve(action, "D");
                var target = destination is ArrayToken array && array.Data.Count > 0 ? array.Data[0] : destination;
                int page = target switch
                {
                    IndirectReferenceToken reference => PageReferences().IndexOf(reference.Data),
                    NumericToken number => number.Int,
                    _ => -1
                };
                if (page >= 0)
                {
                    NavigationRequested?.Invoke(this, new DocumentNavigationEventArgs { NavigationParameters = new NavigationParameters { PageNumber = page } });
                }
                break;
            case "SubmitForm":
                Submit(action);
                break;
            case "ResetForm":
                Reset();
                break;
            case "ImportData":
                FilePickerRequested?.Invoke(this, new FilePickerRequestedEventArgs { Type = FilePickerType.Open, Filter = "FDF files (*.fdf)|*.fdf" });
                break;
            case "Named":
                MenuItem? item = (Resolve(action, "N") as NameToken)?.Data switch
                {
                    "Print" => MenuItem.MENU_ITEM_FILE_PRINT,
                    "Close" => MenuItem.MENU_ITEM_FILE_CLOSE,
                    _ => null
                };
                if (item != null) ExecuteMenuItemRequested?.Invoke(this, new ExecuteMenuItemEventArgs { MenuItem = item.Value });
                break;
        }
    }

    // The page objects in page order, from the catalog's page tree.
    private List<IndirectReference> PageReferences()
    {
        var pages = new List<IndirectReference>();
        void Walk(IToken? node)
        {
            if (ResolveToken(node) is not DictionaryToken dictionary) return;
            if (Resolve(dictionary, "Kids") is ArrayToken kids) kids.Data.ToList().ForEach(Walk);
            else if (node is IndirectReferenceToken reference) pages.Add(reference.Data);
        }
        Pdf.Structure.Catalog.CatalogDictionary.TryGet(NameToken.Pages, out IToken? root);
        Walk(root);
        return pages;
    }

    private void Submit(DictionaryToken action)
    {
        var target = Resolve(action, "F") switch
        {
            StringToken text => text.Data,
            DictionaryToken spec => (Resolve(spec, "UF") ?? Resolve(spec, "F")) is StringToken file ? file.Data : "",
            _ => ""
        };
        int flags = Resolve(action, "Flags") is NumericToken number ? number.Int : 0;
        var values = _fields.Where(f => f.Kind is not AcroFieldType.PushButton and not AcroFieldType.Signature)
            .Select(f => (f.Name, Value: _state.Values.GetValueOrDefault(f.Name, ""))).ToList();
        var result = new SubmitResult
        {
            Target = target,
            TargetType = target.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) ? SubmissionTargetType.Email : SubmissionTargetType.Url,
            HttpMethod = (flags & SubmitGetMethod) != 0 ? SubmissionHttpMethod.Get : SubmissionHttpMethod.Post
        };
        if ((flags & SubmitPdf) != 0)
        {
            (result.Format, result.Data) = (SubmissionFormat.Pdf, Fetch());
        }
        else if ((flags & SubmitXfdf) != 0)
        {
            XNamespace ns = "http://ns.adobe.com/xfdf/";
            var xfdf = new XElement(ns + "xfdf", new XElement(ns + "fields",
                values.Select(v => new XElement(ns + "field", new XAttribute("name", v.Name), new XElement(ns + "value", v.Value)))));
            (result.Format, result.Data) = (SubmissionFormat.Xfdf, Encoding.UTF8.GetBytes(xfdf.ToString()));
        }
        else if ((flags & SubmitExportFormat) != 0)
        {
            var query = string.Join("&", values.Select(v => $"{Uri.EscapeDataString(v.Name)}={Uri.EscapeDataString(v.Value)}"));
            (result.Format, result.Data) = (SubmissionFormat.Urlencoded, Encoding.UTF8.GetBytes(query));
        }
        else
        {
            var fields = string.Concat(values.Select(v => $"<< /T ({FdfEscape(v.Name)}) /V ({FdfEscape(v.Value)}) >> "));
            var fdf = $"%FDF-1.2\n1 0 obj\n<< /FDF << /Fields [ {fields}] >> >>\nendobj\ntrailer\n<< /Root 1 0 R >>\n%%EOF\n";
            (result.Format, result.Data) = (SubmissionFormat.Fdf, Encoding.Latin1.GetBytes(fdf));
        }
        DocumentSubmitted?.Invoke(this, new SubmissionEventArgs { SubmitResult = result });
    }

    private static string FdfEscape(string text) => text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");

    private static readonly Regex FdfField = new(@"/T\s*\((?<name>(?:\\.|[^\\)])*)\)\s*/V\s*(?:\((?<value>(?:\\.|[^\\)])*)\)|/(?<name2>[^\s/>]+))");

    /// <summary>Imports the /T and /V pairs of the FDF file at the first path, as one change.</summary>
    public void OnFilePickerResultReceived(List<string> paths)
    {
        if (paths.Count == 0 || !File.Exists(paths[0])) return;
        var values = new List<(Field, string)>();
        foreach (Match match in FdfField.Matches(File.ReadAllText(paths[0], Encoding.Latin1)))
        {
            var field = FindField(Regex.Unescape(match.Groups["name"].Value));
            var value = match.Groups["value"].Success ? Regex.Unescape(match.Groups["value"].Value) : match.Groups["name2"].Value;
            if (field != null) values.Add((field, value));
        }
        SetValues(values);
    }

    /// <summary>
    /// The value that the edit gives: previousValue with [start, end) replaced by change. A text field
    /// with a MaxLen cuts the change so the value fits.
    /// </summary>
    public string OnFieldEdit(string name, ref string change, string previousValue, ref int start, ref int end)
    {
        previousValue ??= "";
        change ??= "";
        start = Math.Clamp(start, 0, previousValue.Length);
        end = Math.Clamp(end, start, previousValue.Length);
        if (FindField(name)?.MaxLength is int maxLength)
        {
            int room = Math.Max(0, maxLength - (previousValue.Length - (end - start)));
            if (change.Length > room) change = change[..room];
        }
        return previousValue[..start] + change + previousValue[end..];
    }

    public void Reset() => SetValues(_fields.Select(f => (f, f.InitialValue)));

    private State WithAnnotations(State state, int page, Func<ImmutableList<BaseAnnotation>, ImmutableList<BaseAnnotation>> change) =>
        state with { Annotations = state.Annotations.SetItem(page, change(state.Annotations.GetValueOrDefault(page, []))) };

    private static void EmbedAttachment(BaseAnnotation annotation)
    {
        if (annotation is FileAttachmentAnnotation { FilePath: { Length: > 0 } path } attachment)
        {
            attachment.Base64Data = Convert.ToBase64String(File.ReadAllBytes(path));
            attachment.FileName ??= Path.GetFileName(path);
        }
    }

    public void UpdateAnnotation(int page, BaseAnnotation annotation)
    {
        EmbedAttachment(annotation);
        Change(WithAnnotations(_state, page, list => list.RemoveAll(a => a.Uid == annotation.Uid).Add(annotation)), [page]);
    }

    public void AddMarkup(int page, MarkupAnnotation markup, PopupAnnotation? popup, DocumentAppearanceSource? appearanceSource)
    {
        EmbedAttachment(markup);
        if (appearanceSource?.Document is { } source && appearanceSource.PageIndex < source.GetNumPages())
        {
            markup.Appearance = source.GetContent().Pages[appearanceSource.PageIndex].Shapes.Added.ToList();
            markup.Appearance.ForEach(shape => shape.UID = markup.Uid);
        }
        if (popup != null)
        {
            popup.ParentUid = markup.Uid;
            markup.PopupUid = popup.Uid;
        }
        Change(WithAnnotations(_state, page, list => popup is null ? list.Add(markup) : list.Add(markup).Add(popup)), [page]);
    }

    public void DeleteAnnotation(int page, string uid)
    {
        if (!_state.Annotations.GetValueOrDefault(page, []).Any(a => a.Uid == uid)) return;
        Change(WithAnnotations(_state, page, list => list.RemoveAll(a => a.Uid == uid)), [page]);
    }

    public void FlattenAnnotation(int page, string uid) => Flatten(annotationPage => annotationPage.Page == page, a => a.Uid == uid);

    public void FlattenAllAnnotations() => Flatten(_ => true, _ => true);

    // Flattened annotations leave the annotation list; their appearance stays on the page, and the saved
    // document keeps them as annotations.
    private void Flatten(Func<(int Page, ImmutableList<BaseAnnotation> List), bool> pages, Predicate<BaseAnnotation> which)
    {
        var after = _state;
        var touched = new List<int>();
        foreach (var (page, list) in _state.Annotations.Select(p => (p.Key, p.Value)).Where(p => pages(p)))
        {
            var flattened = list.FindAll(which);
            if (flattened.IsEmpty) continue;
            touched.Add(page);
            after = after with
            {
                Annotations = after.Annotations.SetItem(page, list.RemoveAll(which)),
                Flattened = after.Flattened.SetItem(page, after.Flattened.GetValueOrDefault(page, []).AddRange(flattened))
            };
        }
        if (touched.Count > 0) Change(after, touched);
    }

    public void OpenFileAttachmentAnnotation(int page, string uid, FileLaunchType launchType, bool serialize)
    {
        if (_state.Annotations.GetValueOrDefault(page, []).FirstOrDefault(a => a.Uid == uid) is not FileAttachmentAnnotation attachment) return;
        SendFileRequested?.Invoke(this, new SendFileEventArgs
        {
            filename = attachment.FileName,
            base64Data = attachment.Base64Data,
            launchType = launchType
        });
    }
}
