/*
 * Signs posted PDF and Office documents with a certificate found by serial and returns the same
 * request object with the signed data and a status. Each action rejects empty file data first. It
 * then tries every certificate that matches the serial, in list order, and stops at the first one
 * that yields signed output. The error text from the last failed attempt is kept. Exceptions are
 * logged through the class logger and reported with a generic message.
 */
using MelvaVex.Core.Certificate;
using MelvaVex.Core.Sign;
using log4net;
using System;
using System.Collections.Generic;
using System.Web.Http;
using System.Web.Http.Cors;
using MelvaVex.Host.Common;

namespace MelvaVex.Host.Controller
{
    [EnableCors("*", "*", "*")]
    public class  SignController : ApiController
    {
        private static readonly log4net.ILog _logger = LogManager.GetLogger(typeof(SignController));
        [AcceptVerbs("GET", "POST")]
        [HttpPost]
        public PdfSignInfo SignPdf([FromBody] PdfSignInfo signinfo)
        {
            // An empty or unreadable body binds no object: it is answered as a file without data.
            signinfo = signinfo ?? new PdfSignInfo();
            try
            {
                //lay file ve
                if (signinfo.FileData is null || signinfo.FileData == "")
                {
                    // A missing body has already been replaced by an empty object above, so it
                    // also ends here.
                    signinfo.Status = FileStatus.Error;
                    signinfo.ErrorDetail = "Không nhận được dữ liệu của file";
                    return signinfo;
                }

                string error = "";
                List<System.Security.Cryptography.X509Certificates.X509Certificate2> lscert = new List<System.Security.Cryptography.X509Certificates.X509Certificate2>();
                // Several certificates can share the serial lookup. Each is tried in turn, and
                // none being found is reported separately below.
                lscert = DigitalCertificateInfo.GetListCert(signinfo.CertSerial);
                if (lscert.Count > 0)
                {

                    // The same error variable is passed by ref to every attempt and is never
                    // reset, so a failed attempt can carry over text from an earlier one.
                    foreach (var certSign in lscert)
                    {
                        // lay thong tin ky
                        string signdate = signinfo.SignDate;
                        if (string.IsNullOrEmpty(signdate))
                        {
                            // The current time is used only in the reason text; the signing call
                            // below still receives the original, possibly empty, SignDate.
                            signdate = DateTime.Now.ToString();
                        }
                        string strReason = "Ký bởi " + certSign.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false) +" ngày " + signdate;

                        PdfSign pdfsign = new PdfSign();
                        signinfo.Status = FileStatus.New;
                        // Places the signature at the requested page and box; Page, PX, PY, PW and
                        // PH are passed through unchecked.
                        signinfo.FileDataSigned = pdfsign.SignPdfBase64(signinfo.FileData, certSign, strReason, signinfo.FieldName, signinfo.SignDate, "", 2, "", signinfo.Page, signinfo.PX,signinfo.PY, signinfo.PW, signinfo.PH, ref error);

                        // A non-empty result counts as success and ends the loop, so later
                        // certificates are never tried.
                        if (!string.IsNullOrEmpty(signinfo.FileDataSigned))
                        {
                            signinfo.Status = FileStatus.Signed;
                            signinfo.ErrorDetail = "";
                            break;
                        }
                        else
                        {
                            // Marked as an error after each failed attempt. If every certificate
                            // fails, the last attempt's state is what the caller gets.
                            signinfo.Status = FileStatus.Error;
                            signinfo.ErrorDetail = error;
                        }
                    }
                }
                else
                {
                    signinfo.Status = FileStatus.Error;
                    signinfo.ErrorDetail = "Khong tim thay chung thu de ky";
                }
            }
            catch (Exception ex)
            {
                signinfo.Status = FileStatus.Error;
                signinfo.ErrorDetail = "Loi do he thong";
                // Only the message is logged; the caller gets the generic text in ErrorDetail.
                _logger.Error(ResultMessage.SignPDF + ex.Message.ToString());

            }
            return signinfo;
        }
        [HttpPost]
        [AcceptVerbs("GET", "POST")]
        public OfficeSignInfo SignOffice([FromBody] OfficeSignInfo signinfo)
        {
            // An empty or unreadable body binds no object: it is answered as a file without data.
            signinfo = signinfo ?? new OfficeSignInfo();
            try
            {
                //lay file ve
                if (signinfo.FileData is null || signinfo.FileData == "")
                {
                    signinfo.Status = FileStatus.Error;
                    signinfo.ErrorDetail = "Không nhận được dữ liệu của file";
                    return signinfo;
                }

                string error = "";
                List<System.Security.Cryptography.X509Certificates.X509Certificate2> lscert = new List<System.Security.Cryptography.X509Certificates.X509Certificate2>();
                // Same certificate lookup and first-success loop as SignPdf, without a reason or
                // signature position.
                lscert = DigitalCertificateInfo.GetListCert(signinfo.CertSerial);
                if (lscert.Count > 0)
                {

                    foreach (var certSign in lscert)
                    {
                        //bat dau thuc hien ky
                        OfficeSign opdfsign = new OfficeSign();
                        signinfo.Status = FileStatus.New;
                        // A null or empty return is treated as failure and the loop moves on to
                        // the next certificate.
                        signinfo.FileDataSigned = opdfsign.SignOfficeBase64(signinfo.FileData, certSign,  ref error);

                        if (!string.IsNullOrEmpty(signinfo.FileDataSigned))
                        {
                            signinfo.Status = FileStatus.Signed;
                            signinfo.ErrorDetail = "";
                            break;
                        }
                        else
                        {
                            signinfo.Status = FileStatus.Error;
                            signinfo.ErrorDetail = error;
                        }
                    }
                }
                else
                {
                    signinfo.Status = FileStatus.Error;
                    signinfo.ErrorDetail = "Khong tim thay chung thu de ky";
                }
            }
            catch (Exception ex)
            {
                signinfo.Status = FileStatus.Error;
                signinfo.ErrorDetail = "Loi do he thong";
                _logger.Error(ResultMessage.SignOffice + ex.Message.ToString());

            }
            return signinfo;
        }

    }
}
