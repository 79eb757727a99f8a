/*
 * Holds an office file as Base64 text with its paths, type, certificate serial and status fields,
 * and writes the decoded bytes to disk. Save(path) decodes and writes, and the parameterless Save
 * builds a timestamped name from FilePath and calls Save(path), so saving needs FileData set
 * first.
 */
using System;
using System.IO;


namespace MelvaVex.Host.Common.Cyber {
    public class Tax_OfficeSign {
        private string fileData;
        private string filePath;
        private string filePathSave;
        private int fileType;
        private string certSerial;
        private int status;
        private int errorCode;
        private string errorDetail;

        public string FileData {
            get {
                return this.fileData;
            }
            set {
                this.fileData = value;
            }
        }
        public string FilePath {
            get {
                return this.filePath;
            }
            set {
                this.filePath = value;
            }
        }
        /// <summary>
        /// Đường dẫn lưu file
        /// </summary>
        public string FilePathSave {
            get {
                return this.filePathSave;
            }
            set {
                this.filePathSave = value;
            }
        }
        public int FileType {
            get {
                return this.fileType;
            }
            set {
                this.fileType = value;
            }
        }
        public string CertSerial {
            get {
                return this.certSerial;
            }
            set {
                this.certSerial = value;
            }
        }
        public int Status {
            get {
                return this.status;
            }
            set {
                this.status = value;
            }
        }
        public int ErrorCode {
            get {
                return this.errorCode;
            }
            set {
                this.errorCode = value;
            }
        }
        public string ErrorDetail {
            get {
                return this.errorDetail;
            }
            set {
                this.errorDetail = value;
            }
        }

        /// <summary>
        /// Overwrites any existing file at path; a null FileData throws ArgumentNullException and
        /// bad Base64 throws FormatException, both propagating, so true is the only value returned.
        /// </summary>
        public bool Save(string path) {
            File.WriteAllBytes(path, Convert.FromBase64String(FileData));
            return true;
        }
        /// <summary>
        /// Returns false without writing anything when FileData is null.
        /// </summary>
        internal bool Save() {
            if (this.FileData != null) {
                string fileName = Path.GetFileName(Path.GetFileName(this.FilePath));
                // With one argument Combine returns it unchanged, so the file lands in the current
                // directory as twelve timestamp digits, an underscore and the file name, such as a
                // FilePath ending in a.docx giving yyyyMMddHHmm_a.docx; a second save in the same
                // minute overwrites it.
                string savePath = Path.Combine(
                    DateTime.Now.ToString("yyyyMMddHHmm") + "_" + fileName);
                return this.Save(savePath);
            }
            return false;
        }
    }
}
