/*
 * Exposes Web API actions that work with a hardware token, through the SmartCard, Genarate and
 * RevokeCert helpers, and with the local certificate store. The actions read token info, generate
 * new and renewal certificate requests, import an issued certificate, clear a token, and list or
 * pick certificates. Each token action builds a fresh result object and calls one helper. It then
 * maps the helper's integer status to a Code and a ResultMessage text and logs through the shared
 * class logger. Most actions catch every exception and report Code 101; GetCertAll and
 * GetCertStore have no handler. Apart from that static logger, no state is kept between requests.
 */
using MelvaVex.Core.Certificate;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Web.Http;
using System.Web.Http.Cors;
using MelvaVex.Host.Common;
using MelvaVex.Host.Forms;
using MelvaVex.Host.Helpers;
using System.Windows.Forms;

namespace MelvaVex.Host.Controller
{
    /// <summary>
    /// Accepts cross-origin calls from any origin, with any header and any method, so browser pages
    /// on other hosts can reach these local actions.
    /// </summary>
    [EnableCors("*", "*", "*")]
    public class CertificateController : ApiController
    {
        private static readonly log4net.ILog _logger = LogManager.GetLogger(typeof(CertificateController));
        /// <summary>
        /// Reads the inserted token's type and serial. It turns the helper's status into one of
        /// four codes: 100 on success, 102 when the helper reports 1007, 103 for any other status,
        /// and 101 when an exception is thrown.
        /// </summary>
        [AcceptVerbs(@"GET", @"POST")]
        [HttpPost]
        public TokenInfo GetTokenVersion()
        {
            TokenInfo token = new TokenInfo();
            try
            {
                int Status;
                // The helper returns the info as text and its status through the out parameter;
                // the text is only parsed when the status is 100.
                string s = new SmartCard().GetInfoToken(out Status);
                if (Status == 100)
                {
                    // The info is read as semicolon-separated fields: the first must be an integer
                    // type code and the second is the serial. For example, "3;AB12" gives TypeCode
                    // 3 and SerialNumber "AB12". A non-numeric first field or a missing second
                    // field throws, and the catch below turns that into Code 101.
                    string[] arr = s.Split(';');
                    // neu tra ve ket qua
                    token.TypeCode = Int32.Parse(arr[0].ToString());
                    token.SerialNumber = arr[1];
                    token.Code = 100;
                    token.Message = ResultMessage.S_100_SUCCESS;
                    string strjs = JsonConvert.SerializeObject(token);
                    _logger.Info(ResultMessage.S_100_SUCCESS + strjs);
                }
                else if (Status == 1007)
                {
                    // Helper status 1007 is reported to the caller as 102, not passed through, so
                    // callers see a different code space than the helper's.
                    token.Code = 102;
                    token.Message = ResultMessage.E_102_DEVICE_NOT_FOUND;
                    _logger.Info(ResultMessage.E_102_DEVICE_NOT_FOUND);
                }
                else
                {
                    token.Code = 103;
                    token.Message = ResultMessage.E_103_SMARTCARD_OTHER_ERROR;
                    _logger.Info(ResultMessage.E_103_SMARTCARD_OTHER_ERROR);
                }
            }
            catch (Exception ex)
            {
                // Unlike the other actions, the message here is the full exception text, stack
                // trace included, while only the short message is logged.
                token.Code = 101;
                token.Message = ex.ToString();
                _logger.Error(ResultMessage.ERR_TOKEN + ex.Message.ToString());
            }
            return token;
        }
        /// <summary>
        /// Asks the token helper to create a key pair and a certificate request from the posted
        /// subject fields. Helper codes 1000 to 1004 and 1006 to 1008 are returned as-is with a
        /// matching message. Any other code is treated as success and overwritten with 100 once the
        /// output has been split. A null body throws on the first field access and comes back as
        /// Code 101.
        /// </summary>
        [AcceptVerbsAttribute("GET", "POST")]
        [HttpPost]
        public CSRData GenCSR([FromBody] CSRData dataForm)
        {
            CSRData result = new CSRData();
            try
            {
                Genarate gen = new Genarate();
                string stringResult = "";
                // The result text comes back through the out parameter and is read only after all
                // the listed error codes have been ruled out.
                int re = gen.GenCSR(dataForm.Pin,
                        dataForm.TypeToken,
                        dataForm.KeyLength,
                        dataForm.Serial,
                        dataForm.Uid,
                        dataForm.CN,
                        dataForm.Org,
                        dataForm.Locality,
                        dataForm.ST,
                        dataForm.Country,
                        out stringResult);
                result.Code = re;
                // Each branch keeps Code equal to the helper's value and returns early, so the
                // parsing below never sees these codes. Code 1005 has no branch and falls through
                // to parsing.
                if (re == 1000)
                {
                    result.Message = ResultMessage.E_1000_USER_DA_CO_CERTIFICATE;
                    return result;
                }
                else if (re == 1001)
                {
                    result.Message = ResultMessage.E_1001_SERIAL_KHONG_DUNG;
                    return result;
                }
                else if (re == 1002)
                {
                    result.Message = ResultMessage.E_1002_SERIAL_THIET_BI_NAY_DA_CO_CERTIFICATE;
                    return result;
                }
                else if (re == 1003)
                {
                    result.Message = ResultMessage.E_1003_HAVE_OTHER_ERROR;
                    return result;
                }
                else if (re == 1004)
                {
                    result.Message = ResultMessage.E_1004_PIN_CODE_INCORRECT;
                    return result;
                }
                else if (re == 1006)
                {
                    result.Message = ResultMessage.E_1006_PIN_CODE_LOCKED;
                    return result;
                }
                else if (re == 1007)
                {
                    result.Message = ResultMessage.E_1007_UID_ERROR;
                    return result;
                }
                else if (re == 1008)
                {
                    result.Message = ResultMessage.E_1008_DEVICE_NOT_FOUND;
                    return result;
                }
                // The success output is read as "base64 request,key id". Text without a comma
                // makes arr[1] throw, which the catch reports as 101.
                string[] arr = stringResult.Split(',');
                result.Base64CSR = arr[0].ToString();
                result.CKID = arr[1].ToString();
                // Overwrites the helper's code, so callers see 100 for every code that reached
                // this point.
                result.Code = 100;
                result.Message = ResultMessage.S_100_SUCCESS;
                _logger.Info(ResultMessage.S_100_SUCCESS + result.Code.ToString());
                return result;
            }
            catch (Exception ex)
            {
                // Only the short exception message goes to the caller, unlike GetTokenVersion.
                result.Code = 101;
                result.Message = ex.Message.ToString();
                _logger.Error(ResultMessage.E_1100_GENERATE_CSR + ex.Message.ToString());
                return result;
            }
        }
        /// <summary>
        /// Tạo yêu cầu gia hạn chứng thư số
        /// </summary>
        /// <param name="dataForm"></param>
        /// <returns></returns>
        [HttpPost]
        [AcceptVerbs("GET", "POST")]
        public CSRData GenCSRReNew([FromBody] CSRData dataForm)
        {
            CSRData result = new CSRData();
            try
            {
                Genarate gen = new Genarate();
                string stringResult = "";
                // The helper takes its arguments in a different order from GenCSR, with the out
                // parameter in the middle. Mixing the two signatures up would pass wrong fields
                // without a compile error wherever the types match. SerialCert is upper-cased
                // before the call, so a null SerialCert throws and is reported as 101.
                int re = gen.GenCSRReNew(dataForm.Uid, dataForm.Pin, dataForm.TypeToken, dataForm.KeyLength, dataForm.Serial, out stringResult, dataForm.SerialCert.ToUpper(), dataForm.CN, dataForm.Org, dataForm.Locality, dataForm.ST, dataForm.Country);
                result.Code = re;
                if (re == 1000)
                {
                    result.Message = ResultMessage.E_1000_USER_DA_CO_CERTIFICATE;
                    return result;
                }
                else if (re == 1001)
                {
                    result.Message = ResultMessage.E_1001_SERIAL_KHONG_DUNG;
                    return result;
                }
                else if (re == 1002)
                {
                    result.Message = ResultMessage.E_1002_SERIAL_THIET_BI_NAY_DA_CO_CERTIFICATE;
                    return result;
                }
                else if (re == 1003)
                {
                    result.Message = ResultMessage.E_1003_HAVE_OTHER_ERROR;
                    return result;
                }
                else if (re == 1004)
                {
                    result.Message = ResultMessage.E_1004_PIN_CODE_INCORRECT;
                    return result;
                }
                else if (re == 1006)
                {
                    result.Message = ResultMessage.E_1006_PIN_CODE_LOCKED;
                    return result;
                }
                else if (re == 1007)
                {
                    result.Message = ResultMessage.E_1007_UID_ERROR;
                    return result;
                }
                else if (re == 1008)
                {
                    result.Message = ResultMessage.E_1008_DEVICE_NOT_FOUND;
                    return result;
                }
                else if (re == 1009)
                {
                    result.Message = ResultMessage.E_1009_SERIAL_HET_HAN;
                    return result;
                }
                // Same "request,key id" split as GenCSR. Beyond GenCSR's codes, 1009 is also
                // treated as an error here.
                string[] arr = stringResult.Split(',');
                result.Base64CSR = arr[0].ToString();
                result.CKID = arr[1].ToString();
                result.Code = 100;
                result.Message = ResultMessage.S_100_SUCCESS;
                _logger.Info(ResultMessage.S_100_SUCCESS + result.Code.ToString());
                return result;
            }
            catch (Exception ex)
            {
                // Any failure, including a missing second field in the output, ends up here as
                // Code 101.
                result.Code = 101;
                result.Message = ex.Message.ToString();
                _logger.Error(ResultMessage.E_1100_GENERATE_CSR + ex.Message.ToString());
                return result;
            }
        }
        /// <summary>
        /// Cài đặt chứng thư số
        /// </summary>
        /// <param name="dataForm"></param>
        /// <returns></returns>
        [AcceptVerbsAttribute("GET", "POST")]
        [HttpPost]
        public ImportCert InstallCert([FromBody] ImportCert dataForm)
        {
            ImportCert result = new ImportCert();
            try
            {
                Genarate gen = new Genarate();
                InfoCert infocert = new InfoCert();

                // The posted certificate is decoded before anything is written to the token. Bad
                // base64 or unreadable certificate bytes throw here and are reported as 101, with
                // the token untouched.
                X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(dataForm.Base64Cert));
                string commonName = cert.GetNameInfo(X509NameType.SimpleName, false);
                string subject = cert.Subject;

                // The common name taken from the certificate's subject is passed with the raw
                // base64 and the key id from the earlier request so the helper can store the
                // certificate on the token.
                int number = gen.ImportCert(dataForm.Pin, dataForm.TypeToken, dataForm.SerialToken, commonName, dataForm.Base64Cert, dataForm.Ckid);
                _logger.Info(ResultMessage.I_100_IMPORT_CERT + number.ToString());
                result.Code = number;
                // Only 100 counts as success. Any other helper value is returned as the Code with
                // the generic import-failed message, and the certificate details stay empty.
                if (number == 100)
                {
                    result.CertSerialNumber = cert.SerialNumber;
                    // Dates are first written as fixed yyyyMMddHHmmss text and then handed to
                    // ConvertData for the display form, so the input to that helper does not
                    // depend on the current culture.
                    result.CertStart = ConvertData.ConvertStringToDDMMYY(cert.NotBefore.ToString("yyyyMMddHHmmss"));
                    result.CertEnd = ConvertData.ConvertStringToDDMMYY(cert.NotAfter.ToString("yyyyMMddHHmmss"));
                    result.SubjectDN = subject;
                    result.Message = ResultMessage.S_100_SUCCESS;
                }
                else
                {
                    result.Message = ResultMessage.E_107_IMPORT_CERT;
                }
                // Both the success and failure results are logged in full as JSON.
                string strjs = JsonConvert.SerializeObject(result);
                _logger.Info(ResultMessage.I_400_IMPORT_CERT_RETURN_RESULT + strjs.ToString());
                return result;
            }
            catch (Exception ex)
            {
                // Exceptions get the same message as a helper failure, so callers can tell them
                // apart only by Code 101.
                result.Code = 101;
                result.Message = ResultMessage.E_107_IMPORT_CERT;
                _logger.Error(ResultMessage.E_107_IMPORT_CERT + ex.Message.ToString());
                return result;
            }
        }
        /// <summary>
        /// Lay danh sach cert trong CSDL
        /// </summary>
        /// <param name="Mst"></param>
        /// <returns></returns>
        [HttpPost]
        [AcceptVerbs("GET", "POST")]
        public List<CertificateInfo> GetCert(string Mst)
        {
            List<CertificateInfo> li = new List<CertificateInfo>();
            try
            {
                _ = new X509Certificate2Collection();
                X509Certificate2Enumerator enumerator = DigitalCertificate.GetCertificatesFromStore(false, Mst).GetEnumerator();
                while (enumerator.MoveNext())
                {
                    X509Certificate2 i = enumerator.Current;
                    // Base64 holds the DER export of the public certificate only; the private key
                    // is never exported. IssuedBy is the issuer's full distinguished name.
                    CertificateInfo c = new CertificateInfo
                    {
                        Serial = i.SerialNumber,
                        CN = i.GetNameInfo(X509NameType.SimpleName, false),
                        IssuedBy = i.Issuer,
                        ValidFrom = i.NotBefore.ToString(),
                        ValidTo = i.NotAfter.ToString(),
                        Base64 = Convert.ToBase64String(i.Export(X509ContentType.Cert))
                    };
                    InfoCert f = new InfoCert();
                    // The UID is read by a fresh InfoCert for each certificate.
                    c.UID = f.GetUID(i);
                    li.Add(c);
                }
                return li;
            }
            catch (Exception ex)
            {
                // Failures are only logged; callers cannot tell an error from an empty or short
                // list.
                _logger.Error(ResultMessage.W_100_GETLIST_CERT_RA + ex.Message.ToString());
                return li;
            }
        }
        /// <summary>
        /// Lay danh sach cert co trong TOKEN
        /// </summary>
        /// <param name="Mst"></param>
        /// <returns></returns>
        [AcceptVerbsAttribute("GET", "POST")]
        [HttpPost]
        public List<CertificateInfo> GetTokenCert(string Mst)
        {
            List<CertificateInfo> li = new List<CertificateInfo>();
            try
            {
                _ = new X509Certificate2Collection();
                // Builds exactly the same list from the same store query as GetCert, with the same
                // partial-list behaviour on error.
                X509Certificate2Enumerator enumerator = DigitalCertificate.GetCertificatesFromStore(false, Mst).GetEnumerator();
                while (enumerator.MoveNext())
                {
                    X509Certificate2 i = enumerator.Current;
                    CertificateInfo c = new CertificateInfo
                    {
                        Serial = i.SerialNumber,
                        CN = i.GetNameInfo(X509NameType.SimpleName, false),
                        IssuedBy = i.Issuer,
                        ValidFrom = i.NotBefore.ToString(),
                        ValidTo = i.NotAfter.ToString(),
                        Base64 = Convert.ToBase64String(i.Export(X509ContentType.Cert))
                    };
                    InfoCert f = new InfoCert();
                    c.UID = f.GetUID(i);
                    li.Add(c);
                }
                return li;
            }
            catch (Exception ex)
            {
                _logger.Error(ResultMessage.W_100_GETLIST_CERT_RA + ex.Message.ToString());
                return li;
            }
        }
        /// <summary>
        /// Lay thong tin chung thu so 
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        [AcceptVerbs("GET", "POST")]
        public CertificateInfo GetCertAll()
        {
            string mst = string.Empty;
            CertificateInfo result = new CertificateInfo();
            // Opens a modal Windows Forms picker on the host machine with an empty Mst. The HTTP
            // request does not return until the user closes the dialog.
            frm_SelectCert form = new frm_SelectCert(mst)
            {
                Cert = new CertificateInfo()
            };
            using (form)
            {
                // Only an OK close takes the picked certificate; cancelling or closing the dialog
                // returns an empty CertificateInfo.
                if (form.ShowDialog() == DialogResult.OK)
                {
                    CertificateInfo model = form.Cert;
                    result = model;
                }
            }
            return result;
        }

        /// <summary>
        /// Xoa cert khoi token
        /// </summary>
        /// <param name="dataForm"></param>
        /// <returns></returns>
        [AcceptVerbs("GET", "POST")]
        [HttpPost]
        public Result CleanCertAll([FromBody] ImportCert dataForm)
        {
            Result result = new Result();
            try
            {
                RevokeCert gen = new RevokeCert();
                // The helper's integer result is returned unchanged as Code, and Message stays
                // unset on this path.
                int stringResult = gen.CleanCertAll(dataForm.Pin, dataForm.TypeToken, dataForm.SerialToken);
                result.Code = stringResult;
                _logger.Info(ResultMessage.Action_CLEANCERT + result.Code.ToString());
                return result;
            }
            catch (Exception ex)
            {
                // Code 101 with the exception message prefixed by the generic error text.
                result.Code = 101;
                result.Message = ResultMessage.Error + ex.Message;
                _logger.Error(ResultMessage.Action_CLEANCERT + ex.Message.ToString());
                return result;
            }
        }
        /// <summary>
        /// Returns the certificates from DigitalCertificateInfo.GetListCert as a JSON string built
        /// here. Nothing is caught, so an exception from the store or from serialisation reaches
        /// the Web API pipeline.
        /// </summary>
        [HttpPost]
        [AcceptVerbs("GET", "POST")]
        public string GetCertStore()
        {
            string rs = string.Empty;
            _ = new List<X509Certificate2>();
            List<X509Certificate2> ls = DigitalCertificateInfo.GetListCert();
            List<CertificateInfoRA> list = new List<CertificateInfoRA>();
            // Row numbers start at 0 because of the post-increment: the first certificate gets STT
            // "0" and the second "1".
            int stt = 0;
            // Display the properties 
            foreach (X509Certificate2 object1 in ls)
            {
                // IssuedBy here is the issuer's simple name, read with the issuer flag set to
                // true. GetCert uses the full issuer DN instead, so the two lists format this
                // field differently.
                CertificateInfoRA strItem = new CertificateInfoRA
                {
                    STT = stt++.ToString(),
                    Serial = object1.SerialNumber,
                    CN = object1.GetNameInfo(X509NameType.SimpleName, false),
                    IssuedBy = object1.GetNameInfo(X509NameType.SimpleName, true),
                    ValidFrom = object1.NotBefore.ToString(),
                    ValidTo = object1.NotAfter.ToString()
                };
                list.Add(strItem);
            }
            // The whole list is logged as JSON on every call.
            rs = JsonConvert.SerializeObject(list);
            _logger.Info(ResultMessage.W_100_GETLIST_CERT_RA + rs.ToString());
            return rs;
        }
    }
}
