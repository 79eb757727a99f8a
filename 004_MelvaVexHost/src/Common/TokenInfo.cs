/*
 * Holds a code, a type number, a serial string and a message for one token in a plain mutable
 * object with direct get/set properties and no checks.
 */
using System;

namespace MelvaVex.Host.Common {
    public class TokenInfo {
        private int code;
        /// <summary>
        /// Both ints start at 0 and both strings at null until a caller sets them.
        /// </summary>
        private int typeCode;
        private string serialNumber;
        private string message;
        public int Code {
            get {
                return this.code;
            }
            set {
                this.code = value;
            }
        }
        public int TypeCode {
            get {
                return this.typeCode;
            }
            set {
                this.typeCode = value;
            }
        }
        public string SerialNumber {
            get {
                return this.serialNumber;
            }
            set {
                this.serialNumber = value;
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
