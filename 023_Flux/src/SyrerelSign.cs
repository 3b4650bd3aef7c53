
/*
 * Signs an XML document. The first BendSequence element is written in a fixed text format and
 * signed with RSA, using a key rebuilt from mKey. The base64 signature is appended to that element
 * as a signature child, and the whole document is then returned as UTF-8 text.
 * GetXmlContentToSign, GetSigningFormattedString and RemoveSpaceInSelfClosingTag decide the exact
 * bytes that are signed, so changing their writer settings or regex changes every signature.
 */
using System;
using System.IO;
using System.Xml;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Flux
{
    public static class SyrerelSign
    {
        private static readonly byte[] mKey = Encoding.ASCII.GetBytes("<PRIVATE_KEY_PLACEHOLDER>");

        public static string Sign(string source)
        {
            var doc = new XmlDocument();
            doc.LoadXml(source);

            string xmlContentToSign = GetXmlContentToSign(doc, "BendSequence", out XmlNode xmlNode);

            byte[] keyData = GetKeyData();
            // The first and last characters of the rebuilt key are dropped, and the rest is read
            // as base64 PKCS#8 text.
            string signature = SignDataString(xmlContentToSign, Encoding.ASCII.GetString(keyData, 1, keyData.Length - 2));
            AppendSignatureNode(doc, xmlNode, signature);

            // A plain StringWriter reports UTF-16, so this writer makes the XML declaration say
            // UTF-8.
            using var stringWriter = new StringWriterWithEncoding(Encoding.UTF8);
            using var xmlWriter = XmlWriter.Create(stringWriter, new XmlWriterSettings { Indent = true, IndentChars = "\t", Encoding = new UTF8Encoding(false) });
            doc.Save(xmlWriter);
            xmlWriter.Flush();
            return RemoveSpaceInSelfClosingTag(stringWriter.ToString());
        }

        private static string GetXmlContentToSign(XmlDocument doc, string tagName, out XmlNode xmlNode)
        {
            XmlNodeList nodeList = doc.GetElementsByTagName(tagName);
            // Only the first match is signed. If there is none, FluxException stops signing before
            // any key work.
            xmlNode = nodeList.Count > 0 ? nodeList[0] : null;
            if (xmlNode == null)
                throw new FluxException("XmlNode \"" + tagName + "\" was not found. Nothing to sign.");

            return GetSigningFormattedString(xmlNode);
        }

        private static string GetSigningFormattedString(XmlNode node)
        {
            using (var stringWriter = new StringWriter())
            {
                // The signed text holds only the element, tab-indented from the element itself,
                // with no declaration.
                using (var xmlWriter = XmlWriter.Create(stringWriter, new XmlWriterSettings { Indent = true, IndentChars = "\t", OmitXmlDeclaration = true, Encoding = new UTF8Encoding(false) }))
                {
                    node.WriteTo(xmlWriter);                   
                }
                return RemoveSpaceInSelfClosingTag(stringWriter.ToString());
            }
        }

        private static string RemoveSpaceInSelfClosingTag(string xmlContent)
        {
            // Example: <part id="1" /> becomes <part id="1"/>. Group 1 keeps the tag name and
            // attributes and drops the whitespace before />.
            var regEx = new Regex(@"(<[^\s>]+\s*(\w+\s*=\s*""[^""]*""\s*)*)\s+\/>");
            return regEx.Replace(xmlContent, (Match m) => m.Groups[1].Value + "/>");
        }

        private static string SignDataString(string dataString, string privateKey)
        {
            RSA signerRSA = RSA.Create();
            // Hashes the UTF-16 little-endian bytes, not UTF-8, with SHA-1 and PKCS#1 v1.5
            // padding.
            byte[] dataBytes = Encoding.Unicode.GetBytes(dataString);
            byte[] privateKeyBytes = Convert.FromBase64String(privateKey);
            signerRSA.ImportPkcs8PrivateKey(privateKeyBytes, out _);
            byte[] signedBytes = signerRSA.SignData(dataBytes, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1) ;
            return Convert.ToBase64String(signedBytes);
        }

        private static void AppendSignatureNode(XmlDocument doc, XmlNode nodeToAppendTo, string signature)
        { 
            // It is added only after signing, so the signed text does not contain it.
            XmlElement signatureElem = doc.CreateElement(string.Empty, "signature", string.Empty);
            signatureElem.SetAttribute("origin", "110");
            signatureElem.SetAttribute("value", signature);

            nodeToAppendTo?.AppendChild(signatureElem);
        }

        private static byte[] GetKeyData()
        {
            byte[] keyData = new byte[mKey.Length];
            int index = 0;
            // Reads mKey from its last byte down to index 1 and XORs each byte with 20, so mKey[0]
            // is never read and the last output byte stays 0. Example: for a 5-byte mKey, output
            // bytes 0 to 3 come from mKey[4] to mKey[1].
            for (int i = mKey.Length - 1; i > 0; i--)
            {
                keyData[index] = (byte)(mKey[i] ^ 20);
                index++;
            }

            return keyData;
        }
    }

    /// <summary>
    /// Lets a StringWriter report a chosen encoding, which XmlWriter writes into the declaration.
    /// </summary>
    sealed class StringWriterWithEncoding : StringWriter
    {
        public override Encoding Encoding { get; }

        public StringWriterWithEncoding(Encoding encoding) => Encoding = encoding;
    }
}
