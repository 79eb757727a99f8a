using System;
using log4net;
using net.Pkcs11Admin;

namespace MelvaVex.Core.Certificate
{
    /// <summary>
    /// Dịch vụ liên quan tới thông tin cert
    /// </summary>
    public class Genarate
    {
        /// <summary>
        /// Genarate CSR with token
        /// </summary>
        /// <param name="pin">Password</param>
        /// <param name="typeToken">Type of token</param>
        /// <param name="keyLengh">Lengh key</param>
        /// <param name="serial">Seri token</param>
        /// <param name="uid">UID number</param>
        /// <param name="CN">CN</param>
        /// <param name="Org">Org</param>
        /// <param name="locality">locality</param>
        /// <param name="st">St</param>
        /// <param name="country">country</param>
        /// <param name="base64CSR">Content base64 CSR</param>
        /// <returns></returns>
        public int GenCSR(string pin, int typeToken, int keyLengh, string serial, string uid, string CN, string Org, string locality, string st, string country, out string base64CSR)
        {

            // The result code from the token library is passed back to the caller unchanged. Its
            // meaning is defined by that library.
            int iRes = 0;
            string _base64CSR = "";
            try
            {
                // The CSR text comes back through the out argument and is copied to the out
                // parameter only when the call returns normally.
                iRes = Pkcs11Admin.Instance.fPkcsGenCSR(pin, typeToken, keyLengh, serial, out _base64CSR, uid, CN, Org, locality, st, country);
                base64CSR = _base64CSR;

            }
            catch (Exception ex)
            {
                // Any failure is rethrown as a plain Exception whose message is the full text of
                // the original. The original exception type is lost, so callers cannot catch
                // specific types.
                throw new Exception(ex.ToString());
            }
            return iRes;
        }
        /// <summary>
        /// Genarate CSR with token reissue
        /// </summary>
        /// <param name="uid">Uid number</param>
        /// <param name="pin">Password</param>
        /// <param name="typeToken">Type of token</param>
        /// <param name="keyLengh">Lengh of key</param>
        /// <param name="serial">Serial of token</param>
        /// <param name="base64CSR">CSR of key</param>
        /// <param name="serialCert">serial of cert</param>
        /// <param name="CN">CN</param>
        /// <param name="Org">Org</param>
        /// <param name="locality">locality</param>
        /// <param name="st">St</param>
        /// <param name="country">country</param>
        /// <returns></returns>
        public int GenCSRReNew(string uid, string pin, int typeToken, int keyLengh, string serial, out string base64CSR, string serialCert, string CN, string Org, string locality, string st, string country)
        {

            int iRes = 0;
            string _base64CSR = "";
            try
            {
                // The argument order differs from GenCSR: uid comes first, and serialCert is
                // passed after the CSR output.
                iRes = Pkcs11Admin.Instance.fPkcsGenCSRReNew(uid, pin, typeToken, keyLengh, serial, out _base64CSR, serialCert, CN, Org, locality, st, country);
                base64CSR = _base64CSR;

            }
            catch (Exception ex)
            {
                // As in GenCSR, the original exception type is lost and only its text is kept.
                throw new Exception(ex.ToString());
            }
            return iRes;
        }
        /// <summary>
        /// Import cert for token
        /// </summary>
        /// <param name="pin">Password</param>
        /// <param name="typeToken">Type of token</param>
        /// <param name="serialToken">Serial of token</param>
        /// <param name="label">Label</param>
        /// <param name="base64Cert">Content base64 cert</param>
        /// <param name="ckID">Cert ID</param>
        /// <returns></returns>
        public int ImportCert(string pin, int typeToken, string serialToken, string label, string base64Cert, string ckID)
        {
            int iRes = 0;
            try
            {
                // The issued base64 certificate is written to the token under the given label and
                // ckID, and the library's result code is returned.
                iRes = Pkcs11Admin.Instance.fPkcsInstallNewCert(pin, typeToken, serialToken, label, base64Cert, ckID);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString());
            }
            return iRes;
        }
    }
}
