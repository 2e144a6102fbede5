/*
 * Encrypts and decrypts strings with a block cipher in one DoFinal pass. Encrypt encodes the text,
 * runs the cipher and returns base64, and Decrypt reverses those steps. Each call wraps the same
 * block cipher in a new padded buffer, using PKCS7 when no padding was set.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;
using System.Text;

namespace ObroZa.Client.Maui.Utils;
public class BCEngine
{
    private readonly Encoding _encoding;
    private readonly IBlockCipher _blockCipher;
    private PaddedBufferedBlockCipher? _cipher;
    private IBlockCipherPadding? _padding;

    public BCEngine(IBlockCipher blockCipher, Encoding encoding)
    {
        _blockCipher = blockCipher;
        _encoding = encoding;
    }

    public void SetPadding(IBlockCipherPadding padding)
    {
        // A null padding is ignored, and any padding set earlier stays in place.
        if (padding != null)
        {
            _padding = padding;
        }
    }

    public string Encrypt(string plain, string key)
    {
        var cipherBytes = CryptoProcess(true, _encoding.GetBytes(plain), key);
        return Convert.ToBase64String(cipherBytes);
    }
    public string Decrypt(string cipher, string key)
    {
        var plainBytes = CryptoProcess(false, Convert.FromBase64String(cipher), key);
        return _encoding.GetString(plainBytes, 0, plainBytes.Length);
    }

    private byte[]? CryptoProcess(bool isEncryption, byte[] input, string key)
    {
        byte[] keyBytes, output = null;
        try
        {
            _cipher = _padding == null
                ? new PaddedBufferedBlockCipher(_blockCipher, new Pkcs7Padding())
                : new PaddedBufferedBlockCipher(_blockCipher, _padding);

            keyBytes = _encoding.GetBytes(key);
            // The key is the encoded key string itself; for AES it must encode to 16, 24 or 32
            // bytes, or Init throws.
            _cipher.Init(isEncryption, new KeyParameter(keyBytes));
            // On decryption, bad padding raises InvalidCipherTextException, a CryptoException
            // subtype, so the catch below handles it.
            output = _cipher.DoFinal(input);
        }
        catch (CryptoException ex)
        {
            // Only the message is kept, so callers see a plain CryptoException without the
            // original type or stack trace.
            throw new CryptoException(ex.Message);
        }
        return output;
    }
}
