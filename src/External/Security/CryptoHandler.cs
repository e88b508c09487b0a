using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace MelbeBex.Common.External.Security
{
    /// <summary>
    /// Reads and writes ACP files: one XML header line ended by '\n', then the protocol text
    /// (UTF-8) encrypted with AES in CBC mode with PKCS7 padding.
    /// </summary>
    public static class CryptoHandler
    {
        private static readonly byte[] key = Encoding.ASCII.GetBytes("MelbeBex.Common.ACP.Protocol.Key");
        private static readonly byte[] iv = Encoding.ASCII.GetBytes("ACP.Protocol.IV.");

        /// <summary>
        /// Returns the header line, the bytes before the first '\n', without the '\n'.
        /// </summary>
        public static string GetHeader(byte[] data)
        {
            int end = Array.IndexOf(data, (byte)'\n');
            return Encoding.UTF8.GetString(data, 0, end < 0 ? data.Length : end);
        }

        /// <summary>
        /// Returns the attribute of the first element named field, or null where there is none.
        /// </summary>
        public static string ExtractFieldFromHeader(string header, string field, string attribute)
        {
            XElement element = XElement.Parse(header).DescendantsAndSelf(field).FirstOrDefault();
            if (element == null || element.Attribute(attribute) == null)
            {
                return null;
            }
            return element.Attribute(attribute).Value;
        }

        /// <summary>
        /// Reads the whole stream from its start, skips the header line and returns the decrypted
        /// text. A body that does not decrypt throws CryptographicException.
        /// </summary>
        public static string OpenFileWithHeader(Stream stream, bool closeStream)
        {
            byte[] data;
            using (MemoryStream ms = new MemoryStream())
            {
                stream.Seek(0, SeekOrigin.Begin);
                stream.CopyTo(ms);
                data = ms.ToArray();
            }
            if (closeStream)
            {
                stream.Close();
            }
            int start = Array.IndexOf(data, (byte)'\n') + 1;
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                byte[] body = aes.DecryptCbc(data.AsSpan(start), iv, PaddingMode.PKCS7);
                return Encoding.UTF8.GetString(body);
            }
        }

        /// <summary>
        /// Writes the header line and the encrypted text, the form that OpenFileWithHeader reads.
        /// </summary>
        public static void SaveFileWithHeader(Stream stream, string header, string text)
        {
            byte[] head = Encoding.UTF8.GetBytes(header + "\n");
            stream.Write(head, 0, head.Length);
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                byte[] body = aes.EncryptCbc(Encoding.UTF8.GetBytes(text), iv, PaddingMode.PKCS7);
                stream.Write(body, 0, body.Length);
            }
        }
    }
}
