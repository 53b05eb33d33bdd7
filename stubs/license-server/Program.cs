// Stand-in for the license server that LicenseClient calls, which cannot be reached here. It always
// refuses: every POST under /api/v1/ gets {"valid":false,"code":"invalid_key"}, with the X-IW-Signature
// header holding the HMAC-SHA256 of that body under the signing secret it is given. It serves HTTPS on
// localhost with a self-signed certificate made at start, written out as PEM so a client can trust it.
// Usage: dotnet license-server.dll <port> <signing secret> <certificate PEM path>
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

int port = int.Parse(args[0]);
string signingSecret = args[1];
string certificatePath = args[2];

using var key = RSA.Create(2048);
// A subject of its own each start: Mono finds an issuer by its subject, and a trusted certificate of
// an earlier start must not stand in for this one.
var request = new CertificateRequest($"CN=localhost, OU={Guid.NewGuid():N}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var names = new SubjectAlternativeNameBuilder();
names.AddDnsName("localhost");
request.CertificateExtensions.Add(names.Build());
using var selfSigned = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
using var certificate = X509CertificateLoader.LoadPkcs12(selfSigned.Export(X509ContentType.Pfx), null);

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(port, listen => listen.UseHttps(certificate)));
var app = builder.Build();

byte[] refusal = Encoding.UTF8.GetBytes("{\"valid\":false,\"code\":\"invalid_key\"}");
string signature = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(signingSecret), refusal));
app.MapPost("/api/v1/{endpoint}", (HttpContext context) =>
{
    context.Response.Headers["X-IW-Signature"] = signature;
    return Results.Bytes(refusal, "application/json");
});

await app.StartAsync();
// Written once the server listens, so a caller can wait for the file.
File.WriteAllText(certificatePath, selfSigned.ExportCertificatePem());
await app.WaitForShutdownAsync();
