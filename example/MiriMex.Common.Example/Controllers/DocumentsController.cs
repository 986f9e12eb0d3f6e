using Microsoft.AspNetCore.Mvc;
using MiriMex.Common.FileValidation.Exceptions;
using MiriMex.Common.FileValidation.Services;
using MiriMex.Common.Logging;
using MiriMex.Common.Models;

namespace MiriMex.Common.Example.Controllers;

/// <summary>
/// Documents, each call audit-logged for a known user.
/// </summary>
[ApiController]
[Route("api/documents")]
[LogActionFilter(objectType: "Document")]
public class DocumentsController : ControllerBase
{
    /// <summary>
    /// Validates the uploaded files and answers their clean names.
    /// </summary>
    /// <param name="files">The uploaded files</param>
    /// <returns>The clean file names, or the problem with a file</returns>
    [HttpPost("upload")]
    [LogActionFilter("Upload", module: "DMS")]
    public async Task<IActionResult> Upload(List<IFormFile> files)
    {
        try
        {
            var cleanFiles = await SecurityService.ValidateAndSanitizeFiles(files, [".pdf", ".txt"]);
            return Ok(Result<List<string>>.Success([.. cleanFiles.Select(file => file.FileName)]));
        }
        catch (InvalidFileException ex)
        {
            return BadRequest(ex.ToProblemDetails());
        }
    }

    /// <summary>
    /// Updates the title of a document, without its HTML.
    /// </summary>
    /// <param name="id">The document id</param>
    /// <param name="request">The new title</param>
    /// <returns>The clean title</returns>
    [HttpPut("{id}")]
    public Result<string> Update(int id, DocumentRequest request)
    {
        return Result<string>.Success(SecurityService.RemoveHtmlFromText(request.Title));
    }
}

/// <summary>
/// The body of a document update.
/// </summary>
/// <param name="Title">The new title</param>
public record DocumentRequest(string Title);
