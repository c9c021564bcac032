/*
 * Keeps per-group queues of pickups that rolls hand out in order, and saves or loads them as named
 * builds. Each GroupQueue holds entries of one pickup with a count, and several edits fold a
 * pickup into an adjacent entry of the same pickup instead of adding another. Without repeat,
 * TryTake spends one unit from the first entry the roll offers. With repeat, nothing is spent: a
 * cursor walks the list, handing out each entry Count times, and TakenThisCycle records progress
 * through the current pass. QueueManager creates queues by key on demand and converts them to and
 * from BuildData by pickup internal name.
 */
using System;
using System.Collections.Generic;
using RoR2;

namespace CommandItemQueue;

internal sealed class GroupQueue
{
    public readonly string Key;
    public readonly List<QueueEntry> Entries = new List<QueueEntry>();
    /// <summary>
    /// Setting this field directly, as QueueManager does, skips the trimming that SetRepeat does
    /// when repeat is turned off.
    /// </summary>
    public bool Repeat;
    /// <summary>
    /// Index of the entry the repeat pass is on; Clamp keeps it inside Entries.
    /// </summary>
    public int Cursor;
    /// <summary>
    /// Units already handed out from the entry at Cursor in this pass.
    /// </summary>
    public int UsedAtCursor;

    public GroupQueue(string key) { Key = key; }

    public int TotalCount
    {
        get
        {
            int sum = 0;
            foreach (QueueEntry entry in Entries) sum += entry.Count;
            return sum;
        }
    }

    public int CountOf(PickupIndex pickup)
    {
        int sum = 0;
        foreach (QueueEntry entry in Entries)
            if (entry.Pickup == pickup) sum += entry.Count;
        return sum;
    }

    public void Add(PickupIndex pickup, int amount = 1)
    {
        if (amount <= 0) return;
        // Only the last entry is merged into, so [A×2] plus A gives [A×3], but [A, B] plus A gives
        // [A, B, A].
        if (Entries.Count > 0 && Entries[Entries.Count - 1].Pickup == pickup)
            Entries[Entries.Count - 1].Count += amount;
        else
            Entries.Add(new QueueEntry(pickup, amount));
        Clamp();
    }

    public void RemoveOne(PickupIndex pickup)
    {
        // Searching from the end takes the unit from the latest entry of that pickup.
        for (int i = Entries.Count - 1; i >= 0; i--)
        {
            if (Entries[i].Pickup == pickup) { ChangeEntry(i, -1); return; }
        }
    }

    public void RemoveAllOf(PickupIndex pickup)
    {
        // Walking backwards keeps RemoveAt from shifting entries that are not yet visited.
        for (int i = Entries.Count - 1; i >= 0; i--)
            if (Entries[i].Pickup == pickup) RemoveEntry(i);
    }

    public void ChangeEntry(int index, int delta)
    {
        if (index < 0 || index >= Entries.Count) return;
        Entries[index].Count += delta;
        // A count that drops to zero or below removes the entry, which also adjusts the cursor.
        if (Entries[index].Count <= 0) { RemoveEntry(index); return; }
        Clamp();
    }

    public void RemoveEntry(int index)
    {
        if (index < 0 || index >= Entries.Count) return;
        Entries.RemoveAt(index);
        // A removal before the cursor shifts its entry down one. At the cursor, the next entry
        // slides into its place, so its use count restarts.
        if (index < Cursor) Cursor--;
        else if (index == Cursor) UsedAtCursor = 0;
        Clamp();
    }

    public void Move(int index, int direction)
    {
        int other = index + direction;
        if (index < 0 || index >= Entries.Count || other < 0 || other >= Entries.Count) return;
        QueueEntry tmp = Entries[index]; Entries[index] = Entries[other]; Entries[other] = tmp;
        // The cursor follows the entry it was on, before merging can shift it again.
        if (Cursor == index) Cursor = other; else if (Cursor == other) Cursor = index;
        MergeNeighbours();
        Clamp();
    }

    // Moves an entry to an insertion gap: 0 = first, Entries.Count = last.
    public void MoveTo(int from, int insertIndex)
    {
        if (from < 0 || from >= Entries.Count) return;
        insertIndex = Math.Max(0, Math.Min(insertIndex, Entries.Count));
        // Gaps on either side of the entry leave the order unchanged.
        if (insertIndex == from || insertIndex == from + 1) return;
        QueueEntry entry = Entries[from];
        Entries.RemoveAt(from);
        // After removal, gaps past the old spot shift down: moving A from 0 to gap 3 in [A, B, C]
        // gives [B, C, A].
        if (insertIndex > from) insertIndex--;
        Entries.Insert(insertIndex, entry);
        MergeNeighbours();
        // Unlike Move, the cursor is not tracked but restarted with a fresh pass.
        ResetCursor();
    }

    // Inserts (or enlarges) an entry at a gap: 0 = front, Entries.Count = end.
    public void Insert(int insertIndex, PickupIndex pickup, int amount = 1)
    {
        if (amount <= 0) return;
        insertIndex = Math.Max(0, Math.Min(insertIndex, Entries.Count));
        // The entry object, not its index, is kept so the cursor can be found again after the list
        // shifts.
        QueueEntry current = Entries.Count > 0 ? Entries[Cursor] : null;
        // Enlarging the entry before the gap is tried first, then the one after it.
        if (insertIndex > 0 && Entries[insertIndex - 1].Pickup == pickup)
            Entries[insertIndex - 1].Count += amount;
        else if (insertIndex < Entries.Count && Entries[insertIndex].Pickup == pickup)
            Entries[insertIndex].Count += amount;
        else
            Entries.Insert(insertIndex, new QueueEntry(pickup, amount));
        RestoreCursor(current);
    }

    private void RestoreCursor(QueueEntry current)
    {
        int index = current != null ? Entries.IndexOf(current) : -1;
        // With no previous entry, as when the list was empty, the pass restarts at the front.
        if (index < 0) { Cursor = 0; UsedAtCursor = 0; }
        else Cursor = index;
        Clamp();
    }

    public void Clear()
    {
        Entries.Clear();
        Cursor = 0;
        UsedAtCursor = 0;
    }

    public void ResetCursor()
    {
        Cursor = 0;
        UsedAtCursor = 0;
        ResetCycle();
    }

    private void ResetCycle()
    {
        foreach (QueueEntry entry in Entries) entry.TakenThisCycle = 0;
    }

    // Leaving repeat removes the part of each entry already taken this cycle.
    public void SetRepeat(bool repeat)
    {
        // An unchanged flag returns early, so pass progress is kept.
        if (Repeat == repeat) return;
        if (Repeat && !repeat)
        {
            for (int i = Entries.Count - 1; i >= 0; i--)
            {
                QueueEntry entry = Entries[i];
                // Units taken this pass become spent: an entry of 3 with 2 taken keeps 1.
                int trim = Math.Min(entry.TakenThisCycle, entry.Count);
                entry.Count -= trim;
                if (entry.Count <= 0) Entries.RemoveAt(i);
            }
            MergeNeighbours();
        }
        Repeat = repeat;
        ResetCursor();
    }

    private void MergeNeighbours()
    {
        // Going backwards lets a run of three equal entries collapse fully into the first.
        for (int i = Entries.Count - 1; i > 0; i--)
        {
            if (Entries[i].Pickup != Entries[i - 1].Pickup) continue;
            Entries[i - 1].Count += Entries[i].Count;
            Entries[i - 1].TakenThisCycle += Entries[i].TakenThisCycle;
            Entries.RemoveAt(i);
            // A cursor on the removed entry lands on the entry it merged into.
            if (Cursor >= i) Cursor = Math.Max(0, Cursor - 1);
        }
    }

    private void Clamp()
    {
        if (Entries.Count == 0) { Cursor = 0; UsedAtCursor = 0; return; }
        // An out-of-range cursor restarts the whole pass.
        if (Cursor < 0 || Cursor >= Entries.Count) { Cursor = 0; UsedAtCursor = 0; ResetCycle(); }
        // A use count no smaller than a shrunken entry restarts that entry.
        if (UsedAtCursor >= Entries[Cursor].Count) UsedAtCursor = 0;
    }

    // The entry that the next roll would present (for showing it without
    // consuming it), honouring the repeat cursor.
    public int PeekNextIndex(Func<PickupIndex, bool> isAvailable)
    {
        if (Entries.Count == 0) return -1;
        // This matches TryTake, which scans from the front when repeat is off. A null check counts
        // every entry as available.
        int start = Repeat ? Cursor : 0;
        for (int step = 0; step < Entries.Count; step++)
        {
            int i = (start + step) % Entries.Count;
            if (isAvailable == null || isAvailable(Entries[i].Pickup)) return i;
        }
        return -1;
    }

    // Finds the entry to deliver this roll. Returns its option index and the
    // pickup it held.
    public bool TryTake(Func<PickupIndex, int> optionIndexOf, out int optionIndex, out PickupIndex taken)
    {
        optionIndex = -1;
        taken = PickupIndex.none;
        if (Entries.Count == 0) return false;

        if (!Repeat)
        {
            for (int i = 0; i < Entries.Count; i++)
            {
                // A negative option means this roll does not offer the pickup, so the entry is
                // skipped and not spent.
                int option = optionIndexOf(Entries[i].Pickup);
                if (option >= 0)
                {
                    optionIndex = option;
                    taken = Entries[i].Pickup;
                    ChangeEntry(i, -1);
                    return true;
                }
            }
            return false;
        }

        // Clamp first so Cursor indexes a real entry.
        Clamp();
        for (int step = 0; step < Entries.Count; step++)
        {
            int i = (Cursor + step) % Entries.Count;
            int option = optionIndexOf(Entries[i].Pickup);
            if (option < 0) continue;
            // For [A×2, B×1] with the cursor on B, if only A is offered, i = 0 is below the
            // cursor, so a new pass begins.
            if (i < Cursor) ResetCycle(); // wrapped past the end of the list
            // Jumping ahead drops the partial use count of the skipped cursor entry.
            if (i != Cursor) { Cursor = i; UsedAtCursor = 0; }
            optionIndex = option;
            taken = Entries[i].Pickup;
            UsedAtCursor++;
            Entries[i].TakenThisCycle++;
            // For A×2, the first take sets UsedAtCursor to 1, and the second reaches 2 and
            // advances the cursor.
            if (UsedAtCursor >= Entries[i].Count)
            {
                Cursor = (Cursor + 1) % Entries.Count;
                UsedAtCursor = 0;
                if (Cursor == 0) ResetCycle();
            }
            return true;
        }
        return false;
    }
}

internal sealed class QueueManager
{
    private readonly Dictionary<string, GroupQueue> queues = new Dictionary<string, GroupQueue>();

    public void ResetRepeat()
    {
        // Setting the field directly leaves counts untrimmed, unlike SetRepeat(false).
        foreach (GroupQueue queue in queues.Values) { queue.Repeat = false; queue.ResetCursor(); }
    }

    public GroupQueue Get(string key)
    {
        // Get creates an empty queue on first use, while TryGet never creates one and returns null
        // for a null key.
        if (!queues.TryGetValue(key, out GroupQueue queue)) queues[key] = queue = new GroupQueue(key);
        return queue;
    }

    public GroupQueue TryGet(string key)
    {
        return key != null && queues.TryGetValue(key, out GroupQueue queue) ? queue : null;
    }

    public int TotalQueued
    {
        get
        {
            int sum = 0;
            foreach (GroupQueue queue in queues.Values) sum += queue.TotalCount;
            return sum;
        }
    }

    public void ClearAll()
    {
        foreach (GroupQueue queue in queues.Values) queue.Clear();
    }

    public void ResetCursors()
    {
        foreach (GroupQueue queue in queues.Values) queue.ResetCursor();
    }

    public BuildData Snapshot(string name)
    {
        BuildData build = new BuildData { Name = name, Created = DateTime.Now };
        foreach (GroupQueue queue in queues.Values)
        {
            // Repeat flags are saved even for empty queues, which otherwise are left out of the
            // build.
            if (queue.Repeat) build.RepeatKeys.Add(queue.Key);
            if (queue.Entries.Count == 0) continue;
            List<BuildEntry> entries = new List<BuildEntry>();
            foreach (QueueEntry entry in queue.Entries)
            {
                PickupDef def = PickupCatalog.GetPickupDef(entry.Pickup);
                // Full counts are saved, not what remains of a pass. Pickups without a definition
                // are dropped.
                if (def != null) entries.Add(new BuildEntry { InternalName = def.internalName, Count = entry.Count });
            }
            build.Queues[queue.Key] = entries;
        }
        return build;
    }

    // Returns how many entries could not be resolved to a pickup. Without replace, the build is
    // added onto the current queues.
    public int Apply(BuildData build, bool replace = true)
    {
        // Without replace, Add appends to existing queues and merges with a matching last entry.
        if (replace) ClearAll();
        int missing = 0;
        foreach (KeyValuePair<string, List<BuildEntry>> pair in build.Queues)
        {
            foreach (BuildEntry entry in pair.Value)
            {
                PickupIndex pickup = PickupCatalog.FindPickupIndex(entry.InternalName);
                // The queue is chosen by the pickup's current group key, not the saved key.
                // Unknown names or ungrouped pickups are counted as missing.
                string key = pickup.isValid ? PickupGroups.KeyFor(pickup) : null;
                if (key == null) { missing++; continue; }
                Get(key).Add(pickup, entry.Count);
            }
        }
        // Repeat flags from the build replace all current ones, even when appending.
        ResetRepeat();
        // Get creates a queue for every repeat key, even one with no entries.
        foreach (string key in build.RepeatKeys) Get(key).Repeat = true;
        ResetCursors();
        if (missing > 0)
            Log.Warning($"Build '{build.Name}': {missing} entries could not be found and were skipped.");
        return missing;
    }
}
