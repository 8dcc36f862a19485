using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using syrerio.PrivateAccess;

namespace syrerio;

public partial class AnaSayfa : UserControl
{
    private static readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly JsonSerializerOptions _jsonOptions = new() { PropertyNameCaseInsensitive = true };

    public AnaSayfa()
    {
        InitializeComponent();
        TxtKullanici.Text = "Hoş geldin, " + PrivateAccess.CurrentSessionService.KullaniciAdiAl();
        Loaded += async (_, _) =>
        {
            await SunucuDurumunuYukleAsync();
            await BanneriYukleAsync();
        };
    }

    private async Task SunucuDurumunuYukleAsync()
    {
        try
        {
            var durum = JsonSerializer.Deserialize<McSrvStatResponse>(
                await _httpClient.GetStringAsync("https://api.mcsrvstat.us/3/" + LauncherServerTarget.Address), _jsonOptions);
            TxtSunucuDurumu.Text = durum?.online == true
                ? $"{LauncherServerTarget.Name} açık: {durum.players?.online ?? 0}/{durum.players?.max ?? 0} oyuncu"
                : LauncherServerTarget.Name + " şu anda kapalı.";
        }
        catch (Exception)
        {
            TxtSunucuDurumu.Text = "Sunucu durumu alınamadı.";
        }
    }

    private async Task BanneriYukleAsync()
    {
        try
        {
            var config = JsonSerializer.Deserialize<LauncherConfigResponse>(
                await _httpClient.GetStringAsync(LauncherSettings.LauncherConfigUrl), _jsonOptions);
            var banner = config?.HeroBanners?.FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(banner))
                ImgBanner.Source = CacheManager.YerelResmiYukle(await CacheManager.DosyayiGetirVeyaIndirAsync(banner));
        }
        catch (Exception ex)
        {
            Console.WriteLine("Banner yüklenemedi: " + ex.Message);
        }
    }

    private async void BtnOyna_Click(object sender, RoutedEventArgs e)
    {
        var pencere = Window.GetWindow(this);
        var ozelTest = false;
        BtnOyna.IsEnabled = false;
        try
        {
            ozelTest = LauncherServerTarget.IsPrivateTest(AppContext.BaseDirectory);
            Task<GameLoginOutcome>? oyun = null;
            oyun = MinecraftProofTestService.TestAsync(
                mesaj => Dispatcher.Invoke(() => TxtDurum.Text = mesaj),
                () => Dispatcher.Invoke(() =>
                {
                    if (ozelTest) LauncherWindowLifecycle.HideForPrivateGame(pencere);
                    else LauncherWindowLifecycle.CloseForGame(pencere, oyun!);
                }));
            TxtDurum.Text = await oyun == GameLoginOutcome.Verified
                ? "Horizon girişi doğrulandı. İyi oyunlar!"
                : "Oyun, sunucuya giriş yapılmadan kapandı.";
        }
        catch (Exception ex)
        {
            TxtDurum.Text = ex.Message;
        }
        finally
        {
            BtnOyna.IsEnabled = true;
            if (ozelTest) LauncherWindowLifecycle.Restore(pencere);
        }
    }
}
