/*
 * Draws a fixed 768 by 1024 shipping-label picture with SkiaSharp and encodes it once as JPEG at
 * quality 85. The Lazy field puts off drawing until Bytes is first read, then hands the same array
 * to every caller. Text, rules and a pseudo-random barcode are laid out at absolute pixel
 * positions measured from the top.
 */
using System;
using SkiaSharp;

namespace Brimezo.Server.Services.Ocr;

public static class OcrBenchmarkImage
{
    public const string MediaType = "image/jpeg";
    private static readonly Lazy<byte[]> _bytes = new(Generar);
    public static byte[] Bytes => _bytes.Value;

    private static byte[] Generar()
    {
        using var surface = SKSurface.Create(new SKImageInfo(768, 1024));
        var canvas = surface.Canvas;
        canvas.Clear(SKColors.White);
        using var tipografia = SKTypeface.FromFamilyName("Arial", SKFontStyle.Normal);
        using var tipografiaNegrita = SKTypeface.FromFamilyName("Arial", SKFontStyle.Bold);
        // This local helper draws black antialiased text at a baseline point, choosing the bold or
        // normal typeface captured from the enclosing method.
        void Texto(string texto, float x, float y, float tam, bool negrita = false)
        {
            using var pintura = new SKPaint { Color = SKColors.Black, IsAntialias = true };
            using var fuente = new SKFont(negrita ? tipografiaNegrita : tipografia, tam);
            canvas.DrawText(texto, x, y, fuente, pintura);
        }
        using var pintura = new SKPaint { Color = SKColors.Black, IsAntialias = true };

        Texto("UPS", 40, 90, 64, true);
        canvas.DrawRect(0, 120, 768, 6, pintura);
        Texto("FROM: ACME SUPPLY CO", 40, 180, 26);
        Texto("2400 INDUSTRIAL BLVD", 40, 214, 26);
        Texto("LAREDO TX 78045", 40, 248, 26);
        Texto("SHIP TO:", 40, 330, 28, true);
        Texto("BRIMEZO IMPORTACIONES", 70, 372, 30, true);
        Texto("AV TECNOLOGICO 1500", 70, 410, 30);
        Texto("MONTERREY NL 64700 MX", 70, 448, 30);
        canvas.DrawRect(0, 500, 768, 4, pintura);

        Texto("UPS GROUND", 40, 560, 34, true);
        Texto("WEIGHT: 12 LBS", 40, 606, 26);
        Texto("1 OF 1", 600, 606, 26);
        Texto("TRACKING #:", 40, 680, 26);
        Texto("1Z 999 AA1 01 2345 6784", 40, 724, 34, true);
        // A fixed seed makes the barcode bars come out the same on every run, so the benchmark
        // image does not change.
        var random = new Random(20260728);
        for (float x = 40; x < 708; )
        {
            var barra = 2 + random.Next(6);
            // Each bar is 2 to 7 pixels wide and drawn about two times in three; the gap after it
            // is 2 to 5 pixels whether or not the bar was drawn.
            if (random.Next(3) > 0)
                canvas.DrawRect(x, 780, barra, 160, pintura);
            x += barra + 2 + random.Next(4);
        }
        Texto("BILLING: P/P", 40, 990, 24);

        using var snapshot = surface.Snapshot();
        using var data = snapshot.Encode(SKEncodedImageFormat.Jpeg, 85);
        return data.ToArray();
    }
}
