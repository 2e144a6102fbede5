/*
 * Symmetric string encryption helpers. Encrypt turns text into UTF-16 bytes, AES-encrypts them
 * with a key and IV derived by PBKDF2 from a fixed passphrase and returns Base64. Decrypt reverses
 * each step in the opposite order.
 */
using ObroZa.Shared.Dtos;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ObroZa.Client.Maui.Utils;

public class CryptoHelper
{
	public static string Encrypt(string encryptString)
	{
		string encryptionKey = "ENCRYPTION_KEY_PLACEHOLDER";
		byte[] plainBytes = Encoding.Unicode.GetBytes(encryptString);
		using (Aes aes = Aes.Create())
		{
			// Key (32 bytes) and IV (16 bytes) are drawn in that order from one derivation.
			// Decrypt repeats the same calls, so both sides get identical values.
			Rfc2898DeriveBytes rfc2898DeriveBytes = new Rfc2898DeriveBytes(encryptionKey, new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
			aes.Key = rfc2898DeriveBytes.GetBytes(32);
			aes.IV = rfc2898DeriveBytes.GetBytes(16);
			using (MemoryStream memoryStream = new MemoryStream())
			{
				using (CryptoStream cryptoStream = new CryptoStream(memoryStream, aes.CreateEncryptor(), CryptoStreamMode.Write))
				{
					cryptoStream.Write(plainBytes, 0, plainBytes.Length);
					// Closing the CryptoStream flushes the final padded block into memoryStream
					// before ToArray reads it.
					cryptoStream.Close();
				}
				encryptString = Convert.ToBase64String(memoryStream.ToArray());
			}
		}
		return encryptString;
	}

	public static string Decrypt(string cipherText)
	{
		byte[] cipherBytes;
		string encryptionKey = "ENCRYPTION_KEY_PLACEHOLDER";
        // Turns spaces back into '+', so Base64 whose plus signs became spaces, for example in a
        // URL query, decodes again: "ab cd" becomes "ab+cd".
        cipherText = cipherText.Replace(" ", "+");
		cipherBytes = Convert.FromBase64String(cipherText);
        using (Aes aes = Aes.Create())
		{
			Rfc2898DeriveBytes rfc2898DeriveBytes = new Rfc2898DeriveBytes(encryptionKey, new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
			aes.Key = rfc2898DeriveBytes.GetBytes(32);
			aes.IV = rfc2898DeriveBytes.GetBytes(16);
			using (MemoryStream memoryStream = new MemoryStream())
			{
				using (CryptoStream cryptoStream = new CryptoStream(memoryStream, aes.CreateDecryptor(), CryptoStreamMode.Write))
				{
                    cryptoStream.Write(cipherBytes, 0, cipherBytes.Length);
					cryptoStream.Close();
				}
				// Decoded as UTF-16 to match the Encoding.Unicode used by Encrypt.
				cipherText = Encoding.Unicode.GetString(memoryStream.ToArray());
			}
		}
		return cipherText;
	}
}
