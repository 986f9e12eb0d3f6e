using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace MiriMex.Common.FileValidation.Exceptions
{
    /// <summary>
    /// Exception thrown when a file fails validation checks
    /// </summary>
    public class InvalidFileException : Exception
    {
        /// <summary>
        /// Type identifier for the validation error
        /// </summary>
        public string ErrorType { get; }

        /// <summary>
        /// Detailed description of the validation error
        /// </summary>
        public string ErrorDetail { get; }

        /// <summary>
        /// Initializes a new instance of the InvalidFileException
        /// </summary>
        /// <param name="errorType">Type identifier for the error</param>
        /// <param name="errorDetail">Detailed description of the error</param>
        public InvalidFileException(string errorType, string errorDetail)
            : base(errorDetail)
        {
            // This type derives from Exception, not AppException, so handlers that catch
            // AppException do not receive it and it has no ErrorCode. ErrorType fills that role.
            ErrorType = errorType;
            ErrorDetail = errorDetail;
        }

        /// <summary>
        /// Converts the exception to a ProblemDetails response
        /// </summary>
        /// <returns>ProblemDetails containing error information</returns>
        public ProblemDetails ToProblemDetails()
        {
            // Status is always 400. Type carries the raw ErrorType, such as ExtensionNotAllowed,
            // and Detail is ErrorDetail, which base(errorDetail) made the Message.
            return new ProblemDetails
            {
                Title = "Invalid File",
                Detail = Message,
                Type = ErrorType,
                Status = StatusCodes.Status400BadRequest
            };
        }
    }
}
