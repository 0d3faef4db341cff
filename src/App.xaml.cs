/*
 * Allows only one running copy of the client by taking a named mutex at startup and keeping it
 * until exit. It also switches the application between a dark and a light theme by swapping the
 * merged resource dictionary on request.
 */
using System;
using System.Threading;
using System.Windows;

namespace SOLRETOR.SLC.Client.UI;

public partial class App : Application
{
    /// <summary>
    /// Kept in a static field so the handle stays open, and ownership held, until OnExit disposes
    /// it.
    /// </summary>
    private static Mutex? _mutex;
    
    /// <summary>
    /// Both theme dictionaries are built once and reused on every toggle.
    /// </summary>
    private static readonly ResourceDictionary DarkTheme = new()
    {
        Source = new Uri("Themes/DarkTheme.xaml", UriKind.Relative)
    };

    private static readonly ResourceDictionary LightTheme = new()
    {
        Source = new Uri("Themes/LightTheme.xaml", UriKind.Relative)
    };

    /// <summary>
    /// False means TemaDegistir treats the dark dictionary as the current one.
    /// </summary>
    public static bool IsLightTheme { get; private set; } = false;

    protected override void OnStartup(StartupEventArgs e)
    {
        // initiallyOwned is true, so the first process creates and owns the mutex; createdNew is
        // false when another process already made it.
        _mutex = new Mutex(true, "SOLRETOR.SLC.Client.UI", out var createdNew);
        
        if (!createdNew)
        {
            // Zaten çalışan bir instance var
            _mutex.Dispose();
            // Cleared so OnExit, which still runs after Shutdown, finds nothing to dispose.
            _mutex = null;
            
            MessageBox.Show(
                "SOLRETOR SLC uygulaması zaten çalışıyor.", 
                "SOLRETOR SLC",
                MessageBoxButton.OK, 
                MessageBoxImage.Information
            );
            
            // Returning before base.OnStartup skips raising the Startup event for this second
            // copy.
            Current.Shutdown();
            return;
        }

        base.OnStartup(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _mutex?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Flips the flag, clears every merged dictionary of the application resources and adds the
    /// chosen theme, so the theme must be the only merged dictionary.
    /// </summary>
    public static void TemaDegistir()
    {
        IsLightTheme = !IsLightTheme;
        var mergedDictionaries = Current.Resources.MergedDictionaries;
        mergedDictionaries.Clear();
        mergedDictionaries.Add(IsLightTheme ? LightTheme : DarkTheme);
    }
}
