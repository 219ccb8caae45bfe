// Stand-in, not the real thing: Android.Graphics. A bitmap keeps ARGB pixels in memory; a canvas
// draws filled rectangles into it; Compress writes a real PNG. Decoding reads the size from a
// PNG, JPEG or BMP header and the pixels through the StbImageSharp package.
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;

namespace Android.Graphics
{
    public readonly struct Color : IEquatable<Color>
    {
        public Color(int argb) => ToArgb = argb;
        public int ToArgb { get; }
        public byte A => (byte)(ToArgb >> 24);
        public byte R => (byte)(ToArgb >> 16);
        public byte G => (byte)(ToArgb >> 8);
        public byte B => (byte)ToArgb;
        public static Color White => new(unchecked((int)0xFFFFFFFF));
        public static Color Black => new(unchecked((int)0xFF000000));
        public static Color LightGray => new(unchecked((int)0xFFCCCCCC));
        public static Color Transparent => new(0);
        /// <summary>#RRGGBB or #AARRGGBB, as Android parses them.</summary>
        public static Color ParseColor(string colorString)
        {
            // A string without a leading # throws here, while Android's ParseColor also accepts
            // color names such as red or blue.
            var hex = colorString.StartsWith('#') ? colorString[1..] : throw new ArgumentException("Unknown color");
            var value = Convert.ToUInt32(hex, 16);
            return hex.Length switch { 6 => new(unchecked((int)(value | 0xFF000000))), 8 => new(unchecked((int)value)), _ => throw new ArgumentException("Unknown color") };
        }
        public static implicit operator int(Color color) => color.ToArgb;
        public bool Equals(Color other) => ToArgb == other.ToArgb;
        public override bool Equals(object? obj) => obj is Color other && Equals(other);
        public override int GetHashCode() => ToArgb;
        public override string ToString() => "#" + ((uint)ToArgb).ToString("X8");
    }

    public enum TypefaceStyle { Normal = 0, Bold = 1, Italic = 2, BoldItalic = 3 }

    public sealed class Typeface : Java.Lang.Object
    {
        public static Typeface? Default { get; } = new();
    }

    public sealed class Insets
    {
        public static Insets None { get; } = new(0, 0, 0, 0);
        public Insets(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public int Left { get; }
        public int Top { get; }
        public int Right { get; }
        public int Bottom { get; }
    }

    public sealed class Paint : Java.Lang.Object
    {
        public Color Color { get; set; } = Color.Black;
    }

    public sealed class Matrix : Java.Lang.Object
    {
        /// <summary>Degrees of rotation; only quarter turns are applied to pixels.</summary>
        public float Rotation { get; private set; }
        /// <summary>
        /// Only the angle is kept, modulo 360, whereas Android's Matrix concatenates a full 3x3
        /// transform, so scale and translation are lost here.
        /// </summary>
        public bool PostRotate(float degrees) { Rotation = (Rotation + degrees) % 360; return true; }
    }

    public sealed class Canvas : Java.Lang.Object
    {
        private readonly Bitmap _bitmap;
        public Canvas(Bitmap bitmap) => _bitmap = bitmap;
        public void DrawColor(Color color) => Fill(0, 0, _bitmap.Width, _bitmap.Height, color);
        public void DrawRect(float left, float top, float right, float bottom, Paint paint) =>
            Fill((int)MathF.Round(left), (int)MathF.Round(top), (int)MathF.Round(right), (int)MathF.Round(bottom), paint.Color);
        /// <summary>
        /// Pixels are overwritten with the color, alpha included, with no blending, whereas
        /// Android's DrawColor and DrawRect composite with source-over by default.
        /// </summary>
        private void Fill(int left, int top, int right, int bottom, Color color)
        {
            for (var y = Math.Max(0, top); y < Math.Min(_bitmap.Height, bottom); y++)
                for (var x = Math.Max(0, left); x < Math.Min(_bitmap.Width, right); x++)
                    _bitmap.Pixels[y * _bitmap.Width + x] = color.ToArgb;
        }
    }

    public sealed class Bitmap : Java.Lang.Object
    {
        public sealed class Config : Java.Lang.Object { public static Config? Argb8888 { get; } = new(); }
        public sealed class CompressFormat : Java.Lang.Object
        {
            private readonly string _name;
            private CompressFormat(string name) => _name = name;
            public static CompressFormat? Png { get; } = new("PNG");
            public static CompressFormat? Jpeg { get; } = new("JPEG");
            public override string ToString() => _name;
        }

        internal Bitmap(int width, int height, int fill)
        {
            Width = width; Height = height; Pixels = new int[width * height];
            if (fill != 0) Array.Fill(Pixels, fill);
        }
        public int Width { get; }
        public int Height { get; }
        internal int[] Pixels { get; }
        public int GetPixel(int x, int y) => Pixels[y * Width + x];

        public static Bitmap? CreateBitmap(int width, int height, Config config) => new(width, height, 0);
        public static Bitmap? CreateBitmap(Bitmap source, int x, int y, int width, int height) => CreateBitmap(source, x, y, width, height, null, false);
        /// <summary>Cuts the rectangle out of source, then turns it by the matrix's quarter turns.</summary>
        public static Bitmap? CreateBitmap(Bitmap source, int x, int y, int width, int height, Matrix? m, bool filter)
        {
            if (x < 0 || y < 0 || width <= 0 || height <= 0 || x + width > source.Width || y + height > source.Height) throw new ArgumentException("x + width must be <= bitmap.width()");
            // The angle is rounded to the nearest quarter turn and filter is ignored, while
            // Android applies any angle; for example, 100 degrees gives 100 / 90 = 1.11, which
            // rounds to one turn here.
            var turns = (int)Math.Round(((m?.Rotation ?? 0) % 360 + 360) % 360 / 90) % 4;
            var result = turns % 2 == 0 ? new Bitmap(width, height, 0) : new Bitmap(height, width, 0);
            for (var row = 0; row < height; row++)
                for (var column = 0; column < width; column++)
                {
                    var pixel = source.Pixels[(y + row) * source.Width + x + column];
                    var (targetX, targetY) = turns switch
                    {
                        1 => (height - 1 - row, column),
                        2 => (width - 1 - column, height - 1 - row),
                        3 => (row, width - 1 - column),
                        _ => (column, row),
                    };
                    result.Pixels[targetY * result.Width + targetX] = pixel;
                }
            return result;
        }

        /// <summary>Writes the pixels as a PNG (the stand-in writes PNG for every format).</summary>
        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            var raw = new byte[Height * (1 + Width * 4)];
            for (int y = 0, offset = 0; y < Height; y++)
            {
                raw[offset++] = 0;
                for (var x = 0; x < Width; x++)
                {
                    var pixel = Pixels[y * Width + x];
                    raw[offset++] = (byte)(pixel >> 16); raw[offset++] = (byte)(pixel >> 8); raw[offset++] = (byte)pixel; raw[offset++] = (byte)(pixel >> 24);
                }
            }
            using var compressed = new MemoryStream();
            using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, true)) zlib.Write(raw);
            stream.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10]);
            var header = new byte[13];
            BinaryPrimitives.WriteInt32BigEndian(header, Width);
            BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), Height);
            header[8] = 8; header[9] = 6;
            Chunk(stream, "IHDR", header);
            Chunk(stream, "IDAT", compressed.ToArray());
            Chunk(stream, "IEND", []);
            return true;
        }

        private static void Chunk(Stream stream, string type, byte[] data)
        {
            var buffer = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(buffer, data.Length);
            stream.Write(buffer);
            var body = new byte[4 + data.Length];
            for (var i = 0; i < 4; i++) body[i] = (byte)type[i];
            data.CopyTo(body, 4);
            stream.Write(body);
            BinaryPrimitives.WriteUInt32BigEndian(buffer, Crc32(body));
            stream.Write(buffer);
        }

        private static uint Crc32(byte[] data)
        {
            var crc = 0xFFFFFFFFu;
            foreach (var b in data)
            {
                crc ^= b;
                for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
            return ~crc;
        }
    }

    public static class BitmapFactory
    {
        public sealed class Options : Java.Lang.Object
        {
            public bool InJustDecodeBounds { get; set; }
            public int InSampleSize { get; set; } = 1;
            public int OutWidth { get; set; } = -1;
            public int OutHeight { get; set; } = -1;
        }

        public static Bitmap? DecodeFile(string? pathName) => DecodeFile(pathName, null);
        public static Bitmap? DecodeFile(string? pathName, Options? opts)
        {
            if (pathName is null || !File.Exists(pathName)) return null;
            using var stream = File.OpenRead(pathName);
            return Decode(stream, opts);
        }
        public static Bitmap? DecodeStream(Stream? stream) => stream is null ? null : Decode(stream, null);

        private static Bitmap? Decode(Stream stream, Options? opts)
        {
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            if (Size(buffer.ToArray()) is not var (width, height)) return null;
            // The sample size is used as given, while Android rounds it down to a power of two; a
            // sample of 3 on a 300-pixel-wide image gives 100 pixels here.
            var sample = Math.Max(1, opts?.InSampleSize ?? 1);
            width = Math.Max(1, width / sample); height = Math.Max(1, height / sample);
            // The sampled size is reported even when only bounds are decoded, whereas Android then
            // reports the unscaled image size.
            if (opts is not null) { opts.OutWidth = width; opts.OutHeight = height; }
            if (opts?.InJustDecodeBounds == true) return null;
            StbImageSharp.ImageResult image;
            try { image = StbImageSharp.ImageResult.FromMemory(buffer.ToArray(), StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return null; }
            // Every sample-th pixel of every sample-th row, as Android's InSampleSize does.
            var bitmap = new Bitmap(width, height, 0);
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                {
                    var offset = (Math.Min(image.Height - 1, y * sample) * image.Width + Math.Min(image.Width - 1, x * sample)) * 4;
                    var data = image.Data;
                    bitmap.Pixels[y * width + x] = data[offset + 3] << 24 | data[offset] << 16 | data[offset + 1] << 8 | data[offset + 2];
                }
            return bitmap;
        }

        private static (int, int)? Size(byte[] data)
        {
            if (data.Length >= 24 && data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
                return (BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20)));
            if (data.Length >= 26 && data[0] == 'B' && data[1] == 'M')
                return (BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(18)), Math.Abs(BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(22))));
            if (data.Length >= 4 && data[0] == 0xFF && data[1] == 0xD8)
                for (var i = 2; i + 9 < data.Length;)
                {
                    if (data[i] != 0xFF) { i++; continue; }
                    var marker = data[i + 1];
                    if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                        return (BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(i + 7)), BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(i + 5)));
                    i += 2 + BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(i + 2));
                }
            // Any other format that Android decodes, such as GIF or WebP, gives null here.
            return null;
        }
    }
}
