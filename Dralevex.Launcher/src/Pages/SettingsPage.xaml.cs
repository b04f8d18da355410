/*
 * Backs the settings page with handlers that act on the controller, its stored settings and the
 * beta saves and logs folders. Checkbox states are read from the settings once, at construction.
 * Each toggle writes its setting, saves it and applies it to the running app at once. Removing
 * files and signing out ask for confirmation first.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Dralevex.Launcher.Pages;

/// <summary>Settings: the install folder, the game files, saves and display settings,
/// sign-out, diagnostics, reduced motion and the privacy and support links.</summary>
public partial class SettingsPage
{
    private readonly LauncherController _c;

    public SettingsPage(LauncherController c)
    {
        InitializeComponent();
        DataContext = c;
        _c = c;

        Diag.IsChecked = c.Settings.Diagnostics;
        Calm.IsChecked = c.Settings.ReducedMotion;
        Uri? priv = c.Env.Link("privacy"), supp = c.Env.Link("support");
        Privacy.IsEnabled = priv != null;
        Support.IsEnabled = supp != null;
        // The note appears when either link is missing and is empty when both exist.
        LinksNote.Text = priv == null || supp == null
            ? "The privacy policy and the support address are published with the Beta invitations."
            : "";
        About.Text = $"Dralevex™ Launcher {c.LauncherVersion} · {c.Env.Label}\nDralevex™ © 2026 Dralevex. All rights reserved.";
    }

    private void OnChangeFolder(object sender, RoutedEventArgs e)
    {
        OpenFolderDialog dlg = new()
        {
            Title = "Choose where to install the Dralevex Beta",
            InitialDirectory = Path.GetDirectoryName(_c.InstallDir)
        };
        // Cancelling or closing the dialog leaves the install folder unchanged.
        if (dlg.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }

        // Use a Dralevex Beta subfolder when the chosen folder is not empty.
        string pick = Path.Combine(dlg.FolderName,
            Directory.Exists(dlg.FolderName) && Directory.EnumerateFileSystemEntries(dlg.FolderName).Any()
                ? "Dralevex Beta" : "");
        // Picking a folder that already holds files gives <folder>\Dralevex Beta, while an empty
        // folder is used as is, because combining with "" returns the folder unchanged.
        // ChangeInstallDir returns null on success or a message shown under the button.
        string? err = _c.ChangeInstallDir(pick);
        FolderError.Text = err ?? "";
        FolderError.Visibility = err == null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnOpenFolder(object sender, RoutedEventArgs e) => LauncherController.OpenFolder(_c.InstallDir);

    private async void OnRemove(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(Window.GetWindow(this),
                "Remove the Dralevex Beta game files from this PC?\n\nYour saves are kept. You can install the game again at any time.",
                "Remove game files", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            await _c.RemoveGameFiles();
        }
    }

    private async void OnVerify(object sender, RoutedEventArgs e) => await _c.Repair(verifyOnly: true);

    private async void OnRepair(object sender, RoutedEventArgs e) => await _c.Repair(verifyOnly: false);

    private void OnOpenSaves(object sender, RoutedEventArgs e)
    {
        // Creating the folder first means there is a folder to open even before any save exists;
        // the call does nothing when it already exists.
        Directory.CreateDirectory(Core.Storage.LauncherPaths.BetaSaves);
        LauncherController.OpenFolder(Core.Storage.LauncherPaths.BetaSaves);
    }

    private void OnResetDisplay(object sender, RoutedEventArgs e)
    {
        string cfg = Path.Combine(Core.Storage.LauncherPaths.BetaSaves, "settings.cfg");
        if (File.Exists(cfg))
        {
            // The current file becomes settings.cfg.previous, replacing any older backup, so only
            // the last settings are kept. With no settings.cfg nothing moves, but the note is
            // still shown.
            File.Move(cfg, cfg + ".previous", overwrite: true);
        }

        DisplayNote.Text = "Done: the game starts with its default display settings (your previous settings are kept as settings.cfg.previous).";
        DisplayNote.Visibility = Visibility.Visible;
    }

    private async void OnSignOut(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(Window.GetWindow(this),
                "Sign out of the Beta on this PC? You will need your invite code to come back.",
                "Sign out", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            await _c.SignOut();
        }
    }

    private void OnDiag(object sender, RoutedEventArgs e)
    {
        _c.Settings.Diagnostics = Diag.IsChecked == true;
        _c.Settings.Save();
        // Applied to the log at once, so verbose logging starts or stops without a restart.
        Core.Storage.Log.Verbose = _c.Settings.Diagnostics;
    }

    private void OnCalm(object sender, RoutedEventArgs e)
    {
        _c.Settings.ReducedMotion = Calm.IsChecked == true;
        _c.Settings.Save();
        // Reduced motion stays on while system client-area animation is off or the app counts as
        // low-end, so unchecking the box does not always turn motion back on.
        App.ReducedMotion = _c.Settings.ReducedMotion || !SystemParameters.ClientAreaAnimation || App.LowEnd;
    }

    private void OnOpenLogs(object sender, RoutedEventArgs e)
    {
        Directory.CreateDirectory(Core.Storage.LauncherPaths.Logs);
        LauncherController.OpenFolder(Core.Storage.LauncherPaths.Logs);
    }

    /// <summary>
    /// Reached through the Privacy button, which the constructor disables when this link is null.
    /// </summary>
    private void OnPrivacy(object sender, RoutedEventArgs e) => LauncherController.OpenLink(_c.Env.Link("privacy"));

    private void OnSupport(object sender, RoutedEventArgs e) => LauncherController.OpenLink(_c.Env.Link("support"));
}
