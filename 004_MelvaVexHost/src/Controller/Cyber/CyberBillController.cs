/*
 * Exposes Web API actions for picking a certificate in a desktop dialog and for signing XML or PDF
 * data with a certificate chosen by serial. The certificate actions block the request while a
 * modal frm_SelectCert window waits for the user, then hand back whatever CertificateInfo it
 * holds. The signing actions write Status, the signed payload and an error text back into the
 * request object and return that same object. Callers therefore read the outcome from fields, not
 * from HTTP status codes, and every caught exception becomes an Error status.
 */
using System;
using System.Collections.Generic;
using System.Web.Http;
using System.Globalization;
using MelvaVex.Core.Certificate;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using System.Web.Http.Cors;
using MelvaVex.Host.Forms;
using System.Windows.Forms;

namespace MelvaVex.Host.Controller.Cyber
{
    /// <summary>
    /// Allows any origin, any header and any method, so browser scripts served from other sites can
    /// call these actions.
    /// </summary>
    [EnableCorsAttribute("*", "*", "*")]
    public class CyberBillController : ApiController
    {
        /// <summary>
        /// Lấy chứng thư
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        [HttpGet]
        public MelvaVex.Host.Common.CertificateInfo GetCert(string Mst)
        {
            // Default reply when the dialog is cancelled: a fresh CertificateInfo whose strings
            // are null and whose Code is 0.
            MelvaVex.Host.Common.CertificateInfo cerInfo = new MelvaVex.Host.Common.CertificateInfo();

            // ShowDialog blocks this request thread until the user closes the window, and the
            // using block disposes the form only after its Cert has been read.
            using (frm_SelectCert frm = new frm_SelectCert(Mst))
            {
                frm.Cert = new MelvaVex.Host.Common.CertificateInfo();
                if (frm.ShowDialog() == DialogResult.OK)
                {
                    cerInfo = frm.Cert;
                }
            }

            return cerInfo;
        }

        /// <summary>
        /// Lấy chứng thư không lọc theo mã số thuế
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        [HttpGet]
        public MelvaVex.Host.Common.CertificateInfo GetCertAll()
        {
            // Same flow as GetCert, but the form receives an empty string where GetCert passes the
            // caller's value.
            string mst = string.Empty;
            MelvaVex.Host.Common.CertificateInfo cerInfo = new MelvaVex.Host.Common.CertificateInfo();

            using (frm_SelectCert frm = new frm_SelectCert(mst))
            {
                frm.Cert = new MelvaVex.Host.Common.CertificateInfo();
                if (frm.ShowDialog() == DialogResult.OK)
                {
                    cerInfo = frm.Cert;
                }
            }

            return cerInfo;
        }

        /// <summary>
        /// Sign Xml
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        [HttpGet]
        public MelvaVex.Host.Common.Cyber.Bill_XmlSign SignXml([FromBody] MelvaVex.Host.Common.Cyber.Bill_XmlSign signinfo)
        {
            try
            {
                string errorDetail = "";
                string certSerial = "";
                // Starts as New, and each branch below overwrites it with Signed or Error.
                signinfo.Status = MelvaVex.Host.Common.FileStatus.New;
                // The signer is built from the serial the caller sent; the serial actually used
                // comes back through certSerial and replaces it on success.
                var xmlSign = new MelvaVex.Core.Sign.XmlSign(signinfo.CertSerial);

                DateTime signDate;
                // If parsing fails, TryParseExact leaves signDate at DateTime.MinValue, which
                // passes the check below.
                DateTime.TryParseExact(signinfo.SignDate, "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out signDate);
                // Formatting to the day and parsing back drops the time of day, so signTime is
                // midnight of the signing day.
                DateTime signTime = DateTime.ParseExact(signDate.ToString("dd/MM/yyyy"), "dd/MM/yyyy", null);

                // Only the day is compared, so a time later today still passes while any future
                // day is rejected.
                if (signTime <= DateTime.Now)
                {
                    if (signinfo?.XmlData != null)
                    {
                        // errorDetail and certSerial are filled through ref, and the code below
                        // treats a null result as failure.
                        signinfo.XmlData = xmlSign.SignXml(signinfo.XmlData, signinfo.TypeID, ref errorDetail, signTime, ref certSerial);
                    }
                    // Also reached when XmlData was null on input, which ends as Error with an
                    // empty Message because errorDetail stays blank.
                    if (signinfo.XmlData != null)
                    {
                        signinfo.Status = MelvaVex.Host.Common.FileStatus.Signed;
                        signinfo.CertSerial = certSerial;
                        signinfo.Message = "";
                    }
                    else
                    {
                        signinfo.Status = MelvaVex.Host.Common.FileStatus.Error;
                        signinfo.XmlData = null;
                        signinfo.Message = errorDetail;
                    }
                }
                else
                {
                    signinfo.Status = MelvaVex.Host.Common.FileStatus.Error;
                    signinfo.Message = "Kiểm tra lại thời gian ký";
                    signinfo.XmlData = null;
                }
            }
            catch (Exception ex)
            {
                // The exception text is not passed on; the caller only sees this fixed message.
                signinfo.Status = MelvaVex.Host.Common.FileStatus.Error;
                signinfo.Message = "Exception khi ký dữ liệu";
                signinfo.XmlData = null;
            }

            return signinfo;
        }

        /// <summary>
        /// Sign Pdf
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        [HttpGet]
        public MelvaVex.Host.Common.Cyber.Bill_PdfSign SignPdf([FromBody] MelvaVex.Host.Common.Cyber.Bill_PdfSign signinfo)
        {
            try
            {
                string errorDetail = "";
                // Whitespace-only data counts as empty and never reaches the signer.
                if (!string.IsNullOrWhiteSpace(signinfo.FileData))
                {
                    List<X509Certificate2> listCert = new List<X509Certificate2>();
                    // Several certificates may share the serial; each is tried in list order until
                    // one yields signed output.
                    listCert = DigitalCertificateInfo.GetListCert(signinfo.CertSerial);
                    if (listCert.Count > 0)
                    {
                        foreach (var cert in listCert)
                        {
                            // Visible signature text is the subject's simple name, a line break,
                            // then SignDate as the caller sent it.
                            string signName = "Signer: " + cert.GetNameInfo(X509NameType.SimpleName, false) + "\n" + signinfo.SignDate;
                            var pdfSign = new MelvaVex.Core.Sign.PdfSign();

                            // Reset for each certificate tried, then set to Signed or Error from
                            // that attempt's result alone.
                            signinfo.Status = MelvaVex.Host.Common.FileStatus.New;
                            signinfo.FileDataSigned = pdfSign.SignPdfBase64(signinfo.FileData, cert, signName, signinfo.FieldName, signinfo.SignDate, "", 2, "", signinfo.Page, signinfo.PX, signinfo.PY, signinfo.PW, signinfo.PH, ref errorDetail);

                            if (!string.IsNullOrEmpty(signinfo.FileDataSigned))
                            {
                                // The first success stops the loop, leaving later certificates
                                // untried and clearing any earlier attempt's error.
                                signinfo.Status = MelvaVex.Host.Common.FileStatus.Signed;
                                signinfo.ErrorDetail = "";
                                break;
                            }
                            else
                            {
                                // If every attempt fails, ErrorDetail ends with whatever
                                // errorDetail holds after the last one.
                                signinfo.Status = MelvaVex.Host.Common.FileStatus.Error;
                                signinfo.ErrorDetail = errorDetail;
                            }
                        }
                    }
                    else
                    {
                        signinfo.Status = MelvaVex.Host.Common.FileStatus.Error;
                        signinfo.ErrorDetail = "Không tìm thấy chứng thư số ký";
                    }
                }
                else
                {
                    signinfo.Status = MelvaVex.Host.Common.FileStatus.Error;
                    signinfo.ErrorDetail = "FileData không được trống";
                }
            }
            catch (Exception ex)
            {
                signinfo.Status = MelvaVex.Host.Common.FileStatus.Error;
                signinfo.ErrorDetail = "Exception khi ký dữ liệu";
            }
            return signinfo;
        }

    }
}
