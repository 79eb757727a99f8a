using System;
using System.IO;

namespace MelvaVex.Host.Common.Cyber
{
    /// <summary>
    /// Định nghĩa hàm Tax_XmlSign.
    /// </summary>
    public class Tax_XmlSign
    {
        /// <summary>
        /// Lấy hoặc gán dữ liệu file XML (base64).
        /// </summary>
        public string FileData { get; set; }
        /// <summary>
        /// Lấy hoặc gán đường dẫn có sẵn file XML chưa ký.
        /// </summary>
        public string FilePath { get; set; }
        /// <summary>
        /// Lấy hoặc gán đường dẫn nơi lưu file XML đã ký.
        /// </summary>
        public string FilePathSave { get; set; }
        /// <summary>
        /// Lấy hoặc gán loại file.
        /// </summary>
        public int FileType { get; set; }
        /// <summary>
        /// Lấy hoặc gán số serial.
        /// </summary>
        public string CertSerial { get; set; }
        /// <summary>
        /// Lấy hoặc gán id nơi lưu chữ ký số
        /// </summary>
        public string NodeId { get; set; }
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

        /// <summary>
        /// Lưu.
        /// </summary>
        /// <param name="path"> Đường dẫn</param>
        /// <returns>true nếu lưu thành công.</returns>
        public bool Save(string path)
        {
            // This overwrites any existing file. Invalid base64 throws FormatException and a null
            // FileData throws, so failures surface as exceptions.
            File.WriteAllBytes(path, Convert.FromBase64String(this.FileData));
            // The method never returns false.
            return true;
        }

        /// <summary>
        /// Lưu.
        /// </summary>
        /// <returns>Đúng nếu lưu thành công.</returns>
        internal bool Save()
        {
            // A null FileData returns false without writing. An empty string still writes an empty
            // file.
            if (FileData != null)
            {
                // Only the file name of FilePathSave is kept, and its directory part is dropped.
                string filename = Path.GetFileName(Path.GetFileName(this.FilePathSave));
                // The date folder name is relative, so it resolves against the process's current
                // directory. The folder is made on the day's first save.
                string path = Path.Combine(DateTime.Now.ToString("yyyyMMdd") + "/" + filename);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                return this.Save(path);
            }
            return false;
        }
    }
}
