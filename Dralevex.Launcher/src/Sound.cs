using System.Media;
using System.Windows;

namespace Dralevex.Launcher;

/// <summary>The launcher's sounds (ui/click.wav is a blank placeholder until the real one arrives).</summary>
public static class Sound
{
    private static readonly SoundPlayer ClickPlayer =
        new(Application.GetResourceStream(new Uri("pack://application:,,,/ui/click.wav")).Stream);

    public static void Click() => ClickPlayer.Play();
}
