namespace MelvaVex.Host
{
    /// <summary>
    /// Thông điệp trả về và ghi log của các controller.
    /// </summary>
    public static class ResultMessage
    {
        public const string S_100_SUCCESS = "Thành công";
        public const string E_102_DEVICE_NOT_FOUND = "Không tìm thấy thiết bị";
        public const string E_103_SMARTCARD_OTHER_ERROR = "Thiết bị gặp lỗi khác";
        public const string E_107_IMPORT_CERT = "Lỗi cài đặt chứng thư số";
        public const string E_1000_USER_DA_CO_CERTIFICATE = "Người dùng đã có chứng thư số";
        public const string E_1001_SERIAL_KHONG_DUNG = "Serial thiết bị không đúng";
        public const string E_1002_SERIAL_THIET_BI_NAY_DA_CO_CERTIFICATE = "Thiết bị có serial này đã có chứng thư số";
        public const string E_1003_HAVE_OTHER_ERROR = "Có lỗi khác";
        public const string E_1004_PIN_CODE_INCORRECT = "Mã PIN không đúng";
        public const string E_1006_PIN_CODE_LOCKED = "Mã PIN đã bị khóa";
        public const string E_1007_UID_ERROR = "Lỗi UID: thiết bị đã có chứng thư số";
        public const string E_1008_DEVICE_NOT_FOUND = "Không tìm thấy thiết bị";
        public const string E_1009_SERIAL_HET_HAN = "Serial chứng thư số không đúng hoặc đã hết hạn";
        public const string E_1100_GENERATE_CSR = "Lỗi sinh yêu cầu chứng thư số (CSR): ";
        public const string I_100_IMPORT_CERT = "Cài đặt chứng thư số, mã kết quả: ";
        public const string I_400_IMPORT_CERT_RETURN_RESULT = "Kết quả cài đặt chứng thư số: ";
        public const string Action_CLEANCERT = "Xóa khóa và chứng thư nháp trên thiết bị: ";
        public const string Error = "Lỗi: ";
        public const string W_100_GETLIST_CERT_RA = "Danh sách chứng thư số trong kho: ";
        public const string SignPDF = "Lỗi ký PDF: ";
        public const string SignOffice = "Lỗi ký Office: ";
        public const string ERR_TOKEN = "Lỗi thiết bị: ";
    }
}
