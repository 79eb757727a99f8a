/*
 * Drives a PKCS#11 USB token through one loaded Pkcs11Library. Each public f-method loads a
 * library file, stores Library.Slots[0] in _selectedSlot, checks that a token is present and hands
 * off to a private helper that logs in with the PIN and works on that slot. Reading methods probe
 * the known library paths in a fixed order and stop at the first one whose slot 0 holds a token;
 * changing methods load only the path that matches the caller's iTypeToken. Results come back as
 * integer codes or as text joined with SubStringSymbol.Chung, and exceptions are logged and turned
 * into GENERAL_ERROR. A request made by fPkcsGenCSR returns a CKA_ID that fPkcsInstallNewCert
 * later needs to store the issued certificate beside its keys.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using log4net;

#endregion Using Directives

namespace net.Pkcs11Admin
{
    /// <summary>
    /// Một class để quản lý thiết bị USB Token. Sử dụng class này chúng ta
    /// có thể thêm khóa/ cert/ lấy serialUSB/chữ ký
    /// </summary>
    public partial class Pkcs11Admin : IDisposable
    {
        /// <summary>
        /// Biến lưu thông tin debug logger
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Set by the first Dispose(bool) call; later calls, including one from the finalizer, then
        /// do nothing, so this path disposes Library at most once.
        /// </summary>
        private bool _disposed = false;
        /// <summary>
        /// The slot every private helper works on. Each public f-method assigns Library.Slots[0]
        /// right after LoadLibrary, so only the first slot of the loaded library is ever used, and
        /// a helper called without that assignment would act on whatever slot an earlier call left
        /// here. Because this is shared instance state, two calls on the same instance must not run
        /// at the same time.
        /// </summary>
        private Pkcs11Slot _selectedSlot = null;

        /// <summary>
        /// This field and the four below hold the arguments of the last LoadLibrary call that got
        /// past construction, so ReloadLibrary can repeat it; they are written only after the new
        /// Pkcs11Library was built, so a load that throws leaves the previous values in place.
        /// </summary>
        private string _pkcs11Library = null;
        private string _pkcs11Logger = null;

        /// <summary>
        /// Stored as null whenever logging was disabled, because LoadLibrary clears its logFile
        /// argument in that branch before saving it.
        /// </summary>
        private string _logFile = null;
        private bool _enableLogging = false;
        private bool _overwriteLogFile = false;

        /// <summary>
        /// Shared instance created when the type is first used; the public constructor still allows
        /// separate instances, each with its own library and selected slot.
        /// </summary>
        public static readonly Pkcs11Admin Instance = new Pkcs11Admin();

        #region Constructor & Destructor

        /// <summary>
        /// Creates an object with no library loaded; LoadLibrary, or a public f-method that calls
        /// it, must run before Library or ReloadLibrary can be used.
        /// </summary>
        public Pkcs11Admin()
        {
        }

        /// <summary>
        /// Releases the loaded library, then tells the garbage collector to skip the finalizer,
        /// since nothing is left for it to release.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose(true) comes from Dispose() and may release Library; Dispose(false) comes from
        /// the finalizer, where other managed objects may already have been finalized, so it only
        /// sets the flag. A derived class overriding this should call the base method.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                //dispose managed resources
                if (disposing)
                {
                    // Library is null before the first LoadLibrary and after a load whose
                    // Pkcs11Library constructor threw, so the check is needed on both paths.
                    if (null != Library)
                    {
                        Library.Dispose(); Library = null;
                    }
                }
                //dispose unmanaged resources
                _disposed = true;
            }
        }

        /// <summary>
        /// Runs only for objects that were never disposed; it passes false so the managed Library
        /// is not touched here.
        /// </summary>
        ~Pkcs11Admin()
        {
            Dispose(false);
        }

        #endregion Constructor & Destructor

        public Configuration.Pkcs11AdminConfig Config { get; private set; }

        /// <summary>
        /// The currently loaded PKCS#11 library; replaced by every LoadLibrary call, set to null on
        /// disposal, and the source of the slot each public method works on.
        /// </summary>
        public Pkcs11Library Library { get; private set; }

        /// <summary>
        /// Replaces the current library with one loaded from pkcs11Library. Arguments are checked
        /// before the old library is disposed, so a call that throws ArgumentNullException leaves
        /// the current library loaded. With logging enabled, the log file and logger path are
        /// mandatory, the paths are published as process environment variables before the new
        /// library is constructed, and pkcs11Logger goes to the constructor; with logging disabled
        /// no variable is set and null is passed. Every public f-method in this class calls it with
        /// logging disabled.
        /// </summary>
        public void LoadLibrary(string pkcs11Library, string pkcs11Logger, string logFile, bool enableLogging, bool overwriteLogFile)
        {
            // string.IsNullOrEmpty treats an empty path like null, so both raise
            // ArgumentNullException naming pkcs11Library.
            if (string.IsNullOrEmpty(pkcs11Library))
                throw new ArgumentNullException("pkcs11Library");
            if (enableLogging)
            {
                if (string.IsNullOrEmpty(logFile))
                    throw new ArgumentNullException("logFile");
                if (string.IsNullOrEmpty(pkcs11Logger))
                    throw new ArgumentNullException("pkcs11Logger");
            }
            // Clean previously loaded library
            if (null != Library)
            {
                // The old library is disposed and cleared before the new one is built; if the
                // Pkcs11Library constructor then throws, Library stays null and ReloadLibrary
                // refuses to run until a later load succeeds.
                Library.Dispose(); Library = null;
            }
            // Prepare new library
            if (enableLogging)
            {
                // Remove old log file
                if (overwriteLogFile && File.Exists(logFile))
                    File.Delete(logFile);
                // Setup environment for PKCS#11 library logger
                Environment.SetEnvironmentVariable(PKCS11_LIBRARY_PATH_ENV_VAR, pkcs11Library);
                // These variables are set for the whole process and must be in place before the
                // Pkcs11Library below is constructed; the logger library path always comes from
                // PKCS11_LOGGER_32_LIBRARY.
                Environment.SetEnvironmentVariable(PKCS11_LOGGER_LOG_FILE_ENV_VAR, logFile);
                Environment.SetEnvironmentVariable(PKCS11_LOGGER_LOGGER_PATH_ENV_VAR, PKCS11_LOGGER_32_LIBRARY);
                // Setup environment for pkcs11wrapper
                Environment.SetEnvironmentVariable(PKCS11WRAPPER_IMPLEMENTATION_TARGET_PATH_ENV_VAR, pkcs11Library);
                Environment.SetEnvironmentVariable(PKCS11WRAPPER_LOG_FILE_PATH_ENV_VAR, logFile);

                Library = new Pkcs11Library(pkcs11Library, pkcs11Logger);
            }
            else
            {
                // Clearing logFile here makes the stored _logFile null, so a later ReloadLibrary
                // repeats the same load without logging.
                logFile = null;
                Library = new Pkcs11Library(pkcs11Library, null);
            }
            _pkcs11Library = pkcs11Library;
            _enableLogging = enableLogging;
            _logFile = logFile;
            _overwriteLogFile = overwriteLogFile;
            _pkcs11Logger = pkcs11Logger;
        }

        /// <summary>
        /// Disposes and rebuilds the library from the stored arguments. It only works after a
        /// LoadLibrary that got past construction; before that, or after a load whose constructor
        /// threw, it raises a plain Exception. _selectedSlot still refers to a slot taken from the
        /// library disposed here, so callers must take Library.Slots again before using a slot.
        /// </summary>
        public void ReloadLibrary()
        {
            if (null == Library)
                throw new Exception("Library not loaded yet.");
            // Replays the stored arguments unchanged, so the same file and logging settings apply;
            // with logging and _overwriteLogFile both on, the log file is deleted again on each
            // reload.
            LoadLibrary(_pkcs11Library, _pkcs11Logger, _logFile, _enableLogging, _overwriteLogFile);
        }

        #region Method support CERT/USBTOKEN_LANRERIA

        /// <summary>
        /// Hàm lấy thông tin loại Token, SerialNo Token, SerialNumber, ngày bắt đầu, ngày kết thúc,
        /// số hợp đồng, PKCS10, Base64Cert, CKID của Cert đó
        /// </summary>
        /// <returns>Trả về info. Nếu có lỗi ==> info là mã lỗi, tra code trong LANRERIACode.cs</returns>
        public string fPkcsGetInfo(string userpin)
        {
            // Probes seven library paths in a fixed order: for each file that exists, the library
            // is loaded, slot 0 is selected and, if a token is present, getInfo builds the reply
            // and the goto skips the remaining probes. A library whose slot 0 has no token stays
            // loaded until the next existing path replaces it, and is still loaded on return if
            // none follows. When no probe finds a token the reply is the literal code 1003 as
            // text.
            try
            {
                string info = "";
                int fCode = LANRERIACode.SUCCESS;
                // The first probe that finds a token wins; if tokens are visible through several
                // installed libraries, the earlier path decides the reported token type.
                if (File.Exists(Pkcs11LibraryPath._3NBCA_V2008))
                {
                    LoadLibrary(Pkcs11LibraryPath._3NBCA_V2008, null, null, false, false);
                    // Slots[0] is taken without checking how many slots the library reports; an
                    // exception here ends the whole probe in the catch below instead of moving on
                    // to the next path.
                    _selectedSlot = Library.Slots[0];
                    // Token presence comes from the slot information, so no PIN is needed to
                    // choose the library; the PIN is first used inside getInfo.
                    if (_selectedSlot.SlotInfo.TokenPresent)
                    {
                        // getInfo receives the TypeToken constant that belongs to this library,
                        // and writes it as the first field of the reply.
                        info = getInfo(TypeToken.EID_101_3NBCA_V2008, userpin);
                        goto valdelin;
                    }
                }
                if (File.Exists(Pkcs11LibraryPath.NEWTEL_UTN_32bit))
                {
                    LoadLibrary(Pkcs11LibraryPath.NEWTEL_UTN_32bit, null, null, false, false);
                    _selectedSlot = Library.Slots[0];
                    if (_selectedSlot.SlotInfo.TokenPresent)
                    {
                        info = getInfo(TypeToken.NEWTEL_203_UTN_32bit, userpin);
                        goto valdelin;
                    }
                }
                if (File.Exists(Pkcs11LibraryPath.NEWTEL_VToken_32bit))
                {
                    LoadLibrary(Pkcs11LibraryPath.NEWTEL_VToken_32bit, null, null, false, false);
                    _selectedSlot = Library.Slots[0];
                    if (_selectedSlot.SlotInfo.TokenPresent)
                    {
                        info = getInfo(TypeToken.NEWTEL_204_VToken_32bit, userpin);
                        goto valdelin;
                    }
                }
                if (File.Exists(Pkcs11LibraryPath.SIGNITURE_EPASS_32bit))
                {
                    LoadLibrary(Pkcs11LibraryPath.SIGNITURE_EPASS_32bit, null, null, false, false);
                    _selectedSlot = Library.Slots[0];
                    if (_selectedSlot.SlotInfo.TokenPresent)
                    {
                        info = getInfo(TypeToken.USBTOKEN_205_Setting_ePass_Token_32bit, userpin);
                        goto valdelin;
                    }
                }
                if (File.Exists(Pkcs11LibraryPath.GEMALTO_64bit))
                {
                    LoadLibrary(Pkcs11LibraryPath.GEMALTO_64bit, null, null, false, false);
                    _selectedSlot = Library.Slots[0];
                    if (_selectedSlot.SlotInfo.TokenPresent)
                    {
                        info = getInfo(TypeToken.GEMALTO_2051_64bit, userpin);
                        goto valdelin;
                    }
                }
                if (File.Exists(Pkcs11LibraryPath.SIGNITURE_eToken_32bit))
                {
                    LoadLibrary(Pkcs11LibraryPath.SIGNITURE_eToken_32bit, null, null, false, false);
                    _selectedSlot = Library.Slots[0];
                    if (_selectedSlot.SlotInfo.TokenPresent)
                    {
                        info = getInfo(TypeToken.USBTOKEN_206_Setting_eToken_32bit, userpin);
                        goto valdelin;
                    }
                }
                if (File.Exists(Pkcs11LibraryPath.SIGNITURE_eToken_64bit))
                {
                    LoadLibrary(Pkcs11LibraryPath.SIGNITURE_eToken_64bit, null, null, false, false);
                    _selectedSlot = Library.Slots[0];
                    if (_selectedSlot.SlotInfo.TokenPresent)
                    {
                        info = getInfo(TypeToken.USBTOKEN_209_Setting_eToken_64bit, userpin);
                        goto valdelin;
                    }
                }
                // The code travels in the same string channel as real data, so callers can tell a
                // code from an info reply only by its content.
                fCode = 1003;
                info = fCode.ToString();
                // Every successful probe jumps here with info already set; falling through arrives
                // with the 1003 text.
                valdelin:
                return info;
            }
            catch (Exception ex)
            {
                // Any exception, including one from LoadLibrary or from reading the slots, is
                // logged and replaced by the GENERAL_ERROR code as text; the caller never sees the
                // exception itself.
                logger.Error(ex);
                return LANRERIACode.GENERAL_ERROR.ToString();
            }
        }
        /// <summary>
        /// Hàm lấy Base64 của Cert trên Token
        /// </summary>
        /// <returns>Trả về info là Base64 của Cert.
        /// Nếu có lỗi ==> info là mã lỗi, tra code trong LANRERIACode.cs </returns>
        public string fPkcsGetBase64Info(string userpin)
        {
            // Same probing scheme as fPkcsGetInfo but in reverse order, starting from the last
            // path fPkcsGetInfo tries, so when tokens are visible through more than one library
            // the two methods can report different tokens. The reply is only the Base64
            // certificate from getInfoBase64, a helper code as text, or 1003 as text when no
            // library finds a token.
            try
            {
                string info = "";
                int fCode = LANRERIACode.SUCCESS;


                if (File.Exists(Pkcs11LibraryPath.SIGNITURE_eToken_64bit))
                {
                    LoadLibrary(Pkcs11LibraryPath.SIGNITURE_eToken_64bit, null, null, false, false);
                    _selectedSlot = Library.Slots[0];
                    if (_selectedSlot.SlotInfo.TokenPresent)
                    {
                        info = getInfoBase64(TypeToken.USBTOKEN_209_Setting_eToken_64bit, userpin);
                        goto valdelin;
                    }
                }
                if (File.Exists(Pkcs11LibraryPath.SIGNITURE_eToken_32bit))
                {
                    LoadLibrary(Pkcs11LibraryPath.SIGNITURE_eToken_32bit, null, null, false, false);
                    _selectedSlot = Library.Slots[0];
                    if (_selectedSlot.SlotInfo.TokenPresent)
                    {
                        info = getInfoBase64(TypeToken.USBTOKEN_206_Setting_eToken_32bit, userpin);
                        goto valdelin;
                    }
                }
                if (File.Exists(Pkcs11LibraryPath.GEMALTO_64bit))
                {
                    LoadLibrary(Pkcs11LibraryPath.GEMALTO_64bit, null, null, false, false);
                    _selectedSlot = Library.Slots[0];
                    if (_selectedSlot.SlotInfo.TokenPresent)
                    {
                        info = getInfoBase64(TypeToken.GEMALTO_2051_64bit, userpin);
                        goto valdelin;
                    }
                }
                if (File.Exists(Pkcs11LibraryPath.SIGNITURE_EPASS_32bit))
                {
                    LoadLibrary(Pkcs11LibraryPath.SIGNITURE_EPASS_32bit, null, null, false, false);
                    _selectedSlot = Library.Slots[0];
                    if (_selectedSlot.SlotInfo.TokenPresent)
                    {
                        info = getInfoBase64(TypeToken.USBTOKEN_205_Setting_ePass_Token_32bit, userpin);
                        goto valdelin;
                    }
                }

                if (File.Exists(Pkcs11LibraryPath.NEWTEL_VToken_32bit))
                {
                    LoadLibrary(Pkcs11LibraryPath.NEWTEL_VToken_32bit, null, null, false, false);
                    _selectedSlot = Library.Slots[0];
                    if (_selectedSlot.SlotInfo.TokenPresent)
                    {
                        info = getInfoBase64(TypeToken.NEWTEL_204_VToken_32bit, userpin);
                        goto valdelin;
                    }
                }

                if (File.Exists(Pkcs11LibraryPath.NEWTEL_UTN_32bit))
                {
                    LoadLibrary(Pkcs11LibraryPath.NEWTEL_UTN_32bit, null, null, false, false);
                    _selectedSlot = Library.Slots[0];
                    if (_selectedSlot.SlotInfo.TokenPresent)
                    {
                        info = getInfoBase64(TypeToken.NEWTEL_203_UTN_32bit, userpin);
                        goto valdelin;
                    }
                }
                if (File.Exists(Pkcs11LibraryPath._3NBCA_V2008))
                {
                    LoadLibrary(Pkcs11LibraryPath._3NBCA_V2008, null, null, false, false);
                    _selectedSlot = Library.Slots[0];
                    if (_selectedSlot.SlotInfo.TokenPresent)
                    {
                        info = getInfoBase64(TypeToken.EID_101_3NBCA_V2008, userpin);
                        goto valdelin;
                    }
                }
                fCode = 1003;
                info = fCode.ToString();
                valdelin:
                return info;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return LANRERIACode.GENERAL_ERROR.ToString();
            }
        }
        /// <summary>
        /// Hàm cài đặt Cert lên USB Token
        /// </summary>
        /// <returns>Trả về fCode. Nếu fCode = LANRERIACode.SUCCESS ==> Thành công, ngược lại ==> Lỗi. Tra code trong LANRERIACode.cs</returns>
        public int fPkcsInstallCert(string userpin, string sBase64Cert, int iTypeToken, string sSerialToken, string sSerialCert)
        {
            // Unlike the probing readers, this loads only the library that belongs to iTypeToken,
            // so the caller must pass the type reported by an earlier read. Each branch gives
            // PKCS_11_ERROR when that library file is missing, TOKEN_IS_UNPLUGED when slot 0 holds
            // no token, and installCert's code otherwise; an iTypeToken matching none of the seven
            // constants also gives PKCS_11_ERROR.
            try
            {
                int fCode = LANRERIACode.SUCCESS;
                if (iTypeToken == TypeToken.EID_101_3NBCA_V2008)
                {
                    if (File.Exists(Pkcs11LibraryPath._3NBCA_V2008))
                    {
                        LoadLibrary(Pkcs11LibraryPath._3NBCA_V2008, null, null, false, false);
                        _selectedSlot = Library.Slots[0];
                        if (_selectedSlot.SlotInfo.TokenPresent)
                        {
                            // installCert replaces the first certificate on the token only after
                            // the PIN, the token serial and the certificate serial all match.
                            fCode = installCert(userpin, sSerialToken, sSerialCert, sBase64Cert);

                        }
                        else fCode = LANRERIACode.TOKEN_IS_UNPLUGED;
                    }
                    else fCode = LANRERIACode.PKCS_11_ERROR;
                }
                else if (iTypeToken == TypeToken.NEWTEL_203_UTN_32bit)
                {
                    if (File.Exists(Pkcs11LibraryPath.NEWTEL_UTN_32bit))
                    {
                        LoadLibrary(Pkcs11LibraryPath.NEWTEL_UTN_32bit, null, null, false, false);
                        _selectedSlot = Library.Slots[0];
                        if (_selectedSlot.SlotInfo.TokenPresent)
                        {
                            fCode = installCert(userpin, sSerialToken, sSerialCert, sBase64Cert);

                        }
                        else fCode = LANRERIACode.TOKEN_IS_UNPLUGED;
                    }
                    else fCode = LANRERIACode.PKCS_11_ERROR;
                }
                else if (iTypeToken == TypeToken.NEWTEL_204_VToken_32bit)
                {
                    if (File.Exists(Pkcs11LibraryPath.NEWTEL_VToken_32bit))
                    {
                        LoadLibrary(Pkcs11LibraryPath.NEWTEL_VToken_32bit, null, null, false, false);
                        _selectedSlot = Library.Slots[0];
                        if (_selectedSlot.SlotInfo.TokenPresent)
                        {
                            fCode = installCert(userpin, sSerialToken, sSerialCert, sBase64Cert);

                        }
                        else fCode = LANRERIACode.TOKEN_IS_UNPLUGED;
                    }
                    else fCode = LANRERIACode.PKCS_11_ERROR;
                }
                else if (iTypeToken == TypeToken.USBTOKEN_205_Setting_ePass_Token_32bit)
                {
                    if (File.Exists(Pkcs11LibraryPath.SIGNITURE_EPASS_32bit))
                    {
                        LoadLibrary(Pkcs11LibraryPath.SIGNITURE_EPASS_32bit, null, null, false, false);
                        _selectedSlot = Library.Slots[0];
                        if (_selectedSlot.SlotInfo.TokenPresent)
                        {
                            fCode = installCert(userpin, sSerialToken, sSerialCert, sBase64Cert);

                        }
                        else fCode = LANRERIACode.TOKEN_IS_UNPLUGED;
                    }
                    else fCode = LANRERIACode.PKCS_11_ERROR;
                }
                else if (iTypeToken == TypeToken.GEMALTO_2051_64bit)
                {
                    if (File.Exists(Pkcs11LibraryPath.GEMALTO_64bit))
                    {
                        LoadLibrary(Pkcs11LibraryPath.GEMALTO_64bit, null, null, false, false);
                        _selectedSlot = Library.Slots[0];
                        if (_selectedSlot.SlotInfo.TokenPresent)
                        {
                            fCode = installCert(userpin, sSerialToken, sSerialCert, sBase64Cert);

                        }
                        else fCode = LANRERIACode.TOKEN_IS_UNPLUGED;
                    }
                    else fCode = LANRERIACode.PKCS_11_ERROR;
                }
                else if (iTypeToken == TypeToken.USBTOKEN_206_Setting_eToken_32bit)
                {
                    if (File.Exists(Pkcs11LibraryPath.SIGNITURE_eToken_32bit))
                    {
                        LoadLibrary(Pkcs11LibraryPath.SIGNITURE_eToken_32bit, null, null, false, false);
                        _selectedSlot = Library.Slots[0];
                        if (_selectedSlot.SlotInfo.TokenPresent)
                        {
                            fCode = installCert(userpin, sSerialToken, sSerialCert, sBase64Cert);

                        }
                        else fCode = LANRERIACode.TOKEN_IS_UNPLUGED;
                    }
                    else fCode = LANRERIACode.PKCS_11_ERROR;
                }
                else if (iTypeToken == TypeToken.USBTOKEN_209_Setting_eToken_64bit)
                {
                    if (File.Exists(Pkcs11LibraryPath.SIGNITURE_eToken_64bit))
                    {
                        LoadLibrary(Pkcs11LibraryPath.SIGNITURE_eToken_64bit, null, null, false, false);
                        _selectedSlot = Library.Slots[0];
                        if (_selectedSlot.SlotInfo.TokenPresent)
                        {
                            fCode = installCert(userpin, sSerialToken, sSerialCert, sBase64Cert);

                        }
                        else fCode = LANRERIACode.TOKEN_IS_UNPLUGED;
                    }
                    else fCode = LANRERIACode.PKCS_11_ERROR;
                }
                else fCode = LANRERIACode.PKCS_11_ERROR;
                return fCode;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return LANRERIACode.GENERAL_ERROR;
            }
        }
        /// <summary>
        /// Hàm lấy thông tin SerialNo của Token đó
        /// </summary>
        /// <returns>Trả về fCode. Nếu fCode = LANRERIACode.SUCCESS ==> Thành công, ngược lại ==> Lỗi. Tra code trong LANRERIACode.cs</returns>
        public int fPkcsSerialToken(out string sSerial)
        {
            // Probes the same seven paths in the same order as fPkcsGetInfo, but reads the serial
            // without logging in. For three of the libraries the installed file's version is
            // checked first; a version below the required one ends the search at once with
            // PROVIDER_VERSION_IS_INVALID, both returned and written as text to sSerial, without
            // trying later paths. With no token anywhere, the literal 1006 is returned and also
            // written to sSerial.
            try
            {
                string Serial = "";
                int fCode = LANRERIACode.SUCCESS;

                if (File.Exists(Pkcs11LibraryPath._3NBCA_V2008))
                {
                    LoadLibrary(Pkcs11LibraryPath._3NBCA_V2008, null, null, false, false);
                    _selectedSlot = Library.Slots[0];
                    if (_selectedSlot.SlotInfo.TokenPresent)
                    {
                        // On success sSerial holds the token type, SubStringSymbol.Chung and the
                        // token serial as built by hPkcsSerialToken, and the return value stays
                        // SUCCESS.
                        Serial = hPkcsSerialToken(TypeToken.EID_101_3NBCA_V2008);
                        goto valdelin;
                    }
                }

                if (File.Exists(Pkcs11LibraryPath.NEWTEL_UTN_32bit))
                {
                    LoadLibrary(Pkcs11LibraryPath.NEWTEL_UTN_32bit, null, null, false, false);
                    _selectedSlot = Library.Slots[0];
                    if (_selectedSlot.SlotInfo.TokenPresent)
                    {
                        Serial = hPkcsSerialToken(TypeToken.NEWTEL_203_UTN_32bit);
                        goto valdelin;
                    }
                }

                if (File.Exists(Pkcs11LibraryPath.NEWTEL_VToken_32bit))
                {
                    LoadLibrary(Pkcs11LibraryPath.NEWTEL_VToken_32bit, null, null, false, false);
                    _selectedSlot = Library.Slots[0];
                    if (_selectedSlot.SlotInfo.TokenPresent)
                    {
                        // validversionpkcs11 checks the library file on disk, not the token, so an
                        // outdated file is reported even with a token plugged in.
                        if (validversionpkcs11(Pkcs11LibraryPath.NEWTEL_VToken_32bit, Pkcs11LibraryVersion.NEWTEL_VToken_32bit))
                        {
                            Serial = hPkcsSerialToken(TypeToken.NEWTEL_204_VToken_32bit);
                            goto valdelin;
                        }
                        else
                        {
                            fCode = LANRERIACode.PROVIDER_VERSION_IS_INVALID;
                            Serial = fCode.ToString();
                            goto valdelin;
                        }

                    }
                }
                if (File.Exists(Pkcs11LibraryPath.SIGNITURE_EPASS_32bit))
                {
                    LoadLibrary(Pkcs11LibraryPath.SIGNITURE_EPASS_32bit, null, null, false, false);
                    _selectedSlot = Library.Slots[0];
                    if (_selectedSlot.SlotInfo.TokenPresent)
                    {
                        if (validversionpkcs11(Pkcs11LibraryPath.SIGNITURE_EPASS_32bit, Pkcs11LibraryVersion.SIGNITURE))
                        {
                            Serial = hPkcsSerialToken(TypeToken.USBTOKEN_205_Setting_ePass_Token_32bit);
                            goto valdelin;
                        }
                        else
                        {
                            fCode = LANRERIACode.PROVIDER_VERSION_IS_INVALID;
                            Serial = fCode.ToString();
                            goto valdelin;
                        }

                    }
                }

                if (File.Exists(Pkcs11LibraryPath.GEMALTO_64bit))
                {
                    LoadLibrary(Pkcs11LibraryPath.GEMALTO_64bit, null, null, false, false);
                    _selectedSlot = Library.Slots[0];
                    if (_selectedSlot.SlotInfo.TokenPresent)
                    {
                        // Two version constants are accepted: the check passes when the file
                        // version is at least either one, which amounts to being at least the
                        // smaller of the two.
                        if (validversionpkcs11(Pkcs11LibraryPath.GEMALTO_64bit, Pkcs11LibraryVersion.GEMALTO_1))
                        {
                            Serial = hPkcsSerialToken(TypeToken.GEMALTO_2051_64bit);
                            goto valdelin;
                        }
                        else if (validversionpkcs11(Pkcs11LibraryPath.GEMALTO_64bit, Pkcs11LibraryVersion.GEMALTO_2))
                        {
                            Serial = hPkcsSerialToken(TypeToken.GEMALTO_2051_64bit);
                            goto valdelin;
                        }
                        else
                        {
                            fCode = LANRERIACode.PROVIDER_VERSION_IS_INVALID;
                            Serial = fCode.ToString();
                            goto valdelin;
                        }

                    }
                }

                if (File.Exists(Pkcs11LibraryPath.SIGNITURE_eToken_32bit))
                {
                    LoadLibrary(Pkcs11LibraryPath.SIGNITURE_eToken_32bit, null, null, false, false);
                    _selectedSlot = Library.Slots[0];
                    if (_selectedSlot.SlotInfo.TokenPresent)
                    {
                        Serial = hPkcsSerialToken(TypeToken.USBTOKEN_206_Setting_eToken_32bit);
                        goto valdelin;
                    }
                }
                if (File.Exists(Pkcs11LibraryPath.SIGNITURE_eToken_64bit))
                {
                    LoadLibrary(Pkcs11LibraryPath.SIGNITURE_eToken_64bit, null, null, false, false);
                    _selectedSlot = Library.Slots[0];
                    if (_selectedSlot.SlotInfo.TokenPresent)
                    {
                        Serial = hPkcsSerialToken(TypeToken.USBTOKEN_209_Setting_eToken_64bit);
                        goto valdelin;
                    }
                }
                fCode = 1006;
                Serial = fCode.ToString();
                valdelin:
                sSerial = Serial;
                return fCode;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                // On exception sSerial is null, while every other exit fills it with text.
                sSerial = null;
                return LANRERIACode.GENERAL_ERROR;
            }
        }
        /// <summary>
        /// Hàm Xóa các key và Cert còn sót trên USB Token sau khi gen csr bị hủy ngang(tức chưa có PC10)
        /// </summary>
        /// <returns>Trả về fCode. Nếu fCode = LANRERIACode.SUCCESS ==> Thành công, ngược lại ==> Lỗi. Tra code trong LANRERIACode.cs</returns>
        public int fPkcsClearnDraft(string userpin, int iTypeToken, string sSerialToken)
        {
            // Uses the same per-type dispatch and codes as fPkcsInstallCert; hPkcsClearnDraft then
            // removes every key and afterwards every certificate on the token. sSerialToken must
            // be the bare token serial, without the type prefix and separator that
            // fPkcsSerialToken puts in front of it.
            try
            {
                int fCode = LANRERIACode.SUCCESS;
                if (iTypeToken == TypeToken.EID_101_3NBCA_V2008)
                {
                    if (File.Exists(Pkcs11LibraryPath._3NBCA_V2008))
                    {
                        LoadLibrary(Pkcs11LibraryPath._3NBCA_V2008, null, null, false, false);
                        _selectedSlot = Library.Slots[0];
                        if (_selectedSlot.SlotInfo.TokenPresent)
                        {
                            fCode = hPkcsClearnDraft(userpin, sSerialToken);

                        }
                        else fCode = LANRERIACode.TOKEN_IS_UNPLUGED;
                    }
                    else fCode = LANRERIACode.PKCS_11_ERROR;
                }
                else if (iTypeToken == TypeToken.NEWTEL_203_UTN_32bit)
                {
                    if (File.Exists(Pkcs11LibraryPath.NEWTEL_UTN_32bit))
                    {
                        LoadLibrary(Pkcs11LibraryPath.NEWTEL_UTN_32bit, null, null, false, false);
                        _selectedSlot = Library.Slots[0];
                        if (_selectedSlot.SlotInfo.TokenPresent)
                        {
                            fCode = hPkcsClearnDraft(userpin, sSerialToken);

                        }
                        else fCode = LANRERIACode.TOKEN_IS_UNPLUGED;
                    }
                    else fCode = LANRERIACode.PKCS_11_ERROR;
                }
                else if (iTypeToken == TypeToken.NEWTEL_204_VToken_32bit)
                {
                    if (File.Exists(Pkcs11LibraryPath.NEWTEL_VToken_32bit))
                    {
                        LoadLibrary(Pkcs11LibraryPath.NEWTEL_VToken_32bit, null, null, false, false);
                        _selectedSlot = Library.Slots[0];
                        if (_selectedSlot.SlotInfo.TokenPresent)
                        {
                            fCode = hPkcsClearnDraft(userpin, sSerialToken);

                        }
                        else fCode = LANRERIACode.TOKEN_IS_UNPLUGED;
                    }
                    else fCode = LANRERIACode.PKCS_11_ERROR;
                }
                else if (iTypeToken == TypeToken.USBTOKEN_205_Setting_ePass_Token_32bit)
                {
                    if (File.Exists(Pkcs11LibraryPath.SIGNITURE_EPASS_32bit))
                    {
                        LoadLibrary(Pkcs11LibraryPath.SIGNITURE_EPASS_32bit, null, null, false, false);
                        _selectedSlot = Library.Slots[0];
                        if (_selectedSlot.SlotInfo.TokenPresent)
                        {
                            fCode = hPkcsClearnDraft(userpin, sSerialToken);

                        }
                        else fCode = LANRERIACode.TOKEN_IS_UNPLUGED;
                    }
                    else fCode = LANRERIACode.PKCS_11_ERROR;
                }
                else if (iTypeToken == TypeToken.GEMALTO_2051_64bit)
                {
                    if (File.Exists(Pkcs11LibraryPath.GEMALTO_64bit))
                    {
                        LoadLibrary(Pkcs11LibraryPath.GEMALTO_64bit, null, null, false, false);
                        _selectedSlot = Library.Slots[0];
                        if (_selectedSlot.SlotInfo.TokenPresent)
                        {
                            fCode = hPkcsClearnDraft(userpin, sSerialToken);

                        }
                        else fCode = LANRERIACode.TOKEN_IS_UNPLUGED;
                    }
                    else fCode = LANRERIACode.PKCS_11_ERROR;
                }
                else if (iTypeToken == TypeToken.USBTOKEN_206_Setting_eToken_32bit)
                {
                    if (File.Exists(Pkcs11LibraryPath.SIGNITURE_eToken_32bit))
                    {
                        LoadLibrary(Pkcs11LibraryPath.SIGNITURE_eToken_32bit, null, null, false, false);
                        _selectedSlot = Library.Slots[0];
                        if (_selectedSlot.SlotInfo.TokenPresent)
                        {
                            fCode = hPkcsClearnDraft(userpin, sSerialToken);

                        }
                        else fCode = LANRERIACode.TOKEN_IS_UNPLUGED;
                    }
                    else fCode = LANRERIACode.PKCS_11_ERROR;
                }
                else if (iTypeToken == TypeToken.USBTOKEN_209_Setting_eToken_64bit)
                {
                    if (File.Exists(Pkcs11LibraryPath.SIGNITURE_eToken_64bit))
                    {
                        LoadLibrary(Pkcs11LibraryPath.SIGNITURE_eToken_64bit, null, null, false, false);
                        _selectedSlot = Library.Slots[0];
                        if (_selectedSlot.SlotInfo.TokenPresent)
                        {
                            fCode = hPkcsClearnDraft(userpin, sSerialToken);

                        }
                        else fCode = LANRERIACode.TOKEN_IS_UNPLUGED;
                    }
                    else fCode = LANRERIACode.PKCS_11_ERROR;
                }
                else fCode = LANRERIACode.PKCS_11_ERROR;
                return fCode;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return LANRERIACode.GENERAL_ERROR;
            }
        }
        /// <summary>
        /// Hàm gen csr trước khi xin cert
        /// </summary>
        /// <returns>Trả về fCode. Nếu fCode = LANRERIACode.SUCCESS ==> Thành công, ngược lại ==> Lỗi. Tra code trong LANRERIACode.cs</returns>
        public int fPkcsGenCSR(string userpin, int iTypeToken, int keylength, string sSerialToken,
                                out  string pkcs10request, string uid, string CN, string Org, string locality, string ST, string country)
        {
            // Dispatches on iTypeToken like fPkcsInstallCert; hPkcsGenCSR then creates a new key
            // pair and a certificate request. On success pkcs10request holds the Base64 request, a
            // comma, the Base64 CKA_ID of the new keys and a trailing comma; the second field is
            // what fPkcsInstallNewCert needs as cKID so the issued certificate is stored under the
            // same id as its keys.
            try
            {
                int fCode = LANRERIACode.SUCCESS;
                string pk10 = "";
                if (iTypeToken == TypeToken.EID_101_3NBCA_V2008)
                {
                    if (File.Exists(Pkcs11LibraryPath._3NBCA_V2008))
                    {
                        LoadLibrary(Pkcs11LibraryPath._3NBCA_V2008, null, null, false, false);
                        _selectedSlot = Library.Slots[0];
                        if (_selectedSlot.SlotInfo.TokenPresent)
                        {
                            fCode = hPkcsGenCSR(userpin, sSerialToken, keylength,
                                                uid, CN, Org, locality, ST, country, out pk10);

                        }
                        else fCode = LANRERIACode.TOKEN_IS_UNPLUGED;
                    }
                    else fCode = LANRERIACode.PKCS_11_ERROR;
                }
                else if (iTypeToken == TypeToken.NEWTEL_203_UTN_32bit)
                {
                    if (File.Exists(Pkcs11LibraryPath.NEWTEL_UTN_32bit))
                    {
                        LoadLibrary(Pkcs11LibraryPath.NEWTEL_UTN_32bit, null, null, false, false);
                        _selectedSlot = Library.Slots[0];
                        if (_selectedSlot.SlotInfo.TokenPresent)
                        {
                            fCode = hPkcsGenCSR(userpin, sSerialToken, keylength,
                                                uid, CN, Org, locality, ST, country, out pk10);

                        }
                        else fCode = LANRERIACode.TOKEN_IS_UNPLUGED;
                    }
                    else fCode = LANRERIACode.PKCS_11_ERROR;
                }
                else if (iTypeToken == TypeToken.NEWTEL_204_VToken_32bit)
                {
                    if (File.Exists(Pkcs11LibraryPath.NEWTEL_VToken_32bit))
                    {
                        LoadLibrary(Pkcs11LibraryPath.NEWTEL_VToken_32bit, null, null, false, false);
                        _selectedSlot = Library.Slots[0];
                        if (_selectedSlot.SlotInfo.TokenPresent)
                        {
                            fCode = hPkcsGenCSR(userpin, sSerialToken, keylength,
                                                uid, CN, Org, locality, ST, country, out pk10);

                        }
                        else fCode = LANRERIACode.TOKEN_IS_UNPLUGED;
                    }
                    else fCode = LANRERIACode.PKCS_11_ERROR;
                }
                else if (iTypeToken == TypeToken.USBTOKEN_205_Setting_ePass_Token_32bit)
                {
                    if (File.Exists(Pkcs11LibraryPath.SIGNITURE_EPASS_32bit))
                    {
                        LoadLibrary(Pkcs11LibraryPath.SIGNITURE_EPASS_32bit, null, null, false, false);
                        _selectedSlot = Library.Slots[0];
                        if (_selectedSlot.SlotInfo.TokenPresent)
                        {
                            fCode = hPkcsGenCSR(userpin, sSerialToken, keylength,
                                                uid, CN, Org, locality, ST, country, out pk10);

                        }
                        else fCode = LANRERIACode.TOKEN_IS_UNPLUGED;
                    }
                    else fCode = LANRERIACode.PKCS_11_ERROR;
                }
                else if (iTypeToken == TypeToken.GEMALTO_2051_64bit)
                {
                    if (File.Exists(Pkcs11LibraryPath.GEMALTO_64bit))
                    {
                        LoadLibrary(Pkcs11LibraryPath.GEMALTO_64bit, null, null, false, false);
                        _selectedSlot = Library.Slots[0];
                        if (_selectedSlot.SlotInfo.TokenPresent)
                        {
                            fCode = hPkcsGenCSR(userpin, sSerialToken, keylength,
                                                uid, CN, Org, locality, ST, country, out pk10);

                        }
                        else fCode = LANRERIACode.TOKEN_IS_UNPLUGED;
                    }
                    else fCode = LANRERIACode.PKCS_11_ERROR;
                }
                else if (iTypeToken == TypeToken.USBTOKEN_206_Setting_eToken_32bit)
                {
                    if (File.Exists(Pkcs11LibraryPath.SIGNITURE_eToken_32bit))
                    {
                        LoadLibrary(Pkcs11LibraryPath.SIGNITURE_eToken_32bit, null, null, false, false);
                        _selectedSlot = Library.Slots[0];
                        if (_selectedSlot.SlotInfo.TokenPresent)
                        {
                            fCode = hPkcsGenCSR(userpin, sSerialToken, keylength,
                                                uid, CN, Org, locality, ST, country, out pk10);

                        }
                        else fCode = LANRERIACode.TOKEN_IS_UNPLUGED;
                    }
                    else fCode = LANRERIACode.PKCS_11_ERROR;
                }
                else if (iTypeToken == TypeToken.USBTOKEN_209_Setting_eToken_64bit)
                {
                    if (File.Exists(Pkcs11LibraryPath.SIGNITURE_eToken_64bit))
                    {
                        LoadLibrary(Pkcs11LibraryPath.SIGNITURE_eToken_64bit, null, null, false, false);
                        _selectedSlot = Library.Slots[0];
                        if (_selectedSlot.SlotInfo.TokenPresent)
                        {
                            fCode = hPkcsGenCSR(userpin, sSerialToken, keylength,
                                        uid, CN, Org, locality, ST, country, out pk10);

                        }
                        else fCode = LANRERIACode.TOKEN_IS_UNPLUGED;
                    }
                    else fCode = LANRERIACode.PKCS_11_ERROR;
                }
                else fCode = LANRERIACode.PKCS_11_ERROR;
                // pk10 is still empty when dispatch failed, so the out parameter is always
                // assigned: an empty string, a request reply, or exception text from the catch
                // below.
                pkcs10request = pk10;
                return fCode;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                // On exception the out parameter carries the exception text instead of a request,
                // so callers must check the returned code before treating pkcs10request as Base64.
                pkcs10request = ex.ToString();
                return LANRERIACode.GENERAL_ERROR;
            }
        }

        /// <summary>
        /// Hàm cài đặt Cert lên USB Token sau khi gen CSR xong và xin cert
        /// </summary>
        /// <returns>Trả về fCode. Nếu fCode = LANRERIACode.SUCCESS ==> Thành công, ngược lại ==> Lỗi. Tra code trong LANRERIACode.cs</returns>
        public int fPkcsInstallNewCert(string userpin, int iTypeToken,
                                        string sSerialToken, string label, string sBase64Cert, string cKID)
        {
            // Dispatches like fPkcsInstallCert and writes a newly issued certificate with the
            // caller's label under the CKA_ID returned by fPkcsGenCSR.
            try
            {
                int fCode = LANRERIACode.SUCCESS;
                if (iTypeToken == TypeToken.EID_101_3NBCA_V2008)
                {
                    if (File.Exists(Pkcs11LibraryPath._3NBCA_V2008))
                    {
                        LoadLibrary(Pkcs11LibraryPath._3NBCA_V2008, null, null, false, false);
                        _selectedSlot = Library.Slots[0];
                        if (_selectedSlot.SlotInfo.TokenPresent)
                        {
                            fCode = hPkcsInstallNewCert(userpin, sSerialToken,
                                                        label, sBase64Cert, cKID);
                            // The library is rebuilt after every attempt, successful or not; if
                            // the rebuild throws, the catch below returns GENERAL_ERROR even when
                            // the certificate was already written.
                            ReloadLibrary();
                        }
                        else fCode = LANRERIACode.TOKEN_IS_UNPLUGED;
                    }
                    else fCode = LANRERIACode.PKCS_11_ERROR;
                }
                else if (iTypeToken == TypeToken.NEWTEL_203_UTN_32bit)
                {
                    if (File.Exists(Pkcs11LibraryPath.NEWTEL_UTN_32bit))
                    {
                        LoadLibrary(Pkcs11LibraryPath.NEWTEL_UTN_32bit, null, null, false, false);
                        _selectedSlot = Library.Slots[0];
                        if (_selectedSlot.SlotInfo.TokenPresent)
                        {
                            fCode = hPkcsInstallNewCert(userpin, sSerialToken,
                                                        label, sBase64Cert, cKID);
                            ReloadLibrary();
                        }
                        else fCode = LANRERIACode.TOKEN_IS_UNPLUGED;
                    }
                    else fCode = LANRERIACode.PKCS_11_ERROR;
                }
                else if (iTypeToken == TypeToken.NEWTEL_204_VToken_32bit)
                {
                    if (File.Exists(Pkcs11LibraryPath.NEWTEL_VToken_32bit))
                    {
                        LoadLibrary(Pkcs11LibraryPath.NEWTEL_VToken_32bit, null, null, false, false);
                        _selectedSlot = Library.Slots[0];
                        if (_selectedSlot.SlotInfo.TokenPresent)
                        {
                            fCode = hPkcsInstallNewCert(userpin, sSerialToken,
                                                        label, sBase64Cert, cKID);
                            ReloadLibrary();
                        }
                        else fCode = LANRERIACode.TOKEN_IS_UNPLUGED;
                    }
                    else fCode = LANRERIACode.PKCS_11_ERROR;
                }
                else if (iTypeToken == TypeToken.USBTOKEN_205_Setting_ePass_Token_32bit)
                {
                    if (File.Exists(Pkcs11LibraryPath.SIGNITURE_EPASS_32bit))
                    {
                        LoadLibrary(Pkcs11LibraryPath.SIGNITURE_EPASS_32bit, null, null, false, false);
                        _selectedSlot = Library.Slots[0];
                        if (_selectedSlot.SlotInfo.TokenPresent)
                        {
                            fCode = hPkcsInstallNewCert(userpin, sSerialToken,
                                                        label, sBase64Cert, cKID);
                            ReloadLibrary();
                        }
                        else fCode = LANRERIACode.TOKEN_IS_UNPLUGED;
                    }
                    else fCode = LANRERIACode.PKCS_11_ERROR;
                }
                else if (iTypeToken == TypeToken.GEMALTO_2051_64bit)
                {
                    if (File.Exists(Pkcs11LibraryPath.GEMALTO_64bit))
                    {
                        LoadLibrary(Pkcs11LibraryPath.GEMALTO_64bit, null, null, false, false);
                        _selectedSlot = Library.Slots[0];
                        if (_selectedSlot.SlotInfo.TokenPresent)
                        {
                            fCode = hPkcsInstallNewCert(userpin, sSerialToken,
                                                        label, sBase64Cert, cKID);
                            ReloadLibrary();
                        }
                        else fCode = LANRERIACode.TOKEN_IS_UNPLUGED;
                    }
                    else fCode = LANRERIACode.PKCS_11_ERROR;
                }
                else if (iTypeToken == TypeToken.USBTOKEN_206_Setting_eToken_32bit)
                {
                    if (File.Exists(Pkcs11LibraryPath.SIGNITURE_eToken_32bit))
                    {
                        LoadLibrary(Pkcs11LibraryPath.SIGNITURE_eToken_32bit, null, null, false, false);
                        _selectedSlot = Library.Slots[0];
                        if (_selectedSlot.SlotInfo.TokenPresent)
                        {
                            fCode = hPkcsInstallNewCert(userpin, sSerialToken,
                                                        label, sBase64Cert, cKID);
                            ReloadLibrary();
                        }
                        else fCode = LANRERIACode.TOKEN_IS_UNPLUGED;
                    }
                    else fCode = LANRERIACode.PKCS_11_ERROR;
                }
                else if (iTypeToken == TypeToken.USBTOKEN_209_Setting_eToken_64bit)
                {
                    if (File.Exists(Pkcs11LibraryPath.SIGNITURE_eToken_64bit))
                    {
                        LoadLibrary(Pkcs11LibraryPath.SIGNITURE_eToken_64bit, null, null, false, false);
                        _selectedSlot = Library.Slots[0];
                        if (_selectedSlot.SlotInfo.TokenPresent)
                        {
                            fCode = hPkcsInstallNewCert(userpin, sSerialToken,
                                                        label, sBase64Cert, cKID);
                            ReloadLibrary();
                        }
                        else fCode = LANRERIACode.TOKEN_IS_UNPLUGED;
                    }
                    else fCode = LANRERIACode.PKCS_11_ERROR;
                }
                else fCode = LANRERIACode.PKCS_11_ERROR;
                return fCode;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return LANRERIACode.GENERAL_ERROR;
            }
        }

        /// <summary>
        /// Hàm gen csr trước khi xin cert
        /// </summary>
        /// <returns>Trả về fCode. Nếu fCode = LANRERIACode.SUCCESS ==> Thành công, ngược lại ==> Lỗi. Tra code trong LANRERIACode.cs</returns>
        public int fPkcsGenCSRReNew(string username, string userpin, int iTypeToken, int keylength, string sSerialToken,
                                        out  string pkcs10request, string serialCert,
                                        string CN, string Org, string locality, string ST, string country)
        {
            // Renewal form of fPkcsGenCSR with the same dispatch: hPkcsGenCSRReNew first requires
            // a certificate whose serial equals serialCert, then removes all certificates and keys
            // before generating. username takes the place uid has in fPkcsGenCSR when the request
            // subject is built, and pkcs10request has the same two comma-terminated Base64 fields.
            try
            {
                int fCode = LANRERIACode.SUCCESS;
                string pk10 = "";
                if (iTypeToken == TypeToken.EID_101_3NBCA_V2008)
                {
                    if (File.Exists(Pkcs11LibraryPath._3NBCA_V2008))
                    {
                        LoadLibrary(Pkcs11LibraryPath._3NBCA_V2008, null, null, false, false);
                        _selectedSlot = Library.Slots[0];
                        if (_selectedSlot.SlotInfo.TokenPresent)
                        {
                            fCode = hPkcsGenCSRReNew(username, userpin, sSerialToken, keylength,
                                                     CN, Org, locality, ST, country, out pk10, serialCert);

                        }
                        else fCode = LANRERIACode.TOKEN_IS_UNPLUGED;
                    }
                    else fCode = LANRERIACode.PKCS_11_ERROR;
                }
                else if (iTypeToken == TypeToken.NEWTEL_203_UTN_32bit)
                {
                    if (File.Exists(Pkcs11LibraryPath.NEWTEL_UTN_32bit))
                    {
                        LoadLibrary(Pkcs11LibraryPath.NEWTEL_UTN_32bit, null, null, false, false);
                        _selectedSlot = Library.Slots[0];
                        if (_selectedSlot.SlotInfo.TokenPresent)
                        {
                            fCode = hPkcsGenCSRReNew(username, userpin, sSerialToken, keylength,
                                                     CN, Org, locality, ST, country, out pk10, serialCert);

                        }
                        else fCode = LANRERIACode.TOKEN_IS_UNPLUGED;
                    }
                    else fCode = LANRERIACode.PKCS_11_ERROR;
                }
                else if (iTypeToken == TypeToken.NEWTEL_204_VToken_32bit)
                {
                    if (File.Exists(Pkcs11LibraryPath.NEWTEL_VToken_32bit))
                    {
                        LoadLibrary(Pkcs11LibraryPath.NEWTEL_VToken_32bit, null, null, false, false);
                        _selectedSlot = Library.Slots[0];
                        if (_selectedSlot.SlotInfo.TokenPresent)
                        {
                            fCode = hPkcsGenCSRReNew(username, userpin, sSerialToken, keylength,
                                                     CN, Org, locality, ST, country, out pk10, serialCert);

                        }
                        else fCode = LANRERIACode.TOKEN_IS_UNPLUGED;
                    }
                    else fCode = LANRERIACode.PKCS_11_ERROR;
                }
                else if (iTypeToken == TypeToken.USBTOKEN_205_Setting_ePass_Token_32bit)
                {
                    if (File.Exists(Pkcs11LibraryPath.SIGNITURE_EPASS_32bit))
                    {
                        LoadLibrary(Pkcs11LibraryPath.SIGNITURE_EPASS_32bit, null, null, false, false);
                        _selectedSlot = Library.Slots[0];
                        if (_selectedSlot.SlotInfo.TokenPresent)
                        {
                            fCode = hPkcsGenCSRReNew(username, userpin, sSerialToken, keylength,
                                                     CN, Org, locality, ST, country, out pk10, serialCert);

                        }
                        else fCode = LANRERIACode.TOKEN_IS_UNPLUGED;
                    }
                    else fCode = LANRERIACode.PKCS_11_ERROR;
                }
                else if (iTypeToken == TypeToken.GEMALTO_2051_64bit)
                {
                    if (File.Exists(Pkcs11LibraryPath.GEMALTO_64bit))
                    {
                        LoadLibrary(Pkcs11LibraryPath.GEMALTO_64bit, null, null, false, false);
                        _selectedSlot = Library.Slots[0];
                        if (_selectedSlot.SlotInfo.TokenPresent)
                        {
                            fCode = hPkcsGenCSRReNew(username, userpin, sSerialToken, keylength,
                                                     CN, Org, locality, ST, country, out pk10, serialCert);

                        }
                        else fCode = LANRERIACode.TOKEN_IS_UNPLUGED;
                    }
                    else fCode = LANRERIACode.PKCS_11_ERROR;
                }
                else if (iTypeToken == TypeToken.USBTOKEN_206_Setting_eToken_32bit)
                {
                    if (File.Exists(Pkcs11LibraryPath.SIGNITURE_eToken_32bit))
                    {
                        LoadLibrary(Pkcs11LibraryPath.SIGNITURE_eToken_32bit, null, null, false, false);
                        _selectedSlot = Library.Slots[0];
                        if (_selectedSlot.SlotInfo.TokenPresent)
                        {
                            fCode = hPkcsGenCSRReNew(username, userpin, sSerialToken, keylength,
                                                     CN, Org, locality, ST, country, out pk10, serialCert);

                        }
                        else fCode = LANRERIACode.TOKEN_IS_UNPLUGED;
                    }
                    else fCode = LANRERIACode.PKCS_11_ERROR;
                }
                else if (iTypeToken == TypeToken.USBTOKEN_209_Setting_eToken_64bit)
                {
                    if (File.Exists(Pkcs11LibraryPath.SIGNITURE_eToken_64bit))
                    {
                        LoadLibrary(Pkcs11LibraryPath.SIGNITURE_eToken_64bit, null, null, false, false);
                        _selectedSlot = Library.Slots[0];
                        if (_selectedSlot.SlotInfo.TokenPresent)
                        {
                            fCode = hPkcsGenCSRReNew(username, userpin, sSerialToken, keylength,
                                        CN, Org, locality, ST, country, out pk10, serialCert);

                        }
                        else fCode = LANRERIACode.TOKEN_IS_UNPLUGED;
                    }
                    else fCode = LANRERIACode.PKCS_11_ERROR;
                }
                else fCode = LANRERIACode.PKCS_11_ERROR;
                // Assigned on every path that does not throw, as in fPkcsGenCSR.
                pkcs10request = pk10;
                return fCode;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                pkcs10request = ex.ToString();
                return LANRERIACode.GENERAL_ERROR;
            }
        }
        /// <summary>
        /// Hàm lấy thông tin Cert, Base64cert, SerialToken  của Token đó
        /// </summary>
        /// <returns>Trả về fCode. Nếu fCode = LANRERIACode.SUCCESS ==> Thành công, ngược lại ==> Lỗi. Tra code trong LANRERIACode.cs</returns>
        public int fPkcsGetInforCert(string userpin, out string sBase64cert, out string sSerialToken, out int iTokenType)
        {
            // Probes the seven paths in fPkcsGetInfo's order; the first token found sets
            // iTokenType to the matching TypeToken constant and hPkcsGetInforCert fills the
            // certificate and the serial.
            try
            {
                int fCode = LANRERIACode.SUCCESS;
                string Base64Cert = "";
                string SerialToken = "";
                // Stays 0 unless a branch finds a token, so an iTokenType of 0 means no token type
                // was determined.
                int _iTypetoken = 0;
                if (File.Exists(Pkcs11LibraryPath._3NBCA_V2008))
                {
                    LoadLibrary(Pkcs11LibraryPath._3NBCA_V2008, null, null, false, false);
                    _selectedSlot = Library.Slots[0];
                    if (_selectedSlot.SlotInfo.TokenPresent)
                    {
                        _iTypetoken = TypeToken.EID_101_3NBCA_V2008;
                        // When the token holds no certificate, hPkcsGetInforCert deletes every key
                        // on it, so this read can change the token in that case.
                        fCode = hPkcsGetInforCert(userpin, out Base64Cert, out SerialToken);
                        goto valdelin;
                    }
                }
                if (File.Exists(Pkcs11LibraryPath.NEWTEL_UTN_32bit))
                {
                    LoadLibrary(Pkcs11LibraryPath.NEWTEL_UTN_32bit, null, null, false, false);
                    _selectedSlot = Library.Slots[0];
                    if (_selectedSlot.SlotInfo.TokenPresent)
                    {
                        _iTypetoken = TypeToken.NEWTEL_203_UTN_32bit;
                        fCode = hPkcsGetInforCert(userpin, out Base64Cert, out SerialToken);
                        goto valdelin;
                    }
                }
                if (File.Exists(Pkcs11LibraryPath.NEWTEL_VToken_32bit))
                {
                    LoadLibrary(Pkcs11LibraryPath.NEWTEL_VToken_32bit, null, null, false, false);
                    _selectedSlot = Library.Slots[0];
                    if (_selectedSlot.SlotInfo.TokenPresent)
                    {
                        _iTypetoken = TypeToken.NEWTEL_204_VToken_32bit;
                        fCode = hPkcsGetInforCert(userpin, out Base64Cert, out SerialToken);
                        goto valdelin;
                    }
                }
                if (File.Exists(Pkcs11LibraryPath.SIGNITURE_EPASS_32bit))
                {
                    LoadLibrary(Pkcs11LibraryPath.SIGNITURE_EPASS_32bit, null, null, false, false);
                    _selectedSlot = Library.Slots[0];
                    if (_selectedSlot.SlotInfo.TokenPresent)
                    {
                        _iTypetoken = TypeToken.USBTOKEN_205_Setting_ePass_Token_32bit;
                        fCode = hPkcsGetInforCert(userpin, out Base64Cert, out SerialToken);
                        goto valdelin;
                    }
                }
                if (File.Exists(Pkcs11LibraryPath.GEMALTO_64bit))
                {
                    LoadLibrary(Pkcs11LibraryPath.GEMALTO_64bit, null, null, false, false);
                    _selectedSlot = Library.Slots[0];
                    if (_selectedSlot.SlotInfo.TokenPresent)
                    {
                        _iTypetoken = TypeToken.GEMALTO_2051_64bit;
                        fCode = hPkcsGetInforCert(userpin, out Base64Cert, out SerialToken);
                        goto valdelin;
                    }
                }
                if (File.Exists(Pkcs11LibraryPath.SIGNITURE_eToken_32bit))
                {
                    LoadLibrary(Pkcs11LibraryPath.SIGNITURE_eToken_32bit, null, null, false, false);
                    _selectedSlot = Library.Slots[0];
                    if (_selectedSlot.SlotInfo.TokenPresent)
                    {
                        _iTypetoken = TypeToken.USBTOKEN_206_Setting_eToken_32bit;
                        fCode = hPkcsGetInforCert(userpin, out Base64Cert, out SerialToken);
                        goto valdelin;
                    }
                }
                if (File.Exists(Pkcs11LibraryPath.SIGNITURE_eToken_64bit))
                {
                    LoadLibrary(Pkcs11LibraryPath.SIGNITURE_eToken_64bit, null, null, false, false);
                    _selectedSlot = Library.Slots[0];
                    if (_selectedSlot.SlotInfo.TokenPresent)
                    {
                        _iTypetoken = TypeToken.USBTOKEN_209_Setting_eToken_64bit;
                        fCode = hPkcsGetInforCert(userpin, out Base64Cert, out SerialToken);
                        goto valdelin;
                    }
                }
                // Unlike fPkcsGetInfo and fPkcsSerialToken, finding no token here reports
                // PKCS_11_ERROR rather than a literal code, with both strings empty.
                fCode = LANRERIACode.PKCS_11_ERROR;
                valdelin:
                sBase64cert = Base64Cert;
                iTokenType = _iTypetoken;
                sSerialToken = SerialToken;
                return fCode;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                // On exception sBase64cert carries the exception text, iTokenType is 0 and
                // sSerialToken is empty.
                sBase64cert = ex.ToString();
                iTokenType = 0;
                sSerialToken = "";
                return LANRERIACode.GENERAL_ERROR;
            }
        }
        /// <summary>
        /// Hàm thu hồi Cert: xóa cert và key trên Token.
        /// </summary>
        /// <returns>Trả về fCode. Nếu fCode = LANRERIACode.SUCCESS ==> Thành công, ngược lại ==> Lỗi. Tra code trong LANRERIACode.cs</returns>
        public int fPkcsRevokeCert(string userpin, int iTypeToken, string sSerialToken, string sSerialCert)
        {
            // Dispatches like fPkcsInstallCert; hPkcsRevokeCert then removes every certificate and
            // key, but only when sSerialCert equals the serial of the first certificate on the
            // token.
            try
            {
                int fCode = LANRERIACode.SUCCESS;
                if (iTypeToken == TypeToken.EID_101_3NBCA_V2008)
                {
                    if (File.Exists(Pkcs11LibraryPath._3NBCA_V2008))
                    {
                        LoadLibrary(Pkcs11LibraryPath._3NBCA_V2008, null, null, false, false);
                        _selectedSlot = Library.Slots[0];
                        if (_selectedSlot.SlotInfo.TokenPresent)
                        {
                            fCode = hPkcsRevokeCert(userpin, sSerialToken, sSerialCert);

                        }
                        else fCode = LANRERIACode.TOKEN_IS_UNPLUGED;
                    }
                    else fCode = LANRERIACode.PKCS_11_ERROR;
                }
                else if (iTypeToken == TypeToken.NEWTEL_203_UTN_32bit)
                {
                    if (File.Exists(Pkcs11LibraryPath.NEWTEL_UTN_32bit))
                    {
                        LoadLibrary(Pkcs11LibraryPath.NEWTEL_UTN_32bit, null, null, false, false);
                        _selectedSlot = Library.Slots[0];
                        if (_selectedSlot.SlotInfo.TokenPresent)
                        {
                            fCode = hPkcsRevokeCert(userpin, sSerialToken, sSerialCert);

                        }
                        else fCode = LANRERIACode.TOKEN_IS_UNPLUGED;
                    }
                    else fCode = LANRERIACode.PKCS_11_ERROR;
                }
                else if (iTypeToken == TypeToken.NEWTEL_204_VToken_32bit)
                {
                    if (File.Exists(Pkcs11LibraryPath.NEWTEL_VToken_32bit))
                    {
                        LoadLibrary(Pkcs11LibraryPath.NEWTEL_VToken_32bit, null, null, false, false);
                        _selectedSlot = Library.Slots[0];
                        if (_selectedSlot.SlotInfo.TokenPresent)
                        {
                            fCode = hPkcsRevokeCert(userpin, sSerialToken, sSerialCert);

                        }
                        else fCode = LANRERIACode.TOKEN_IS_UNPLUGED;
                    }
                    else fCode = LANRERIACode.PKCS_11_ERROR;
                }
                else if (iTypeToken == TypeToken.USBTOKEN_205_Setting_ePass_Token_32bit)
                {
                    if (File.Exists(Pkcs11LibraryPath.SIGNITURE_EPASS_32bit))
                    {
                        LoadLibrary(Pkcs11LibraryPath.SIGNITURE_EPASS_32bit, null, null, false, false);
                        _selectedSlot = Library.Slots[0];
                        if (_selectedSlot.SlotInfo.TokenPresent)
                        {
                            fCode = hPkcsRevokeCert(userpin, sSerialToken, sSerialCert);

                        }
                        else fCode = LANRERIACode.TOKEN_IS_UNPLUGED;
                    }
                    else fCode = LANRERIACode.PKCS_11_ERROR;
                }
                else if (iTypeToken == TypeToken.GEMALTO_2051_64bit)
                {
                    if (File.Exists(Pkcs11LibraryPath.GEMALTO_64bit))
                    {
                        LoadLibrary(Pkcs11LibraryPath.GEMALTO_64bit, null, null, false, false);
                        _selectedSlot = Library.Slots[0];
                        if (_selectedSlot.SlotInfo.TokenPresent)
                        {
                            fCode = hPkcsRevokeCert(userpin, sSerialToken, sSerialCert);

                        }
                        else fCode = LANRERIACode.TOKEN_IS_UNPLUGED;
                    }
                    else fCode = LANRERIACode.PKCS_11_ERROR;
                }
                else if (iTypeToken == TypeToken.USBTOKEN_206_Setting_eToken_32bit)
                {
                    if (File.Exists(Pkcs11LibraryPath.SIGNITURE_eToken_32bit))
                    {
                        LoadLibrary(Pkcs11LibraryPath.SIGNITURE_eToken_32bit, null, null, false, false);
                        _selectedSlot = Library.Slots[0];
                        if (_selectedSlot.SlotInfo.TokenPresent)
                        {
                            fCode = hPkcsRevokeCert(userpin, sSerialToken, sSerialCert);

                        }
                        else fCode = LANRERIACode.TOKEN_IS_UNPLUGED;
                    }
                    else fCode = LANRERIACode.PKCS_11_ERROR;
                }
                else if (iTypeToken == TypeToken.USBTOKEN_209_Setting_eToken_64bit)
                {
                    if (File.Exists(Pkcs11LibraryPath.SIGNITURE_eToken_64bit))
                    {
                        LoadLibrary(Pkcs11LibraryPath.SIGNITURE_eToken_64bit, null, null, false, false);
                        _selectedSlot = Library.Slots[0];
                        if (_selectedSlot.SlotInfo.TokenPresent)
                        {
                            fCode = hPkcsRevokeCert(userpin, sSerialToken, sSerialCert);

                        }
                        else fCode = LANRERIACode.TOKEN_IS_UNPLUGED;
                    }
                    else fCode = LANRERIACode.PKCS_11_ERROR;
                }
                else fCode = LANRERIACode.PKCS_11_ERROR;
                return fCode;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return LANRERIACode.GENERAL_ERROR;
            }
        }
        /// <summary>
        /// Hiên thị màn hình chi tiết cert
        /// </summary>       
        public void fShowCertificate(X509Certificate2 x509)
        {
            // X509Certificate2UI.DisplayCertificate shows a modal dialog and returns only when the
            // user closes it, so the calling thread waits until then.
            try
            {
                X509Certificate2UI.DisplayCertificate(x509);
                // Reset clears the certificate after display, so the object passed in no longer
                // holds its data and the caller must not read it again. Errors, including a null
                // x509, are only logged.
                x509.Reset();
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }
        /// <summary>
        /// Hàm lấy thông tin subject của Cert
        /// </summary>
        /// <returns>Trả về string Subject</returns>
        public string fX509GetSoHuu(X509Certificate2 x509)
        {
            // Finds the SERIALNUMBER attribute by splitting the subject on commas and each part on
            // '='. Example: subject "CN=A, SERIALNUMBER=123, C=VN" gives "CN=A", "
            // SERIALNUMBER=123" and " C=VN"; the leading space of the second name is removed, the
            // name matches and "123" is returned. A value containing a comma or '=' is cut at that
            // character, an absent attribute gives an empty string, and an exception gives null.
            try
            {
                string sohuu = "";
                string[] certSubject = x509.Subject.Split(',');
                foreach (string subject in certSubject)
                {
                    string[] subj = subject.Split('=');
                    // Only whitespace before the attribute name is removed; the comparison that
                    // follows is exact and case-sensitive.
                    subj[0] = Regex.Replace(subj[0], @"^\s+", "");
                    if (subj[0] == "SERIALNUMBER")
                    {
                        sohuu = subj[1];
                        break;
                    }
                }
                return sohuu;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return null;
            }
        }
        /// <summary>
        /// Returns the user ID value from the subject, an empty string when the attribute is
        /// absent, or null when reading the subject throws.
        /// </summary>
        public string fX509GetUID(X509Certificate2 x509)
        {
            try
            {
                string UID = "";
                string[] certSubject = x509.Subject.Split(',');
                foreach (string subject in certSubject)
                {
                    string[] subj = subject.Split('=');
                    subj[0] = Regex.Replace(subj[0], @"^\s+", "");
                    // The user ID attribute (0.9.2342.19200300.100.1.1): Windows writes its name
                    // in Subject as "OID.0.9.2342.19200300.100.1.1", Mono as "UID". The same
                    // splitting limits as fX509GetSoHuu apply.
                    if (subj[0] == "OID.0.9.2342.19200300.100.1.1" || subj[0] == "UID")
                    {
                        UID = subj[1];
                        break;
                    }
                }
                return UID;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return null;
            }
        }
        /// <summary>
        /// Hàm lấy thông tin serial của Cert
        /// </summary>
        /// <returns>Trả về string Serial</returns>
        public string fX509GetSerial(X509Certificate2 x509)
        {
            try
            {
                // SerialNumber is the serial as a hexadecimal string; installCert and
                // hPkcsRevokeCert compare caller-supplied serials with this same property as exact
                // strings, so callers should pass the value this method returns.
                return x509.SerialNumber;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return null;
            }
        }
        /// <summary>
        /// Hàm lấy thông tin ngày bắt đầu của Cert
        /// </summary>
        /// <returns>Trả về string Date</returns>
        public string fX509GetNgayBatDau(X509Certificate2 x509)
        {
            try
            {
                // X509Certificate2 gives NotBefore in local time; in the pattern "dd/MM/yyyy" the
                // '/' is replaced by the current culture's date separator, so the output differs
                // between cultures.
                DateTime date = x509.NotBefore;
                return date.ToString("dd/MM/yyyy");
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return null;
            }
        }
        /// <summary>
        /// Hàm lấy thông tin ngày kết thúc của Cert
        /// </summary>
        /// <returns>Trả về string Date</returns>
        public string fX509GetNgayKetThuc(X509Certificate2 x509)
        {
            try
            {
                // Same conversion and culture dependence as fX509GetNgayBatDau, applied to
                // NotAfter.
                DateTime date = x509.NotAfter;
                return date.ToString("dd/MM/yyyy");
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return null;
            }
        }
        /// <summary>
        /// Hàm lấy thông tin serial Token
        /// </summary>
        /// <returns>Trả về string fCode</returns>
        private string hPkcsSerialToken(int typeToken)
        {
            // Builds the type number, SubStringSymbol.Chung and the token serial, then removes
            // every SubStringSymbol.Cat from the whole string, not only from the serial part. No
            // login is needed; the slot is reloaded before TokenInfo is read. On exception the
            // GENERAL_ERROR code is returned as text in place of a serial.
            try
            {
                string sSerial = "";
                _selectedSlot.Reload();
                sSerial += typeToken.ToString();
                sSerial += SubStringSymbol.Chung;
                sSerial += _selectedSlot.TokenInfo.SerialNumber;
                return sSerial.Replace(SubStringSymbol.Cat, "");
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return LANRERIACode.GENERAL_ERROR.ToString(); ;
            }
        }
        /// <summary>
        /// Hàm chấm dứt gen cert hoặc down cert mà thực hiện bị hủy ngang
        /// </summary>
        /// <returns>Trả về LANRERIACode.SUCCESS - thành công,LANRERIACode.GENERAL_ERROR - lỗi</returns>
        private int hPkcsClearnDraft(string userpin, string serialtoken)
        {
            // Logs in, checks that the inserted token's serial equals serialtoken, then deletes
            // all keys and afterwards all certificates. Any login result other than SUCCESS is
            // reported as MK_MAT_KHAU_SAI whatever its cause, and a serial mismatch gives
            // RONG_SERIAL without deleting anything.
            try
            {
                int fCode = LANRERIACode.SUCCESS;
                fCode = _selectedSlot.Login(userpin);
                if (fCode == LANRERIACode.SUCCESS)
                {
                    _selectedSlot.Reload();
                    // SubStringSymbol.Cat is removed from the slot's serial before an exact,
                    // case-sensitive comparison; serialtoken itself is compared as given, so it
                    // must already be in that form.
                    string serialslot = _selectedSlot.TokenInfo.SerialNumber.Replace(SubStringSymbol.Cat, "");
                    if (serialtoken != serialslot)
                    {
                        fCode = LANRERIACode.RONG_SERIAL;
                    }
                    else
                    {
                        List<Pkcs11KeyInfo> keys = _selectedSlot.Keys;
                        for (int i = 0; i < keys.Count; i++)
                        {
                            // A failed key deletion returns its code at once and no certificate is
                            // touched; a failed certificate deletion stops that loop and returns
                            // its code, with earlier deletions already done.
                            fCode = _selectedSlot.DeleteObject2(keys[i].ObjectHandle);
                            if (fCode != LANRERIACode.SUCCESS) goto valdelin;
                        }

                        List<Pkcs11CertificateInfo> certs = _selectedSlot.Certificates;
                        for (int j = 0; j < certs.Count; j++)
                        {
                            fCode = _selectedSlot.DeleteObject2(certs[j].ObjectHandle);
                            if (fCode != LANRERIACode.SUCCESS) break;
                        }
                    }
                }
                else
                {
                    fCode = LANRERIACode.MK_MAT_KHAU_SAI;
                }

                valdelin:
                return fCode;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return LANRERIACode.GENERAL_ERROR;
            }
        }
        /// <summary>
        /// Hàm gen key và csr trên usb token
        /// </summary>
        /// <returns>Trả về LANRERIACode.SUCCESS - thành công,LANRERIACode.GENERAL_ERROR - lỗi</returns>
        private int hPkcsGenCSR(string userpin, string serialtoken, int keylength, string uid,
                                string CN, string Org, string locality, string ST, string country,
                                out string pkcs10request)
        {
            // Steps in order: log in, confirm the token serial, stop with the literal 1007 if any
            // certificate is present, delete every key, make a new CKA_ID, generate a key pair
            // under it, reload, find both halves by that id, and have the slot build a PKCS#10
            // request. Each step runs only if the previous one succeeded, and an empty
            // pkcs10request always comes with a code other than SUCCESS.
            try
            {
                int fCode = LANRERIACode.SUCCESS;
                string PKCS10REQUEST = "";
                fCode = _selectedSlot.Login(userpin);
                if (fCode == LANRERIACode.SUCCESS)
                {
                    _selectedSlot.Reload();
                    string serialslot = _selectedSlot.TokenInfo.SerialNumber.Replace(SubStringSymbol.Cat, "");
                    if (serialtoken != serialslot)
                    {
                        fCode = LANRERIACode.RONG_SERIAL;
                    }
                    else
                    {
                        //Kiem tra cert va csr trên token
                        List<Pkcs11CertificateInfo> certs = _selectedSlot.Certificates;

                        // Any certificate on the token stops generation with the literal 1007
                        // before a key is deleted; fPkcsGenCSRReNew is the path that removes
                        // certificates first.
                        if (certs.Count > 0)
                        {
                            fCode = 1007;
                            goto valdelin;
                        }
                        // Every existing key is removed, not only ones left by an earlier attempt,
                        // so no key is on the token when GenKey runs.
                        List<Pkcs11KeyInfo> keys = _selectedSlot.Keys;
                        for (int j = 0; j < keys.Count; j++)
                        {
                            fCode = _selectedSlot.DeleteObject2(keys[j].ObjectHandle);
                            if (fCode != LANRERIACode.SUCCESS) goto valdelin;
                        }

                        byte[] CKID_yK = null;
                        using (var sha1 = new SHA1Managed())
                        {
                            // The new CKA_ID is the 20-byte SHA-1 hash of uniqid's output, which
                            // with this eight-character prefix is just the 32 hex digits of a new
                            // GUID, so each call yields a different id.
                            CKID_yK = sha1.ComputeHash(Encoding.UTF8.GetBytes(uniqid("LANRERIA", false)));
                        }

                        // A hash byte 0x00 becomes 0x44 and every other byte stays; the id keeps
                        // its 20 bytes and afterwards contains no zero byte.
                        for (int i = 0; i < CKID_yK.Length; i++)
                        {
                            if (CKID_yK[i] == 0) CKID_yK[i] = 0x44;
                        }

                        // keylength is passed to GenKey unchecked; a non-SUCCESS result from
                        // GenKey is returned as is, with an empty request.
                        fCode = _selectedSlot.GenKey(keylength, CKID_yK);
                        if (fCode == LANRERIACode.SUCCESS)
                        {
                            //Gen Pkcs10request
                            _selectedSlot.Reload();
                            keys = _selectedSlot.Keys;
                            Pkcs11KeyInfo publickeyYK = null;
                            Pkcs11KeyInfo privatekeyYK = null;

                            // The pair is found by comparing each key's CKA_ID with the new id
                            // after decoding both as UTF-8 strings; a match with CkaPrivate true
                            // is taken as the private key and any other match as the public key,
                            // the last match of each kind winning.
                            for (int j = 0; j < keys.Count; j++)
                            {
                                var encoding = new System.Text.UTF8Encoding();
                                string a = encoding.GetString(keys[j].CkaId);
                                string b = encoding.GetString(CKID_yK);
                                if (a == b)
                                {
                                    if (keys[j].CkaPrivate)
                                    {
                                        privatekeyYK = keys[j];
                                    }
                                    else
                                    {
                                        publickeyYK = keys[j];
                                    }
                                }
                            }
                            byte[] pkcs10 = null;
                            // If either half was not found, GenerateCsr is skipped, pkcs10 stays
                            // null and the result becomes SINH_PKCS10_RONG.
                            if (privatekeyYK != null && publickeyYK != null)
                            {
                                // The slot builds the request subject from uid, CN, Org, locality,
                                // ST and country; GenerateCsr's code becomes the result, but the
                                // reply is still filled whenever pkcs10 comes back non-null.
                                fCode = _selectedSlot.GenerateCsr(privatekeyYK, publickeyYK, uid, CN, Org, locality, ST, country, out pkcs10);
                            }

                            if (pkcs10 != null)
                            {
                                var encoding = new System.Text.UTF8Encoding();
                                // Reply: Base64 of the request, a comma, Base64 of the id, and a
                                // final comma. A 20-byte id always encodes to 28 characters ending
                                // in one '=', six full three-byte groups plus one two-byte group,
                                // so the second field has a fixed length.
                                PKCS10REQUEST = Convert.ToBase64String(pkcs10);
                                PKCS10REQUEST += ",";
                                string ckid_yk = System.Convert.ToBase64String(CKID_yK);
                                PKCS10REQUEST += ckid_yk;
                                PKCS10REQUEST += ",";
                            }
                            else
                            {
                                fCode = LANRERIACode.SINH_PKCS10_RONG;
                            }
                        }
                    }
                }
                else
                {
                    fCode = LANRERIACode.MK_MAT_KHAU_SAI;
                }

                // Every early exit lands here, so pkcs10request is assigned on each path that does
                // not throw.
                valdelin:
                pkcs10request = PKCS10REQUEST;
                return fCode;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                pkcs10request = ex.ToString();
                return LANRERIACode.GENERAL_ERROR;
            }

        }
        /// <summary>
        /// Hàm cài đặt cert lên token
        /// </summary>
        /// <returns>Trả về LANRERIACode.SUCCESS - thành công,LANRERIACode.GENERAL_ERROR - lỗi</returns>
        private int hPkcsInstallNewCert(string userpin, string serialtoken,
                                        string label, string sBase64Cert, string cKID)
        {
            // Logs in, confirms the token serial and stores sBase64Cert under the label and the
            // CKA_ID decoded from cKID. cKID must be the second field of the request reply; text
            // that is not valid Base64 throws FormatException, which the catch turns into
            // GENERAL_ERROR after the login already happened.
            try
            {
                int fCode = LANRERIACode.SUCCESS;
                fCode = _selectedSlot.Login(userpin);
                if (fCode == LANRERIACode.SUCCESS)
                {
                    _selectedSlot.Reload();
                    string serialslot = _selectedSlot.TokenInfo.SerialNumber.Replace(SubStringSymbol.Cat, "");
                    if (serialtoken != serialslot)
                    {
                        fCode = LANRERIACode.RONG_SERIAL;
                    }
                    else
                    {
                        byte[] CKID_yK = null;
                        using (var sha1 = new SHA1Managed())
                        {
                            // Decoding turns the 28-character id from fPkcsGenCSR back into its 20
                            // bytes.
                            CKID_yK = Convert.FromBase64String(cKID);
                        }
                        // Nothing is deleted before writing, unlike installCert, which removes the
                        // existing certificate and reuses its label and id.
                        fCode = _selectedSlot.InstallCert(sBase64Cert, label, CKID_yK);
                        _selectedSlot.Reload();
                    }
                }
                else
                {
                    fCode = LANRERIACode.MK_MAT_KHAU_SAI;
                }
                return fCode;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return LANRERIACode.GENERAL_ERROR;
            }

        }
        /// <summary>
        /// Hàm gen key và csr trên usb token
        /// </summary>
        /// <returns>Trả về LANRERIACode.SUCCESS - thành công,LANRERIACode.GENERAL_ERROR - lỗi</returns>
        private int hPkcsGenCSRReNew(string username, string userpin, string serialtoken, int keylength,
                                string CN, string Org, string locality, string ST, string country,
                                out string pkcs10request, string serialCert)
        {
            // Same steps as hPkcsGenCSR, except that instead of refusing when certificates exist
            // it requires one whose serial equals serialCert, then deletes all certificates and
            // all keys before generating.
            try
            {
                int fCode = LANRERIACode.SUCCESS;
                string PKCS10REQUEST = "";
                fCode = _selectedSlot.Login(userpin);
                if (fCode == LANRERIACode.SUCCESS)
                {
                    _selectedSlot.Reload();
                    string serialslot = _selectedSlot.TokenInfo.SerialNumber.Replace(SubStringSymbol.Cat, "");
                    if (serialtoken != serialslot)
                    {
                        fCode = LANRERIACode.RONG_SERIAL;
                    }
                    else
                    {
                        //Kiem tra cert va csr trên token
                        List<Pkcs11CertificateInfo> certs = _selectedSlot.Certificates;
                        // The loop stops at the first certificate whose serial matches; reaching
                        // the last one without a match gives the literal 1009 and nothing is
                        // deleted. With no certificate at all the loop body never runs, so no 1009
                        // is raised and the method goes on to deletion and generation.
                        for (int i = 0; i < certs.Count; i++)
                        {
                            // Each CKA_VALUE is parsed as an X509Certificate2; a value that cannot
                            // be parsed throws and the whole call returns GENERAL_ERROR.
                            var cert = new X509Certificate2(certs[i].CkaValue);
                            // The serial match is an exact, case-sensitive string comparison.
                            if (cert.SerialNumber.ToString() == serialCert)
                            {
                                break;
                            }
                            else
                            {
                                if (i == certs.Count - 1)
                                {
                                    fCode = 1009;
                                    goto valdelin;
                                }

                            }
                        }

                        // Certificates are deleted before keys; the first failure in either loop
                        // returns its code, and objects deleted up to then stay deleted.
                        for (int j = 0; j < certs.Count; j++)
                        {
                            fCode = _selectedSlot.DeleteObject2(certs[j].ObjectHandle);
                            if (fCode != LANRERIACode.SUCCESS) goto valdelin;
                        }
                        List<Pkcs11KeyInfo> keys = _selectedSlot.Keys;
                        for (int j = 0; j < keys.Count; j++)
                        {
                            fCode = _selectedSlot.DeleteObject2(keys[j].ObjectHandle);
                            if (fCode != LANRERIACode.SUCCESS) goto valdelin;
                        }

                        byte[] CKID_yK = null;
                        using (var sha1 = new SHA1Managed())
                        {
                            // Same id generation as in hPkcsGenCSR: SHA-1 of uniqid's output, then
                            // any zero byte replaced with 0x44.
                            CKID_yK = sha1.ComputeHash(Encoding.UTF8.GetBytes(uniqid("LANRERIA", false)));
                        }

                        for (int i = 0; i < CKID_yK.Length; i++)
                        {
                            if (CKID_yK[i] == 0) CKID_yK[i] = 0x44;
                        }

                        // GenKey runs only after every old certificate and key was deleted.
                        fCode = _selectedSlot.GenKey(keylength, CKID_yK);
                        if (fCode == LANRERIACode.SUCCESS)
                        {
                            //Gen Pkcs10request
                            _selectedSlot.Reload();
                            keys = _selectedSlot.Keys;
                            Pkcs11KeyInfo publickeyYK = null;
                            Pkcs11KeyInfo privatekeyYK = null;

                            // Unlike hPkcsGenCSR, keys are not matched by CKA_ID here: every key
                            // is looked at and the last private and the last public key in the
                            // list are used. Since older keys were all deleted above, the list is
                            // expected to hold only what GenKey just made.
                            for (int j = 0; j < keys.Count; j++)
                            {
                                if (keys[j].CkaPrivate)
                                {
                                    privatekeyYK = keys[j];
                                }
                                else
                                {
                                    publickeyYK = keys[j];
                                }
                            }
                            byte[] pkcs10 = null;
                            if (privatekeyYK != null && publickeyYK != null)
                            {
                                // username goes where hPkcsGenCSR passes uid; the other subject
                                // fields are passed the same way.
                                fCode = _selectedSlot.GenerateCsr(privatekeyYK, publickeyYK, username, CN, Org, locality, ST, country, out pkcs10);
                            }

                            if (pkcs10 != null)
                            {
                                var encoding = new System.Text.UTF8Encoding();
                                // Same two comma-terminated Base64 fields as hPkcsGenCSR, so
                                // fPkcsInstallNewCert accepts the id from either.
                                PKCS10REQUEST = Convert.ToBase64String(pkcs10);
                                PKCS10REQUEST += ",";
                                string ckid_yk = System.Convert.ToBase64String(CKID_yK);
                                PKCS10REQUEST += ckid_yk;
                                PKCS10REQUEST += ",";
                            }
                            else
                            {
                                fCode = LANRERIACode.SINH_PKCS10_RONG;
                            }
                        }
                    }
                }
                else
                {
                    fCode = LANRERIACode.MK_MAT_KHAU_SAI;
                }

                valdelin:
                pkcs10request = PKCS10REQUEST;
                return fCode;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                pkcs10request = ex.ToString();
                return LANRERIACode.GENERAL_ERROR;
            }
        }
        /// <summary>
        /// Hàm lấy thông tin cert từ token
        /// </summary> 
        /// <returns>Trả về LANRERIACode.SUCCESS - thành công,LANRERIACode.GENERAL_ERROR - lỗi</returns>
        private int hPkcsGetInforCert(string userpin, out string sBase64Cert, out string sSerialToken)
        {
            // Logs in, reloads and reads the token serial with only leading whitespace removed;
            // SubStringSymbol.Cat is not removed here, unlike the serial checks in the other
            // helpers.
            try
            {
                int fCode = LANRERIACode.SUCCESS;
                string Base64Cert = "";
                string SerialToken = "";


                fCode = _selectedSlot.Login(userpin);
                if (fCode == LANRERIACode.SUCCESS)
                {
                    _selectedSlot.Reload();

                    SerialToken = _selectedSlot.TokenInfo.SerialNumber;
                    SerialToken = Regex.Replace(SerialToken, @"^\s+", "");
                    //Lay certifice
                    List<Pkcs11CertificateInfo> certs = _selectedSlot.Certificates;
                    // Only the first certificate is used: the loop body always jumps to the end
                    // after encoding it, returning SUCCESS with its DER bytes in Base64.
                    for (int i = 0; i < certs.Count; i++)
                    {
                        var cert = new X509Certificate2(certs[i].CkaValue);
                        var encoding = new System.Text.UTF8Encoding();
                        Base64Cert = System.Convert.ToBase64String(cert.RawData);
                        goto valdelin;
                    }
                    // Reached only when the token has no certificate: every key is then deleted,
                    // the Base64 output stays empty, and the code is SUCCESS or that of the first
                    // failed deletion.
                    List<Pkcs11KeyInfo> keys = _selectedSlot.Keys;
                    for (int j = 0; j < keys.Count; j++)
                    {
                        fCode = _selectedSlot.DeleteObject2(keys[j].ObjectHandle);
                        if (fCode != LANRERIACode.SUCCESS) break;
                    }


                }
                else
                {
                    fCode = LANRERIACode.MK_MAT_KHAU_SAI;
                }
                valdelin:
                // Returns output parameters
                sBase64Cert = Base64Cert;
                sSerialToken = SerialToken;
                return fCode;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                sBase64Cert = ex.ToString();
                sSerialToken = "";
                return LANRERIACode.GENERAL_ERROR;
            }
        }
        /// <summary>
        /// Hàm xóa cert đồng thời xóa key trên token
        /// </summary>
        /// <returns>Trả về LANRERIACode.SUCCESS - thành công,LANRERIACode.GENERAL_ERROR - lỗi</returns>
        private int hPkcsRevokeCert(string userpin, string serialtoken, string serialCert)
        {
            // Logs in and confirms the token serial, then compares serialCert only with the first
            // certificate; on a match all certificates and then all keys are deleted, on a
            // mismatch SERIALSECRT_LA is returned and nothing is deleted.
            try
            {
                int fCode = LANRERIACode.SUCCESS;
                fCode = _selectedSlot.Login(userpin);
                if (fCode == LANRERIACode.SUCCESS)
                {
                    _selectedSlot.Reload();
                    string serialslot = _selectedSlot.TokenInfo.SerialNumber.Replace(SubStringSymbol.Cat, "");
                    if (serialtoken != serialslot)
                    {
                        fCode = LANRERIACode.RONG_SERIAL;
                    }
                    else
                    {
                        List<Pkcs11CertificateInfo> certs = _selectedSlot.Certificates;
                        // An empty certificate list makes certs[0] throw, so the caller receives
                        // GENERAL_ERROR.
                        var cert = new X509Certificate2(certs[0].CkaValue);
                        // The serials are compared as exact strings, so a serial given in another
                        // letter case or without leading zeros counts as a mismatch.
                        if (serialCert != cert.SerialNumber)
                        {
                            fCode = LANRERIACode.SERIALSECRT_LA;
                        }
                        else
                        {

                            for (int j = 0; j < certs.Count; j++)
                            {
                                fCode = _selectedSlot.DeleteObject2(certs[j].ObjectHandle);
                                if (fCode != LANRERIACode.SUCCESS) goto valdelin;
                            }
                            List<Pkcs11KeyInfo> keys = _selectedSlot.Keys;
                            for (int j = 0; j < keys.Count; j++)
                            {
                                fCode = _selectedSlot.DeleteObject2(keys[j].ObjectHandle);
                                // A failed key deletion stops the loop; the certificates are
                                // already gone by then.
                                if (fCode != LANRERIACode.SUCCESS) break;
                            }
                        }
                    }
                }
                else
                {
                    fCode = LANRERIACode.MK_MAT_KHAU_SAI;
                }
                valdelin:
                return fCode;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return LANRERIACode.GENERAL_ERROR;
            }
        }

        #endregion Method support CERT/USBTOKEN_LANRERIA
        #region Method Ho tro them

        /// <summary>
        /// Một hàm lấy thông tin của cert trong usb token 
        /// </summary>
        /// <param name="typeToken">Máy khách biết hãng usb nào rồi</param>
        private string getInfo(int typeToken, string userpin)
        {
            // Logs in, then appends fields in a fixed order, each followed by
            // SubStringSymbol.Chung: token type, token serial as reported, first certificate's
            // serial, its start and end dates in FormatDate.FORMAT_01, the contract number text, a
            // fresh Base64 request for the certificate's keys, the certificate in Base64, and its
            // CKA_ID in Base64. That is nine fields with nine separators; fields that cannot be
            // produced stay empty but keep their separator. A failed login returns MK_MAT_KHAU_SAI
            // as text instead.
            try
            {
                string info = "";
                int fCode = LANRERIACode.SUCCESS;
                fCode = _selectedSlot.Login(userpin);
                if (fCode == LANRERIACode.SUCCESS)
                {
                    _selectedSlot.Reload();

                    //Loại usbtoken
                    info += typeToken.ToString();
                    info += SubStringSymbol.Chung;

                    //Serial USB Token
                    info += _selectedSlot.TokenInfo.SerialNumber;
                    info += SubStringSymbol.Chung;

                    // Only the first certificate is read; with none on the token the index throws
                    // and the whole call returns GENERAL_ERROR as text.
                    var cert = _selectedSlot.Certificates[0];
                    X509Certificate2 certX509 = new X509Certificate2(cert.CkaValue);

                    //SerialNumber cert
                    info += certX509.SerialNumber;
                    info += SubStringSymbol.Chung;

                    //NGaybatdau
                    info += certX509.NotBefore.ToString(FormatDate.FORMAT_01);
                    info += SubStringSymbol.Chung;

                    //Ngayketthuc
                    info += certX509.NotAfter.ToString(FormatDate.FORMAT_01);
                    info += SubStringSymbol.Chung;

                    // Extension reading has its own try so that a failure there still appends
                    // exactly one separator and the later fields keep their positions.
                    try
                    {
                        //Returns soHd
                        X509ExtensionEnumerator enumerator = certX509.Extensions.GetEnumerator();
                        while (enumerator.MoveNext())
                        {
                            X509Extension current = enumerator.Current;
                            // The Certificate Policies extension is matched by its friendly name
                            // and formatted one element per line; every line containing the
                            // contract-number label contributes the text between its first '=' and
                            // the next one, with '/', carriage returns, NUL characters and leading
                            // whitespace removed. Several matching lines are appended with no
                            // separator between them.
                            if (current.Oid.FriendlyName.Equals("Certificate Policies"))
                            {
                                string[] lines = current.Format(true).Split('\n');
                                for (int i = 0; i < lines.Length; i++)
                                {
                                    if (lines[i].Contains("Số hợp đồng"))
                                    {
                                        string sohd = lines[i].Split('=')[1];
                                        sohd = sohd.Replace("/", string.Empty);
                                        sohd = sohd.Replace("\r", string.Empty);
                                        sohd = sohd.Replace("\0", string.Empty);
                                        sohd = Regex.Replace(sohd, @"^\s+", "");
                                        info += sohd;
                                    }
                                }
                            }
                        }

                        info += SubStringSymbol.Chung;
                    }
                    catch (Exception)
                    {
                        info += SubStringSymbol.Chung;
                    }

                    // Step 3 Base64 CKID
                    byte[] CKID_Cert = cert.CkaId;
                    // The certificate's keys are found by comparing CKA_ID values as UTF-8 decoded
                    // strings, as in hPkcsGenCSR; the last matching private and public key are
                    // used.
                    List<Pkcs11KeyInfo> keys = _selectedSlot.Keys;
                    Pkcs11KeyInfo publickeyYK = null;
                    Pkcs11KeyInfo privatekeyYK = null;
                    for (int j = 0; j < keys.Count; j++)
                    {
                        var encoding = new System.Text.UTF8Encoding();
                        string a = encoding.GetString(keys[j].CkaId);
                        string b = encoding.GetString(CKID_Cert);
                        if (a == b)
                        {
                            if (keys[j].CkaPrivate)
                            {
                                privatekeyYK = keys[j];
                            }
                            else
                            {
                                publickeyYK = keys[j];
                            }
                        }
                    }
                    byte[] pkcs10 = null;
                    if (privatekeyYK != null && publickeyYK != null)
                    {
                        // This GenerateCsr overload takes no subject fields, and only whether
                        // pkcs10 comes back non-null decides the field.
                        _selectedSlot.GenerateCsr(privatekeyYK, publickeyYK, out pkcs10);
                    }

                    string PKCS10REQUEST = "";
                    if (pkcs10 != null)
                    {
                        var encoding = new System.Text.UTF8Encoding();
                        PKCS10REQUEST = Convert.ToBase64String(pkcs10);
                    }

                    // An empty string is appended when no request could be made, keeping the field
                    // count.
                    info += PKCS10REQUEST;
                    info += SubStringSymbol.Chung;

                    // Step 4 Base64 cert
                    string B64_Cert = System.Convert.ToBase64String(certX509.RawData);
                    B64_Cert = B64_Cert.Replace("\r", string.Empty);
                    B64_Cert = B64_Cert.Replace("\n", string.Empty);
                    B64_Cert = B64_Cert.Replace("\0", string.Empty);
                    B64_Cert = Regex.Replace(B64_Cert, @"^\s+", "");
                    info += B64_Cert;
                    info += SubStringSymbol.Chung;

                    // Step 5 CKID
                    string IDToken = System.Convert.ToBase64String(CKID_Cert);
                    // The CKA_ID field has the same Base64 form as the second field of
                    // fPkcsGenCSR's reply, so it can be passed back as cKID.
                    info += IDToken;
                    info += SubStringSymbol.Chung;
                }
                else
                {
                    fCode = LANRERIACode.MK_MAT_KHAU_SAI;
                    info = fCode.ToString();
                }
                return info;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return LANRERIACode.GENERAL_ERROR.ToString();
            }
        }
        /// <summary>
        /// Hàm thực hiện việc cài Cert lên Token
        /// </summary>
        /// <returns>Trả về fCode. Nếu fCode = LANRERIACode.SUCCESS ==> Thành công, ngược lại ==> Lỗi. Tra code trong LANRERIACode.cs</returns>
        private int installCert(string userpin, string serialtoken, string serialcert, string sBase64Cert)
        {
            // Logs in, checks the token serial, then compares serialcert with the first
            // certificate's serial. On a match that certificate is deleted and sBase64Cert is
            // written with the deleted certificate's label and CKA_ID, so the new one takes over
            // both. The delete comes first: if InstallCert then fails, its code is returned and
            // the token holds neither certificate.
            try
            {
                int fCode = LANRERIACode.SUCCESS;
                fCode = _selectedSlot.Login(userpin);
                if (fCode == LANRERIACode.SUCCESS)
                {
                    _selectedSlot.Reload();
                    string serialslot = _selectedSlot.TokenInfo.SerialNumber.Replace(SubStringSymbol.Cat, "");
                    if (serialtoken != serialslot)
                    {
                        fCode = LANRERIACode.RONG_SERIAL;
                    }
                    else
                    {
                        var cert = _selectedSlot.Certificates[0];
                        X509Certificate2 certX509 = new X509Certificate2(cert.CkaValue);
                        string label = cert.CkaLabel;
                        byte[] CKID = cert.CkaId;
                        // A serial mismatch returns SERIALSECRT_LA and leaves the token unchanged.
                        if (serialcert != certX509.SerialNumber)
                        {
                            fCode = LANRERIACode.SERIALSECRT_LA;
                        }
                        else
                        {
                            fCode = _selectedSlot.DeleteObject2(cert.ObjectHandle);
                            if (fCode == LANRERIACode.SUCCESS)
                            {
                                // label and CKID were copied out of cert before the deletion, so
                                // they are still available for the new certificate here.
                                fCode = _selectedSlot.InstallCert(sBase64Cert, label, CKID);
                                _selectedSlot.Reload();
                            }
                        }
                    }
                }
                else
                {
                    fCode = LANRERIACode.MK_MAT_KHAU_SAI;
                }
                return fCode;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return LANRERIACode.GENERAL_ERROR;
            }
        }
        /// <summary>
        /// Kiem tra phien ban Provider tren may khách
        /// </summary>
        private bool validversionpkcs11(string pathfile, string currentverion)
        {
            // Returns true when the file's version is equal to or newer than currentverion, and
            // false when it is older or the file does not exist. Example: currentverion "2.1.0"
            // against a file version "2.1.5" gives CompareTo -1 and true; against "2.0.9" it gives
            // 1 and false.
            bool returnstatus = false;
            if (File.Exists(pathfile))
            {
                FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(pathfile);
                // Every '(' and every 'a' is removed before parsing, so "2.1.5a" becomes "2.1.5";
                // any other non-numeric text makes new Version throw, which is not caught here, so
                // the calling f-method returns GENERAL_ERROR. Versions with different component
                // counts compare as unequal: "2.1" is lower than "2.1.0" because its missing build
                // number counts as -1.
                string version = myFileVersionInfo.FileVersion.Replace("(", "");
                version = version.Replace("a", "");
                Version v1 = new Version(currentverion);
                Version v2 = new Version(version);
                int valdelin = v1.CompareTo(v2);
                if (valdelin > 0)
                {
                    returnstatus = false;
                }
                else if (valdelin < 0)
                {
                    returnstatus = true;
                }
                else
                {
                    returnstatus = true;
                }
            }
            return returnstatus;
        }

        /// <summary>
        /// Returns random hex text from new GUIDs. Without more_entropy it is the prefix plus 32
        /// hex digits with the first eight characters dropped: with the eight-character prefix used
        /// in this class that leaves exactly the 32 GUID digits, and with an empty prefix the last
        /// 24. With more_entropy a 32-digit and a 36-character hyphenated GUID follow the prefix
        /// and 23 characters are dropped, so an eight-character prefix gives 8 + 32 + 36 - 23 = 53
        /// characters.
        /// </summary>
        private string uniqid(string prefix, bool more_entropy)
        {
            if (string.IsNullOrEmpty(prefix))
            {
                // A null prefix becomes an empty string so the concatenation below yields only
                // GUID text.
                prefix = string.Empty;
            }

            if (!more_entropy)
            {
                return (prefix + Guid.NewGuid().ToString("N")).Substring(8);
            }
            else
            {
                return (prefix + Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString()).Substring(23);
            }
        }
        /// <summary>
        /// Một hàm lấy thông tin của cert trong usb token 
        /// </summary>
        /// <param name="typeToken">Máy khách biết hãng usb nào rồi</param>
        private string getInfoBase64(int typeToken, string userpin)
        {
            // Logs in and returns only the first certificate's DER bytes in Base64, with no
            // separators; a failed login gives MK_MAT_KHAU_SAI as text, and a token without
            // certificates makes the index throw, giving GENERAL_ERROR as text.
            try
            {
                string info = "";
                int fCode = LANRERIACode.SUCCESS;
                fCode = _selectedSlot.Login(userpin);
                if (fCode == LANRERIACode.SUCCESS)
                {
                    _selectedSlot.Reload();

                    var cert = _selectedSlot.Certificates[0];
                    X509Certificate2 certX509 = new X509Certificate2(cert.CkaValue);

                    // Step 4 Base64 cert
                    string B64_Cert = System.Convert.ToBase64String(certX509.RawData);
                    B64_Cert = B64_Cert.Replace("\r", string.Empty);
                    B64_Cert = B64_Cert.Replace("\n", string.Empty);
                    B64_Cert = B64_Cert.Replace("\0", string.Empty);
                    B64_Cert = Regex.Replace(B64_Cert, @"^\s+", "");
                    info += B64_Cert;

                }
                else
                {
                    fCode = LANRERIACode.MK_MAT_KHAU_SAI;
                    info = fCode.ToString();
                }
                return info;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return LANRERIACode.GENERAL_ERROR.ToString();
            }
        }
        #endregion Method Ho trợ them
    }
}
