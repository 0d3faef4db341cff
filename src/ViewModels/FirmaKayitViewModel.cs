/*
 * Drives a company registration form that either registers a new company or selects one already on
 * record, based on its tax number. The constructor wires the whole flow. It sets when the save
 * command is enabled, tracks the service and license-server connection state, runs a debounced
 * tax-number lookup, loads sectors and provinces at startup, loads districts when a province is
 * chosen, and clears field error flags on edit. A successful lookup fills the fields, makes them
 * read-only and sets FirmaMevcut, which makes KaydetAsync send a select request instead of a
 * register request. Reconnect and license-server notifications rerun VerileriYenileAsync. Dispose
 * unhooks the client event and releases the HTTP client and every subscription.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.Http.Json;
using ProtoStream.Generated;
using ReactiveUI;
using SOLRETOR.SLC.Client.Shared.Protos;
using SOLRETOR.SLC.Client.UI.Models;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;

namespace SOLRETOR.SLC.Client.UI.ViewModels;

/// <summary>
/// Implements IDisposable because the constructor attaches a plain event handler to the injected
/// client and creates an HttpClient, and neither is released any other way.
/// </summary>
public class FirmaKayitViewModel : ReactiveObject, IDisposable
{
    /// <summary>
    /// Not created here and not disposed in Dispose. It supplies the connection events, the sector
    /// list, the company lookup and the register and select calls.
    /// </summary>
    private readonly LisansClientProtoClient _client;
    /// <summary>
    /// Owned by this instance and disposed in Dispose. It serves only the province and district
    /// lists.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly CompositeDisposable _disposables = new();
    /// <summary>
    /// True only while VergiNoSorgulaAsync assigns Il. The province subscription then skips its own
    /// district load, because the lookup loads districts itself.
    /// </summary>
    private bool _ilProgrammaticChange = false;
    /// <summary>
    /// Token of the latest district load started by a province change. It is cancelled by the next
    /// province change or by a lookup that finds a company.
    /// </summary>
    private CancellationTokenSource? _ilceLoadingCts;
    private bool _isConnected;
    /// <summary>
    /// Starts as Bagli, so the save command can be enabled before any license-server notification
    /// arrives.
    /// </summary>
    private BaglantiDurumu _lisansSunucuBaglantiDurumu = BaglantiDurumu.Bagli;
    /// <summary>
    /// Disables Kaydet, and also keeps VerileriYenileAsync from starting while another load is
    /// running.
    /// </summary>
    private bool _verilerYukleniyor = false;
    private readonly ObservableAsPropertyHelper<string> _servisBaglantiDurumText;
    private readonly ObservableAsPropertyHelper<string> _lisansSunucuBaglantiDurumText;
    private readonly ObservableAsPropertyHelper<bool> _baglantiSorunuVar;

    /// <summary>
    /// The port selects the local HTTP service that lists provinces and districts. IsConnected is
    /// copied from the client before the event subscriptions exist, so a connect or disconnect
    /// raised during construction is missed.
    /// </summary>
    public FirmaKayitViewModel(LisansClientProtoClient client, string port)
    {
        _client = client;
        _httpClient = new HttpClient { BaseAddress = new Uri($"http://localhost:{port}"), Timeout = TimeSpan.FromSeconds(10) };
        _isConnected = _client.IsConnected;

        // The command is enabled only when no load is running, the service is connected and the
        // license server is Bagli. KaydetAsync still rechecks both connections and reports through
        // Mesaj, because either can change after the button is pressed.
        Kaydet = ReactiveCommand.CreateFromTask(
            KaydetAsync,
            this.WhenAnyValue(
                x => x.VerilerYukleniyor,
                x => x.IsConnected,
                x => x.LisansSunucuBaglantiDurumu,
                (yukleniyor, baglanti, lisans) => !yukleniyor && baglanti && lisans == BaglantiDurumu.Bagli));

        // Emits true once for each execution that returns true. Any failed save returns false and
        // leaves the window open.
        CloseWindow = Kaydet
            .Where(success => success)
            .Select(_ => true);

        // YeniKayit always holds the inverse of FirmaMevcut.
        _yeniKayit = this.WhenAnyValue(x => x.FirmaMevcut)
            .Select(m => !m)
            .ToProperty(this, x => x.YeniKayit);

        _alanlarDuzenlenebilir = this.WhenAnyValue(x => x.AlanlarSaltOkunur)
            .Select(s => !s)
            .ToProperty(this, x => x.AlanlarDuzenlenebilir);

        // Connect and disconnect events are merged into one bool stream and delivered on the UI
        // thread before any bound property is set. A disconnect also sets the license-server state
        // to BagliDegil, so the command stays disabled until a license notification reports Bagli
        // again.
        Observable.Merge(
            Observable.FromEvent(x => _client.Connected += x, x => _client.Connected -= x).Select(_ => true),
            Observable.FromEvent(x => _client.Disconnected += x, x => _client.Disconnected -= x).Select(_ => false))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(connected =>
            {
                IsConnected = connected;
                if (connected)
                {
                    // Fire-and-forget is acceptable here because VerileriYenileAsync catches its
                    // own exceptions. It also returns at once if a load is already running.
                    _ = VerileriYenileAsync();
                }
                else
                {
                    LisansSunucuBaglantiDurumu = BaglantiDurumu.BagliDegil;
                }
            })
            .DisposeWith(_disposables);

        // A plain event subscription that _disposables does not track, so Dispose removes it
        // explicitly.
        _client.LisansSunucuBaglantiDurumuDegisti += OnLisansSunucuBaglantiDurumuDegisti;

        _servisBaglantiDurumText = this.WhenAnyValue(x => x.IsConnected)
            .Select(b => b ? "Servis: Bağlı" : "Servis: Bağlı Değil")
            .ToProperty(this, x => x.ServisBaglantiDurumText);

        _lisansSunucuBaglantiDurumText = this.WhenAnyValue(x => x.LisansSunucuBaglantiDurumu)
            .Select(d => d switch
            {
                BaglantiDurumu.Bagli => "Lisans Sunucu: Bağlı",
                BaglantiDurumu.Baglaniyor => "Lisans Sunucu: Bağlanıyor...",
                BaglantiDurumu.BagliDegil => "Lisans Sunucu: Bağlı Değil",
                _ => "Lisans Sunucu: Bilinmiyor"
            })
            .ToProperty(this, x => x.LisansSunucuBaglantiDurumText);

        // True if either link is down. For example, a connected service with the license server
        // Baglaniyor yields true.
        _baglantiSorunuVar = this.WhenAnyValue(x => x.IsConnected, x => x.LisansSunucuBaglantiDurumu)
            .Select(t => !t.Item1 || t.Item2 != BaglantiDurumu.Bagli)
            .ToProperty(this, x => x.BaglantiSorunuVar);

        // Lookup fires only once the tax number has at least 10 characters, typing has paused for
        // 500 ms and the service is connected; DistinctUntilChanged keeps a repeated value from
        // querying twice, and Switch drops the result of an older query when a newer number
        // arrives.
        this.WhenAnyValue(x => x.VergiNo)
            .Where(v => v.Length >= 10)
            .Throttle(TimeSpan.FromMilliseconds(500))
            .Where(_ => IsConnected)
            .DistinctUntilChanged()
            .ObserveOn(RxApp.MainThreadScheduler)
            .Select(vn => Observable.FromAsync(() => VergiNoSorgulaAsync(vn)))
            .Switch()
            .Subscribe()
            .DisposeWith(_disposables);

        // Set before the startup load so that Kaydet is disabled and VerileriYenileAsync cannot
        // overlap it. Both the success and the error callbacks clear it.
        VerilerYukleniyor = true;
        Observable.FromAsync(async () =>
        {
            // The sector request and the province request run at the same time. Reading .Result
            // after WhenAll does not block. Only a sector failure reaches the error callback,
            // because IlleriYukleAsync catches its own failures and returns an empty list.
            var sektorlerTask = _client.SektorleriListeleAsync(new SektorleriListeleRequest());
            var illerTask = IlleriYukleAsync();
            await Task.WhenAll(sektorlerTask, illerTask);
            return (new ObservableCollection<SektorBilgisi>(sektorlerTask.Result.Sektorler), illerTask.Result);
        })
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(result =>
            {
                Sektorler = result.Item1;
                Iller = result.Item2;
                VerilerYukleniyor = false;
            }, ex =>
            {
                Mesaj = "Veriler yüklenemedi: " + ex.Message;
                VerilerYukleniyor = false;
            })
            .DisposeWith(_disposables);

        // Skip(1) drops the value WhenAnyValue emits on subscription. Empty names are ignored,
        // which includes the reset done when a lookup finds no company.
        this.WhenAnyValue(x => x.Il)
            .Skip(1)
            .Where(s => !string.IsNullOrEmpty(s) && !_ilProgrammaticChange)
            .Select(ilAdi => Observable.FromAsync(async () =>
            {
                // Each new province cancels the previous load's token; a cancelled load emits
                // nothing rather than stale districts, and Switch also discards its output.
                _ilceLoadingCts?.Cancel();
                _ilceLoadingCts = new CancellationTokenSource();
                var ct = _ilceLoadingCts.Token;

                // Provinces are matched by name (Ad), not by id. An unknown name returns an empty
                // collection and leaves SeciliIlceId unchanged.
                var il = Iller.FirstOrDefault(i => i.Ad == ilAdi);
                if (il is null) return new ObservableCollection<IlceModel>();

                // Reset before the load so that a district id from the previous province cannot
                // stay selected.
                SeciliIlceId = 0;
                var ilceler = await IlceleriYukleAsync(il.Id);
                // IlceleriYukleAsync takes no token, so the request always runs to the end.
                // Cancellation is checked only afterwards, and null marks a result to discard.
                return ct.IsCancellationRequested ? null : ilceler;
            }))
            .Switch()
            .Where(ilceler => ilceler is not null)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(ilceler => Ilceler = ilceler!)
            .DisposeWith(_disposables);

        // Each of these pairs clears one field's error flag on the first edit after Validate set
        // it. The Where stops an unchanged flag from being written again.
        this.WhenAnyValue(x => x.VergiNo).Where(_ => HasErrorVergiNo).Subscribe(_ => HasErrorVergiNo = false).DisposeWith(_disposables);
        this.WhenAnyValue(x => x.VergiDairesi).Where(_ => HasErrorVergiDairesi).Subscribe(_ => HasErrorVergiDairesi = false).DisposeWith(_disposables);
        this.WhenAnyValue(x => x.Unvan).Where(_ => HasErrorUnvan).Subscribe(_ => HasErrorUnvan = false).DisposeWith(_disposables);
        this.WhenAnyValue(x => x.Yetkili).Where(_ => HasErrorYetkili).Subscribe(_ => HasErrorYetkili = false).DisposeWith(_disposables);
        this.WhenAnyValue(x => x.Gsm).Where(_ => HasErrorGsm).Subscribe(_ => HasErrorGsm = false).DisposeWith(_disposables);
        this.WhenAnyValue(x => x.Eposta).Where(_ => HasErrorEposta).Subscribe(_ => HasErrorEposta = false).DisposeWith(_disposables);
        this.WhenAnyValue(x => x.SektorId).Where(_ => HasErrorSektorId).Subscribe(_ => HasErrorSektorId = false).DisposeWith(_disposables);
        this.WhenAnyValue(x => x.Il).Where(_ => HasErrorIl).Subscribe(_ => HasErrorIl = false).DisposeWith(_disposables);
        this.WhenAnyValue(x => x.SeciliIlceId).Where(_ => HasErrorIlce).Subscribe(_ => HasErrorIlce = false).DisposeWith(_disposables);
        this.WhenAnyValue(x => x.Adres).Where(_ => HasErrorAdres).Subscribe(_ => HasErrorAdres = false).DisposeWith(_disposables);
    }

    public IObservable<bool> CloseWindow { get; }
    /// <summary>
    /// The notification may arrive off the UI thread, so it is queued on the WPF dispatcher. It is
    /// dropped when there is no application or the dispatcher is shutting down. Exceptions inside
    /// the queued action are swallowed.
    /// </summary>
    private void OnLisansSunucuBaglantiDurumuDegisti(LisansSunucuBaglantiDurumuDegistiNotification notification)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            return;

        dispatcher.BeginInvoke(() =>
        {
            try
            {
                // Only true or false is reported here, so Baglaniyor never comes from this path.
                LisansSunucuBaglantiDurumu = notification.Bagli ? BaglantiDurumu.Bagli : BaglantiDurumu.BagliDegil;
                if (notification.Bagli)
                {
                    _ = VerileriYenileAsync();
                }
            }
            catch (System.Exception)
            {
            }
        });
    }

    /// <summary>
    /// Removes the event handler first so that no notification queues work on this instance after
    /// its HTTP client is disposed.
    /// </summary>
    public void Dispose()
    {
        _client.LisansSunucuBaglantiDurumuDegisti -= OnLisansSunucuBaglantiDurumuDegisti;
        _httpClient.Dispose();
        _disposables.Dispose();
    }

    public bool IsConnected
    {
        get => _isConnected;
        set => this.RaiseAndSetIfChanged(ref _isConnected, value);
    }

    public BaglantiDurumu LisansSunucuBaglantiDurumu
    {
        get => _lisansSunucuBaglantiDurumu;
        set => this.RaiseAndSetIfChanged(ref _lisansSunucuBaglantiDurumu, value);
    }

    public bool VerilerYukleniyor
    {
        get => _verilerYukleniyor;
        set => this.RaiseAndSetIfChanged(ref _verilerYukleniyor, value);
    }

    /// <summary>
    /// These derived values are recomputed through the helpers created in the constructor and need
    /// no setter.
    /// </summary>
    public string ServisBaglantiDurumText => _servisBaglantiDurumText.Value;
    public string LisansSunucuBaglantiDurumText => _lisansSunucuBaglantiDurumText.Value;
    public bool BaglantiSorunuVar => _baglantiSorunuVar.Value;

    private string _vergiNo = string.Empty;
    public string VergiNo { get => _vergiNo; set => this.RaiseAndSetIfChanged(ref _vergiNo, value); }

    private string _unvan = string.Empty;
    public string Unvan { get => _unvan; set => this.RaiseAndSetIfChanged(ref _unvan, value); }

    private string _vergiDairesi = string.Empty;
    public string VergiDairesi { get => _vergiDairesi; set => this.RaiseAndSetIfChanged(ref _vergiDairesi, value); }

    private string _yetkili = string.Empty;
    public string Yetkili { get => _yetkili; set => this.RaiseAndSetIfChanged(ref _yetkili, value); }

    private string _tel = string.Empty;
    public string Tel { get => _tel; set => this.RaiseAndSetIfChanged(ref _tel, value); }

    private string _gsm = string.Empty;
    public string Gsm { get => _gsm; set => this.RaiseAndSetIfChanged(ref _gsm, value); }

    private string _eposta = string.Empty;
    public string Eposta { get => _eposta; set => this.RaiseAndSetIfChanged(ref _eposta, value); }

    /// <summary>
    /// Defaults to 1, and a lookup that finds no company resets it to 1. Validate requires only a
    /// value above 0, so the default passes.
    /// </summary>
    private int _sektorId = 1;
    public int SektorId { get => _sektorId; set => this.RaiseAndSetIfChanged(ref _sektorId, value); }

    private ObservableCollection<SektorBilgisi> _sektorler = [];
    public ObservableCollection<SektorBilgisi> Sektorler
    {
        get => _sektorler;
        set => this.RaiseAndSetIfChanged(ref _sektorler, value);
    }

    private ObservableCollection<IlModel> _iller = [];
    public ObservableCollection<IlModel> Iller
    {
        get => _iller;
        set => this.RaiseAndSetIfChanged(ref _iller, value);
    }

    private ObservableCollection<IlceModel> _ilceler = [];
    public ObservableCollection<IlceModel> Ilceler
    {
        get => _ilceler;
        set => this.RaiseAndSetIfChanged(ref _ilceler, value);
    }

    private bool _illerYukleniyor;
    public bool IllerYukleniyor
    {
        get => _illerYukleniyor;
        set => this.RaiseAndSetIfChanged(ref _illerYukleniyor, value);
    }

    private bool _ilcelerYukleniyor;
    public bool IlcelerYukleniyor
    {
        get => _ilcelerYukleniyor;
        set => this.RaiseAndSetIfChanged(ref _ilcelerYukleniyor, value);
    }

    /// <summary>
    /// Holds the province name, not its id. Other code looks it up in Iller by Ad.
    /// </summary>
    private string _il = string.Empty;
    public string Il { get => _il; set => this.RaiseAndSetIfChanged(ref _il, value); }

    /// <summary>
    /// 0 means no district is selected, and Validate rejects it.
    /// </summary>
    private int _seciliIlceId;
    public int SeciliIlceId { get => _seciliIlceId; set => this.RaiseAndSetIfChanged(ref _seciliIlceId, value); }

    private string _adres = string.Empty;
    public string Adres { get => _adres; set => this.RaiseAndSetIfChanged(ref _adres, value); }

    private string _webSitesi = string.Empty;
    public string WebSitesi { get => _webSitesi; set => this.RaiseAndSetIfChanged(ref _webSitesi, value); }

    private string _mesaj = string.Empty;
    public string Mesaj { get => _mesaj; set => this.RaiseAndSetIfChanged(ref _mesaj, value); }

    /// <summary>
    /// Set only by VergiNoSorgulaAsync. KaydetAsync uses it to choose between the select request
    /// and the register request.
    /// </summary>
    private bool _firmaMevcut;
    public bool FirmaMevcut
    {
        get => _firmaMevcut;
        set => this.RaiseAndSetIfChanged(ref _firmaMevcut, value);
    }

    private readonly ObservableAsPropertyHelper<bool> _yeniKayit;
    public bool YeniKayit => _yeniKayit.Value;

    /// <summary>
    /// True after a lookup finds a company and false after one finds none. AlanlarDuzenlenebilir
    /// mirrors it inverted.
    /// </summary>
    private bool _alanlarSaltOkunur;
    public bool AlanlarSaltOkunur
    {
        get => _alanlarSaltOkunur;
        set => this.RaiseAndSetIfChanged(ref _alanlarSaltOkunur, value);
    }

    private readonly ObservableAsPropertyHelper<bool> _alanlarDuzenlenebilir;
    public bool AlanlarDuzenlenebilir => _alanlarDuzenlenebilir.Value;

    private bool _hasErrorVergiNo;
    public bool HasErrorVergiNo { get => _hasErrorVergiNo; set => this.RaiseAndSetIfChanged(ref _hasErrorVergiNo, value); }

    private bool _hasErrorVergiDairesi;
    public bool HasErrorVergiDairesi { get => _hasErrorVergiDairesi; set => this.RaiseAndSetIfChanged(ref _hasErrorVergiDairesi, value); }

    private bool _hasErrorUnvan;
    public bool HasErrorUnvan { get => _hasErrorUnvan; set => this.RaiseAndSetIfChanged(ref _hasErrorUnvan, value); }

    private bool _hasErrorYetkili;
    public bool HasErrorYetkili { get => _hasErrorYetkili; set => this.RaiseAndSetIfChanged(ref _hasErrorYetkili, value); }

    private bool _hasErrorGsm;
    public bool HasErrorGsm { get => _hasErrorGsm; set => this.RaiseAndSetIfChanged(ref _hasErrorGsm, value); }

    private bool _hasErrorEposta;
    public bool HasErrorEposta { get => _hasErrorEposta; set => this.RaiseAndSetIfChanged(ref _hasErrorEposta, value); }

    private bool _hasErrorSektorId;
    public bool HasErrorSektorId { get => _hasErrorSektorId; set => this.RaiseAndSetIfChanged(ref _hasErrorSektorId, value); }

    private bool _hasErrorIl;
    public bool HasErrorIl { get => _hasErrorIl; set => this.RaiseAndSetIfChanged(ref _hasErrorIl, value); }

    private bool _hasErrorIlce;
    public bool HasErrorIlce { get => _hasErrorIlce; set => this.RaiseAndSetIfChanged(ref _hasErrorIlce, value); }

    private bool _hasErrorAdres;
    public bool HasErrorAdres { get => _hasErrorAdres; set => this.RaiseAndSetIfChanged(ref _hasErrorAdres, value); }

    public ReactiveCommand<Unit, bool> Kaydet { get; }

    /// <summary>
    /// Never throws. A null JSON body gives an empty list, and any failure sets Mesaj and returns
    /// an empty collection. The finally block always clears IllerYukleniyor.
    /// </summary>
    private async Task<ObservableCollection<IlModel>> IlleriYukleAsync()
    {
        try
        {
            IllerYukleniyor = true;
            var iller = await _httpClient.GetFromJsonAsync<List<IlModel>>("/api/iller") ?? [];
            return new ObservableCollection<IlModel>(iller);
        }
        catch
        {
            Mesaj = "İl listesi alınamadı.";
            return [];
        }
        finally
        {
            IllerYukleniyor = false;
        }
    }

    /// <summary>
    /// Works like IlleriYukleAsync for one province. For ilId 7 it requests /api/iller/7/ilceler.
    /// </summary>
    private async Task<ObservableCollection<IlceModel>> IlceleriYukleAsync(int ilId)
    {
        try
        {
            IlcelerYukleniyor = true;
            var ilceler = await _httpClient.GetFromJsonAsync<List<IlceModel>>($"/api/iller/{ilId}/ilceler") ?? [];
            return new ObservableCollection<IlceModel>(ilceler);
        }
        catch
        {
            Mesaj = "İlçe listesi alınamadı.";
            return [];
        }
        finally
        {
            IlcelerYukleniyor = false;
        }
    }

    /// <summary>
    /// Reloads sectors, then provinces, then the districts of the province currently chosen, one
    /// after another. The chosen province name and SeciliIlceId are kept. If the name is missing
    /// from the new province list, Ilceler is left as it was.
    /// </summary>
    private async Task VerileriYenileAsync()
    {
        if (!IsConnected || VerilerYukleniyor)
            return;

        VerilerYukleniyor = true;
        Mesaj = "Bağlantı yenilendi, veriler güncelleniyor...";

        try
        {
            var sektorResponse = await _client.SektorleriListeleAsync(new SektorleriListeleRequest());
            Sektorler = new ObservableCollection<SektorBilgisi>(sektorResponse.Sektorler);

            var iller = await IlleriYukleAsync();
            Iller = iller;

            if (!string.IsNullOrEmpty(Il))
            {
                var il = Iller.FirstOrDefault(i => i.Ad == Il);
                if (il != null)
                {
                    Ilceler = await IlceleriYukleAsync(il.Id);
                }
            }

            Mesaj = "Veriler güncellendi.";
        }
        catch (Exception ex)
        {
            Mesaj = "Veriler yenilenemedi: " + ex.Message;
        }
        finally
        {
            VerilerYukleniyor = false;
        }
    }

    /// <summary>
    /// Returns true when the query completes and false when it is skipped or fails. The lookup
    /// pipeline in the constructor ignores the result, so the outcome reaches the user only through
    /// Mesaj and the fields.
    /// </summary>
    private async Task<bool> VergiNoSorgulaAsync(string vn)
    {
        if (!IsConnected)
        {
            Mesaj = "Bağlantı yok. Firma sorgulanamıyor.";
            return false;
        }

        try
        {
            var response = await _client.FirmaSorgulaAsync(new FirmaSorgulaRequest { VergiNo = vn });
            if (response.Bulundu && response.Firma is not null)
            {
                FirmaMevcut = true;
                Unvan = response.Firma.Unvan;
                VergiDairesi = response.Firma.VergiDairesi;
                Yetkili = response.Firma.Yetkili;
                Tel = response.Firma.Tel;
                Gsm = response.Firma.Gsm;
                Eposta = response.Firma.Eposta;
                SektorId = response.Firma.SektorId;

                // Cancelling first makes any district load still running for a user-chosen
                // province drop its result instead of overwriting the districts loaded here.
                _ilceLoadingCts?.Cancel();
                // Setting Il notifies the province subscription synchronously, so the flag must
                // already be true to skip that load. It must be reset right after.
                _ilProgrammaticChange = true;
                Il = response.Firma.Il;
                _ilProgrammaticChange = false;

                Adres = response.Firma.Adres;
                WebSitesi = response.Firma.WebSitesi;
                Mesaj = "Bu vergi numarasına kayıtlı firma mevcut.";
                AlanlarSaltOkunur = true;

                // The districts are awaited before SeciliIlceId is set, so the selected id is
                // already in Ilceler when the view binds it.
                var il = Iller.FirstOrDefault(i => i.Ad == response.Firma.Il);
                if (il is not null)
                {
                    Ilceler = await IlceleriYukleAsync(il.Id);
                }

                SeciliIlceId = response.Firma.IlceId;
            }
            else
            {
                // A company found before leaves no data in the fields of the new record.
                if (FirmaMevcut)
                {
                    // Clearing only when the previous lookup found a company keeps data the user
                    // typed for a new record. The chained assignment gives every listed field the
                    // empty string.
                    Unvan = VergiDairesi = Yetkili = Tel = Gsm = Eposta = Il = Adres = WebSitesi = string.Empty;
                    SektorId = 1;
                    SeciliIlceId = 0;
                    Ilceler = [];
                }
                FirmaMevcut = false;
                Mesaj = "Yeni firma kaydı yapılacak.";
                AlanlarSaltOkunur = false;
            }
            return true;
        }
        catch (Exception ex)
        {
            Mesaj = "Sorgulama hatası: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Every flag is set before the method returns, so all missing fields are marked at once.
    /// Whitespace-only text counts as missing, while Tel and WebSitesi are optional.
    /// </summary>
    private bool Validate()
    {
        HasErrorVergiNo = string.IsNullOrWhiteSpace(VergiNo);
        HasErrorVergiDairesi = string.IsNullOrWhiteSpace(VergiDairesi);
        HasErrorUnvan = string.IsNullOrWhiteSpace(Unvan);
        HasErrorYetkili = string.IsNullOrWhiteSpace(Yetkili);
        HasErrorGsm = string.IsNullOrWhiteSpace(Gsm);
        HasErrorEposta = string.IsNullOrWhiteSpace(Eposta);
        HasErrorSektorId = SektorId <= 0;
        HasErrorIl = string.IsNullOrWhiteSpace(Il);
        HasErrorIlce = SeciliIlceId <= 0;
        HasErrorAdres = string.IsNullOrWhiteSpace(Adres);

        return !HasErrorVergiNo && !HasErrorVergiDairesi && !HasErrorUnvan && !HasErrorYetkili && !HasErrorGsm && !HasErrorEposta && !HasErrorSektorId && !HasErrorIl && !HasErrorIlce && !HasErrorAdres;
    }

    /// <summary>
    /// Checks run in a fixed order: service connection, license-server connection, then field
    /// validation. The first failure sets Mesaj and returns false without any request. An existing
    /// company still has to pass Validate, which its looked-up fields normally do.
    /// </summary>
    private async Task<bool> KaydetAsync()
    {
        if (!IsConnected)
        {
            Mesaj = "Servis bağlantısı yok. İşlem yapılamıyor.";
            return false;
        }

        if (LisansSunucuBaglantiDurumu != BaglantiDurumu.Bagli)
        {
            Mesaj = "Lisans sunucu bağlantısı yok. İşlem yapılamıyor.";
            return false;
        }

        if (!Validate())
        {
            Mesaj = "Lütfen gerekli alanları doldurun.";
            return false;
        }

        if (FirmaMevcut)
        {
            Mesaj = "Firma seçiliyor...";
            try
            {
                // Selecting an existing company sends only the tax number. Server-side failures
                // come back as Basarili false with HataMesaji.
                var response = await _client.FirmaSecAsync(new FirmaSecRequest
                {
                    VergiNo = VergiNo
                });

                if (!response.Basarili)
                {
                    Mesaj = $"Firma seçilemedi: {response.HataMesaji}";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Mesaj = "Hata: " + ex.Message;
                return false;
            }
        }
        else
        {
            Mesaj = "Kaydediliyor...";
            try
            {
                // The province name is not sent, only the district id, so the district alone has
                // to identify the location.
                var response = await _client.FirmaKayitAsync(new FirmaKayitRequest
                {
                    Unvan = Unvan,
                    VergiNo = VergiNo,
                    VergiDairesi = VergiDairesi,
                    Yetkili = Yetkili,
                    Tel = Tel,
                    Gsm = Gsm,
                    Eposta = Eposta,
                    SektorId = SektorId,
                    IlceId = SeciliIlceId,
                    Adres = Adres,
                    WebSitesi = WebSitesi
                });

                if (!response.Basarili)
                {
                    Mesaj = $"Kayıt başarısız: {response.HataMesaji}";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Mesaj = "Hata: " + ex.Message;
                return false;
            }
        }
    }
}
