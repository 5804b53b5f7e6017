using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace DriverPilot;

/// <summary>Das App-Symbol, im Code gezeichnet (es gibt keine Symboldatei): Seitenleistenfarbe mit hellem „D“, gleich für Infobereich und Fenster.</summary>
public static class AppIcon
{
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint handle);

    public static Icon CreateTrayIcon()
    {
        using var bitmap = new Bitmap(32, 32);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            using var background = new SolidBrush(Color.FromArgb(0x1F, 0x2A, 0x36));
            using var font = new Font("Segoe UI", 21, System.Drawing.FontStyle.Bold, GraphicsUnit.Pixel);
            using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            graphics.FillEllipse(background, 0, 0, 31, 31);
            graphics.DrawString("D", font, Brushes.White, new RectangleF(0, 1, 32, 32), format);
        }
        nint handle = bitmap.GetHicon();
        try
        {
            using var unowned = Icon.FromHandle(handle);
            return (Icon)unowned.Clone();
        }
        finally { DestroyIcon(handle); }
    }

    public static System.Windows.Media.ImageSource CreateWindowIcon()
    {
        using var icon = CreateTrayIcon();
        var source = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        source.Freeze();
        return source;
    }
}
