namespace MelvaVex.Host.Common.Cyber {
    /// <summary>
    ///Input
    ///</summary>
    public class CRM_PdfSign {
        /// <summary>
        /// Same fields as PdfSignInfo, so any change to that contract needs to be made in both
        /// classes.
        /// </summary>
        private string fileData;
        private string mST;
        private string certSerial;
        private string signDate;
        private string fieldName;
        private int page;
        private int pX;
        private int pY;
        private int pW;
        private int pH;
        /// <summary>
        /// Passed on as a number; nothing here limits which values are allowed.
        /// </summary>
        private int typeSign;
        private string fileDataSigned;
        /// <summary>
        /// Holds the FileStatus values: 1 new, 2 signed, 3 error. The default of 0 matches none of
        /// them.
        /// </summary>
        private int status;
        private int errorCode;
        private string errorDetail;
        /// <summary>
        /// Holds the signer certificate as base64 so the caller can show it or check it.
        /// </summary>
        private string base64Certificate;
        /// <summary>
        /// Base64 PDF file data
        /// </summary>
        public string FileData {
            get {
                return this.fileData;
            }
            set {
                this.fileData = value;
            }
        }
        /// <summary>
        /// MST Company
        /// </summary>
        public string MST {
            get {
                return this.mST;
            }
            set {
                this.mST = value;
            }
        }
        /// <summary>
        /// Cert Serial Number
        /// </summary>
        public string CertSerial {
            get {
                return this.certSerial;
            }
            set {
                this.certSerial = value;
            }
        }
        /// <summary>
        /// Sign Date
        /// </summary>
        public string SignDate {
            get {
                return this.signDate;
            }
            set {
                this.signDate = value;
            }
        }
        /// <summary>
        /// Name of signatue field
        /// </summary>
        public string FieldName {
            get {
                return this.fieldName;
            }
            set {
                this.fieldName = value;
            }
        }
        /// <summary>
        /// Page to display sign
        /// </summary>
        public int Page {
            get {
                return this.page;
            }
            set {
                this.page = value;
            }
        }
        /// <summary>
        /// X coordinate of sign block
        /// </summary>
        public int PX {
            get {
                return this.pX;
            }
            set {
                this.pX = value;
            }
        }
        /// <summary>
        /// Y coordinate of sign block
        /// </summary>
        public int PY {
            get {
                return this.pY;
            }
            set {
                this.pY = value;
            }
        }
        /// <summary>
        /// Width of sign block
        /// </summary>
        public int PW {
            get {
                return this.pW;
            }
            set {
                this.pW = value;
            }
        }
        /// <summary>
        /// Height of ssign block
        /// </summary>
        public int PH {
            get {
                return this.pH;
            }
            set {
                this.pH = value;
            }
        }
        /// <summary>
        /// Sign type
        /// </summary>
        public int TypeSign {
            get {
                return this.typeSign;
            }
            set {
                this.typeSign = value;
            }
        }
        /// <summary>
        /// Base64 of the signed PDF, which stays empty unless Status is signed.
        /// </summary>
        public string FileDataSigned {
            get {
                return this.fileDataSigned;
            }
            set {
                this.fileDataSigned = value;
            }
        }
        /// <summary>
        /// Sign Result
        ///NEW: 1
        ///SIGNED: 2
        /// Error: 3
        /// </summary>
        public int Status {
            get {
                return this.status;
            }
            set {
                this.status = value;
            }
        }
        /// <summary>
        /// Error code if fail
        /// </summary>
        public int ErrorCode {
            get {
                return this.errorCode;
            }
            set {
                this.errorCode = value;
            }
        }
        /// <summary>
        /// Error detail if fail
        /// </summary>
        public string ErrorDetail {
            get {
                return this.errorDetail;
            }
            set {
                this.errorDetail = value;
            }
        }
        /// <summary>
        /// Base64 Certificate
        /// </summary>
        public string Base64Certificate {
            get {
                return this.base64Certificate;
            }
            set {
                this.base64Certificate = value;
            }
        }

    }
}
