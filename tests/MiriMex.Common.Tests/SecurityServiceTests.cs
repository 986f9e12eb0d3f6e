using Microsoft.AspNetCore.Http;
using MiriMex.Common.FileValidation.Exceptions;
using MiriMex.Common.FileValidation.Services;
using PdfSharp.Pdf;

namespace MiriMex.Common.Tests;

public class SecurityServiceTests
{
    [Fact]
    public async Task Rejects_an_extension_that_is_not_allowed()
    {
        var exception = await Assert.ThrowsAsync<InvalidFileException>(
            () => SecurityService.ValidateAndSanitizeFiles([Upload("run.exe", [1])], [".pdf", ".txt"]));

        Assert.Equal("ExtensionNotAllowed", exception.ErrorType);
    }

    [Theory]
    [InlineData("annotation", "/A")]
    [InlineData("annotation", "/AA")]
    [InlineData("page", "/AA")]
    [InlineData("catalog", "/Names")]
    [InlineData("catalog", "/OpenAction")]
    [InlineData("catalog", "/AA")]
    [InlineData("name tree", "/Kids")]
    public async Task Rejects_a_pdf_with_a_script_or_action(string place, string key)
    {
        var exception = await Assert.ThrowsAsync<InvalidFileException>(
            () => SecurityService.ValidateAndSanitizeFiles([Upload("a.pdf", Pdf(place, key))], [".pdf"]));

        Assert.Equal("FileHasJavascript", exception.ErrorType);
    }

    [Fact]
    public async Task Returns_the_files_with_sanitized_names_and_the_same_content()
    {
        byte[] pdf = Pdf(), text = "hello"u8.ToArray();

        var files = await SecurityService.ValidateAndSanitizeFiles(
            [Upload("report.pdf", pdf), Upload("../a<b>.txt", text)], [".pdf", ".txt"]);

        Assert.Equal(["report.pdf", ".._a_b_.txt"], files.Select(file => file.FileName));
        Assert.Equal([pdf, text], files.Select(Content));
    }

    [Fact]
    public void Removes_html_from_text()
    {
        Assert.Equal("Contract 2026", SecurityService.RemoveHtmlFromText("<b>Contract</b> <i class=\"x\">2026</i>"));
        Assert.Equal("Contract 2026", SecurityService.RemoveHtmlFromText("<img\nsrc=x>Contract 2026<img src=x"));
        Assert.Equal("Price < 5", SecurityService.RemoveHtmlFromText("Price < 5"));
    }

    private static FormFile Upload(string fileName, byte[] content)
        => new(new MemoryStream(content), 0, content.Length, "files", fileName)
        {
            Headers = new HeaderDictionary { ["Content-Disposition"] = $"form-data; name=\"files\"; filename=\"{fileName}\"" },
        };

    private static byte[] Content(IFormFile file)
    {
        using var stream = new MemoryStream();
        file.CopyTo(stream);
        return stream.ToArray();
    }

    private static byte[] Pdf(string? place = null, string? key = null)
    {
        using var document = new PdfDocument();
        var page = document.AddPage();
        var script = Dictionary(document, "/S", new PdfName("/JavaScript"));
        script.Elements["/JS"] = new PdfString("app.alert(1)");

        if (place == "annotation")
        {
            var annotation = Dictionary(document, key!, key == "/A" ? script : Dictionary(document, "/E", script));
            document.Internals.AddObject(annotation);
            page.Elements["/Annots"] = new PdfArray(document, annotation.Reference!);
        }
        else if (place == "page")
        {
            page.Elements[key!] = Dictionary(document, "/O", script);
        }
        else if (key is "/OpenAction" or "/AA")
        {
            document.Internals.Catalog.Elements[key] = key == "/AA" ? Dictionary(document, "/WC", script) : script;
        }
        else if (place is "catalog" or "name tree")
        {
            var names = Dictionary(document, "/Names", new PdfArray(document, new PdfString("alert"), script));
            var tree = place == "catalog" ? names : Dictionary(document, key!, new PdfArray(document, names));
            document.Internals.Catalog.Elements["/Names"] = Dictionary(document, "/JavaScript", tree);
        }

        using var stream = new MemoryStream();
        document.Save(stream);
        return stream.ToArray();
    }

    private static PdfDictionary Dictionary(PdfDocument document, string key, PdfItem value)
    {
        var dictionary = new PdfDictionary(document);
        dictionary.Elements[key] = value;
        return dictionary;
    }
}
