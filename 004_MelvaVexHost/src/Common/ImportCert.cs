/*
 * Carries the values of one certificate import in a mutable object: token and PIN settings, the
 * certificate as Base64 text, and separate string details beside it, with a code and a message.
 * Every property is a direct get/set over its field, with no validation or parsing, so the object
 * holds exactly what callers wrote.
 */
namespace MelvaVex.Host.Common {
    public class ImportCert {
        /// <summary>
        /// Code starts at 0 and, like TypeToken, has no named values in this class.
        /// </summary>
        private int code;
        /// <summary>
        /// As in CSRData, the PIN is held as a plain string for the object's lifetime.
        /// </summary>
        private string pin;
        private int typeToken;
        private string serialToken;
        /// <summary>
        /// Base64Cert and the separate serial, dates and SubjectDN are set independently, so
        /// nothing keeps them consistent with one another.
        /// </summary>
        private string base64Cert;
        private string certSerialNumber;
        /// <summary>
        /// CertStart and CertEnd are strings, not dates, so no format or order between them is
        /// enforced; comparing them needs parsing by the caller.
        /// </summary>
        private string certStart;
        private string certEnd;
        private string pagkageCode;
        private string subjectDN;
        private string message;
        private string ckid;
        public int Code {
            get {
                return this.code;
            }
            set {
                this.code = value;
            }
        }
        public string Pin {
            get {
                return this.pin;
            }
            set {
                this.pin = value;
            }
        }
        public int TypeToken {
            get {
                return this.typeToken;
            }
            set {
                this.typeToken = value;
            }
        }
        public string SerialToken {
            get {
                return this.serialToken;
            }
            set {
                this.serialToken = value;
            }
        }
        public string Base64Cert {
            get {
                return this.base64Cert;
            }
            set {
                this.base64Cert = value;
            }
        }
        public string CertSerialNumber {
            get {
                return this.certSerialNumber;
            }
            set {
                this.certSerialNumber = value;
            }
        }
        public string CertStart {
            get {
                return this.certStart;
            }
            set {
                this.certStart = value;
            }
        }
        public string CertEnd {
            get {
                return this.certEnd;
            }
            set {
                this.certEnd = value;
            }
        }
        public string PagkageCode {
            get {
                return this.pagkageCode;
            }
            set {
                this.pagkageCode = value;
            }
        }
        public string SubjectDN {
            get {
                return this.subjectDN;
            }
            set {
                this.subjectDN = value;
            }
        }
        public string Message {
            get {
                return this.message;
            }
            set {
                this.message = value;
            }
        }
        public string Ckid {
            get {
                return this.ckid;
            }
            set {
                this.ckid = value;
            }
        }
    }
}
