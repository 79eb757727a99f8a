using System;

namespace net.Pkcs11Admin
{
    /// <summary>
    /// Đường dẫn driver PKCS#11 của từng hãng trên Windows. Một biến môi trường cùng tên với
    /// trường thay đường dẫn đó (ví dụ SIGNITURE_eToken_64bit trỏ tới module SoftHSM2).
    /// </summary>
    public static class Pkcs11LibraryPath
    {
        public static readonly string _3NBCA_V2008 = Get("_3NBCA_V2008", @"C:\Windows\System32\3nbca_p11.dll");
        public static readonly string NEWTEL_UTN_32bit = Get("NEWTEL_UTN_32bit", @"C:\Windows\SysWOW64\newtel_utn_p11.dll");
        public static readonly string NEWTEL_VToken_32bit = Get("NEWTEL_VToken_32bit", @"C:\Windows\SysWOW64\newtel_vtoken_p11.dll");
        public static readonly string SIGNITURE_EPASS_32bit = Get("SIGNITURE_EPASS_32bit", @"C:\Windows\SysWOW64\ngp11v211.dll");
        public static readonly string GEMALTO_64bit = Get("GEMALTO_64bit", @"C:\Windows\System32\IDPrimePKCS1164.dll");
        public static readonly string SIGNITURE_eToken_32bit = Get("SIGNITURE_eToken_32bit", @"C:\Windows\SysWOW64\eTPKCS11.dll");
        public static readonly string SIGNITURE_eToken_64bit = Get("SIGNITURE_eToken_64bit", @"C:\Windows\System32\eTPKCS11.dll");

        private static string Get(string name, string windowsPath)
        {
            return Environment.GetEnvironmentVariable(name) ?? windowsPath;
        }
    }

    /// <summary>
    /// Phiên bản driver tối thiểu.
    /// </summary>
    public static class Pkcs11LibraryVersion
    {
        public const string NEWTEL_VToken_32bit = "1.0.0.0";
        public const string SIGNITURE = "2.1.0";
        public const string GEMALTO_1 = "10.0.0.0";
        public const string GEMALTO_2 = "9.0.0.0";
    }

    public partial class Pkcs11Admin
    {
        // Biến môi trường của PKCS#11 logger và pkcs11wrapper (LoadLibrary khi bật ghi log).
        private const string PKCS11_LIBRARY_PATH_ENV_VAR = "PKCS11_LOGGER_LIBRARY_PATH";
        private const string PKCS11_LOGGER_LOG_FILE_ENV_VAR = "PKCS11_LOGGER_LOG_FILE_PATH";
        private const string PKCS11_LOGGER_LOGGER_PATH_ENV_VAR = "PKCS11_LOGGER_LOGGER_PATH";
        private const string PKCS11WRAPPER_IMPLEMENTATION_TARGET_PATH_ENV_VAR = "PKCS11WRAPPER_IMPLEMENTATION_TARGET_PATH";
        private const string PKCS11WRAPPER_LOG_FILE_PATH_ENV_VAR = "PKCS11WRAPPER_LOG_FILE_PATH";
        private const string PKCS11_LOGGER_32_LIBRARY = "pkcs11-logger-x86.dll";
    }
}
