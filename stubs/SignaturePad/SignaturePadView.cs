// Replacement of the Xamarin.Controls SignaturePad library for running the app without Android.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Widget;

namespace Xamarin.Controls
{
    public enum SignatureImageFormat
    {
        Png,
    }

    // A pad to sign on. Each tap on the pad draws one stroke; tapping its "Clear" label wipes the signature.
    public class SignaturePadView : RelativeLayout
    {
        const int ImageWidth = 120;
        const int ImageHeight = 40;

        readonly TextView _caption;
        readonly TextView _clearLabel;
        readonly List<(int X0, int Y0, int X1, int Y1)> _strokes = new List<(int, int, int, int)>();

        public SignaturePadView(Context context) : this(context, null)
        {
        }

        public SignaturePadView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            _caption = new TextView(context);
            _clearLabel = new TextView(context) { Text = "Clear", Visibility = Android.Views.ViewStates.Gone };
            _clearLabel.Click += (sender, e) => Clear();
            AddView(_caption);
            AddView(_clearLabel);
            // Strokes are added only by click events, and each one is a short straight line at a
            // position computed from the stroke count, not the path the finger traces; the
            // library's pad records its strokes from touch input as the user draws.
            Click += (sender, e) => AddStroke();
        }

        public event EventHandler Cleared;

        public event EventHandler StrokeCompleted;

        public string CaptionText
        {
            get => _caption.Text;
            set => _caption.Text = value;
        }

        public bool IsBlank => _strokes.Count == 0;

        public void Clear()
        {
            _strokes.Clear();
            _clearLabel.Visibility = Android.Views.ViewStates.Gone;
            Cleared?.Invoke(this, EventArgs.Empty);
        }

        public Task<Stream> GetImageStreamAsync(SignatureImageFormat format, Color strokeColor, Color fillColor)
        {
            var pixels = new byte[ImageHeight * (1 + ImageWidth * 4)];

            for (var y = 0; y < ImageHeight; y++)
            {
                for (var x = 0; x < ImageWidth; x++)
                {
                    SetPixel(pixels, x, y, fillColor);
                }
            }

            foreach (var (x0, y0, x1, y1) in _strokes)
            {
                var steps = Math.Max(Math.Abs(x1 - x0), Math.Abs(y1 - y0));

                for (var i = 0; i <= steps; i++)
                {
                    SetPixel(pixels, x0 + (x1 - x0) * i / Math.Max(steps, 1), y0 + (y1 - y0) * i / Math.Max(steps, 1), strokeColor);
                }
            }

            return Task.FromResult<Stream>(new MemoryStream(EncodePng(pixels)));
        }

        void AddStroke()
        {
            // Strokes go left to right across the pad, like handwriting.
            var n = _strokes.Count;
            var x = 4 + n * 10 % (ImageWidth - 14);
            _strokes.Add((x, ImageHeight - 8, x + 10, 8 + n * 7 % (ImageHeight - 16)));
            _clearLabel.Visibility = Android.Views.ViewStates.Visible;
            StrokeCompleted?.Invoke(this, EventArgs.Empty);
        }

        static void SetPixel(byte[] pixels, int x, int y, Color color)
        {
            var i = y * (1 + ImageWidth * 4) + 1 + x * 4;
            pixels[i] = color.R;
            pixels[i + 1] = color.G;
            pixels[i + 2] = color.B;
            pixels[i + 3] = color.A;
        }

        // PNG of ImageWidth x ImageHeight RGBA pixels; each row of pixels starts with its filter byte (0, none).
        static byte[] EncodePng(byte[] rows)
        {
            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A });
            var header = new byte[13];
            WriteInt(header, 0, ImageWidth);
            WriteInt(header, 4, ImageHeight);
            header[8] = 8;
            header[9] = 6;
            WriteChunk(png, "IHDR", header);
            var data = new MemoryStream();

            using (var zlib = new ZLibStream(data, CompressionLevel.Optimal, true))
            {
                zlib.Write(rows);
            }

            WriteChunk(png, "IDAT", data.ToArray());
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void WriteChunk(Stream stream, string type, byte[] data)
        {
            var chunk = new byte[data.Length + 12];
            WriteInt(chunk, 0, data.Length);

            for (var i = 0; i < 4; i++)
            {
                chunk[4 + i] = (byte)type[i];
            }

            data.CopyTo(chunk, 8);
            var crc = 0xFFFFFFFFu;

            for (var i = 4; i < chunk.Length - 4; i++)
            {
                crc ^= chunk[i];

                for (var k = 0; k < 8; k++)
                {
                    crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
                }
            }

            WriteInt(chunk, chunk.Length - 4, (int)~crc);
            stream.Write(chunk);
        }

        static void WriteInt(byte[] buffer, int offset, int value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }
    }
}
