// net48 backport: the .NET 8 crypto members that SecureChannel calls and that neither .NET
// Framework 4.8 nor the Polyfill package gives (AesGcm, HKDF, Rfc2898DeriveBytes.Pbkdf2,
// HMACSHA256.HashData, BigInteger.ToByteArray(isUnsigned, isBigEndian)). Not product code.
using System.Numerics;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Security.Cryptography;

/// <summary>AES-GCM with the .NET 8 shape, handed on to BouncyCastle's GCM.</summary>
internal sealed class AesGcm(byte[] key, int tagSizeInBytes) : IDisposable
{
    private readonly byte[] _key = (byte[])key.Clone();

    private GcmBlockCipher Cipher(bool encrypt, byte[] nonce)
    {
        var gcm = new GcmBlockCipher(new AesEngine());
        gcm.Init(encrypt, new AeadParameters(new KeyParameter(_key), tagSizeInBytes * 8, nonce));
        return gcm;
    }

    public void Encrypt(byte[] nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext, Span<byte> tag)
    {
        var gcm = Cipher(true, nonce);
        var output = new byte[plaintext.Length + tagSizeInBytes];
        int n = gcm.ProcessBytes(plaintext.ToArray(), 0, plaintext.Length, output, 0);
        gcm.DoFinal(output, n);
        output.AsSpan(0, plaintext.Length).CopyTo(ciphertext);
        output.AsSpan(plaintext.Length, tagSizeInBytes).CopyTo(tag);
    }

    public void Decrypt(byte[] nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext)
    {
        var gcm = Cipher(false, nonce);
        var input = new byte[ciphertext.Length + tag.Length];
        ciphertext.CopyTo(input);
        tag.CopyTo(input.AsSpan(ciphertext.Length));
        var output = new byte[ciphertext.Length];
        try
        {
            int n = gcm.ProcessBytes(input, 0, input.Length, output, 0);
            gcm.DoFinal(output, n);
        }
        catch (Org.BouncyCastle.Crypto.InvalidCipherTextException e)
        {
            throw new CryptographicException("The computed authentication tag did not match the input authentication tag.", e);
        }
        output.CopyTo(plaintext);
    }

    public void Dispose() => Array.Clear(_key, 0, _key.Length);
}

/// <summary>HKDF (RFC 5869) over HMAC-SHA256.</summary>
internal static class HKDF
{
    public static byte[] DeriveKey(HashAlgorithmName hash, byte[] ikm, int outputLength, byte[] salt, byte[] info)
    {
        if (hash != HashAlgorithmName.SHA256) throw new NotSupportedException(hash.Name);
        using var extract = new HMACSHA256(salt.Length > 0 ? salt : new byte[32]);
        using var expand = new HMACSHA256(extract.ComputeHash(ikm));
        var okm = new byte[outputLength];
        byte[] t = [];
        for (int done = 0, i = 1; done < outputLength; i++)
        {
            t = expand.ComputeHash([.. t, .. info, (byte)i]);
            Array.Copy(t, 0, okm, done, Math.Min(t.Length, outputLength - done));
            done += t.Length;
        }
        return okm;
    }
}

internal static class CryptoBackports
{
    extension(Rfc2898DeriveBytes)
    {
        public static byte[] Pbkdf2(byte[] password, byte[] salt, int iterations, HashAlgorithmName hash, int outputLength)
        {
            if (hash != HashAlgorithmName.SHA256) throw new NotSupportedException(hash.Name);
            var gen = new Org.BouncyCastle.Crypto.Generators.Pkcs5S2ParametersGenerator(new Org.BouncyCastle.Crypto.Digests.Sha256Digest());
            gen.Init(password, salt, iterations);
            return ((KeyParameter)gen.GenerateDerivedMacParameters(outputLength * 8)).GetKey();
        }
    }

    extension(HMACSHA256)
    {
        public static byte[] HashData(byte[] key, byte[] source)
        {
            using var mac = new HMACSHA256(key);
            return mac.ComputeHash(source);
        }
    }

    /// <summary>Unsigned big-endian bytes, as .NET 8's ToByteArray(isUnsigned: true, isBigEndian: true).</summary>
    public static byte[] ToByteArray(this BigInteger value, bool isUnsigned, bool isBigEndian)
    {
        byte[] le = value.ToByteArray();
        int len = le.Length;
        if (isUnsigned && len > 1 && le[len - 1] == 0) len--;
        var r = le.Take(len).ToArray();
        if (isBigEndian) Array.Reverse(r);
        return r;
    }
}
