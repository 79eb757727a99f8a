using System;
using log4net;
using net.Pkcs11Admin;
namespace MelvaVex.Core.Certificate
{
    /// <summary>
    /// Dịch vụ liên quan tới thông tin cert
    /// </summary>
    public class RevokeCert
    {

        /// <summary>
        /// Clean Cert ID when Enroll false
        /// </summary>
        /// <param name="pin">Password</param>
        /// <param name="typeToken">Type of token</param>
        /// <param name="serialToken">Serial of token</param>
        /// <returns></returns>       
        public int CleanCertAll(string pin, int typeToken, string serialToken)
        {
            int iRes = 0;
            try
            {
                // Removes draft keys from the token, for use after enrolment fails. The token is
                // chosen by type and serial, and the library's result code is returned.
                iRes = Pkcs11Admin.Instance.fPkcsClearnDraft(pin, typeToken, serialToken);
            }
            catch (Exception ex)
            {
                // The original exception type is discarded and only its text is kept.
                throw new Exception(ex.ToString());
            }
            return iRes;
        }

    }
}
