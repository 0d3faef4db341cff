/*
 * Holds one licence's details for a detail view, copying a LisansBilgisi into change-notifying
 * properties and offering commands that call the licence service for terminals. The constructor
 * builds the commands and then fills the state through Guncelle, which can be called again later
 * to refresh the view; Guid stays as it was set at construction. Each terminal command sends one
 * request and, on success, patches the matching entry in Terminaller in place; on failure it shows
 * the server's error text.
 */
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using SOLRETOR.SLC.Client.Shared.Protos;
using ProtoStream.Generated;

namespace SOLRETOR.SLC.Client.UI.ViewModels
{
    public class LisansDetayViewModel : ReactiveObject
    {
        private readonly LisansClientProtoClient _client;
        private string _yazilimAdi = "";
        /// <summary>
        /// Set once in the constructor from the incoming record; Guncelle does not touch it.
        /// </summary>
        private readonly string _guid = "";
        private LisansTuru _tur;
        private LisansDurumu _durum;
        private DateTime _baslangicTarihi;
        private DateTime? _bitisTarihi;
        private int _kullaniciSayisi;
        private int _modulSayisi;
        private int _terminalSayisi;

        private ObservableCollection<LisansModulBilgisi> _moduller = new();
        private ObservableCollection<LisansTerminalBilgisi> _terminaller = new();
        private ObservableCollection<LisansKullaniciBilgisi> _kullanicilar = new();

        public LisansDetayViewModel(LisansBilgisi lisans, LisansClientProtoClient client)
        {
            _client = client;
            _guid = lisans.Guid;

            // Runs an empty action, so closing has to be handled by whoever subscribes to this
            // command's execution.
            Kapat = ReactiveCommand.Create(() => { });
            // The parameter is the terminal's Guid; an exception from the client call surfaces
            // through the command's ThrownExceptions rather than the else branch, which only
            // handles a reply with Basarili false.
            TerminalAnahtariniSifirlaCommand = ReactiveCommand.CreateFromTask<string>(TerminalAnahtariniSifirlaAsync);
            TerminalAciklamaGuncelleCommand = ReactiveCommand.CreateFromTask<(string, string)>(TerminalAciklamaGuncelleAsync);

            // Called last so that the commands already exist when the first property notifications
            // are raised.
            Guncelle(lisans);
        }

        public string Guid => _guid;
        public ReactiveCommand<Unit, Unit> Kapat { get; }
        public ReactiveCommand<string, Unit> TerminalAnahtariniSifirlaCommand { get; }
        public ReactiveCommand<(string guid, string aciklama), Unit> TerminalAciklamaGuncelleCommand { get; }

        public string YazilimAdi { get => _yazilimAdi; set => this.RaiseAndSetIfChanged(ref _yazilimAdi, value); }
        public LisansTuru Tur { get => _tur; set => this.RaiseAndSetIfChanged(ref _tur, value); }
        public LisansDurumu Durum { get => _durum; set => this.RaiseAndSetIfChanged(ref _durum, value); }
        public DateTime BaslangicTarihi { get => _baslangicTarihi; set => this.RaiseAndSetIfChanged(ref _baslangicTarihi, value); }
        public DateTime? BitisTarihi { get => _bitisTarihi; set => this.RaiseAndSetIfChanged(ref _bitisTarihi, value); }
        public int KullaniciSayisi { get => _kullaniciSayisi; set => this.RaiseAndSetIfChanged(ref _kullaniciSayisi, value); }
        public int ModulSayisi { get => _modulSayisi; set => this.RaiseAndSetIfChanged(ref _modulSayisi, value); }
        public int TerminalSayisi { get => _terminalSayisi; set => this.RaiseAndSetIfChanged(ref _terminalSayisi, value); }

        public ObservableCollection<LisansModulBilgisi> Moduller { get => _moduller; set => this.RaiseAndSetIfChanged(ref _moduller, value); }
        public ObservableCollection<LisansTerminalBilgisi> Terminaller { get => _terminaller; set => this.RaiseAndSetIfChanged(ref _terminaller, value); }
        public ObservableCollection<LisansKullaniciBilgisi> Kullanicilar { get => _kullanicilar; set => this.RaiseAndSetIfChanged(ref _kullanicilar, value); }

        public void Guncelle(LisansBilgisi lisans)
        {
            YazilimAdi = lisans.YazilimAdi;
            Tur = lisans.Tur;
            Durum = lisans.Durum;
            BaslangicTarihi = lisans.BaslangicTarihi;
            BitisTarihi = lisans.BitisTarihi;
            KullaniciSayisi = lisans.KullaniciSayisi;
            ModulSayisi = lisans.ModulSayisi;
            TerminalSayisi = lisans.TerminalSayisi;

            // Builds fresh collections instead of clearing and refilling, so each bound list gets
            // one property change rather than one notification per item; the item objects
            // themselves are shared with the record.
            Moduller = new ObservableCollection<LisansModulBilgisi>(lisans.Moduller);
            Terminaller = new ObservableCollection<LisansTerminalBilgisi>(lisans.Terminaller);
            Kullanicilar = new ObservableCollection<LisansKullaniciBilgisi>(lisans.Kullanicilar);
        }

        private async Task TerminalAnahtariniSifirlaAsync(string terminalGuid)
        {
            // An empty YeniAnahtar is what this request sends to ask for the key to be reset.
            var req = new TerminalAnahtariniGuncelleRequest
            {
                TerminalGuid = terminalGuid,
                YeniAnahtar = string.Empty
            };

            var resp = await _client.TerminalAnahtariniGuncelleAsync(req);
            if (resp.Basarili)
            {
                // Matched by Guid; if the terminal is not in the current list, for example after
                // Guncelle replaced it, the server change still stands but nothing local is
                // updated.
                var terminal = Terminaller.FirstOrDefault(t => t.Guid == terminalGuid);
                if (terminal != null)
                {
                    terminal.TerminalAnahtari = string.Empty;
                    // The collection reference has not changed, so this raises the property name
                    // to prompt bindings to read Terminaller again.
                    this.RaisePropertyChanged(nameof(Terminaller));
                }
            }
            else
            {
                HataGoster("Terminal anahtarı sıfırlanamadı: " + resp.HataMesaji);
            }
        }

        private async Task TerminalAciklamaGuncelleAsync((string guid, string aciklama) param)
        {
            var req = new TerminalAciklamaGuncelleRequest
            {
                TerminalGuid = param.guid,
                Aciklama = param.aciklama
            };

            var resp = await _client.TerminalAciklamaGuncelleAsync(req);
            if (resp.Basarili)
            {
                // Same lookup as the reset path, using the Guid from the tuple that the command
                // received.
                var terminal = Terminaller.FirstOrDefault(t => t.Guid == param.guid);
                if (terminal != null)
                {
                    // Stores exactly what was sent, so the local text matches the request and is
                    // not read back from the server.
                    terminal.Aciklama = param.aciklama;
                    this.RaisePropertyChanged(nameof(Terminaller));
                }
            }
            else
            {
                // HataMesaji is appended as-is; an empty message leaves only the prefix.
                HataGoster("Terminal açıklaması güncellenemedi: " + resp.HataMesaji);
            }
        }

        /// <summary>
        /// Kept out of the async methods: a method that names a WPF type can't be compiled where WPF
        /// isn't loaded, as in the tests on Linux, even when that branch never runs.
        /// </summary>
        private static void HataGoster(string mesaj)
        {
            // Modal, so the awaiting command does not complete until the user closes the box.
            MessageBox.Show(mesaj, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
