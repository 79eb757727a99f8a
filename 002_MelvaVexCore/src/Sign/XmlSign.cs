/*
 * Signs XML with certificates taken from the current user's store, using two signing schemes, and
 * verifies such signatures. The serial-number constructor fills a certificate list and remembers
 * the last certificate it matched. The public SignXml overloads try the list in order and return
 * the first success. The file, path and folder methods load XML and hand it, with the last
 * certificate, to the private SignXml, which signs one node carrying an id, and then save the
 * result. SetPrefix and ReplaceSignature give the signature a ds prefix and a value recomputed for
 * that form, and VerifyXmlFile checks the first signature against its embedded certificate.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using log4net;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace MelvaVex.Core.Sign
{
    public class XmlSign
    {
        /// <summary>
        /// Simple name of the last matched certificate, set only by the serial-number constructor.
        /// </summary>
        private readonly string subjectName;
        /// <summary>
        /// Last certificate matched by the serial-number constructor. The file, path and folder
        /// methods sign with it alone and report certificate-not-found while it is null.
        /// </summary>
        private X509Certificate2 cert;
        /// <summary>
        /// Matched certificates in the order the serials were given; the two public SignXml
        /// overloads try them one by one. It stays empty after the parameterless constructor, so
        /// those overloads then report certificate-not-found.
        /// </summary>
        private List<X509Certificate2> listCert = new List<X509Certificate2>();
        ///<summary> Gets or sets whether to sign <KeyInfo>. </summary>
        public bool IncludeKeyInfo
        {
            get;
            set;
        }

        ///<summary> Gets or sets whether to sign <KeyInfo><X509Data>. </summary>
        public bool IncludeSignatureCertificate
        {
            get;
            set;
        }

        ///<summary> Whether to remove whitespaces in XML node when sign it, Default value = true. </summary>
        public bool RemoveWhitespaces
        {
            get;
            set;
        }

        ///<summary> Create SignedXml instance, with all optional stuff pre-configured. </summary>
        public XmlSign()
        {
            // All three flags start true. Of them, only the overload taking tagSignName reads
            // IncludeKeyInfo and IncludeSignatureCertificate.
            this.IncludeKeyInfo = true;
            this.IncludeSignatureCertificate = true;
            this.RemoveWhitespaces = true;
        }

        /// <summary>
        /// Takes one or more serial numbers joined by ';' and looks each one up in the CurrentUser
        /// store. The true argument to Find keeps only certificates that are currently valid. A
        /// serial with no match is skipped silently, so listCert can end up shorter than the input,
        /// or empty.
        /// </summary>
        public XmlSign(string serialCert) : this()
        {
            var xstore = new X509Store(StoreLocation.CurrentUser);
            xstore.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection certscol = xstore.Certificates;
            string[] split = serialCert.Split(';');
            listCert = new List<X509Certificate2>();
            foreach (var t in split)
            {
                X509Certificate2Collection certs =
                    certscol.Find(X509FindType.FindBySerialNumber, t, true);

                foreach (X509Certificate2 t1 in certs)
                {
                    // SerialNumber is upper-case hex, so the input is upper-cased before the exact
                    // comparison. Input "ab12" matches a certificate whose SerialNumber is "AB12",
                    // but input containing spaces or separators never matches.
                    if (t1.SerialNumber == t.ToUpper())
                    {
                        try
                        {
                            cert = t1;
                            // If GetNameInfo throws, cert is reset to null and this certificate is
                            // not added. Certificates added earlier stay in listCert.
                            subjectName = cert.GetNameInfo(X509NameType.SimpleName, false);
                            listCert.Add(cert);
                        }
                        catch (Exception ex)
                        {
                            _logger.Error("Find Certificate Error: " + ex);
                            cert = null;
                        }
                    }
                }
            }
            xstore.Close();
        }

        private static readonly ILog _logger = LogManager.GetLogger(typeof(XmlSign).Name);

        /// <summary>
        /// Signs the whole document with an enveloped signature, using the first certificate in
        /// listCert whose validity window contains signDate. A certificate outside that window only
        /// sets message; a certificate that fails during signing is logged and the loop moves on.
        /// On success serialNumberCert receives that certificate's serial. When no certificate
        /// succeeds the result is null and message holds the last reason.
        /// </summary>
        public string SignXml(string fileData, int typeSign, ref string message, DateTime signDate, ref string serialNumberCert)
        {
            if (listCert.Count > 0)
            {
                foreach (var certificateBase in listCert)
                {
                    // The bounds are inclusive: a signDate equal to NotBefore or NotAfter is
                    // accepted.
                    if (signDate < certificateBase.NotBefore || signDate > certificateBase.NotAfter)
                    {
                        message = "Ngày ký không hợp lệ với ngày hiệu lực chứng thư số";
                        continue;
                    }
                    // The decoded input goes through a temp file named by a new Guid, which is
                    // deleted on both success and failure.
                    string path = Path.GetTempPath() + Guid.NewGuid().ToString();
                    try
                    {
                        AsymmetricAlgorithm key = certificateBase.PrivateKey;
                        XmlDocument doc = new XmlDocument();
                        doc.PreserveWhitespace = true;
                        File.WriteAllBytes(path, Convert.FromBase64String(fileData));
                        using (XmlReader reader = XmlReader.Create(path))
                        {
                            doc.Load(reader);
                        }
                        SignedXml signedXml = new SignedXml(doc);
                        signedXml.SigningKey = key;
                        // typeSign 1 and 2 set the Signature Id to seller or buyer; any other
                        // value leaves the signature without an Id.
                        if (typeSign == 1)
                        {
                            signedXml.Signature.Id = "seller";
                        }
                        if (typeSign == 2)
                        {
                            signedXml.Signature.Id = "buyer";
                        }
                        Reference reference = new Reference();
                        // An empty Uri references the whole document. The enveloped transform
                        // leaves the Signature element itself out of the digest, and its true
                        // argument keeps comments in.
                        reference.Uri = "";
                        XmlDsigEnvelopedSignatureTransform env = new XmlDsigEnvelopedSignatureTransform(true);
                        reference.AddTransform(env);
                        KeyInfo keyInfo = new KeyInfo();
                        
                        // KeyInfo carries the RSA public key value first and then the X509 data
                        // clause. The cast needs an RSA key held by RSACryptoServiceProvider; if
                        // the cast throws, this certificate is logged and skipped.
                        KeyInfoX509Data x509 = new KeyInfoX509Data((X509Certificate)certificateBase);
                        var kn = new KeyInfoName();
                        kn.Value = "Public key of certificate";
                        RSAKeyValue keyValue = new RSAKeyValue((RSA)((RSACryptoServiceProvider)certificateBase.PublicKey.Key));
                        keyInfo.AddClause(keyValue);
                        keyInfo.AddClause(x509);
                        signedXml.KeyInfo = keyInfo;
                        signedXml.AddReference(reference);
                        signedXml.ComputeSignature();
                        XmlElement xmlDigitalSignature = signedXml.GetXml();
                        // The first pass fixes the digest values. SetPrefix then renames every
                        // element of the signature to ds, which changes the bytes of SignedInfo.
                        // Clearing References keeps the reloaded, prefixed SignedInfo as it is, so
                        // the second ComputeSignature signs that form, and ReplaceSignature writes
                        // the new value into the element.
                        SetPrefix("ds", xmlDigitalSignature);
                        // now replace signed xml
                        signedXml.LoadXml(xmlDigitalSignature);
                        signedXml.SignedInfo.References.Clear();
                        signedXml.ComputeSignature();
                        string signature = Convert.ToBase64String(signedXml.SignatureValue);
                        ReplaceSignature(xmlDigitalSignature, signature);

                        // The signature becomes the last child of the root element; ImportNode
                        // copies it into doc first.
                        doc.DocumentElement.AppendChild(doc.ImportNode(xmlDigitalSignature, true));
                        // The result is the serialized document, encoded as UTF-8 and then as
                        // Base64.
                        string sXml = Convert.ToBase64String(Encoding.UTF8.GetBytes(doc.OuterXml));
                        File.Delete(path);
                        serialNumberCert = certificateBase.SerialNumber.ToString();
                        return sXml;
                    }
                    catch (Exception ex)
                    {
                        message = "Lỗi trong quá trình ký. Vui lòng thử lại";
                        _logger.Error("Sign  XML error: " + ex);
                        File.Delete(path);
                    }
                }
                return null;
            }
            else
            {
                message = "Không tìm thấy chứng thư số. Vui lòng kiểm tra lại";
                _logger.Error("Sign XML CyberBill: Certificate not found.");
                return null;
            }
        }
        /// <summary>
        /// Signs the node with the given id using cert. The temp files are named by bare Guids, so
        /// they are created in the process's current directory, not in the temp folder. On error it
        /// sets message, deletes both files and rethrows; on success it returns the saved file as
        /// Base64.
        /// </summary>
        public string SignXmlFile(string fileData, string nodeid, ref string message)
        {
            if (cert != null)
            {
                string _input = Guid.NewGuid().ToString();

                string _output = Guid.NewGuid().ToString();
                try
                {
                    File.WriteAllBytes(_input, Convert.FromBase64String(fileData));
                    XmlDocument doc = new XmlDocument();
                    doc.PreserveWhitespace = true;
                    // A null XmlResolver stops loading from resolving external DTDs and entities;
                    // the path and folder methods do the same.
                    doc.XmlResolver = null;
                    doc.Load(_input);

                    XmlDocument signed = SignXml(doc, nodeid, cert);

                    signed.Save(_output);
                    string xmlresp = Convert.ToBase64String(File.ReadAllBytes(_output));
                    File.Delete(_input);
                    File.Delete(_output);
                    return xmlresp;
                }
                catch (Exception ex)
                {
                    message = "Lỗi trong quá trình ký. Vui lòng thử lại";
                    _logger.Error("Sign XML CyberTax Error: " + ex);
                    File.Delete(_input);
                    File.Delete(_output);
                    throw;
                }
            }
            else
            {
                message = "Không tìm thấy chứng thư số. Vui lòng kiểm tra lại";
                _logger.Error("Sign XML CyberTax: Certificate not found.");
                return null;
            }
        }
        /// <summary>
        /// Signs an XML file on disk and returns the path of the signed copy. The copy's name adds
        /// "_", the hour and minute, and "_signed" before the extension. At 09:30, C:\docs\tk.xml
        /// becomes C:\docs\tk_0930_signed.xml, or saveFolder\tk_0930_signed.xml when saveFolder is
        /// given. A second run within the same minute overwrites that copy.
        /// </summary>
        public string SignLinkXmlFile(string linkFileData, string saveFolder, string nodeid, ref string message)
        {
            if (cert != null)
            {
                try
                {                    
                    string _output = "";
                    if (string.IsNullOrEmpty(saveFolder))
                    {
                        _output = Path.Combine(Path.GetDirectoryName(linkFileData), Path.GetFileNameWithoutExtension(linkFileData) + "_" + DateTime.Now.ToString("HHmm") + "_signed" + Path.GetExtension(linkFileData));
                    }
                    else
                    {

                        _output = saveFolder + "\\" + Path.GetFileNameWithoutExtension(linkFileData) + "_" + DateTime.Now.ToString("HHmm") + "_signed" + Path.GetExtension(linkFileData);
                    }

                    XmlDocument doc = new XmlDocument();
                    doc.PreserveWhitespace = true;
                    doc.XmlResolver = null;
                    doc.Load(linkFileData);

                    XmlDocument signed = SignXml(doc, nodeid, cert);

                    signed.Save(_output);
                    return _output;
                }
                catch (Exception ex)
                {
                    message = "Lỗi trong quá trình ký. Vui lòng thử lại";
                    _logger.Error("Sign XML Link File CyberTax Error: " + ex);
                    throw;
                }
            }
            else
            {
                message = "Không tìm thấy chứng thư số. Vui lòng kiểm tra lại";
                _logger.Error("Sign XML CyberTax: Certificate not found.");
                return null;
            }
        }

        /// <summary>
        /// Signs every *.xml file under linkFolder, subfolders included. It returns 0 when all of
        /// them are signed and 1 otherwise: no certificate, no files, or any error. It stops at the
        /// first file that fails, and files processed before it stay signed. Only the
        /// no-certificate and no-file cases set message.
        /// </summary>
        public int SignFolderXml(string linkFolder, string saveFolder, string nodeid, ref string message)
        {
            int rs = 1;
            if (cert != null)
            {
                try
                {
                    var types = "*.xml";
                    // Splitting on ';' allows several search patterns; here there is just one.
                    var types2 = types.Split(new char[] { ';' });

                    ArrayList fileArray = new ArrayList();
                    DirectoryInfo dir = new DirectoryInfo(linkFolder);
                    foreach (string type in types2)
                        fileArray.AddRange(dir.GetFiles(type, SearchOption.AllDirectories));
                    FileInfo[] imgFiles =
                        (FileInfo[])fileArray.ToArray(typeof(FileInfo));

                    if (imgFiles.Count() > 0)
                    {
                        foreach (FileInfo file in imgFiles)
                        {
                            try
                            {
                                string _output = "";
                                if (string.IsNullOrEmpty(saveFolder))
                                {
                                    _output = Path.Combine(Path.GetDirectoryName(file.FullName), Path.GetFileNameWithoutExtension(file.FullName) + "_" + DateTime.Now.ToString("HHmm") + "_signed" + Path.GetExtension(file.FullName));
                                }
                                else
                                {
                                    // Mirrors the source tree under saveFolder by replacing
                                    // linkFolder inside the directory path; the replacement is
                                    // case-sensitive. With linkFolder C:\in and saveFolder D:\out,
                                    // C:\in\a\x.xml signed at 14:05 goes to
                                    // D:\out\a\x_1405_signed.xml, and D:\out\a is created if
                                    // missing.
                                    var selectFolder = file.DirectoryName.Replace(linkFolder, saveFolder);
                                    selectFolder.Replace(selectFolder,saveFolder);
                                    _output = selectFolder + "\\" + Path.GetFileNameWithoutExtension(file.FullName) + "_" + DateTime.Now.ToString("HHmm") + "_signed" + Path.GetExtension(file.FullName);
                                    if (!Directory.Exists(selectFolder))
                                    {
                                        Directory.CreateDirectory(selectFolder);
                                    }
                                }

                                XmlDocument doc = new XmlDocument();
                                doc.PreserveWhitespace = true;
                                doc.XmlResolver = null;
                                doc.Load(file.FullName);

                                XmlDocument signed = SignXml(doc, nodeid, cert);

                                signed.Save(_output);
                            }
                            catch (Exception ex)
                            {
                                _logger.Error("Sign XML Link File CyberTax Error: " + ex);
                                return rs;
                            }

                        }
                        rs = 0;
                    }
                    else
                    {
                        message = "Không tìm thấy file Xml trong thư mục";                        
                    }
                    return rs;                    
                }
                catch (Exception ex)
                {
                    _logger.Error("Sign XML Link File CyberTax Error: " + ex);
                    return rs;
                }
            }
            else
            {
                message = "Không tìm thấy chứng thư số. Vui lòng kiểm tra lại";
                _logger.Error("Sign XML Folder CyberTax: Certificate not found.");
                return rs;
            }
        }

        /// <summary>
        /// Quy trình ký chữ ký số theo quy trình coppy từ QTUC - TTQT Thuế + thêm node tag tự appent
        /// </summary>
        /// <param name="Document">Xml cần ký</param>
        /// <param name="nodeid">node cần ký</param>
        /// <param name="cert">chứng thư số</param>
        /// <returns></returns>
        private static XmlDocument SignXml(XmlDocument Document, string nodeid, X509Certificate2 cert)
        {
            try
            {
                // Looks up the element whose id attribute equals nodeid. When none matches, the
                // fallback gives a node the id _NODE_TO_SIGN so that the reference can still point
                // at it.
                XmlNode node = FindNodeById(Document, nodeid);
                if (node == null)
                {
                    // The node signed instead gets the id "_NODE_TO_SIGN", which the reference then names.
                    nodeid = "_NODE_TO_SIGN";
                    // Takes the first element that has any id attribute. If it is HSoKhaiThue, its
                    // first attribute takes the new value. Otherwise an id attribute is appended
                    // to /HSoThueDTu/HSoKhaiThue in the ns namespace. If that path is absent, node
                    // is null, and Append throws into the logging catch, which rethrows.
                    node = Document.SelectSingleNode("//*[@id]");
                    if (node != null && node.Name == "HSoKhaiThue")
                    {
                        node.Attributes[0].Value = "_NODE_TO_SIGN";
                    }
                    else
                    {
                        XmlAttribute idAttribute = Document.CreateAttribute("id");
                        idAttribute.Value = "_NODE_TO_SIGN";

                        var nsmgr = new XmlNamespaceManager(Document.NameTable);
                        nsmgr.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
                        nsmgr.AddNamespace("ns", "http://kekhaithue.gdt.gov.vn/TKhaiThue");

                        node = Document.SelectSingleNode("/ns:HSoThueDTu/ns:HSoKhaiThue", nsmgr);
                        node.Attributes.Append(idAttribute);
                    }
                }
                //Khởi tạo 1 tài liệu Xml đã ký
                SignedXml signedXml = new SignedXml((XmlElement)node);
                // Building SignedXml on the element uses its owner document as the containing
                // document, so the "#" + nodeid reference resolves within Document.
                signedXml.SigningKey = cert.PrivateKey;
                //tạo 1 tham chiếu đến nút sẽ ký
                Reference reference = new Reference();

                // The reference digests only the node carrying this id, together with its
                // descendants.
                reference.Uri = "#" + nodeid;

                XmlDsigEnvelopedSignatureTransform env = new XmlDsigEnvelopedSignatureTransform(true);
                reference.AddTransform(env);


                KeyInfo keyInfo = new KeyInfo();

                KeyInfoX509Data x509 = new KeyInfoX509Data((X509Certificate)cert);
                var kn = new KeyInfoName();
                kn.Value = "Public key of certificate";
                RSAKeyValue keyValue = new RSAKeyValue((RSA)((RSACryptoServiceProvider)cert.PublicKey.Key));
                keyInfo.AddClause(keyValue);
                keyInfo.AddClause(x509);

                //Gán KeyInfo
                signedXml.KeyInfo = keyInfo;

                //Gắn tham chiếu vào xml đã ký
                signedXml.AddReference(reference);

                //Thực hiện tính toán ký với private key
                signedXml.ComputeSignature();

                //Lấy XmlElement đại diện cho chữ ký vừa tính được
                XmlElement xmlDigitalSignature = signedXml.GetXml();

                // This is the same two-pass step as in the public overload: the digests come from
                // the first pass, and the signature value is recomputed over the ds-prefixed
                // SignedInfo.
                SetPrefix("ds", xmlDigitalSignature);
                // now replace signed xml
                signedXml.LoadXml(xmlDigitalSignature);
                signedXml.SignedInfo.References.Clear();
                signedXml.ComputeSignature();
                string signature = Convert.ToBase64String(signedXml.SignatureValue);
                ReplaceSignature(xmlDigitalSignature, signature);

                //Gắn XmlElement phần chữ ký về lại tài liệu Xml ban đầu
                XmlNodeList nodeCKy = Document.GetElementsByTagName("CKyDTu");
                // The signature goes into the first CKyDTu element found, in any namespace. When
                // there is none, a new CKyDTu in the ns namespace used above is appended to the
                // root.
                if ((nodeCKy[0] == null ? "" : nodeCKy[0].Name) != "")
                {
                    nodeCKy[0].AppendChild(xmlDigitalSignature);
                }
                else
                {
                    XmlElement xmlE = Document.CreateElement("CKyDTu", "http://kekhaithue.gdt.gov.vn/TKhaiThue");
                    xmlE.AppendChild(xmlDigitalSignature);
                    Document.DocumentElement.AppendChild(xmlE);
                }

                return Document;

            }
            catch (Exception ex)
            {
                _logger.Error("Sign XML - M CyberTax Error: " + ex);
                throw;
            }
        }

        /// <summary>
        /// Signs the whole decoded document with the first certificate in listCert that works. It
        /// places the signature inside the first element named tagSignName and adds a signing-time
        /// object. DSA and RSA keys are accepted; any other key algorithm throws, and the loop
        /// moves to the next certificate. It returns the UTF-8 XML as Base64, or null with message
        /// set.
        /// </summary>
        public string SignXml(string fileData, string signDate, string tagSign, string tagSignName, ref string message)
        {
            if (listCert.Count > 0)
            {
                foreach (X509Certificate2 t1 in listCert)
                {
                    try
                    {
                        DSACryptoServiceProvider Key = null;
                        // The signing key is the certificate's own private key: without one, nothing is signed
                        RSACryptoServiceProvider Key2 = null;
                        // The friendly name of the key algorithm OID, such as RSA or DSA, chooses
                        // both the typed private key and the matching KeyValue clause.
                        string algorithmOfKey = new Oid(t1.GetKeyAlgorithm()).FriendlyName;
                        if (t1.HasPrivateKey)
                        {
                            if (algorithmOfKey == "DSA")
                            {
                                Key = t1.PrivateKey as DSACryptoServiceProvider;
                            }

                            if (algorithmOfKey == "RSA")
                            {
                                Key2 = t1.PrivateKey as RSACryptoServiceProvider;
                            }

                            if (algorithmOfKey != "DSA" && algorithmOfKey != "RSA")
                            {
                                throw new ArgumentException();
                            }
                        }

                        AsymmetricAlgorithm key = t1.PrivateKey;
                        XmlDocument doc = new XmlDocument();
                        doc.PreserveWhitespace = true;
                        doc.XmlResolver = null;
                        // fileData is taken as Base64 of UTF-8 text and parsed from a string, not
                        // through a temp file.
                        string strdata = Encoding.UTF8.GetString(Convert.FromBase64String(fileData));
                        doc.LoadXml(strdata);

                        XmlNodeList nodeList = doc.GetElementsByTagName(tagSignName);
                        // A missing target element is added at the end of the root before signing,
                        // so it is part of the digested content. The enveloped transform later
                        // leaves out only the signature placed inside it.
                        if ((nodeList[0] == null ? "" : nodeList[0].Name) == "")
                        {
                            XmlElement nsElement = doc.CreateElement(tagSignName);
                            doc.DocumentElement.AppendChild(nsElement);
                        }

                        SignedXml signedXml = new SignedXml(doc);

                        signedXml.SigningKey = key;


                        // AddXAdESProperties targets "#sigid", so the two values must stay the
                        // same.
                        signedXml.Signature.Id = "sigid";

                        Transform transform;
                        try
                        {
                            transform = new XmlDsigC14NTransform();
                        }
                        catch (ArgumentException)
                        {
                            transform = new XmlDsigC14NTransform();
                        }

                        if (algorithmOfKey == "DSA")
                        {
                            signedXml.SigningKey = Key;
                        }

                        if (algorithmOfKey == "RSA")
                        {
                            signedXml.SigningKey = Key2;
                        }

                        // IncludeKeyInfo adds the public key value. The X509 clause, with the
                        // subject name, is added whenever either flag is set.
                        if (IncludeKeyInfo || IncludeSignatureCertificate)
                        {
                            KeyInfo keyInfo = new KeyInfo();

                            if (IncludeKeyInfo)
                            {
                                if (algorithmOfKey == "DSA")
                                {
                                    keyInfo.AddClause(new DSAKeyValue(Key));
                                }

                                if (algorithmOfKey == "RSA")
                                {
                                    keyInfo.AddClause(new RSAKeyValue(Key2));
                                }
                            }

                            KeyInfoX509Data x509Data = new KeyInfoX509Data(t1);
                            x509Data.AddSubjectName(t1.Subject);
                            keyInfo.AddClause(x509Data);

                            signedXml.KeyInfo = keyInfo;
                        }

                        // The canonicalization method is the C14N algorithm without comments.
                        signedXml.SignedInfo.CanonicalizationMethod = transform.Algorithm;

                        Reference reference = new Reference();
                        reference.Uri = "";
                        reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                        signedXml.AddReference(reference);

                        // The object must be added before ComputeSignature, because it becomes
                        // part of the Signature element that GetXml returns.
                        AddXAdESProperties(doc, signedXml, t1, signDate);

                        signedXml.ComputeSignature();

                        XmlElement xmlDigitalSignature = signedXml.GetXml();
                        // nodeList is live, so its first item is either the first existing element
                        // of that name or the one created above.
                        nodeList[0].AppendChild(xmlDigitalSignature);

                        return Convert.ToBase64String(Encoding.UTF8.GetBytes(doc.OuterXml));
                    }
                    catch (Exception ex)
                    {
                        message = "Lỗi trong quá trình ký. Vui lòng thử lại";
                        _logger.Error("Sign  XML error: " + ex);
                    }
                }
                return null;
            }
            else
            {
                message = "Không tìm thấy chứng thư số. Vui lòng kiểm tra lại";
                _logger.Error("Sign XML CyberBill: Certificate not found.");
                return null;
            }
        }

        /// <summary>
        /// Adds to the signature an Object holding SignatureProperties with Id proid. Inside it is
        /// one SignatureProperty aimed at #sigid, containing a SigningTime in the form
        /// yyyy-MM-ddTHH:mm:ssZ.
        /// </summary>
        private static void AddXAdESProperties(XmlDocument document, SignedXml xadesSignedXml,
            X509Certificate2 signingCertificate, string signDate)
        {
            XmlElement dataObject = document.CreateElement("Object", SignedXml.XmlDsigNamespaceUrl);

            XmlElement signatureProperties1 = document.CreateElement("", "SignatureProperties", "");
            signatureProperties1.SetAttribute("Id", "proid");
            dataObject.AppendChild(signatureProperties1);

            XmlElement signatureProperty = document.CreateElement("", "SignatureProperty", "");
            signatureProperty.SetAttribute("Target", "#sigid");
            signatureProperties1.AppendChild(signatureProperty);

            XmlElement signingTime = document.CreateElement("", "SigningTime", "http://example.org/#signatureProperties");
            // The current UTC time is formatted with "s", which has no zone designator, so "Z" is
            // appended to mark it as UTC.
            signingTime.InnerText = DateTime.UtcNow.ToString("s") + "Z";
            signatureProperty.AppendChild(signingTime);

            var dataObject2 = new DataObject();
            // SelectNodes(".") returns a list holding only signatureProperties1, which becomes the
            // content of the Object that SignedXml writes.
            dataObject2.Data = signatureProperties1.SelectNodes(".");
            xadesSignedXml.AddObject(dataObject2);

        }

        /// <summary>
        /// Scans every element that has an id attribute, in document order, and returns the first
        /// whose value equals id exactly, with case counting. A null id is compared as an empty
        /// string, and only the lowercase attribute name id is read.
        /// </summary>
        private static XmlNode FindNodeById(XmlDocument document, string id)
        {
            string value = id ?? string.Empty;
            foreach (XmlNode candidate in document.SelectNodes("//*[@id]"))
            {
                XmlElement element = candidate as XmlElement;
                if (element != null && element.GetAttribute("id") == value)
                {
                    return candidate;
                }
            }
            return null;
        }

        /// <summary>
        /// Recurses through child nodes only, so attributes keep their own prefix. Setting Prefix
        /// on a text node has no effect.
        /// </summary>
        private static void SetPrefix(string prefix, XmlNode node)
        {
            node.Prefix = prefix;
            foreach (XmlNode n in node.ChildNodes)
                SetPrefix(prefix, n);
        }

        /// <summary>
        /// Overwrites the text of the direct ds:SignatureValue child with newValue. The ds mapping
        /// matches by namespace URI, so the child is found whatever its prefix. It throws when the
        /// element, its owner document or that child is missing.
        /// </summary>
        private static void ReplaceSignature(XmlElement signature, string newValue)
        {
            if (signature == null)
            {
                throw new ArgumentNullException("signature");
            }
            if (signature.OwnerDocument == null)
            {
                throw new ArgumentException("No owner document", "signature");
            }
            XmlNamespaceManager namespaceManager = new XmlNamespaceManager(signature.OwnerDocument.NameTable);

            namespaceManager.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");

            XmlNode signatureValueNode = signature.SelectSingleNode("ds:SignatureValue", namespaceManager);
            if (signatureValueNode == null)
            {
                throw new Exception("Signature does not contain 'ds:SignatureValue'");
            }
            signatureValueNode.InnerXml = newValue;
        }

        /// <summary>
        /// Takes the raw XML bytes, despite the parameter name. It returns false when there is no
        /// signature, when the signature holds no X509 certificate, when the chain or signature
        /// check fails, or when anything throws. With several signatures, only the first in
        /// document order is checked.
        /// </summary>
        public static bool VerifyXmlFile(byte[] base64)
        {
            // Create a new XmlDocument object.
            try
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.PreserveWhitespace = true;
                xmlDocument.XmlResolver = null;
                // Load an XML file into the XmlDocument object.
                using (var ms = new MemoryStream(base64))
                {
                    xmlDocument.Load(ms);
                }
                // Create a new SignedXml object.
                SignedXml signedXml = new SignedXml(xmlDocument);
                // Find the "Signature" node and create a new XmlNodeList object.
                XmlNodeList nodeList = xmlDocument.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
                if (nodeList.Count == 0)
                {
                    return false;
                }

                // Load the signature node.
                signedXml.LoadXml((XmlElement)nodeList[0]);
                // Check the signature with the certificate that it carries, which must chain to a trusted root.
                X509Certificate2 certificate = signedXml.KeyInfo.OfType<KeyInfoX509Data>().SelectMany(data => data.Certificates.OfType<X509Certificate2>()).FirstOrDefault();
                if (certificate != null && certificate.Verify() && signedXml.CheckSignature(certificate, true)) { return true; }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
