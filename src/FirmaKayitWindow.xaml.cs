/*
 * Hosts a dialog for FirmaKayitViewModel, which it builds from the given client and port. It
 * closes with the success flag the view model emits on CloseWindow, or with false from the
 * title-bar close button. The window disposes the view model once it has closed.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using SOLRETOR.SLC.Client.UI.ViewModels;
using ReactiveUI;

namespace SOLRETOR.SLC.Client.UI;

public partial class FirmaKayitWindow : Window, IViewFor<FirmaKayitViewModel>
{
    public FirmaKayitWindow(ProtoStream.Generated.LisansClientProtoClient client, string port)
    {
        InitializeComponent();
        
        ViewModel = new FirmaKayitViewModel(client, port);

        // The CloseWindow subscription lives only while the window is activated and is dropped
        // with disposables.
        this.WhenActivated(disposables =>
        {
            ViewModel.CloseWindow.Subscribe(basarili =>
            {
                // DialogResult carries the view model's success flag back to the caller of
                // ShowDialog.
                DialogResult = basarili;
                Close();
            }).DisposeWith(disposables);
        });
    }

    public FirmaKayitViewModel? ViewModel
    {
        get => DataContext as FirmaKayitViewModel;
        set => DataContext = value;
    }

    object? IViewFor.ViewModel
    {
        get => ViewModel;
        set => ViewModel = (FirmaKayitViewModel?)value;
    }

    private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Only a single click starts a drag, so double-clicks on the title bar are ignored.
        if (e.ClickCount == 1)
        {
            DragMove();
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Disposed here because this window created the view model.
        ViewModel?.Dispose();
        base.OnClosed(e);
    }
}
