/*
 * Holds one queued pickup, how many of it are wanted, and how many have been taken in the current
 * cycle.
 */
using RoR2;

namespace CommandItemQueue
{
    /// <summary>
    /// One slot of the queue.
    /// </summary>
    internal sealed class QueueEntry
    {
        public PickupIndex Pickup;
        public int Count;
        public int TakenThisCycle;

        public QueueEntry(PickupIndex pickup, int count)
        {
            Pickup = pickup;
            Count = count;
        }
    }
}
