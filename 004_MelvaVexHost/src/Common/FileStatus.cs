/*
 * Status numbers for a file: new 1, signed 2, error 3.
 */
namespace MelvaVex.Host.Common {
    public class FileStatus {
        public static int New = 1;
        public static int Signed = 2;
        public static int Error = 3;
    }
}
