/*
 * Wraps ServisYonetimViewModel in a dialog that returns the chosen ServisBilgisi. When the view
 * model emits on CloseWindow, the value goes into SeciliServis, and DialogResult is true only if
 * that value isn't null. The title-bar close button ends the dialog with false and leaves
 * SeciliServis null.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using SOLRETOR.SLC.Client.UI.ViewModels;
using SOLRETOR.SLC.Client.Shared.Protos;
using ReactiveUI;

namespace SOLRETOR.SLC.Client.UI;

public partial class ServisYonetimWindow : Window, IViewFor<ServisYonetimViewModel>
{
    /// <summary>
    /// Read by the caller after ShowDialog; it is set only through CloseWindow.
    /// </summary>
    public ServisBilgisi? SeciliServis { get; private set; }
    
    public ServisYonetimWindow(ProtoStream.Generated.LisansClientProtoClient client)
    {
        InitializeComponent();
        
        ViewModel = new ServisYonetimViewModel(client);

        this.WhenActivated(disposables =>
        {
            ViewModel.CloseWindow.Subscribe(servis =>
            {
                SeciliServis = servis;
                // A null emission counts as a cancel and gives DialogResult false.
                DialogResult = servis != null;
                Close();
            }).DisposeWith(disposables);
        });
    }

    public ServisYonetimViewModel? ViewModel
    {
        get => DataContext as ServisYonetimViewModel;
        set => DataContext = value;
    }

    object? IViewFor.ViewModel
    {
        get => ViewModel;
        set => ViewModel = (ServisYonetimViewModel?)value;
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
}
