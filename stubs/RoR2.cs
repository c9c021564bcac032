// Stand-in for the game's own types (RoR2): pickups, items, equipment, tiers, colours, language,
// runs, artifacts, the local user and the command picker. The catalogs hold nothing until the host
// fills them from its content data.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RoR2.UI;
using UnityEngine;

namespace RoR2
{
    public struct PickupIndex : IEquatable<PickupIndex>
    {
        public readonly int value;

        public PickupIndex(int value) { this.value = value; }

        public static readonly PickupIndex none = new PickupIndex(-1);
        public bool isValid => value >= 0 && value < PickupCatalog.entries.Count;

        public bool Equals(PickupIndex other) => value == other.value;
        public override bool Equals(object obj) => obj is PickupIndex other && Equals(other);
        public override int GetHashCode() => value;
        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;
    }

    public enum ItemIndex { None = -1 }
    public enum EquipmentIndex { None = -1 }
    // Tier numbers come from the content, in the order the tiers are declared.
    public enum ItemTier { }

    public class PickupDef
    {
        public string internalName;
        public string nameToken;
        public PickupIndex pickupIndex;
        public ItemIndex itemIndex = ItemIndex.None;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public Color baseColor;
        public Sprite iconSprite;
        public Texture iconTexture;
    }

    public static class PickupCatalog
    {
        internal static readonly List<PickupDef> entries = new List<PickupDef>();

        public static IEnumerable<PickupDef> allPickups => entries;

        public static PickupDef GetPickupDef(PickupIndex index) => index.isValid ? entries[index.value] : null;

        public static PickupIndex FindPickupIndex(string internalName)
        {
            var def = entries.Find(d => d.internalName == internalName);
            return def != null ? def.pickupIndex : PickupIndex.none;
        }

        // Adds a pickup and gives it the next index.
        public static PickupDef Add(PickupDef def)
        {
            // The game's pickup catalog has no public Add and is built once at startup; here the
            // host fills it one entry at a time through this method.
            def.pickupIndex = new PickupIndex(entries.Count);
            entries.Add(def);
            return def;
        }
    }

    public class ItemDef : ScriptableObject
    {
        public ItemTier tier;
        public bool hidden;
        public string nameToken, pickupToken, descriptionToken;
    }

    public static class ItemCatalog
    {
        public static readonly List<ItemDef> itemDefs = new List<ItemDef>();

        public static ItemDef GetItemDef(ItemIndex index) => index >= 0 && (int)index < itemDefs.Count ? itemDefs[(int)index] : null;
    }

    public class ItemTierDef : ScriptableObject
    {
        public ItemTier tier;
        public ColorCatalog.ColorIndex colorIndex;
    }

    public static class ItemTierCatalog
    {
        public static readonly List<ItemTierDef> itemTierDefs = new List<ItemTierDef>();

        public static ItemTierDef GetItemTierDef(ItemTier tier) => itemTierDefs.Find(t => t.tier == tier);
    }

    public static class ColorCatalog
    {
        public enum ColorIndex { }

        public static readonly List<Color> colors = new List<Color>();

        public static Color GetColor(ColorIndex index) => colors[(int)index];
    }

    public class EquipmentDef : ScriptableObject
    {
        public bool isBoss, isLunar;
        public string nameToken, pickupToken, descriptionToken;
    }

    public static class EquipmentCatalog
    {
        public static readonly List<EquipmentDef> equipmentDefs = new List<EquipmentDef>();

        public static EquipmentDef GetEquipmentDef(EquipmentIndex index) => index >= 0 && (int)index < equipmentDefs.Count ? equipmentDefs[(int)index] : null;
    }

    public static class PickupTransmutationManager
    {
        // The pickups of the same item tier, or of the same kind of equipment, that the current
        // run offers; null for other pickups or outside a run.
        public static PickupIndex[] GetAvailableGroupFromPickupIndex(PickupIndex index)
        {
            var def = PickupCatalog.GetPickupDef(index);
            if (def == null || !Run.instance) return null;
            string GroupOf(PickupDef d)
            {
                if (d.itemIndex != ItemIndex.None) return "item " + (int)ItemCatalog.GetItemDef(d.itemIndex).tier;
                var equipment = EquipmentCatalog.GetEquipmentDef(d.equipmentIndex);
                return equipment ? $"equipment {equipment.isLunar} {equipment.isBoss}" : null;
            }
            var group = GroupOf(def);
            if (group == null) return null;
            return PickupCatalog.entries.Where(d => GroupOf(d) == group && Run.instance.IsPickupAvailable(d.pickupIndex))
                .Select(d => d.pickupIndex).ToArray();
        }
    }

    public static class Language
    {
        public static string currentLanguageName = "en";
        public static readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        public static string GetString(string token) => token != null && strings.TryGetValue(token, out var text) ? text : token;
    }

    public static class RoR2Application
    {
        public static event Action onLoad;

        public static void FireOnLoad() => onLoad?.Invoke();
    }

    public class Run : MonoBehaviour
    {
        public static Run instance;
        public static event Action<Run> onRunStartGlobal;
        public static event Action<Run> onRunDestroyGlobal;

        // Pickups this run never offers.
        public readonly HashSet<PickupIndex> unavailablePickups = new HashSet<PickupIndex>();

        public void Start()
        {
            instance = this;
            onRunStartGlobal?.Invoke(this);
        }

        public void OnDestroy()
        {
            if (instance == this) instance = null;
            onRunDestroyGlobal?.Invoke(this);
        }

        public bool IsPickupAvailable(PickupIndex index) => index.isValid && !unavailablePickups.Contains(index);
    }

    public class ArtifactDef : ScriptableObject { }

    public static class ArtifactCatalog
    {
        public static readonly List<ArtifactDef> artifactDefs = new List<ArtifactDef>();

        public static ArtifactDef FindArtifactDef(string name) => artifactDefs.Find(a => a.name == name);
    }

    public class RunArtifactManager : MonoBehaviour
    {
        public static RunArtifactManager instance;
        public readonly HashSet<ArtifactDef> enabledArtifacts = new HashSet<ArtifactDef>();

        public bool IsArtifactEnabled(ArtifactDef artifact) => enabledArtifacts.Contains(artifact);
    }

    public class CharacterBody : MonoBehaviour
    {
        public string displayName;

        public string GetDisplayName() => displayName;
    }

    public class LocalUser
    {
        public MPEventSystem eventSystem;
        public CharacterBody cachedBody;
    }

    public static class LocalUserManager
    {
        public static readonly List<LocalUser> localUsers = new List<LocalUser>();

        public static LocalUser GetFirstLocalUser() => localUsers.Count > 0 ? localUsers[0] : null;
    }

    public class NetworkUIPromptController : MonoBehaviour { }

    public class PickupPickerController : MonoBehaviour
    {
        public struct Option
        {
            public PickupIndex pickupIndex;
            public bool available;
        }

        public Option[] options = Array.Empty<Option>();
        public NetworkUIPromptController networkUIPromptController;
        private GameObject panelInstance;

        // What the player was given, once a choice was submitted.
        public PickupIndex chosen = PickupIndex.none;

        public bool panelOpen => panelInstance;

        // Shows the choice panel to the local user. Not inlined, so a Harmony patch always runs.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDisplayBegin()
        {
            // Only an empty GameObject stands for the panel here; the game's method is given the
            // local user and builds the panel from the controller's panel prefab.
            panelInstance = new GameObject(name + " panel");
        }

        public void SubmitChoice(int choiceIndex)
        {
            // The choice is applied on the spot; in the game a submitted choice goes to the server
            // through the network prompt.
            if (choiceIndex < 0 || choiceIndex >= options.Length || !options[choiceIndex].available) return;
            chosen = options[choiceIndex].pickupIndex;
            Destroy(panelInstance);
            Destroy(networkUIPromptController);
        }
    }
}
