namespace MiriMex.Common.Models;

/// <summary>
/// Result with data, success/failure status, message, and error code
/// </summary>
public class Result<T>
{
    /// <summary>
    /// Indicates whether the operation was successful
    /// </summary>
    public bool IsSuccess { get; set; }

    /// <summary>
    /// Result data (null if operation failed)
    /// </summary>
    public T? Data { get; set; }

    /// <summary>
    /// Success or failure message
    /// </summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Error code for failure scenarios
    /// </summary>
    public string? ErrorCode { get; set; }

    /// <summary>
    /// Additional error details (for validation errors, etc.)
    /// </summary>
    public List<string> Errors { get; set; } = [];

    /// <summary>
    /// Creates a success result with data
    /// </summary>
    public static Result<T> Success(T data, string message = "Operation completed successfully")
    {
        // ErrorCode stays null and Errors stays empty on success.
        return new Result<T>
        {
            IsSuccess = true,
            Data = data,
            Message = message
        };
    }

    /// <summary>
    /// Creates a failure result with message
    /// </summary>
    public static Result<T> Failure(string message, string? errorCode = null)
    {
        // Data stays default and Errors stays empty; only Message carries the reason.
        return new Result<T>
        {
            IsSuccess = false,
            Message = message,
            ErrorCode = errorCode
        };
    }

    /// <summary>
    /// Creates a failure result with multiple errors
    /// </summary>
    public static Result<T> Failure(List<string> errors, string? errorCode = null)
    {
        // The caller's list is stored, not copied, so later changes to it show here. Passing null
        // replaces the empty default with null.
        return new Result<T>
        {
            IsSuccess = false,
            Message = "Operation failed with multiple errors",
            Errors = errors,
            ErrorCode = errorCode
        };
    }
}

/// <summary>
/// Result without data, only success/failure status with message
/// </summary>
public class Result
{
    /// <summary>
    /// Indicates whether the operation was successful
    /// </summary>
    public bool IsSuccess { get; set; }

    /// <summary>
    /// Success or failure message
    /// </summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Error code for failure scenarios
    /// </summary>
    public string? ErrorCode { get; set; }

    /// <summary>
    /// Additional error details (for validation errors, etc.)
    /// </summary>
    public List<string> Errors { get; set; } = [];

    /// <summary>
    /// Creates a success result
    /// </summary>
    public static Result Success(string message = "Operation completed successfully")
    {
        // A success has no ErrorCode and an empty Errors list.
        return new Result
        {
            IsSuccess = true,
            Message = message
        };
    }

    /// <summary>
    /// Creates a failure result with message
    /// </summary>
    public static Result Failure(string message, string? errorCode = null)
    {
        return new Result
        {
            IsSuccess = false,
            Message = message,
            ErrorCode = errorCode
        };
    }

    /// <summary>
    /// Creates a failure result with multiple errors
    /// </summary>
    public static Result Failure(List<string> errors, string? errorCode = null)
    {
        // Message is fixed, so the details live only in Errors; the list is stored as passed, not
        // copied.
        return new Result
        {
            IsSuccess = false,
            Message = "Operation failed with multiple errors",
            Errors = errors,
            ErrorCode = errorCode
        };
    }
}
