namespace MiriMex.Common.Exceptions
{
    /// <summary>
    /// Base exception class for application-specific exceptions.
    /// </summary>
    public class AppException : Exception
    {
        /// <summary>
        /// Gets the error code associated with this exception.
        /// </summary>
        public string ErrorCode { get; }

        /// <summary>
        /// Gets additional error details that may be useful for logging.
        /// </summary>
        public string? ErrorDetails { get; }

        /// <summary>
        /// Initializes a new instance of the AppException class.
        /// </summary>
        /// <param name="message">The exception message</param>
        /// <param name="errorCode">Optional error code to identify this specific exception type</param>
        /// <param name="errorDetails">Optional detailed error information</param>
        /// <param name="innerException">Optional inner exception</param>
        public AppException(string message,
                          string errorCode = "UNKNOWN_ERROR",
                          string? errorDetails = null,
                          Exception? innerException = null)
            : base(message, innerException)
        {
            // Each subclass passes a fixed code here, so only a direct AppException built without
            // one falls back to UNKNOWN_ERROR. The message and inner exception go to the base
            // Exception unchanged.
            ErrorCode = errorCode;
            // ErrorDetails is not part of Message. It stays null unless a caller passes it, so it
            // has to be read on its own.
            ErrorDetails = errorDetails;
        }
    }

    /// <summary>
    /// Exception thrown when validation fails.
    /// </summary>
    public class ValidationException : AppException
    {
        /// <summary>
        /// Gets a collection of validation errors.
        /// </summary>
        public List<string> ValidationErrors { get; }

        /// <summary>
        /// Initializes a new instance of the ValidationException class with a collection of errors.
        /// </summary>
        /// <param name="message">The exception message</param>
        /// <param name="validationErrors">The validation errors</param>
        public ValidationException(string message, List<string> validationErrors)
            : base(message, "VALIDATION_ERROR")
        {
            // A null list becomes an empty one, so ValidationErrors is never null. A non-null list
            // is kept by reference, so later changes the caller makes to it show up here. The
            // single-error overload wraps its string in a one-element list, even when that string
            // is null.
            ValidationErrors = validationErrors ?? [];
        }

        /// <summary>
        /// Initializes a new instance of the ValidationException class with a single error.
        /// </summary>
        /// <param name="message">The exception message</param>
        /// <param name="validationError">The validation error</param>
        public ValidationException(string message, string validationError)
            : this(message, [validationError])
        {
        }
    }

    /// <summary>
    /// Exception thrown when a requested resource is not found.
    /// </summary>
    public class NotFoundException : AppException
    {
        /// <summary>
        /// Initializes a new instance of the NotFoundException class with resource information.
        /// </summary>
        /// <param name="resourceName">The name of the resource that was not found</param>
        /// <param name="identifier">The identifier used to search for the resource</param>
        public NotFoundException(string resourceName, object identifier)
            : base($"{resourceName} with ID {identifier} was not found.", "NOT_FOUND")
        {
        }

        /// <summary>
        /// Initializes a new instance of the NotFoundException class with a custom message.
        /// </summary>
        /// <param name="message">The exception message</param>
        public NotFoundException(string message)
            : base(message, "NOT_FOUND")
        {
        }
    }

    /// <summary>
    /// Exception thrown when the caller is not authorized to perform the requested action.
    /// </summary>
    public class UnauthorizedException : AppException
    {
        /// <summary>
        /// Initializes a new instance of the UnauthorizedException class.
        /// </summary>
        /// <param name="message">The exception message</param>
        public UnauthorizedException(string message = "User is not authorized to perform this action.")
            : base(message, "UNAUTHORIZED")
        {
        }
    }

    /// <summary>
    /// Exception thrown when the caller doesn't have permission to access a specific resource.
    /// </summary>
    public class ForbiddenException : AppException
    {
        /// <summary>
        /// Initializes a new instance of the ForbiddenException class.
        /// </summary>
        /// <param name="message">The exception message</param>
        public ForbiddenException(string message = "You do not have permission to access this resource.")
            : base(message, "FORBIDDEN")
        {
        }
    }

    /// <summary>
    /// Exception thrown when an operation cannot be completed due to a conflict.
    /// </summary>
    public class ConflictException : AppException
    {
        /// <summary>
        /// Initializes a new instance of the ConflictException class.
        /// </summary>
        /// <param name="message">The exception message</param>
        public ConflictException(string message)
            : base(message, "CONFLICT")
        {
        }
    }

    /// <summary>
    /// Exception thrown when an operation exceeds rate limits or other throttling mechanisms.
    /// </summary>
    public class RateLimitedException : AppException
    {
        /// <summary>
        /// Gets the retry time in seconds before the client can attempt the operation again.
        /// </summary>
        public int RetryAfterSeconds { get; }

        /// <summary>
        /// Initializes a new instance of the RateLimitedException class.
        /// </summary>
        /// <param name="message">The exception message</param>
        /// <param name="retryAfterSeconds">Seconds to wait before retrying</param>
        public RateLimitedException(string message = "Too many requests. Please try again later.", int retryAfterSeconds = 60)
            : base(message, "RATE_LIMITED")
        {
            // Stored as given, so zero or negative values are not rejected. The default of 60
            // applies only when the caller omits the argument.
            RetryAfterSeconds = retryAfterSeconds;
        }
    }
}
