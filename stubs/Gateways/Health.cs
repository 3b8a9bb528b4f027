// Stand-in for the health-code gateways (DSJ, DK, WSJ) that HealthHelper calls at the URL its caller
// passes; people, codes and records come from data.json.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Gateways;

public static class Health
{
    private const string Dsj = "/gateway/api/001003001/";
    private const string Dsj29 = "/gateway/api/001003001029/";

    // Issued request secrets: secret → (appKey, end time in Unix ms).
    private static readonly ConcurrentDictionary<string, (string AppKey, long End)> Secrets = new();

    // Travel-code verification codes sent by SMS: phone → code.
    private static readonly ConcurrentDictionary<string, string> SmsCodes = new();

    public static void Map(WebApplication app)
    {
        app.MapGet("/gateway/app/refreshTokenByKey.htm", (HttpRequest request) =>
        {
            string appKey = request.Query["appKey"], time = request.Query["requestTime"];
            var registered = Program.Data["dsj"]["apps"].AsArray().FirstOrDefault(a => (string)a["appKey"] == appKey);
            JsonObject error = registered == null ? Fail("01", "appKey不存在") : CheckTime(time)
                ?? (Program.Md5(appKey + (string)registered["appSecret"] + time) == request.Query["sign"] ? null : Fail("03", "签名错误"));
            if (error != null)
            {
                return Reply(error);
            }
            string secret = Guid.NewGuid().ToString("N");
            long end = Now() + (long)Program.Data["dsj"]["secretMinutes"] * 60000;
            Secrets[secret] = (appKey, end);
            return Reply(Ok(new JsonObject { ["requestSecret"] = secret, ["requestSecretEndTime"] = end }));
        });

        MapDsj(app, Dsj + "dataSharing/uU4lb0350783d2fa.htm", null, q => CodeList(Program.Person("idCard", q["sfzh"])));
        MapDsj(app, Dsj + "dataSharing/Y7B604xUs73c7b57.htm", null, q => CodeList(Program.Person("phone", q["sjh"])));
        MapDsj(app, Dsj + "dataSharing/qfP5W2XFb5E4PT94.htm", null, q =>
        {
            var person = Program.Person("qrCode", q["qrCode"]);
            return Text(person == null
                ? new JsonObject { ["success"] = false, ["message"] = "二维码无效" }
                : new JsonObject
                {
                    ["success"] = true,
                    ["data"] = new JsonObject { ["idcardNo"] = Copy(person["idCard"]), ["name"] = Copy(person["name"]), ["phone"] = Copy(person["phone"]), ["level"] = ((string)person["healthCode"]).ToUpper() }
                });
        });
        MapDsj(app, Dsj + "dataSharing/OwQ79dcpSaDW050b.htm", "travelSalt", q =>
        {
            var person = Program.Person("phone", q["phone"]);
            bool verified = person != null && SmsCodes.TryGetValue((string)person["phone"], out string code) && code == q["verification"];
            return Text(new JsonObject
            {
                ["code"] = 200,
                ["data"] = verified
                    ? new JsonObject { ["status"] = "1", ["code"] = "00", ["result"] = new JsonObject { ["value"] = Copy(person["travelCode"]) } }
                    : new JsonObject { ["status"] = "0", ["code"] = "01", ["errorDesc"] = "验证码错误" }
            });
        });
        MapDsj(app, Dsj + "national/deYxdfMgX8cd8h76.htm", "smsSalt", q =>
        {
            var person = Program.Person("phone", q["phone"]);
            if (person == null)
            {
                return Text(new JsonObject { ["code"] = 200, ["data"] = new JsonObject { ["status"] = "0", ["code"] = "02", ["errorDesc"] = "手机号未查询到行程信息" } });
            }
            string code = Random.Shared.Next(100000, 1000000).ToString();
            SmsCodes[(string)person["phone"]] = code;
            Directory.CreateDirectory(Path.Combine(Program.State, "sms"));
            File.WriteAllText(Path.Combine(Program.State, "sms", person["phone"] + ".txt"), code);
            return Text(new JsonObject { ["code"] = 200, ["data"] = new JsonObject { ["status"] = "1", ["code"] = "00" } });
        });
        MapDsj(app, Dsj29 + "dataSharing/Eo96652esA6PYE4c.htm", null, q =>
        {
            var area = Program.Data["riskAreas"].AsArray().FirstOrDefault(a => (string)a["code"] == q["xzqhdm"] && (string)a["name"] == q["xzqhmc"]);
            var data = new JsonArray();
            if (area != null)
            {
                data.Add(new JsonObject { ["fxdj"] = Copy(area["level"]), ["gxsj"] = Copy(area["updated"]) });
            }
            return Text(new JsonObject { ["code"] = 200, ["message"] = "查询成功", ["data"] = data });
        });
        MapDsj(app, Dsj + "dataSharing/8fGO7c2lb5S13Q0a.htm", null, q =>
            new JsonObject { ["data"] = NucleicAcids(Program.Person("idCard", q["idcardNo"])).FirstOrDefault() });
        MapDsj(app, Dsj29 + "dataSharing/ptpatientinfoSc.htm", null, q =>
        {
            var person = Program.Person("idCard", q["sfzh"]);
            return new JsonArray(NucleicAcids(person != null && (string)person["name"] == q["patientname"] ? person : null).ToArray());
        });
        MapDsj(app, Dsj + "dataSharing/ObbOIJ7c3PkWs465.htm", null, q =>
        {
            var person = Program.Person("idCard", q["idcardNo"]);
            var records = person == null ? [] : person["vaccinations"].AsArray().Select(v =>
                (JsonNode)new JsonObject { ["vacName"] = Copy(v["name"]), ["vaccinationDateTime"] = Copy(v["time"]), ["vaccinationUnitName"] = Copy(v["unit"]) });
            return new JsonObject { ["data"] = new JsonArray(records.ToArray()) };
        });

        app.MapPost("/v1/thrid/jkm", async (HttpRequest request) =>
        {
            var dk = Program.Data["dk"];
            string token = Program.Md5((string)dk["tokenSalt"] + DateTime.Now.ToString("yyyyMMdd"));
            if (request.Headers["token"] != token || !dk["licences"].AsArray().Any(l => (string)l == request.Headers["data"]))
            {
                return Reply(new JsonObject { ["code"] = 401, ["msg"] = "token或设备授权无效" });
            }
            var form = await request.ReadFormAsync();
            var person = form["identityType"] == "IDENTITY_CARD" ? Program.Person("idCard", form["identityValue"]) : null;
            return Reply(person == null || (string)person["name"] != form["name"]
                ? new JsonObject { ["code"] = 404, ["msg"] = "未查询到健康码" }
                : new JsonObject { ["code"] = 0, ["data"] = new JsonObject { ["Jkm"] = Copy(person["healthCode"]) } });
        });

        app.MapPost("/docking/checkIdentity", async (HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body);
            var person = Program.Person("idCard", (string)body["number"]);
            return Wsj(body, (string)body["number"], person != null && (string)person["name"] == (string)body["username"] ? person : null);
        });
        app.MapPost("/docking/getIdentityInfo", async (HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body);
            return Wsj(body, (string)body["codeStr"], Program.Person("qrCode", (string)body["codeStr"]));
        });
    }

    // A DSJ data path: checks appKey, requestTime and sign (and secert where a salt is named), then
    // answers code "00" with what answer computes.
    private static void MapDsj(WebApplication app, string path, string salt, Func<IQueryCollection, JsonNode> answer)
    {
        app.MapGet(path, (HttpRequest request) =>
        {
            var q = request.Query;
            string appKey = q["appKey"], time = q["requestTime"];
            JsonObject error = Program.Data["dsj"]["apps"].AsArray().Any(a => (string)a["appKey"] == appKey) ? CheckTime(time) : Fail("01", "appKey不存在");
            error ??= Secrets.Any(s => s.Value.AppKey == appKey && s.Value.End > Now() && Program.Md5(appKey + s.Key + time) == q["sign"]) ? null : Fail("03", "签名错误");
            if (error == null && salt != null && Program.Md5((string)Program.Data["dsj"][salt] + q["sendTime"]) != q["secert"])
            {
                error = Fail("99", "secert错误");
            }
            return Reply(error ?? Ok(answer(q)));
        });
    }

    private static JsonObject CheckTime(string time)
    {
        return long.TryParse(time, out long ms) && Math.Abs(Now() - ms) < 300000 ? null : Fail("02", "requestTime无效");
    }

    private static IResult Wsj(JsonNode body, string signed, JsonNode person)
    {
        string time = (string)body["timestamp"];
        bool signOk = Program.Data["wsj"]["appKeys"].AsArray().Any(k => Program.Md5((string)k + signed + time).ToUpper() == (string)body["sign"]);
        if (!signOk || person == null)
        {
            return Reply(new JsonObject { ["success"] = false, ["message"] = signOk ? "未查询到人员信息" : "签名错误" });
        }
        var nucleic = NucleicAcids(person).FirstOrDefault();
        var vaccinations = person["vaccinations"].AsArray().OrderByDescending(v => (string)v["time"]).ToList();
        int travel = (int)person["travelCode"];
        return Reply(new JsonObject
        {
            ["success"] = true,
            ["data"] = new JsonObject
            {
                ["personNumber"] = Copy(person["idCard"]),
                ["name"] = Copy(person["name"]),
                ["codeStr"] = Colour((string)person["healthCode"]),
                ["redCodeReason"] = Copy(person["redCodeReason"]),
                ["isReachRiskArea"] = travel > 1 ? (travel - 1).ToString() : "0",
                ["passCity"] = Copy(person["passCity"]),
                ["nucleicAcidUnitName"] = Copy(nucleic?["jgmc"]),
                ["nucleicAcidDateTime"] = Copy(nucleic?["checktime"]),
                ["nucleicAcidResult"] = Copy(nucleic?["result"]),
                ["vaccinationTime"] = vaccinations.Count,
                ["vaccinationDateTime"] = Copy(vaccinations.FirstOrDefault()?["time"]),
                ["vaccinationUnitName"] = Copy(vaccinations.FirstOrDefault()?["unit"])
            }
        });
    }

    // The DSJ code answers: datas is JSON text holding success and a list of matching people.
    private static JsonNode CodeList(JsonNode person)
    {
        var data = new JsonArray();
        if (person != null)
        {
            data.Add(new JsonObject { ["sfzh"] = Copy(person["idCard"]), ["xm"] = Copy(person["name"]), ["sjh"] = Copy(person["phone"]), ["mzt"] = Colour((string)person["healthCode"]) });
        }
        return Text(new JsonObject { ["success"] = true, ["data"] = data });
    }

    // Nucleic-acid records of a person, newest first.
    private static IEnumerable<JsonNode> NucleicAcids(JsonNode person)
    {
        return person == null ? [] : person["nucleicAcids"].AsArray().OrderByDescending(n => (string)n["time"])
            .Select(n => (JsonNode)new JsonObject { ["jgmc"] = Copy(n["unit"]), ["checktime"] = Copy(n["time"]), ["result"] = Copy(n["result"]) });
    }

    private static string Colour(string code)
    {
        return code switch { "green" => "绿码", "yellow" => "黄码", "red" => "红码", _ => "" };
    }

    private static JsonNode Copy(JsonNode node) => node?.DeepClone();

    private static JsonNode Text(JsonNode node) => JsonValue.Create(node.ToJsonString());

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    private static JsonObject Ok(JsonNode datas) => new() { ["code"] = "00", ["msg"] = "成功", ["datas"] = datas };

    private static JsonObject Fail(string code, string message) => new() { ["code"] = code, ["msg"] = message };

    private static IResult Reply(JsonNode body) => Results.Content(body.ToJsonString(Program.Relaxed), "application/json; charset=utf-8");
}
