/*
 * Describes one PDF signing job in a mutable object: the document as Base64 text, a signer serial
 * and date, a signature field name, the page and box where the signature is placed, a sign type,
 * the signed result, and status and error values. Every property is a direct get/set with no
 * checks, and the class has the same sixteen fields and properties as CRM_PdfSign, so values map
 * one to one by name.
 */
namespace MelvaVex.Host.Common {
    public class PdfSignInfo {
        private string fileData;
        private string mST;
        private string certSerial;
        /// <summary>
        /// SignDate is a string, so its format is whatever the caller writes and nothing parses it
        /// here.
        /// </summary>
        private string signDate;
        private string fieldName;
        /// <summary>
        /// Page and the PX, PY, PW and PH box values are stored as given: nothing checks that Page
        /// is positive or that width and height are nonzero, and an unset one reads 0.
        /// </summary>
        private int page;
        private int pX;
        private int pY;
        private int pW;
        private int pH;
        /// <summary>
        /// TypeSign is a bare int with no named values in this class.
        /// </summary>
        private int typeSign;
        /// <summary>
        /// FileDataSigned is kept apart from FileData, so the input document stays readable after a
        /// signed copy is stored.
        /// </summary>
        private string fileDataSigned;
        /// <summary>
        /// CRM_PdfSign documents Status 1, 2 and 3 as new, signed and error, matching FileStatus;
        /// this class stores any int without checking.
        /// </summary>
        private int status;
        private int errorCode;
        /// <summary>
        /// ErrorCode and ErrorDetail are set independently of Status, so nothing clears them when
        /// Status changes.
        /// </summary>
        private string errorDetail;
        private string base64Certificate;
        public string FileData {
            get {
                return this.fileData;
            }
            set {
                this.fileData = value;
            }
        }
        public string MST {
            get {
                return this.mST;
            }
            set {
                this.mST = value;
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
        public string SignDate {
            get {
                return this.signDate;
            }
            set {
                this.signDate = value;
            }
        }
        public string FieldName {
            get {
                return this.fieldName;
            }
            set {
                this.fieldName = value;
            }
        }
        public int Page {
            get {
                return this.page;
            }
            set {
                this.page = value;
            }
        }
        public int PX {
            get {
                return this.pX;
            }
            set {
                this.pX = value;
            }
        }
        public int PY {
            get {
                return this.pY;
            }
            set {
                this.pY = value;
            }
        }
        public int PW {
            get {
                return this.pW;
            }
            set {
                this.pW = value;
            }
        }
        public int PH {
            get {
                return this.pH;
            }
            set {
                this.pH = value;
            }
        }
        public int TypeSign {
            get {
                return this.typeSign;
            }
            set {
                this.typeSign = value;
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
