/*
 * Holds the current username, trimmed, in a static field, falling back to the stored settings, and
 * derives a name limited to Minecraft's letters, digits and underscores.
 */
using System.Text.RegularExpressions;
using System;
using System.Windows;
using System.Windows.Controls;
namespace syrerio;

public static class CurrentSessionService
{
    private static string _kullaniciAdi = string.Empty;

    public static void KullaniciAdiAyarla(string user)
    {
        _kullaniciAdi = NormalizeEt(user);
    }

    public static string KullaniciAdiAl()
    {
        if (!string.IsNullOrWhiteSpace(_kullaniciAdi)) return _kullaniciAdi;
        return NormalizeEt(StorageService.Oku().kullaniciAdi);
    }

    public static string MinecraftKullaniciAdiAl()
    {
        string kullaniciAdi = KullaniciAdiAl();
        if (string.IsNullOrWhiteSpace(kullaniciAdi)) kullaniciAdi = "HorizonPlayer";

        // Non-ASCII letters are dropped too: "Çağrı_12" becomes "ar_12"; if nothing remains, the
        // default name is used.
        kullaniciAdi = Regex.Replace(kullaniciAdi, "[^A-Za-z0-9_]", "");
        if (string.IsNullOrWhiteSpace(kullaniciAdi)) kullaniciAdi = "HorizonPlayer";

        // The result is at most 16 characters long.
        if (kullaniciAdi.Length > 16) kullaniciAdi = kullaniciAdi.Substring(0, 16);
        return kullaniciAdi;
    }

    private static string NormalizeEt(string user)
    {
        return (user ?? string.Empty).Trim();
    }
}
