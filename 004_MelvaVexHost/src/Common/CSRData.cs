/*
 * Carries the values of one CSR exchange in a single mutable object. Each property is a direct
 * get/set over its private field, with no checks or conversion, so the object holds whatever a
 * caller last wrote and can be filled and read in any order. Nothing is computed here; the class
 * only moves data between the code that fills it and the code that reads it.
 */
namespace MelvaVex.Host.Common {
    /// <summary>
    /// A new instance starts with every string null and every int 0, so an unset KeyLength,
    /// TypeToken or Code reads as 0 and cannot be told apart from an explicit 0.
    /// </summary>
    public class CSRData {
        /// <summary>
        /// The PIN is held as an ordinary string for as long as the object lives, and the Pin
        /// getter returns it to any caller.
        /// </summary>
        private string pin;
        private int keyLength;
        private int typeToken;
        private string serial;
        private string serialCert;
        private string uid;
        private string cN;
        private string org;
        private string locality;
        private string st;
        private string country;
        /// <summary>
        /// Code is a bare int with no named values in this class; the meaning of each number is set
        /// by the code that fills it.
        /// </summary>
        private int code;
        /// <summary>
        /// Whatever text is assigned is stored as is; nothing here checks that it is valid Base64
        /// or decodes it.
        /// </summary>
        private string base64CSR;

        private string ckid;
        private string message;
        public string Pin {
            get {
                return this.pin;
            }
            set {
                this.pin = value;
            }
        }
        public int KeyLength {
            get {
                return this.keyLength;
            }
            set {
                this.keyLength = value;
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
        public string Serial {
            get {
                return this.serial;
            }
            set {
                this.serial = value;
            }
        }
        public string SerialCert {
            get {
                return this.serialCert;
            }
            set {
                this.serialCert = value;
            }
        }
        public string Uid {
            get {
                return this.uid;
            }
            set {
                this.uid = value;
            }
        }
        public string CN {
            get {
                return this.cN;
            }
            set {
                this.cN = value;
            }
        }
        public string Org {
            get {
                return this.org;
            }
            set {
                this.org = value;
            }
        }
        public string Locality {
            get {
                return this.locality;
            }
            set {
                this.locality = value;
            }
        }
        public string ST {
            get {
                return this.st;
            }
            set {
                this.st = value;
            }
        }
        public string Country {
            get {
                return this.country;
            }
            set {
                this.country = value;
            }
        }        
        public int Code {
            get {
                return this.code;
            }
            set {
                this.code = value;
            }
        }
        public string Base64CSR {
            get {
                return this.base64CSR;
            }
            set {
                this.base64CSR = value;
            }
        }
        public string CKID {
            get {
                return this.ckid;
            }
            set {
                this.ckid = value;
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
    }
}
