using System.Drawing.Imaging;
using System.Text;

namespace SyvaLix.App;

/// <summary>Oturumu AVI (MJPG) olarak kaydeder; el ile yazılmış RIFF yapısı.</summary>
sealed class Recorder : IDisposable
{
    public const int Fps = 4;
    /// <summary>
    /// Stopping below 2 GB keeps every chunk offset and the RIFF size within a signed 32-bit int.
    /// </summary>
    const long MaxBytes = 1_900_000_000;

    public string Path { get; }
    public int Width => _canvas.Width;
    public int Height => _canvas.Height;
    public int Frames => _index.Count;
    public bool Full => _fs.Position > MaxBytes;

    static readonly ImageCodecInfo JpegCodec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);

    readonly FileStream _fs;
    readonly BinaryWriter _w;
    readonly Bitmap _canvas;
    readonly List<(int Offset, int Size)> _index = new();
    readonly long _moviStart;
    bool _closed;

    public Recorder(string path, Size source)
    {
        Path = path;
        // Width is capped at 1280 and the aspect ratio is kept. Both sides are rounded down to
        // even and are at least 2, so 1920x1080 gives scale 0.667 and a 1280x720 canvas.
        double scale = Math.Min(1, 1280.0 / Math.Max(1, source.Width));
        int w = Math.Max(2, (int)(source.Width * scale) & ~1), h = Math.Max(2, (int)(source.Height * scale) & ~1);
        _canvas = new Bitmap(w, h, PixelFormat.Format24bppRgb);
        _fs = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
        _w = new BinaryWriter(_fs, Encoding.ASCII, true);
        WriteHeader();
        // Chunk offsets in the index are relative to this position, which is the "movi" fourcc
        // just after the list size field.
        _moviStart = _fs.Position;
        _w.Write("movi"u8);
    }

    void Tag(string fourcc) => _w.Write(Encoding.ASCII.GetBytes(fourcc));

    void WriteHeader()
    {
        int w = _canvas.Width, h = _canvas.Height;
        Tag("RIFF"); _w.Write(0); Tag("AVI ");
        Tag("LIST"); _w.Write(192); Tag("hdrl");
        Tag("avih"); _w.Write(56);
        // 250000 microseconds per frame matches Fps = 4 (1,000,000 / 4).
        _w.Write(250000);   // mikro saniye / kare
        _w.Write(0);        // en büyük veri akışı hızı
        _w.Write(0);        // pad-granularity
        _w.Write(0x10);     // indeks var
        _w.Write(0);        // toplam kare (sonradan yazılır)
        _w.Write(0);        // başlangıç kareleri
        _w.Write(1);        // akış sayısı
        _w.Write(0);        // tampon önerisi
        _w.Write(w); _w.Write(h);
        _w.Write(0); _w.Write(0); _w.Write(0); _w.Write(0);

        Tag("LIST"); _w.Write(116); Tag("strl");
        Tag("strh"); _w.Write(56); Tag("vids"); Tag("MJPG");
        _w.Write(0); _w.Write(0); _w.Write(0); _w.Write(1); _w.Write(Fps);
        _w.Write(0); _w.Write(0); _w.Write(0);
        _w.Write(-1);       // varsayılan kalite
        _w.Write(0);        // örnek boyu
        _w.Write((short)0); _w.Write((short)0);
        _w.Write((short)w); _w.Write((short)h);
        Tag("strf"); _w.Write(40);
        _w.Write(40); _w.Write(w); _w.Write(h); _w.Write((short)1); _w.Write((short)24);
        Tag("MJPG"); _w.Write(w * h * 3); _w.Write(0); _w.Write(0); _w.Write(0); _w.Write(0);

        // Dispose writes this size at _moviStart - 4.
        Tag("LIST"); _w.Write(0); // movi listesi: boyu tamamlanınca yazılır
    }

    public void AddFrame(Bitmap source)
    {
        if (_closed || Full) return;
        using (var g = Graphics.FromImage(_canvas))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighSpeed;
            g.DrawImage(source, 0, 0, _canvas.Width, _canvas.Height);
        }
        using var jpeg = new MemoryStream();
        using (var encoding = new EncoderParameters(1))
        {
            encoding.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 55L);
            _canvas.Save(jpeg, JpegCodec, encoding);
        }
        int size = (int)jpeg.Length;
        // The offset is measured from the "movi" fourcc, so the first frame gets offset 4.
        _index.Add(((int)(_fs.Position - _moviStart), size));
        Tag("00dc"); _w.Write(size);
        jpeg.Position = 0;
        jpeg.CopyTo(_fs);
        // RIFF chunks must start on even offsets, so an odd-sized JPEG gets one pad byte. The
        // stored size excludes the pad.
        if ((size & 1) == 1) _w.Write((byte)0);
    }

    public void Dispose()
    {
        if (_closed) return;
        _closed = true;
        try
        {
            // Each idx1 entry is 16 bytes: fourcc, flags (16 marks a keyframe), offset and size.
            long idx1 = _fs.Position;
            Tag("idx1"); _w.Write(_index.Count * 16);
            foreach (var e in _index) { Tag("00dc"); _w.Write(16); _w.Write(e.Offset); _w.Write(e.Size); }
            long end = _fs.Position;
            // Header fields are patched in place. Offset 4 holds the RIFF size, which excludes the
            // first 8 bytes. Offset 48 is the avih total frame count, and offset 140 is the strh
            // stream length.
            _fs.Position = 4; _w.Write((int)(end - 8));
            _fs.Position = 48; _w.Write(_index.Count);
            _fs.Position = 140; _w.Write(_index.Count);
            _fs.Position = _moviStart - 4; _w.Write((int)(idx1 - _moviStart));
        }
        finally
        {
            // A failed write or flush still reaches the caller, and the file is closed either way.
            try { _w.Dispose(); }
            finally { _canvas.Dispose(); _fs.Dispose(); }
        }
    }
}
