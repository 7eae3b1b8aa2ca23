// Stand-in for the native XFA engine: the document as it stands, written as the bytes opened plus a PDF
// incremental update (see XfaDocument.cs).
using System.Text;
using UglyToad.PdfPig.AcroForms.Fields;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Tokens;
using UglyToad.PdfPig.Writer;

namespace CaldaTra.Native;

public partial class XfaDocument
{
    /// <summary>
    /// The bytes as opened, plus an update that holds each field whose value changed (and the AcroForm
    /// with NeedAppearances) and each page that has annotations, with one annotation dictionary for each.
    /// </summary>
    public byte[] Fetch()
    {
        if (_pdf is null) return _data;
        var trailer = Pdf.Structure.Trailer;
        var objects = new Dictionary<IndirectReference, IToken>();
        long next = trailer.Size;
        IndirectReference NewObject() => new(next++, 0);

        var changed = _fields.Where(f => _state.Values.GetValueOrDefault(f.Name, "") != f.InitialValue).ToList();
        if (changed.Count > 0)
        {
            var references = FieldReferences();
            foreach (var field in changed.Where(f => references.ContainsKey(f.Name)))
            {
                var value = _state.Values[field.Name];
                var dictionary = (DictionaryToken)ResolveToken(new IndirectReferenceToken(references[field.Name]))!;
                IToken token = Resolve(dictionary, "V") is NameToken || field.Kind is AcroFieldType.Checkbox or AcroFieldType.Checkboxes
                    or AcroFieldType.RadioButton or AcroFieldType.RadioButtons ? NameToken.Create(value) : new StringToken(value);
                objects[references[field.Name]] = dictionary.With(NameToken.V, token);
            }
            var catalog = Pdf.Structure.Catalog.CatalogDictionary;
            catalog.TryGet(NameToken.AcroForm, out IToken? acroForm);
            var needAppearances = ((DictionaryToken)ResolveToken(acroForm)!).With(NameToken.NeedAppearances, BooleanToken.True);
            if (acroForm is IndirectReferenceToken formReference) objects[formReference.Data] = needAppearances;
            else objects[trailer.Root] = catalog.With(NameToken.AcroForm, needAppearances);
        }

        var pages = PageReferences();
        foreach (var page in _state.Annotations.Keys.Union(_state.Flattened.Keys).Where(p => p >= 0 && p < pages.Count).Order())
        {
            var annotations = _state.Annotations.GetValueOrDefault(page, []).AddRange(_state.Flattened.GetValueOrDefault(page, []));
            if (annotations.IsEmpty) continue;
            var pageDictionary = (DictionaryToken)ResolveToken(new IndirectReferenceToken(pages[page]))!;
            double height = Pdf.GetPage(page + 1).Height;
            var numbered = annotations.Select(a => (Annotation: a, Reference: NewObject())).ToList();
            foreach (var (annotation, reference) in numbered)
            {
                var rect = annotation.Rect ?? new Rect();
                var entries = new Dictionary<NameToken, IToken>
                {
                    [NameToken.Type] = NameToken.Annot,
                    [NameToken.Subtype] = NameToken.Create(annotation.Subtype.ToString()),
                    [NameToken.Rect] = new ArrayToken([new NumericToken(rect.X), new NumericToken(height - rect.Y - rect.Height),
                        new NumericToken(rect.X + rect.Width), new NumericToken(height - rect.Y)]),
                    [NameToken.Contents] = new StringToken(annotation.Contents ?? ""),
                    [NameToken.Nm] = new StringToken(annotation.Uid),
                    [NameToken.P] = new IndirectReferenceToken(pages[page])
                };
                int parent = annotation is PopupAnnotation popup ? numbered.FindIndex(n => n.Annotation.Uid == popup.ParentUid) : -1;
                if (parent >= 0) entries[NameToken.Parent] = new IndirectReferenceToken(numbered[parent].Reference);
                if (annotation is FileAttachmentAnnotation { Base64Data: { } data } attachment)
                {
                    var bytes = Convert.FromBase64String(data);
                    var file = NewObject();
                    objects[file] = new StreamToken(new DictionaryToken(new Dictionary<NameToken, IToken>
                    {
                        [NameToken.Type] = NameToken.Create("EmbeddedFile"),
                        [NameToken.Length] = new NumericToken(bytes.Length)
                    }), bytes);
                    entries[NameToken.Create("FS")] = new DictionaryToken(new Dictionary<NameToken, IToken>
                    {
                        [NameToken.Type] = NameToken.Filespec,
                        [NameToken.F] = new StringToken(attachment.FileName ?? ""),
                        [NameToken.Ef] = new DictionaryToken(new Dictionary<NameToken, IToken> { [NameToken.F] = new IndirectReferenceToken(file) })
                    });
                }
                objects[reference] = new DictionaryToken(entries);
            }
            var own = ResolveToken(pageDictionary.TryGet(NameToken.Annots, out IToken? annots) ? annots : null) as ArrayToken;
            objects[pages[page]] = pageDictionary.With(NameToken.Annots,
                new ArrayToken([.. own?.Data ?? [], .. numbered.Select(n => new IndirectReferenceToken(n.Reference))]));
        }
        return objects.Count == 0 ? _data : AppendUpdate(objects, next);
    }

    // The terminal fields by full name: the highest dictionary of the field tree that has the name.
    private Dictionary<string, IndirectReference> FieldReferences()
    {
        var references = new Dictionary<string, IndirectReference>();
        void Walk(IToken token)
        {
            if (token is not IndirectReferenceToken reference || ResolveToken(token) is not DictionaryToken field) return;
            references.TryAdd(FullName(field), reference.Data);
            if (Resolve(field, "Kids") is ArrayToken kids) kids.Data.ToList().ForEach(Walk);
        }
        if (Pdf.TryGetForm(out var form) && Resolve(form.Dictionary, "Fields") is ArrayToken fields) fields.Data.ToList().ForEach(Walk);
        return references;
    }

    private byte[] AppendUpdate(Dictionary<IndirectReference, IToken> objects, long size)
    {
        var output = new MemoryStream();
        output.Write(_data);
        void Write(string text) => output.Write(Encoding.ASCII.GetBytes(text));
        if (_data.Length > 0 && _data[^1] != '\n' && _data[^1] != '\r') Write("\n");
        var offsets = new SortedDictionary<long, (int Generation, long Offset)>();
        foreach (var (reference, token) in objects)
        {
            offsets[reference.ObjectNumber] = (reference.Generation, output.Position);
            Write($"{reference.ObjectNumber} {reference.Generation} obj\n");
            TokenWriter.Instance.WriteToken(token, output);
            Write("\nendobj\n");
        }
        long xref = output.Position;
        Write("xref\n" + string.Concat(offsets.Select(o => $"{o.Key} 1\n{o.Value.Offset:D10} {o.Value.Generation:D5} n \n")) + "trailer\n");
        var trailer = Pdf.Structure.Trailer;
        var entries = new Dictionary<NameToken, IToken>
        {
            [NameToken.Size] = new NumericToken(size),
            [NameToken.Root] = new IndirectReferenceToken(trailer.Root),
            [NameToken.Prev] = new NumericToken(Pdf.Structure.XrefOffset)
        };
        if (trailer.Info is { } info) entries[NameToken.Info] = info;
        if (trailer.Identifier is { Count: > 0 } identifier) entries[NameToken.Id] = new ArrayToken(identifier.Cast<IToken>().ToList());
        TokenWriter.Instance.WriteToken(new DictionaryToken(entries), output);
        Write($"\nstartxref\n{xref}\n%%EOF\n");
        return output.ToArray();
    }
}
