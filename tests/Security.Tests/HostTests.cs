using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Http;
using System.Windows.Forms;
using MelvaVex.Host;
using MelvaVex.Host.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Pkcs;
using Xunit;

namespace Security.Tests
{
    public class HostTests
    {
        private static readonly HttpClient Client = new HttpClient(new HttpServer(Program.CreateConfiguration())) { BaseAddress = new Uri(Program.BaseAddress) };
        private static readonly string Valid = TestEnv.CertSerial("valid");

        private static HttpResponseMessage Send(string path, object body = null)
        {
            return Client.PostAsync("api/" + path, new StringContent(body == null ? "" : JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")).Result;
        }

        private static JToken Call(string path, object body = null)
        {
            HttpResponseMessage response = Send(path, body);
            Assert.True(response.IsSuccessStatusCode, path + ": " + response.StatusCode);
            return JToken.Parse(response.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void VersionAndCorsHeaders()
        {
            HttpResponseMessage answer = Send("Info/Version");
            Assert.Equal("\"V1.0\"", answer.Content.ReadAsStringAsync().Result);
            Assert.Equal("*", answer.Headers.GetValues("Access-Control-Allow-Origin").Single());
            var preflight = new HttpRequestMessage(HttpMethod.Options, "api/Sign/SignPdf");
            preflight.Headers.Add("Origin", "http://page.test");
            preflight.Headers.Add("Access-Control-Request-Method", "POST");
            HttpResponseMessage allowed = Client.SendAsync(preflight).Result;
            Assert.True(allowed.IsSuccessStatusCode);
            Assert.Equal("*", allowed.Headers.GetValues("Access-Control-Allow-Methods").Single());
        }

        [Fact]
        public void TokenEnrolmentThroughTheApi()
        {
            TestEnv.FreshToken();
            JToken token = Call("Certificate/GetTokenVersion");
            Assert.Equal(100, (int)token["Code"]);
            Assert.Equal(209, (int)token["TypeCode"]);
            string serial = (string)token["SerialNumber"];
            var form = new { Pin = TestEnv.Pin, TypeToken = 209, KeyLength = 2048, Serial = serial, Uid = "MST:0101234567", CN = "Nguyen Van A", Org = "Cong ty A", Locality = "Ha Noi", ST = "HN", Country = "VN" };

            Assert.Equal(1004, (int)Call("Certificate/GenCSR", JObject.FromObject(form).With("Pin", "0000"))["Code"]);
            Assert.Equal(1001, (int)Call("Certificate/GenCSR", JObject.FromObject(form).With("Serial", "0000000000000000"))["Code"]);
            JToken csr = Call("Certificate/GenCSR", form);
            Assert.Equal(100, (int)csr["Code"]);
            byte[] cert = TestEnv.IssueFromRequest(Convert.FromBase64String((string)csr["Base64CSR"]));

            JToken installed = Call("Certificate/InstallCert", new { Pin = TestEnv.Pin, TypeToken = 209, SerialToken = serial, Base64Cert = Convert.ToBase64String(cert), Ckid = (string)csr["CKID"] });
            var x509 = new X509Certificate2(cert);
            Assert.Equal(100, (int)installed["Code"]);
            Assert.Equal(x509.SerialNumber, (string)installed["CertSerialNumber"]);
            Assert.Equal(x509.NotAfter.ToString("dd/MM/yyyy"), (string)installed["CertEnd"]);
            Assert.Contains("CN=Nguyen Van A", (string)installed["SubjectDN"]);
            Assert.Equal(1007, (int)Call("Certificate/GenCSR", form)["Code"]);

            var renew = JObject.FromObject(form).With("SerialCert", "0123");
            Assert.Equal(1009, (int)Call("Certificate/GenCSRReNew", renew)["Code"]);
            JToken renewed = Call("Certificate/GenCSRReNew", renew.With("SerialCert", x509.SerialNumber.ToLower()));
            Assert.Equal(100, (int)renewed["Code"]);
            Assert.True(new Pkcs10CertificationRequest(Convert.FromBase64String((string)renewed["Base64CSR"])).Verify());

            Assert.Equal(100, (int)Call("Certificate/CleanCertAll", new { Pin = TestEnv.Pin, TypeToken = 209, SerialToken = serial })["Code"]);
        }

        [Fact]
        public void CertificateListsFromTheStore()
        {
            foreach (string action in new[] { "GetCert", "GetTokenCert" })
            {
                JArray list = (JArray)Call("Certificate/" + action + "?Mst=0101234567");
                Assert.Contains(Valid, list.Select(c => (string)c["Serial"]));
                Assert.DoesNotContain(TestEnv.CertSerial("other"), list.Select(c => (string)c["Serial"]));
                Assert.Equal("Nguyen Van valid", (string)list.First(c => (string)c["Serial"] == Valid)["CN"]);
            }
            JArray store = JArray.Parse((string)Call("Certificate/GetCertStore"));
            Assert.Contains(TestEnv.CertSerial("other"), store.Select(c => (string)c["Serial"]));
        }

        [Fact]
        public void PdfAndOfficeSigningCalls()
        {
            foreach (string action in new[] { "Sign/SignPdf", "CyberBill/SignPdf", "CyberCRM/SignPdf", "CyberCRM/SignMultiPdf" })
            {
                JToken signed = Call(action, new { FileData = CoreTests.SamplePdf(), CertSerial = Valid, FieldName = "Sig", Page = 1, PX = 20, PY = 20, PW = 200, PH = 50, SignDate = "" });
                Assert.Equal(2, (int)signed["Status"]);
                CoreTests.AssertPdfSigned((string)signed["FileDataSigned"], "Sig");
                Assert.Equal(3, (int)Call(action, new { FileData = "", CertSerial = Valid })["Status"]);
                Assert.Equal(3, (int)Call(action, new { FileData = CoreTests.SamplePdf(), CertSerial = "0123", Page = 1 })["Status"]);
            }
            CoreTests.AssertOfficeSigned((string)Call("Sign/SignOffice", new { FileData = CoreTests.SampleDocx(), CertSerial = Valid })["FileDataSigned"]);
            JToken tax = Call("CyberTax/SignOffice", new { FileData = CoreTests.SampleDocx(), CertSerial = Valid, FileType = 2 });
            Assert.Equal(2, (int)tax["Status"]);
            CoreTests.AssertOfficeSigned((string)tax["FileData"]);
        }

        [Fact]
        public void XmlSigningCalls()
        {
            string now = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"), future = DateTime.Now.AddDays(2).ToString("dd/MM/yyyy HH:mm:ss");
            string invoice = Convert.ToBase64String(Encoding.UTF8.GetBytes("<HDon><DLHDon><MST>0101234567</MST></DLHDon></HDon>"));
            JToken bill = Call("CyberBill/SignXml", new { XmlData = invoice, CertSerial = Valid, SignDate = now, TypeID = 2 });
            Assert.Equal(2, (int)bill["Status"]);
            Assert.Equal(Valid, (string)bill["CertSerial"]);
            byte[] billXml = Convert.FromBase64String((string)bill["XmlData"]);
            Assert.True(MelvaVex.Core.Sign.XmlSign.VerifyXmlFile(billXml));
            Assert.Contains("Id=\"buyer\"", Encoding.UTF8.GetString(billXml));
            Assert.Equal(3, (int)Call("CyberBill/SignXml", new { XmlData = invoice, CertSerial = Valid, SignDate = future, TypeID = 1 })["Status"]);

            JToken bhxh = Call("CyberBHXH/SignXml", new { XmlData = Convert.ToBase64String(Encoding.UTF8.GetBytes("<Hoso><NoiDung/></Hoso>")), CertSerial = Valid, SignDate = now, TagSignName = "CHUKYDONVI" });
            Assert.Equal(2, (int)bhxh["Status"]);
            Assert.Contains("<CHUKYDONVI><Signature", Encoding.UTF8.GetString(Convert.FromBase64String((string)bhxh["XmlData"])));
            Assert.Equal("Ngày ký phải là ngày hiện tại", (string)Call("CyberBHXH/SignXml", new { XmlData = invoice, CertSerial = Valid, SignDate = future, TagSignName = "CK" })["Message"]);

            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "tk.xml"), CoreTests.TaxXml);
            JToken link = Call("CyberTax/SignXml", new { FileType = 1, FilePath = Path.Combine(folder, "tk.xml"), CertSerial = Valid });
            Assert.True(MelvaVex.Core.Sign.XmlSign.VerifyXmlFile(File.ReadAllBytes((string)link["FilePathSave"])));
            JToken data = Call("CyberTax/SignXml", new { FileType = 2, FileData = Convert.ToBase64String(Encoding.UTF8.GetBytes(CoreTests.TaxXml)), CertSerial = Valid });
            Assert.True(MelvaVex.Core.Sign.XmlSign.VerifyXmlFile(Convert.FromBase64String((string)data["FileData"])));
            // With a serial that matches no certificate nothing is signed, and the answer says why.
            foreach (object unknown in new object[] { new { FileType = 1, FilePath = Path.Combine(folder, "tk.xml"), CertSerial = "0123" }, new { FileType = 2, FileData = Convert.ToBase64String(Encoding.UTF8.GetBytes(CoreTests.TaxXml)), CertSerial = "0123" } })
            {
                JToken refused = Call("CyberTax/SignXml", unknown);
                Assert.Equal(3, (int)refused["Status"]);
                Assert.StartsWith("Không tìm thấy chứng thư số", (string)refused["ErrorDetail"]);
            }
            JToken all = Call("CyberTax/SignXml", new { FileType = 3, FilePath = folder, FilePathSave = folder + "_out", CertSerial = Valid });
            Assert.Equal(2, (int)all["Status"]);
            Assert.Equal(2, Directory.GetFiles(folder + "_out").Length);
            Assert.StartsWith("FileType chỉ nhận giá trị", (string)Call("CyberTax/SignXml", new { FileType = 4, CertSerial = Valid })["ErrorDetail"]);
        }

        /// <summary>Calls a picker action on an STA thread, as the host does, and answers the dialog.</summary>
        private static JToken Pick(string path, bool ok, Action<ListView> check = null)
        {
            JToken answer = null;
            var request = new Thread(() => answer = Call(path));
            request.SetApartmentState(ApartmentState.STA);
            request.Start();
            frm_SelectCert form = null;
            for (int i = 0; i < 200 && form == null; i++)
            {
                Thread.Sleep(100);
                form = Application.OpenForms.OfType<frm_SelectCert>().FirstOrDefault(f => f.Visible);
            }
            Assert.NotNull(form);
            form.Invoke((Action)(() =>
            {
                var list = (ListView)form.Controls.Find("lvCert", true)[0];
                check?.Invoke(list);
                list.Items.Cast<ListViewItem>().First(item => item.SubItems[2].Text == Valid).Selected = true;
                ((Button)form.Controls.Find(ok ? "btnOK" : "btnCancel", true)[0]).PerformClick();
            }));
            Assert.True(request.Join(20000));
            return answer;
        }

        [Fact]
        public void CertificatePickerReturnsTheChosenCertificate()
        {
            JToken chosen = Pick("CyberTax/GetCert?Mst=0101234567", true, list =>
                Assert.All(list.Items.Cast<ListViewItem>(), item => Assert.NotEqual(TestEnv.CertSerial("other"), item.SubItems[2].Text)));
            Assert.Equal(Valid, (string)chosen["Serial"]);
            Assert.Equal("Nguyen Van valid", (string)chosen["CN"]);
            Assert.Equal(Convert.ToBase64String(new X509Certificate2(Convert.FromBase64String((string)chosen["Base64"])).RawData), (string)chosen["Base64"]);
            Assert.Null((string)Pick("Certificate/GetCertAll", false)["Serial"]);
        }

        [Fact]
        public void ConfigurationWindowOpens()
        {
            string[] tabs = null;
            var ui = new Thread(() =>
            {
                using (var form = new frm_Config())
                {
                    form.Show();
                    tabs = form.Controls.Find("mTabConfig", true).Cast<TabControl>().Single().TabPages.Cast<TabPage>().Select(p => p.Text).ToArray();
                }
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(ui.Join(20000));
            Assert.Equal(new[] { "Cấu hình Mẫu ký", "Cấu hình dịch vụ TSA" }, tabs);
        }
    }

    /// <summary>Runs MelvaVex.Host.exe as a user starts it (under Mono and Xvfb) and calls it over the network.</summary>
    public class HostProgramTests
    {
        private static string Version(HttpClient client)
        {
            try { return client.GetStringAsync("api/Info/Version").Result; }
            catch (AggregateException) { return null; }
        }

        [Fact]
        public void APageThatGoesAwayDoesNotEndTheHost()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("tests", "Security.Tests"), "004_MelvaVexHost"), "MelvaVex.Host.exe");
            using (Process host = Process.Start(new ProcessStartInfo("mono", exe) { UseShellExecute = false }))
            using (var client = new HttpClient { BaseAddress = new Uri(Program.BaseAddress) })
            {
                try
                {
                    for (int i = 0; i < 200 && Version(client) == null; i++)
                        Thread.Sleep(100);
                    using (var page = new TcpClient("localhost", new Uri(Program.BaseAddress).Port))
                    {
                        byte[] request = Encoding.ASCII.GetBytes("POST /api/Sign/SignPdf HTTP/1.1\r\nHost: localhost\r\nContent-Type: application/json\r\nContent-Length: 100000\r\n\r\n{\"FileData\":\"");
                        page.GetStream().Write(request, 0, request.Length);
                        Thread.Sleep(1000);
                        page.LingerState = new LingerOption(true, 0);
                    }
                    Thread.Sleep(2000);
                    Assert.Equal("\"V1.0\"", Version(client));
                    Assert.False(host.HasExited);
                }
                finally
                {
                    if (!host.HasExited)
                        host.Kill();
                }
            }
        }
    }

    internal static class JsonExtensions
    {
        public static JObject With(this JObject o, string name, string value)
        {
            var copy = (JObject)o.DeepClone();
            copy[name] = value;
            return copy;
        }
    }
}
