/*
 * Applies a bulk change so that a bound view refreshes once. Each method writes straight into the
 * protected Items list, which raises no per-item events, and then reports Count, the indexer and
 * one Reset. ReplaceAll swaps the contents, AddRange appends, and RemoveRange keeps the unmatched
 * items in their old order.
 */
using System.Collections.ObjectModel;

namespace ChestnyZnakCli;

// ObservableCollection перерисовывает каждую конкретную строку на каждое
// добавление, через notify по одному событию: при 100 000+ пунктах это
// уже минуты зависания на AddRange и повторных загрузках. Эта коллекция
// добавляет/удаляет диапазон и делает одно событие NotifyCollectionChanged
// Reset.
public sealed class BatchObservableCollection<T> : ObservableCollection<T>
{
    public void ReplaceAll(IEnumerable<T> values)
    {
        // Throws before any item is touched if the collection is being changed from inside one of
        // its own change handlers.
        CheckReentrancy();
        Items.Clear();
        foreach (var item in values) Items.Add(item);
        // "Item[]" is the indexer name that bindings watch. Reset tells views to reread
        // everything, because no per-item indices are sent.
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(
            System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
    }

    public void AddRange(IEnumerable<T> values)
    {
        CheckReentrancy();
        foreach (var item in values) Items.Add(item);
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(
            System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
    }

    public void RemoveRange(IEnumerable<T> values)
    {
        CheckReentrancy();
        // Matching uses equality through a hash set, so every equal copy goes. For example, [a, b,
        // a, c] minus {a} leaves [b, c].
        var remove = values.ToHashSet();
        var kept = Items.Where(item => !remove.Contains(item)).ToArray();
        // If nothing matched, no events are raised at all.
        if (kept.Length == Items.Count) return;
        Items.Clear();
        foreach (var item in kept) Items.Add(item);
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(
            System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
    }
}
