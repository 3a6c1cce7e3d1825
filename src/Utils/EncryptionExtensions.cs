using System;
using System.IO;
using System.Security.Cryptography;

namespace TelnoLio.IKS.Utils
{
	/// <summary>
	/// Шифрование/дешифровка строки с использованием алгоритма Rijndael
	/// <see cref="http://msdn.microsoft.com/ru-ru/library/system.security.cryptography.rijndaelmanaged(v=vs.110).aspx"/>
	/// </summary>
	public static class EncryptionExtensions
	{
		/// <summary>
		/// Дешифровка строки алгоритмом Rijndael
		/// </summary>
		/// <param name="cipherText"></param>
		/// <param name="Key"></param>
		/// <param name="IV"></param>
		/// <returns></returns>
		public static string Decrypt(this byte[] cipherText, byte[] Key, byte[] IV)
		{
			// Check arguments. 
			if (cipherText == null || cipherText.Length == 0)
				throw new ArgumentNullException("cipherText");

			// Key and IV lengths are not checked here. Rijndael rejects sizes it doesn't support
			// when they are assigned.
			if (Key == null || Key.Length == 0)
				throw new ArgumentNullException("Key");

			if (IV == null || IV.Length == 0)
				throw new ArgumentNullException("IV");

			// Declare the string used to hold 
			// the decrypted text. 
			string plaintext = null;

			// Create an Rijndael object 
			// with the specified key and IV. 
			using (Rijndael rijAlg = Rijndael.Create())
			{
				//Settings 
				rijAlg.Key = Key;
				rijAlg.IV = IV;

				// Create a decrytor to perform the stream transform. 
				ICryptoTransform decryptor = rijAlg.CreateDecryptor(rijAlg.Key, rijAlg.IV);

				// Create the streams used for decryption. 
				using (var msDecrypt = new MemoryStream(cipherText))
				{
					// ReadToEnd triggers padding removal. A wrong key or IV surfaces as a
					// CryptographicException or as garbled text.
					using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
					{
						// StreamReader detects the encoding and defaults to UTF-8, matching
						// StreamWriter in Encrypt.
						using (var srDecrypt = new StreamReader(csDecrypt))
						{
							// Read the decrypted bytes from the decrypting stream 
							// and place them in a string.
							plaintext = srDecrypt.ReadToEnd();
						}
					}
				}
			}
			return plaintext;
		}

		/// <summary>
		/// Шифрование строки алгоритмом Rijndael
		/// </summary>
		/// <param name="plainText"></param>
		/// <param name="Key"></param>
		/// <param name="IV"></param>
		/// <returns></returns>
		public static byte[] Encrypt(this string plainText, byte[] Key, byte[] IV)
		{
			// Check arguments. 
			if (String.IsNullOrEmpty(plainText))
				throw new ArgumentNullException("plainText");

			if (Key == null || Key.Length == 0)
				throw new ArgumentNullException("Key");

			if (IV == null || IV.Length == 0)
				throw new ArgumentNullException("IV");

			byte[] encrypted;

			// Create an Rijndael object 
			// with the specified key and IV. 
			using (Rijndael rijAlg = Rijndael.Create())
			{
				//Settings 
				rijAlg.Key = Key;
				rijAlg.IV = IV;

				// Create an encryptor to perform the stream transform. 
				ICryptoTransform encryptor = rijAlg.CreateEncryptor(rijAlg.Key, rijAlg.IV);

				// Create the streams used for encryption. 
				using (var msEncrypt = new MemoryStream())
				{
					// The StreamWriter has to be disposed before ToArray. That flushes the writer
					// and closes the CryptoStream, which writes the final padded block; reading
					// earlier would lose the tail.
					using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
					{
						using (var swEncrypt = new StreamWriter(csEncrypt))
							swEncrypt.Write(plainText);

						// MemoryStream.ToArray still works after the stream is closed.
						encrypted = msEncrypt.ToArray();
					}
				}
			}
			// Return the encrypted bytes from the memory stream. 
			return encrypted;
		}
	}
}
