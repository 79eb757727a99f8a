using System;
using System.Security.Cryptography.X509Certificates;
using log4net;
using net.Pkcs11Admin;
namespace MelvaVex.Core.Certificate
{
    /// <summary>
    /// These helpers take a certificate as base64 DER text. Invalid base64 throws FormatException,
    /// and bytes that are not a certificate throw CryptographicException. None of these methods
    /// catch either.
    /// </summary>
    public class InfoCert
    {
        /// <summary>
        /// Get Subject DN
        /// </summary>
        /// <param name="base64Cert">Content base64 cert</param>
        /// <returns></returns>
        public String GetSoHuu(string base64Cert)
        {
            // Convert.FromBase64String throws ArgumentNullException when base64Cert is null.
            X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(base64Cert));
            return Pkcs11Admin.Instance.fX509GetSoHuu(cert);
        }

        /// <summary>
        /// Get UID
        /// </summary>
        /// <param name="base64Cert">Content base64 cert</param>
        /// <returns></returns>
        public string GetUID(string base64Cert)
        {
            X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(base64Cert));
            return Pkcs11Admin.Instance.fX509GetUID(cert);
        }

        /// <summary>
        /// Get UID
        /// </summary>
        /// <param name="cert">Certificate</param>
        /// <returns></returns>
        public string GetUID(X509Certificate2 cert)
        {

            return Pkcs11Admin.Instance.fX509GetUID(cert);
        }

        /// <summary>
        /// Get all information of cert
        /// </summary>
        /// <param name="base64Cert"></param>
        /// <returns></returns>
        public string GetSubjectDN(string base64Cert)
        {
            // Subject is the full distinguished name as formatted by .NET, not only the common
            // name.
            X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(base64Cert));
            return cert.Subject;
        }

        /// <summary>
        /// Get infomation of token
        /// </summary>
        /// <param name="pin">Password</param>
        /// <returns></returns>
        public string GetInfoCert(string pin)
        {

            // Only the PIN is passed here, so the choice of token is left to the library.
            return Pkcs11Admin.Instance.fPkcsGetInfo(pin);
        }
    }
}
