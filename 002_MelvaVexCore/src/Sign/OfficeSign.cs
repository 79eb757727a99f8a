/*
 * Signs an Office document given as Base64 with a certificate and returns the signed document as
 * Base64. The document reaches the signing library through two temp files whose names are new
 * Guids.
 */
using System;
using System.IO;
using FCA.Sign.Office;
using log4net;

namespace MelvaVex.Core.Sign
{
    public class OfficeSign
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(OfficeSign).Name);
        public string SignOfficeBase64(string fileData, System.Security.Cryptography.X509Certificates.X509Certificate2 x509, ref string message)
        {
            string streamPath = Path.GetTempPath();
            string path = streamPath + Guid.NewGuid().ToString();
            string outputFilePath = streamPath + Guid.NewGuid().ToString();
            // Both temp files are deleted on success and on failure. On failure the exception is
            // logged and rethrown rather than returned.
            try
            {
                File.WriteAllBytes(path, Convert.FromBase64String(fileData));
                OfficeSignature signature = new OfficeSignature();
                signature.DigitalSignatureCertificate = x509;
                signature.ApplyDigitalSignature(path, outputFilePath);
                string ff = Convert.ToBase64String(File.ReadAllBytes(outputFilePath));
                File.Delete(path);
                File.Delete(outputFilePath);
                return ff;
            }
            catch (Exception ex)
            {
                _logger.Error("Sign Office  Error 2: " + ex);
                File.Delete(path);
                File.Delete(outputFilePath);
                throw;
            }
        }
    }
}
