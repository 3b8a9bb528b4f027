// Stand-in for the HTTP servers the library calls and that can't be had here: the health-code
// gateways (DSJ, DK, WSJ) and the file server on the port that callers pass, WeChat Pay, Allinpay,
// XcPay and UnionPay over HTTPS on the host names the code names (start.sh points them at
// 127.0.0.1), and the cloud printer on :8888. It checks what the client signs with its own code,
// and answers from data.json and its own state. Billing rule: orders stay unpaid until a control
// call, which only tests make, marks one paid.
//   usage: Gateways <data.json> <state folder>
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Server.Kestrel.Https;

namespace Gateways;

public static class Program
{
    public const int ServicePort = 5080;

    public static JsonNode Data;
    public static string State;

    // JSON written with Chinese text as it is, as the real gateways answer.
    public static readonly JsonSerializerOptions Relaxed = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static void Main(string[] args)
    {
        Data = JsonNode.Parse(File.ReadAllText(args[0]));
        State = args[1];
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Listen(IPAddress.Loopback, ServicePort);
            kestrel.Listen(IPAddress.Loopback, 8888);
            string pem = Path.Combine(State, "server.crt");
            if (File.Exists(pem))
            {
                var certificate = X509Certificate2.CreateFromPemFile(pem, Path.Combine(State, "server.key"));
                certificate = X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12), null);
                kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(https =>
                {
                    https.ServerCertificate = certificate;
                    https.ClientCertificateMode = ClientCertificateMode.AllowCertificate;
                    https.AllowAnyClientCertificate();
                }));
            }
        });
        var app = builder.Build();
        app.MapGet("/alive", () => "ok");
        Health.Map(app);
        FileServer.Map(app);
        Payments.Map(app);
        app.Run();
    }

    public static string Md5(string text)
    {
        return Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text)));
    }

    public static IEnumerable<JsonNode> People => Data["people"].AsArray();

    public static JsonNode Person(string field, string value)
    {
        return string.IsNullOrEmpty(value) ? null : People.FirstOrDefault(p => string.Equals((string)p[field], value, StringComparison.OrdinalIgnoreCase));
    }
}
