// Replacement for iText's kernel, which is not served here: only the members that MiriMex.Common's
// SecurityService calls. PDFsharp 6.2.4 reads the PDF; these classes give its objects iText's names.
using iText.Kernel.Exceptions;
using Sharp = PdfSharp.Pdf;

namespace iText.Kernel.Pdf;

/// <summary>
/// Reads a PDF from a stream.
/// </summary>
public sealed class PdfReader(Stream stream) : IDisposable
{
    internal Stream Stream { get; } = stream;

    /// <summary>
    /// Closes the stream.
    /// </summary>
    public void Dispose() => Stream.Dispose();
}

/// <summary>
/// A PDF document opened for reading.
/// </summary>
public sealed class PdfDocument : IDisposable
{
    private readonly Sharp.PdfDocument _document;

    /// <summary>
    /// Opens the PDF of the reader.
    /// </summary>
    /// <exception cref="PdfException">Thrown when the PDF cannot be read</exception>
    public PdfDocument(PdfReader reader)
    {
        try
        {
            _document = Sharp.IO.PdfReader.Open(reader.Stream, Sharp.IO.PdfDocumentOpenMode.Import);
        }
        catch (Exception exception)
        {
            throw new PdfException($"PDF cannot be read: {exception.Message}", exception);
        }
    }

    /// <summary>
    /// Gets the number of pages.
    /// </summary>
    public int GetNumberOfPages() => _document.PageCount;

    /// <summary>
    /// Gets the page with the given 1-based number.
    /// </summary>
    public PdfPage GetPage(int pageNumber) => new(new PdfDictionary(_document.Pages[pageNumber - 1]));

    /// <summary>
    /// Gets the document catalog.
    /// </summary>
    public PdfCatalog GetCatalog() => new(new PdfDictionary(_document.Internals.Catalog));

    /// <summary>
    /// Closes the document.
    /// </summary>
    public void Dispose() => _document.Dispose();
}

/// <summary>
/// Wraps the dictionary of a page or of the catalog.
/// </summary>
public class PdfObjectWrapper(PdfDictionary pdfObject)
{
    /// <summary>
    /// Gets the wrapped dictionary.
    /// </summary>
    public PdfDictionary GetPdfObject() => pdfObject;
}

/// <summary>
/// A page of a PDF document.
/// </summary>
public sealed class PdfPage(PdfDictionary pdfObject) : PdfObjectWrapper(pdfObject);

/// <summary>
/// The catalog of a PDF document.
/// </summary>
public sealed class PdfCatalog(PdfDictionary pdfObject) : PdfObjectWrapper(pdfObject);
