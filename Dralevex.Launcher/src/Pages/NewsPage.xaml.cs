/*
 * Shows one news article at a time from the controller's News collection. The first item opens by
 * itself when the page loads or the list changes and no article is open yet. Any element whose Tag
 * is a NewsItem opens that item when picked. Showing an article fills its texts and adds a button
 * for each HTTPS link. It then fetches the image asynchronously and shows it only if that article
 * is still on screen.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using Dralevex.Launcher.Controls;
using Dralevex.Launcher.Core.Net;

namespace Dralevex.Launcher.Pages;

/// <summary>The latest news, with its images and link buttons.</summary>
public partial class NewsPage
{
    private readonly LauncherController _c;
    /// <summary>
    /// Holds the article last passed to Show; after the image download it is compared by reference
    /// so late results are dropped.
    /// </summary>
    private NewsItem? _shown;

    public NewsPage(LauncherController c)
    {
        InitializeComponent();
        DataContext = c;
        _c = c;

        c.News.CollectionChanged += delegate { Sync(); };
        Loaded += delegate { Sync(); };
    }

    private void Sync()
    {
        Empty.Visibility = _c.News.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Once an article is visible, new items no longer replace it; only the empty notice
        // follows the count.
        if (_c.News.Count > 0 && Article.Visibility != Visibility.Visible)
        {
            Show(_c.News[0]);
        }
    }

    private void OnPick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is NewsItem item)
        {
            Show(item);
        }
    }

    private async void Show(NewsItem n)
    {
        Article.Visibility = Visibility.Visible;
        _shown = n;
        AKind.Text = (string)new NewsKindLabel()
            .Convert(n.Kind, typeof(string), null, CultureInfo.CurrentCulture);
        ATitle.Text = n.Title;
        ADate.Text = (string)new NewsDate().Convert(n.Date, typeof(string), null, CultureInfo.CurrentCulture);
        // Paragraphs are joined with a blank line between them. An item with no body falls back to
        // its summary, then to empty text.
        ABody.Text = n.Body is { Length: > 0 } ? string.Join("\n\n", n.Body) : n.Summary ?? "";

        // Link buttons: HTTPS only.
        ALinks.Children.Clear();
        foreach (NewsLink link in n.Links ?? [])
        {
            // Relative addresses and every scheme other than https, such as http or mailto, are
            // skipped with no button.
            if (!Uri.TryCreate(link.Url, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps)
            {
                continue;
            }

            JellyButton b = new()
            {
                Label = link.Label.ToUpperInvariant(),
                Kit = "blue",
                LabelSize = 16,
                Height = 46,
                MinWidth = 150,
                Margin = new Thickness(0, 0, 10, 0),
                ToolTip = uri.Host
            };
            b.Click += (_, _) => LauncherController.OpenLink(uri);
            ALinks.Children.Add(b);
        }

        // Hidden first so an item without an image, or one whose image fails, never shows the
        // previous article's picture; an image that arrives after another article was picked is dropped.
        AImage.Visibility = Visibility.Collapsed;
        string? path = n.Image;
        // If article A is picked and then B before A's bytes arrive, _shown is B, so A's picture
        // is dropped and B's own fetch decides what appears.
        if (path is { Length: > 0 } && await _c.NewsImage(path) is { } bytes && ReferenceEquals(_shown, n))
        {
            try
            {
                BitmapImage img = new();
                img.BeginInit();
                img.StreamSource = new MemoryStream(bytes);
                // OnLoad reads the whole stream during EndInit, the image is decoded 1200 pixels
                // wide, and Freeze makes it immutable; a decode failure throws here and leaves the
                // image hidden.
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.DecodePixelWidth = 1200;
                img.EndInit();
                img.Freeze();
                AImage.Source = img;
                AImage.Visibility = Visibility.Visible;
            }
            catch (Exception) { }
        }
    }
}
