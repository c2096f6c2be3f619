/*
 * Wraps RSACryptoServiceProvider around a key pair stored as XML strings. CreateKey fills both
 * keys, Encrypt uses the public key and Decrypt uses the private key, and each call builds a fresh
 * provider from the XML. Text is turned into bytes through ByteConverter, which is UTF-16 by
 * default, and is padded with PKCS#1 v1.5. The S methods carry the cipher bytes as
 * hyphen-separated hex text.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Telreria
{
    public class RSA
    {
        /// <summary>
        /// all public and private key
        /// </summary>
        /// <returns>concatenated keys</returns>
        public override string ToString()
        {
            return "Public: " + PublicKey + Environment.NewLine + "Private: " + PrivateKey;
        }

        /// <summary>
        /// Both keys are empty strings until CreateKey runs or a caller assigns them.
        /// </summary>
        public string PublicKey = ""; //xml string public key
        public string PrivateKey = ""; //xml string private key

        /// <summary>
        /// Both directions use this field, so changing it between encrypting and decrypting garbles
        /// the text. UnicodeEncoding takes two bytes per character, so with a 2048-bit key at most
        /// 245 bytes, or 122 characters, fit in one Encrypt call.
        /// </summary>
        public Encoding ByteConverter = new UnicodeEncoding();
        /// <summary>
        /// RSA Encryption object current RSA, 1024, 2048, 4096
        /// </summary>
        public RSA()
        {
        }


        /// <summary>
        /// Creates a new RSA key of width size 1024,2048,4096
        /// </summary>
        /// <param name="size">1024, 2048, 4096</param>
        public void CreateKey(int size)
        {
            // The public XML holds only the modulus and exponent; the private XML adds the private
            // parameters.
            using (var rsa = new RSACryptoServiceProvider(size))
            {
                PublicKey = rsa.ToXmlString(false);
                PrivateKey = rsa.ToXmlString(true);
            };
        }
        public byte[] Encrypt(string plain_text)
        {
            return Encrypt(plain_text, PublicKey);
        }
        public string EncryptS(string plain_text)
        {
            // BitConverter.ToString gives uppercase hex pairs joined by hyphens, so bytes 10 and
            // 255 become "0A-FF"; DecryptS reverses this.
            return BitConverter.ToString(Encrypt(plain_text, PublicKey));
        }
        /// <summary>
        /// The PublicKey parameter hides the field of the same name, so this overload works with
        /// whatever key is passed in.
        /// </summary>
        public byte[] Encrypt(string plain_text, string PublicKey)
        {
            if (PublicKey == null || PublicKey.Length == 0)
            {
                throw new Exception("No PublicKey in RSA object.");
            }
            if (plain_text == null) throw new Exception("No data to encrypt");
            byte[] bytes_plain_text = ByteConverter.GetBytes(plain_text);
            byte[] bytes_cipher_text;
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(PublicKey);
                // false selects PKCS#1 v1.5 padding rather than OAEP, and Decrypt uses the same
                // choice.
                bytes_cipher_text = rsa.Encrypt(bytes_plain_text, false);
            }
            return bytes_cipher_text;
        }

        public string DecryptS(string encryptedData)
        {
            
            if (encryptedData == null) throw new Exception("No data to decrypt");

            // Turns the hex text back into bytes, then decrypts with the stored private key.
            return Decrypt(byte_array_from_string(encryptedData), PrivateKey);
        }

        public string Decrypt(byte[] encryptedData)
        {
            return Decrypt(encryptedData, PrivateKey);
        }

        /// <summary>
        /// The PrivateKey parameter hides the field of the same name, so any private key XML can be
        /// passed in.
        /// </summary>
        public string Decrypt(byte[] encryptedData, string PrivateKey)
        {
            if (PrivateKey == null || PrivateKey.Length == 0)
            {
                throw new Exception("No PrivateKey in RSA object.");
            }
            if (encryptedData == null) throw new Exception("No data to decrypt");
            try
            {
                byte[] plainBytes;
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(PrivateKey);
                    plainBytes = rsa.Decrypt(encryptedData, false);
                }
                return ByteConverter.GetString(plainBytes);
            }
            catch (Exception e)
            {
                // A failure is thrown, so that its text is never taken for decrypted text.
                throw new Exception("Error Decrypting", e);
            }
        }

        /// <summary>
        /// Splits on '-' and parses each piece as hex, keeping the first byte from BitConverter,
        /// which is the low byte on little-endian machines. For example, "0A-FF" gives {10, 255},
        /// and an empty string fails in int.Parse.
        /// </summary>
        private byte[] byte_array_from_string(string s)
        {

            string[] ss = s.Split('-');

            byte[] bytes = new byte[ss.Length];
            for (int i = 0; i < ss.Length; i++)
            {
                int x = int.Parse(ss[i], System.Globalization.NumberStyles.HexNumber);
                bytes[i] = BitConverter.GetBytes(x)[0];
            }
            return bytes;
        }
    }
}
