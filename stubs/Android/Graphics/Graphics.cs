// Stand-in for Android's android.graphics (Color, Bitmap, BitmapFactory, Paint, Matrix, Typeface) and android.graphics.drawable.
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

namespace Android.Graphics
{
    public struct Color : IEquatable<Color>
    {
        readonly int _argb;
        public Color(int argb) { _argb = argb; }
        public Color(int r, int g, int b) : this(255 << 24 | (r & 255) << 16 | (g & 255) << 8 | (b & 255)) { }
        public Color(int r, int g, int b, int a) : this((a & 255) << 24 | (r & 255) << 16 | (g & 255) << 8 | (b & 255)) { }
        public byte A => (byte)(_argb >> 24);
        public byte R => (byte)(_argb >> 16);
        public byte G => (byte)(_argb >> 8);
        public byte B => (byte)_argb;
        public int ToArgb() => _argb;
        public static implicit operator int(Color c) => c._argb;
        public static Color Rgb(int r, int g, int b) => new Color(r, g, b);
        public static Color ParseColor(string s)
        {
            // Only '#' hex forms are read, and three or four digits are doubled into six or eight,
            // unlike Android, which also takes colour names such as "red" and throws on three or
            // four digits.
            if (string.IsNullOrEmpty(s) || s[0] != '#') throw new ArgumentException("Unknown color: " + s);
            var h = s.Substring(1);
            if (h.Length == 3 || h.Length == 4) h = string.Concat(System.Linq.Enumerable.Select(h, c => new string(c, 2)));
            uint v = uint.Parse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            if (h.Length == 6) v |= 0xff000000;
            return new Color(unchecked((int)v));
        }
        public static Color Black => new Color(unchecked((int)0xff000000));
        public static Color White => new Color(unchecked((int)0xffffffff));
        public static Color Transparent => new Color(0);
        public static Color Red => new Color(unchecked((int)0xffff0000));
        public static Color Green => new Color(unchecked((int)0xff00ff00));
        public static Color Blue => new Color(unchecked((int)0xff0000ff));
        public static Color Gray => new Color(unchecked((int)0xff888888));
        public static Color LightGray => new Color(unchecked((int)0xffcccccc));
        public static Color DarkGray => new Color(unchecked((int)0xff444444));
        public bool Equals(Color o) => _argb == o._argb;
        public override bool Equals(object o) => o is Color c && Equals(c);
        public override int GetHashCode() => _argb;
        public static bool operator ==(Color a, Color b) => a._argb == b._argb;
        public static bool operator !=(Color a, Color b) => a._argb != b._argb;
        public override string ToString() => "#" + ((uint)_argb).ToString("x8");
    }

    [Flags]
    public enum PaintFlags { AntiAlias = 1, FilterBitmap = 2, Dither = 4, UnderlineText = 8, StrikeThruText = 16, FakeBoldText = 32 }
    public enum TypefaceStyle { Normal = 0, Bold = 1, Italic = 2, BoldItalic = 3 }

    public class Paint : Java.Lang.Object
    {
        public Paint() { }
        public Paint(PaintFlags flags) { Flags = flags; }
        public PaintFlags Flags { get; set; }
        public bool UnderlineText { get => Flags.HasFlag(PaintFlags.UnderlineText); set => Flags = value ? Flags | PaintFlags.UnderlineText : Flags & ~PaintFlags.UnderlineText; }
        public Color Color { get; set; }
        public Shader Shader { get; private set; }
        public Shader SetShader(Shader shader) => Shader = shader;
        public bool AntiAlias { get; set; }
    }

    public class Typeface : Java.Lang.Object
    {
        public TypefaceStyle Style { get; private set; }
        public static Typeface Default { get; } = new Typeface();
        public static Typeface Create(Typeface family, TypefaceStyle style) => new Typeface { Style = style };
    }

    // Nothing is rasterised: drawing with a bitmap shader puts that picture into the target bitmap.
    public class Canvas : Java.Lang.Object
    {
        readonly Bitmap _target;
        public Canvas() { }
        public Canvas(Bitmap bitmap) { _target = bitmap; }
        public void DrawCircle(float cx, float cy, float radius, Paint paint)
        {
            if (_target != null && paint?.Shader is BitmapShader bs && bs.Bitmap != null) { _target.Data = bs.Bitmap.Data; _target.Source = bs.Bitmap.Source; }
        }
    }

    public class Shader : Java.Lang.Object
    {
        /// <summary>
        /// The matrix is ignored, unlike Android, where it transforms the shader's image.
        /// </summary>
        public void SetLocalMatrix(Matrix m) { }
        public enum TileMode { Clamp = 0, Repeat = 1, Mirror = 2 }
    }

    public class BitmapShader : Shader
    {
        public BitmapShader(Bitmap bitmap, TileMode tileX, TileMode tileY) { Bitmap = bitmap; }
        public Bitmap Bitmap { get; }
    }

    public class Matrix : Java.Lang.Object
    {
        public float Rotation { get; private set; }
        public bool PostRotate(float degrees) { Rotation = (Rotation + degrees) % 360; return true; }
        public void SetTranslate(float dx, float dy) { }
    }

    public class PorterDuff : Java.Lang.Object
    {
        public enum Mode { Clear = 0, Src = 1, SrcAtop = 9, SrcIn = 5, Multiply = 13, Screen = 14 }
    }

    // An image: the encoded bytes of its source (file, stream, URL) and its size, read from the PNG/JPEG/GIF header.
    public class Bitmap : Java.Lang.Object
    {
        public Bitmap(byte[] data, int width, int height) { Data = data; Width = width; Height = height; }
        public byte[] Data { get; internal set; }
        public int Width { get; }
        public int Height { get; }
        public string Source { get; set; }
        /// <summary>
        /// Nothing is freed, so a recycled bitmap still works, unlike Android, where using a
        /// recycled bitmap throws.
        /// </summary>
        public void Recycle() { }
        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            // The source's encoded bytes are written as they are, whatever the format and quality,
            // unlike Android, which encodes the pixels anew.
            if (Data != null) stream.Write(Data, 0, Data.Length);
            return true;
        }
        public Task<bool> CompressAsync(CompressFormat format, int quality, Stream stream) => Task.FromResult(Compress(format, quality, stream));
        /// <summary>
        /// The result keeps the same encoded bytes and only reports the new size, unlike Android,
        /// which resamples the pixels.
        /// </summary>
        public static Bitmap CreateScaledBitmap(Bitmap src, int width, int height, bool filter) => new Bitmap(src.Data, width, height) { Source = src.Source };
        public static Bitmap CreateBitmap(Bitmap src, int x, int y, int width, int height, Matrix m, bool filter) =>
            m != null && (m.Rotation == 90 || m.Rotation == 270) ? new Bitmap(src.Data, height, width) { Source = src.Source } : new Bitmap(src.Data, width, height) { Source = src.Source };
        public static Bitmap CreateBitmap(int width, int height, Config config) => new Bitmap(null, width, height);
        public override string ToString() => $"Bitmap({Width}x{Height}{(Source != null ? " " + Path.GetFileName(Source) : "")})";

        public enum CompressFormat { Jpeg = 0, Png = 1, Webp = 2 }
        public enum Config { Alpha8 = 1, Rgb565 = 3, Argb4444 = 4, Argb8888 = 5 }

        internal static (int W, int H) ReadSize(byte[] d)
        {
            if (d == null || d.Length < 24) return (0, 0);
            if (d[0] == 0x89 && d[1] == 'P') return (BE(d, 16), BE(d, 20));
            if (d[0] == 'G' && d[1] == 'I') return (d[6] | d[7] << 8, d[8] | d[9] << 8);
            if (d[0] == 0xff && d[1] == 0xd8)
                for (int i = 2; i + 9 < d.Length;)
                {
                    if (d[i] != 0xff) { i++; continue; }
                    int marker = d[i + 1], len = d[i + 2] << 8 | d[i + 3];
                    if (marker >= 0xc0 && marker <= 0xcf && marker != 0xc4 && marker != 0xc8 && marker != 0xcc)
                        return (d[i + 7] << 8 | d[i + 8], d[i + 5] << 8 | d[i + 6]);
                    i += 2 + len;
                }
            return (0, 0);
        }
        static int BE(byte[] d, int i) => d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3];
    }

    public static class BitmapFactory
    {
        public class Options : Java.Lang.Object
        {
            public bool InJustDecodeBounds { get; set; }
            public int InSampleSize { get; set; } = 1;
            public int OutWidth { get; set; }
            public int OutHeight { get; set; }
        }

        public static Bitmap DecodeByteArray(byte[] data, int offset, int length, Options opts = null)
        {
            var bytes = offset == 0 && length == data.Length ? data : data.AsSpan(offset, length).ToArray();
            var (w, h) = Bitmap.ReadSize(bytes);
            // Only empty input gives null; bytes of an unknown format give a 0 by 0 bitmap, unlike
            // Android, which returns null when it cannot decode.
            if (w == 0 && h == 0 && bytes.Length == 0) return null;
            // The sample size divides the size as given, so 3 turns 300 into 100, unlike Android,
            // which rounds 3 down to 2 and gives 150.
            int s = Math.Max(1, opts?.InSampleSize ?? 1);
            if (opts != null) { opts.OutWidth = w / s; opts.OutHeight = h / s; if (opts.InJustDecodeBounds) return null; }
            return new Bitmap(bytes, w / s, h / s);
        }
        public static Bitmap DecodeByteArray(byte[] data, int offset, int length) => DecodeByteArray(data, offset, length, null);
        public static Bitmap DecodeFile(string path, Options opts = null)
        {
            if (!File.Exists(path)) return null;
            var b = DecodeByteArray(File.ReadAllBytes(path), 0, (int)new FileInfo(path).Length, opts);
            if (b != null) b.Source = path;
            return b;
        }
        public static Bitmap DecodeFile(string path) => DecodeFile(path, null);
        public static Task<Bitmap> DecodeFileAsync(string path, Options opts = null) => Task.Run(() => DecodeFile(path, opts));
    }
}

namespace Android.Graphics.Drawables
{
    // A drawable: a resource by name, a colour, or a bitmap.
    public class Drawable : Java.Lang.Object
    {
        public string ResourceName { get; set; }
        public int Alpha { get; set; } = 255;
        public void SetColorFilter(Color color, PorterDuff.Mode mode) { }
        public override string ToString() => ResourceName ?? GetType().Name;
    }

    public class ColorDrawable : Drawable
    {
        public ColorDrawable() { }
        public ColorDrawable(Color color) { Color = color; }
        public Color Color { get; set; }
        public Shader Shader { get; private set; }
        public Shader SetShader(Shader shader) => Shader = shader;
        public override string ToString() => Color.ToString();
    }

    public class BitmapDrawable : Drawable
    {
        public BitmapDrawable(Bitmap bitmap) { Bitmap = bitmap; }
        public BitmapDrawable(Android.Content.Res.Resources res, Bitmap bitmap) { Bitmap = bitmap; }
        public Bitmap Bitmap { get; }
        public override string ToString() => Bitmap?.ToString();
    }
}
