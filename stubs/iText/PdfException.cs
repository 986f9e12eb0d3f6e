// Replacement for iText's kernel, which is not served here: only what MiriMex.Common's SecurityService uses.
namespace iText.Kernel.Exceptions;

/// <summary>
/// Exception thrown when a PDF cannot be read.
/// </summary>
public class PdfException(string message, Exception innerException) : Exception(message, innerException);
