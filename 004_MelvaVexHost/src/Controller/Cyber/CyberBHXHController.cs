/*
 * Serves two actions for BHXH XML documents: picking a certificate through a modal dialog and
 * signing posted XML with a certificate chosen by serial. SignXml returns the same object it
 * received, with Status, Message and XmlData updated. On any failure XmlData is cleared, so
 * callers get either signed XML or no XML.
 */
using System;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Cors;
using MelvaVex.Core.Certificate;
using MelvaVex.Core.Sign;
using MelvaVex.Host.Common;
using MelvaVex.Host.Forms;
using log4net;
using MelvaVex.Host.Common.Cyber;
using System.Globalization;

namespace MelvaVex.Host.Controller.Cyber
{
    [EnableCors("*", "*", "*")]
    public class CyberBHXHController : ApiController
    {
        /// <summary>
        /// Shows the certificate picker filtered by the given Mst and blocks the request until the
        /// dialog closes; anything but OK returns an empty CertificateInfo.
        /// </summary>
        [HttpPost]
        [AcceptVerbs("GET", "POST")]
        public CertificateInfo GetCert(string Mst)
        {
            CertificateInfo result = new CertificateInfo();

            frm_SelectCert form = new frm_SelectCert(Mst)
            {
                Cert = new CertificateInfo()
            };
            using (form)
            {
                if (form.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    CertificateInfo model = form.Cert;
                    result = model;
                }
            }
            return result;
        }

        [HttpPost]
        [AcceptVerbs("GET", "POST")]
        public BHXH_XmlSign SignXml([FromBody] BHXH_XmlSign signinfo)
        {
            try
            {

                string error = "";
                signinfo.Status = FileStatus.New;
                // The signer is created from the posted serial before the date check. An exception
                // from its constructor lands in the catch below.
                XmlSign signXml = new XmlSign(signinfo.CertSerial)
                {
                    IncludeKeyInfo = true,
                    IncludeSignatureCertificate = true,
                    RemoveWhitespaces = true
                };
                DateTime signdate;
                // A SignDate that does not match the exact pattern leaves signdate at
                // DateTime.MinValue. That value passes the check below, so signing still runs with
                // the original SignDate text.
                DateTime.TryParseExact(signinfo.SignDate, "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out signdate);
                // Formats and parses back with the current culture; this round trip yields the
                // same moment as signdate.
                var myWorkingDate = DateTime.ParseExact(signdate.ToString("dd/MM/yyyy HH:mm:ss"), "dd/MM/yyyy HH:mm:ss", null);
                // A sign date later than the local clock is rejected; a past or current date is
                // accepted.
                if (myWorkingDate <= DateTime.Now)
                {
                    if (signinfo.XmlData != null)
                    {
                        signinfo.XmlData = signXml.SignXml(signinfo.XmlData, signinfo.SignDate, signinfo.TagSign, signinfo.TagSignName, ref error);
                    }
                    // Covers both a null input and a failed signing: a null XmlData from either
                    // case is reported as an error, and a null input leaves Message empty.
                    if (signinfo.XmlData != null)
                    {
                        signinfo.Status = FileStatus.Signed;
                        signinfo.Message = "Ký thành công";
                    }
                    else
                    {
                        signinfo.Status = FileStatus.Error;
                        signinfo.XmlData = null;
                        signinfo.Message = error;
                    }
                }
                else
                {
                    signinfo.Status = FileStatus.Error;
                    signinfo.Message = "Ngày ký phải là ngày hiện tại";
                    signinfo.XmlData = null;
                }

            }
            catch(Exception)
            {
                // All exceptions collapse into one generic message and are not logged, so the
                // cause is lost.
                signinfo.Status = FileStatus.Error;
                signinfo.Message = "Loi do he thong";
                signinfo.XmlData = null;
            }
            
            return signinfo;
        }
    }
}
