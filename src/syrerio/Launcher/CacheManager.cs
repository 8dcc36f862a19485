/*
 * Downloads a URL once into a cache folder under roaming application data and returns the local
 * path. It also loads a local image file into a frozen BitmapImage for WPF.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace syrerio;

public static class CacheManager
{
    private static readonly string CacheKlasoru = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Horizon", "Cache");

    private static readonly HttpClient _httpClient = new HttpClient();

    public static async Task<string> DosyayiGetirVeyaIndirAsync(string url)
    {
        if (!Directory.Exists(CacheKlasoru)) Directory.CreateDirectory(CacheKlasoru);

        string dosyaAdi = Path.GetFileName(new Uri(url).AbsolutePath);
        string yerelDosyaYolu = Path.Combine(CacheKlasoru, dosyaAdi);

        // An existing file is returned as is, with no freshness or content check.
        if (File.Exists(yerelDosyaYolu)) return yerelDosyaYolu;

        try
        {
            byte[] veri = await _httpClient.GetByteArrayAsync(url);
            await File.WriteAllBytesAsync(yerelDosyaYolu, veri);
            return yerelDosyaYolu;
        }
        catch (Exception hata)
        {
            Console.WriteLine($"İndirme hatası: {hata.Message}");
            return null;
        }
    }

    public static BitmapImage YerelResmiYukle(string dosyaYolu)
    {
        if (string.IsNullOrEmpty(dosyaYolu) || !File.Exists(dosyaYolu)) return null;

        BitmapImage resim = new BitmapImage();
        resim.BeginInit();
        // OnLoad reads the whole file during EndInit, so it is not held open afterward; Freeze
        // lets other threads use the image.
        resim.CacheOption = BitmapCacheOption.OnLoad;
        resim.UriSource = new Uri(dosyaYolu, UriKind.Absolute);
        resim.EndInit();
        resim.Freeze();
        return resim;
    }
}
