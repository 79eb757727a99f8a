namespace net.Pkcs11Admin.Configuration
{
    /// <summary>
    /// Cấu hình của Pkcs11Admin (chưa có mục nào được đọc).
    /// </summary>
    public class Pkcs11AdminConfig
    {
    }
}
