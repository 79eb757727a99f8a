using System;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using MelvaVex.Core.Certificate;
using MelvaVex.Host.Common;
using MelvaVex.Host.Helpers;

namespace MelvaVex.Host.Forms
{
    /// <summary>
    /// Hộp chọn chứng thư số trong kho (chỉ của mã số thuế mst khi có).
    /// </summary>
    public partial class frm_SelectCert : MetroFramework.Forms.MetroForm
    {
        public frm_SelectCert(string mst)
        {
            InitializeComponent();
            foreach (X509Certificate2 cert in DigitalCertificate.GetCertificatesFromStore(false, mst))
            {
                lvCert.Items.Add(new ListViewItem(new[] {
                    cert.GetNameInfo(X509NameType.SimpleName, false), cert.GetNameInfo(X509NameType.SimpleName, true), cert.SerialNumber,
                    cert.NotBefore.ToString("dd/MM/yyyy"), cert.NotAfter.ToString("dd/MM/yyyy") }) { Tag = cert });
            }
        }

        /// <summary>
        /// Chứng thư đã chọn, điền khi bấm Chọn.
        /// </summary>
        public CertificateInfo Cert { get; set; }

        private void btnOK_Click(object sender, EventArgs e)
        {
            if (lvCert.SelectedItems.Count == 0)
                return;
            X509Certificate2 cert = (X509Certificate2)lvCert.SelectedItems[0].Tag;
            Cert = new CertificateInfo
            {
                Serial = cert.SerialNumber,
                CN = cert.GetNameInfo(X509NameType.SimpleName, false),
                IssuedBy = cert.Issuer,
                ValidFrom = cert.NotBefore.ToString(),
                ValidTo = cert.NotAfter.ToString(),
                Base64 = Convert.ToBase64String(cert.Export(X509ContentType.Cert)),
                UID = new InfoCert().GetUID(cert)
            };
            DialogResult = DialogResult.OK;
        }
    }
}
