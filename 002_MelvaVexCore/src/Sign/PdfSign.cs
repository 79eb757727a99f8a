/*
 * Signs a PDF given as Base64 with the supplied certificate through the PDF signing library and
 * returns the signed PDF as Base64. It sets up a visible PAdES signature with SHA-256 on one page,
 * at a rectangle built from pageX, pageY, pageW and pageH. The signature carries text, a date and
 * an optional image, and is applied to a named field or without one. Failures return null and set
 * message; a success leaves message untouched.
 */
using System;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using FCA.Sign.Pdf;
using log4net;

namespace MelvaVex.Core.Sign
{
    public class PdfSign
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(PdfSign).Name);
        public string SignPdfBase64(string fileData, X509Certificate2 x509, string textSignature, string fieldName, string signDate, string base64Images,
                    int typeImage, string urlTimstamp, int page, int pageX, int pageY, int pageW, int pageH, ref string message)
        {
            // A null certificate returns null at once, with message set but nothing logged.
            if (x509 != null)
            {
                try
                {
                    byte[] bytes = Convert.FromBase64String(fileData);
                    PdfSignatureProd signer = new PdfSignatureProd();
                    signer.LoadPdfDocument(bytes);
                    signer.SignatureByteBlockSize = 200480;
                    signer.DigitalSignatureCertificate = x509;

                    // set signature font
                    signer.FontFile = "font\\times.ttf";
                    // set signature text
                    signer.SignatureText = textSignature;
                    // set page number for displaying the signature
                    signer.SignaturePage = page;
                    //set signature will appear on all pages
                    signer.SignatureAppearsOnAllPages = false;

                    // set adanced signature position options
                    signer.SignatureAdvancedPosition = new Rectangle(pageX, pageY, pageW, pageH);

                    // signDate must match dd-MM-yyyy HH:mm:ss exactly, otherwise ParseExact throws
                    // and the catch returns null. With no date given, the current time is
                    // formatted and parsed back, so the date keeps whole seconds only. That time
                    // is also appended to the signature text, which does not happen when a date is
                    // supplied.
                    if (!string.IsNullOrEmpty(signDate))
                    {
                        signer.SignatureDate = DateTime.ParseExact(signDate, "dd-MM-yyyy HH:mm:ss", null);
                    }
                    else
                    {
                        string now = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss");
                        signer.SignatureDate = DateTime.ParseExact(now, "dd-MM-yyyy HH:mm:ss", null);

                        signer.SignatureText += signer.SignatureDate.ToString("dd-MM-yyyy HH:mm:ss");
                    }

                    // set signature image style (optional)
                    if (!string.IsNullOrEmpty(base64Images) && typeImage != 2)
                    {
                        // typeImage 2 means no image even when one is supplied. Values 0 and 1
                        // choose the image type; any other value stores the image but leaves the
                        // type as the signer already had it.
                        var imageSign = Convert.FromBase64String(base64Images);
                        signer.SignatureImage = imageSign;
                        if (typeImage == 0)
                            signer.SignatureImageType = SignatureImageType.ExternalLink;
                        if (typeImage == 1)
                            signer.SignatureImageType = SignatureImageType.SignatureImage;
                    }
                    // select hash algorithm SHA256
                    signer.HashAlgorithm = FCA.Sign.Common.HashAlgorithm.SHA256;

                    signer.SignatureStandard = PdfSignatureStandard.Pades;

                    string signbase64 = string.Empty;
                    // A non-empty fieldName signs into that field; otherwise the overload without
                    // a field is used.
                    if (!string.IsNullOrEmpty(fieldName))
                    {
                        signbase64 = Convert.ToBase64String(signer.ApplyDigitalSignature(fieldName));
                    }
                    else
                    {
                        signbase64 = Convert.ToBase64String(signer.ApplyDigitalSignature());
                    }
                    return signbase64;
                }
                catch (Exception ex)
                {
                    // Any exception, including bad Base64 in the data or image and a malformed
                    // date, is logged and turned into a null result with message set.
                    message = "Lỗi trong quá trình ký. Vui lòng thử lại";
                    _logger.Error("Sign PDF error: " + ex);
                    return null;
                }
            }
            else
            {
                message = "Không tìm thấy chứng thư số. Vui lòng kiểm tra lại";
                return null;
            }
        }
    }
}
