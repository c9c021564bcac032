/*
 * Sorts every pickup in the game's catalog into command categories and supplies their names,
 * descriptions, icons and colours to the rest of the plugin. KeyFor maps a pickup to a key: items
 * become "item:" plus their tier definition's name, equipment becomes "equip:normal",
 * "equip:lunar" or "equip:boss", and anything else becomes "other:" plus the first part of its
 * internal name. Rebuild turns those keys into sorted PickupGroup objects and marks which members
 * can drop in the current run. GetAll triggers it lazily when the groups are invalidated, when the
 * run changes, or after three seconds. LearnFromOptions feeds back pickups that command cubes
 * actually offered; these widen availability and unlock "other:" categories, which are then
 * persisted through the plugin.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using RoR2;
using UnityEngine;

namespace CommandItemQueue
{
    /// <summary>
    /// Organises all pickups (items, equipment and other pickups) into
    /// "command categories" such as Common, Uncommon, Lunar or Void.
    /// </summary>
    internal static class PickupGroups
    {
        // Display names for the known item tiers.
        private static readonly Dictionary<string, string> KnownTierNames = new Dictionary<string, string>
        {
            { "Tier1Def", "Common" },
            { "Tier2Def", "Uncommon" },
            { "Tier3Def", "Legendary" },
            { "BossTierDef", "Boss" },
            { "LunarTierDef", "Lunar" },
            { "VoidTier1Def", "Void Common" },
            { "VoidTier2Def", "Void Uncommon" },
            { "VoidTier3Def", "Void Legendary" },
            { "VoidBossDef", "Void Boss" },
        };

        /// <summary>
        /// A tier's position in this array is its sort order, so Common sorts first (0) and Void
        /// Boss last (8); unknown tiers follow them from 100 upwards.
        /// </summary>
        private static readonly string[] KnownTierOrder =
        {
            "Tier1Def", "Tier2Def", "Tier3Def", "BossTierDef", "LunarTierDef",
            "VoidTier1Def", "VoidTier2Def", "VoidTier3Def", "VoidBossDef",
        };

        private const string ItemPrefix = "item:";
        private const string EquipPrefix = "equip:";
        private const string OtherPrefix = "other:";

        /// <summary>
        /// groups and ordered hold the same PickupGroup objects, keyed for Find and sorted for
        /// display, and they are always cleared and refilled together.
        /// </summary>
        private static readonly Dictionary<string, PickupGroup> groups = new Dictionary<string, PickupGroup>();
        private static readonly List<PickupGroup> ordered = new List<PickupGroup>();
        // "other:" categories are learned from actual command cubes and remembered permanently.
        private static readonly HashSet<string> discoveredOtherKeys = new HashSet<string>();
        /// <summary>
        /// Pickups seen in cubes during the current run, grouped by category key; they count as
        /// available even if the run's own check disagrees, and the set is cleared when the run
        /// changes.
        /// </summary>
        private static readonly Dictionary<string, HashSet<PickupIndex>> seenInCubes = new Dictionary<string, HashSet<PickupIndex>>();
        private static Run lastRun;
        /// <summary>
        /// dirty starts true and lastBuildTime starts far in the past, so the first GetAll always
        /// rebuilds.
        /// </summary>
        private static bool dirty = true;
        private static float lastBuildTime = -999f;

        public static void Invalidate()
        {
            dirty = true;
        }

        public static IReadOnlyList<PickupGroup> GetAll()
        {
            // A rebuild happens on an explicit Invalidate or newly learned offers, on a different
            // Run.instance (including leaving a run), or when more than three unscaled seconds
            // have passed, so availability is refreshed regularly while the window is in use.
            if (dirty || lastRun != Run.instance || Time.unscaledTime - lastBuildTime > 3f)
                Rebuild();
            return ordered;
        }

        public static PickupGroup Find(string key)
        {
            if (key == null) return null;
            // Called only for its side effect of rebuilding the dictionary when it is stale.
            GetAll();
            PickupGroup group;
            groups.TryGetValue(key, out group);
            return group;
        }

        /// <summary>Category key for a pickup index. Null if the pickup cannot be queued.</summary>
        public static string KeyFor(PickupIndex pickupIndex)
        {
            if (!pickupIndex.isValid) return null;
            return KeyFor(PickupCatalog.GetPickupDef(pickupIndex));
        }

        public static string KeyFor(PickupDef def)
        {
            if (def == null) return null;

            // Items are checked before equipment; a hidden item, or one whose tier has no
            // definition, returns null and never belongs to a category.
            if (def.itemIndex != ItemIndex.None)
            {
                ItemDef item = ItemCatalog.GetItemDef(def.itemIndex);
                if (!item || item.hidden)
                    return null;
                var tierDef = ItemTierCatalog.GetItemTierDef(item.tier);
                // Items without a tier definition are not queued.
                return tierDef ? ItemPrefix + tierDef.name : null;
            }

            if (def.equipmentIndex != EquipmentIndex.None)
            {
                EquipmentDef equip = EquipmentCatalog.GetEquipmentDef(def.equipmentIndex);
                if (!equip)
                    return null;
                // Boss takes precedence over lunar when an equipment has both flags.
                if (equip.isBoss) return EquipPrefix + "boss";
                if (equip.isLunar) return EquipPrefix + "lunar";
                return EquipPrefix + "normal";
            }

            // Other pickups are grouped by the first part of their internal name.
            var name = def.internalName ?? "";
            // Example: internal name "A.B.C" gives "other:A"; a name without a dot, or one
            // starting with a dot (dot index 0), is used whole.
            var dot = name.IndexOf('.');
            return OtherPrefix + (dot > 0 ? name.Substring(0, dot) : name);
        }

        public static void LearnFromOptions(IList<PickupIndex> offered)
        {
            if (offered == null) return;
            // A cube of a new run drops the last run's offers before recording its own, even when
            // no GetAll has run in this run yet.
            if (lastRun != Run.instance) Rebuild();
            bool newDiscovery = false;
            foreach (var pickup in offered)
            {
                var key = KeyFor(pickup);
                if (key == null) continue;
                HashSet<PickupIndex> set;
                if (!seenInCubes.TryGetValue(key, out set))
                    seenInCubes[key] = set = new HashSet<PickupIndex>();
                // Only a newly seen pickup marks the groups dirty, so repeated cubes with the same
                // offers do not force rebuilds.
                if (set.Add(pickup)) dirty = true;

                if (key.StartsWith(OtherPrefix, StringComparison.Ordinal))
                {
                    // "other:ItemTier" is still recorded as seen but never becomes a discovered
                    // category; LoadDiscovered filters it out as well.
                    if (key == "other:ItemTier") continue;
                    if (discoveredOtherKeys.Add(key))
                        newDiscovery = true;
                }
            }
            // The config is written only when a new category appears, not after every cube.
            if (newDiscovery)
            {
                dirty = true;
                CommandItemQueuePlugin.Instance?.SaveDiscoveredCategories();
            }
        }

        // ------------------------------------------------------------------ //
        // Runtime categories persistence
        // ------------------------------------------------------------------ //

        public static void LoadDiscovered(string serialized)
        {
            // Loading replaces the set rather than merging into it.
            discoveredOtherKeys.Clear();
            if (string.IsNullOrEmpty(serialized)) return;
            // Example: "other:A;other:B ;x" yields "other:A" and "other:B"; "x" and empty parts
            // lack the prefix and are skipped.
            foreach (var part in serialized.Split(';'))
                if (part.StartsWith(OtherPrefix, StringComparison.Ordinal) && part.Trim() != "other:ItemTier")
                    discoveredOtherKeys.Add(part.Trim());
        }

        public static string SerializeDiscovered()
        {
            // Produces the same ';'-separated form that LoadDiscovered reads.
            return string.Join(";", discoveredOtherKeys);
        }

        private static void Rebuild()
        {
            dirty = false;
            lastBuildTime = Time.unscaledTime;

            // seenInCubes belongs to the run it was collected in; LearnFromOptions relies on this
            // reset to drop the previous run's offers.
            if (lastRun != Run.instance)
            {
                // New run: pickup availability may have changed (expansions, artifacts, dlc).
                seenInCubes.Clear();
                lastRun = Run.instance;
            }

            groups.Clear();
            ordered.Clear();

            foreach (var def in PickupCatalog.allPickups)
            {
                string key;
                // A pickup whose key lookup throws is skipped instead of aborting the whole
                // rebuild.
                try { key = KeyFor(def); } catch { continue; }
                if (key == null) continue;
                // An "other:" category appears only after a cube has offered one of its pickups,
                // in this or an earlier session, because discoveredOtherKeys acts as the gate.
                if (key.StartsWith(OtherPrefix, StringComparison.Ordinal) && !discoveredOtherKeys.Contains(key))
                    continue;
                PickupGroup group;
                if (!groups.TryGetValue(key, out group))
                {
                    // The first catalog pickup of a key supplies the group's colour and tier
                    // information.
                    group = CreateGroup(key, def);
                    if (group == null) continue;
                    groups[key] = group;
                }
                group.Members.Add(def.pickupIndex);
            }

            Run run = Run.instance;
            foreach (var group in groups.Values)
            {
                HashSet<PickupIndex> seen;
                seenInCubes.TryGetValue(group.Key, out seen);
                foreach (var pickup in group.Members)
                {
                    // Every pickup stays in Members; Available receives only those offered in a
                    // cube this run or passing IsAvailableInRun.
                    bool available = (seen != null && seen.Contains(pickup)) || IsAvailableInRun(run, pickup);
                    if (available)
                        group.Available.Add(pickup);
                }
                // Members are sorted by localized display name, ignoring case under the current
                // culture.
                group.Members.Sort((a, b) => string.Compare(DisplayName(a), DisplayName(b), StringComparison.CurrentCultureIgnoreCase));
                ordered.Add(group);
            }

            // Final order: SortOrder first (known tiers 0–8, other item tiers 100 and up,
            // equipment 200–202, other pickups 300), then display name compared ordinally.
            ordered.Sort((a, b) =>
            {
                int cmp = a.SortOrder.CompareTo(b.SortOrder);
                return cmp != 0 ? cmp : string.Compare(a.DisplayName, b.DisplayName, StringComparison.Ordinal);
            });
        }

        /// <summary>
        /// True if the pickup can appear in a command cube right now. Uses the
        /// pickup's transmutation group when there is one, otherwise the run's
        /// availability check.
        /// </summary>
        private static bool IsAvailableInRun(Run run, PickupIndex p)
        {
            // Without a run, for example in menus, every pickup counts as available.
            if (!run) return true;
            try
            {
                // If the pickup has a non-empty transmutation group, membership in that group
                // decides; otherwise Run.IsPickupAvailable decides, and an exception there counts
                // as available.
                var group = PickupTransmutationManager.GetAvailableGroupFromPickupIndex(p);
                if (group != null && group.Length != 0)
                    return Array.IndexOf(group, p) >= 0;
            }
            catch { }
            try { return run.IsPickupAvailable(p); } catch { return true; }
        }

        private static PickupGroup CreateGroup(string key, PickupDef firstMember)
        {
            var group = new PickupGroup { Key = key, Color = firstMember.baseColor };

            if (key.StartsWith(ItemPrefix, StringComparison.Ordinal))
            {
                var itemDef = ItemCatalog.GetItemDef(firstMember.itemIndex);
                var tierDef = itemDef ? ItemTierCatalog.GetItemTierDef(itemDef.tier) : null;
                var token = key.Substring(ItemPrefix.Length);
                // Example: token "Tier2Def" becomes "Uncommon" with SortOrder 1; an unknown
                // "FooTierDef" is prettified to "Foo" and sorted at 100 plus its tier value.
                group.DisplayName = KnownTierNames.TryGetValue(token, out var known) ? known : Prettify(token);
                var knownOrder = Array.IndexOf(KnownTierOrder, token);
                group.SortOrder = knownOrder >= 0 ? knownOrder : 100 + (tierDef ? (int)tierDef.tier : 0);
                if (tierDef)
                {
                    // If the colour lookup fails, the first member's base colour is kept.
                    try { group.Color = ColorCatalog.GetColor(tierDef.colorIndex); }
                    catch { }
                }
            }
            else if (key.StartsWith(EquipPrefix, StringComparison.Ordinal))
            {
                switch (key.Substring(EquipPrefix.Length))
                {
                    case "lunar": group.DisplayName = "Lunar Equipment"; group.SortOrder = 201; break;
                    case "boss": group.DisplayName = "Boss Equipment"; group.SortOrder = 202; break;
                    default: group.DisplayName = "Equipment"; group.SortOrder = 200; break;
                }
            }
            else
            {
                // Example: key "other:MiscPickupIndex" loses every "Index" to give "MiscPickup",
                // which Prettify turns into "Misc Pickup".
                group.DisplayName = Prettify(key.Substring(OtherPrefix.Length).Replace("Index", ""));
                group.SortOrder = 300;
            }

            // An empty name, such as the one from key "other:" built from an empty internal name,
            // falls back to the raw key.
            if (string.IsNullOrEmpty(group.DisplayName)) group.DisplayName = key;
            // Alpha is forced to 1 so the category colour always renders opaque.
            group.Color.a = 1f;
            return group;
        }

        internal static string Prettify(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return raw;
            var pretty = raw;
            // The steps run in order: strip a trailing "Def", strip a trailing "Tier" unless only
            // "Tier" is left, turn underscores into spaces, and insert a space before a capital
            // letter or digit that follows a lowercase letter. Example: "VoidTier1Def" becomes
            // "VoidTier1" and then "Void Tier 1". If nothing remains, as with "Def", the raw input
            // is returned.
            if (pretty.EndsWith("Def", StringComparison.Ordinal))
                pretty = pretty.Substring(0, pretty.Length - 3);
            if (pretty.EndsWith("Tier", StringComparison.Ordinal) && pretty.Length > 4)
                pretty = pretty.Substring(0, pretty.Length - 4);
            pretty = pretty.Replace("_", " ");
            pretty = Regex.Replace(pretty, "(?<=[a-z])(?=[A-Z0-9])", " ").Trim();
            return string.IsNullOrEmpty(pretty) ? raw : pretty;
        }

        private static readonly Dictionary<PickupIndex, string> nameCache = new Dictionary<PickupIndex, string>();
        private static string cachedLanguage;

        public static string DisplayName(PickupIndex p)
        {
            // Names depend on the current language, so the cache is dropped
            // as soon as the language changes.
            string language = Language.currentLanguageName;
            // The cache is keyed by pickup only, so it is emptied whenever the current language
            // name differs from the one the names were cached under.
            if (language != cachedLanguage)
            {
                nameCache.Clear();
                cachedLanguage = language;
            }
            if (nameCache.TryGetValue(p, out var name))
                return name;
            var def = PickupCatalog.GetPickupDef(p);
            // Falls back to the internal name when the translation is empty, and to "?" when the
            // pickup has no definition; the result, "?" included, is cached.
            name = def != null ? Language.GetString(def.nameToken) : "?";
            if (string.IsNullOrEmpty(name) && def != null) name = def.internalName;
            nameCache[p] = name;
            return name;
        }

        /// <summary>
        /// Uses the item's or equipment's descriptionToken; it returns "" for unknown pickups, for
        /// pickups that are neither item nor equipment, and for empty tokens.
        /// </summary>
        public static string LongDescription(PickupIndex p)
        {
            var def = PickupCatalog.GetPickupDef(p);
            if (def == null) return "";
            string token = null;
            if (def.itemIndex != ItemIndex.None)
            {
                var item = ItemCatalog.GetItemDef(def.itemIndex);
                if (item) token = item.descriptionToken;
            }
            else if (def.equipmentIndex != EquipmentIndex.None)
            {
                var equip = EquipmentCatalog.GetEquipmentDef(def.equipmentIndex);
                if (equip) token = equip.descriptionToken;
            }
            return !string.IsNullOrEmpty(token) ? Language.GetString(token) : "";
        }

        /// <summary>
        /// Same lookup as LongDescription, but with the shorter pickupToken.
        /// </summary>
        public static string Description(PickupIndex p)
        {
            var def = PickupCatalog.GetPickupDef(p);
            if (def == null) return "";
            string token = null;
            if (def.itemIndex != ItemIndex.None)
            {
                var item = ItemCatalog.GetItemDef(def.itemIndex);
                if (item) token = item.pickupToken;
            }
            else if (def.equipmentIndex != EquipmentIndex.None)
            {
                var equip = EquipmentCatalog.GetEquipmentDef(def.equipmentIndex);
                if (equip) token = equip.pickupToken;
            }
            return !string.IsNullOrEmpty(token) ? Language.GetString(token) : "";
        }

        // ------------------------------------------------------------------ //
        // Icons
        // ------------------------------------------------------------------ //

        private static readonly Dictionary<PickupIndex, Sprite> loadedIcons = new Dictionary<PickupIndex, Sprite>();
        /// <summary>
        /// Keeps the objects returned by asynchronous icon requests referenced for as long as the
        /// plugin runs.
        /// </summary>
        private static readonly List<object> iconHandles = new List<object>();
        /// <summary>
        /// Both methods are looked up by reflection and are null if PickupDef lacks them, in which
        /// case RequestIcon skips that path; GetIconMethod matches only the overload without
        /// parameters.
        /// </summary>
        private static readonly MethodInfo GetIconAodrMethod = typeof(PickupDef)
            .GetMethod("GetIconAODR", BindingFlags.Public | BindingFlags.Instance);
        private static readonly MethodInfo GetIconMethod = typeof(PickupDef)
            .GetMethod("GetIcon", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
        private static bool loggedIconError;

        /// <summary>
        /// Returns the icon texture, the UV rect of the icon inside it and its
        /// aspect ratio. Requests the icon if it is not loaded yet.
        /// </summary>
        public static bool TryGetIcon(PickupIndex p, out Texture texture, out Rect uv, out float aspect)
        {
            texture = null;
            uv = new Rect(0f, 0f, 1f, 1f);
            aspect = 1f;

            var def = PickupCatalog.GetPickupDef(p);
            if (def == null)
                return false;

            // A cached sprite that has since been destroyed fails Unity's bool check, so it is
            // dropped together with its request time and requested again immediately.
            if (loadedIcons.TryGetValue(p, out var sprite))
            {
                if (sprite) return FromSprite(sprite, out texture, out uv, out aspect);
                loadedIcons.Remove(p);
                requestTimes.Remove(p);
            }

            // Lookup order: loaded sprite, the definition's own sprite, its texture (full UV rect,
            // aspect width divided by height), and finally a request.
            if (def.iconSprite) return FromSprite(def.iconSprite, out texture, out uv, out aspect);
            if (def.iconTexture)
            {
                texture = def.iconTexture;
                aspect = texture.height > 0 ? (float)texture.width / texture.height : 1f;
                return true;
            }

            float lastRequest;
            // Requests are limited to one per pickup every three unscaled seconds; until the icon
            // arrives, callers get false and draw without it.
            if (!requestTimes.TryGetValue(p, out lastRequest) || Time.unscaledTime - lastRequest > 3f)
            {
                requestTimes[p] = Time.unscaledTime;
                RequestIcon(p, def);
            }
            return false;
        }

        private static readonly Dictionary<PickupIndex, float> requestTimes = new Dictionary<PickupIndex, float>();

        private static void RequestIcon(PickupIndex p, PickupDef def)
        {
            try
            {
                if (GetIconMethod != null)
                {
                    // A live sprite from the synchronous GetIcon is stored at once; otherwise the
                    // asynchronous variant is tried.
                    var result = GetIconMethod.Invoke(def, null) as Sprite;
                    if (result != null && result)
                    {
                        loadedIcons[p] = result;
                        return;
                    }
                }

                if (GetIconAodrMethod != null)
                {
                    Action<Sprite> apply = sprite =>
                    {
                        if (sprite) loadedIcons[p] = sprite;
                    };
                    var parameters = GetIconAodrMethod.GetParameters();
                    var args = new object[parameters.Length];
                    // Arguments are filled by position: true first, then the callback that stores
                    // the sprite, with any further parameters left null.
                    if (args.Length > 0) args[0] = true;
                    if (args.Length > 1) args[1] = apply;
                    var handle = GetIconAodrMethod.Invoke(def, args);
                    if (handle != null) iconHandles.Add(handle);
                }
            }
            catch (Exception e)
            {
                // Only the first failure is logged, so missing icons do not produce a warning
                // every three seconds.
                if (!loggedIconError)
                {
                    loggedIconError = true;
                    Log.Warning("Could not load item icons: " + e);
                }
            }
        }

        private static bool FromSprite(Sprite sprite, out Texture texture, out Rect uv, out float aspect)
        {
            texture = sprite.texture;
            uv = new Rect(0f, 0f, 1f, 1f);
            aspect = 1f;
            if (!texture)
                return false;

            try
            {
                // Derive the rect from the extents of the sprite's UVs.
                var uvs = sprite.uv;
                if (uvs != null && uvs.Length > 0)
                {
                    // Min starts at 1 and max at 0, so the UVs tighten the box; a box with no
                    // width or height keeps the full rect. Example: UVs spanning x 0.25–0.5 and y
                    // 0–0.5 on a 512×256 texture give rect (0.25, 0, 0.25, 0.5) and aspect 128/128
                    // = 1.
                    float minX = 1f, minY = 1f, maxX = 0f, maxY = 0f;
                    for (int i = 0; i < uvs.Length; i++)
                    {
                        if (uvs[i].x < minX) minX = uvs[i].x;
                        if (uvs[i].y < minY) minY = uvs[i].y;
                        if (uvs[i].x > maxX) maxX = uvs[i].x;
                        if (uvs[i].y > maxY) maxY = uvs[i].y;
                    }
                    if (maxX > minX && maxY > minY)
                        uv = new Rect(minX, minY, maxX - minX, maxY - minY);
                }

                float w = uv.width * texture.width;
                float h = uv.height * texture.height;
                if (w > 0f && h > 0f) aspect = w / h;
            }
            catch { }
            // Once a texture exists the result is true, even if the UV calculation threw and the
            // full rect with aspect 1 was kept.
            return true;
        }

        public static Color PickupColor(PickupIndex p)
        {
            // Unknown pickups are white; alpha is forced to 1 in every case.
            var def = PickupCatalog.GetPickupDef(p);
            if (def == null)
                return Color.white;
            var color = def.baseColor;
            color.a = 1f;
            return color;
        }
    }
}
