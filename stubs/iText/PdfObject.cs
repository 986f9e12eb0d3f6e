// Replacement for iText's kernel, which is not served here: only the members that MiriMex.Common's
// SecurityService calls, each wrapping the object that PDFsharp read.
using System.Runtime.CompilerServices;
using Sharp = PdfSharp.Pdf;

namespace iText.Kernel.Pdf;

/// <summary>
/// An object of a PDF file.
/// </summary>
public class PdfObject
{
    private readonly Sharp.PdfItem _item;

    internal PdfObject(Sharp.PdfItem item) => _item = item;

    // As in iText, the same object read from the file is handed back as the same instance.
    private static readonly ConditionalWeakTable<Sharp.PdfItem, PdfObject> Wrapped = new();

    internal static PdfObject? Wrap(Sharp.PdfItem? item)
        => (item is Sharp.Advanced.PdfReference reference ? reference.Value : item) switch
        {
            null => null,
            var read => Wrapped.GetValue(read, value => value switch
            {
                Sharp.PdfDictionary dictionary => new PdfDictionary(dictionary),
                Sharp.PdfArray array => new PdfArray(array),
                Sharp.PdfString text => new PdfString(text),
                var other => new PdfObject(other),
            }),
        };

    /// <inheritdoc />
    public override string ToString() => _item.ToString() ?? string.Empty;
}

/// <summary>
/// A PDF dictionary.
/// </summary>
public sealed class PdfDictionary(Sharp.PdfDictionary dictionary) : PdfObject(dictionary)
{
    /// <summary>
    /// Gets the value of the key, or null.
    /// </summary>
    public PdfObject? Get(PdfName key) => Wrap(dictionary.Elements[key.ToString()]);

    /// <summary>
    /// Gets the value of the key if it is an array, else null.
    /// </summary>
    public PdfArray? GetAsArray(PdfName key) => Get(key) as PdfArray;

    /// <summary>
    /// Gets the value of the key if it is a dictionary, else null.
    /// </summary>
    public PdfDictionary? GetAsDictionary(PdfName key) => Get(key) as PdfDictionary;

    /// <summary>
    /// Gets the value of the key if it is a string, else null.
    /// </summary>
    public PdfString? GetAsString(PdfName key) => Get(key) as PdfString;

    /// <summary>
    /// Gets the keys of the dictionary.
    /// </summary>
    public ICollection<PdfName> KeySet() => [.. dictionary.Elements.Keys.Select(key => new PdfName(key))];
}

/// <summary>
/// A PDF array.
/// </summary>
public sealed class PdfArray(Sharp.PdfArray array) : PdfObject(array)
{
    /// <summary>
    /// Gets the number of items.
    /// </summary>
    public int Size() => array.Elements.Count;

    /// <summary>
    /// Gets the item at the index if it is a dictionary, else null.
    /// </summary>
    public PdfDictionary? GetAsDictionary(int index) => Wrap(array.Elements[index]) as PdfDictionary;

    /// <summary>
    /// Gets the item at the index if it is a string, else null.
    /// </summary>
    public PdfString? GetAsString(int index) => Wrap(array.Elements[index]) as PdfString;
}

/// <summary>
/// A PDF string.
/// </summary>
public sealed class PdfString(Sharp.PdfString text) : PdfObject(text)
{
    /// <inheritdoc />
    public override string ToString() => text.Value;
}

/// <summary>
/// A PDF name, such as /A.
/// </summary>
public sealed class PdfName
{
    /// <summary>The action of an annotation.</summary>
    public static readonly PdfName A = new("/A");

    /// <summary>The additional actions of an annotation, a page or the catalog.</summary>
    public static readonly PdfName AA = new("/AA");

    /// <summary>The annotations of a page.</summary>
    public static readonly PdfName Annots = new("/Annots");

    /// <summary>The name dictionary of the catalog, or the names of a name tree.</summary>
    public static readonly PdfName Names = new("/Names");

    /// <summary>The action run when the document is opened.</summary>
    public static readonly PdfName OpenAction = new("/OpenAction");

    /// <summary>The child nodes of a name tree.</summary>
    public static readonly PdfName Kids = new("/Kids");

    /// <summary>The JavaScript name tree.</summary>
    public static readonly PdfName JavaScript = new("/JavaScript");

    /// <summary>The script of a JavaScript action.</summary>
    public static readonly PdfName JS = new("/JS");

    private readonly string _value;

    internal PdfName(string value) => _value = value;

    /// <inheritdoc />
    public override string ToString() => _value;
}
