/*
 * Carries the label code items that were queued for printing to event subscribers.
 */
using System;
using System.Collections.Generic;

namespace ChestnyZnakCli;

public sealed class LabelsPrintQueuedEventArgs : EventArgs
{
    public LabelsPrintQueuedEventArgs(IReadOnlyList<LabelCodeItem> items)
    {
        Items = items;
    }

    public IReadOnlyList<LabelCodeItem> Items { get; }
}
