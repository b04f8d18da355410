using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Dralevex.Launcher;

/// <summary>The launcher's art, fonts and colours.</summary>
public static class Assets
{
    public static FontFamily Display { get; } = new("Segoe UI Black");
    public static FontFamily BodyBold { get; } = new("Segoe UI Semibold");
    public static Color Lime { get; } = Color.FromRgb(0xB6, 0xF0, 0x3C);
    public static Color Gold { get; } = Color.FromRgb(0xFF, 0xC8, 0x3D);
    public static Color Ink { get; } = Color.FromRgb(0x1B, 0x0E, 0x22);

    /// <summary>An image from the app's resources, by its path under the project (ui/button/…).</summary>
    public static ImageSource Image(string path)
    {
        BitmapImage img = new(new Uri("pack://application:,,,/" + path));
        img.Freeze();
        return img;
    }
}
