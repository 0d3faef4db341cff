/*
 * Backs a window that lists services from a LisansClientProtoClient, creates new ones and selects
 * one. The constructor wires the commands and immediately starts loading the list, and that load
 * is tied to Dispose. CloseWindow merges the outputs of ServisSec and Iptal, so the view receives
 * the chosen service, or null on cancel.
 */
using System;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ProtoStream.Generated;
using ReactiveUI;
using SOLRETOR.SLC.Client.Shared.Protos;

namespace SOLRETOR.SLC.Client.UI.ViewModels;

public class ServisYonetimViewModel : ReactiveObject, IDisposable
{
	private readonly CompositeDisposable _disposables = new();
	private readonly LisansClientProtoClient _client;

	public ServisYonetimViewModel(LisansClientProtoClient client)
	{
		_client = client;

		ServisleriYukle = ReactiveCommand.CreateFromTask(ServisleriYukleAsync);

		// The command is enabled only while YeniServisAdi holds non-whitespace text, so clearing
		// the name after a successful create disables it again.
		ServisOlustur = ReactiveCommand.CreateFromTask(
			ServisOlusturAsync,
			this.WhenAnyValue(x => x.YeniServisAdi).Select(x => !string.IsNullOrWhiteSpace(x))
		);

		ServisSec = ReactiveCommand.CreateFromTask(
			ServisSecAsync,
			this.WhenAnyValue(x => x.SeciliServis).Select(x => x != null)
		);

		Iptal = ReactiveCommand.Create<ServisBilgisi?>(() => null);

		// ServisSec also emits null when the selection is refused or throws, and that null reaches
		// CloseWindow the same way a cancel does.
		CloseWindow = Observable.Merge(ServisSec!, Iptal!);

		ServisleriYukle.Execute()
		  .Subscribe()
		  .DisposeWith(_disposables);
	}


	public IObservable<ServisBilgisi?> CloseWindow { get; }
	public void Dispose() => _disposables.Dispose();

	#region PROPERTIES
	private ObservableCollection<ServisBilgisi> servisler = new();
	public ObservableCollection<ServisBilgisi> Servisler
	{
		get => servisler;
		set => this.RaiseAndSetIfChanged(ref servisler, value);
	}

	private ServisBilgisi? seciliServis;
	public ServisBilgisi? SeciliServis
	{
		get => seciliServis;
		set => this.RaiseAndSetIfChanged(ref seciliServis, value);
	}

	private string yeniServisAdi = string.Empty;
	public string YeniServisAdi
	{
		get => yeniServisAdi;
		set => this.RaiseAndSetIfChanged(ref yeniServisAdi, value);
	}

	private string mesaj = string.Empty;
	public string Mesaj
	{
		get => mesaj;
		set => this.RaiseAndSetIfChanged(ref mesaj, value);
	}
	#endregion

	#region COMMANDS
	public ReactiveCommand<Unit, Unit> ServisleriYukle { get; }
	public ReactiveCommand<Unit, Unit> ServisOlustur { get; }
	public ReactiveCommand<Unit, ServisBilgisi?> ServisSec { get; }
	public ReactiveCommand<Unit, ServisBilgisi?> Iptal { get; }
	#endregion

	private async Task ServisleriYukleAsync()
	{
		try
		{
			var cevap = await _client.ServisleriListeleAsync(new ServisleriListeleRequest());
			// The list is replaced with a new collection rather than filled in place, and
			// SeciliServis is left as it was.
			Servisler = new ObservableCollection<ServisBilgisi>(cevap.Servisler);
			Mesaj = $"{cevap.Servisler.Count} servis listelendi.";
		}
		catch (Exception ex)
		{
			Mesaj = $"Hata: {ex.Message}";
		}
	}

	private async Task ServisOlusturAsync()
	{
		// The name is trimmed before it is sent, so ' A ' is created as 'A'. The empty check still
		// stops the call even though canExecute already filters whitespace.
		var ad = YeniServisAdi.Trim();
		if (string.IsNullOrWhiteSpace(ad))
		{
			Mesaj = "Servis adı boş olamaz.";
			return;
		}

		try
		{
			var cevap = await _client.ServisOlusturAsync(new ServisOlusturRequest { ServisAdi = ad });
			if (cevap.Basarili)
			{
				Mesaj = $"Servis oluşturuldu: {ad}";
				YeniServisAdi = "";
				// On success the list is reloaded inline, so Mesaj ends up holding the reload's
				// count or error text rather than the success message.
				await ServisleriYukleAsync();
			}
			else
				Mesaj = $"Oluşturulamadı: {cevap.HataMesaji}";
		}
		catch (Exception ex)
		{
			Mesaj = $"Hata: {ex.Message}";
		}
	}

	private async Task<ServisBilgisi?> ServisSecAsync()
	{
		if (SeciliServis is null)
		{
			Mesaj = "Seçili servis bulunmuyor";
			return null;
		}

		try
		{
			// The service is taken before the call, so changing the selection meanwhile does not
			// change what gets returned.
			var servis = SeciliServis;
			// Only a Basarili reply returns the service; a refusal or an exception sets Mesaj and
			// returns null.
			var cevap = await _client.ServisSecAsync(new ServisSecRequest { ServisGuid = servis.ServisGuid });
			if (cevap.Basarili)
				return servis;
			else
				Mesaj = $"Seçilemedi: {cevap.HataMesaji}";
		}
		catch (Exception ex)
		{
			Mesaj = $"Hata: {ex.Message}";
		}

		return null;
	}

}
