using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Torvoza.Kingshop.Commons
{
    /// <summary>
    /// Helpers shared by the online-sales module.
    /// </summary>
    public static class Common
    {
        /// <summary>
        /// Decodes a value stored DES-encoded (CBC mode, key and IV as ASCII bytes): Base64 text
        /// in, UTF-8 text out.
        /// </summary>
        public static string Decode(string text, string key, string iv)
        {
            using (DES des = DES.Create())
            using (ICryptoTransform decryptor = des.CreateDecryptor(Encoding.ASCII.GetBytes(key), Encoding.ASCII.GetBytes(iv)))
            {
                byte[] data = Convert.FromBase64String(text);
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }
    }
}
