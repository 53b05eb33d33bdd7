/*
 * Maps status and error codes to user-facing text and classifies them. Every check normalizes
 * first, so "Revoked " and "revoked" hit the same case. IsBlockingStatus is what LicenseGate uses
 * to decide whether a stored or returned status stops the app.
 */
using System;

namespace PdfFiller.LicenseSystem
{
    public static class LicenseMessages
    {
        /// <summary>
        /// Unknown, null or empty codes get the generic validation message.
        /// </summary>
        public static string GetFriendlyMessage(string code)
        {
            switch (Normalize(code))
            {
                case "invalid_key":
                    return "That license key was not found.";
                case "wrong_product":
                    return "That key is for a different product.";
                case "expired":
                    return "This license has expired.";
                case "revoked":
                case "inactive":
                case "paused":
                    return "This license is not active.";
                case "product_validation_disabled":
                    return "License validation is temporarily disabled for this product. Contact support.";
                case "rate_limited":
                    return "Too many attempts. Please wait and try again.";
                case "network":
                    return "Could not reach the activation server.";
                case "server_signature_invalid":
                    return "The activation response could not be verified.";
                default:
                    return "The license could not be validated.";
            }
        }

        public static string Normalize(string code)
        {
            // Null or whitespace becomes the empty string, which falls to each switch's default
            // branch.
            return string.IsNullOrWhiteSpace(code) ? string.Empty : code.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Any code not listed, including unknown ones and "active", is non-blocking.
        /// </summary>
        public static bool IsBlockingStatus(string code)
        {
            switch (Normalize(code))
            {
                case "invalid_key":
                case "wrong_product":
                case "expired":
                case "revoked":
                case "inactive":
                case "paused":
                case "product_validation_disabled":
                case "rate_limited":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Accepts four synonyms that a server may use for a usable license.
        /// </summary>
        public static bool IsActiveStatus(string status)
        {
            var normalized = Normalize(status);
            return normalized == "active" ||
                   normalized == "valid" ||
                   normalized == "activated" ||
                   normalized == "ok";
        }
    }
}
