using MiriMex.Common.Exceptions;
using MiriMex.Common.FileValidation.Exceptions;

namespace MiriMex.Common.Tests;

public class ExceptionTests
{
    [Fact]
    public void Invalid_file_becomes_a_400_problem()
    {
        var problem = new InvalidFileException("FileHasJavascript", "PDF file contains scripts or actions.").ToProblemDetails();

        Assert.Equal(("Invalid File", "FileHasJavascript", "PDF file contains scripts or actions.", 400),
            (problem.Title, problem.Type, problem.Detail, problem.Status));
    }

    [Fact]
    public void Each_app_exception_carries_its_code_message_and_data()
    {
        var validation = new ValidationException("Invalid document", "Title is required");
        var rateLimited = new RateLimitedException(retryAfterSeconds: 30);
        AppException[] exceptions =
        [
            validation, new NotFoundException("Document", 42), new UnauthorizedException(),
            new ForbiddenException(), new ConflictException("Title taken"), rateLimited, new AppException("Failed"),
        ];

        Assert.Equal(
            ["VALIDATION_ERROR", "NOT_FOUND", "UNAUTHORIZED", "FORBIDDEN", "CONFLICT", "RATE_LIMITED", "UNKNOWN_ERROR"],
            exceptions.Select(exception => exception.ErrorCode));
        Assert.Equal("Invalid document", validation.Message);
        Assert.Equal("Document with ID 42 was not found.", exceptions[1].Message);
        Assert.Equal("Too many requests. Please try again later.", rateLimited.Message);
        Assert.Equal(["Title is required"], validation.ValidationErrors);
        Assert.Equal(30, rateLimited.RetryAfterSeconds);
    }
}
