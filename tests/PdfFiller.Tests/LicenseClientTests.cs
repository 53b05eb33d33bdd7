/*
 * Checks how LicenseClient judges replies: a missing or wrong signature, another product, a
 * blocking code or status, a blank key and an unreachable server. Every test but the
 * unreachable-server one gives the client an HttpClient built on ReplyHandler, which answers each
 * request with a fixed 200 body and an optional signature header. Sign makes those signatures with
 * the configuration's own response secret.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PdfFiller.LicenseSystem;
using Xunit;

namespace PdfFiller.Tests
{
    /// <summary>
    /// LicenseClient's reply rules, with the replies made by the test's own HttpClient handler.
    /// </summary>
    public class LicenseClientTests
    {
        private const string Key = "AB12C-D34EF-GH56I";

        /// <summary>
        /// Points at port 1 on localhost, where nothing listens. Only
        /// UnreachableServer_IsANetworkFailure connects for real; the other tests swap the
        /// transport for ReplyHandler.
        /// </summary>
        private readonly LicenseConfiguration _configuration =
            LicenseConfiguration.CreateDefault(AppConfiguration.Current.ProductId, "https://localhost:1/api/v1/", false);

        [Fact]
        public async Task Reply_WithoutOrWithWrongSignature_IsNotTrusted()
        {
            const string body = "{\"valid\":true,\"status\":\"active\"}";

            var unsigned = await Client(new ReplyHandler(body, null)).ActivateAsync(Key);
            // This signature is valid HMAC output, but for a different body, so it fails just as a
            // missing header does.
            var wronglySigned = await Client(new ReplyHandler(body, Sign("{\"valid\":false}"))).ActivateAsync(Key);

            Assert.Equal("server_signature_invalid", unsigned.ErrorCode);
            Assert.Equal("server_signature_invalid", wronglySigned.ErrorCode);
            Assert.False(wronglySigned.Success);
        }

        [Fact]
        public async Task Reply_NamingAnotherProduct_IsWrongProduct()
        {
            // The reply is correctly signed, but its product field differs from the configured
            // product.
            const string body = "{\"valid\":true,\"status\":\"active\",\"product\":\"another-product\"}";

            var result = await Client(new ReplyHandler(body, Sign(body))).ValidateAsync(Key);

            Assert.False(result.Success);
            Assert.Equal("wrong_product", result.ErrorCode);
        }

        /// <summary>
        /// In the first case the reply says "Revoked" but the expected code is lowercase "revoked".
        /// In the second case a valid reply is refused because of its status. Both cases must also
        /// carry LicenseMessages' friendly text.
        /// </summary>
        [Theory]
        [InlineData("{\"success\":true,\"code\":\"Revoked\"}", "revoked")]
        [InlineData("{\"valid\":true,\"status\":\"paused\"}", "paused")]
        public async Task Reply_WithBlockingCodeOrStatus_FailsWithThatCode(string body, string expectedCode)
        {
            var result = await Client(new ReplyHandler(body, Sign(body))).ValidateAsync(Key);

            Assert.False(result.Success);
            Assert.Equal(expectedCode, result.ErrorCode);
            Assert.Equal(LicenseMessages.GetFriendlyMessage(expectedCode), result.Message);
        }

        [Fact]
        public async Task BlankKey_FailsWithoutRequest()
        {
            var handler = new ReplyHandler("{}", Sign("{}"));

            var result = await Client(handler).ActivateAsync("  ");

            Assert.Equal("invalid_key", result.ErrorCode);
            // Zero requests shows that the blank key was refused before anything was sent.
            Assert.Equal(0, handler.Requests);
        }

        [Fact]
        public async Task UnreachableServer_IsANetworkFailure()
        {
            // No HttpClient is passed, so the client's own transport tries port 1 and fails.
            var result = await new LicenseClient(_configuration).ValidateAsync(Key);

            Assert.True(result.IsNetworkFailure);
            Assert.Equal(LicenseConfiguration.NetworkError, result.ErrorCode);
            Assert.Null(result.ServerResponse);
        }

        private LicenseClient Client(HttpMessageHandler handler)
        {
            return new LicenseClient(_configuration, new HttpClient(handler));
        }

        /// <summary>
        /// Uppercase hex with no separators, the form the X-IW-Signature header carries.
        /// </summary>
        private string Sign(string body)
        {
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_configuration.ResponseSigningSecret));
            return BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(body))).Replace("-", string.Empty);
        }

        /// <summary>
        /// Gives the same 200 reply to every request. The signature header is added only when a
        /// signature is given, so null tests an unsigned reply.
        /// </summary>
        private sealed class ReplyHandler : HttpMessageHandler
        {
            private readonly string _body;
            private readonly string _signature;

            public ReplyHandler(string body, string signature)
            {
                _body = body;
                _signature = signature;
            }

            public int Requests { get; private set; }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                Requests++;
                var response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(_body, Encoding.UTF8, "application/json") };
                if (_signature != null)
                    response.Headers.Add("X-IW-Signature", _signature);
                return Task.FromResult(response);
            }
        }
    }
}
