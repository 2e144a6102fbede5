/*
 * Encrypts and decrypts strings with AES through BCEngine, using UTF-8 text, PKCS7 padding and
 * base64 ciphertext, and generates random base64 passwords.
 */
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Security;
using System.Text;

namespace ObroZa.Client.Maui.Utils;
public class BCCrypt
{
    private readonly Encoding _encoding = Encoding.UTF8;
    private readonly IBlockCipherPadding _padding = new Pkcs7Padding();

    public BCCrypt() { }



    public string AESEncryption(string plain, string key, bool fips)
    {
        var engine = new BCEngine(new AesEngine(), _encoding);
        engine.SetPadding(_padding);
        return engine.Encrypt(plain, key);
    }

    public string AESDecryption(string cipher, string key, bool fips)
    {
        BCEngine engine = new(new AesEngine(), _encoding);
        engine.SetPadding(_padding);
        return engine.Decrypt(cipher, key);
    }

    public string NewPassword()
    {
        // 16 bytes from SecureRandom encode to a 24-character base64 string ending in "==".
        var passwordBytes = new byte[16];
        SecureRandom rand = new SecureRandom();
        rand.NextBytes(passwordBytes);
        return Convert.ToBase64String(passwordBytes);
    }
}
