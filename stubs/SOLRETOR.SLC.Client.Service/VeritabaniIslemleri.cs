// Stand-in for the local Windows service SOLRETOR.SLC.Client, so that the client can run here: the
// database settings, list and backups, done by a real PostgreSQL server through Npgsql and pg_dump.
using System.Diagnostics;
using Npgsql;
using SOLRETOR.SLC.Client.Shared.Protos;

namespace SOLRETOR.SLC.Client.Service;

public class VeritabaniIslemleri(VeriDeposu depo, Istemciler istemciler, string yedekKlasoru)
{
    private const string AyarYok = "Veritabanı sunucu ayarları kayıtlı değil.";

    public VeritabaniAyarlariniAlResponse VeritabaniAyarlariniAl(VeritabaniAyarlariniAlRequest istek)
    {
        var ayarlar = KayitliAyarlar();
        return new VeritabaniAyarlariniAlResponse
        {
            Kayitli = ayarlar is not null,
            // The password is never sent back.
            Ayarlar = ayarlar is null ? null : new VeritabaniAyarlari { SunucuAdi = ayarlar.SunucuAdi, KullaniciAdi = ayarlar.KullaniciAdi }
        };
    }

    /// <summary>
    /// Stores the settings only when a connection opens with them; a failure keeps what was stored.
    /// </summary>
    public async Task<VeritabaniAyarlariniKaydetResponse> VeritabaniAyarlariniKaydet(VeritabaniAyarlariniKaydetRequest istek)
    {
        var ayarlar = new VeritabaniBaglantisi { SunucuAdi = istek.SunucuAdi, KullaniciAdi = istek.KullaniciAdi, Parola = istek.Parola };
        try
        {
            await using var baglanti = await AcAsync(ayarlar);
            lock (depo)
            {
                depo.Veri.Veritabani = ayarlar;
                depo.Kaydet();
            }
            return new VeritabaniAyarlariniKaydetResponse { Basarili = true, SunucuSurumu = $"PostgreSQL {baglanti.ServerVersion}" };
        }
        catch (Exception ex)
        {
            return new VeritabaniAyarlariniKaydetResponse { HataMesaji = ex.Message };
        }
    }

    public async Task<VeritabanlariniListeleResponse> VeritabanlariniListele(VeritabanlariniListeleRequest istek)
    {
        if (KayitliAyarlar() is not { } ayarlar)
            return new VeritabanlariniListeleResponse { HataMesaji = AyarYok };

        try
        {
            var veritabanlari = new List<VeritabaniBilgisi>();
            await using (var baglanti = await AcAsync(ayarlar))
            await using (var komut = new NpgsqlCommand(
                "SELECT datname, pg_database_size(datname) FROM pg_database WHERE NOT datistemplate ORDER BY datname", baglanti))
            await using (var okuyucu = await komut.ExecuteReaderAsync())
            {
                while (await okuyucu.ReadAsync())
                    veritabanlari.Add(new VeritabaniBilgisi { Ad = okuyucu.GetString(0), BoyutByte = okuyucu.GetInt64(1) });
            }

            lock (depo)
            {
                foreach (var veritabani in veritabanlari)
                    veritabani.SonYedekTarihi = depo.Veri.Yedekler
                        .Where(y => y.VeritabaniAdi == veritabani.Ad)
                        .Max(y => (DateTime?)y.Tarih);
            }
            return new VeritabanlariniListeleResponse { Basarili = true, Veritabanlari = veritabanlari };
        }
        catch (Exception ex)
        {
            return new VeritabanlariniListeleResponse { HataMesaji = ex.Message };
        }
    }

    public VeritabaniYedekleriniListeleResponse VeritabaniYedekleriniListele(VeritabaniYedekleriniListeleRequest istek)
    {
        lock (depo)
        {
            return new VeritabaniYedekleriniListeleResponse
            {
                Basarili = true,
                Yedekler = [.. depo.Veri.Yedekler
                    .Where(y => y.VeritabaniAdi == istek.VeritabaniAdi)
                    .OrderByDescending(y => y.Tarih)
                    .Select(YedekBilgisi)]
            };
        }
    }

    /// <summary>
    /// Answers at once; pg_dump runs in the background and its end is sent to every client as
    /// VeritabaniYedekTamamlandi.
    /// </summary>
    public async Task<VeritabaniYedegiAlResponse> VeritabaniYedegiAl(VeritabaniYedegiAlRequest istek)
    {
        if (KayitliAyarlar() is not { } ayarlar)
            return new VeritabaniYedegiAlResponse { HataMesaji = AyarYok };

        try
        {
            await using var baglanti = await AcAsync(ayarlar);
            await using var komut = new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname = @ad AND NOT datistemplate", baglanti);
            komut.Parameters.AddWithValue("ad", istek.VeritabaniAdi);
            if (await komut.ExecuteScalarAsync() is null)
                return new VeritabaniYedegiAlResponse { HataMesaji = $"Sunucuda '{istek.VeritabaniAdi}' adlı veritabanı yok." };
        }
        catch (Exception ex)
        {
            return new VeritabaniYedegiAlResponse { HataMesaji = ex.Message };
        }

        _ = Task.Run(() => YedekleAsync(ayarlar, istek.VeritabaniAdi));
        return new VeritabaniYedegiAlResponse { Basarili = true };
    }

    private async Task YedekleAsync(VeritabaniBaglantisi ayarlar, string veritabaniAdi)
    {
        var bildirim = new VeritabaniYedekTamamlandiNotification { VeritabaniAdi = veritabaniAdi };
        try
        {
            var tarih = DateTime.Now;
            var kayit = new YedekKaydi
            {
                VeritabaniAdi = veritabaniAdi,
                DosyaAdi = $"{veritabaniAdi}_{tarih:yyyyMMdd_HHmmss}.sql",
                Tarih = tarih
            };
            kayit.DosyaYolu = Path.Combine(yedekKlasoru, kayit.DosyaAdi);
            Directory.CreateDirectory(yedekKlasoru);

            var (sunucu, port) = SunucuAdresi(ayarlar.SunucuAdi);
            var baslatma = new ProcessStartInfo("pg_dump") { RedirectStandardError = true };
            foreach (var arguman in new[] { "-w", "-h", sunucu, "-p", port.ToString(), "-U", ayarlar.KullaniciAdi, "-f", kayit.DosyaYolu, veritabaniAdi })
                baslatma.ArgumentList.Add(arguman);
            baslatma.Environment["PGPASSWORD"] = ayarlar.Parola;

            using var surec = Process.Start(baslatma)!;
            var hata = await surec.StandardError.ReadToEndAsync();
            await surec.WaitForExitAsync();
            if (surec.ExitCode != 0)
                throw new InvalidOperationException($"pg_dump {surec.ExitCode} koduyla bitti: {hata.Trim()}");

            lock (depo)
            {
                depo.Veri.Yedekler.Add(kayit);
                depo.Kaydet();
            }
            bildirim.Basarili = true;
            bildirim.Yedek = YedekBilgisi(kayit);
        }
        catch (Exception ex)
        {
            bildirim.HataMesaji = ex.Message;
        }

        await istemciler.YayinlaAsync("VeritabaniYedekTamamlandi", bildirim);
    }

    private VeritabaniBaglantisi? KayitliAyarlar()
    {
        lock (depo)
            return depo.Veri.Veritabani;
    }

    private static async Task<NpgsqlConnection> AcAsync(VeritabaniBaglantisi ayarlar)
    {
        var (sunucu, port) = SunucuAdresi(ayarlar.SunucuAdi);
        var baglanti = new NpgsqlConnection(new NpgsqlConnectionStringBuilder
        {
            Host = sunucu,
            Port = port,
            Username = ayarlar.KullaniciAdi,
            Password = ayarlar.Parola,
            Database = "postgres"
        }.ConnectionString);
        try
        {
            await baglanti.OpenAsync();
            return baglanti;
        }
        catch
        {
            await baglanti.DisposeAsync();
            throw;
        }
    }

    /// <summary>"sunucu" or "sunucu:port"; the port defaults to PostgreSQL's 5432.</summary>
    private static (string Sunucu, int Port) SunucuAdresi(string sunucuAdi)
    {
        var ayrac = sunucuAdi.LastIndexOf(':');
        return ayrac > 0 && int.TryParse(sunucuAdi[(ayrac + 1)..], out var port)
            ? (sunucuAdi[..ayrac], port)
            : (sunucuAdi, 5432);
    }

    private static VeritabaniYedekBilgisi YedekBilgisi(YedekKaydi kayit)
    {
        var dosya = new FileInfo(kayit.DosyaYolu);
        return new VeritabaniYedekBilgisi
        {
            DosyaAdi = kayit.DosyaAdi,
            DosyaYolu = kayit.DosyaYolu,
            Tarih = kayit.Tarih,
            DosyaMevcut = dosya.Exists,
            BoyutByte = dosya.Exists ? dosya.Length : 0
        };
    }
}
