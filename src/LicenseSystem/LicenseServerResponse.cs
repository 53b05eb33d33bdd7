/*
 * Turns a loosely typed JSON object, a dictionary of string keys to values, into a typed response
 * that tolerates several naming schemes. Each property tries keys in priority order and takes the
 * first non-null result, then falls back to the same field inside a nested "license" object.
 * Missing keys, null values and values that fail to parse become null rather than throwing.
 * HttpStatusCode is not read from the dictionary and stays 0 unless it is set after parsing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PdfFiller.LicenseSystem
{
    public sealed class LicenseServerResponse
    {
        /// <summary>
        /// Null means absent or unparsable, which is distinct from false.
        /// </summary>
        public bool? Success { get; private set; }

        public bool? Valid { get; private set; }

        public string Status { get; private set; }

        public string Code { get; private set; }

        public string Message { get; private set; }

        public string Product { get; private set; }

        public DateTime? ExpiresAtUtc { get; private set; }

        public int HttpStatusCode { get; set; }

        /// <summary>
        /// Null input yields an empty response with every field null and an HTTP status of 0.
        /// </summary>
        public static LicenseServerResponse FromDictionary(IDictionary<string, object> values)
        {
            var response = new LicenseServerResponse();
            if (values == null)
                return response;

            // Only null falls through: with {"success": false, "ok": true}, the result is false;
            // with "success" null or missing, "ok" decides.
            response.Success = GetBool(values, "success") ?? GetBool(values, "ok");
            response.Valid = GetBool(values, "valid") ?? GetBool(values, "active");
            response.Status = GetString(values, "status") ??
               GetNestedString(values, "license", "status");
            // Code prefers "code", then "error_code", "error" and finally license.code.
            response.Code = GetString(values, "code") ??
               GetString(values, "error_code") ??
               GetString(values, "error") ??
               GetNestedString(values, "license", "code");
            response.Message = GetString(values, "message") ??
               GetString(values, "error_description") ??
               GetNestedString(values, "license", "message");
            response.Product = GetString(values, "product") ??
               GetString(values, "product_slug") ??
               GetNestedString(values, "license", "product") ??
               GetNestedString(values, "license", "product_slug");
            // An unparsable "expires_at" yields null, so "expires" is tried next.
            response.ExpiresAtUtc = GetDate(values, "expires_at") ??
               GetDate(values, "expires") ??
               GetNestedDate(values, "license", "expires_at");
            return response;
        }

        private static string GetNestedString(IDictionary<string, object> values, string parentKey, string childKey)
        {
            var nested = GetDictionary(values, parentKey);
            return nested == null ? null : GetString(nested, childKey);
        }

        private static DateTime? GetNestedDate(IDictionary<string, object> values, string parentKey, string childKey)
        {
            var nested = GetDictionary(values, parentKey);
            return nested == null ? (DateTime?)null : GetDate(nested, childKey);
        }

        /// <summary>
        /// A non-object value under the key, such as a string, gives null, so every nested lookup
        /// under it returns null.
        /// </summary>
        private static IDictionary<string, object> GetDictionary(IDictionary<string, object> values, string key)
        {
            object value;
            if (!values.TryGetValue(key, out value))
                return null;
            return value as IDictionary<string, object>;
        }

        private static string GetString(IDictionary<string, object> values, string key)
        {
            object value;
            if (!values.TryGetValue(key, out value) || value == null)
                return null;
            // Invariant culture keeps number formatting locale-independent, so 1.5 becomes "1.5"
            // rather than "1,5".
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static bool? GetBool(IDictionary<string, object> values, string key)
        {
            object value;
            if (!values.TryGetValue(key, out value) || value == null)
                return null;
            if (value is bool)
                return (bool)value;

            bool parsed;
            // bool.TryParse accepts "true" or "False" in any case, but a number such as 1 gives
            // null because "1" does not parse.
            return bool.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out parsed)
                ? parsed
                : (bool?)null;
        }

        private static DateTime? GetDate(IDictionary<string, object> values, string key)
        {
            var value = GetString(values, key);
            if (string.IsNullOrWhiteSpace(value))
                return null;

            DateTime parsed;
            // A timestamp with no zone is taken as UTC, and one with an offset is converted: 10:00
            // at +02:00 becomes 08:00 UTC.
            return DateTime.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out parsed)
                ? parsed.ToUniversalTime()
                : (DateTime?)null;
        }
    }
}
