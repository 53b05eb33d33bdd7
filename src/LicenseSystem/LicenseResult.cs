/*
 * Describes the outcome of one LicenseClient server call, built only through three factories.
 * Succeeded carries the parsed response, Failed guarantees a non-empty ErrorCode, and
 * NetworkFailure sets IsNetworkFailure, which is the only flag LicenseGate accepts for offline
 * grace.
 */
namespace PdfFiller.LicenseSystem
{
    public sealed class LicenseResult
    {
        public bool Success { get; private set; }

        public bool IsNetworkFailure { get; private set; }

        public string ErrorCode { get; private set; }

        public string Message { get; private set; }

        public LicenseServerResponse ServerResponse { get; private set; }

        public static LicenseResult Succeeded(LicenseServerResponse response)
        {
            return new LicenseResult
            {
                Success = true,
                ServerResponse = response
            };
        }

        /// <summary>
        /// A blank code becomes license_error, which is neither blocking nor lasting, so the gate
        /// simply asks for activation. Passing the response lets the gate check its HTTP status
        /// before saving a code.
        /// </summary>
        public static LicenseResult Failed(
            string errorCode,
            string message,
            LicenseServerResponse response = null)
        {
            return new LicenseResult
            {
                Success = false,
                ErrorCode = string.IsNullOrWhiteSpace(errorCode) ? "license_error" : errorCode,
                Message = message,
                ServerResponse = response
            };
        }

        /// <summary>
        /// No ServerResponse is attached, so the gate never saves a status from a network failure.
        /// </summary>
        public static LicenseResult NetworkFailure()
        {
            return new LicenseResult
            {
                Success = false,
                IsNetworkFailure = true,
                ErrorCode = LicenseConfiguration.NetworkError,
                Message = LicenseMessages.GetFriendlyMessage(LicenseConfiguration.NetworkError)
            };
        }
    }
}
