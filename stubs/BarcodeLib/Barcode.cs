/*
 * Stand-in for the BarcodeLib package (not served here): the members GenerarTickets calls.
 * Encode computes the bars with ZXing.Net's CODE128 writer and draws them, with the encoded text
 * underneath when IncludeLabel is set, into a bitmap of the requested size with SkiaSharp (the
 * version the server uses; System.Drawing is not used, it does not run on Linux). SaveImage writes
 * that image as PNG.
 */
using SkiaSharp;
using ZXing;
using ZXing.OneD;

namespace BarcodeLib
{
    public enum TYPE
    {
        CODE128
    }

    public enum SaveTypes
    {
        PNG
    }

    public class Barcode
    {
        private byte[] png;

        /// <summary>Prints the encoded text under the bars.</summary>
        public bool IncludeLabel { get; set; }

        public void Encode(TYPE type, string data, System.Drawing.Color foreColor, System.Drawing.Color backColor, int width, int height)
        {
            // The label takes the bottom third of the image, the bars the rest.
            var labelSize = IncludeLabel ? Math.Max(8f, height / 3f) : 0f;
            var barsHeight = Math.Max(1, (int)(height - labelSize));
            var bars = new Code128Writer().encode(data, BarcodeFormat.CODE_128, width, barsHeight);

            var fore = new SKColor(foreColor.R, foreColor.G, foreColor.B, foreColor.A);
            var back = new SKColor(backColor.R, backColor.G, backColor.B, backColor.A);
            using var bitmap = new SKBitmap(bars.Width, height);
            using var canvas = new SKCanvas(bitmap);
            canvas.Clear(back);
            using var paint = new SKPaint { Color = fore, IsAntialias = false };
            for (var x = 0; x < bars.Width; x++)
                if (bars[x, 0])
                    canvas.DrawRect(x, 0, 1, barsHeight, paint);

            if (IncludeLabel)
            {
                using var font = new SKFont(SKTypeface.Default, labelSize);
                using var textPaint = new SKPaint { Color = fore, IsAntialias = true };
                canvas.DrawText(data, bars.Width / 2f, height - 1, SKTextAlign.Center, font, textPaint);
            }
            canvas.Flush();

            using var stream = new MemoryStream();
            bitmap.Encode(stream, SKEncodedImageFormat.Png, 100);
            png = stream.ToArray();
        }

        public void SaveImage(Stream stream, SaveTypes fileType)
        {
            if (png is null)
                throw new InvalidOperationException("No hay código de barras: llame a Encode primero.");
            stream.Write(png, 0, png.Length);
        }
    }
}
