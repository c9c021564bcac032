/*
 * Holds a named, colored and sortable set of pickups, plus a separate set of those currently
 * counted as available, which IsAvailable tests.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace CommandItemQueue
{
    internal sealed class PickupGroup
    {
        public readonly List<PickupIndex> Members = new List<PickupIndex>();

        public readonly HashSet<PickupIndex> Available = new HashSet<PickupIndex>();

        public string Key;
        public string DisplayName;
        public Color Color;
        public int SortOrder;

        public bool IsAvailable(PickupIndex pickup)
        {
            return Available.Contains(pickup);
        }
    }
}
