using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Dralevex.Launcher.Pages;

namespace Dralevex.Launcher;

/// <summary>The window: one page at a time, the invite over them while sign-in is offered, and the
/// one action button with its progress and message.</summary>
public partial class MainWindow
{
    private readonly LauncherController _c;
    private readonly NewsPage _news;
    private readonly LinksPage _links;
    private readonly SettingsPage _settings;

    public MainWindow(LauncherController c)
    {
        InitializeComponent();
        DataContext = c;
        _c = c;
        _news = new NewsPage(c);
        _links = new LinksPage(c);
        _settings = new SettingsPage(c);
        Invite.Child = new InviteOverlay(c);
        Page.Content = _news;
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        await _c.Start();
        if (App.CapturePath is { } path)
        {
            // Let the layout settle, then render the window as it stands and exit.
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            RenderTargetBitmap bmp = new((int)(Root.ActualWidth * dpi.DpiScaleX), (int)(Root.ActualHeight * dpi.DpiScaleY),
                dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            bmp.Render(Root);
            PngBitmapEncoder png = new();
            png.Frames.Add(BitmapFrame.Create(bmp));
            using (FileStream fs = File.Create(path)) png.Save(fs);
            Close();
        }
    }

    private async void OnAction(object sender, RoutedEventArgs e) => await _c.Act();

    private void OnNews(object sender, RoutedEventArgs e) => Page.Content = _news;

    private void OnLinks(object sender, RoutedEventArgs e) => Page.Content = _links;

    private void OnSettings(object sender, RoutedEventArgs e) => Page.Content = _settings;
}
