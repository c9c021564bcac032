using System.Collections.Generic;
using RoR2;

namespace CommandItemQueue
{
    internal static partial class AutoPicker
    {
        /// <summary>
        /// Submits the next queued entry that the picker offers. With nothing queued or offered,
        /// nothing is submitted and the chooser stays open for the player.
        /// </summary>
        private static void Process(PickupPickerController picker)
        {
            // The picker or its prompt may be gone by the time Update runs.
            if (disabled || !picker || !IsQueueablePicker(picker.gameObject.name)) return;
            if (!(PromptField.GetValue(picker) as UnityEngine.Object)) return;
            if (!ReadOptions(picker, out var pickups, out var available)) return;
            // Offered pickups count as available, and new "other:" categories are found here,
            // also when the manual pick key skips the queue.
            PickupGroups.LearnFromOptions(pickups);
            if (CommandItemQueuePlugin.Cfg.ManualPickKey.Value.IsPressed())
            {
                Log.Info("Manual pick key held - the queue is skipped for this cube.");
                return;
            }

            var queues = CommandItemQueuePlugin.Instance.Queues;
            var tried = new HashSet<string>();
            foreach (var offered in pickups)
            {
                // Each category of the offered pickups is asked once, in option order.
                var key = PickupGroups.KeyFor(offered);
                if (key == null || !tried.Add(key)) continue;
                var queue = queues.TryGet(key);
                if (queue == null || !queue.TryTake(p => IndexOfOption(pickups, available, p), out var option, out var taken)) continue;

                SubmitChoiceMethod.Invoke(picker, new object[] { option });
                // Closes the chooser, so it does not stay on screen.
                var panel = PanelField?.GetValue(picker) as UnityEngine.Object;
                if (panel) UnityEngine.Object.Destroy(panel);
                Log.Info($"Picked {PickupGroups.DisplayName(taken)} from the {key} queue.");
                return;
            }
        }
    }
}
