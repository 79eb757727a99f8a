using System;

namespace MelvaVex.Host.Common
{
    /// <summary>
    /// Certificate details returned by the GetCert endpoints. Every field is plain text, including
    /// the validity dates. Code and Message carry a result code and its text.
    /// </summary>
    public class CertificateInfo
    {
        /// <summary>
        /// Số thứ tự
        /// </summary>
        private string stt;
        public string STT
        {
            get { return stt; }
            set { stt = value; }
        }

        /// <summary>
        /// Số serial
        /// </summary>
        private string serial;
        public string Serial
        {
            get { return serial; }
            set { serial = value; }
        }

        /// <summary>
        /// Tổ chức
        /// </summary>
        private string cn;
        public string CN
        {
            get { return cn; }
            set { cn = value; }
        }

        /// <summary>
        /// Nhà cung cấp
        /// </summary>
        private string issuedBy;
        public string IssuedBy
        {
            get { return issuedBy; }
            set { issuedBy = value; }
        }

        /// <summary>
        /// Có hiệu lực từ ngày
        /// </summary>
        private string validFrom;
        public string ValidFrom
        {
            get { return validFrom; }
            set { validFrom = value; }
        }

        /// <summary>
        /// Có hiệu lực đến ngày
        /// </summary>
        private string validTo;
        public string ValidTo
        {
            get { return validTo; }
            set { validTo = value; }
        }

        /// <summary>
        /// Base64
        /// </summary>
        private string base64;
        public string Base64
        {
            get { return base64; }
            set { base64 = value; }
        }

        /// <summary>
        /// SerialToken
        /// </summary>
        private string serialtoken;
        public string SerialToken
        {
            get { return serialtoken; }
            set { serialtoken = value; }
        }

        /// <summary>
        /// UID
        /// </summary>
        private string uid;
        public string UID
        {
            get { return uid; }
            set { uid = value; }
        }

        /// <summary>
        /// Mã lỗi
        /// </summary>
        private int code;
        /// <summary>
        /// Defaults to 0 on a new instance. A GetCert call whose dialog is not confirmed returns
        /// this default with every string field null.
        /// </summary>
        public int Code
        {
            get { return code; }
            set { code = value; }
        }


        /// <summary>
        /// Chi tiết lỗi
        /// </summary>
        private string message;
        public string Message
        {
            get { return message; }
            set { message = value; }
        }
    }

    public class CertificateInfoList
    {
    }

    /// <summary>
    /// Carries the same identity and validity fields as CertificateInfo, without Base64,
    /// SerialToken, UID, Code or Message.
    /// </summary>
    public class CertificateInfoRA
    {
        /// <summary>
        /// Số thứ tự
        /// </summary>
        private string stt;
        public string STT
        {
            get { return stt; }
            set { stt = value; }
        }

        /// <summary>
        /// Số serial
        /// </summary>
        private string serial;
        public string Serial
        {
            get { return serial; }
            set { serial = value; }
        }

        /// <summary>
        /// Tổ chức
        /// </summary>
        private string cn;
        public string CN
        {
            get { return cn; }
            set { cn = value; }
        }

        /// <summary>
        /// Nhà cung cấp
        /// </summary>
        private string issuedBy;
        public string IssuedBy
        {
            get { return issuedBy; }
            set { issuedBy = value; }
        }

        /// <summary>
        /// Có hiệu lực từ ngày
        /// </summary>
        private string validFrom;
        public string ValidFrom
        {
            get { return validFrom; }
            set { validFrom = value; }
        }

        /// <summary>
        /// Có hiệu lực đến ngày
        /// </summary>
        private string validTo;
        public string ValidTo
        {
            get { return validTo; }
            set { validTo = value; }
        }
    }

    /// <summary>
    /// Text conversions between date formats.
    /// </summary>
    public class ConvertData
    {
        /// <summary>
        /// Đổi định dạng ngày tháng từ chuỗi
        /// </summary>
        /// <param name="time"></param>
        /// <returns></returns>
        public static string ConvertStringToDDMMYY(string time)
        {
            // Input must be exactly 14 digits in yyyyMMddHHmmss order. Anything else throws
            // FormatException, and null throws ArgumentNullException. The time part is dropped, so
            // "20240315093000" becomes 15/03/2024.
            var dtvalue = DateTime.ParseExact(time, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
            // The "/" in this pattern is the current culture's date separator, not a literal
            // slash.
            return dtvalue.ToString("dd/MM/yyyy");
        }
    }
}
