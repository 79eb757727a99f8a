namespace MelvaVex.Host.Common.Cyber
{
    /// <summary>
    /// Hàm định nghĩa Bill_PdfSign.
    /// </summary>
    public class Bill_PdfSign
    {
        /// <summary>
        /// Lấy hoặc gán dữ liệu file PDF.
        /// </summary>
        public string FileData { get; set; }
        /// <summary>
        /// Lấy hoặc gán số serial.
        /// </summary>
        public string CertSerial { get; set; }
        /// <summary>
        /// Kiểu ngày
        /// </summary>
        public string SignDate { get; set; }
        /// <summary>
        /// Tên hiển thị.
        /// </summary>
        public string FieldName { get; set; }
        /// <summary>
        /// Trang.
        /// </summary>
        public int Page { get; set; }
        /// <summary>
        /// PX.
        /// </summary>
        public int PX { get; set; }
        /// <summary>
        /// PY.
        /// </summary>
        public int PY { get; set; }
        /// <summary>
        /// PW.
        /// </summary>
        public int PW { get; set; }
        /// <summary>
        /// PH.
        /// </summary>
        public int PH { get; set; }
        /// <summary>
        /// Kiểu Ký.
        /// </summary>
        public int TypeSign { get; set; }
        /// <summary>
        /// Lấy hoặc gán dữ liệu file đã ký.
        /// </summary>
        public string FileDataSigned { get; set; }
        /// <summary>
        /// Lấy hoặc gán trạng thái.
        /// </summary>
        public int Status { get; set; }
        /// <summary>
        /// Lấy hoặc gán mã lỗi.
        /// </summary>
        public int ErrorCode { get; set; }
        /// <summary>
        /// Lấy hoặc gán chi tiết lỗi.
        /// </summary>
        public string ErrorDetail { get; set; }           
    }
}
