// Stands in for ReactiveUI's WPF package, which is not served here. ReactiveUI creates this class
// by name (ReactiveUI.Wpf.Registrations in the assembly ReactiveUI.Wpf) when it first starts.
using System.Reactive.Concurrency;
using System.Windows;
using System.Windows.Threading;
using Splat;

namespace ReactiveUI.Wpf;

public class Registrations : IWantsToRegisterStuff
{
    public void Register(Action<Func<object>, Type> registerFunction)
    {
        registerFunction(() => new ActivationForViewFetcher(), typeof(IActivationForViewFetcher));

        // A test runner keeps its own scheduler; the tests run where WPF can't load.
        if (!ModeDetector.InUnitTestRunner())
            RxApp.MainThreadScheduler = new WaitForDispatcherScheduler(DispatcherZamanlayicisi);
    }

    /// <summary>
    /// The WPF dispatcher's scheduler; until the application exists, WaitForDispatcherScheduler
    /// runs work on the current thread and asks again.
    /// </summary>
    private static IScheduler DispatcherZamanlayicisi()
    {
        var dispatcher = Application.Current?.Dispatcher
            ?? throw new InvalidOperationException("WPF dispatcher henüz yok.");
        return new SynchronizationContextScheduler(new DispatcherSynchronizationContext(dispatcher));
    }
}
