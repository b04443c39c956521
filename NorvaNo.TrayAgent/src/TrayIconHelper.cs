/*
 * Draws a 32×32 tray icon with SkiaSharp: a filled shield, a white check over it, and a coloured
 * dot in a dark ring at the bottom right. It then encodes the bitmap to PNG and wraps it as a
 * WindowIcon; only the dot colour changes between calls.
 */
namespace NorvaNo.TrayAgent;

using System.IO;
using Avalonia.Controls;
using Avalonia.Media;
using SkiaSharp;

/// <summary>
/// Creates a <see cref="WindowIcon" /> whose bottom-right dot is drawn in
/// the given status colour.
/// </summary>
internal static class TrayIconHelper
{
    public static WindowIcon CreateStatusIcon(Color dotColor)
    {
        const int size = 32;
        // All four channels are copied, so a translucent Avalonia colour gives a translucent dot.
        var skColor = new SKColor(dotColor.R, dotColor.G, dotColor.B, dotColor.A);

        using var bitmap = new SKBitmap(size, size, SKColorType.Rgba8888, SKAlphaType.Premul);
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.Transparent);

        // Draw background shield icon
        using var shieldPaint = new SKPaint { Color = SKColor.Parse("#818CF8"), IsAntialias = true, Style = SKPaintStyle.Fill };
        using var shieldPath = new SKPath();

        // The shield is symmetric about x 16: it runs from the top point at y 2 out to sides at x
        // 4 and 28 between y 11.2 and 19.2, then down to the bottom point at y 29.
        float cx = 16, cy = 16;
        shieldPath.MoveTo(cx, 2);
        shieldPath.LineTo(cx + 12, 11.2f);
        shieldPath.LineTo(cx + 12, 19.2f);
        shieldPath.LineTo(cx, 29);
        shieldPath.LineTo(cx - 12, 19.2f);
        shieldPath.LineTo(cx - 12, 11.2f);
        shieldPath.Close();

        using (var snapshotShield = new SKPath(shieldPath))
        {
            canvas.DrawPath(snapshotShield, shieldPaint);

            // Draw white checkmark
            using var checkPaint = new SKPaint { Color = SKColors.White, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 2.5f, StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round };
            using var checkPath = new SKPath();
            checkPath.MoveTo(cx - 6, cy);
            checkPath.LineTo(cx - 2, cy + 4);
            checkPath.LineTo(cx + 6, cy - 4);

            using (var snapshotCheck = new SKPath(checkPath))
            {
                canvas.DrawPath(snapshotCheck, checkPaint);

                // Draw negative border
                float dotX = size - 6.5f;
                float dotY = size - 6.5f;
                using var borderPaint = new SKPaint { Color = SKColor.Parse("#18181B"), IsAntialias = true, Style = SKPaintStyle.Fill };
                canvas.DrawCircle(dotX, dotY, 6f, borderPaint);

                // Draw status dot
                using var dotPaint = new SKPaint { Color = skColor, IsAntialias = true, Style = SKPaintStyle.Fill };
                canvas.DrawCircle(dotX, dotY, 4.5f, dotPaint);

                using var image = SKImage.FromBitmap(bitmap);
                using var data = image.Encode(SKEncodedImageFormat.Png, 100);
                using var stream = new MemoryStream();
                data.SaveTo(stream);
                // Rewinds the stream so WindowIcon reads the PNG from its start rather than from
                // the end where SaveTo left it.
                stream.Position = 0;
                return new WindowIcon(stream);
            }
        }
    }
}
