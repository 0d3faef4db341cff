using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using ReactiveUI;
using SOLRETOR.SLC.Client.Shared.Protos;
using SOLRETOR.SLC.Client.UI.Models;
using SOLRETOR.SLC.Client.UI.Services;

namespace SOLRETOR.SLC.Client.UI.ViewModels;

public class MainViewModel : ReactiveObject, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Once the accumulated log grows past this many characters, Log drops roughly the older half
    /// at a line boundary.
    /// </summary>
    private const int MaxLogLength = 10000;
    /// <summary>
    /// Delay between two service state checks in ServisDurumuKontroluAsync; the first check also
    /// waits this long.
    /// </summary>
    private const int ServiceCheckIntervalMs = 3000;

    private readonly WindowsServiceManager _serviceManager = new();
    private readonly AppSettingsService _appSettings = new();
    private readonly System.Reactive.Disposables.CompositeDisposable _disposables = new();
    private readonly CancellationTokenSource _shutdownCts = new();
    /// <summary>
    /// Allows one ServisBaglantisiDeneAsync at a time, so a startup attempt, a poll-triggered
    /// attempt and a disconnect-triggered attempt never run two connection loops on the same
    /// client.
    /// </summary>
    private readonly SemaphoreSlim _baglantiLock = new(1, 1);
    /// <summary>
    /// Holds the whole log text; LogText is rebuilt from it after every Log call.
    /// </summary>
    private readonly System.Text.StringBuilder _logBuilder = new();
    /// <summary>
    /// Null when no client exists; created in ServisBaglantisiDeneAsync and reset to null by
    /// KapatAsync, which also ends any running retry loop.
    /// </summary>
    private ProtoStream.Generated.LisansClientProtoClient? _client;

    public string ProgramVersiyonu { get; } = $"v{Assembly.GetEntryAssembly()?.GetName()?.Version?.ToString(4) ?? "0.0.0"}";

    public MainViewModel()
    {
        // Each command wraps one async method; a ReactiveCommand cannot be executed again while
        // its previous run is still in progress.
        ServisBaslat = ReactiveCommand.CreateFromTask(ServisBaslatAsync);
        ServisDurdur = ReactiveCommand.CreateFromTask(ServisDurdurAsync);
        ServisYenidenBaslat = ReactiveCommand.CreateFromTask(ServisYenidenBaslatAsync);
        YenidenBaglan = ReactiveCommand.CreateFromTask(YenidenBaglanAsync);
        FirmaKayitAc = ReactiveCommand.CreateFromTask(FirmaKayitAcAsync);
        ServisYonetimAc = ReactiveCommand.CreateFromTask(ServisYonetimAcAsync);
        PortAyariniAc = ReactiveCommand.CreateFromTask(PortAyariniAcAsync);
        LisanslariYenile = ReactiveCommand.CreateFromTask(LisanslariYukleAsync);
        // Takes the clicked license as its parameter instead of relying on SeciliLisans.
        LisansDetayCommand = ReactiveCommand.Create<LisansBilgisi>(LisansDetayAc);
        TemaDegistir = ReactiveCommand.Create(TemaDegistirAction);

        DosyaYonetim = new DosyaYonetimViewModel();
        Veritabani = new VeritabaniViewModel();

        // ServiceRunning mirrors ServisCalisiyor; ServiceStopped and PortAyariVisible below are
        // its negation, so the port setting is offered only while the service is not running.
        _serviceRunning = this.WhenAnyValue(x => x.ServisCalisiyor)
            .ToProperty(this, x => x.ServiceRunning, initialValue: false);

        _serviceStopped = this
            .WhenAnyValue(x => x.ServiceRunning)
            .Select(r => !r)
            .ToProperty(this, x => x.ServiceStopped, initialValue: false);

        _portAyariVisible = this
            .WhenAnyValue(x => x.ServiceRunning)
            .Select(r => !r)
            .ToProperty(this, x => x.PortAyariVisible, initialValue: false);

        // The license section appears only once IslemAdimi reaches ServisSecildi, which
        // DurumKontrolAsync and ServisYonetimAcAsync set.
        _lisanslarVisible = this
            .WhenAnyValue(x => x.IslemAdimi)
            .Select(a => a == IslemAsamasi.ServisSecildi)
            .ToProperty(this, x => x.LisanslarVisible, initialValue: false);

        // The database section appears only while the service connection state is Bagli.
        _veritabaniVisible = this
            .WhenAnyValue(x => x.ServisBaglantiDurumu)
            .Select(b => b == BaglantiDurumu.Bagli)
            .ToProperty(this, x => x.VeritabaniVisible, initialValue: false);

        // WhenAnyValue ile otomatik bildiriliyor — manuel PC'lere gerek yok
        _servisBaglantiDurumText = this
            .WhenAnyValue(x => x.ServisBaglantiDurumu)
            .Select(b => b switch
            {
                BaglantiDurumu.Bagli => "Servis: Bağlı",
                BaglantiDurumu.Baglaniyor => "Servis: Bağlanıyor...",
                BaglantiDurumu.BagliDegil => "Servis: Bağlı Değil",
                _ => "Servis: Bilinmiyor"
            })
            .ToProperty(this, x => x.ServisBaglantiDurumText, false);

        // Visible in the BagliDegil state, which includes the retry countdown, and hidden while an
        // attempt is in Baglaniyor or connected.
        _yenidenBaglanVisible = this
            .WhenAnyValue(x => x.ServisBaglantiDurumu)
            .Select(b => b == BaglantiDurumu.BagliDegil)
            .ToProperty(this, x => x.YenidenBaglanVisible, initialValue: false);

        // Text for the license server state, which changes through
        // OnLisansSunucuBaglantiDurumuDegisti and is reset by KapatAsync and OnClientDisconnected.
        _lisansSunucuBaglantiDurumText = this
            .WhenAnyValue(x => x.LisansSunucuBaglantiDurumu)
            .Select(d => d switch
            {
                BaglantiDurumu.Bagli => "Lisans Sunucu: Bağlı",
                BaglantiDurumu.Baglaniyor => "Lisans Sunucu: Bağlanıyor...",
                BaglantiDurumu.BagliDegil => "Lisans Sunucu: Bağlı Değil",
                _ => "Lisans Sunucu: Bilinmiyor"
            })
            .ToProperty(this, x => x.LisansSunucuBaglantiDurumText, false);
    }

    public void Dispose()
    {
        // Cancelling first stops the poll loop, any wait for _baglantiLock and any countdown
        // delay, and makes OnClientDisconnected skip reconnection.
        _shutdownCts.Cancel();
        // The client is unsubscribed at once and closed in the background, as this cannot wait.
        _ = KapatAsync();
        _disposables.Dispose();
        _shutdownCts.Dispose();
        // A cancelled connection attempt still holding the lock releases it after this returns,
        // so only a free lock is disposed.
        if (_baglantiLock.Wait(0))
            _baglantiLock.Dispose();
    }

    /// <summary>
    /// KapatAsync runs before the disposables and the lock are released, so the client is
    /// unsubscribed and disposed while the lock still exists. The synchronous Dispose starts this
    /// step without waiting for it.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Cancelling first lets a connection attempt blocked on its delay or lock wait finish, so
        // the lock wait below can complete.
        _shutdownCts.Cancel();
        await KapatAsync();
        // A cancelled connection attempt releases the lock before it is disposed.
        await _baglantiLock.WaitAsync();
        _disposables.Dispose();
        _shutdownCts.Dispose();
        _baglantiLock.Dispose();
    }

    /// <summary>
    /// Uygulama başlangıcı: servis durumu + backend bağlantısı + kayıt + lisanslar
    /// Her adım bağımsız — biri hata alsa bile diğerleri çalışır.
    /// </summary>
    public async Task BaslatAsync()
    {
        // 1. Servis durumu (yerel — hızlı)
        var serviceStatus = _serviceManager.GetStatus();
        // Recording the real running state here lets the poll react only to later changes;
        // otherwise its first check would see a change and start a second connection.
        ServisCalisiyor = serviceStatus.IsRunning;
        ServiceStatus = ServisDurumuCevir(serviceStatus.Status);
        // Loads the saved port into PortText before the connection attempt reads it.
        PortuOku();

        // 2. Backend bağlantı (bağımsız — servis durumundan bağımsız)
        if (serviceStatus.IsRunning)
        {
            // Not awaited: a failing connection keeps retrying, and that must not hold back the
            // periodic check started next.
            _ = ServisBaglantisiDeneAsync();
        }

        // 3. Periyodik servis durumu takibi
        _ = ServisDurumuKontroluAsync(_shutdownCts.Token);
    }

    public bool ServisCalisiyor
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public string ServiceStatus
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    } = "Denetleniyor...";

    public string ServicePort
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    } = AppConstants.DefaultPort.ToString();

    public string PortText
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    } = AppConstants.DefaultPort.ToString();

    /// <summary>
    /// "-" stands for no registered company; the setter also notifies FirmaSecili and
    /// ServisSecAlanGorunur because both are computed from this value.
    /// </summary>
    public string FirmaUnvan
    {
        get;
        set
        {
            this.RaiseAndSetIfChanged(ref field, value);
            this.RaisePropertyChanged(nameof(FirmaSecili));
            this.RaisePropertyChanged(nameof(ServisSecAlanGorunur));
        }
    } = "-";
    /// <summary>
    /// Any title other than the "-" placeholder counts as a selected company.
    /// </summary>
    public bool FirmaSecili => FirmaUnvan != "-";

    // --- Servis Ayarlari ---
    public ObservableCollection<ServisBilgisi> Servisler
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    } = [];

    public ServisBilgisi? SeciliServis
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public string YeniServisAdi
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    } = string.Empty;

    public string SeciliServisAdi
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    } = string.Empty;

    /// <summary>
    /// Seçili servis bilgisi gösteriliyor mu?
    /// </summary>
    public bool ServisBilgisiVisible
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    /// <summary>
    /// Servis seçim alanı gösterilmeli mi? Firma seçili + Backend bağlı olmalı.
    /// </summary>
    public bool ServisSecAlanGorunur => FirmaSecili && ServisBaglantiDurumu == BaglantiDurumu.Bagli;

    // --- Lisanslar ---
    public ObservableCollection<LisansBilgisi> Lisanslar
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    } = [];

    public string SonGuncellemeTarihi
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    } = string.Empty;

    public LisansBilgisi? SeciliLisans
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    /// <summary>
    /// Raised by LisanslariYukleAsync with the fresh copy of the selected license; each detail
    /// window opened by LisansDetayAc subscribes while it is open.
    /// </summary>
    public event Action<LisansBilgisi>? LisansGuncellendi;

    // --- Islem Asamasi ---
    public IslemAsamasi IslemAdimi
    {
        // Advanced by DurumKontrolAsync to FirmaYuklendi, then to ServisSecildi once a service is
        // chosen.
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    // --- Yeniden Baglanma Sayaci ---
    private readonly ObservableAsPropertyHelper<bool> _yenidenBaglanVisible;
    public bool YenidenBaglanVisible => _yenidenBaglanVisible.Value;

    private readonly ObservableAsPropertyHelper<bool> _serviceRunning;
    public bool ServiceRunning => _serviceRunning.Value;

    private readonly ObservableAsPropertyHelper<bool> _serviceStopped;
    public bool ServiceStopped => _serviceStopped.Value;

    private readonly ObservableAsPropertyHelper<bool> _portAyariVisible;
    public bool PortAyariVisible => _portAyariVisible.Value;

    private readonly ObservableAsPropertyHelper<bool> _lisanslarVisible;
    public bool LisanslarVisible => _lisanslarVisible.Value;

    private readonly ObservableAsPropertyHelper<bool> _veritabaniVisible;
    public bool VeritabaniVisible => _veritabaniVisible.Value;

    /// <summary>
    /// Current countdown value, running from AppConstants.ConnectionRetryIntervalSeconds down to 1
    /// between two failed attempts.
    /// </summary>
    public int YenidenBaglanmaKalanSaniye
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    /// <summary>
    /// True only while the retry countdown runs; reset both on normal completion and on
    /// cancellation.
    /// </summary>
    public bool YenidenBaglanmaSayimiAktif
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    // --- Lisans Sunucu baglanti notifikasyonu ---
    private readonly ObservableAsPropertyHelper<string> _lisansSunucuBaglantiDurumText;
    public string LisansSunucuBaglantiDurumText => _lisansSunucuBaglantiDurumText.Value;

    public BaglantiDurumu LisansSunucuBaglantiDurumu
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    }

    // --- Servis Baglanti durumu ---
    private readonly ObservableAsPropertyHelper<string> _servisBaglantiDurumText;
    public string ServisBaglantiDurumText => _servisBaglantiDurumText.Value;

    /// <summary>
    /// Starts as BagliDegil and moves through Baglaniyor to Bagli during a connection attempt.
    /// </summary>
    public BaglantiDurumu ServisBaglantiDurumu
    {
        get;
        set
        {
            this.RaiseAndSetIfChanged(ref field, value);
            // ServisSecAlanGorunur bağlantı durumuna bağlı
            this.RaisePropertyChanged(nameof(ServisSecAlanGorunur));
        }
    } = BaglantiDurumu.BagliDegil;

    // --- Log ---
    public string LogText
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    } = string.Empty;

    public string StatusMesaj
    {
        get;
        set => this.RaiseAndSetIfChanged(ref field, value);
    } = "Hazır";

    // --- Tema ---
    public bool IsLightTheme => App.IsLightTheme;

    /// <summary>
    /// These read the App theme directly and do not notify on their own; TemaDegistirAction raises
    /// their change events after switching.
    /// </summary>
    public string TemaIcon => App.IsLightTheme ? "☀" : "☾";
    public string TemaText => App.IsLightTheme ? "Açık Tema" : "Koyu Tema";

    // --- Dosya Yönetimi ---
    public DosyaYonetimViewModel DosyaYonetim { get; }

    // --- Veritabanı ---
    public VeritabaniViewModel Veritabani { get; }

    // --- Commands ---
    public ReactiveCommand<Unit, Unit> ServisBaslat { get; }
    public ReactiveCommand<Unit, Unit> ServisDurdur { get; }
    public ReactiveCommand<Unit, Unit> ServisYenidenBaslat { get; }
    public ReactiveCommand<Unit, Unit> YenidenBaglan { get; }
    public ReactiveCommand<Unit, Unit> FirmaKayitAc { get; }
    public ReactiveCommand<Unit, Unit> ServisYonetimAc { get; }
    public ReactiveCommand<Unit, Unit> PortAyariniAc { get; }
    public ReactiveCommand<Unit, Unit> LisanslariYenile { get; }
    public ReactiveCommand<LisansBilgisi, Unit> LisansDetayCommand { get; }
    public ReactiveCommand<Unit, Unit> TemaDegistir { get; }

    private async Task ServisBaslatAsync()
    {
        Log("Servis başlatılıyor...");
        StatusMesaj = "Servis başlatılıyor...";

        // The service call runs on the thread pool so the window stays responsive while the
        // service starts.
        var info = await Task.Run(() => _serviceManager.Start());
        ServiceStatus = ServisDurumuCevir(info.Status);

        if (info.IsRunning)
        {
            // Set before the connection attempt so the poll, comparing against this value, does
            // not see a change and start a second attempt.
            ServisCalisiyor = true;
            Log("Servis başlatıldı.");
            StatusMesaj = "Servis başlatıldı.";
            // Awaited, so the command stays executing until the connection succeeds, shutdown is
            // requested or the client is closed.
            await ServisBaglantisiDeneAsync();
        }
        else
        {
            Log($"Başlatılamadı: {info.ErrorMessage}");
            StatusMesaj = $"Başlatılamadı: {info.ErrorMessage}";
        }
    }

    private async Task ServisDurdurAsync()
    {
        Log("Servis durduruluyor...");
        StatusMesaj = "Servis durduruluyor...";

        var info = await Task.Run(() => _serviceManager.Stop());
        ServiceStatus = ServisDurumuCevir(info.Status);

        Log(info.IsRunning ? "Servis durdurulamadı." : "Servis durduruldu.");
        StatusMesaj = info.IsRunning ? "Servis durdurulamadı." : "Servis durduruldu.";

        // Only a confirmed stop closes the client; KapatAsync clears _client, which also ends a
        // retry loop still running.
        if (!info.IsRunning)
        {
            ServisCalisiyor = false;
            await KapatAsync();
            PortuOku();
        }
    }

    private async Task ServisYenidenBaslatAsync()
    {
        Log("Servis yeniden başlatılıyor...");
        StatusMesaj = "Servis yeniden başlatılıyor...";

        // Önce durdur
        var info = _serviceManager.GetStatus();
        if (info.IsRunning)
        {
            await Task.Run(() => _serviceManager.Stop());
            // Waits a fixed 2 seconds after the stop request before starting again.
            await Task.Delay(2000);
        }

        // Sonra başlat
        info = await Task.Run(() => _serviceManager.Start());
        ServiceStatus = ServisDurumuCevir(info.Status);

        Log("Servis yeniden başlatıldı.");
        StatusMesaj = "Servis yeniden başlatıldı.";

        if (info.IsRunning)
        {
            ServisCalisiyor = true;
            await ServisBaglantisiDeneAsync();
        }
        else
        {
            ServisCalisiyor = false;
            // On a failed start the port display is refreshed from the saved settings.
            PortuOku();
        }
    }

    private async Task YenidenBaglanAsync()
    {
        // Closing first clears _client, so the following attempt creates a fresh client with new
        // subscriptions; an old retry loop exits on the cleared client and frees the lock for this
        // one.
        await KapatAsync();
        await ServisBaglantisiDeneAsync();
    }

    private async Task FirmaKayitAcAsync()
    {
        // Both setup dialogs need a live client and silently do nothing without one.
        if (_client is null) return;

        if (LisansSunucuBaglantiDurumu != BaglantiDurumu.Bagli)
        {
            Log("Lisans sunucu bağlantısı yok. Firma kaydı açılamıyor.");
            StatusMesaj = "Lisans sunucu bağlantısı yok. Firma kaydı yapılamaz.";
            return;
        }

        Log("Firma kayıt ekranı açılıyor...");

        var firmaWindow = new FirmaKayitWindow(_client, ServicePort)
        {
            Owner = Application.Current.MainWindow
        };

        // Blocks until the dialog closes; only an explicit true result counts as a completed
        // registration.
        var sonuc = firmaWindow.ShowDialog();

        if (sonuc == true)
        {
            Log("Firma kaydı/seçimi tamamlandı.");
            // A new registration can change the available services, so the list is reloaded.
            await ServisleriYukleAsync();
        }
        else
        {
            // Firma seçilmeden sonlandırılırsa program kapanır
            Log("Firma kayıt ekranı kapatıldı.");
            // Closing the registration dialog without a result ends the whole application only
            // while no company is registered; otherwise just the dialog closes.
            if (!FirmaSecili)
                Application.Current.Shutdown();
        }
    }

    private async Task ServisYonetimAcAsync()
    {
        if (_client is null) return;

        if (LisansSunucuBaglantiDurumu != BaglantiDurumu.Bagli)
        {
            Log("Lisans sunucu bağlantısı yok. Servis yönetim ekranı açılamıyor.");
            StatusMesaj = "Lisans sunucu bağlantısı yok. Servis yönetim ekranı açılamıyor.";
            return;
        }

        Log("Servis yönetim ekranı açılıyor...");

        var servisWindow = new ServisYonetimWindow(_client)
        {
            Owner = Application.Current.MainWindow
        };

        var sonuc = servisWindow.ShowDialog();

        // Accepts the dialog only when it returned true and carries a selected service.
        if (sonuc == true && servisWindow.SeciliServis is not null)
        {
            SeciliServisAdi = servisWindow.SeciliServis.ServisAdi;
            ServisBilgisiVisible = true;
            // Moving to ServisSecildi makes the license section visible.
            IslemAdimi = IslemAsamasi.ServisSecildi;

            Log($"Servis seçildi: {servisWindow.SeciliServis.ServisAdi}");

            // Lisansları yeniden yükle
            await ServisleriYukleAsync();
            await LisanslariYukleAsync();
        }
    }

    private async Task PortAyariniAcAsync()
    {
        Log("Port ayar ekranı açılıyor...");

        var portWindow = new WindowsServisAyarWindow(ServicePort)
        {
            Owner = Application.Current.MainWindow
        };

        var sonuc = portWindow.ShowDialog();

        // A null port means nothing was entered, so the settings stay unchanged.
        if (sonuc == true && portWindow.GirilenPort is not null)
            PortuKaydet(portWindow.GirilenPort);
    }

    private void PortuKaydet(string yeniPort)
    {
        try
        {
            // A non-numeric entry is logged and leaves the saved port untouched.
            if (!int.TryParse(yeniPort, out var port))
            {
                Log($"Geçersiz port: {yeniPort}");
                return;
            }

            // The old value is read before saving so a real change can be detected.
            var eskiPort = _appSettings.PortuOku();
            _appSettings.PortuKaydet(port);

            // The display and log change only on a real change, e.g. 5000 to 5001 logs "Port
            // güncellendi: 5000 → 5001"; an open connection keeps the port it was opened with,
            // since attempts read PortText only when they start.
            if (eskiPort != port)
            {
                ServicePort = yeniPort;
                PortText = yeniPort;
                Log($"Port güncellendi: {eskiPort} → {port}");
            }
        }
        catch (Exception ex)
        {
            // Any exception from reading or writing the settings is logged instead of escaping the
            // command.
            Log($"Port güncelleme hatası: {ex.Message}");
        }
    }

    private async Task ServisDurumuKontroluAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Waiting before each check means the first check comes 3 seconds after
                // BaslatAsync's own reading; cancellation throws here and ends the loop.
                await Task.Delay(ServiceCheckIntervalMs, ct);

                var info = await Task.Run(() => _serviceManager.GetStatus(), ct);

                // Reacts only to a change against ServisCalisiyor, which the start, stop and
                // restart commands also update, so their own changes are not handled twice.
                if (info.IsRunning != ServisCalisiyor)
                {
                    ServisCalisiyor = info.IsRunning;
                    ServiceStatus = ServisDurumuCevir(info.Status);
                    Log($"Servis durumu değişti: {info.Status}");

                    if (info.IsRunning)
                    {
                        StatusMesaj = "Servis çalışıyor.";
                        // Not awaited: a connection that keeps failing retries until the service
                        // stops, which this poll must still see.
                        _ = ServisBaglantisiDeneAsync();
                    }
                    else
                    {
                        StatusMesaj = "Servis durduruldu.";
                        // A stopped service takes the client down and reloads the saved port.
                        await KapatAsync();
                        PortuOku();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and the loop keeps polling.
                Log($"Servis kontrol hatası: {ex.Message}");
            }
        }
    }

    private async Task KapatAsync()
    {
        if (_client is not null)
        {
            try
            {
                // Handlers are removed before disposing so events raised during disposal, such as
                // a disconnect, cannot reach this view model and schedule a reconnection.
                _client.Connected -= OnClientConnected;
                _client.Disconnected -= OnClientDisconnected;
                _client.LisanslarGuncellendi -= OnLisanslarGuncellendi;
                _client.LisansSunucuBaglantiDurumuDegisti -= OnLisansSunucuBaglantiDurumuDegisti;
                _client.VeritabaniYedekTamamlandi -= OnVeritabaniYedekTamamlandi;
                await _client.DisposeAsync();
            }
            catch
            { }

            _client = null;
        }
        
        // Both states are reset even when there was no client, so the status texts always show
        // disconnected afterwards.
        ServisBaglantiDurumu = BaglantiDurumu.BagliDegil;
        LisansSunucuBaglantiDurumu = BaglantiDurumu.BagliDegil;
    }

    private void OnClientConnected()
    {
        // Setting Bagli shows the database section and, with a company selected, the service
        // selection area.
        ServisBaglantiDurumu = BaglantiDurumu.Bagli;
    }

    private void OnLisanslarGuncellendi(Shared.Protos.LisanslarGuncellendiNotification notification)
    {
        // Lisansları tekrar yükle; the log and the lists are used on the UI thread only.
        Application.Current.Dispatcher.Invoke(() => _ = LisanslariYukleAsync());
    }

    private void OnVeritabaniYedekTamamlandi(Shared.Protos.VeritabaniYedekTamamlandiNotification notification)
    {
        // Forwards the backup result to the database view model on the UI thread.
        Application.Current.Dispatcher.Invoke(() =>
        {
            Veritabani.YedekTamamlandi(notification);
        });
    }

    private void OnLisansSunucuBaglantiDurumuDegisti(Shared.Protos.LisansSunucuBaglantiDurumuDegistiNotification notification)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            // The notification carries only a flag, so the license server state is set to Bagli or
            // BagliDegil, never Baglaniyor.
            LisansSunucuBaglantiDurumu = notification.Bagli ? BaglantiDurumu.Bagli : BaglantiDurumu.BagliDegil;
        });
    }

    private void OnClientDisconnected()
    {
        // Bağlantı koptu
        ServisBaglantiDurumu = BaglantiDurumu.BagliDegil;
        LisansSunucuBaglantiDurumu = BaglantiDurumu.BagliDegil;
        
        if (_shutdownCts.IsCancellationRequested) return;

        // Reconnection runs on the UI thread, where the setup dialogs it may open must be shown,
        // and its exceptions are swallowed, so a failure here cannot escape from the client's
        // event. The shutdown check above keeps a closing window from dialing again.
        _ = Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            try { await ServisBaglantisiDeneAsync(); }
            catch { }
        });
    }

    private void TemaDegistirAction()
    {
        // Switches the application theme, then raises the three computed theme properties so
        // bindings read them again.
        App.TemaDegistir();
        this.RaisePropertyChanged(nameof(IsLightTheme));
        this.RaisePropertyChanged(nameof(TemaIcon));
        this.RaisePropertyChanged(nameof(TemaText));
    }

    private void LisansDetayAc(LisansBilgisi lisans)
    {
        // Recording the selection lets LisanslariYukleAsync find this license in a later response
        // and push its fresh copy to the open window.
        SeciliLisans = lisans;

        Application.Current.Dispatcher.Invoke(() =>
        {
            var window = new LisansDetayWindow(lisans, _client!)
            {
                Owner = Application.Current.MainWindow
            };

            // Lisans güncellemelerinde window'u yenile
            void Handler(LisansBilgisi guncel)
            {
                // Matches by Guid, so updates for other licenses are ignored.
                if (guncel.Guid == lisans.Guid)
                    window.ViewModel?.Guncelle(guncel);
            }

            LisansGuncellendi += Handler;

            // The subscription lives only as long as the window; removing it on Closed keeps
            // closed windows from receiving updates.
            window.Closed += (_, _) => LisansGuncellendi -= Handler;

            // Modal, so the Invoke call returns only after the detail window closes.
            window.ShowDialog();
        });
    }

    private async Task ServisBaglantisiDeneAsync()
    {
        try
        {
            // Waiting is cancelled on shutdown; the return below skips Release because the lock
            // was never acquired.
            await _baglantiLock.WaitAsync(_shutdownCts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        try
        {
            // An existing client is reused with its subscriptions; only a missing one is created
            // and subscribed.
            if (_client is null)
            {
                var serializer = new ProtoStream.AotProtoSerializer(
                    Shared.Serialization.LisansClientJsonContext.Default);

                _client = new ProtoStream.Generated.LisansClientProtoClient(serializer);
                _client.Connected += OnClientConnected;
                _client.Disconnected += OnClientDisconnected;
                _client.LisanslarGuncellendi += OnLisanslarGuncellendi;
                _client.LisansSunucuBaglantiDurumuDegisti += OnLisansSunucuBaglantiDurumuDegisti;
                _client.VeritabaniYedekTamamlandi += OnVeritabaniYedekTamamlandi;
            }

            // Dışarıdan erişilen PortText'i bir kez oku, döngü bitene kadar sabit kullan
            var port = PortText;

            // The loop retries until a connection succeeds, shutdown is requested or KapatAsync
            // clears the client; every failure shows a 10-second countdown (10, 9, ... 1) and then
            // tries again. A client that another caller connected while this one waited for the
            // lock is not connected a second time.
            while (_client is not null && !_client.IsConnected)
            {
                try
                {
                    ServisBaglantiDurumu = BaglantiDurumu.Baglaniyor;

                    await _client.ConnectAsync(new Uri($"ws://localhost:{port}/ws/client"), _shutdownCts.Token);

                    // The receive loop starts only after the connection exists, so notifications
                    // and the Connected and Disconnected events follow it.
                    _client.StartReceiveLoop();
                    Veritabani.ClientAyarlaAsync(_client);
                    // Not awaited: the lock is released right after the break, so the dialogs
                    // DurumKontrolAsync may open do not keep other attempts waiting.
                    _ = DurumKontrolAsync();
                    break; // Bağlantı başarılı
                }
                catch (OperationCanceledException)
                {
                    // Shutdown during connecting ends the loop without a countdown.
                    break;
                }
                catch (Exception ex)
                {
                    // Back to BagliDegil, which shows the reconnect button during the countdown.
                    ServisBaglantiDurumu = BaglantiDurumu.BagliDegil;
                    StatusMesaj = $"Bağlantı hatası: {ex.Message}";

                    // 10 saniye geri sayım
                    try
                    {
                        YenidenBaglanmaSayimiAktif = true;
                        // Counts one value per second, e.g. with 10 the display shows 10, 9, ...,
                        // 1 and the next attempt starts about 10 seconds after the failure.
                        for (int i = AppConstants.ConnectionRetryIntervalSeconds; i > 0; i--)
                        {
                            YenidenBaglanmaKalanSaniye = i;
                            await Task.Delay(TimeSpan.FromSeconds(1), _shutdownCts.Token);
                        }
                        YenidenBaglanmaSayimiAktif = false;
                    }
                    catch (OperationCanceledException)
                    {
                        // On shutdown the countdown flag is cleared and the loop ends without
                        // another attempt.
                        YenidenBaglanmaSayimiAktif = false;
                        break;
                    }
                }
            }
        }
        finally
        {
            // Released in finally so no exit path, including shutdown and failures, leaves the
            // lock held, which Dispose and DisposeAsync depend on.
            _baglantiLock.Release();
        }
    }

    private async Task DurumKontrolAsync()
    {
        try
        {
            // Adım 1: Firma kaydı kontrol
            var state = await _client!.LocalClientStateAsync(new Shared.Protos.LocalClientStateRequest());
            // A missing company falls back to "-", which makes FirmaSecili false.
            FirmaUnvan = state.Firma?.Unvan ?? "-";
            SeciliServisAdi = state.ServisAdi ?? string.Empty;

            // An empty tax number is treated as no registration and opens the registration dialog.
            if (string.IsNullOrWhiteSpace(state.Firma?.VergiNo))
            {
                Log("Kayıtlı veri bulunamadı. Firma kaydı başlatılıyor...");
                StatusMesaj = "Firma kaydı yapılmamış. Lütfen firma kaydı yapın.";
                // Closing that dialog without a result shuts the application down while no company
                // is registered.
                await FirmaKayitAcAsync();

                // Tekrar kontrol
                state = await _client.LocalClientStateAsync(new Shared.Protos.LocalClientStateRequest());
                FirmaUnvan = state.Firma?.Unvan ?? "-";
                SeciliServisAdi = state.ServisAdi ?? string.Empty;

                // Still unregistered after the dialog: the sequence stops here and IslemAdimi
                // stays unchanged.
                if (string.IsNullOrWhiteSpace(state.Firma?.VergiNo))
                {
                    Log("Firma kaydı yapılmadan işlem sonlandırıldı.");
                    StatusMesaj = "Firma kaydı yapılmadan işlem sonlandırıldı.";
                    return;
                }

                Log("Firma kaydı yapıldı.");
                StatusMesaj = "Firma kaydı yapıldı.";
            }

            // From here the company is known, whichever way it got registered.
            IslemAdimi = IslemAsamasi.FirmaYuklendi;

            // Servisleri yükle (firma yüklendikten sonra)
            await ServisleriYukleAsync();

            // Adım 2: Servis seçimi kontrol
            if (string.IsNullOrWhiteSpace(state.ServisGuid))
            {
                Log("Servis seçimi bulunamadı. Servis seçim ekranı açılıyor...");
                StatusMesaj = "Servis seçimi yapılmamış. Lütfen servis seçimi yapın.";
                // With a selection the dialog itself sets SeciliServisAdi and reloads services and
                // licenses.
                await ServisYonetimAcAsync();

                // Tekrar kontrol
                state = await _client.LocalClientStateAsync(new Shared.Protos.LocalClientStateRequest());
                FirmaUnvan = state.Firma?.Unvan ?? "-";
                SeciliServisAdi = state.ServisAdi ?? string.Empty;

                // Still no service after the dialog: the sequence stops before licenses are
                // loaded.
                if (string.IsNullOrWhiteSpace(state.ServisGuid))
                {
                    Log("Servis seçimi yapılmadan işlem sonlandırıldı.");
                    StatusMesaj = "Servis seçimi yapılmadan işlem sonlandırıldı.";
                    return;
                }

                Log("Servis seçimi yapıldı.");
                StatusMesaj = "Servis seçimi yapıldı.";
            }

            // Adım 3: Lisansları yükle (servis seçimi yapılmışsa)
            ServisBilgisiVisible = true;
            // Reaching ServisSecildi shows the license section before its list is filled.
            IslemAdimi = IslemAsamasi.ServisSecildi;
            await LisanslariYukleAsync();
        }
        catch (Exception ex)
        {
            // The task is not awaited by its caller, so a failed state request, or a client
            // cleared meanwhile, is reported here instead of being lost.
            StatusMesaj = $"Durum kontrol hatası: {ex.Message}";
            Log($"Durum kontrol hatası: {ex.Message}");
        }
    }

    private async Task ServisleriYukleAsync()
    {
        try
        {
            var response = await _client!.ServisleriListeleAsync(new Shared.Protos.ServisleriListeleRequest());
            // The collection is replaced rather than changed in place, so the setter notifies
            // bindings once.
            Servisler = new ObservableCollection<ServisBilgisi>(response.Servisler);

            StatusMesaj = $"{response.Servisler.Count} servis listelendi.";
            Log($"{response.Servisler.Count} servis listelendi.");
        }
        catch (Exception ex)
        {
            // On failure Servisler is left as it was.
            StatusMesaj = $"Servis listeleme hatası: {ex.Message}";
            Log($"Servis listeleme hatası: {ex.Message}");
        }
    }

    private async Task LisanslariYukleAsync()
    {
        try
        {
            // The same state request as DurumKontrolAsync, so a license refresh also refreshes the
            // company title and service name.
            var response = await _client!.LocalClientStateAsync(new Shared.Protos.LocalClientStateRequest());
            Lisanslar = new ObservableCollection<LisansBilgisi>(response.Lisanslar);
            // Converted to local time and shown as day.month.year hour:minute.
            SonGuncellemeTarihi = response.SonGuncellemeTarihi.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
            FirmaUnvan = response.Firma?.Unvan ?? "-";
            SeciliServisAdi = response.ServisAdi ?? string.Empty;

            StatusMesaj = $"{response.Lisanslar.Count} lisans listelendi.";
            Log($"{response.Lisanslar.Count} lisans listelendi.");

            // Detay ekranı açıksa lisansı güncelle
            var guncel = response.Lisanslar.FirstOrDefault(l => l.Guid == SeciliLisans?.Guid);
            // Only when the selected license is in the new response is its open detail window
            // updated.
            if (guncel is not null)
                Application.Current.Dispatcher.Invoke(() => LisansGuncellendi?.Invoke(guncel));
        }
        catch (Exception ex)
        {
            // On failure all license data is cleared and FirmaUnvan returns to "-", which hides
            // the service selection area.
            Lisanslar = [];
            SonGuncellemeTarihi = "-";
            FirmaUnvan = "-";
            SeciliServisAdi = string.Empty;
            StatusMesaj = $"Lisans listeleme hatası: {ex.Message}";
            Log($"Lisans listeleme hatası: {ex.Message}");
        }
    }

    private void PortuOku()
    {
        // PortText feeds connection attempts, while ServicePort goes to the registration and port
        // dialogs.
        var port = _appSettings.PortuOku();
        var portStr = port.ToString();
        PortText = portStr;
        ServicePort = portStr;
        Log($"Port: {port}");
    }

    private void Log(string mesaj)
    {
        // Each entry gets a time-of-day prefix and its own line ending.
        var satir = $"[{DateTime.Now:HH:mm:ss}] {mesaj}{Environment.NewLine}";
        _logBuilder.Append(satir);

        // Trims at a line boundary: at 10,060 characters with the first line ending at or after
        // index 5000 found at 5030, everything up to and including that line break is removed,
        // leaving about 5,000 characters of whole lines.
        if (_logBuilder.Length > MaxLogLength)
        {
            var satirlar = _logBuilder.ToString();
            var kesilecekIndex = satirlar.IndexOf(Environment.NewLine, 5000, StringComparison.Ordinal);
            if (kesilecekIndex > 0)
                _logBuilder.Remove(0, kesilecekIndex + Environment.NewLine.Length);
        }

        // The full text is copied to LogText after each entry, so bindings always see the trimmed
        // buffer.
        LogText = _logBuilder.ToString();
    }

    /// <summary>
    /// Turns known service state names into Turkish labels; any other value is shown unchanged.
    /// </summary>
    private static string ServisDurumuCevir(string durum) => durum switch
    {
        "Running" => "Çalışıyor",
        "Stopped" => "Durduruldu",
        "StartPending" => "Başlatılıyor",
        "StopPending" => "Durduruluyor",
        "Paused" => "Duraklatıldı",
        "ContinuePending" => "Sürdürülüyor",
        "PausePending" => "Duraklatılıyor",
        _ => durum
    };
}
