using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using Dralevex.Launcher.Core.Storage;

namespace Dralevex.Launcher;

/// <summary>The launcher's start: settings, logging, one controller and the main window.</summary>
public partial class App
{
    private static bool _reducedMotion;

    /// <summary>The UI culture's two-letter language (en, es, ar, …).</summary>
    public static string UiLanguage { get; } = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

    /// <summary>--capture PNG: render the window to this file once loaded, then exit.</summary>
    public static string? CapturePath { get; private set; }

    /// <summary>--invite CODE: the invite box is pre-filled with it in a capture.</summary>
    public static string? InviteCode { get; private set; }

    /// <summary>True when WPF renders in software.</summary>
    public static bool LowEnd => RenderCapability.Tier >> 16 == 0;

    public static bool ReducedMotion
    {
        get => _reducedMotion;
        set
        {
            _reducedMotion = value;
            StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(ReducedMotion)));
        }
    }

    /// <summary>Lets bindings to ReducedMotion follow it.</summary>
    public static event EventHandler<PropertyChangedEventArgs>? StaticPropertyChanged;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        for (int i = 0; i + 1 < e.Args.Length; i++)
        {
            if (e.Args[i] == "--capture") CapturePath = e.Args[++i];
            else if (e.Args[i] == "--invite") InviteCode = e.Args[++i];
        }

        LauncherSettings settings = LauncherSettings.Load();
        Log.Verbose = settings.Diagnostics;
        ReducedMotion = settings.ReducedMotion || !SystemParameters.ClientAreaAnimation || LowEnd;
        MainWindow = new MainWindow(new LauncherController(settings));
        MainWindow.Show();
    }
}
