/*
 * Serves as the main window's code-behind. It starts the view model's BaslatAsync when the window
 * activates and holds off closing until the view model's async disposal has finished. It forwards
 * custom title-bar, card, list and password events to commands on MainViewModel and its Veritabani
 * and DosyaYonetim members. The view model is read from DataContext, which this class never sets,
 * so each handler copes with it being absent.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using SOLRETOR.SLC.Client.UI.Models;
using SOLRETOR.SLC.Client.UI.ViewModels;
using ReactiveUI;

namespace SOLRETOR.SLC.Client.UI;

public partial class MainWindow : Window, IViewFor<MainViewModel>
{
    public MainWindow()
    {
        InitializeComponent();
        
        Closing += OnWindowClosing;
        
        this.WhenActivated(disposables =>
        {
            var vm = ViewModel;
            if (vm != null)
            {
                // FromAsync starts BaslatAsync on subscription; disposing on deactivation detaches
                // from the task, but with no cancellation token it doesn't stop it.
                Observable.FromAsync(() => vm.BaslatAsync())
                    .Subscribe()
                    .DisposeWith(disposables);
            }
        });
    }

    private void OnWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // The first close is cancelled and the handler removed, so the later Close call passes
        // through without coming back here.
        e.Cancel = true;
        Closing -= OnWindowClosing;
        
        // WPF rejects Close while a window is closing, so disposal and the real Close run later
        // from the dispatcher queue.
        Dispatcher.BeginInvoke(new Action(async () =>
        {
            var vm = ViewModel;
            if (vm != null)
            {
                await vm.DisposeAsync();
            }
            // Now that the handler is gone, this Close completes normally.
            Close();
        }), DispatcherPriority.ContextIdle);
    }

    public MainViewModel? ViewModel
    {
        get => DataContext as MainViewModel;
        set => DataContext = value;
    }

    object? IViewFor.ViewModel
    {
        get => ViewModel;
        set => ViewModel = (MainViewModel?)value;
    }
    
    // Pencere davranışları
    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 1)
        {
            DragMove();
        }
    }
    
    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }
    
    private void MaximizeButton_Click(object sender, RoutedEventArgs e)
    {
        // Toggles between maximized and normal; a minimized window goes to maximized.
        WindowState = WindowState == WindowState.Maximized 
            ? WindowState.Normal 
            : WindowState.Maximized;
    }
    
    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
    
    // Port alanı sadece sayı
    private void PortTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Blocks any typed text that has a non-digit, e.g. "8a" is rejected and "80" accepted;
        // empty text passes because All is true for no characters.
        e.Handled = !e.Text.All(char.IsDigit);
    }
    
    // Servis durum kartından yönetim penceresini aç
    private void ServiceCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Execute().Subscribe() runs the command, and its result is ignored.
        ViewModel?.ServisYonetimAc.Execute().Subscribe();
    }
    
    // Port durum kartından port ayarını aç
    private void PortText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        ViewModel?.PortAyariniAc.Execute().Subscribe();
    }
    
    // Yedek listesinde çift tıklama
    private void YedekListesi_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only rows whose DosyaMevcut is true open their folder; other double-clicks do nothing.
        if (YedekListesi.SelectedItem is YedekSatiri yedek && yedek.DosyaMevcut)
        {
            ViewModel?.Veritabani.KlasoruAc.Execute(yedek).Subscribe();
        }
    }
    
    // Veritabanı parolası değişikliği
    private void VeritabaniParolaBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // PasswordBox.Password is not a dependency property and can't be bound, so it is copied by
        // hand on each change.
        if (DataContext is MainViewModel vm && sender is PasswordBox passwordBox)
        {
            vm.Veritabani.Parola = passwordBox.Password;
        }
    }
    
    // Dosya listesinde çift tıklama (klasöre giriş)
    private void DosyaListesi_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only entries with KlasorMu set navigate; double-clicking any other item is ignored.
        if (DosyaListesi.SelectedItem is DosyaBilgisi dosya && dosya.KlasorMu)
        {
            ViewModel?.DosyaYonetim.KlasoreGit.Execute(dosya).Subscribe();
        }
    }
}
