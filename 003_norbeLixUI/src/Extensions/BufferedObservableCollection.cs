/*
 * Lets callers add many items without one notification per item: Add skips events while
 * SuppressNotifications is true, and turning it back off raises one Reset.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace norbeLix.UI.Extensions;

public class BufferedObservableCollection<T> : ObservableCollection<T>
{
    private bool _suppressNotifications;
    public bool SuppressNotifications
    {
        get
        {
            return _suppressNotifications;
        }
        set
        {
            // Repeating the same value does nothing, so a second false sends no extra Reset.
            if (_suppressNotifications == value)
            {
                return;
            }
            _suppressNotifications = value;
            // Re-enabling raises one Reset, with Count and the indexer, that covers every item
            // added while suppressed.
            if (!_suppressNotifications)
            {
                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
                this.OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
                this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }
    }

    /// <summary>
    /// Hides the base Add, so only calls made through this type are buffered. Insert, Remove, and
    /// Add through an ObservableCollection&lt;T&gt; reference still notify.
    /// </summary>
    public new void Add(T item)
    {
        if (this.SuppressNotifications)
        {
            base.Items.Add(item);
        }
        else
        {
            base.Add(item);
        }
    }
}
