/*
 * Calls each HealthHelper gateway method against local HTTP gateways whose people, app keys and
 * codes are fixed in their data. The DSJ methods need a request secret, which the field
 * initializer fetches for every test instance, since xUnit builds a new instance per fact. Facts
 * check the returned values, the null or empty results for unknown people or mismatched names, and
 * the error codes set through out parameters. Two facts check transport: calls with an empty
 * argument never connect, and a gateway that never answers is abandoned after the caller's
 * timeout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using FENRODOR.XF.Core.Utility;
using Xunit;

namespace Security.Tests
{
    // Against the health gateways of stubs/Gateways (started by stubs/start.sh); people are in its data.json.
    public class HealthTests
    {
        private const string Url = "http://127.0.0.1:5080";
        private const string AppKey = "dsj-app";
        private readonly string secret = HealthHelper.GetRequestSecretByDSJ(Url, AppKey, "dsj-app-secret").RequestSecret;

        [Fact]
        public void RequestSecret_IsIssuedForTheAppSecretOnly()
        {
            // The overload with a trailing 5000 gives the same kind of entity. The secret is 32
            // characters long and becomes effective about 30 minutes after it is issued.
            HealthHelper.RequestSecretEntity issued = HealthHelper.GetRequestSecretByDSJ(Url, AppKey, "dsj-app-secret", 5000);
            Assert.Equal(32, issued.RequestSecret.Length);
            Assert.InRange(issued.EffectiveTime, DateTime.Now.AddMinutes(29), DateTime.Now.AddMinutes(31));
            // A wrong app secret or an unknown app key gives null.
            Assert.Null(HealthHelper.GetRequestSecretByDSJ(Url, AppKey, "wrong-secret"));
            Assert.Null(HealthHelper.GetRequestSecretByDSJ(Url, "unknown-app", "dsj-app-secret"));
        }

        [Fact]
        public void DK_GivesTheColourOfAKnownPerson()
        {
            // Lower-case x in the ID card is accepted, and the trailing decimal is optional, as
            // the next call shows.
            Assert.Equal("green", HealthHelper.GetHealthCodeForIDCardByDK(Url, "dk-licence-0001", "00:11:22:33:44:55", "11010519491231002x", "张三", 36.5m));
            Assert.Equal("yellow", HealthHelper.GetHealthCodeForIDCardByDK(Url, "dk-licence-0001", "00:11:22:33:44:55", "210102198001010011", "李四"));
            // A name that doesn't match the ID card, or an unknown licence, gives an empty string,
            // not null.
            Assert.Equal("", HealthHelper.GetHealthCodeForIDCardByDK(Url, "dk-licence-0001", "00:11:22:33:44:55", "11010519491231002X", "李四"));
            Assert.Equal("", HealthHelper.GetHealthCodeForIDCardByDK(Url, "other-licence", "00:11:22:33:44:55", "11010519491231002X", "张三"));
        }

        [Fact]
        public void DSJ_GivesTheHealthCodeByIdCardPhoneAndQrCode()
        {
            // The ID card comes back in upper case as the gateway holds it, and success leaves
            // errorCode empty.
            HealthHelper.HealthCodeEntity byId = HealthHelper.GetHealthCodeForIDCardByDSJ(Url, AppKey, secret, "11010519491231002x", out string errorCode);
            Assert.Equal(("11010519491231002X", "张三", "13800000001", "green"), (byId.IDCard, byId.RealName, byId.PhoneNum, byId.HealthCode));
            Assert.Equal("", errorCode);

            HealthHelper.HealthCodeEntity byPhone = HealthHelper.GetHealthCodeForPhoneByDSJ(Url, AppKey, secret, "13900000002", out errorCode);
            Assert.Equal(("210102198001010011", "李四", "yellow"), (byPhone.IDCard, byPhone.RealName, byPhone.HealthCode));

            // The QR argument can be a whole page address whose qrCode query parameter holds the
            // code; later calls pass the bare code.
            HealthHelper.HealthCodeEntity byQr = HealthHelper.GetHealthCodeForQRCodeByDSJ(Url, AppKey, secret, "https://h5.dingtalk.com/healthAct/index.html?qrCode=QR-ZS-0001#/result", out errorCode);
            Assert.Equal(("11010519491231002X", "13800000001", "green"), (byQr.IDCard, byQr.PhoneNum, byQr.HealthCode));

            // An unknown ID card or phone gives null with errorCode empty, so null alone doesn't
            // mean the request was refused.
            Assert.Null(HealthHelper.GetHealthCodeForIDCardByDSJ(Url, AppKey, secret, "210102199002020022", out errorCode));
            Assert.Null(HealthHelper.GetHealthCodeForPhoneByDSJ(Url, AppKey, secret, "13000000000", out errorCode));
            Assert.Equal("", errorCode);
            Assert.Null(HealthHelper.GetHealthCodeForQRCodeByDSJ(Url, AppKey, secret, "QR-NONE", out errorCode));
        }

        [Fact]
        public void DSJ_WrongSecretIsRefusedWithCode03_AndUnknownAppWith01()
        {
            // A wrong request secret is refused with "03" and an unknown app key with "01", both
            // reported through errorCode.
            Assert.Null(HealthHelper.GetHealthCodeForIDCardByDSJ(Url, AppKey, "wrong", "11010519491231002X", out string errorCode));
            Assert.Equal("03", errorCode);
            Assert.Null(HealthHelper.GetNucleicAcidListByDSJ(Url, AppKey, "wrong", "11010519491231002X", "张三", out errorCode));
            Assert.Equal("03", errorCode);
            Assert.Null(HealthHelper.QueryRiskAreaByDSJ(Url, "unknown-app", secret, "210102", "和平区", out errorCode));
            Assert.Equal("01", errorCode);
        }

        [Fact]
        public void DSJ_EmptyArgumentMakesNoRequest()
        {
            // Port 0 picks a free port. The listener is started but never accepts, so Pending
            // would be true if any call had tried to connect.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            // Each call leaves one required argument empty and gets its failure value without a
            // request: null, 0, false or an empty string.
            Assert.Null(HealthHelper.GetHealthCodeForIDCardByDSJ(url, AppKey, secret, "", out string errorCode));
            Assert.Equal(0, HealthHelper.GetTravelCodeByDSJ(url, AppKey, secret, "13800000001", "", null, out errorCode));
            Assert.False(HealthHelper.SendTravelCodeSMSByDSJ(url, AppKey, "", "13800000001", out errorCode, out string message));
            Assert.Null(HealthHelper.GetNucleicAcidListByDSJ(url, AppKey, secret, "11010519491231002X", "", out errorCode));
            Assert.Null(HealthHelper.GetHealthInfoForIDCardByWSJ(url, "wsj-app", "11010519491231002X", ""));
            Assert.Equal("", HealthHelper.GetHealthCodeForIDCardByDK(url, "dk-licence-0001", "", "11010519491231002X", "张三"));
            Assert.False(listener.Pending());
            listener.Stop();
        }

        [Fact]
        public void DSJ_GivesUpAfterTheCallersTimeout()
        {
            // A gateway that accepts the connection and never answers.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            // The listener's backlog completes the TCP connection, but nothing reads or replies,
            // so only the 1000 ms timeout ends the call; 10 seconds is a loose upper bound.
            listener.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            var watch = Stopwatch.StartNew();
            Assert.Null(HealthHelper.GetHealthCodeForIDCardByDSJ(url, AppKey, secret, "11010519491231002X", out string errorCode, 1000));
            Assert.InRange(watch.ElapsedMilliseconds, 0, 10000);
            listener.Stop();
        }

        [Fact]
        public void DSJ_TravelCodeNeedsTheCodeItsSmsSent()
        {
            // Success leaves message empty. The gateway writes the code it sent to a file named
            // after the phone number, which is read back here.
            Assert.True(HealthHelper.SendTravelCodeSMSByDSJ(Url, AppKey, secret, "13800000001", out string errorCode, out string message));
            Assert.Equal("", message);
            string code = File.ReadAllText(Path.Combine(SystemTests.RepoRoot(), "stubs", ".generated", "sms", "13800000001.txt"));

            // The code chosen here is sure to differ from the real one, and a wrong code gives 0.
            Assert.Equal(0, HealthHelper.GetTravelCodeByDSJ(Url, AppKey, secret, "13800000001", code == "123456" ? "654321" : "123456", null, out errorCode));
            // With the code that was sent and a list of cities, the result is 10.
            Assert.Equal(10, HealthHelper.GetTravelCodeByDSJ(Url, AppKey, secret, "13800000001", code, new List<string> { "沈阳市", "大连市" }, out errorCode));

            // A phone with no travel data gives false and the gateway's message.
            Assert.False(HealthHelper.SendTravelCodeSMSByDSJ(Url, AppKey, secret, "13000000000", out errorCode, out message));
            Assert.Equal("手机号未查询到行程信息", message);
        }

        [Fact]
        public void DSJ_QueriesRiskAreas()
        {
            // Both the area code and the district name are sent; a district with no risk entry
            // gives null.
            HealthHelper.AreaInfoEntity area = HealthHelper.QueryRiskAreaByDSJ(Url, AppKey, secret, "210102", "和平区", out string errorCode);
            Assert.Equal(2, area.RiskType);
            Assert.Equal(new DateTime(2026, 12, 1, 10, 0, 0), area.UpdateTime);
            Assert.Null(HealthHelper.QueryRiskAreaByDSJ(Url, AppKey, secret, "210102", "皇姑区", out errorCode));
        }

        [Fact]
        public void DSJ_GivesTheLatestNucleicAcidTest_AndTheListInTimeOrder()
        {
            // The person's most recent test is returned, and a person with no tests gives null.
            HealthHelper.NucleicAcidEntity latest = HealthHelper.GetNucleicAcidByDSJ(Url, AppKey, secret, "11010519491231002X", out string errorCode);
            Assert.Equal(("沈阳市第一医院", new DateTime(2026, 12, 10, 9, 30, 0), "阴性"), (latest.NucleicAcidName, latest.NucleicAcidTime.Value, latest.NucleicAcidResult));
            Assert.Null(HealthHelper.GetNucleicAcidByDSJ(Url, AppKey, secret, "210102198001010011", out errorCode));

            // The list runs from oldest to newest. A name that doesn't match the ID card gives an
            // empty list, not null.
            List<HealthHelper.NucleicAcidEntity> list = HealthHelper.GetNucleicAcidListByDSJ(Url, AppKey, secret, "11010519491231002x", "张三", out errorCode);
            Assert.Equal(new[] { "沈阳市疾控中心", "沈阳市第一医院" }, list.Select(n => n.NucleicAcidName));
            Assert.Empty(HealthHelper.GetNucleicAcidListByDSJ(Url, AppKey, secret, "11010519491231002X", "李四", out errorCode));
        }

        [Fact]
        public void DSJ_GivesVaccinationsInTimeOrder()
        {
            // Doses come in ascending time order, and a person without doses gives an empty list.
            List<HealthHelper.VaccineInoculationEntity> doses = HealthHelper.GetVaccineInoculationByDSJ(Url, AppKey, secret, "11010519491231002X", out string errorCode);
            Assert.Equal(new[] { new DateTime(2021, 5, 1, 10, 0, 0), new DateTime(2021, 6, 1, 10, 0, 0) }, doses.Select(d => d.VaccinationTime.Value));
            Assert.Equal("和平区社区卫生服务中心", doses[0].VaccinationSite);
            Assert.Empty(HealthHelper.GetVaccineInoculationByDSJ(Url, AppKey, secret, "210102198001010011", out errorCode));
        }

        [Fact]
        public void DSJ_CombinesCodeNucleicAcidAndVaccination()
        {
            // VaccinationNum counts the doses and VaccinationTime is the latest of them; the
            // nucleic-acid fields come from the latest test.
            HealthHelper.HealthInfoEntity byId = HealthHelper.GetHealthInfoForIDCardByDSJ(Url, AppKey, secret, "11010519491231002X", "张三", out string errorCode);
            Assert.Equal(("张三", "green", "沈阳市第一医院", 2, new DateTime(2021, 6, 1, 10, 0, 0)), (byId.RealName, byId.HealthCode, byId.NucleicAcidName, byId.VaccinationNum, byId.VaccinationTime.Value));

            // Without a health code, a nucleic-acid test makes the person green under the given name.
            HealthHelper.HealthInfoEntity noCode = HealthHelper.GetHealthInfoForIDCardByDSJ(Url, AppKey, secret, "210102199002020022", "王五", out errorCode);
            Assert.Equal(("王五", "green", "皇姑区疾控中心"), (noCode.RealName, noCode.HealthCode, noCode.VaccinationSite));
            // A person with neither a health code nor a test gives null.
            Assert.Null(HealthHelper.GetHealthInfoForIDCardByDSJ(Url, AppKey, secret, "210102199909090099", "无名", out errorCode));

            HealthHelper.HealthInfoEntity byPhone = HealthHelper.GetHealthInfoForPhoneByDSJ(Url, AppKey, secret, "13900000002", out errorCode);
            // Without tests or doses, the test name is empty and the dose count is 0 rather than
            // null.
            Assert.Equal(("210102198001010011", "yellow", "", 0), (byPhone.IDCard, byPhone.HealthCode, byPhone.NucleicAcidName, byPhone.VaccinationNum));

            HealthHelper.HealthInfoEntity byQr = HealthHelper.GetHealthInfoForQRCodeByDSJ(Url, AppKey, secret, "QR-ZS-0001", out errorCode);
            Assert.Equal(("11010519491231002X", "阴性", 2), (byQr.IDCard, byQr.NucleicAcidResult, byQr.VaccinationNum));
        }

        [Fact]
        public void WSJ_GivesHealthInfoByIdCardAndQrCode()
        {
            HealthHelper.HealthInfoEntity byId = HealthHelper.GetHealthInfoForIDCardByWSJ(Url, "wsj-app", "210102198001010011", "李四");
            // PassCity joins the cities with commas.
            Assert.Equal(("yellow", "密接人员", 10, "大连市,沈阳市", 0), (byId.HealthCode, byId.HealthCodeReason, byId.TravelCode, byId.PassCity, byId.VaccinationNum));

            HealthHelper.HealthInfoEntity byQr = HealthHelper.GetHealthInfoForQRCodeByWSJ(Url, "wsj-app", "QR-ZS-0001");
            // The QR lookup also fills TravelCode and the latest test's name and time.
            Assert.Equal(("11010519491231002X", "张三", "green", 0, "沈阳市第一医院", 2), (byQr.IDCard, byQr.RealName, byQr.HealthCode, byQr.TravelCode, byQr.NucleicAcidName, byQr.VaccinationNum));
            Assert.Equal(new DateTime(2026, 12, 10, 9, 30, 0), byQr.NucleicAcidTime);

            // No health code but a nucleic-acid result counts as green by ID card; by QR code it does not.
            Assert.Equal("green", HealthHelper.GetHealthInfoForIDCardByWSJ(Url, "wsj-app", "210102199002020022", "王五").HealthCode);
            Assert.Null(HealthHelper.GetHealthInfoForQRCodeByWSJ(Url, "wsj-app", "QR-WW-0003"));

            // An unknown app, or a name that doesn't match the ID card, gives null.
            Assert.Null(HealthHelper.GetHealthInfoForIDCardByWSJ(Url, "other-app", "210102198001010011", "李四"));
            Assert.Null(HealthHelper.GetHealthInfoForIDCardByWSJ(Url, "wsj-app", "210102198001010011", "张三"));
        }
    }
}
