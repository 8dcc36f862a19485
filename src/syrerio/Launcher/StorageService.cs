using System.IO;
using System.Text.Json;

namespace syrerio;

public sealed class KayitliGiris
{
    public string kullaniciAdi { get; set; } = string.Empty;
    public string cihazToken { get; set; } = string.Empty;
}

// The saved user name and "remember this device" token, under the user's AppData/Horizon.
public static class StorageService
{
    private static readonly string DosyaYolu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Horizon", "giris.json");

    public static KayitliGiris Oku()
    {
        try
        {
            if (File.Exists(DosyaYolu))
                return JsonSerializer.Deserialize<KayitliGiris>(File.ReadAllText(DosyaYolu)) ?? new KayitliGiris();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
        }
        return new KayitliGiris();
    }

    public static void Kaydet(string kullaniciAdi, string cihazToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(DosyaYolu)!);
        File.WriteAllText(DosyaYolu, JsonSerializer.Serialize(new KayitliGiris { kullaniciAdi = kullaniciAdi, cihazToken = cihazToken }));
    }
}
