/*
 * Fills the invite screen's texts in the UI language and hides the Discord row when the
 * environment has no Discord link. The typed code goes to the controller's sign-in from either the
 * Enter button or the Enter key.
 */
using System.Windows;
using System.Windows.Input;

namespace Dralevex.Launcher.Pages;

/// <summary>The sign-in / invite screen: the invite code entry, and the Discord link
/// for testers who still need a code.</summary>
public partial class InviteOverlay
{
    private readonly LauncherController _c;
    private readonly Uri? _discord;

    public InviteOverlay(LauncherController c)
    {
        InitializeComponent();
        DataContext = c;
        _c = c;

        Core.InviteText t = Core.InviteText.For(App.UiLanguage);
        RibbonText.Text = t.Ribbon;
        TitleText.Text = t.Title;
        BodyText.Text = t.Body;
        Enter.Label = t.Enter;
        NoteText.Text = t.Note;
        FreeCode.Content = t.FreeCode;
        Join.Label = t.Join;
        // In right-to-left languages the words flow right to left, but the two buttons are set
        // back to left-to-right.
        if (t.RightToLeft)
        {
            Words.FlowDirection = FlowDirection.RightToLeft;
            Enter.FlowDirection = FlowDirection.LeftToRight;
            Join.FlowDirection = FlowDirection.LeftToRight;
        }

        _discord = c.Env.Link("discord");
        if (_discord is null)
        {
            DiscordRow.Visibility = Visibility.Collapsed;
        }
        else
        {
            Join.ToolTip = _discord.Host;
        }

        Loaded += (_, _) =>
        {
            // The code is prefilled only when the app has both a capture path and an invite code,
            // with the caret after the last character; the box gets focus either way.
            if (App.CapturePath is not null && App.InviteCode is not null)
            {
                Code.Text = App.InviteCode;
                Code.CaretIndex = Code.Text.Length;
            }

            Code.Focus();
        };
    }

    private async void OnEnter(object sender, RoutedEventArgs e) => await _c.SignIn(Code.Text);

    private void OnDiscord(object sender, RoutedEventArgs e)
    {
        if (_discord is not null)
        {
            LauncherController.OpenLink(_discord);
        }
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Pressing Enter in the box starts the same sign-in as the button, once for each key
            // press.
            OnEnter(sender, e);
        }
    }
}
