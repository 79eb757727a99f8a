using System;
using log4net;
using net.Pkcs11Admin;

namespace MelvaVex.Core.Certificate
{
    /// <summary>
    /// Dịch vụ liên quan tới thông tin token
    /// </summary>
    public class SmartCard
    {
        /// <summary>
        /// Get information of token
        /// </summary>
        /// <param name="iResult">result</param>
        /// <returns></returns>
        public string GetInfoToken(out int iResult)
        {
            string serial = "";
            try
            {
                // iResult is an out parameter, so it must be assigned on every normal return path.
                iResult = 0;

                iResult = Pkcs11Admin.Instance.fPkcsSerialToken(out serial);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString());
            }
            // The serial is left as an empty string if the library does not fill it, so check
            // iResult as well.
            return serial;
        }
    }
}
