using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;

namespace net.Pkcs11Admin
{
    public class Pkcs11SlotInfo
    {
        public bool TokenPresent { get; internal set; }
    }

    public class Pkcs11KeyInfo
    {
        public IObjectHandle ObjectHandle { get; internal set; }
        public byte[] CkaId { get; internal set; }
        public bool CkaPrivate { get; internal set; }
    }

    public class Pkcs11CertificateInfo
    {
        public IObjectHandle ObjectHandle { get; internal set; }
        public byte[] CkaValue { get; internal set; }
        public byte[] CkaId { get; internal set; }
        public string CkaLabel { get; internal set; }
    }

    /// <summary>
    /// Một slot của driver: phiên làm việc đọc-ghi, đăng nhập, khóa và chứng thư trên token.
    /// </summary>
    public class Pkcs11Slot : IDisposable
    {
        private readonly ISlot _slot;
        private ISession _session;

        internal Pkcs11Slot(ISlot slot)
        {
            _slot = slot;
            SlotInfo = new Pkcs11SlotInfo { TokenPresent = slot.GetSlotInfo().SlotFlags.TokenPresent };
        }

        public Pkcs11SlotInfo SlotInfo { get; private set; }
        public ITokenInfo TokenInfo { get; private set; }
        public List<Pkcs11KeyInfo> Keys { get; private set; }
        public List<Pkcs11CertificateInfo> Certificates { get; private set; }

        private ISession Session
        {
            get { return _session ?? (_session = _slot.OpenSession(SessionType.ReadWrite)); }
        }

        public int Login(string pin)
        {
            try
            {
                Session.Login(CKU.CKU_USER, pin);
                return LANRERIACode.SUCCESS;
            }
            catch (Pkcs11Exception ex)
            {
                if (ex.RV == CKR.CKR_USER_ALREADY_LOGGED_IN)
                    return LANRERIACode.SUCCESS;
                return ex.RV == CKR.CKR_PIN_INCORRECT || ex.RV == CKR.CKR_PIN_LEN_RANGE || ex.RV == CKR.CKR_ARGUMENTS_BAD
                    ? LANRERIACode.MK_MAT_KHAU_SAI : LANRERIACode.PKCS_11_ERROR;
            }
        }

        public void Reload()
        {
            TokenInfo = _slot.GetTokenInfo();
            Keys = new List<Pkcs11KeyInfo>();
            foreach (CKO keyClass in new[] { CKO.CKO_PRIVATE_KEY, CKO.CKO_PUBLIC_KEY })
            {
                foreach (IObjectHandle handle in Find(keyClass))
                {
                    List<IObjectAttribute> attrs = Session.GetAttributeValue(handle, new List<CKA> { CKA.CKA_ID, CKA.CKA_PRIVATE });
                    Keys.Add(new Pkcs11KeyInfo { ObjectHandle = handle, CkaId = attrs[0].GetValueAsByteArray() ?? new byte[0], CkaPrivate = attrs[1].GetValueAsBool() });
                }
            }
            Certificates = new List<Pkcs11CertificateInfo>();
            foreach (IObjectHandle handle in Find(CKO.CKO_CERTIFICATE))
            {
                List<IObjectAttribute> attrs = Session.GetAttributeValue(handle, new List<CKA> { CKA.CKA_VALUE, CKA.CKA_ID, CKA.CKA_LABEL });
                Certificates.Add(new Pkcs11CertificateInfo { ObjectHandle = handle, CkaValue = attrs[0].GetValueAsByteArray(), CkaId = attrs[1].GetValueAsByteArray() ?? new byte[0], CkaLabel = attrs[2].GetValueAsString() });
            }
        }

        public int DeleteObject2(IObjectHandle handle)
        {
            try
            {
                Session.DestroyObject(handle);
                return LANRERIACode.SUCCESS;
            }
            catch (Pkcs11Exception)
            {
                return LANRERIACode.PKCS_11_ERROR;
            }
        }

        /// <summary>
        /// Sinh cặp khóa RSA trên token; cả hai nửa mang CKA_ID = ckaId, CKA_PRIVATE phân biệt chúng.
        /// </summary>
        public int GenKey(int keyLength, byte[] ckaId)
        {
            try
            {
                IObjectHandle publicKey, privateKey;
                Session.GenerateKeyPair(Mechanism(CKM.CKM_RSA_PKCS_KEY_PAIR_GEN),
                    new List<IObjectAttribute> { Attr(CKA.CKA_TOKEN, true), Attr(CKA.CKA_PRIVATE, false), Attr(CKA.CKA_ID, ckaId), Attr(CKA.CKA_VERIFY, true),
                        Attr(CKA.CKA_MODULUS_BITS, (ulong)keyLength), Attr(CKA.CKA_PUBLIC_EXPONENT, new byte[] { 1, 0, 1 }) },
                    new List<IObjectAttribute> { Attr(CKA.CKA_TOKEN, true), Attr(CKA.CKA_PRIVATE, true), Attr(CKA.CKA_ID, ckaId), Attr(CKA.CKA_SIGN, true), Attr(CKA.CKA_SENSITIVE, true) },
                    out publicKey, out privateKey);
                return LANRERIACode.SUCCESS;
            }
            catch (Pkcs11Exception)
            {
                return LANRERIACode.PKCS_11_ERROR;
            }
        }

        public int GenerateCsr(Pkcs11KeyInfo privateKey, Pkcs11KeyInfo publicKey, out byte[] pkcs10)
        {
            return GenerateCsr(privateKey, publicKey, null, null, null, null, null, null, out pkcs10);
        }

        /// <summary>
        /// Yêu cầu PKCS#10 cho khóa công khai, subject từ các trường đã cho (uid là thuộc tính UID),
        /// ký SHA256-RSA bằng khóa bí mật trên token.
        /// </summary>
        public int GenerateCsr(Pkcs11KeyInfo privateKey, Pkcs11KeyInfo publicKey, string uid, string CN, string Org, string locality, string ST, string country, out byte[] pkcs10)
        {
            pkcs10 = null;
            try
            {
                List<IObjectAttribute> attrs = Session.GetAttributeValue(publicKey.ObjectHandle, new List<CKA> { CKA.CKA_MODULUS, CKA.CKA_PUBLIC_EXPONENT });
                var rsa = new RsaKeyParameters(false, new BigInteger(1, attrs[0].GetValueAsByteArray()), new BigInteger(1, attrs[1].GetValueAsByteArray()));
                var oids = new List<DerObjectIdentifier>();
                var values = new List<string>();
                var fields = new[] { X509Name.C, X509Name.ST, X509Name.L, X509Name.O, X509Name.CN, X509Name.UID };
                var given = new[] { country, ST, locality, Org, CN, uid };
                for (int i = 0; i < fields.Length; i++)
                {
                    if (string.IsNullOrEmpty(given[i])) continue;
                    oids.Add(fields[i]);
                    values.Add(given[i]);
                }
                var request = new Pkcs10CertificationRequestDelaySigned("SHA256WITHRSA", new X509Name(oids, values), rsa, null);
                request.SignRequest(Session.Sign(Mechanism(CKM.CKM_SHA256_RSA_PKCS), privateKey.ObjectHandle, request.GetDataToSign()));
                pkcs10 = request.GetDerEncoded();
                return LANRERIACode.SUCCESS;
            }
            catch (Pkcs11Exception)
            {
                return LANRERIACode.PKCS_11_ERROR;
            }
        }

        /// <summary>
        /// Ghi chứng thư X.509 lên token với nhãn và CKA_ID đã cho.
        /// </summary>
        public int InstallCert(string base64Cert, string label, byte[] ckaId)
        {
            byte[] der = Convert.FromBase64String(base64Cert);
            var cert = new X509Certificate2(der);
            try
            {
                Session.CreateObject(new List<IObjectAttribute> {
                    Attr(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE), Attr(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509), Attr(CKA.CKA_TOKEN, true), Attr(CKA.CKA_PRIVATE, false),
                    Attr(CKA.CKA_LABEL, label ?? ""), Attr(CKA.CKA_ID, ckaId), Attr(CKA.CKA_SUBJECT, cert.SubjectName.RawData), Attr(CKA.CKA_ISSUER, cert.IssuerName.RawData), Attr(CKA.CKA_VALUE, der) });
                return LANRERIACode.SUCCESS;
            }
            catch (Pkcs11Exception)
            {
                return LANRERIACode.PKCS_11_ERROR;
            }
        }

        public void Dispose()
        {
            if (_session != null)
            {
                _session.Dispose();
                _session = null;
            }
        }

        private List<IObjectHandle> Find(CKO objectClass)
        {
            return Session.FindAllObjects(new List<IObjectAttribute> { Attr(CKA.CKA_CLASS, objectClass) });
        }

        private static IMechanism Mechanism(CKM type)
        {
            return Pkcs11Library.Factories.MechanismFactory.Create(type);
        }

        private static IObjectAttribute Attr(CKA type, object value)
        {
            var factory = Pkcs11Library.Factories.ObjectAttributeFactory;
            if (value is bool) return factory.Create(type, (bool)value);
            if (value is byte[]) return factory.Create(type, (byte[])value);
            if (value is string) return factory.Create(type, (string)value);
            if (value is ulong) return factory.Create(type, (ulong)value);
            if (value is CKO) return factory.Create(type, (CKO)value);
            return factory.Create(type, (CKC)value);
        }
    }
}
