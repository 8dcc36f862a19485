using System.Collections.Generic;

namespace syrerio
{
    public class LauncherConfigResponse
    {
        public string? GirisVideosu { get; set; }
        public string? GirisLogosu { get; set; }
        public string? SolGorsel { get; set; }
        public string? ServerDurumArkaplan { get; set; }
        public List<string>? HeroBanners { get; set; }
    }
}
