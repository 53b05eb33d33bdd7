/*
 * Carries a gate decision to the UI: Message is user-facing text, and ErrorCode is the raw code
 * for logic.
 */
namespace PdfFiller.LicenseSystem
{
    public sealed class LicenseGateResult
    {
        public bool IsLicensed { get; set; }

        public bool RequiresActivation { get; set; }

        public bool IsOfflineGrace { get; set; }

        public string ErrorCode { get; set; }

        public string Message { get; set; }

        public LicenseInfo LicenseInfo { get; set; }
    }
}
