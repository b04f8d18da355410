/*
 * Builds one card per public link, in the order Steam, Discord, Facebook, website, and appends
 * each to the Tiles panel. Each card shows a title and a line of text. When the environment has a
 * link for the key, the card gets a kit-coloured button that opens it; otherwise it shows a gold
 * "COMING SOON" badge.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dralevex.Launcher.Controls;

namespace Dralevex.Launcher.Pages;

/// <summary>Where to find us: Steam, Discord, Facebook, website. A link that is
/// not published yet is shown as coming soon.</summary>
public partial class LinksPage
{
    public LinksPage(LauncherController c)
    {
        InitializeComponent();
        Tile(c, "steam", "STEAM", "Dralevex is coming to Steam.", "WISHLIST", "green");
        Tile(c, "discord", "DISCORD", "Chat with the team and other testers.", "JOIN", "blue");
        Tile(c, "facebook", "FACEBOOK", "News, art and events.", "FOLLOW", "blue");
        Tile(c, "website", "OFFICIAL WEBSITE", "Everything about Dralevex.", "VISIT", "pink");
    }

    /// <summary>
    /// The key names the environment link; title, line and action are shown text, and kit picks the
    /// button colour.
    /// </summary>
    private void Tile(LauncherController c, string key, string title, string line, string action, string kit)
    {
        Uri? url = c.Env.Link(key);

        Border card = new()
        {
            Style = (Style)FindResource("PlumPanel"),
            Margin = new Thickness(0, 0, 14, 14),
            Padding = new Thickness(22, 16, 22, 18)
        };

        StackPanel stack = new();
        stack.Children.Add(new OutlinedText
        {
            Text = title,
            FontFamily = Assets.Display,
            FontSize = 24,
            StrokeThickness = 5,
            Fill = new SolidColorBrush(Assets.Lime)
        });
        stack.Children.Add(new TextBlock
        {
            Text = line,
            Style = (Style)FindResource("BodyText"),
            Margin = new Thickness(0, 6, 0, 10)
        });

        // A null link is the only case that gives the badge, so a card built with no link has
        // nothing clickable.
        if (url is not null)
        {
            JellyButton b = new()
            {
                Label = action,
                Kit = kit,
                LabelSize = 18,
                Height = 52,
                Width = 180,
                HorizontalAlignment = HorizontalAlignment.Left,
                ToolTip = url.Host
            };
            // The lambda captures this call's url, so each card's button opens its own address;
            // the tooltip shows only the host.
            b.Click += (_, _) => LauncherController.OpenLink(url);
            stack.Children.Add(b);
        }
        else
        {
            stack.Children.Add(new Border
            {
                Background = new SolidColorBrush(Assets.Gold),
                BorderBrush = new SolidColorBrush(Assets.Ink),
                BorderThickness = new Thickness(3),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 4, 12, 4),
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = new TextBlock
                {
                    Text = "COMING SOON",
                    FontFamily = Assets.BodyBold,
                    FontSize = 15,
                    Foreground = new SolidColorBrush(Assets.Ink)
                }
            });
        }

        card.Child = stack;
        // Cards are appended, so their order on screen follows the calls in the constructor.
        Tiles.Children.Add(card);
    }
}
