using MiriMex.Common.Models;

namespace MiriMex.Common.Tests;

public class ResultTests
{
    [Fact]
    public void Results_carry_status_data_message_code_and_errors()
    {
        var success = Result<int>.Success(42, "Saved");
        var failure = Result<int>.Failure(["Title is required", "Size too big"], "VALIDATION_ERROR");
        var plain = Result.Failure("Not allowed", "FORBIDDEN");

        Assert.Equal((true, 42, "Saved"), (success.IsSuccess, success.Data, success.Message));
        Assert.Equal((false, 0, "Operation failed with multiple errors", "VALIDATION_ERROR"),
            (failure.IsSuccess, failure.Data, failure.Message, failure.ErrorCode));
        Assert.Equal(["Title is required", "Size too big"], failure.Errors);
        Assert.Equal((false, "Not allowed", "FORBIDDEN"), (plain.IsSuccess, plain.Message, plain.ErrorCode));
        Assert.True(Result.Success().IsSuccess);
    }
}
