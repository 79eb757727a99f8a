/*
 * Pairs an int Code and a Message with a Data string in a plain mutable object; Data is a single
 * string, so any structured payload must be encoded as text by the code that fills it.
 */
namespace MelvaVex.Host.Common {
    public class Result {
        private int code;
        private string message;
        private string data;

        public int Code {
            get {
                return this.code;
            }
            set {
                this.code = value;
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
        public string Data {
            get {
                return this.data;
            }
            set {
                this.data = value;
            }
        }
    }
}
