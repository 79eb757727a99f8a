// Stand-in for the FCA.Sign signing library (not served): Office (OPC package) signing. Mono has no
// PackageDigitalSignatureManager, so the package signature parts are written here with SignedXml.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace FCA.Sign.Office
{
    public class OfficeSignature
    {
        private const string DigitalSignatureNs = "http://schemas.openxmlformats.org/package/2006/digital-signature";
        private const string RelationshipsNs = "http://schemas.openxmlformats.org/package/2006/relationships";
        private const string ContentTypesNs = "http://schemas.openxmlformats.org/package/2006/content-types";
        private const string OriginRelationship = "http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/origin";
        private const string SignatureRelationship = "http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/signature";

        public X509Certificate2 DigitalSignatureCertificate { get; set; }

        /// <summary>
        /// Writes output as the input package plus a package signature: the origin part, a signature
        /// part whose XML-DSig covers a manifest of the parts' SHA-256 digests and a SignatureTime,
        /// and the relationships and content types that tie them in.
        /// </summary>
        public void ApplyDigitalSignature(string input, string output)
        {
            File.Copy(input, output, true);
            using (var package = ZipFile.Open(output, ZipArchiveMode.Update))
            {
                XmlDocument types = Load(package, "[Content_Types].xml");
                var signature = new XmlDocument { PreserveWhitespace = true };
                XmlElement manifest = signature.CreateElement("Manifest", SignedXml.XmlDsigNamespaceUrl);
                foreach (ZipArchiveEntry part in package.Entries.ToList())
                {
                    if (part.FullName.EndsWith(".rels") || part.FullName == "[Content_Types].xml" || part.FullName.StartsWith("_xmlsignatures/"))
                        continue;
                    byte[] digest;
                    using (Stream stream = part.Open())
                    using (var sha = SHA256.Create())
                        digest = sha.ComputeHash(stream);
                    XmlElement reference = Append(manifest, "Reference", SignedXml.XmlDsigNamespaceUrl, null);
                    reference.SetAttribute("URI", "/" + part.FullName + "?ContentType=" + ContentType(types, part.FullName));
                    Append(reference, "DigestMethod", SignedXml.XmlDsigNamespaceUrl, null).SetAttribute("Algorithm", SignedXml.XmlDsigSHA256Url);
                    Append(reference, "DigestValue", SignedXml.XmlDsigNamespaceUrl, Convert.ToBase64String(digest));
                }
                XmlElement properties = signature.CreateElement("SignatureProperties", SignedXml.XmlDsigNamespaceUrl);
                XmlElement property = Append(properties, "SignatureProperty", SignedXml.XmlDsigNamespaceUrl, null);
                property.SetAttribute("Id", "idSignatureTime");
                property.SetAttribute("Target", "#idPackageSignature");
                XmlElement time = Append(property, "mdssi:SignatureTime", DigitalSignatureNs, null);
                Append(time, "mdssi:Format", DigitalSignatureNs, "YYYY-MM-DDThh:mm:ssTZD");
                Append(time, "mdssi:Value", DigitalSignatureNs, DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"));

                var signedXml = new SignedXml(signature) { SigningKey = DigitalSignatureCertificate.PrivateKey };
                signedXml.Signature.Id = "idPackageSignature";
                signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
                signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
                signedXml.AddObject(new DataObject { Id = "idPackageObject", Data = Nodes(manifest, properties) });
                var packageReference = new Reference("#idPackageObject") { Type = "http://www.w3.org/2000/09/xmldsig#Object", DigestMethod = SignedXml.XmlDsigSHA256Url };
                packageReference.AddTransform(new XmlDsigC14NTransform());
                signedXml.AddReference(packageReference);
                signedXml.KeyInfo = new KeyInfo();
                signedXml.KeyInfo.AddClause(new KeyInfoX509Data(DigitalSignatureCertificate));
                signedXml.ComputeSignature();
                signature.AppendChild(signature.ImportNode(signedXml.GetXml(), true));

                Write(package, "_xmlsignatures/sig1.xml", signature);
                package.CreateEntry("_xmlsignatures/origin.sigs");
                var originRels = new XmlDocument();
                originRels.AppendChild(originRels.CreateElement("Relationships", RelationshipsNs));
                AddRelationship(originRels, "rIdSig1", SignatureRelationship, "sig1.xml");
                Write(package, "_xmlsignatures/_rels/origin.sigs.rels", originRels);
                XmlDocument rels = Load(package, "_rels/.rels");
                AddRelationship(rels, "rIdOrigin", OriginRelationship, "_xmlsignatures/origin.sigs");
                Write(package, "_rels/.rels", rels);
                XmlElement origin = Append(types.DocumentElement, "Default", ContentTypesNs, null);
                origin.SetAttribute("Extension", "sigs");
                origin.SetAttribute("ContentType", "application/vnd.openxmlformats-package.digital-signature-origin");
                XmlElement signaturePart = Append(types.DocumentElement, "Override", ContentTypesNs, null);
                signaturePart.SetAttribute("PartName", "/_xmlsignatures/sig1.xml");
                signaturePart.SetAttribute("ContentType", "application/vnd.openxmlformats-package.digital-signature-xmlsignature+xml");
                Write(package, "[Content_Types].xml", types);
            }
        }

        private static XmlNodeList Nodes(params XmlElement[] elements)
        {
            var holder = elements[0].OwnerDocument.CreateElement("holder");
            foreach (XmlElement element in elements)
                holder.AppendChild(element);
            return holder.ChildNodes;
        }

        private static string ContentType(XmlDocument types, string partName)
        {
            foreach (XmlElement entry in types.DocumentElement.ChildNodes.OfType<XmlElement>())
                if (entry.LocalName == "Override" && entry.GetAttribute("PartName").TrimStart('/') == partName)
                    return entry.GetAttribute("ContentType");
            string extension = Path.GetExtension(partName).TrimStart('.');
            foreach (XmlElement entry in types.DocumentElement.ChildNodes.OfType<XmlElement>())
                if (entry.LocalName == "Default" && string.Equals(entry.GetAttribute("Extension"), extension, StringComparison.OrdinalIgnoreCase))
                    return entry.GetAttribute("ContentType");
            return "application/octet-stream";
        }

        private static void AddRelationship(XmlDocument rels, string id, string type, string target)
        {
            XmlElement relationship = Append(rels.DocumentElement, "Relationship", RelationshipsNs, null);
            relationship.SetAttribute("Id", id);
            relationship.SetAttribute("Type", type);
            relationship.SetAttribute("Target", target);
        }

        private static XmlElement Append(XmlElement parent, string name, string ns, string text)
        {
            XmlElement element = parent.OwnerDocument.CreateElement(name, ns);
            if (text != null)
                element.InnerText = text;
            parent.AppendChild(element);
            return element;
        }

        private static XmlDocument Load(ZipArchive package, string name)
        {
            var document = new XmlDocument();
            using (Stream stream = package.GetEntry(name).Open())
                document.Load(stream);
            return document;
        }

        private static void Write(ZipArchive package, string name, XmlDocument document)
        {
            package.GetEntry(name)?.Delete();
            using (Stream stream = package.CreateEntry(name).Open())
                document.Save(stream);
        }
    }
}
