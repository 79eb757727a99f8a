/*
 * Carries XML text, a certificate serial, a sign date, two tag strings and a status with a message
 * for one XML signing exchange, as direct get/set properties with no logic. The date is kept as a
 * string, so its format is whatever the caller writes.
 */
namespace MelvaVex.Host.Common.Cyber {
    public class BHXH_XmlSign {
        private string certSerial;
        private string xmlData;
        private string signDate;
        private string tagSign;
        private string tagSignName;
        /// <summary>
        /// Status is a bare int: FileStatus defines 1, 2 and 3 as new, signed and error, but
        /// nothing here ties this field to those values or rejects others.
        /// </summary>
        private int status;
        private string message;

        public string CertSerial {
            get {
                return this.certSerial;
            }
            set {
                this.certSerial = value;
            }
        }
        public string XmlData {
            get {
                return this.xmlData;
            }
            set {
                this.xmlData = value;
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
        public string TagSign {
            get {
                return this.tagSign;
            }
            set {
                this.tagSign = value;
            }
        }
        public string TagSignName {
            get {
                return this.tagSignName;
            }
            set {
                this.tagSignName = value;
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
