/*
 * Shared helpers for the test classes. They find the repository root by walking up to the folder
 * that holds stubs/, run its scripts from there, and fail the test when a script exits nonzero.
 * They also read certificate serials from the folder named by SECURITY_STATE, rebuild the SoftHSM
 * token, and issue certificates from an RSA CA key made once per test run. The assembly attribute
 * turns off parallel runs, because the tests share one token, fixed server ports and one display.
 */
using System;
using System.Diagnostics;
using System.IO;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>Test helpers: the repository's stubs/ scripts and a small test CA.</summary>
    public static class TestEnv
    {
        public const string Pin = "1234";

        /// <summary>
        /// Computed once when the class first loads, by walking up from the test binaries' folder.
        /// </summary>
        public static readonly string Root = FindRoot();

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }

        public static string Run(string file, string args)
        {
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = System.Text.Encoding.UTF8, WorkingDirectory = Root };
            using (var p = Process.Start(psi))
            {
                // Standard output is read to its end before standard error. Both go into the
                // returned text and into the assertion message on a nonzero exit.
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, file + " " + args + ": " + output);
                return output;
            }
        }

        /// <summary>Serial of a store certificate that stubs/certs/install-certs.sh installed: valid, expired, other.</summary>
        public static string CertSerial(string name)
        {
            return File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("SECURITY_STATE"), "certs", name + ".serial")).Trim();
        }

        /// <summary>A fresh SoftHSM2 token in the folder that SOFTHSM2_CONF names.</summary>
        public static void FreshToken()
        {
            string conf = Environment.GetEnvironmentVariable("SOFTHSM2_CONF");
            Assert.False(string.IsNullOrEmpty(conf), "SOFTHSM2_CONF is not set (see README)");
            // The token is rebuilt in the folder that holds the config file, not at the config
            // file's own path.
            Run("bash", "stubs/token/make-token.sh " + Path.GetDirectoryName(conf));
        }

        /// <summary>
        /// One key pair for the whole run, so every certificate issued in the run is signed by the
        /// same issuer key.
        /// </summary>
        private static readonly AsymmetricCipherKeyPair CaKeys = GenerateKeys();

        private static AsymmetricCipherKeyPair GenerateKeys()
        {
            var gen = new RsaKeyPairGenerator();
            gen.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(new SecureRandom(), 2048));
            return gen.GenerateKeyPair();
        }

        /// <summary>Issues a certificate for a PKCS#10 request from a throwaway test CA.</summary>
        public static byte[] IssueFromRequest(byte[] pkcs10)
        {
            var request = new Pkcs10CertificationRequest(pkcs10);
            Assert.True(request.Verify());
            var gen = new X509V3CertificateGenerator();
            // The serial comes from the local clock's ticks, so certificates issued at different
            // moments get different serials.
            gen.SetSerialNumber(BigInteger.ValueOf(DateTime.Now.Ticks));
            gen.SetIssuerDN(new X509Name("CN=Test CA"));
            gen.SetSubjectDN(request.GetCertificationRequestInfo().Subject);
            // Validity runs from one day back to one year ahead, so the certificate is already
            // valid when it is installed.
            gen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            gen.SetNotAfter(DateTime.UtcNow.AddYears(1));
            gen.SetPublicKey(request.GetPublicKey());
            // Subject and public key are copied from the request, and the result is DER signed
            // with SHA-256 and RSA.
            return gen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", CaKeys.Private)).GetEncoded();
        }
    }
}
