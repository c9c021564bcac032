/*
 * Lets the game's item picker resolve itself by submitting an option index through reflection
 * instead of waiting for the player to click. Install patches the controller's display-begin
 * method with a postfix that only queues the controller in a shared static list. Update, called
 * repeatedly from outside, drains that list and hands each controller to Process. ReadOptions
 * turns the controller's private options array into parallel lists of pickups and availability
 * flags, and IndexOfOption looks a pickup up in them. Reflection handles are resolved once and
 * cached in static fields, so everything here is static and shared.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RoR2;

namespace CommandItemQueue
{
    // Picks items for command cubes (and void potentials) without the options UI by submitting the
    // choice directly with SubmitChoice.
    internal static partial class AutoPicker
    {
        /// <summary>
        /// Instance members of either visibility, because every member looked up below is reached
        /// by name and may be private.
        /// </summary>
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        private static readonly FieldInfo OptionsField =
            typeof(PickupPickerController).GetField("options", AnyInstance);

        private static readonly FieldInfo PromptField =
            typeof(PickupPickerController).GetField("networkUIPromptController", AnyInstance);

        private static readonly FieldInfo PanelField =
            typeof(PickupPickerController).GetField("panelInstance", AnyInstance);

        /// <summary>
        /// The explicit parameter list selects the SubmitChoice overload that takes a single int
        /// option index.
        /// </summary>
        private static readonly MethodInfo SubmitChoiceMethod =
            typeof(PickupPickerController).GetMethod(
                "SubmitChoice", AnyInstance, null, new[] { typeof(int) }, null);

        /// <summary>
        /// Controllers whose display has begun but that have not yet been processed; written by the
        /// patch postfix and emptied by Update.
        /// </summary>
        private static readonly List<PickupPickerController> pending = new List<PickupPickerController>();

        /// <summary>
        /// Set by Install when a required member is missing or patching throws.
        /// </summary>
        private static bool disabled;
        /// <summary>
        /// The element type the option fields below were resolved for; they are looked up again
        /// only when the options array's element type changes or the last lookup failed.
        /// </summary>
        private static Type optionType;
        /// <summary>
        /// Resolved for the current optionType: optionPickupField and uniquePickupIndexField are
        /// set together for the nested layout, or optionDirectIndexField alone for the flat layout,
        /// and optionAvailableField may be null.
        /// </summary>
        private static FieldInfo optionPickupField;
        private static FieldInfo uniquePickupIndexField;
        private static FieldInfo optionDirectIndexField;
        private static FieldInfo optionAvailableField;
        /// <summary>
        /// Makes the diagnostic sample of the first three options print once per process, not once
        /// per picker.
        /// </summary>
        private static bool loggedSample;

        /// <summary>
        /// Must run before any picker opens; if the hook, the options field, the prompt field or
        /// SubmitChoice cannot be found, nothing is patched and disabled is set instead.
        /// </summary>
        public static void Install(Harmony harmony)
        {
            try
            {
                var displayBegin = AccessTools.Method(typeof(PickupPickerController), "OnDisplayBegin");
                if (displayBegin == null || OptionsField == null || PromptField == null || SubmitChoiceMethod == null)
                {
                    disabled = true;
                    Log.Error($"Command cube API not found (OnDisplayBegin={displayBegin != null}, " +
                              $"options={OptionsField != null}, prompt={PromptField != null}, " +
                              $"SubmitChoice={SubmitChoiceMethod != null}) - auto picking is disabled.");
                    return;
                }

                // Patched as a postfix, so the game's own display setup has run, and the options
                // array is filled, before the controller is queued.
                harmony.Patch(
                    displayBegin,
                    postfix: new HarmonyMethod(typeof(AutoPicker), nameof(OnDisplayBeginPostfix)));
                Log.Info("Command cube hook installed.");
            }
            catch (Exception e)
            {
                disabled = true;
                Log.Error("Could not patch command cubes, auto picking is disabled: " + e);
            }
        }

        /// <summary>
        /// Harmony passes the patched controller through the parameter named __instance; the Unity
        /// bool check skips destroyed objects and Contains keeps a controller from being queued
        /// twice.
        /// </summary>
        private static void OnDisplayBeginPostfix(PickupPickerController __instance)
        {
            try
            {
                if (__instance && !pending.Contains(__instance))
                {
                    pending.Add(__instance);
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }

        public static void Update()
        {
            if (pending.Count == 0)
            {
                return;
            }

            // Copying and clearing before the loop means a controller queued while Process runs
            // lands in the list for the next Update instead of altering the list being iterated.
            var cubes = pending.ToArray();
            pending.Clear();

            foreach (var picker in cubes)
            {
                // Each controller has its own try block, so one failure is logged and dropped
                // without stopping the rest or being retried.
                try
                {
                    Process(picker);
                }
                catch (Exception e)
                {
                    Log.Error("Auto pick failed: " + e);
                }
            }
        }

        /// <summary>
        /// Returns false with empty lists when the array is missing or empty or has no usable
        /// pickup index; otherwise both lists have one entry per option, in array order, so a list
        /// position is the index SubmitChoice expects.
        /// </summary>
        private static bool ReadOptions(
            PickupPickerController picker, out List<PickupIndex> pickups, out List<bool> available)
        {
            pickups = new List<PickupIndex>();
            available = new List<bool>();

            var array = OptionsField.GetValue(picker) as Array;
            if (array == null || array.Length == 0)
            {
                return false;
            }

            var type = array.GetType().GetElementType();
            if (type != optionType)
            {
                optionType = type;
                // Nested layout first: an option holding a pickup value that in turn holds
                // pickupIndex; if either level is missing, the flat layout with pickupIndex
                // directly on the option is tried.
                optionPickupField = type.GetField("pickup", AnyInstance);
                uniquePickupIndexField = optionPickupField?.FieldType.GetField("pickupIndex", AnyInstance);
                if (uniquePickupIndexField == null)
                {
                    optionPickupField = null;
                }

                optionDirectIndexField = optionPickupField == null
                    ? type.GetField("pickupIndex", AnyInstance)
                    : null;
                optionAvailableField = type.GetField("available", AnyInstance);

                if (optionPickupField == null && optionDirectIndexField == null)
                {
                    Log.Error($"Option type {type} has no pickup index - auto picking cannot work with this game version.");
                    // Clearing optionType makes the next call repeat the lookup instead of reusing
                    // the failed result.
                    optionType = null;
                    return false;
                }

                Log.Info("Reading command options via " +
                         (optionPickupField != null ? "Option.pickup.pickupIndex" : "Option.pickupIndex") + ".");
            }

            for (var i = 0; i < array.Length; i++)
            {
                var option = array.GetValue(i);

                object pickupIndex;
                if (optionPickupField != null)
                {
                    var unique = optionPickupField.GetValue(option);
                    pickupIndex = uniquePickupIndexField.GetValue(unique);
                }
                else
                {
                    pickupIndex = optionDirectIndexField.GetValue(option);
                }

                // A layout without an available field counts every option as available, and a
                // value that is not a PickupIndex is recorded as PickupIndex.none, so the lists
                // stay aligned with the array.
                object isAvailable = optionAvailableField != null ? optionAvailableField.GetValue(option) : true;
                pickups.Add(pickupIndex is PickupIndex p ? p : PickupIndex.none);
                available.Add(isAvailable is bool a ? a : true);
            }

            if (!loggedSample)
            {
                loggedSample = true;
                var sample = new List<string>();
                for (var i = 0; i < Math.Min(3, pickups.Count); i++)
                {
                    var def = PickupCatalog.GetPickupDef(pickups[i]);
                    sample.Add($"{pickups[i].value}={(def != null ? def.internalName : "null")}");
                }

                Log.Info("First command options: " + string.Join(", ", sample));
            }

            return true;
        }

        /// <summary>
        /// Returns the first position whose pickup matches and is available, or -1; for pickups [A,
        /// B, A] with available [false, true, true], a search for A skips position 0 and returns 2.
        /// </summary>
        private static int IndexOfOption(List<PickupIndex> pickups, List<bool> available, PickupIndex pickup)
        {
            for (var i = 0; i < pickups.Count; i++)
            {
                if (pickups[i] == pickup && available[i])
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Matches by case-insensitive name prefix; void potentials qualify only while the
        /// ApplyToVoidPotentials config entry is on.
        /// </summary>
        private static bool IsQueueablePicker(string objectName)
        {
            if (objectName.StartsWith("CommandCube", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return IsVoidPotential(objectName) && CommandItemQueuePlugin.Cfg.ApplyToVoidPotentials.Value;
        }

        private static bool IsVoidPotential(string objectName)
        {
            return objectName.StartsWith("OptionPickup", StringComparison.OrdinalIgnoreCase);
        }
    }
}
