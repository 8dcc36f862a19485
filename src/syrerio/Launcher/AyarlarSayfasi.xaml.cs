using System.Windows;
using System.Windows.Controls;

namespace syrerio;

public partial class AyarlarSayfasi : UserControl
{
    public AyarlarSayfasi()
    {
        InitializeComponent();
        CmbBellek.ItemsSource = new[] { 2048, 3072, 4096, 6144, 8192 };
        CmbFps.ItemsSource = new[] { 60, 120, 144, 240, 260 };
        var ayarlar = PerformanceSettingsService.Load();
        CmbBellek.SelectedItem = ayarlar.MaxMemoryMb;
        SldGorusMesafesi.Value = ayarlar.RenderDistance;
        SldSimulasyonMesafesi.Value = ayarlar.SimulationDistance;
        CmbFps.SelectedItem = ayarlar.MaxFps;
        ChkVSync.IsChecked = ayarlar.EnableVSync;
        ChkJvm.IsChecked = ayarlar.UseOptimizedJvmArgs;
    }

    private void BtnKaydet_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            PerformanceSettingsService.Save(new PerformanceSettings
            {
                MaxMemoryMb = (int)CmbBellek.SelectedItem,
                RenderDistance = (int)SldGorusMesafesi.Value,
                SimulationDistance = (int)SldSimulasyonMesafesi.Value,
                MaxFps = (int)CmbFps.SelectedItem,
                EnableVSync = ChkVSync.IsChecked == true,
                UseOptimizedJvmArgs = ChkJvm.IsChecked == true
            });
            TxtDurum.Text = "Ayarlar kaydedildi.";
        }
        catch (Exception ex)
        {
            TxtDurum.Text = "Ayarlar kaydedilemedi: " + ex.Message;
        }
    }
}
