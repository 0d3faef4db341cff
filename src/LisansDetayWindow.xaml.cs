/*
 * Shows license details through LisansDetayViewModel and lets the user act on single terminals
 * from a per-terminal drop-down menu. Each menu click walks back from the MenuItem to its
 * ContextMenu, then to the button the menu was placed on, then to that button's
 * LisansTerminalBilgisi data context. It then runs a view-model command with the terminal's Guid.
 * Changing the description first collects text through a modal TextInputWindow.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SOLRETOR.SLC.Client.UI.ViewModels;
using SOLRETOR.SLC.Client.Shared.Protos;
using ReactiveUI;
using System.Reactive.Disposables;

namespace SOLRETOR.SLC.Client.UI;

public partial class LisansDetayWindow : Window, IViewFor<LisansDetayViewModel>
{
    public LisansDetayWindow(LisansBilgisi lisans, ProtoStream.Generated.LisansClientProtoClient client)
    {
        InitializeComponent();
        ViewModel = new LisansDetayViewModel(lisans, client);
    }

    public LisansDetayViewModel? ViewModel
    {
        get => DataContext as LisansDetayViewModel;
        set => DataContext = value;
    }

    object? IViewFor.ViewModel
    {
        get => ViewModel;
        set => ViewModel = (LisansDetayViewModel?)value;
    }

    private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ClickCount == 1)
        {
            DragMove();
        }
    }
    
    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
    
    // Terminal Menü Handler
    private void TerminalMenuButton_Click(object sender, RoutedEventArgs e)
    {
        // Opens the button's own ContextMenu below it on a left click; the PlacementTarget set
        // here is what the menu handlers later read to find the terminal.
        if (sender is Button button)
        {
            var contextMenu = button.ContextMenu;
            if (contextMenu != null)
            {
                contextMenu.PlacementTarget = button;
                contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                contextMenu.IsOpen = true;
            }
        }
    }
    
    private void TerminalAnahtarSifirla_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem) return;
        // A top-level MenuItem's Parent is its ContextMenu; for any other item the cast gives null
        // and the handler does nothing.
        var contextMenu = menuItem.Parent as ContextMenu;
        if (contextMenu == null) return;
        
        // Each link in the chain is checked, and a missing one ends the handler silently.
        var button = contextMenu.PlacementTarget as Button;
        if (button == null) return;
        
        var terminal = button.DataContext as LisansTerminalBilgisi;
        if (terminal == null) return;
        
        // ReactiveUI's Execute returns an observable, and the Subscribe is what actually runs the
        // command.
        ViewModel?.TerminalAnahtariniSifirlaCommand.Execute(terminal.Guid).Subscribe();
    }
    
    private void TerminalAciklamaDegistir_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem) return;
        var contextMenu = menuItem.Parent as ContextMenu;
        if (contextMenu == null) return;
        
        var button = contextMenu.PlacementTarget as Button;
        if (button == null) return;
        var terminal = button.DataContext as LisansTerminalBilgisi;
        if (terminal == null) return;
        
        // Simple input dialog
        var inputDialog = new TextInputWindow("Terminal Açıklaması", "Açıklama:", terminal.Aciklama, 500);
        // The dialog stays over this window; it is pre-filled with the current description and
        // caps input at 500 characters.
        inputDialog.Owner = this;
        inputDialog.ShowDialog();
        
        // Only a Save click sets Kaydedildi; closing or cancelling sends nothing.
        if (inputDialog.Kaydedildi)
        {
            // The command takes a tuple of the terminal Guid and the new description text.
            ViewModel?.TerminalAciklamaGuncelleCommand.Execute((terminal.Guid, inputDialog.InputValue)).Subscribe();
        }
    }
}
