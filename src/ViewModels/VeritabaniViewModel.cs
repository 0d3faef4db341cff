/*
 * Drives a database screen: saving server credentials, listing databases, listing the backups of
 * the selected database and starting backups. All of this goes through a LisansClientProtoClient
 * handed in later by ClientAyarlaAsync, and until then each operation either returns quietly or
 * reports that the service is unreachable. Selecting a database triggers the backup load. Starting
 * a backup only marks the row busy; completion arrives through YedekTamamlandi, which clears the
 * mark and reloads the list. DurumBildir and HataBildir ensure at most one of the status and error
 * texts is non-empty.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ProtoStream.Generated;
using ReactiveUI;
using SOLRETOR.SLC.Client.Shared.Protos;
using SOLRETOR.SLC.Client.UI.Models;

namespace SOLRETOR.SLC.Client.UI.ViewModels;

public class VeritabaniViewModel : ReactiveObject
{
	/// <summary>
	/// Null until ClientAyarlaAsync supplies a client, and each server call checks it first.
	/// </summary>
	private LisansClientProtoClient? _client;

	public VeritabaniViewModel()
	{
		AyarlariKaydet = ReactiveCommand.CreateFromTask(AyarlariKaydetAsync);
		VeritabanlariYenile = ReactiveCommand.CreateFromTask(VeritabanlariYukleAsync);
		YedekleriYenile = ReactiveCommand.CreateFromTask(YedekleriYukleAsync);
		YedekAl = ReactiveCommand.CreateFromTask<VeritabaniSatiri>(YedekAlAsync);
		KlasoruAc = ReactiveCommand.Create<YedekSatiri>(KlasoruAcAction);

		_seciliVeritabaniAdi = this.WhenAnyValue(x => x.SeciliVeritabani)
			.Select(v => v?.Ad ?? string.Empty)
			.ToProperty(this, x => x.SeciliVeritabaniAdi);
	}

	#region PROPERTIES
	private string sunucuAdi = string.Empty;
	public string SunucuAdi
	{
		get => sunucuAdi;
		set => this.RaiseAndSetIfChanged(ref sunucuAdi, value);
	}

	private string kullaniciAdi = string.Empty;
	public string KullaniciAdi
	{
		get => kullaniciAdi;
		set => this.RaiseAndSetIfChanged(ref kullaniciAdi, value);
	}

	/// <summary>
	/// Sent with the save request but never filled from the server when settings are loaded.
	/// </summary>
	private string parola = string.Empty;
	public string Parola
	{
		get => parola;
		set => this.RaiseAndSetIfChanged(ref parola, value);
	}

	private bool ayarlarKayitli;
	public bool AyarlarKayitli
	{
		get => ayarlarKayitli;
		set => this.RaiseAndSetIfChanged(ref ayarlarKayitli, value);
	}

	private ObservableCollection<VeritabaniSatiri> veritabanlari = new();
	public ObservableCollection<VeritabaniSatiri> Veritabanlari
	{
		get => veritabanlari;
		set => this.RaiseAndSetIfChanged(ref veritabanlari, value);
	}

	private ObservableCollection<YedekSatiri> yedekler = new();
	public ObservableCollection<YedekSatiri> Yedekler
	{
		get => yedekler;
		set => this.RaiseAndSetIfChanged(ref yedekler, value);
	}

	private VeritabaniSatiri? seciliVeritabani;
	public VeritabaniSatiri? SeciliVeritabani
	{
		get => seciliVeritabani;
		set
		{
			// The reload below runs on every assignment, even when the value is unchanged, because
			// it sits outside RaiseAndSetIfChanged.
			this.RaiseAndSetIfChanged(ref seciliVeritabani, value);
			// Every selection change, including setting null, reloads backups without awaiting.
			// A load that finishes after the selection has moved on is dropped.
			_ = YedekleriYukleAsync();
		}
	}

	private readonly ObservableAsPropertyHelper<string> _seciliVeritabaniAdi;
	public string SeciliVeritabaniAdi => _seciliVeritabaniAdi.Value;

	/// <summary>
	/// A single flag shared by saving and listing, not a counter. During a save, the inner list
	/// load clears it in its own finally before the save's finally does.
	/// </summary>
	private bool yukleniyor;
	public bool Yukleniyor
	{
		get => yukleniyor;
		set => this.RaiseAndSetIfChanged(ref yukleniyor, value);
	}

	private string durumMesaji = string.Empty;
	public string DurumMesaji
	{
		get => durumMesaji;
		set => this.RaiseAndSetIfChanged(ref durumMesaji, value);
	}

	private string hataMesaji = string.Empty;
	public string HataMesaji
	{
		get => hataMesaji;
		set => this.RaiseAndSetIfChanged(ref hataMesaji, value);
	}
	#endregion

	#region COMMANDS
	public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> AyarlariKaydet { get; }
	public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> VeritabanlariYenile { get; }
	public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> YedekleriYenile { get; }
	public ReactiveCommand<VeritabaniSatiri, System.Reactive.Unit> YedekAl { get; }
	public ReactiveCommand<YedekSatiri, System.Reactive.Unit> KlasoruAc { get; }
	#endregion

	/// <summary>
	/// A null client is still stored, which puts every operation back onto its no-client path.
	/// </summary>
	public async Task ClientAyarlaAsync(LisansClientProtoClient client)
	{
		_client = client;
		if (client is null)
			return;

		await AyarlariYukleAsync();
	}

	/// <summary>
	/// Background'daki yedekleme tamamlandığında App'ten çağrılır.
	/// </summary>
	public void YedekTamamlandi(VeritabaniYedekTamamlandiNotification bildirim)
	{
		// The row is found by name; if none matches, only the message and the reload happen.
		var satir = Veritabanlari.FirstOrDefault(v => v.Ad == bildirim.VeritabaniAdi);
		if (satir is not null)
		{
			satir.YedekAliniyor = false;
		}

		if (bildirim.Basarili)
		{
			DurumBildir($"{bildirim.VeritabaniAdi} yedeği alındı: {bildirim.Yedek?.DosyaAdi}");
		}
		else
		{
			HataBildir($"{bildirim.VeritabaniAdi} yedeği alınamadı: {bildirim.HataMesaji}");
		}

		// Not awaited; the reload replaces all rows with new objects built from the reply.
		_ = VeritabanlariYukleAsync();
	}

	private void KlasoruAcAction(YedekSatiri yedek)
	{
		if (!yedek.DosyaMevcut)
			return;

		// Asks Explorer to open the folder with the backup file selected; the path is quoted so
		// spaces survive.
		Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{yedek.DosyaYolu}\"")
		{
			UseShellExecute = true
		});
	}

	private void DurumBildir(string mesaj)
	{
		DurumMesaji = mesaj;
		HataMesaji = string.Empty;
	}

	private void HataBildir(string mesaj)
	{
		HataMesaji = mesaj;
		DurumMesaji = string.Empty;
	}

	private async Task AyarlariYukleAsync()
	{
		if (_client is null)
			return;

		try
		{
			var cevap = await _client.VeritabaniAyarlariniAlAsync(new VeritabaniAyarlariniAlRequest());
			// Only the server and user names come back, and a null Ayarlar keeps the current field
			// values. The database list is fetched only when the settings are already saved.
			AyarlarKayitli = cevap.Kayitli;
			if (cevap.Ayarlar is not null)
			{
				SunucuAdi = cevap.Ayarlar.SunucuAdi;
				KullaniciAdi = cevap.Ayarlar.KullaniciAdi;
			}

			if (AyarlarKayitli)
			{
				await VeritabanlariYukleAsync();
			}
		}
		catch (Exception ex)
		{
			HataBildir($"Veritabanı ayarları alınamadı: {ex.Message}");
		}
	}

	private async Task AyarlariKaydetAsync()
	{
		if (_client is null)
		{
			HataBildir("Servise bağlanılamadı.");
			return;
		}

		Yukleniyor = true;
		DurumBildir("Bağlantı deneniyor...");
		try
		{
			var request = new VeritabaniAyarlariniKaydetRequest
			{
				SunucuAdi = SunucuAdi,
				KullaniciAdi = KullaniciAdi,
				Parola = Parola,
			};

			var cevap = await _client.VeritabaniAyarlariniKaydetAsync(request);
			if (cevap.Basarili)
			{
				// A failed save clears AyarlarKayitli even if settings had been saved earlier.
				AyarlarKayitli = true;
				DurumBildir($"Ayarlar kaydedildi. {cevap.SunucuSurumu}");
				// The list load ends with its own DurumBildir, so once listing succeeds the
				// 'saved' status is replaced by the database count.
				await VeritabanlariYukleAsync();
			}
			else
			{
				AyarlarKayitli = false;
				HataBildir($"Bağlantı kurulamadı: {cevap.HataMesaji}");
			}
		}
		catch (Exception ex)
		{
			HataBildir($"Ayarlar kaydedilemedi: {ex.Message}");
		}
		finally
		{
			Yukleniyor = false;
		}
	}

	private async Task VeritabanlariYukleAsync()
	{
		if (_client is null)
			return;

		Yukleniyor = true;
		try
		{
			var cevap = await _client.VeritabanlariniListeleAsync(new VeritabanlariniListeleRequest());
			if (!cevap.Basarili)
			{
				HataBildir($"Veritabanları listelenemedi: {cevap.HataMesaji}");
				return;
			}

			// The name is kept because the rows are rebuilt as new objects, and the selection is
			// matched again by name. If that database is gone the selection becomes null, which
			// empties Yedekler through the setter; if it is found, the setter reloads its backups.
			var seciliAd = SeciliVeritabani?.Ad;
			Veritabanlari = new ObservableCollection<VeritabaniSatiri>(
				cevap.Veritabanlari.Select(VeritabaniSatiri.ProtodanOlustur));

			if (seciliAd is not null)
			{
				SeciliVeritabani = Veritabanlari.FirstOrDefault(v => v.Ad == seciliAd);
			}

			DurumBildir($"{Veritabanlari.Count} veritabanı listelendi.");
		}
		catch (Exception ex)
		{
			HataBildir($"Veritabanları listelenemedi: {ex.Message}");
		}
		finally
		{
			Yukleniyor = false;
		}
	}

	private async Task YedekleriYukleAsync()
	{
		var veritabaniAdi = SeciliVeritabani?.Ad;
		// With no client or no selected name, the backup list is cleared instead of calling the
		// server.
		if (_client is null || string.IsNullOrEmpty(veritabaniAdi))
		{
			Yedekler = new ObservableCollection<YedekSatiri>();
			return;
		}

		try
		{
			var cevap = await _client.VeritabaniYedekleriniListeleAsync(new VeritabaniYedekleriniListeleRequest
			{
				VeritabaniAdi = veritabaniAdi,
			});

			if (veritabaniAdi != SeciliVeritabani?.Ad)
				return;

			if (!cevap.Basarili)
			{
				HataBildir($"Yedekler listelenemedi: {cevap.HataMesaji}");
				return;
			}

			Yedekler = new ObservableCollection<YedekSatiri>(
				cevap.Yedekler.Select(YedekSatiri.ProtodanOlustur));
		}
		catch (Exception ex)
		{
			HataBildir($"Yedekler listelenemedi: {ex.Message}");
		}
	}

	private async Task YedekAlAsync(VeritabaniSatiri satir)
	{
		if (_client is null)
		{
			HataBildir("Servise bağlanılamadı.");
			return;
		}

		// After a successful start the row stays marked busy until YedekTamamlandi arrives. It is
		// cleared here only when the start is refused or throws.
		satir.YedekAliniyor = true;
		DurumBildir($"{satir.Ad} yedeği alınıyor...");

		try
		{
			var request = new VeritabaniYedegiAlRequest { VeritabaniAdi = satir.Ad };
			var cevap = await _client.VeritabaniYedegiAlAsync(request);
			if (!cevap.Basarili)
			{
				satir.YedekAliniyor = false;
				HataBildir($"Yedekleme başlatılamadı: {cevap.HataMesaji}");
			}
			// Başarı: App, Background'daki tamamlanma notification'ı geldiğinde veri yenileme yapar.
		}
		catch (Exception ex)
		{
			satir.YedekAliniyor = false;
			HataBildir($"Yedekleme başlatılamadı: {ex.Message}");
		}
	}
}
