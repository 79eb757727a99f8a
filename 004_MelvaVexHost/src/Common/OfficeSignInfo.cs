/*
 * Holds an office file as Base64 text together with its paths, type, certificate serial, status
 * fields and a separate signed copy, and writes the decoded FileData to disk. Save(path) does the
 * decode and write, and the parameterless Save derives a timestamped name from FilePath before
 * calling Save(path).
 */
using System;
using System.IO;

namespace MelvaVex.Host.Common {
    public class OfficeSignInfo {
        private string fileData;
        private string filePath;
        private string filePathSave;
        private int fileType;
        private string certSerial;
        private int status;
        private int errorCode;
        private string errorDetail;
        /// <summary>
        /// FileDataSigned is separate from FileData, and both Save methods write only FileData,
        /// never this field.
        /// </summary>
        private string fileDataSigned;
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
        public string FileDataSigned {
            get {
                return this.fileDataSigned;
            }
            set {
                this.fileDataSigned = value;
            }
        }
        
        /// <summary>
        /// Overwrites any existing file at path; a null FileData throws ArgumentNullException and
        /// invalid Base64 throws FormatException, both reaching the caller, so true is the only
        /// value it returns.
        /// </summary>
        public bool Save(string path) {
            File.WriteAllBytes(path, Convert.FromBase64String(FileData));
            return true;
        }
        /// <summary>
        /// Returns false, writing nothing, when FileData is null.
        /// </summary>
        internal bool Save() {
            if (this.FileData != null) {
                // GetFileName strips any folders, so a FilePath ending in docs\a.docx contributes
                // only a.docx; a null FilePath yields null, leaving just the timestamp and
                // underscore as the name.
                string fileName = Path.GetFileName(Path.GetFileName(this.FilePath));
                // With one argument Combine returns it unchanged, so the file goes to the
                // process's current directory, under a name like 202401012130_a.docx.
                string savePath = Path.Combine(
                    DateTime.Now.ToString("yyyyMMddHHmm") + "_" + fileName);
                return this.Save(savePath);
            }
            return false;
        }
    }
}
