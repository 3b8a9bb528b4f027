// Stand-in for the file server that FileHelper signs for, at http://127.0.0.1:5080/file: the four
// parameters are DES (CBC) encrypted with the iv and key it shares with the caller, Sign is the
// HMAC-MD5 of the four encrypted strings; files live under State/files/<system type>/.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Gateways;

public static class FileServer
{
    public static void Map(WebApplication app)
    {
        app.Map("/file", async (HttpRequest request) =>
        {
            try
            {
                return await Handle(request);
            }
            catch (Exception)
            {
                return Results.Text("ERROR");
            }
        });
    }

    private static async Task<IResult> Handle(HttpRequest request)
    {
        var config = Program.Data["fileServer"];
        string[] sealedValues = ["SystemType", "OperationType", "FilePath", "TimeStamp"];
        string[] values = sealedValues.Select(name => (string)request.Query[name]).ToArray();
        using var hmac = new HMACMD5(Encoding.UTF8.GetBytes((string)config["md5Key"]));
        string sign = Convert.ToHexStringLower(hmac.ComputeHash(Encoding.UTF8.GetBytes(string.Concat(values))));
        if (sign != request.Query["Sign"])
        {
            return Results.Text("ERROR");
        }
        using var des = DES.Create();
        des.Key = Encoding.UTF8.GetBytes((string)config["desKey"]);
        des.IV = Encoding.UTF8.GetBytes((string)config["desIv"]);
        string[] plain = values.Select(v => Encoding.UTF8.GetString(des.DecryptCbc(Convert.FromBase64String(v), des.IV))).ToArray();
        if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - long.Parse(plain[3])) > 300000 || plain[0].Contains("..") || plain[2].Contains(".."))
        {
            return Results.Text("ERROR");
        }
        string root = Path.Combine(Program.State, "files", plain[0]);
        string path = Path.Combine(root, plain[2].TrimStart('/', '\\').Replace('\\', '/'));
        switch (plain[1])
        {
            case "DIRECTORY" when Directory.Exists(path):
                return Results.Text(JsonSerializer.Serialize(Directory.GetDirectories(path).Select(Path.GetFileName), Program.Relaxed));
            case "QUERY" when Directory.Exists(path):
                return Results.Text(JsonSerializer.Serialize(Directory.GetFiles(path).Select(Path.GetFileName), Program.Relaxed));
            case "QUERY" when File.Exists(path):
                return Results.Bytes(await File.ReadAllBytesAsync(path));
            case "ADD" when HttpMethods.IsPost(request.Method):
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (var file = File.Create(path))
                {
                    await request.Body.CopyToAsync(file);
                }
                return Results.Text("SUCCESS");
            case "DELETE" when File.Exists(path):
                File.Delete(path);
                return Results.Text("SUCCESS");
            default:
                return Results.Text("ERROR");
        }
    }
}
