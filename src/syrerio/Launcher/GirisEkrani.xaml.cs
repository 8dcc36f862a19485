using System.Windows;
using syrerio.PrivateAccess;

namespace syrerio;

public partial class GirisEkrani : Window
{
    private readonly LauncherLoginFlow _giris = new(new AuthService());
    private bool _kodBekleniyor;

    public GirisEkrani()
    {
        InitializeComponent();
        TxtKullaniciAdi.Text = StorageService.Oku().kullaniciAdi;
    }

    private async void BtnGiris_Click(object sender, RoutedEventArgs e)
    {
        BtnGiris.IsEnabled = false;
        try
        {
            var kayit = StorageService.Oku();
            var adim = _kodBekleniyor
                ? await _giris.VerifyAsync(TxtKod.Text.Trim(), ChkCihaziHatirla.IsChecked == true)
                : await _giris.LoginAsync(TxtKullaniciAdi.Text, TxtSifre.Password, kayit.kullaniciAdi, kayit.cihazToken);
            TxtMesaj.Text = _giris.Message;
            _kodBekleniyor = adim == LoginStep.CodeRequired;
            KodPaneli.Visibility = _kodBekleniyor ? Visibility.Visible : Visibility.Collapsed;
            TxtKullaniciAdi.IsEnabled = TxtSifre.IsEnabled = !_kodBekleniyor;
            if (adim != LoginStep.SignedIn) return;

            StorageService.Kaydet(PrivateAccess.CurrentSessionService.KullaniciAdiAl(), _giris.DeviceToken);
            if (!await _giris.CheckProfileAsync())
            {
                TxtMesaj.Text = _giris.Message;
                return;
            }
            LauncherWindowLifecycle.OpenDashboard(this, new Dashboard());
        }
        catch (Exception ex)
        {
            TxtMesaj.Text = "Giriş tamamlanamadı: " + ex.Message;
        }
        finally
        {
            BtnGiris.IsEnabled = true;
        }
    }
}
