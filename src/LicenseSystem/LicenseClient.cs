/*
 * Sends activate, validate and deactivate requests as JSON POSTs over HTTPS and trusts a reply
 * only when an HMAC-SHA256 of its raw body, keyed with the configured secret, matches the
 * signature header given as hex or base64. A verified body is deserialized, and BuildResult turns
 * its code, status, valid and success fields plus the HTTP status into a success or failure result
 * with a friendly message. Transport exceptions become a network failure instead of escaping to
 * the caller. License keys are normalized into dash-separated groups of five before they are sent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace PdfFiller.LicenseSystem
{
    public sealed class LicenseClient
    {
        /// <summary>
        /// Only the first value of this response header is read, and VerifySignature compares it
        /// with the HMAC of the body.
        /// </summary>
        private const string SignatureHeaderName = "X-IW-Signature";

        private readonly LicenseConfiguration _configuration;
        private readonly HttpClient _httpClient;
        private readonly JavaScriptSerializer _serializer;

        public LicenseClient(LicenseConfiguration configuration)
            : this(configuration, new HttpClient())
        {
        }

        public LicenseClient(LicenseConfiguration configuration, HttpClient httpClient)
        {
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            // The timeout is written onto the supplied client, so a shared client changes as well;
            // HttpClient rejects this change once that client has already sent a request.
            _httpClient.Timeout = TimeSpan.FromSeconds(20);
            _serializer = new JavaScriptSerializer();
            // OR-ing adds TLS 1.2 to the process-wide protocol set without removing the protocols
            // already enabled, so it affects every ServicePointManager connection in the process.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }

        public Task<LicenseResult> ActivateAsync(string licenseKey)
        {
            return PostLicenseRequestAsync("activate", licenseKey);
        }

        public Task<LicenseResult> ValidateAsync(string licenseKey)
        {
            return PostLicenseRequestAsync("validate", licenseKey);
        }

        public Task<LicenseResult> DeactivateAsync(string licenseKey)
        {
            return PostLicenseRequestAsync("deactivate", licenseKey);
        }

        private async Task<LicenseResult> PostLicenseRequestAsync(string endpointName, string licenseKey)
        {
            // A blank key is rejected locally, so no request is sent.
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                return LicenseResult.Failed("invalid_key", LicenseMessages.GetFriendlyMessage("invalid_key"), null);
            }

            try
            {
                Uri endpoint = _configuration.CreateEndpoint(endpointName);
                // A non-HTTPS endpoint is reported as a network failure before any body is built.
                if (endpoint.Scheme != Uri.UriSchemeHttps)
                {
                    return LicenseResult.Failed("network", LicenseMessages.GetFriendlyMessage("network"), null);
                }

                byte[] requestBody = CreateRequestBody(licenseKey);
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, endpoint))
                {
                    request.Content = new ByteArrayContent(requestBody);
                    request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

                    using (HttpResponseMessage response = await _httpClient.SendAsync(request).ConfigureAwait(false))
                    {
                        // The body is kept as raw bytes because the HMAC must be computed over
                        // exactly what was received, before any text decoding or parsing.
                        byte[] responseBody = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                        string signatureHeader = GetSignatureHeader(response);
                        // The signature is checked whatever the HTTP status, so an unsigned error
                        // page also becomes server_signature_invalid.
                        if (!VerifySignature(responseBody, signatureHeader))
                        {
                            return LicenseResult.Failed("server_signature_invalid", LicenseMessages.GetFriendlyMessage("server_signature_invalid"), null);
                        }

                        LicenseServerResponse parsedResponse = ParseServerResponse(responseBody);
                        // The HTTP status is stored on the parsed response so that BuildResult and
                        // callers can see it.
                        parsedResponse.HttpStatusCode = (int)response.StatusCode;
                        return BuildResult(endpointName, response.IsSuccessStatusCode, parsedResponse);
                    }
                }
            }
            catch (HttpRequestException)
            {
                return LicenseResult.NetworkFailure();
            }
            catch (TaskCanceledException)
            {
                return LicenseResult.NetworkFailure();
            }
            catch (System.IO.IOException)
            {
                return LicenseResult.NetworkFailure();
            }
            catch (WebException)
            {
                return LicenseResult.NetworkFailure();
            }
        }

        private byte[] CreateRequestBody(string licenseKey)
        {
            // The key is sent in its normalized form, and the machine name is sent with it to
            // identify this computer.
            Dictionary<string, string> body = new Dictionary<string, string>
            {
                { "license_key", NormalizeLicenseKey(licenseKey) },
                { "product", _configuration.ProductSlug },
                { "machine", Environment.MachineName },
                { "app_version", _configuration.AppVersion }
            };

            return Encoding.UTF8.GetBytes(_serializer.Serialize(body));
        }

        private LicenseServerResponse ParseServerResponse(byte[] responseBody)
        {
            string responseText = Encoding.UTF8.GetString(responseBody);
            Dictionary<string, object> values = _serializer.Deserialize<Dictionary<string, object>>(responseText);
            return LicenseServerResponse.FromDictionary(values);
        }

        /// <summary>
        /// Checks run in a fixed order and the first match wins: product mismatch, blocking code,
        /// blocking status, explicit valid false, explicit success false, then an HTTP failure with
        /// no code or status, and finally the per-endpoint rules.
        /// </summary>
        private LicenseResult BuildResult(string endpointName, bool httpSuccess, LicenseServerResponse response)
        {
            string code = LicenseMessages.Normalize(response.Code);
            string status = LicenseMessages.Normalize(response.Status);

            // A product mismatch is flagged only when the server actually names a product; an
            // absent product passes.
            if (!string.IsNullOrWhiteSpace(response.Product) &&
                !string.Equals(response.Product, _configuration.ProductSlug, StringComparison.OrdinalIgnoreCase))
            {
                return LicenseResult.Failed("wrong_product", LicenseMessages.GetFriendlyMessage("wrong_product"), response);
            }

            if (LicenseMessages.IsBlockingStatus(code))
            {
                return LicenseResult.Failed(code, LicenseMessages.GetFriendlyMessage(code), response);
            }

            if (LicenseMessages.IsBlockingStatus(status))
            {
                return LicenseResult.Failed(status, LicenseMessages.GetFriendlyMessage(status), response);
            }

            if (response.Valid.HasValue && !response.Valid.Value)
            {
                // The code is preferred over the status; if both are empty, invalid_key is used,
                // whereas the success branch below falls back to license_error.
                string errorCode = !string.IsNullOrWhiteSpace(code) ? code : status;
                if (string.IsNullOrWhiteSpace(errorCode))
                {
                    errorCode = "invalid_key";
                }

                return LicenseResult.Failed(errorCode, LicenseMessages.GetFriendlyMessage(errorCode), response);
            }

            if (response.Success.HasValue && !response.Success.Value)
            {
                string errorCode = !string.IsNullOrWhiteSpace(code) ? code : status;
                if (string.IsNullOrWhiteSpace(errorCode))
                {
                    errorCode = "license_error";
                }

                return LicenseResult.Failed(errorCode, LicenseMessages.GetFriendlyMessage(errorCode), response);
            }

            // This is the only place where a non-2xx reply with neither a code nor a status
            // becomes a failure, which is why later branches can assume that at least one of the
            // two is set when HTTP failed.
            if (!httpSuccess && string.IsNullOrWhiteSpace(code) && string.IsNullOrWhiteSpace(status))
            {
                return LicenseResult.Failed("license_error", LicenseMessages.GetFriendlyMessage("license_error"), response);
            }

            // Deactivation succeeds unless every one of these holds: success is not true, the
            // normalized status is neither "deactivated" nor active, and the HTTP call failed or
            // valid is false or the code is blocking.
            if (string.Equals(endpointName, "deactivate", StringComparison.OrdinalIgnoreCase) &&
                !(!(response.Success ?? false) &&
                  status != "deactivated" &&
                  !LicenseMessages.IsActiveStatus(status) &&
                  (!httpSuccess || response.Valid == false || LicenseMessages.IsBlockingStatus(code))))
            {
                return LicenseResult.Succeeded(response);
            }

            // For other endpoints, the reply fails only when neither valid nor success is true,
            // the status is not active, and there is some failure signal; for example, a 2xx reply
            // with absent flags and an empty code and status skips this branch and succeeds.
            if (!(response.Valid ?? false) &&
                !(response.Success ?? false) &&
                !LicenseMessages.IsActiveStatus(status) &&
                (!httpSuccess || !string.IsNullOrWhiteSpace(code) || !string.IsNullOrWhiteSpace(status)))
            {
                // The error code cannot be empty here: the last clause needs a code, a status or
                // an HTTP failure, and an HTTP failure with both empty has already returned above.
                string errorCode = !string.IsNullOrWhiteSpace(code) ? code : status;
                return LicenseResult.Failed(errorCode, LicenseMessages.GetFriendlyMessage(errorCode), response);
            }

            return LicenseResult.Succeeded(response);
        }

        private static string GetSignatureHeader(HttpResponseMessage response)
        {
            IEnumerable<string> values;
            // A missing header yields null, which VerifySignature treats as a failed check.
            if (response.Headers.TryGetValues(SignatureHeaderName, out values))
            {
                foreach (string value in values)
                {
                    return value;
                }
            }

            return null;
        }

        private bool VerifySignature(byte[] responseBody, string signatureHeader)
        {
            if (responseBody == null || string.IsNullOrWhiteSpace(signatureHeader))
            {
                return false;
            }

            byte[] expected;
            // The HMAC key is the UTF-8 encoding of the configured response signing secret.
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_configuration.ResponseSigningSecret)))
            {
                expected = hmac.ComputeHash(responseBody);
            }

            // Hex is tried before base64, so a string that is valid in both forms gets two chances
            // to match; the candidates are produced lazily, and the loop stops at the first match.
            foreach (byte[] actual in DecodeSignatureCandidates(signatureHeader))
            {
                if (FixedTimeEquals(expected, actual))
                {
                    return true;
                }
            }

            return false;
        }

        private static IEnumerable<byte[]> DecodeSignatureCandidates(string signatureHeader)
        {
            string signature = signatureHeader.Trim();
            int equalsIndex = signature.IndexOf('=');
            // A label beginning with "sha" and ending at the first '=' is removed; the check needs
            // the '=' to come after at least one character, so a value with no label is left as it
            // is.
            if (equalsIndex > 0 && signature.StartsWith("sha", StringComparison.OrdinalIgnoreCase))
            {
                signature = signature.Substring(equalsIndex + 1).Trim();
            }

            byte[] hex = TryDecodeHex(signature);
            if (hex != null)
            {
                yield return hex;
            }

            byte[] base64;
            if (TryDecodeBase64(signature, out base64))
            {
                yield return base64;
            }
        }

        private static byte[] TryDecodeHex(string value)
        {
            // Every byte needs two hex characters, so an odd length, or any pair that fails to
            // parse, makes the whole value null.
            if (string.IsNullOrWhiteSpace(value) || value.Length % 2 != 0)
            {
                return null;
            }

            byte[] bytes = new byte[value.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                byte parsed;
                if (!byte.TryParse(value.Substring(i * 2, 2), NumberStyles.HexNumber, null, out parsed))
                {
                    return null;
                }

                bytes[i] = parsed;
            }

            return bytes;
        }

        private static bool TryDecodeBase64(string value, out byte[] bytes)
        {
            try
            {
                // Convert.FromBase64String throws FormatException for bad input; that is turned
                // into a false result so the loop can go on to the other candidates.
                bytes = Convert.FromBase64String(value);
                return true;
            }
            catch (FormatException)
            {
                bytes = null;
                return false;
            }
        }

        /// <summary>
        /// The loop always walks to the longer length and accumulates every difference, so its
        /// running time does not depend on where the first mismatched byte is.
        /// </summary>
        private static bool FixedTimeEquals(byte[] left, byte[] right)
        {
            if (left == null || right == null)
            {
                return false;
            }

            int lengthMatch = left.Length;
            // Folding in the XOR of the two lengths makes any length mismatch fail on its own; for
            // example, lengths 32 and 31 give 32 ^ 31 = 63, which is nonzero.
            lengthMatch = lengthMatch ^ right.Length;
            int maxLength = Math.Max(left.Length, right.Length);
            for (int i = 0; i < maxLength; i++)
            {
                // Positions past the end of the shorter array are compared as zero, so the two
                // arrays need not be the same length to be walked together.
                byte leftByte = i < left.Length ? left[i] : (byte)0;
                byte rightByte = i < right.Length ? right[i] : (byte)0;
                lengthMatch |= leftByte ^ rightByte;
            }

            return lengthMatch == 0;
        }

        /// <summary>
        /// Uppercases the key, keeps only letters and digits, cuts it to 25 characters and inserts
        /// a dash before every fifth character; for example, "abcd-efgh ijkl" becomes ABCDEFGHIJKL
        /// and then ABCDE-FGHIJ-KL.
        /// </summary>
        public static string NormalizeLicenseKey(string licenseKey)
        {
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                return string.Empty;
            }

            StringBuilder cleaned = new StringBuilder();
            foreach (char character in licenseKey.ToUpperInvariant())
            {
                // char.IsLetterOrDigit also accepts non-ASCII letters and digits, so these pass
                // through as well.
                if (char.IsLetterOrDigit(character))
                {
                    cleaned.Append(character);
                }
            }

            string value = cleaned.ToString();
            // At most 25 characters are kept, which gives at most five groups of five.
            if (value.Length > 25)
            {
                value = value.Substring(0, 25);
            }

            StringBuilder formatted = new StringBuilder();
            for (int i = 0; i < value.Length; i++)
            {
                if (i > 0 && i % 5 == 0)
                {
                    formatted.Append('-');
                }

                formatted.Append(value[i]);
            }

            return formatted.ToString();
        }
    }
}
