/*
 * Wraps a WPF Button so its look comes from four kit images picked by a colour name. Setting Kit
 * rebuilds the asset paths and loads the normal, hover, pressed and disabled images into their
 * dependency properties. Label and LabelSize are plain values with no callback. The constructor
 * loads the default kit, sets a hand cursor and a centred transform origin, and plays a click
 * sound on every click.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Dralevex.Launcher.Controls;

/// <summary>The pack's rounded button: the kit PNG as a background with a label on it,
/// with its own images for the hover, pressed and disabled states.</summary>
public sealed class JellyButton : Button
{
    /// <summary>Which colour of the kit to use; green by default.</summary>
    public static readonly DependencyProperty KitProperty =
        DependencyProperty.Register(nameof(Kit), typeof(string), typeof(JellyButton),
            new PropertyMetadata("green", static (d, _) => ((JellyButton)d).Refresh()));

    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(JellyButton), new PropertyMetadata(""));

    public static readonly DependencyProperty LabelSizeProperty =
        DependencyProperty.Register(nameof(LabelSize), typeof(double), typeof(JellyButton), new PropertyMetadata(22.0));

    /// <summary>
    /// Refresh fills this from Kit, so a value set here directly is replaced the next time Kit
    /// changes.
    /// </summary>
    public static readonly DependencyProperty NormalProperty =
        DependencyProperty.Register(nameof(Normal), typeof(ImageSource), typeof(JellyButton));

    public static readonly DependencyProperty HoverProperty =
        DependencyProperty.Register(nameof(Hover), typeof(ImageSource), typeof(JellyButton));

    public static readonly DependencyProperty PressedProperty =
        DependencyProperty.Register(nameof(Pressed), typeof(ImageSource), typeof(JellyButton));

    public static readonly DependencyProperty DisabledProperty =
        DependencyProperty.Register(nameof(Disabled), typeof(ImageSource), typeof(JellyButton));

    public string Kit { get => (string)GetValue(KitProperty); set => SetValue(KitProperty, value); }

    public string Label { get => (string)GetValue(LabelProperty); set => SetValue(LabelProperty, value); }

    public double LabelSize { get => (double)GetValue(LabelSizeProperty); set => SetValue(LabelSizeProperty, value); }

    public ImageSource Normal { get => (ImageSource)GetValue(NormalProperty); set => SetValue(NormalProperty, value); }

    public ImageSource Hover { get => (ImageSource)GetValue(HoverProperty); set => SetValue(HoverProperty, value); }

    public ImageSource Pressed { get => (ImageSource)GetValue(PressedProperty); set => SetValue(PressedProperty, value); }

    public ImageSource Disabled { get => (ImageSource)GetValue(DisabledProperty); set => SetValue(DisabledProperty, value); }

    public JellyButton()
    {
        // The default "green" never fires Kit's change callback, so without this call a button
        // whose Kit is left alone would have no images; a Kit set later, as in an object
        // initializer, reloads them.
        Refresh();
        Cursor = Cursors.Hand;
        // Any render transform on the button then scales or turns around its centre instead of its
        // top-left corner.
        RenderTransformOrigin = new Point(0.5, 0.5);
        Click += static (_, _) => Sound.Click();
    }

    private void Refresh()
    {
        // With Kit "blue" the paths are ui/button/button_blue.png, button_blue_hover.png,
        // button_blue_pressed.png and button_blue_disabled.png.
        Normal = Assets.Image($"ui/button/button_{Kit}.png");
        Hover = Assets.Image($"ui/button/button_{Kit}_hover.png");
        Pressed = Assets.Image($"ui/button/button_{Kit}_pressed.png");
        Disabled = Assets.Image($"ui/button/button_{Kit}_disabled.png");
    }
}
