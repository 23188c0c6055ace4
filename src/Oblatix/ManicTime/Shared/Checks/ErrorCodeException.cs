namespace Oblatix.ManicTime.Shared.Checks
{
    /// <summary>
    /// Carries only a message, with no error code.
    /// </summary>
    public class ConcurrencyException(string message) : Exception(message);
}

namespace Oblatix.ManicTime.Shared
{
    /// <summary>
    /// An error that the client tells apart by its code.
    /// </summary>
    public class ErrorCodeException(string errorCode, string message = null) : Exception(message ?? errorCode)
    {
        public string ErrorCode { get; } = errorCode;
    }

    public class OperationValidationException(string errorCode, string message = null) : ErrorCodeException(errorCode, message);

    public class ConcurrencyValidationException(string errorCode, string message = null) : ErrorCodeException(errorCode, message);
}
