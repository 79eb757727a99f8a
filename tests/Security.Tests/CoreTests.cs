using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using iTextSharp.text.pdf;
using MelvaVex.Core.Certificate;
using MelvaVex.Core.Sign;
using Org.BouncyCastle.Cms;
using Xunit;

namespace Security.Tests
{
    public class CoreTests
    {
        private static readonly string Valid = TestEnv.CertSerial("valid");

        internal static string SamplePdf()
        {
            var output = new MemoryStream();
            var document = new iTextSharp.text.Document();
            PdfWriter.GetInstance(document, output);
            document.Open();
            document.Add(new iTextSharp.text.Paragraph("Hoa don"));
            document.Close();
            return Convert.ToBase64String(output.ToArray());
        }

        internal static string SampleDocx()
        {
            var output = new MemoryStream();
            using (var zip = new ZipArchive(output, ZipArchiveMode.Create, true))
            {
                Action<string, string> add = (name, text) => { using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(text); };
                add("[Content_Types].xml", "<?xml version=\"1.0\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>");
                add("_rels/.rels", "<?xml version=\"1.0\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>");
                add("word/document.xml", "<?xml version=\"1.0\"?><w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>Hop dong</w:t></w:r></w:p></w:body></w:document>");
            }
            return Convert.ToBase64String(output.ToArray());
        }

        public const string TaxXml = "<HSoThueDTu xmlns=\"http://kekhaithue.gdt.gov.vn/TKhaiThue\"><HSoKhaiThue><TTinChung id=\"ThongTinChiTiet\"><MST>0101234567</MST></TTinChung></HSoKhaiThue></HSoThueDTu>";

        /// <summary>Checks that the PDF's last signature verifies and covers the whole file.</summary>
        internal static void AssertPdfSigned(string base64, string fieldName)
        {
            byte[] pdf = Convert.FromBase64String(base64);
            var fields = new PdfReader(pdf).AcroFields;
            string name = fields.GetSignatureNames().Last();
            if (fieldName != null)
                Assert.Equal(fieldName, name);
            Assert.True(fields.SignatureCoversWholeDocument(name));
            PdfDictionary sig = fields.GetSignatureDictionary(name);
            PdfArray range = sig.GetAsArray(PdfName.Byterange);
            int[] r = Enumerable.Range(0, 4).Select(i => range.GetAsNumber(i).IntValue).ToArray();
            Assert.Equal(pdf.Length, r[2] + r[3]);
            var signed = new MemoryStream();
            signed.Write(pdf, r[0], r[1]);
            signed.Write(pdf, r[2], r[3]);
            var cms = new CmsSignedData(new CmsProcessableByteArray(signed.ToArray()), sig.GetAsString(PdfName.Contents).GetOriginalBytes());
            foreach (SignerInformation signer in cms.GetSignerInfos().GetSigners())
                Assert.True(signer.Verify(cms.GetCertificates().EnumerateMatches(signer.SignerID).First()));
        }

        /// <summary>Checks the package signature part against the certificate and the parts' digests.</summary>
        internal static void AssertOfficeSigned(string base64)
        {
            using (var zip = new ZipArchive(new MemoryStream(Convert.FromBase64String(base64))))
            {
                var doc = new XmlDocument { PreserveWhitespace = true };
                using (var s = zip.GetEntry("_xmlsignatures/sig1.xml").Open()) doc.Load(s);
                var signedXml = new SignedXml(doc);
                signedXml.LoadXml((XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
                var cert = new X509Certificate2(Convert.FromBase64String(doc.GetElementsByTagName("X509Certificate", SignedXml.XmlDsigNamespaceUrl)[0].InnerText));
                Assert.Equal(Valid, cert.SerialNumber);
                Assert.True(signedXml.CheckSignature(cert, true));
                XmlNode reference = doc.SelectSingleNode("//*[local-name()='Manifest']/*[local-name()='Reference'][starts-with(@URI,'/word/document.xml')]");
                using (var part = zip.GetEntry("word/document.xml").Open())
                using (var sha = SHA256.Create())
                    Assert.Equal(Convert.ToBase64String(sha.ComputeHash(part)), reference.LastChild.InnerText);
                Assert.Contains("_xmlsignatures/origin.sigs", new StreamReader(zip.GetEntry("_rels/.rels").Open()).ReadToEnd());
                Assert.Single(doc.GetElementsByTagName("SignatureTime", "http://schemas.openxmlformats.org/package/2006/digital-signature"));
            }
        }

        [Fact]
        public void PdfSignGivesAVerifyingSignatureWithAndWithoutFieldName()
        {
            string message = "";
            X509Certificate2 cert = DigitalCertificateInfo.GetCert(Valid);
            AssertPdfSigned(new PdfSign().SignPdfBase64(SamplePdf(), cert, "Ký bởi A", "ChuKy1", "", "", 2, "", 1, 10, 10, 200, 60, ref message), "ChuKy1");
            AssertPdfSigned(new PdfSign().SignPdfBase64(SamplePdf(), cert, "Ký bởi A", null, "01-02-2025 10:00:00", "", 2, "", 1, 10, 10, 200, 60, ref message), null);
            Assert.Null(new PdfSign().SignPdfBase64(SamplePdf(), null, "x", null, "", "", 2, "", 1, 0, 0, 10, 10, ref message));
            Assert.StartsWith("Không tìm thấy chứng thư số", message);
        }

        [Fact]
        public void OfficeSignAddsAPackageSignature()
        {
            string message = "";
            AssertOfficeSigned(new OfficeSign().SignOfficeBase64(SampleDocx(), DigitalCertificateInfo.GetCert(Valid), ref message));

            // A file that cannot be signed leaves no copy of itself in the temp folder.
            byte[] notOffice = Guid.NewGuid().ToByteArray();
            Assert.ThrowsAny<Exception>(() => new OfficeSign().SignOfficeBase64(Convert.ToBase64String(notOffice), DigitalCertificateInfo.GetCert(Valid), ref message));
            Assert.DoesNotContain(Directory.GetFiles(Path.GetTempPath()), file => new FileInfo(file).Length == notOffice.Length && File.ReadAllBytes(file).SequenceEqual(notOffice));
        }

        [Fact]
        public void XmlSignByTypeIdIsEnvelopedAndVerifies()
        {
            string message = "", serial = "";
            string data = Convert.ToBase64String(Encoding.UTF8.GetBytes("<HDon><DLHDon><TTChung><MST>0101234567</MST></TTChung></DLHDon></HDon>"));
            byte[] signedSeller = Convert.FromBase64String(new XmlSign(Valid).SignXml(data, 1, ref message, DateTime.Today, ref serial));
            Assert.Equal(Valid, serial);
            Assert.True(XmlSign.VerifyXmlFile(signedSeller));
            Assert.Contains("Id=\"seller\"", Encoding.UTF8.GetString(signedSeller));
            Assert.Contains("Id=\"buyer\"", Encoding.UTF8.GetString(Convert.FromBase64String(new XmlSign(Valid).SignXml(data, 2, ref message, DateTime.Today, ref serial))));

            // A date outside the certificate's validity, a serial that matches nothing, and no serial at all.
            Assert.Null(new XmlSign(Valid).SignXml(data, 1, ref message, DateTime.Today.AddYears(-30), ref serial));
            Assert.Equal("Ngày ký không hợp lệ với ngày hiệu lực chứng thư số", message);
            Assert.Null(new XmlSign("0123").SignXml(data, 1, ref message, DateTime.Today, ref serial));
            Assert.StartsWith("Không tìm thấy chứng thư số", message);
            Assert.Null(new XmlSign("0123").SignXmlFile(data, "ThongTinChiTiet", ref message));
            Assert.Null(new XmlSign().SignXml(data, 1, ref message, DateTime.Today, ref serial));

            // A signature by a key that no trusted certificate carries does not verify.
            var forged = new XmlDocument();
            forged.LoadXml("<HDon><DLHDon/></HDon>");
            var own = new SignedXml(forged) { SigningKey = RSA.Create() };
            var whole = new Reference("");
            whole.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            own.AddReference(whole);
            own.KeyInfo.AddClause(new RSAKeyValue((RSA)own.SigningKey));
            own.ComputeSignature();
            forged.DocumentElement.AppendChild(own.GetXml());
            Assert.False(XmlSign.VerifyXmlFile(Encoding.UTF8.GetBytes(forged.OuterXml)));
        }

        [Fact]
        public void XmlSignWithTagCarriesSigningTime()
        {
            string message = "", now = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
            string data = Convert.ToBase64String(Encoding.UTF8.GetBytes("<Hoso><NoiDung>1</NoiDung><CHUKYDONVI/></Hoso>"));
            var doc = new XmlDocument { PreserveWhitespace = true };
            byte[] signed = Convert.FromBase64String(new XmlSign(Valid).SignXml(data, now, "", "CHUKYDONVI", ref message));
            doc.LoadXml(Encoding.UTF8.GetString(signed));
            XmlElement signature = (XmlElement)doc.SelectSingleNode("/Hoso/CHUKYDONVI/*[local-name()='Signature']");
            Assert.NotNull(signature);
            Assert.Single(doc.GetElementsByTagName("SigningTime"));
            var signedXml = new SignedXml(doc);
            signedXml.LoadXml(signature);
            Assert.True(signedXml.CheckSignature());
            // The certificate goes with the signature by default, and the unprefixed signature verifies against it.
            Assert.True(XmlSign.VerifyXmlFile(signed));

            // A certificate in the store without its private key signs nothing.
            var keyless = new X509Certificate2(Path.Combine(Environment.GetEnvironmentVariable("SECURITY_STATE"), "certs", "ca.crt"));
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(keyless);
                try
                {
                    Assert.Null(new XmlSign(keyless.SerialNumber).SignXml(data, now, "", "CHUKYDONVI", ref message));
                    Assert.Equal("Lỗi trong quá trình ký. Vui lòng thử lại", message);
                }
                finally
                {
                    store.Remove(keyless);
                }
            }
        }

        [Fact]
        public void XmlSignFileLinkAndFolderSignTheTaxNode()
        {
            string message = "";
            var sign = new XmlSign(Valid);
            string signed = Encoding.UTF8.GetString(Convert.FromBase64String(sign.SignXmlFile(Convert.ToBase64String(Encoding.UTF8.GetBytes(TaxXml)), "ThongTinChiTiet", ref message)));
            Assert.Contains("<CKyDTu", signed);
            Assert.True(XmlSign.VerifyXmlFile(Encoding.UTF8.GetBytes(signed)));
            // Without an element of that id the declaration (HSoKhaiThue) is signed under an id of its own.
            Assert.True(XmlSign.VerifyXmlFile(Convert.FromBase64String(sign.SignXmlFile(Convert.ToBase64String(Encoding.UTF8.GetBytes(TaxXml.Replace(" id=\"ThongTinChiTiet\"", ""))), "ThongTinChiTiet", ref message))));

            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllText(Path.Combine(folder, "sub", "tk.xml"), TaxXml);
            string output = sign.SignLinkXmlFile(Path.Combine(folder, "sub", "tk.xml"), null, "ThongTinChiTiet", ref message);
            Assert.True(XmlSign.VerifyXmlFile(File.ReadAllBytes(output)));
            File.Delete(output);

            string save = folder + "_signed";
            Assert.Equal(0, sign.SignFolderXml(folder, save, "ThongTinChiTiet", ref message));
            Assert.True(XmlSign.VerifyXmlFile(File.ReadAllBytes(Directory.GetFiles(Path.Combine(save, "sub")).Single())));
            Assert.Equal(1, sign.SignFolderXml(Path.Combine(folder, "sub", "empty"), null, "ThongTinChiTiet", ref message));
        }

        [Fact]
        public void StoreLookupsAndInfoCert()
        {
            Assert.Equal(Valid, DigitalCertificateInfo.GetCert(Valid).SerialNumber);
            // Lookups by serial keep only valid certificates: the expired one is left out.
            Assert.Equal(new[] { Valid }, DigitalCertificateInfo.GetListCert(Valid + ";" + TestEnv.CertSerial("expired")).Select(c => c.SerialNumber));
            var all = DigitalCertificateInfo.GetListCert().Select(c => c.SerialNumber).ToList();
            Assert.Contains(TestEnv.CertSerial("expired"), all);
            Assert.Contains(TestEnv.CertSerial("other"), all);

            string b64 = Convert.ToBase64String(DigitalCertificateInfo.GetCert(Valid).RawData);
            var info = new InfoCert();
            Assert.Contains("CN=Nguyen Van valid", info.GetSubjectDN(b64));
            Assert.Equal("CMND:0101234567", info.GetSoHuu(b64));
            Assert.Equal("MST:0101234567", info.GetUID(b64));
        }
    }
}
