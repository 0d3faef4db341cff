// Stands in for ReactiveUI's WPF package, which is not served here: view activation for WPF
// elements, so that WhenActivated on a window runs its block once the window is loaded.
using System.Reactive.Linq;
using System.Windows;

namespace ReactiveUI.Wpf;

public class ActivationForViewFetcher : IActivationForViewFetcher
{
    public int GetAffinityForView(Type view) => typeof(FrameworkElement).IsAssignableFrom(view) ? 10 : 0;

    /// <summary>True on Loaded, false on Unloaded, starting from the element's current state.</summary>
    public IObservable<bool> GetActivationForView(IActivatableView view)
    {
        if (view is not FrameworkElement element)
            return Observable.Return(false);

        var yuklendi = Observable.FromEvent<RoutedEventHandler, bool>(
            yayinla => (_, _) => yayinla(true), h => element.Loaded += h, h => element.Loaded -= h);
        var kaldirildi = Observable.FromEvent<RoutedEventHandler, bool>(
            yayinla => (_, _) => yayinla(false), h => element.Unloaded += h, h => element.Unloaded -= h);

        return yuklendi.Merge(kaldirildi).StartWith(element.IsLoaded).DistinctUntilChanged();
    }
}
