namespace MelvaVex.Host.Common.Cyber
{
    /// <summary>
    /// Định nghĩa hàm Bill_XmlSign.
    /// </summary>
    public  class Bill_XmlSign
    {
        /// <summary>
        /// Lấy hoặc gán số serial.
        /// </summary>
        public string CertSerial { get; set; }
        /// <summary>
        /// Lấy hoặc gán dữ liệu XML.
        /// </summary>
        public string XmlData { get; set; }
        /// <summary>
        /// Lấy hoặc gán ngày ký.
        /// </summary>
        public string SignDate { get; set; }
        /// <summary>
        /// Lấy hoặc gán kiểu ID.
        /// </summary>
        public int TypeID { get; set; }
        /// <summary>
        /// Lấy hoặc gán trạng thái.
        /// </summary>
        public int Status { get; set; }
        /// <summary>
        /// Lấy hoặc gán kết quả lỗi.
        /// </summary>
        public string Message { get; set; }
    }
}
