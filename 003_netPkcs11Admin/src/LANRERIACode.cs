namespace net.Pkcs11Admin
{
    /// <summary>
    /// Mã kết quả của các hàm Pkcs11Admin. MelvaVex.Host đọc đúng các giá trị này.
    /// </summary>
    public static class LANRERIACode
    {
        public const int SUCCESS = 100;
        public const int RONG_SERIAL = 1001;
        public const int GENERAL_ERROR = 1003;
        public const int MK_MAT_KHAU_SAI = 1004;
        public const int TOKEN_IS_UNPLUGED = 1008;
        public const int SERIALSECRT_LA = 1009;
        public const int PKCS_11_ERROR = 1010;
        public const int SINH_PKCS10_RONG = 1011;
        public const int PROVIDER_VERSION_IS_INVALID = 1012;
    }

    /// <summary>
    /// Loại USB Token: số trong tên là mã loại.
    /// </summary>
    public static class TypeToken
    {
        public const int EID_101_3NBCA_V2008 = 101;
        public const int NEWTEL_203_UTN_32bit = 203;
        public const int NEWTEL_204_VToken_32bit = 204;
        public const int USBTOKEN_205_Setting_ePass_Token_32bit = 205;
        public const int USBTOKEN_206_Setting_eToken_32bit = 206;
        public const int USBTOKEN_209_Setting_eToken_64bit = 209;
        public const int GEMALTO_2051_64bit = 2051;
    }

    public static class SubStringSymbol
    {
        public const string Chung = ";";
        public const string Cat = " ";
    }

    public static class FormatDate
    {
        public const string FORMAT_01 = "dd/MM/yyyy";
    }
}
