using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BeldaTra.Utils
{
	public static class StringCipher
	{
		// This constant is used to determine the keysize of the encryption algorithm in bits.
		private const int keysize = 256;
		public static readonly string DefaultPassword = "DEFAULT_PASSWORD_PLACEHOLDER";

		static readonly byte[] initVectorBytes = Encoding.ASCII.GetBytes ("fo36aqxz567h90l4");

		public static string Encrypt(string plainText, string passPhrase){
			var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
			using (PasswordDeriveBytes password = new PasswordDeriveBytes (passPhrase, null)) {
				byte[] keyBytes = password.GetBytes(keysize / 8);
				using (var symmetricKey = new RijndaelManaged()) {
					symmetricKey.Mode = CipherMode.CBC;
					using (ICryptoTransform encryptor = symmetricKey.CreateEncryptor (keyBytes, initVectorBytes)) {
						using (MemoryStream memoryStream = new MemoryStream ()) {
							using (CryptoStream cryptoStream = new CryptoStream (memoryStream, encryptor, CryptoStreamMode.Write)) {
								cryptoStream.Write (plainTextBytes, 0, plainTextBytes.Length);
								cryptoStream.FlushFinalBlock ();
								byte[] cipherTextBytes = memoryStream.ToArray ();
								return Convert.ToBase64String (cipherTextBytes);
							}
						}
					}
				}
			}
		}

		public static string Decrypt(string cipherText, string passPhrase){
			var cipherTextBytes = Convert.FromBase64String(cipherText);
			using (var password = new PasswordDeriveBytes(passPhrase, null)) {
				byte[] keyBytes = password.GetBytes(keysize / 8);
				using (var symmetricKey = new RijndaelManaged()) {
					symmetricKey.Mode = CipherMode.CBC;
					using (ICryptoTransform decryptor = symmetricKey.CreateDecryptor (keyBytes, initVectorBytes)) {
						using (var memoryStream = new MemoryStream (cipherTextBytes)) {
							using (CryptoStream cryptoStream = new CryptoStream (memoryStream, decryptor, CryptoStreamMode.Read)) {
								byte[] plainTextBytes = new byte[cipherTextBytes.Length];
								// One Read may return only part of the text (CryptoStream on .NET 6 and
								// later), so it reads until the end.
								int decryptedByteCount = 0, count;
								while ((count = cryptoStream.Read (plainTextBytes, decryptedByteCount, plainTextBytes.Length - decryptedByteCount)) > 0)
									decryptedByteCount += count;
								return Encoding.UTF8.GetString (plainTextBytes, 0, decryptedByteCount);
							}
						}
					}
				}
			}
		}
	}
}
