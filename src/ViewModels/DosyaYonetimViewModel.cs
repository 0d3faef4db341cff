using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using ReactiveUI;
using SOLRETOR.SLC.Client.UI.Models;
using SOLRETOR.SLC.Client.UI.Services;

namespace SOLRETOR.SLC.Client.UI.ViewModels;

/// <summary>
/// View model for the file tab: browses the download server's folders through DosyaServisi and
/// streams a chosen file into the download folder.
/// </summary>
public class DosyaYonetimViewModel : ReactiveObject
{
	private readonly DosyaServisi _servis;
	private readonly string _indirmeKlasoru;

	public DosyaYonetimViewModel(string sunucuUrl = AppConstants.DefaultDownloadServerUrl, string? indirmeKlasoru = null)
	{
		_servis = new DosyaServisi(sunucuUrl);
		// With no folder given, downloads go to the Downloads folder under the user profile.
		_indirmeKlasoru = indirmeKlasoru
			?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

		KlasoreGit = ReactiveCommand.CreateFromTask<DosyaBilgisi>(dosya => KlasorYukleAsync(dosya.LinkUrl));
		BreadcrumbaGit = ReactiveCommand.CreateFromTask<BreadcrumbVerisi>(kirinti => KlasorYukleAsync(kirinti.LinkUrl));
		Indir = ReactiveCommand.CreateFromTask<DosyaBilgisi>(IndirAsync);

		// İlk açılışta kök klasör listelenir.
		BreadcrumbaGit.Execute(new BreadcrumbVerisi { LinkUrl = "/" }).Subscribe();
	}

	#region PROPERTIES
	private ObservableCollection<DosyaBilgisi> dosyalar = new();
	public ObservableCollection<DosyaBilgisi> Dosyalar
	{
		get => dosyalar;
		set => this.RaiseAndSetIfChanged(ref dosyalar, value);
	}

	private ObservableCollection<BreadcrumbVerisi> breadcrumbs = new();
	public ObservableCollection<BreadcrumbVerisi> Breadcrumbs
	{
		get => breadcrumbs;
		set => this.RaiseAndSetIfChanged(ref breadcrumbs, value);
	}

	private string mesaj = string.Empty;
	public string Mesaj
	{
		get => mesaj;
		set => this.RaiseAndSetIfChanged(ref mesaj, value);
	}
	#endregion

	#region COMMANDS
	public ReactiveCommand<DosyaBilgisi, Unit> KlasoreGit { get; }
	public ReactiveCommand<BreadcrumbVerisi, Unit> BreadcrumbaGit { get; }
	public ReactiveCommand<DosyaBilgisi, Unit> Indir { get; }
	#endregion

	/// <summary>
	/// On failure the previous lists stay and only Mesaj changes.
	/// </summary>
	private async Task KlasorYukleAsync(string linkUrl)
	{
		try
		{
			var cevap = await _servis.KlasorIceriginiGetirAsync(linkUrl);
			var tabanUrl = _servis.GetBaseUrl();
			// The collections are replaced rather than cleared, so bound views receive a property
			// change.
			Dosyalar = new ObservableCollection<DosyaBilgisi>(
				cevap.Items.Select(oge => DosyaBilgisi.SunucuOgesinden(oge, tabanUrl)));
			Breadcrumbs = new ObservableCollection<BreadcrumbVerisi>(cevap.Breadcrumbs);
			Mesaj = $"{Dosyalar.Count} öğe listelendi.";
		}
		catch (Exception ex)
		{
			Mesaj = $"Klasör listelenemedi: {ex.Message}";
		}
	}

	private async Task IndirAsync(DosyaBilgisi dosya)
	{
		// The progress is reset so a repeated download starts from 0.
		dosya.YuklenmeOrani = 0;
		dosya.IndiriliyorMu = true;
		Mesaj = $"{dosya.Ad} indiriliyor...";

		try
		{
			using var cevap = await _servis.IndirmeBaslatAsync(dosya.LinkUrl);
			cevap.EnsureSuccessStatusCode();
			// With no Content-Length the total is 0.
			var toplam = cevap.Content.Headers.ContentLength ?? 0;

			Directory.CreateDirectory(_indirmeKlasoru);
			// A file with the same name in the folder is overwritten by File.Create.
			var yol = Path.Combine(_indirmeKlasoru, dosya.Ad);

			await using (var kaynak = await cevap.Content.ReadAsStreamAsync())
			await using (var hedef = File.Create(yol))
			{
				var tampon = new byte[81920];
				long okunan = 0;
				int adet;
				while ((adet = await kaynak.ReadAsync(tampon)) > 0)
				{
					await hedef.WriteAsync(tampon.AsMemory(0, adet));
					// okunan * 100 is computed in long, so files over about 21 million bytes do
					// not overflow. For example, 40 of 160 bytes gives 25.
					okunan += adet;
					// Without a Content-Length the progress stays at 0 until the end.
					if (toplam > 0)
						dosya.YuklenmeOrani = (int)(okunan * 100 / toplam);
				}
			}

			dosya.IndirmeTamamlandiBildir(yol);
			Mesaj = $"{dosya.Ad} indirildi: {yol}";
		}
		catch (Exception ex)
		{
			// A partly written file stays at its path.
			dosya.IndiriliyorMu = false;
			dosya.YuklenmeOrani = 0;
			Mesaj = $"İndirme başarısız: {ex.Message}";
		}
	}
}
