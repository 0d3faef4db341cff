using System.IO;
using System.Text.Json.Serialization;
using ReactiveUI;

namespace SOLRETOR.SLC.Client.UI.Models
{
    /// <summary>
    /// Dosya/klasör bilgisi — ReactiveObject.
    /// </summary>
    public class DosyaBilgisi : ReactiveObject
    {
        /// <summary>
        /// Every setter goes through RaiseAndSetIfChanged, so bindings update only when the value
        /// really changes.
        /// </summary>
        private string ad = string.Empty;
        private bool klasorMu;
        private long boyut;
        private DateTime degistirmeTarihi;
        private string? uzantı;
        private string linkUrl = string.Empty;
        private string? iconUrl;
        private string? tamIconUrl;
        private bool indiriliyorMu;
        private int yuklenmeOrani;
        private string indirilenYol = string.Empty;

        /// <summary>Dosya adı.</summary>
        public string Ad
        {
            get => ad;
            set => this.RaiseAndSetIfChanged(ref ad, value);
        }

        /// <summary>True ise bu bir klasördür.</summary>
        public bool KlasorMu
        {
            get => klasorMu;
            set => this.RaiseAndSetIfChanged(ref klasorMu, value);
        }

        /// <summary>Dosya boyutu (byte).</summary>
        public long Boyut
        {
            get => boyut;
            set => this.RaiseAndSetIfChanged(ref boyut, value);
        }

        /// <summary>Son değiştirme tarihi.</summary>
        public DateTime DegistirmeTarihi
        {
            get => degistirmeTarihi;
            set => this.RaiseAndSetIfChanged(ref degistirmeTarihi, value);
        }

        /// <summary>Dosya uzantısı (nokta olmadan, örn: "docx"). Klasörlerde null.</summary>
        public string? Uzantı
        {
            get => uzantı;
            set => this.RaiseAndSetIfChanged(ref uzantı, value);
        }

        /// <summary>Dosyayı indirmek için URL.</summary>
        public string LinkUrl
        {
            get => linkUrl;
            set => this.RaiseAndSetIfChanged(ref linkUrl, value);
        }

        /// <summary>Dosya tipi ikonu URL (göreli).</summary>
        public string? IconUrl
        {
            get => iconUrl;
            set => this.RaiseAndSetIfChanged(ref iconUrl, value);
        }

        /// <summary>İkon için tam URL (sunucu tabanı + IconUrl).</summary>
        public string? TamIconUrl
        {
            get => tamIconUrl;
            set => this.RaiseAndSetIfChanged(ref tamIconUrl, value);
        }

        /// <summary>Şu anda bu dosya indiriliyor mu? UI'da progress bar göstermek için.</summary>
        public bool IndiriliyorMu
        {
            get => indiriliyorMu;
            set => this.RaiseAndSetIfChanged(ref indiriliyorMu, value);
        }

        /// <summary>İndirme ilerlemesi (0-100). ProgressBar Value için.</summary>
        public int YuklenmeOrani
        {
            get => yuklenmeOrani;
            set => this.RaiseAndSetIfChanged(ref yuklenmeOrani, value);
        }

        /// <summary>
        /// Yerel indirme yolu — indirildiyse dolar.
        /// </summary>
        public string IndirilenYol
        {
            get => indirilenYol;
            set => this.RaiseAndSetIfChanged(ref indirilenYol, value);
        }

        /// <summary>
        /// İndirme bu dosyada tamamlandı mı?
        /// </summary>
        public bool IndirmeTamamlandi =>
            !IndiriliyorMu &&
            YuklenmeOrani == 100 &&
            !string.IsNullOrEmpty(IndirilenYol);

        /// <summary>
        /// Boyutu okunabilir string olarak döndürür.
        /// 1024 → "1.0 KB", 1048576 → "1.0 MB", klasör → "-"
        /// </summary>
        public string BoyutMetin
        {
            get
            {
                // Folders report "-" whatever Boyut holds.
                if (KlasorMu)
                    return "-";

                return FormatBoyut(Boyut);
            }
        }

        /// <summary>
        /// Byte boyutunu okunabilir string'e çevirir.
        /// </summary>
        private static string FormatBoyut(long boyut)
        {
            // Binary units with F1 or F2 rounding, e.g. 1536 → "1.5 KB" and 5368709120 → "5.00
            // GB". Negative sizes fall into the first arm.
            return boyut switch
            {
                < 1024          => $"{boyut} B",
                < 1024 * 1024   => $"{boyut / 1024.0:F1} KB",
                < 1024 * 1024 * 1024 => $"{boyut / (1024.0 * 1024):F1} MB",
                _               => $"{boyut / (1024.0 * 1024 * 1024):F2} GB"
            };
        }

        /// <summary>
        /// Sunucudan gelen DosyaSunucuOgesi mesajını DosyaBilgisi'ne çevirir.
        /// IconUrl için tam yol da atanır.
        /// </summary>
        public static DosyaBilgisi SunucuOgesinden(DosyaSunucuOgesi oge, string sunucuTabani)
        {
            return new DosyaBilgisi
            {
                Ad               = oge.Name,
                KlasorMu         = oge.IsDirectory,
                Boyut            = oge.Size,
                DegistirmeTarihi = oge.LastWriteTime,
                Uzantı           = oge.IsDirectory ? null : Path.GetExtension(oge.Name).TrimStart('.'),
                LinkUrl          = oge.LinkUrl,
                IconUrl          = oge.IconUrl,
                TamIconUrl       = string.IsNullOrEmpty(oge.IconUrl)
                    ? null
                    : sunucuTabani.TrimEnd('/') + oge.IconUrl
            };
        }

        /// <summary>
        /// İndirme tamamlanınca çağrılır.
        /// </summary>
        public void IndirmeTamamlandiBildir(string yol)
        {
            // Progress is set to 100 and the flag is cleared so that IndirmeTamamlandi becomes
            // true.
            IndirilenYol   = yol;
            IndiriliyorMu  = false;
            YuklenmeOrani  = 100;

            // IndirmeTamamlandi is computed, so its change must be announced explicitly for
            // bindings to refresh.
            this.RaisePropertyChanged(nameof(IndirmeTamamlandi));
        }
    }

    /// <summary>
    /// Dosya sunucusundan dönen JSON cevabı.
    /// Hem breadcrumbs hem de items listesini içerir.
    /// </summary>
    public class DosyaSunucuCevabi
    {
        /// <summary>Yol kırıntıları.</summary>
        [JsonPropertyName("breadcrumbs")]
        public List<BreadcrumbVerisi> Breadcrumbs { get; set; } = new();

        /// <summary>Klasör içeriği — klasörler + dosyalar.</summary>
        [JsonPropertyName("items")]
        public List<DosyaSunucuOgesi> Items { get; set; } = new();
    }

    /// <summary>
    /// Yol kırıntısı: kökten bulunulan klasöre kadar bir adım.
    /// </summary>
    public class BreadcrumbVerisi
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("linkUrl")]
        public string LinkUrl { get; set; } = string.Empty;
    }

    /// <summary>
    /// Dosya sunucusunun listelediği bir klasör ya da dosya.
    /// </summary>
    public class DosyaSunucuOgesi
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("isDirectory")]
        public bool IsDirectory { get; set; }

        [JsonPropertyName("size")]
        public long Size { get; set; }

        [JsonPropertyName("lastWriteTime")]
        public DateTime LastWriteTime { get; set; }

        [JsonPropertyName("linkUrl")]
        public string LinkUrl { get; set; } = string.Empty;

        [JsonPropertyName("iconUrl")]
        public string? IconUrl { get; set; }
    }
}
