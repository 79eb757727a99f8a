using System.Security.Cryptography.X509Certificates;
using MelvaVex.Core.Certificate;

namespace MelvaVex.Host.Helpers
{
    public static class DigitalCertificate
    {
        /// <summary>
        /// Các chứng thư trong kho CurrentUser\My có subject chứa mã số thuế mst (tất cả khi mst rỗng);
        /// validOnly giữ lại những chứng thư hợp lệ.
        /// </summary>
        public static X509Certificate2Collection GetCertificatesFromStore(bool validOnly, string mst)
        {
            var result = new X509Certificate2Collection();
            foreach (X509Certificate2 cert in DigitalCertificateInfo.GetListCert())
            {
                if ((string.IsNullOrEmpty(mst) || cert.Subject.Contains(mst)) && (!validOnly || cert.Verify()))
                    result.Add(cert);
            }
            return result;
        }
    }
}
