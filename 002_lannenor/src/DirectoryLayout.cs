/*
 * Encrypts and decrypts strings with Rijndael in CBC mode, deriving a 32-byte key from a password
 * and salt with Rfc2898DeriveBytes (PBKDF2) and using the IV's ASCII bytes. FindAssistant turns
 * UTF-8 text into Base64 ciphertext, and SelectVector turns that Base64 back into text. The
 * one-argument overloads use the class's static password, salt and IV. The int overloads get all
 * three from Utils by one shared number. A value only round-trips when both directions use the
 * same password, salt and IV.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace lannenor
{
    class DirectoryLayout
    {
        public DirectoryLayout()
        {
        }

        /// <summary>
        /// 加密密碼
        /// </summary>
        private static readonly string currentContainer = StubList.SelectVector(46789);
        /// <summary>
        /// 鹽值
        /// </summary>
        private static readonly string caption = StubList.SelectVector(46810);
        /// <summary>
        /// 初始化向量
        /// </summary>
        private static readonly string sessionCollection = StubList.SelectVector(46829);

        /// <summary>
        /// Reverses FindAssistant. The input is Base64, and the key is derived exactly as in
        /// encryption. The IV must be one block long: 16 ASCII bytes for the default 128-bit block.
        /// </summary>
        internal static string SelectVector(string val, string pw, string salt, string iv)
        {
            byte[] crypted = Convert.FromBase64String(val);

            // 获取密钥 
            byte[] key = new Rfc2898DeriveBytes(pw, System.Text.Encoding.ASCII.GetBytes(salt)).GetBytes(32);
            RijndaelManaged rsa = new RijndaelManaged();
            rsa.Mode = CipherMode.CBC;
            // The decryptor strips no padding, so the zero fill added by FindAssistant stays in
            // the output until the final TrimEnd.
            rsa.Padding = PaddingMode.None;
            ICryptoTransform decryptor = rsa.CreateDecryptor(key, System.Text.Encoding.ASCII.GetBytes(iv));

            MemoryStream memoryStream = new MemoryStream(crypted);
            CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);

            // The plaintext can be no longer than the ciphertext, so a buffer of that size is
            // enough for the read.
            byte[] plainText = new byte[crypted.Length];
            int decryptedCount = cryptoStream.Read(plainText, 0, plainText.Length);
            memoryStream.Close();
            cryptoStream.Close();
            // Only the bytes actually read are decoded. Trailing characters from the looked-up set
            // are then removed.
            return Encoding.UTF8.GetString(plainText, 0, decryptedCount).TrimEnd(StubList.SelectVector(37536).ToCharArray());
        }

        /// <summary>
        /// Zeros padding fills the last block with zero bytes. For example, "hello" is 5 bytes,
        /// becomes one 16-byte block, and gives 24 Base64 characters.
        /// </summary>
        internal static string FindAssistant(string val, string pw, string salt, string iv)
        {
            byte[] toEncrypt = Encoding.UTF8.GetBytes(val);
            // 获取密钥 
            byte[] key = new Rfc2898DeriveBytes(pw, System.Text.Encoding.ASCII.GetBytes(salt)).GetBytes(32);
            RijndaelManaged rsa = new RijndaelManaged();
            rsa.Mode = CipherMode.CBC;
            rsa.Padding = PaddingMode.Zeros;
            ICryptoTransform encryptor = rsa.CreateEncryptor(key, System.Text.Encoding.ASCII.GetBytes(iv));

            byte[] plainText = null;

            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                {
                    cryptoStream.Write(toEncrypt, 0, toEncrypt.Length);
                    // FlushFinalBlock pushes the padded last block into memoryStream. Without it,
                    // ToArray would miss the final block.
                    cryptoStream.FlushFinalBlock();
                    plainText = memoryStream.ToArray();
                    cryptoStream.Close();
                }
                memoryStream.Close();
            }

            return Convert.ToBase64String(plainText);
        }

        internal static string SelectVector(string val)
        {
            return SelectVector(val, currentContainer, caption, sessionCollection);
        }

        internal static string FindAssistant(string val)
        {
            return FindAssistant(val, currentContainer, caption, sessionCollection);
        }

        internal static string SelectVector(string val, int org)
        {
            // Passes the three Utils results for org as password, salt and IV, in that order.
            return SelectVector(val, Utils.OrderAspect(org), Utils.ListNode(org), Utils.LoadResource(org));
        }

        internal static string FindAssistant(string val, int org)
        {
            return FindAssistant(val, Utils.OrderAspect(org), Utils.ListNode(org), Utils.LoadResource(org));
        }
    }

}
