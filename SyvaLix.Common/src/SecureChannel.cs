using System.Buffers;
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;

namespace SyvaLix.Common;

public enum MsgType : byte
{
    ViewerHello = 1,
    FrameAck = 2,
    SetQuality = 3,
    SelectScreen = 4,
    MouseMove = 16,
    MouseButton = 17,
    MouseWheel = 18,
    Key = 19,
    SendSas = 20,

    // Remote shell
    ShellStart = 48,
    ShellInput = 49,
    ShellStop = 50,

    // File manager
    ListDir = 67,
    Download = 68,
    ListTree = 70,
    MakeDir = 71,

    // Clipboard
    ClipboardText = 32,

    Chat = 33,
    P2PSwitch = 34,
    FileBegin = 64,
    FileChunk = 65,
    FileEnd = 66,
    FileError = 69,
    FileResume = 72,
    Hello = 128,
    Frame = 129,
    Denied = 130,

    // Shell output (host -> viewer)
    ShellOutput = 144,
    ShellExited = 145,

    // File listing (host -> viewer)
    DirListing = 160,
    TreeListing = 161,
    Info = 162,
}

/// <summary>
/// Encrypted and authenticated communication channel.
///
/// Key agreement: mutual SRP-6a (SHA-256, RFC 5054 2048-bit group).
/// The password itself NEVER leaves the client. Session keys and HKDF are SHA-256.
/// </summary>
public sealed class SecureChannel : IDisposable
{
    private static readonly byte[] Magic = "PRCN2"u8.ToArray();
    private const int Iterations = 100_000;
    private const int TagSize = 16;
    private const int NLen = 256;
    public const int MaxMessageSize = 32 * 1024 * 1024;

    // RFC 5054 2048-bit group, g = 2.
    private static readonly BigInteger N = BigInteger.Parse(
        "0FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74" +
        "020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F1437" +
        "4FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7ED" +
        "EE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF05" +
        "98DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB" +
        "9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3B" +
        "E39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF695581718" +
        "3995497CEA956AE515D2261898FA051015728E5A8AACAA68FFFFFFFFFFFFFFFF",
        System.Globalization.NumberStyles.HexNumber);
    private static readonly BigInteger G = 2;
    /// <summary>
    /// SRP multiplier k = SHA-256(Pad(N) | Pad(g)). Both values are padded to 256 bytes so host and
    /// viewer hash identical bytes.
    /// </summary>
    private static readonly BigInteger Kmul = ToInt(SHA256.HashData(Concat(Pad(N), Pad(G))));

    private Stream _stream;
    private readonly AesGcm _enc, _dec;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private ulong _sendCounter, _recvCounter;
    private readonly byte[] _lenBuf = new byte[4];
    private int _disposed;

    private SecureChannel(Stream stream, byte[] encKey, byte[] decKey)
    {
        _stream = stream;
        _enc = new AesGcm(encKey, TagSize);
        _dec = new AesGcm(decKey, TagSize);
        // AesGcm has already taken the keys, so the caller's copies are wiped.
        CryptographicOperations.ZeroMemory(encKey);
        CryptographicOperations.ZeroMemory(decKey);
    }

    // --- Math helpers ---
    // net48's BigInteger takes little-endian two's complement only: the bytes are reversed and a
    // zero sign byte is appended so the value stays unsigned.
    private static BigInteger ToInt(ReadOnlySpan<byte> bytes) => new([.. Enumerable.Reverse(bytes.ToArray()), (byte)0]);

    /// <summary>Fixed-width big-endian encoding (like a C struct, no length prefix).</summary>
    private static byte[] Pad(BigInteger v)
    {
        var b = v.ToByteArray(isUnsigned: true, isBigEndian: true);
        // Values wider than 256 bytes are rejected. Shorter ones are left-padded with zeros, so
        // the hash and HMAC inputs always have a fixed width.
        if (b.Length == NLen) return b;
        if (b.Length > NLen) throw new InvalidDataException("Geçersiz değer.");
        var padded = new byte[NLen];
        b.CopyTo(padded, NLen - b.Length);
        return padded;
    }

    private static byte[] Concat(params byte[][] parts)
    {
        var r = new byte[parts.Sum(p => p.Length)];
        int o = 0;
        foreach (var p in parts) { p.CopyTo(r, o); o += p.Length; }
        return r;
    }

    private static BigInteger RandomExponent() => ToInt(RandomNumberGenerator.GetBytes(32));

    private static BigInteger DeriveX(string password, byte[] salt) =>
        ToInt(Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, Iterations, HashAlgorithmName.SHA256, 32));

    /// <summary>
    /// Accepts only 1 &lt; v &lt; N-1. This excludes 0, 1, N-1 and anything at or above N.
    /// </summary>
    private static bool ValidPublic(BigInteger v) => v > BigInteger.One && v < N - 1;

    // --- Handshake ---
    /// <summary>Host (controlled computer) side.</summary>
    public static async Task<SecureChannel> AcceptAsHostAsync(Stream stream, string password, CancellationToken ct)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        var (b, bPub, v) = await Task.Run(() =>
        {
            BigInteger v = BigInteger.ModPow(G, DeriveX(password, salt), N);
            BigInteger b = RandomExponent();
            // B = k·v + g^b mod N. Mixing in v ties B to the password, so the viewer cannot finish
            // the exchange without knowing it.
            BigInteger bPub = (Kmul * v + BigInteger.ModPow(G, b, N)) % N;
            return (b, bPub, v);
        }, ct).ConfigureAwait(false);

        byte[] bBytes = Pad(bPub);
        await stream.WriteAsync(Concat(Magic, salt, bBytes), ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);

        byte[] resp = new byte[NLen + 32];
        await stream.ReadExactlyAsync(resp, ct).ConfigureAwait(false);
        // The response is A (256 bytes) followed by m1 (32 bytes).
        byte[] aBytes = resp[..NLen], m1 = resp[NLen..];
        BigInteger aPub = ToInt(aBytes);

        byte[]? key = null;
        if (ValidPublic(aPub))
        {
            key = await Task.Run(() =>
            {
                BigInteger u = ToInt(SHA256.HashData(Concat(aBytes, bBytes)));
                // S = (A · v^u)^b mod N, with v = g^x as the verifier. This equals the viewer's S
                // only when both sides derived the same x from the password and salt.
                BigInteger s = BigInteger.ModPow(aPub * BigInteger.ModPow(v, u, N) % N, b, N);
                return SHA256.HashData(Pad(s));
            }, ct).ConfigureAwait(false);
        }
        // m1 must equal HMAC(key, "viewer" | salt | A | B). The comparison is fixed-time. An
        // invalid A takes the same rejection path as a wrong proof.
        if (key is null || !CryptographicOperations.FixedTimeEquals(HMACSHA256.HashData(key,
                Concat("viewer"u8.ToArray(), salt, aBytes, bBytes)), m1))
        {
            // A single 0 byte is the failure status, since the viewer accepts only 1. Write errors
            // are ignored because the connection is being refused anyway.
            try { await stream.WriteAsync(new byte[1], ct).ConfigureAwait(false); } catch { }
            throw new AuthenticationException("Hatalı şifre ile bağlantı denemesi.");
        }
        try
        {
            // Status byte 1 is followed by the 32-byte host proof HMAC(key, "host" | m1). This
            // lets the viewer confirm the host also knows the password.
            byte[] proof = Concat(new byte[] { 1 }, HMACSHA256.HashData(key, Concat("host"u8.ToArray(), m1)));
            await stream.WriteAsync(proof, ct).ConfigureAwait(false);
            await stream.FlushAsync(ct).ConfigureAwait(false);
            return Create(stream, key, aBytes, bBytes, isHost: true);
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>Viewer (operator) side.</summary>
    public static async Task<SecureChannel> ConnectAsViewerAsync(Stream stream, string password, CancellationToken ct)
    {
        // The hello is Magic (5 bytes), then salt (16 bytes), then B (256 bytes), for 277 bytes in
        // total.
        byte[] hello = new byte[Magic.Length + 16 + NLen];
        try
        {
            // The magic is read separately so that an immediate close by the host shows up as a
            // refusal rather than a protocol error.
            await stream.ReadExactlyAsync(hello.AsMemory(0, Magic.Length), ct).ConfigureAwait(false);
        }
        catch (EndOfStreamException)
        {
            throw new AuthenticationException("Bağlantı uzak bilgisayar tarafından reddedildi (çok fazla hatalı deneme olabilir).");
        }
        if (!hello.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            throw new InvalidDataException("Karşı taraf SYVALIX değil veya sürümler uyumsuz. İki bilgisayarda da aynı sürümü kullanın.");
        await stream.ReadExactlyAsync(hello.AsMemory(Magic.Length), ct).ConfigureAwait(false);
        byte[] salt = hello[Magic.Length..(Magic.Length + 16)];
        byte[] bBytes = hello[(Magic.Length + 16)..];
        BigInteger bPub = ToInt(bBytes);
        if (!ValidPublic(bPub)) throw new AuthenticationException("Uzak bilgisayardan geçersiz el sıkışma verisi geldi.");

        var (aBytes, key) = await Task.Run(() =>
        {
            BigInteger a = RandomExponent();
            byte[] aBytes = Pad(BigInteger.ModPow(G, a, N));
            BigInteger u = ToInt(SHA256.HashData(Concat(aBytes, bBytes)));
            // If u were zero, S would no longer depend on the password, so the handshake is
            // aborted.
            if (u.IsZero) throw new AuthenticationException("Geçersiz el sıkışma.");
            BigInteger x = DeriveX(password, salt);
            // The viewer computes B - k·g^x mod N. BigInteger % keeps the sign of the dividend, so
            // N is added and reduced again to give a value in [0, N).
            BigInteger @base = ((bPub - Kmul * BigInteger.ModPow(G, x, N)) % N + N) % N;
            // The exponent is a + u·x. With the right password this gives the same S as the host's
            // (A·v^u)^b.
            BigInteger s = BigInteger.ModPow(@base, a + u * x, N);
            return (aBytes, SHA256.HashData(Pad(s)));
        }, ct).ConfigureAwait(false);
        try
        {
            byte[] m1 = HMACSHA256.HashData(key, Concat("viewer"u8.ToArray(), salt, aBytes, bBytes));
            await stream.WriteAsync(Concat(aBytes, m1), ct).ConfigureAwait(false);
            await stream.FlushAsync(ct).ConfigureAwait(false);
            byte[] status = new byte[1];
            try { await stream.ReadExactlyAsync(status, ct).ConfigureAwait(false); }
            catch (EndOfStreamException) { throw new AuthenticationException("Şifre yanlış veya bağlantı reddedildi."); }
            if (status[0] != 1) throw new AuthenticationException("Şifre yanlış.");
            byte[] hostProof = new byte[32];
            await stream.ReadExactlyAsync(hostProof, ct).ConfigureAwait(false);
            if (!CryptographicOperations.FixedTimeEquals(HMACSHA256.HashData(key, Concat("host"u8.ToArray(), m1)), hostProof))
                throw new AuthenticationException("Uzak bilgisayarın kimliği doğrulanamadı.");
            return Create(stream, key, aBytes, bBytes, isHost: false);
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    private static SecureChannel Create(Stream stream, byte[] key, byte[] aBytes, byte[] bBytes, bool isHost)
    {
        byte[] salt = SHA256.HashData(Concat(aBytes, bBytes));
        byte[] h2v = HKDF.DeriveKey(HashAlgorithmName.SHA256, key, 32, salt, "h2v"u8.ToArray());
        byte[] v2h = HKDF.DeriveKey(HashAlgorithmName.SHA256, key, 32, salt, "v2h"u8.ToArray());
        // Each direction has its own key. The host encrypts with h2v and decrypts with v2h, and
        // the viewer does the reverse. Because the keys differ, both counters can start at 0
        // without the same nonce being used twice under one key.
        return isHost ? new SecureChannel(stream, h2v, v2h) : new SecureChannel(stream, v2h, h2v);
    }

    public void SwitchStream(Stream newStream)
    {
        var old = _stream;
        _stream = newStream;
        // The old stream is disposed after a 2-second delay rather than at once. Nothing awaits
        // this, and any dispose error is swallowed.
        _ = Task.Delay(2000).ContinueWith(_ => { try { old.Dispose(); } catch { } });
    }

    private static byte[] MakeNonce(ulong counter)
    {
        // 96-bit nonce: first 4 bytes zero + 8-byte big-endian counter
        var nonce = new byte[12];
        // The nonce is the message counter. A frame that is replayed, dropped or reordered
        // decrypts under the wrong nonce, so its tag check fails.
        BinaryPrimitives.WriteUInt64BigEndian(nonce.AsSpan(4), counter);
        return nonce;
    }

    /// <summary>Sends an encrypted message. Thread-safe (concurrent calls are serialized).</summary>
    public async Task SendAsync(ReadOnlyMemory<byte> data, CancellationToken ct = default)
    {
        if (data.Length > MaxMessageSize) throw new ArgumentException("Mesaj çok büyük.");

        // The frame is allocated before taking the lock so the lock is held only while encrypting
        // and writing.
        var frame = new byte[4 + data.Length + TagSize];
        // The counter increment and the write happen under one lock, so frames reach the stream in
        // nonce order.
        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The length prefix counts the ciphertext plus the 16-byte tag, not the 4-byte prefix
            // itself.
            BinaryPrimitives.WriteInt32BigEndian(frame, data.Length + TagSize);
            _enc.Encrypt(MakeNonce(_sendCounter++), data.Span, frame.AsSpan(4, data.Length), frame.AsSpan(4 + data.Length, TagSize));
            await _stream.WriteAsync(frame, ct).ConfigureAwait(false);
            await _stream.FlushAsync(ct).ConfigureAwait(false);
        }
        finally { _sendLock.Release(); }
    }

    /// <summary>Receives an encrypted message. Single reader task must be used.</summary>
    public async Task<byte[]> ReceiveAsync(CancellationToken ct = default)
    {
        await _stream.ReadExactlyAsync(_lenBuf, ct).ConfigureAwait(false);
        int len = BinaryPrimitives.ReadInt32BigEndian(_lenBuf);
        // A valid frame holds at least a tag and at most MaxMessageSize plus the tag. The check
        // runs before allocating, so a bad length cannot force a huge buffer.
        if (len < TagSize || len > MaxMessageSize + TagSize) throw new InvalidDataException("Geçersiz çerçeve boyutu.");

        var buf = new byte[len];
        await _stream.ReadExactlyAsync(buf, ct).ConfigureAwait(false);

        var plainText = new byte[len - TagSize];
        // AesGcm.Decrypt throws if the tag does not verify, so unauthenticated data is never
        // returned.
        _dec.Decrypt(MakeNonce(_recvCounter++), buf.AsSpan(0, len - TagSize), buf.AsSpan(len - TagSize), plainText);
        return plainText;
    }

    public void Dispose()
    {
        // Dispose runs only once, even when called concurrently.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        try { _stream.Dispose(); } catch { }
        _enc.Dispose();
        _dec.Dispose();
    }
}
