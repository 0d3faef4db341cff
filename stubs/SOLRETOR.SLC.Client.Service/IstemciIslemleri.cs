// Stand-in for the local Windows service SOLRETOR.SLC.Client and the licence server behind it, so
// that the client can run here: company registration, service selection and licences. It makes no
// licence decision of its own: the licences are listed as the data file holds them.
using SOLRETOR.SLC.Client.Shared.Protos;

namespace SOLRETOR.SLC.Client.Service;

public class IstemciIslemleri(VeriDeposu depo, Istemciler istemciler)
{
    private ServisVerisi Veri => depo.Veri;

    public LocalClientStateResponse LocalClientState(LocalClientStateRequest istek)
    {
        lock (depo)
        {
            var firma = SeciliFirma();
            var servis = SeciliServis(firma);
            return new LocalClientStateResponse
            {
                Firma = firma is null ? null : IliDoldur(firma.Firma),
                ServisGuid = servis?.ServisGuid ?? string.Empty,
                ServisAdi = servis?.ServisAdi ?? string.Empty,
                Lisanslar = servis?.Lisanslar ?? [],
                SonGuncellemeTarihi = depo.LisanslarGuncellendi
            };
        }
    }

    public SektorleriListeleResponse SektorleriListele(SektorleriListeleRequest istek)
    {
        lock (depo)
            return new SektorleriListeleResponse { Sektorler = [.. Veri.Sektorler] };
    }

    public ServisleriListeleResponse ServisleriListele(ServisleriListeleRequest istek)
    {
        lock (depo)
        {
            var servisler = SeciliFirma()?.Servisler ?? [];
            return new ServisleriListeleResponse
            {
                Servisler = [.. servisler.Select(s => new ServisBilgisi { ServisGuid = s.ServisGuid, ServisAdi = s.ServisAdi })]
            };
        }
    }

    public FirmaSorgulaResponse FirmaSorgula(FirmaSorgulaRequest istek)
    {
        lock (depo)
        {
            var firma = FirmaBul(istek.VergiNo);
            return new FirmaSorgulaResponse { Bulundu = firma is not null, Firma = firma is null ? null : IliDoldur(firma.Firma) };
        }
    }

    public FirmaKayitResponse FirmaKayit(FirmaKayitRequest istek)
    {
        lock (depo)
        {
            if (FirmaBul(istek.VergiNo) is not null)
                return new FirmaKayitResponse { HataMesaji = "Bu vergi numarasıyla kayıtlı bir firma zaten var." };

            var il = IlceninIli(istek.IlceId);
            if (il is null)
                return new FirmaKayitResponse { HataMesaji = $"{istek.IlceId} numaralı ilçe bulunamadı." };

            Veri.Firmalar.Add(new FirmaKaydi
            {
                Firma = new FirmaBilgisi
                {
                    VergiNo = istek.VergiNo,
                    Unvan = istek.Unvan,
                    VergiDairesi = istek.VergiDairesi,
                    Yetkili = istek.Yetkili,
                    Tel = istek.Tel,
                    Gsm = istek.Gsm,
                    Eposta = istek.Eposta,
                    SektorId = istek.SektorId,
                    Il = il.Ad,
                    IlceId = istek.IlceId,
                    Adres = istek.Adres,
                    WebSitesi = istek.WebSitesi
                }
            });
            Veri.SeciliVergiNo = istek.VergiNo;
            Veri.SeciliServisGuid = null;
            depo.Kaydet();
            return new FirmaKayitResponse { Basarili = true };
        }
    }

    public FirmaSecResponse FirmaSec(FirmaSecRequest istek)
    {
        lock (depo)
        {
            if (FirmaBul(istek.VergiNo) is null)
                return new FirmaSecResponse { HataMesaji = "Bu vergi numarasıyla kayıtlı firma yok." };

            Veri.SeciliVergiNo = istek.VergiNo;
            Veri.SeciliServisGuid = null;
            depo.Kaydet();
            return new FirmaSecResponse { Basarili = true };
        }
    }

    public ServisOlusturResponse ServisOlustur(ServisOlusturRequest istek)
    {
        lock (depo)
        {
            var firma = SeciliFirma();
            if (firma is null)
                return new ServisOlusturResponse { HataMesaji = "Seçili firma yok." };

            if (firma.Servisler.Any(s => string.Equals(s.ServisAdi, istek.ServisAdi, StringComparison.OrdinalIgnoreCase)))
                return new ServisOlusturResponse { HataMesaji = $"'{istek.ServisAdi}' adlı servis zaten var." };

            firma.Servisler.Add(new ServisKaydi { ServisGuid = Guid.NewGuid().ToString(), ServisAdi = istek.ServisAdi });
            depo.Kaydet();
            return new ServisOlusturResponse { Basarili = true };
        }
    }

    public ServisSecResponse ServisSec(ServisSecRequest istek)
    {
        lock (depo)
        {
            var servis = SeciliFirma()?.Servisler.FirstOrDefault(s => s.ServisGuid == istek.ServisGuid);
            if (servis is null)
                return new ServisSecResponse { HataMesaji = "Servis seçili firmaya ait değil." };

            Veri.SeciliServisGuid = servis.ServisGuid;
            depo.LisanslarGuncellendi = DateTime.UtcNow;
            depo.Kaydet();
            return new ServisSecResponse { Basarili = true };
        }
    }

    public async Task<TerminalAnahtariniGuncelleResponse> TerminalAnahtariniGuncelle(TerminalAnahtariniGuncelleRequest istek)
    {
        var hata = await TerminaliGuncelleAsync(istek.TerminalGuid, terminal => terminal.TerminalAnahtari = istek.YeniAnahtar);
        return new TerminalAnahtariniGuncelleResponse { Basarili = hata is null, HataMesaji = hata ?? string.Empty };
    }

    public async Task<TerminalAciklamaGuncelleResponse> TerminalAciklamaGuncelle(TerminalAciklamaGuncelleRequest istek)
    {
        var hata = await TerminaliGuncelleAsync(istek.TerminalGuid, terminal => terminal.Aciklama = istek.Aciklama);
        return new TerminalAciklamaGuncelleResponse { Basarili = hata is null, HataMesaji = hata ?? string.Empty };
    }

    /// <summary>
    /// Changes a terminal of the selected service's licences and tells every connected client;
    /// returns the refusal, or null on success.
    /// </summary>
    private async Task<string?> TerminaliGuncelleAsync(string terminalGuid, Action<LisansTerminalBilgisi> degistir)
    {
        lock (depo)
        {
            var terminal = SeciliServis(SeciliFirma())?.Lisanslar
                .SelectMany(l => l.Terminaller)
                .FirstOrDefault(t => t.Guid == terminalGuid);
            if (terminal is null)
                return "Terminal bulunamadı.";

            degistir(terminal);
            depo.LisanslarGuncellendi = DateTime.UtcNow;
            depo.Kaydet();
        }

        await istemciler.YayinlaAsync("LisanslarGuncellendi", new LisanslarGuncellendiNotification());
        return null;
    }

    public IEnumerable<object> IlleriListele()
    {
        lock (depo)
            return [.. Veri.Iller.Select(il => new { il.Id, il.Ad })];
    }

    public IEnumerable<IlceKaydi>? IlceleriListele(int ilId)
    {
        lock (depo)
            return Veri.Iller.FirstOrDefault(il => il.Id == ilId)?.Ilceler.ToList();
    }

    private FirmaKaydi? FirmaBul(string vergiNo) => Veri.Firmalar.FirstOrDefault(f => f.Firma.VergiNo == vergiNo);

    private FirmaKaydi? SeciliFirma() => Veri.SeciliVergiNo is { } vergiNo ? FirmaBul(vergiNo) : null;

    private ServisKaydi? SeciliServis(FirmaKaydi? firma) =>
        firma?.Servisler.FirstOrDefault(s => s.ServisGuid == Veri.SeciliServisGuid);

    private IlKaydi? IlceninIli(int ilceId) => Veri.Iller.FirstOrDefault(il => il.Ilceler.Any(ilce => ilce.Id == ilceId));

    private FirmaBilgisi IliDoldur(FirmaBilgisi firma)
    {
        firma.Il = IlceninIli(firma.IlceId)?.Ad ?? string.Empty;
        return firma;
    }
}
