using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace VelneTor.PanelProtokol
{
    /// <summary>
    /// Panel köprüsünün ayar doğrulama kuralları: Bulut adresi, anahtar, panel kimliği, panel IP'si ve günlük
    /// satırlarının sınıflandırılması.
    /// </summary>
    public static class KopruAyarKurallari
    {
        public const int CanliPushPortu = 9782;

        public const int SeriNoEnFazla = 12;

        /// <summary>
        /// Bulut WebSocket adresini denetler: wss her zaman kabul edilir; şifresiz ws yalnızca localhost için,
        /// çünkü token düz metin gider.
        /// </summary>
        public static bool BulutAdresiGuvenliMi(string bulutWsUrl, out string hata)
        {
            // Null is treated as empty, so a null address fails parsing here instead of throwing.
            if (!Uri.TryCreate((bulutWsUrl ?? "").Trim(), UriKind.Absolute, out var adres))
            {
                hata = "adres çözümlenemedi";
                return false;
            }
            if (adres.Scheme == "wss")
            {
                hata = "";
                return true;
            }
            if (adres.Scheme != "ws")
            {
                hata = "desteklenmeyen şema '" + adres.Scheme + "' (yalnızca wss/ws)";
                return false;
            }
            // IsLoopback holds for "localhost" and loopback IPs, so a plain ws address passes only
            // when it points at this machine.
            if (adres.IsLoopback)
            {
                hata = "";
                return true;
            }
            hata = "şifresiz 'ws://' yalnızca localhost için kullanılabilir; token düz metin gider";
            return false;
        }

        /// <summary>
        /// Cihazın beklenen canlı push portu. Adres çözümlenemezse ya da localhost ise null.
        /// </summary>
        public static int? BeklenenPushPortu(string bulutWsUrl)
        {
            // A loopback address needs no push port and yields null; any other absolute address,
            // whatever its scheme, yields the fixed live push port.
            if (!Uri.TryCreate((bulutWsUrl ?? "").Trim(), UriKind.Absolute, out var adres) || adres.IsLoopback)
                return null;
            return CanliPushPortu;
        }

        public static string? TokenHatasi(string? token)
        {
            var temiz = (token ?? "").Trim();
            if (temiz.Length == 0) return "Anahtar boş.";
            // Trim has already removed outer whitespace, so this catches only spaces or line
            // breaks inside the key.
            if (temiz.Any(char.IsWhiteSpace)) return "Anahtarın içinde boşluk var — tek parça yapıştırın.";
            // Allows only ASCII letters, digits, '-' and '_'. Non-ASCII letters fail here even
            // though char.IsLetter would accept them.
            if (!temiz.All(k => char.IsAsciiLetterOrDigit(k) || k == '-' || k == '_')) return "Anahtarda geçersiz karakter var — okul panelindeki anahtarı olduğu gibi kopyalayın.";
            // The length is checked last, so a key that is both short and badly formed reports the
            // character problem first.
            if (temiz.Length != 43) return $"Anahtar {temiz.Length} karakter, 43 olmalı — eksik ya da fazla kopyalanmış.";
            return null;
        }

        public static string? SeriNoHatasi(string? seriNo)
        {
            var temiz = (seriNo ?? "").Trim();
            if (temiz.Length == 0) return "Panel kimliği boş.";
            // The length counts after trimming, so " ABC " is three characters.
            if (temiz.Length > SeriNoEnFazla) return $"Panel kimliği en fazla {SeriNoEnFazla} karakter olabilir.";
            if (temiz.Any(k => !char.IsAsciiLetterOrDigit(k) && k != '-' && k != '_')) return "Kimlikte yalnızca harf, rakam, tire ve alt çizgi olabilir.";
            return null;
        }

        public static bool PanelIpGecerliMi(string? metin, out string temiz)
        {
            temiz = (metin ?? "").Trim();
            // Requiring exactly three dots rejects short IPv4 forms such as "10.1" that
            // IPAddress.TryParse would accept, and a part with a leading zero, which it reads as
            // octal ("010" is 8). The family check then rejects any IPv6 text.
            return temiz.Count(k => k == '.') == 3 &&
                   temiz.Split('.').All(parca => parca.Length < 2 || parca[0] != '0') &&
                   IPAddress.TryParse(temiz, out var adres) &&
                   adres.AddressFamily == AddressFamily.InterNetwork;
        }

        /// <summary>
        /// Köprü günlüğünün bir satırını sınıflandırır (büyük/küçük harf duyarsız metin eşleşmesi).
        /// </summary>
        public static BulutGunlukDurumu GunlukSatiriniSiniflandir(string? satir)
        {
            if (string.IsNullOrEmpty(satir)) return BulutGunlukDurumu.Ilgisiz;
            // "BAŞARILI" and "BAŞARISIZ" part after "BAŞARI", so each line matches only its own test.
            if (Bulur(satir, "kimlik doğrulaması BAŞARILI")) return BulutGunlukDurumu.Basarili;
            if (Bulur(satir, "kimlik doğrulaması BAŞARISIZ")) return BulutGunlukDurumu.Basarisiz;
            if (Bulur(satir, "token'ı reddediyor")) return BulutGunlukDurumu.AnahtarReddedildi;
            if (Bulur(satir, "Bulut bağlantısı koptu") || Bulur(satir, "Bulut el sıkışması")) return BulutGunlukDurumu.Koptu;
            if (Bulur(satir, "Bulut adresi güvenli değil") || Bulur(satir, "BulutWsUrl / Token ayarlı değil")) return BulutGunlukDurumu.AyarEksik;
            return BulutGunlukDurumu.Ilgisiz;
        }

        private static bool Bulur(string satir, string parca) => satir.Contains(parca, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Köprü günlüğü satırının sınıflandırması.
    /// </summary>
    public enum BulutGunlukDurumu
    {
        /// <summary>Satır kimlik doğrulama, bağlantı ya da ayar durumu bildirmiyor.</summary>
        Ilgisiz = 0,
        Basarili = 1,
        Basarisiz = 2,
        AnahtarReddedildi = 3,
        Koptu = 4,
        AyarEksik = 5,
    }
}
