using iText.Kernel.Exceptions;
using iText.Kernel.Pdf;
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;
using MiriMex.Common.FileValidation.Exceptions;
using System.Text.RegularExpressions;

namespace MiriMex.Common.FileValidation.Services
{
    /// <summary>
    /// Provides methods for security-related functions, such as input validation and file name sanitization.
    /// </summary>
    public static class SecurityService
    {
        /// <summary>
        /// Remove HTML from the input text to ensure that the text does not contain dirty tags that can generate vulnerability.
        /// </summary>
        /// <param name="text">Input name</param>
        /// <returns>Clean input text</returns>
        public static string RemoveHtmlFromText(string text)
        {
            // Drops every complete <...> tag, and also a trailing '<' followed by a letter, '/',
            // '!' or '?' that never closes. Example: "a<b>c <script" becomes "ac ", while "1 < 2"
            // is kept because a space follows '<'.
            return Regex.Replace(text, "<(?:[^>]*>|[a-zA-Z/!?][^>]*$)", string.Empty);
        }

        /// <summary>
        /// Validates the files for certain criteria like allowed extensions, scripts in PDFs, etc. and cleans the file names.
        /// </summary>
        /// <param name="files">The list of files to validate and clean</param>
        /// <param name="allowedExtensions">The allowed file extensions</param>
        /// <returns>A task representing the clean file list</returns>
        public static async Task<List<IFormFile>> ValidateAndSanitizeFiles(List<IFormFile> files, string[] allowedExtensions)
        {
            // Every file is validated before any is renamed, so the first failing file throws and
            // nothing is returned.
            await ValidateFilesAsync(files, allowedExtensions);
            // The result holds new IFormFile instances, and the input list is left as it was.
            return await CleanFileNamesAsync(files);
        }

        /// <summary>
        /// Validates the file extension and extracts scripts and actions from PDF files.
        /// </summary>
        /// <param name="files">The list of files to validate</param>
        /// <param name="allowedExtensions">The allowed file extensions</param>
        /// <exception cref="InvalidFileException">Thrown when files do not meet validation criteria</exception>
        private static async Task ValidateFilesAsync(List<IFormFile> files, string[] allowedExtensions)
        {
            foreach (var file in files)
            {
                // GetExtension keeps the dot and ToLower lowercases it, while the check below
                // compares exactly. allowedExtensions must therefore hold lowercase entries with a
                // leading dot, such as ".pdf".
                string fileExtension = Path.GetExtension(file.FileName).ToLower();

                if (!allowedExtensions.Any(x => x == fileExtension))
                {
                    throw new InvalidFileException("ExtensionNotAllowed", $"File extension '{fileExtension}' is not allowed. File: {file.FileName}");
                }

                if (fileExtension.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    // The whole PDF is buffered in memory because the extractor takes a byte
                    // array.
                    using var memoryStream = new MemoryStream();
                    await file.CopyToAsync(memoryStream);
                    var actionsAndScripts = ExtractActionsAndScripts(memoryStream.ToArray());

                    // Any entry rejects the file. The extractor adds one entry per key of each
                    // action dictionary, so even a link annotation with an /A action makes the
                    // count non-zero.
                    if (actionsAndScripts.Count > 0)
                    {
                        throw new InvalidFileException("FileHasJavascript", $"PDF file contains scripts or actions. File: {file.FileName}");
                    }
                }
            }
        }

        /// <summary>
        /// Cleans the file names in the provided list of files.
        /// </summary>
        /// <param name="files">The list of files to clean</param>
        /// <returns>A task that returns the list of files with sanitized file names</returns>
        private static async Task<List<IFormFile>> CleanFileNamesAsync(List<IFormFile> files)
        {
            // An empty list gives a new empty list.
            if (files == null || !files.Any()) return [];

            var cleanedFiles = new List<IFormFile>(files.Count);

            foreach (var file in files)
            {
                string fileName = SanitizeFileName(file.FileName);
                cleanedFiles.Add(WithFileName(file, fileName));
            }

            return cleanedFiles;
        }

        /// <summary>
        /// Creates a copy of the file that exposes the given file name.
        /// </summary>
        /// <param name="file">The original file</param>
        /// <param name="fileName">The file name to expose</param>
        /// <returns>The file with the given file name</returns>
        private static IFormFile WithFileName(IFormFile file, string fileName)
        {
            // Copying every header keeps Content-Type and the other headers on the new instance.
            var headers = new HeaderDictionary();
            foreach (var header in file.Headers)
            {
                headers[header.Key] = header.Value;
            }

            // Content-Disposition is rewritten only when it parses. Otherwise the copied header
            // keeps the old name while FileName holds the new one. SetHttpFileName sets both the
            // filename and filename* parameters.
            if (ContentDispositionHeaderValue.TryParse(file.ContentDisposition, out var contentDisposition))
            {
                contentDisposition.SetHttpFileName(fileName);
                headers[HeaderNames.ContentDisposition] = contentDisposition.ToString();
            }

            // Reads from a newly opened stream of the original over its full length. That stream
            // is not disposed here, so it has to stay usable for as long as the returned file is.
            return new FormFile(file.OpenReadStream(), 0, file.Length, file.Name, fileName)
            {
                Headers = headers
            };
        }

        /// <summary>
        /// Sanitizes the provided file name to prevent directory traversal and other file name attacks.
        /// </summary>
        /// <param name="fileName">The file name to sanitize</param>
        /// <returns>The sanitized file name</returns>
        private static string SanitizeFileName(string fileName)
        {
            // A null, empty or whitespace-only name gives an empty file name rather than an error.
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return string.Empty;
            }

            string invalidChars = Regex.Escape(new string(Path.GetInvalidFileNameChars()));
            // The first alternative turns trailing dots, with any invalid characters just before
            // them, into one '_', so "report..." becomes "report_". The second turns each run of
            // invalid characters into one '_'. '/' is invalid on both Windows and Linux, so
            // "../../etc/passwd" becomes ".._.._etc_passwd".
            string invalidRegStr = string.Format(@"([{0}]*\.+$)|([{0}]+)", invalidChars);

            fileName = Regex.Replace(fileName, invalidRegStr, "_");
            // Keeps only the text after the last directory separator.
            fileName = Path.GetFileName(fileName);
            // Replaced by hand because on Linux GetInvalidFileNameChars holds only '/' and the
            // null character, so the regex leaves these in place.
            fileName = fileName.Replace("<", "_")
                               .Replace(">", "_")
                               .Replace("\"", "_")
                               .Replace("'", "_")
                               .Replace("&", "_");

            return fileName;
        }

        /// <summary>
        /// Extracts actions and scripts from a PDF file.
        /// </summary>
        /// <param name="bytes">The byte array of the PDF file</param>
        /// <returns>A list of strings representing actions and scripts found in the PDF</returns>
        private static List<string> ExtractActionsAndScripts(byte[] bytes)
        {
            var actionsAndScripts = new List<string>();

            using var memoryStream = new MemoryStream(bytes);
            // Input iText cannot parse throws from here and reaches the caller as an iText
            // exception, not as InvalidFileException.
            using var reader = new PdfReader(memoryStream);
            using var pdfDoc = new PdfDocument(reader);
            int pageCount = pdfDoc.GetNumberOfPages();

            // iText page numbers are 1-based.
            for (int i = 1; i <= pageCount; i++)
            {
                PdfDictionary? page = pdfDoc.GetPage(i).GetPdfObject();
                PdfArray? annots = page.GetAsArray(PdfName.Annots);

                if (annots != null)
                {
                    for (int j = 0; j < annots.Size(); j++)
                    {
                        PdfDictionary? annot = annots.GetAsDictionary(j);

                        if (annot != null)
                        {
                            PdfDictionary? actions = annot.GetAsDictionary(PdfName.A);

                            if (actions != null)
                            {
                                foreach (var key in actions.KeySet())
                                {
                                    actionsAndScripts.Add($"{key}: {actions.Get(key)}");
                                }
                            }

                            // /AA holds event-triggered actions and is checked separately from the
                            // /A click action.
                            PdfDictionary? eventActions = annot.GetAsDictionary(PdfName.AA);

                            if (eventActions != null)
                            {
                                foreach (var key in eventActions.KeySet())
                                {
                                    actionsAndScripts.Add($"{key}: {eventActions.Get(key)}");
                                }
                            }
                        }
                    }
                }

                PdfDictionary? pageActions = page.GetAsDictionary(PdfName.AA);

                if (pageActions != null)
                {
                    foreach (var key in pageActions.KeySet())
                    {
                        actionsAndScripts.Add($"{key}: {pageActions.Get(key)}");
                    }
                }
            }

            PdfDictionary? catalog = pdfDoc.GetCatalog().GetPdfObject();

            // The document-level open action and additional actions are checked the same way. Only
            // values that are dictionaries are inspected.
            foreach (PdfName catalogKey in new[] { PdfName.OpenAction, PdfName.AA })
            {
                PdfDictionary? catalogActions = catalog.GetAsDictionary(catalogKey);

                if (catalogActions != null)
                {
                    foreach (var key in catalogActions.KeySet())
                    {
                        actionsAndScripts.Add($"{key}: {catalogActions.Get(key)}");
                    }
                }
            }

            PdfDictionary? nameDictionary = catalog.GetAsDictionary(PdfName.Names);

            if (nameDictionary != null)
            {
                PdfDictionary? js = nameDictionary.GetAsDictionary(PdfName.JavaScript);

                if (js != null)
                {
                    // The JavaScript name tree is walked with an explicit stack. The visited set
                    // keeps the same dictionary from being pushed twice through /Kids, so a cyclic
                    // tree cannot loop forever.
                    var nodes = new Stack<PdfDictionary>([js]);
                    var visited = new HashSet<PdfDictionary>([js]);

                    while (nodes.TryPop(out var node))
                    {
                        PdfArray? kids = node.GetAsArray(PdfName.Kids);

                        for (int i = 0; kids != null && i < kids.Size(); i++)
                        {
                            PdfDictionary? kid = kids.GetAsDictionary(i);

                            if (kid != null && visited.Add(kid))
                            {
                                nodes.Push(kid);
                            }
                        }

                        PdfArray? names = node.GetAsArray(PdfName.Names);

                        if (names != null)
                        {
                            // /Names alternates names and values, so i is a name and i + 1 is its
                            // script dictionary.
                            for (int i = 0; i < names.Size(); i += 2)
                            {
                                string scriptName = names.GetAsString(i)?.ToString() ?? "";
                                PdfDictionary? script = names.GetAsDictionary(i + 1);

                                // An entry counts even when /JS is missing, because only the
                                // presence of the dictionary is checked. A missing name becomes an
                                // empty string.
                                if (script != null)
                                {
                                    PdfString? scriptCode = script.GetAsString(PdfName.JS);
                                    actionsAndScripts.Add($"JavaScript found: {scriptName} = {scriptCode}");
                                }
                            }
                        }
                    }
                }
            }

            // ValidateFilesAsync only checks whether this list is empty.
            return actionsAndScripts;
        }
    }
}
