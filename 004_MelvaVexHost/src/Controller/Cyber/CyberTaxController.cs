/*
 * Serves Web API actions that choose a certificate through a modal desktop dialog and sign XML or
 * Office content for a caller. SignXml switches on FileType: 1 signs one file named by path, 2
 * signs data carried in the request, 3 signs a folder, and any other value is refused. Each branch
 * writes Status and ErrorDetail back onto the request object that is returned. SignOffice looks
 * the certificate up by serial and signs base64 Office data, and in both signing actions caught
 * exceptions append ex.Message to ErrorDetail.
 */
using System;
using System.Web.Http;
using MelvaVex.Core.Sign;
using System.Security.Cryptography.X509Certificates;
using System.Web.Http.Cors;
using MelvaVex.Core.Certificate;
using MelvaVex.Host.Forms;
using System.Windows.Forms;

namespace MelvaVex.Host.Controller.Cyber
{
    /// <summary>
    /// Any origin, header and method may call these actions from a browser.
    /// </summary>
    [EnableCorsAttribute("*", "*", "*")]
    public class CyberTaxController : ApiController
    {
        /// <summary>
        /// Lấy chứng thư
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        [HttpGet]
        public MelvaVex.Host.Common.CertificateInfo GetCert(string Mst)
        {
            // Reply when the dialog is cancelled: an empty CertificateInfo.
            MelvaVex.Host.Common.CertificateInfo cerInfo = new MelvaVex.Host.Common.CertificateInfo();

            // Blocks the request until the user closes the dialog.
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
        /// Sign Xml
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        [HttpGet]
        public MelvaVex.Host.Common.Cyber.Tax_XmlSign SignXml([FromBody] MelvaVex.Host.Common.Cyber.Tax_XmlSign signinfo)
        {
            try
            {
                string errorDetail = "";

                // Built before FileType is checked, so a failing constructor reaches the catch
                // even for an unknown FileType.
                var xmlSign = new XmlSign(signinfo.CertSerial);

                // A null or empty NodeId falls back to ThongTinChiTiet, which is then passed as
                // the node id to every branch.
                if (signinfo?.NodeId == null || signinfo?.NodeId == "")
                {
                    signinfo.NodeId = "ThongTinChiTiet";
                }

                if (signinfo?.FileType == 1)
                {
                    if (signinfo?.FilePath != null)
                    {
                        signinfo.Status = MelvaVex.Host.Common.FileStatus.New;
                        // The returned save path replaces FilePathSave, and a null from the signer
                        // is read as failure on the next line.
                        signinfo.FilePathSave = xmlSign.SignLinkXmlFile(signinfo?.FilePath, signinfo.FilePathSave, signinfo.NodeId, ref errorDetail);
                        signinfo.Status = signinfo.FilePathSave != null ? MelvaVex.Host.Common.FileStatus.Signed : MelvaVex.Host.Common.FileStatus.Error;
                        // ErrorDetail is copied even on success, so it carries whatever the signer
                        // put into errorDetail.
                        signinfo.ErrorDetail = errorDetail;
                    }
                    else
                    {
                        signinfo.Status = MelvaVex.Host.Common.FileStatus.Error;
                        signinfo.ErrorDetail = "FilePath không được trống.";
                    }
                }
                else if (signinfo?.FileType == 2)
                {
                    if (signinfo?.FileData != null)
                    {
                        signinfo.Status = MelvaVex.Host.Common.FileStatus.New;
                        // The signed result overwrites FileData in place, so on failure the
                        // caller's original data is replaced by null.
                        signinfo.FileData = xmlSign.SignXmlFile(signinfo?.FileData, signinfo?.NodeId, ref errorDetail);
                        signinfo.Status = signinfo.FileData != null ? MelvaVex.Host.Common.FileStatus.Signed : MelvaVex.Host.Common.FileStatus.Error;
                        signinfo.ErrorDetail = errorDetail;
                    }
                    else
                    {
                        signinfo.Status = MelvaVex.Host.Common.FileStatus.Error;
                        signinfo.ErrorDetail = "FileData không được trống.";
                    }
                }
                else if (signinfo?.FileType == 3)
                {
                    // Only FilePath is tested here; an empty FilePathSave is handled after signing
                    // succeeds.
                    if (!string.IsNullOrEmpty(signinfo.FilePath))
                    {
                        signinfo.Status = MelvaVex.Host.Common.FileStatus.New;

                        // A return of 0 means success, and any other value is treated as an error
                        // carrying errorDetail.
                        if (xmlSign.SignFolderXml(signinfo?.FilePath, signinfo?.FilePathSave, signinfo?.NodeId, ref errorDetail) == 0)
                        {
                            signinfo.Status = MelvaVex.Host.Common.FileStatus.Signed;
                            // With no save path given, the reply reports FilePath as the save
                            // location.
                            if (string.IsNullOrEmpty(signinfo.FilePathSave))
                            {
                                signinfo.FilePathSave = signinfo.FilePath;
                            }
                        }
                        else
                        {
                            signinfo.Status = MelvaVex.Host.Common.FileStatus.Error;
                            signinfo.ErrorDetail = errorDetail;
                        }
                    }
                    else
                    {
                        signinfo.Status = MelvaVex.Host.Common.FileStatus.Error;
                        signinfo.ErrorDetail = "FilePath hoặc FilePathSave không được trống.";
                    }
                }
                else
                {
                    signinfo.Status = MelvaVex.Host.Common.FileStatus.Error;
                    // Any FileType other than 1, 2 or 3 ends here.
                    signinfo.ErrorDetail = "FileType chỉ nhận giá trị 1: FilePath(dạng link), 2: FileData(dạng base64). 3: FilePath(FolderPath)";
                }
            }
            catch (Exception ex)
            {
                signinfo.Status = MelvaVex.Host.Common.FileStatus.Error;
                // The exception message is appended, so the reply carries the cause.
                signinfo.ErrorDetail = "Exception khi ký dữ liệu: " + ex.Message;
            }

            return signinfo;
        }

        /// <summary>
        /// Sign Office
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        [HttpGet]
        public MelvaVex.Host.Common.Cyber.Tax_OfficeSign SignOffice([FromBody] MelvaVex.Host.Common.Cyber.Tax_OfficeSign signinfo)
        {
            try
            {
                string errorDetail = "";

                var signOffice = new OfficeSign();

                var cert = new X509Certificate2();
                // The certificate is resolved by serial before FileType is checked, so if the
                // lookup throws, every FileType ends in the catch.
                cert = DigitalCertificateInfo.GetCert(signinfo.CertSerial);

                if (signinfo?.FileType == 1)
                {
                }
                else if (signinfo?.FileType == 2)
                {
                    if (signinfo?.FileData != null)
                    {
                        signinfo.Status = MelvaVex.Host.Common.FileStatus.New;
                        // The signed base64 result replaces FileData in the reply.
                        signinfo.FileData = signOffice.SignOfficeBase64(signinfo.FileData, cert, ref errorDetail);
                        signinfo.Status = MelvaVex.Host.Common.FileStatus.Signed;
                    }
                    else
                    {
                        signinfo.Status = MelvaVex.Host.Common.FileStatus.Error;
                        signinfo.ErrorDetail = "FileData không được trống.";
                    }
                }
                else if (signinfo?.FileType == 3)
                {
                }
                else
                {
                    signinfo.Status = MelvaVex.Host.Common.FileStatus.Error;
                    // Same FileType rule as SignXml.
                    signinfo.ErrorDetail = "FileType chỉ nhận giá trị 1: FilePath(dạng link), 2: FileData(dạng base64). 3: FilePath(FolderPath)";
                }
            }
            catch (Exception ex)
            {
                signinfo.Status = MelvaVex.Host.Common.FileStatus.Error;
                // Appends the exception message, as SignXml does.
                signinfo.ErrorDetail = "Exception khi ký dữ liệu: " + ex.Message;
            }

            return signinfo;
        }
    }
}
