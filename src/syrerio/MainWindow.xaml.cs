/*
 * Splash window shown at startup. On Loaded it plays a bundled arkaplan.mp4 if present, then asks
 * the launcher config for an intro video. It plays a cached copy of that video, or streams it
 * while a background download runs. CompleteStartupAsync then runs the launcher version check and
 * may shut the app down for a forced update. Otherwise it stops the video and hands over to
 * GirisEkrani as the new main window.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using WpfMessageBox = System.Windows.MessageBox;

namespace syrerio
{
    public class McSrvStatResponse
    {
        public bool online { get; set; }
        public PlayersData? players { get; set; }
        public string? version { get; set; }
    }

    public partial class MainWindow : Window
    {
        /// <summary>
        /// One client shared by every instance; no timeout is set here, so the config request uses
        /// HttpClient's default.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();
        /// <summary>
        /// Set by --single-intro; when true, the background video plays once instead of looping.
        /// </summary>
        private readonly bool _tekGiris;

        public MainWindow(string[] args)
        {
            _tekGiris = args.Contains("--single-intro");
            InitializeComponent();
            Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// async void because this is an event handler; the video setup is awaited first, so the
        /// version check and window switch run only after it.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            string geciciVideoYolu = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "arkaplan.mp4");
            if (File.Exists(geciciVideoYolu))
            {
                ArkaPlanVideo.Source = new Uri(geciciVideoYolu);
                ArkaPlanVideo.Play();
            }
            // Failures inside are caught and only logged, so a bad config or URL never blocks
            // startup and the local video keeps playing.
            await DinamikArkaPlanVideosunuAyarlaAsync();

            await CompleteStartupAsync();
        }

        private async Task DinamikArkaPlanVideosunuAyarlaAsync()
        {
            try
            {
                string cevap = await _httpClient.GetStringAsync(LauncherSettings.LauncherConfigUrl);
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var config = JsonSerializer.Deserialize<LauncherConfigResponse>(cevap, options);

                if (config == null || string.IsNullOrEmpty(config.GirisVideosu)) return;

                string cacheKlasoru = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Horizon", "Cache");
                Uri videoUri = new Uri(config.GirisVideosu);
                // The cache name is the last segment of the URL path, without the query string, so
                // two URLs ending in the same file name share one cache entry.
                string dosyaAdi = Path.GetFileName(videoUri.AbsolutePath);
                string kaliciYol = Path.Combine(cacheKlasoru, dosyaAdi);

                if (File.Exists(kaliciYol))
                {
                    ArkaPlanVideo.Source = new Uri(kaliciYol);
                    ArkaPlanVideo.Play();
                }
                else
                {
                    ArkaPlanVideo.Source = new Uri(config.GirisVideosu);
                    ArkaPlanVideo.Play();
                    // The download is not awaited and its exceptions are swallowed, so the
                    // streamed video starts at once and a failed download never reaches the
                    // splash.
                    _ = Task.Run(async () =>
                    {
                        try { await CacheManager.DosyayiGetirVeyaIndirAsync(config.GirisVideosu); } catch { }
                    });
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Dinamik Video Motoru Hatası: " + ex.Message);
            }
        }

        internal async Task CompleteStartupAsync()
        {
            try
            {
                TxtStatus.Text = "Sunucuya bağlanılıyor...";

                TxtStatus.Text = "Sürüm bilgileri kontrol ediliyor...";
                string localLauncherVersion = LauncherVersionService.GetCurrentVersion();
                // Network and parse problems return Success false rather than throwing; they are
                // shown as a warning and startup continues.
                LauncherVersionCheckResult launcherVersionResult = await LauncherVersionService.CheckAsync();

                if (!launcherVersionResult.Success)
                {
                    WpfMessageBox.Show(
                        launcherVersionResult.Message,
                        "Sürüm Kontrolü Uyarısı",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
                else if (launcherVersionResult.IsForceUpdate)
                {
                    // Shutdown is followed by return, so the login window is never created for an
                    // unsupported version.
                    WpfMessageBox.Show(
                        "Bu launcher sürümü artık desteklenmiyor. Yeni sürüm gerekli.\n\n" +
                        "Mevcut sürüm: " + localLauncherVersion + "\n" +
                        "Son sürüm: " + launcherVersionResult.Info?.latestVersion + "\n\n" +
                        "Güncelleme işlemi HorizonBootstrapper.exe üzerinden yapılacak.",
                        "Zorunlu Güncelleme",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    Application.Current.Shutdown();
                    return;
                }
                else if (launcherVersionResult.IsUpdateAvailable)
                {
                    // An optional update only informs the user; startup continues after OK.
                    WpfMessageBox.Show(
                        "Yeni launcher sürümü mevcut.\n\n" +
                        "Mevcut sürüm: " + localLauncherVersion + "\n" +
                        "Son sürüm: " + launcherVersionResult.Info?.latestVersion + "\n\n" +
                        "Notlar: " + launcherVersionResult.Info?.notes + "\n\n" +
                        "Şimdilik devam ediliyor. Güncelleme işlemi HorizonBootstrapper.exe üzerinden yapılacak.",
                        "Launcher Güncellemesi",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else
                {
                    TxtStatus.Text = "Launcher güncel.";
                }

                TxtStatus.Text = "Giriş ekranı hazırlanıyor";
                ProgBar.IsIndeterminate = false;
                ProgBar.Value = 100;

                // Playback is stopped and the source cleared before this window closes.
                ArkaPlanVideo.Stop();
                ArkaPlanVideo.Source = null;

                GirisEkrani girisEkrani = new GirisEkrani();
                // The login window becomes the application's main window and is shown before this
                // one closes.
                Application.Current.MainWindow = girisEkrani;
                girisEkrani.Show();
                Close();
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "Bağlantı hatası!";
                ProgBar.IsIndeterminate = false;
                ProgBar.Foreground = Brushes.Red;
                WpfMessageBox.Show("Sunucuya ulaşılamadı:\n" + ex.Message, "Bağlantı Hatası", MessageBoxButton.OK, MessageBoxImage.Error);

                // When the splash is not visible, the message box is the only UI, so the app exits
                // with code 1; otherwise the window stays open with the red error status.
                if (!IsVisible)
                {
                    Application.Current.Shutdown(1);
                }
            }
        }

        private void ArkaPlanVideo_MediaEnded(object sender, RoutedEventArgs e)
        {
            // Unless single-intro is set, the video loops by rewinding to the start each time it
            // ends.
            if (_tekGiris) return;
            ArkaPlanVideo.Position = TimeSpan.Zero;
            ArkaPlanVideo.Play();
        }
    }
}
