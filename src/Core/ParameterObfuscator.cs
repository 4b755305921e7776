/*
 * Turns text into lowercase hex of Rijndael ciphertext and back, and turns a query string into a
 * JSON object. EncryptAndEncode encodes the text as UTF-8, encrypts it with AesEncrypt and
 * hex-encodes the bytes. DecodeAndDecrypt reverses this by parsing hex pairs and running
 * AesDecrypt. Both cipher paths build a fresh algorithm from GetCryptoAlgorithm and pass the one
 * shared keyAndIvBytes array as both key and IV, so text round-trips only while that array stays
 * the same.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xamarin.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace BeldaTra.Core
{
    /// <summary>
    /// keyAndIvBytes holds the UTF-8 bytes of a string and is passed as both key and IV to every
    /// encryptor and decryptor. Creating a transform fails if its length doesn't suit the algorithm
    /// in either role.
    /// </summary>
    public class ParameterObfuscator {
        /// <summary>
        /// Secret String value key
        /// </summary>
        static byte[] keyAndIvBytes = Encoding.UTF8.GetBytes ("REPLACE_WITH_KEY");

        private static string ByteArrayToHexString (byte[] ba) {
            // BitConverter gives pairs such as "0A-FF"; removing the dashes leaves uppercase
            // "0AFF", which EncryptAndEncode then lowercases.
            return System.BitConverter.ToString (ba).Replace ("-", string.Empty);
        }

        private static byte[] StringToByteArray (string hex) {
            // Each even offset is read as a two-character base-16 byte, so "0aff" gives {0x0A,
            // 0xFF}. With an odd length the last Substring runs past the end and throws, and a
            // non-hex pair throws FormatException.
            return Enumerable.Range (0, hex.Length)
                .Where (x => x % 2 == 0)
                .Select (x => Convert.ToByte (hex.Substring (x, 2), 16))
                .ToArray ();
        }

        public static string DecodeAndDecrypt (string cipherText) {
            // Hex case doesn't matter here, since Convert.ToByte with base 16 accepts both cases.
            string result = AesDecrypt (StringToByteArray (cipherText));
            return result;
        }

        public static string QueryStringToJson (string query) {
            string jsonString = string.Empty;

            string usernameParam = null;
            string bcryptpwParam = null;
            string tokenParam = null;

            // A part is matched if its whole text contains a name, value included, and the tests
            // run in the order username, bcrypt_pw, login_token. A later duplicate overwrites an
            // earlier one. A matched part with no '=' throws, because index 1 is missing.
            string[] splits = query.Split ('&');
            foreach (var split in splits) {
                if (split.Contains ("username")) {
                    // Splitting at most once keeps everything after the first '=', so
                    // "username=a=b" gives "a=b". The value is taken as written, with no URL
                    // decoding.
                    usernameParam = split.Split (new[] { '=' }, 2) [1];
                } else if (split.Contains ("bcrypt_pw")) {
                    bcryptpwParam = split.Split (new[] { '=' }, 2) [1];
                } else if (split.Contains ("login_token")) {
                    tokenParam = split.Split (new[] { '=' }, 2) [1];
                }
            }
            
            // Parameters that were not found stay null but are still added, so the object always
            // carries all three keys.
            JObject obj = new JObject ();
            obj.Add ("username", usernameParam);
            obj.Add ("bcrypt_pw", bcryptpwParam);
            obj.Add ("login_token", tokenParam);
            
            jsonString = obj.ToString ();

            return jsonString;
        }
        
        public static string EncryptAndEncode (string plaintext) {
            // Each ciphertext byte becomes two lowercase hex characters. With the default 16-byte
            // block and PKCS7 padding, a 5-byte text gives 16 bytes, or 32 characters, and a
            // 16-byte text gets a full extra block, giving 64.
            return ByteArrayToHexString (AesEncrypt (plaintext)).ToLower ();
        }

        static string AesDecrypt (byte[] inputBytes)
        {
            // Declare the string used to hold
            // the decrypted text.
            string plaintext = string.Empty;

            // Create an RijndaelManaged object
            // with the specified key and IV.
            using (MemoryStream msDecrypt = new MemoryStream (inputBytes)){
                // Uses the same key, IV, CBC mode and PKCS7 padding as AesEncrypt. Bytes made any
                // other way may fail padding removal and throw a CryptographicException.
                using (CryptoStream csDecrypt = new CryptoStream (msDecrypt, GetCryptoAlgorithm().CreateDecryptor(keyAndIvBytes, keyAndIvBytes), CryptoStreamMode.Read))
                {
                    // Read the decrypted bytes from the decrypting stream
                    // and place them in a string.
                    using (StreamReader srDecrypt = new StreamReader (csDecrypt)) {
                        // The StreamReader decodes as UTF-8 by default, which matches the encoding
                        // AesEncrypt used.
                        plaintext = srDecrypt.ReadToEnd ();
                    }
                }
            }
            return plaintext;
        }

        private static byte[] AesEncrypt (string inputText)
        {
            // Convert string to bytes with UTF8
            // so that any unicode characters in your
            // query will be properly transformed
            byte[] textByteArray = Encoding.UTF8.GetBytes (inputText);
            byte[] encryptedBytes = null;

            using (MemoryStream msEncrypt = new MemoryStream ())
            {
                // Create a CryptoStream object
                // with a new RijndaelManaged obj.
                using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, GetCryptoAlgorithm().CreateEncryptor(keyAndIvBytes,keyAndIvBytes), CryptoStreamMode.Write))
                {
                    csEncrypt.Write (textByteArray, 0, textByteArray.Length);
                    // Flushing the final block writes the padding. Without it the last block would
                    // be missing from the stream.
                    csEncrypt.FlushFinalBlock ();
                    encryptedBytes = msEncrypt.ToArray ();
                }
            }
            // Return the final byte array 
            // to EncryptAndEncode.
            return encryptedBytes;
        }


        /// <summary>
        /// Each call makes a new instance. The caller supplies the key through CreateEncryptor or
        /// CreateDecryptor; only mode and padding are set here, so the block size stays at its
        /// default.
        /// </summary>
        static RijndaelManaged GetCryptoAlgorithm()
        {
            RijndaelManaged algorithm = new RijndaelManaged();
            //set the mode and padding
            algorithm.Padding = PaddingMode.PKCS7;
            algorithm.Mode = CipherMode.CBC;
            return algorithm;
        }
    }
}
