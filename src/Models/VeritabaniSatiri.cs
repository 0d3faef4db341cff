using SOLRETOR.SLC.Client.UI.Utils;
using SOLRETOR.SLC.Client.Shared.Protos;

using ReactiveUI;

namespace SOLRETOR.SLC.Client.UI.Models
{
    /// <summary>
    /// Veritabanı listesi satırı — UI için INotifyPropertyChanged destekli.
    /// Shared proto VeritabaniBilgisi'nin UI tipidir.
    /// </summary>
    public class VeritabaniSatiri : ReactiveObject
    {
        /// <summary>
        /// Wraps the shared proto type so that the UI can bind to it and mark the row while a
        /// backup is running.
        /// </summary>
        private string ad = string.Empty;
        private long boyutByte;
        private DateTime? sonYedekTarihi;
        private bool yedekAliniyor;

        /// <summary>Veritabanı adı.</summary>
        public string Ad
        {
            get => ad;
            set => this.RaiseAndSetIfChanged(ref ad, value);
        }

        /// <summary>Bytes cinsinden boyut.</summary>
        public long BoyutByte
        {
            get => boyutByte;
            set => this.RaiseAndSetIfChanged(ref boyutByte, value);
        }

        /// <summary>Son başarılı yedekleme tarihi (null = hiç yedeklenmemiş).</summary>
        public DateTime? SonYedekTarihi
        {
            get => sonYedekTarihi;
            set => this.RaiseAndSetIfChanged(ref sonYedekTarihi, value);
        }

        /// <summary>True ise bu veritabanı için yedek işlemi devam ediyor.</summary>
        public bool YedekAliniyor
        {
            get => yedekAliniyor;
            set => this.RaiseAndSetIfChanged(ref yedekAliniyor, value);
        }

        /// <summary>BoyutByte → "12.5 MB" tarzı okunabilir metin.</summary>
        public string BoyutMetin => SizeFormatter.Format(BoyutByte);

        /// <summary>
        /// SonYedekTarihi → "22.04.2026 14:30" veya "-".
        /// </summary>
        public string SonYedekMetin => SonYedekTarihi?.ToString("dd.MM.yyyy HH:mm") ?? "-";

        /// <summary>Proto → UI dönüşümü.</summary>
        public static VeritabaniSatiri ProtodanOlustur(VeritabaniBilgisi bilgi)
        {
            // YedekAliniyor is not carried over from the proto, so new rows always start as false.
            return new VeritabaniSatiri
            {
                Ad           = bilgi.Ad,
                BoyutByte    = bilgi.BoyutByte,
                SonYedekTarihi = bilgi.SonYedekTarihi
            };
        }
    }

    /// <summary>
    /// Yedek dosyası satırı — UI için INotifyPropertyChanged destekli.
    /// </summary>
    public class YedekSatiri : ReactiveObject
    {
        private string dosyaAdi = string.Empty;
        private string dosyaYolu = string.Empty;
        /// <summary>
        /// BoyutMetin and TarihMetin are computed from these fields and raise no change of their
        /// own.
        /// </summary>
        private long boyutByte;
        private DateTime tarih;
        private bool dosyaMevcut;

        /// <summary>Dosya adı (ör: "HESAPYONETIM_20260422_143000.sql").</summary>
        public string DosyaAdi
        {
            get => dosyaAdi;
            set => this.RaiseAndSetIfChanged(ref dosyaAdi, value);
        }

        /// <summary>Dosyanın tam yolu.</summary>
        public string DosyaYolu
        {
            get => dosyaYolu;
            set => this.RaiseAndSetIfChanged(ref dosyaYolu, value);
        }

        /// <summary>Bytes cinsinden dosya boyutu.</summary>
        public long BoyutByte
        {
            get => boyutByte;
            set => this.RaiseAndSetIfChanged(ref boyutByte, value);
        }

        /// <summary>Dosya tarihi.</summary>
        public DateTime Tarih
        {
            get => tarih;
            set => this.RaiseAndSetIfChanged(ref tarih, value);
        }

        /// <summary>Dosya fiziksel olarak mevcut mu? (Silinmiş olabilir)</summary>
        public bool DosyaMevcut
        {
            get => dosyaMevcut;
            set => this.RaiseAndSetIfChanged(ref dosyaMevcut, value);
        }

        /// <summary>BoyutByte → "12.5 MB" tarzı okunabilir metin.</summary>
        public string BoyutMetin => SizeFormatter.Format(BoyutByte);

        /// <summary>Tarih → "22.04.2026 14:30" tarzı metin.</summary>
        public string TarihMetin => Tarih == DateTime.MinValue
            ? "-"
            : Tarih.ToString("dd.MM.yyyy HH:mm");

        /// <summary>Proto → UI dönüşümü.</summary>
        public static YedekSatiri ProtodanOlustur(VeritabaniYedekBilgisi bilgi)
        {
            return new YedekSatiri
            {
                DosyaAdi    = bilgi.DosyaAdi,
                DosyaYolu   = bilgi.DosyaYolu,
                BoyutByte   = bilgi.BoyutByte,
                Tarih       = bilgi.Tarih,
                DosyaMevcut = bilgi.DosyaMevcut
            };
        }
    }
}
