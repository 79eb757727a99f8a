/*
 * Exercises the Pkcs11Admin singleton against a freshly made SoftHSM token. The first fact walks
 * one token through its whole life in order: read the token serial, generate a key pair and
 * PKCS#10 request, have the test CA issue a certificate, install it, read it back, replace it,
 * request a renewal, then clear drafts, reinstall and revoke. Each step expects the token state
 * the step before it left. The second fact checks the codes returned for a wrong PIN, a serial
 * that is not the token's, and an unknown type.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using net.Pkcs11Admin;
using Org.BouncyCastle.Pkcs;
using Xunit;

namespace Security.Tests
{
    public class Pkcs11AdminTests
    {
        /// <summary>
        /// All calls go through the one shared instance, and both facts recreate the token first,
        /// so neither depends on what the other left behind.
        /// </summary>
        private readonly Pkcs11Admin admin = Pkcs11Admin.Instance;
        /// <summary>
        /// Passed as the token type to every call and expected back unchanged from
        /// fPkcsGetInforCert.
        /// </summary>
        private const int Type = TypeToken.USBTOKEN_209_Setting_eToken_64bit;

        /// <summary>
        /// The token reports its serial as "209;serial"; the part after the first ';' is returned,
        /// so "209;ABC" gives "ABC", and any other prefix fails the test.
        /// </summary>
        private string Serial()
        {
            string serial;
            Assert.Equal(LANRERIACode.SUCCESS, admin.fPkcsSerialToken(out serial));
            Assert.StartsWith("209;", serial);
            return serial.Split(';')[1];
        }

        /// <summary>
        /// Generates a 2048-bit key and request on the token, checks the request, has TestEnv issue
        /// a certificate for it and installs that certificate, returning it for later serial
        /// checks.
        /// </summary>
        private X509Certificate2 GenCsrAndInstall(string serial)
        {
            string request;
            Assert.Equal(LANRERIACode.SUCCESS, admin.fPkcsGenCSR(TestEnv.Pin, Type, 2048, serial, out request, "MST:0101234567", "Nguyen Van A", "Cong ty A", "Ha Noi", "HN", "VN"));
            // The reply is comma-separated: field 0 is the base64 DER request, and field 1 is a
            // 20-byte base64 value that must be handed back to fPkcsInstallNewCert.
            string[] parts = request.Split(',');
            var csr = new Pkcs10CertificationRequest(Convert.FromBase64String(parts[0]));
            Assert.True(csr.Verify());
            string subject = csr.GetCertificationRequestInfo().Subject.ToString();
            // The first and second subject arguments appear in the request subject as UID and CN.
            Assert.Contains("CN=Nguyen Van A", subject);
            Assert.Contains("UID=MST:0101234567", subject);
            Assert.Equal(20, Convert.FromBase64String(parts[1]).Length);
            var cert = new X509Certificate2(TestEnv.IssueFromRequest(csr.GetEncoded()));
            Assert.Equal(LANRERIACode.SUCCESS, admin.fPkcsInstallNewCert(TestEnv.Pin, Type, serial, "Nguyen Van A", Convert.ToBase64String(cert.RawData), parts[1]));
            return cert;
        }

        [Fact]
        public void TokenJobsRunOnTheSoftHsmToken()
        {
            TestEnv.FreshToken();
            string serial = Serial();
            Assert.Equal(16, serial.Length);
            X509Certificate2 cert = GenCsrAndInstall(serial);

            string b64, tokenSerial; int type;
            Assert.Equal(LANRERIACode.SUCCESS, admin.fPkcsGetInforCert(TestEnv.Pin, out b64, out tokenSerial, out type));
            Assert.Equal(Convert.ToBase64String(cert.RawData), b64);
            Assert.Equal(serial, tokenSerial);
            Assert.Equal(Type, type);
            Assert.Equal(b64, admin.fPkcsGetBase64Info(TestEnv.Pin));
            string[] info = admin.fPkcsGetInfo(TestEnv.Pin).Split(';');
            // fPkcsGetInfo answers with ';'-separated fields: 0 is "209", 1 the token serial, 2
            // the certificate serial in X509Certificate2.SerialNumber form, 6 a base64 request
            // that verifies, 7 the certificate in base64.
            Assert.Equal(new[] { "209", serial, cert.SerialNumber }, new[] { info[0], info[1], info[2] });
            Assert.True(new Pkcs10CertificationRequest(Convert.FromBase64String(info[6])).Verify());
            Assert.Equal(b64, info[7]);

            // InstallCert replaces the certificate of the given serial under the same CKA_ID.
            var renewedCert = new X509Certificate2(TestEnv.IssueFromRequest(Convert.FromBase64String(info[6])));
            // fPkcsInstallCert needs the serial of the certificate being replaced: "00" is refused
            // with SERIALSECRT_LA, the installed certificate's serial succeeds.
            Assert.Equal(LANRERIACode.SERIALSECRT_LA, admin.fPkcsInstallCert(TestEnv.Pin, Convert.ToBase64String(renewedCert.RawData), Type, serial, "00"));
            Assert.Equal(LANRERIACode.SUCCESS, admin.fPkcsInstallCert(TestEnv.Pin, Convert.ToBase64String(renewedCert.RawData), Type, serial, cert.SerialNumber));
            // Field 8 must be the same before and after the replacement.
            Assert.Equal(info[8], admin.fPkcsGetInfo(TestEnv.Pin).Split(';')[8]);
            Assert.Equal(Convert.ToBase64String(renewedCert.RawData), admin.fPkcsGetBase64Info(TestEnv.Pin));

            // A new request on a token that holds a certificate is refused; ReNew needs its serial.
            string request;
            // fPkcsGenCSR answers 1007 here, and fPkcsGenCSRReNew answers 1009 when its serial
            // argument is not the installed certificate's.
            Assert.Equal(1007, admin.fPkcsGenCSR(TestEnv.Pin, Type, 2048, serial, out request, "u", "cn", "o", "l", "st", "VN"));
            Assert.Equal(1009, admin.fPkcsGenCSRReNew("u", TestEnv.Pin, Type, 2048, serial, out request, "0123", "cn", "o", "l", "st", "VN"));
            Assert.Equal(LANRERIACode.SUCCESS, admin.fPkcsGenCSRReNew("MST:0101234567", TestEnv.Pin, Type, 2048, serial, out request, renewedCert.SerialNumber, "Nguyen Van A", "o", "l", "st", "VN"));
            Assert.True(new Pkcs10CertificationRequest(Convert.FromBase64String(request.Split(',')[0])).Verify());
            // After the renewal request the read still succeeds but reports no certificate.
            Assert.Equal(LANRERIACode.SUCCESS, admin.fPkcsGetInforCert(TestEnv.Pin, out b64, out tokenSerial, out type));
            Assert.Equal("", b64);

            // Revoke removes the certificate and the keys; ClearnDraft removes draft keys.
            cert = GenCsrAndInstallAfterClear(serial);
            // Revocation, like replacement, is refused with SERIALSECRT_LA unless the current
            // certificate's serial is given.
            Assert.Equal(LANRERIACode.SERIALSECRT_LA, admin.fPkcsRevokeCert(TestEnv.Pin, Type, serial, "00"));
            Assert.Equal(LANRERIACode.SUCCESS, admin.fPkcsRevokeCert(TestEnv.Pin, Type, serial, cert.SerialNumber));
            // Calls that return a string report failure as the code's ToString(), here because no
            // certificate is left to read.
            Assert.Equal(LANRERIACode.GENERAL_ERROR.ToString(), admin.fPkcsGetBase64Info(TestEnv.Pin));
        }

        /// <summary>
        /// Removes draft keys for the serial before the usual generate-and-install.
        /// </summary>
        private X509Certificate2 GenCsrAndInstallAfterClear(string serial)
        {
            Assert.Equal(LANRERIACode.SUCCESS, admin.fPkcsClearnDraft(TestEnv.Pin, Type, serial));
            return GenCsrAndInstall(serial);
        }

        [Fact]
        public void TokenCallsRefuseWrongPinSerialAndType()
        {
            TestEnv.FreshToken();
            string serial = Serial(), request;
            // A wrong PIN gives MK_MAT_KHAU_SAI both as a return code and as the text returned by
            // fPkcsGetInfo.
            Assert.Equal(LANRERIACode.MK_MAT_KHAU_SAI, admin.fPkcsGenCSR("9999", Type, 2048, serial, out request, "u", "cn", "o", "l", "st", "VN"));
            Assert.Equal(LANRERIACode.MK_MAT_KHAU_SAI.ToString(), admin.fPkcsGetInfo("9999"));
            Assert.Equal(LANRERIACode.RONG_SERIAL, admin.fPkcsGenCSR(TestEnv.Pin, Type, 2048, "0000000000000000", out request, "u", "cn", "o", "l", "st", "VN"));
            Assert.Equal(LANRERIACode.RONG_SERIAL, admin.fPkcsClearnDraft(TestEnv.Pin, Type, "0000000000000000"));
            Assert.Equal(LANRERIACode.PKCS_11_ERROR, admin.fPkcsGenCSR(TestEnv.Pin, 999, 2048, serial, out request, "u", "cn", "o", "l", "st", "VN"));
            // On failure the out request is set to an empty string.
            Assert.Equal("", request);
        }
    }
}
