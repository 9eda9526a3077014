using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Dallavel.App.ViewModels;

/// <summary>
/// An <see cref="ObservableCollection{T}"/> with a single-notification bulk replace.
/// <para>
/// The standard collection raises one notification per item added, and the list control does work
/// for each of them; replacing a long transcript that way is slow.
/// </para>
/// </summary>
public sealed class BulkCollection<T> : ObservableCollection<T>
{
    public void Reset(IEnumerable<T> items)
    {
        // Writing to the inner Items list skips the per-item notifications; one Reset at the end
        // replaces them all.
        Items.Clear();
        foreach (var item in items) Items.Add(item);
        // These mirror what the base class raises, so bindings to Count and the indexer refresh
        // too. An empty sequence still notifies, leaving the list empty.
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
