/*
 * Code-behind for the main window: it shows the version line, shows AnaSayfa at start, builds a
 * new page on each menu Checked event, lets the top bar drag the window and closes by ending the
 * process.
 */
using System;
using System.Windows;
using System.Windows.Controls;
namespace syrerio;

public partial class Dashboard : Window
{
    public Dashboard()
    {
        InitializeComponent();

        TxtLauncherSurumu.Text = "Launcher Sürümü: " + LauncherVersionService.GetCurrentVersion() + "   |   Oyun Sürümü: " + LauncherSettings.MinecraftVersion; AnaIcerikAlani.Content = new AnaSayfa();

        MenuAnaSayfa.Checked += (s, e) => AnaIcerikAlani.Content = new AnaSayfa();
        MenuAyarlar.Checked += (s, e) => AnaIcerikAlani.Content = new AyarlarSayfasi();
    }

    private void UstBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    { if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed) DragMove(); }
    /// <summary>
    /// Environment.Exit ends the whole process with code 0, not just this window.
    /// </summary>
    private void Kapat_Click(object sender, RoutedEventArgs e)
    { Environment.Exit(0); }
}
