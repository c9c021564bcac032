// Part of the host standing in for the game: fills the game's catalogs and language strings from a
// catalog text file (see catalog.txt for the format).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;

namespace Game
{
    public static class Content
    {
        // Pickups that runs never offer.
        public static readonly List<PickupIndex> Unavailable = new List<PickupIndex>();
        // Tier name -> tier, for the cube command.
        public static readonly Dictionary<string, ItemTier> Tiers = new Dictionary<string, ItemTier>(StringComparer.OrdinalIgnoreCase);

        public static void Load(string path)
        {
            // The catalogs are the game's for the whole process; they are filled once.
            if (PickupCatalog.allPickups.Any()) return;
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var f = line.Split('|');
                for (var i = 0; i < f.Length; i++) f[i] = f[i].Trim();
                switch (f[0])
                {
                    case "tier": AddTier(f[1], ParseColor(f[2])); break;
                    case "item": AddItem(f); break;
                    case "equipment": AddEquipment(f); break;
                    case "pickup":
                        PickupCatalog.Add(new PickupDef { internalName = f[1], baseColor = ParseColor(f[2]), nameToken = Token(f[1], "NAME", f[3]) });
                        break;
                    case "artifact": ArtifactCatalog.artifactDefs.Add(new ArtifactDef { name = f[1] }); break;
                    default: throw new FormatException("Unknown catalog line: " + line);
                }
            }
        }

        private static void AddTier(string name, Color color)
        {
            ColorCatalog.colors.Add(color);
            // Tier numbers come only from the order the tier lines appear, starting at 0; the
            // game's ItemTier enum has fixed named values instead.
            var tier = (ItemTier)ItemTierCatalog.itemTierDefs.Count;
            ItemTierCatalog.itemTierDefs.Add(new ItemTierDef { name = name, tier = tier, colorIndex = (ColorCatalog.ColorIndex)(ColorCatalog.colors.Count - 1) });
            Tiers[name] = tier;
        }

        // item | internal name | tier | flags | name | pickup text | description
        private static void AddItem(string[] f)
        {
            var tier = Tiers[f[2]];
            var item = new ItemDef
            {
                name = f[1], tier = tier, hidden = f[3].Contains("hidden"),
                nameToken = Token(f[1], "NAME", f[4]), pickupToken = Token(f[1], "PICKUP", f[5]), descriptionToken = Token(f[1], "DESC", f[6])
            };
            ItemCatalog.itemDefs.Add(item);
            var def = PickupCatalog.Add(new PickupDef
            {
                internalName = "ItemIndex." + f[1], nameToken = item.nameToken, itemIndex = (ItemIndex)(ItemCatalog.itemDefs.Count - 1),
                baseColor = ColorCatalog.GetColor(ItemTierCatalog.GetItemTierDef(tier).colorIndex)
            });
            if (f[3].Contains("unavailable")) Unavailable.Add(def.pickupIndex);
        }

        // equipment | internal name | normal, lunar or boss | flags | name | pickup text | description
        private static void AddEquipment(string[] f)
        {
            var equipment = new EquipmentDef
            {
                name = f[1], isLunar = f[2] == "lunar", isBoss = f[2] == "boss",
                nameToken = Token(f[1], "NAME", f[4]), pickupToken = Token(f[1], "PICKUP", f[5]), descriptionToken = Token(f[1], "DESC", f[6])
            };
            EquipmentCatalog.equipmentDefs.Add(equipment);
            var def = PickupCatalog.Add(new PickupDef
            {
                internalName = "EquipmentIndex." + f[1], nameToken = equipment.nameToken,
                equipmentIndex = (EquipmentIndex)(EquipmentCatalog.equipmentDefs.Count - 1),
                baseColor = f[2] == "lunar" ? new Color(0.19f, 0.5f, 1f) : new Color(1f, 0.5f, 0f)
            });
            if (f[3].Contains("unavailable")) Unavailable.Add(def.pickupIndex);
        }

        private static string Token(string name, string kind, string text)
        {
            var token = name.ToUpperInvariant().Replace('.', '_') + "_" + kind;
            Language.strings[token] = text;
            return token;
        }

        private static Color ParseColor(string hex)
        {
            var v = int.Parse(hex.TrimStart('#'), NumberStyles.HexNumber);
            return new Color((v >> 16 & 255) / 255f, (v >> 8 & 255) / 255f, (v & 255) / 255f);
        }

        // A pickup by internal name (with or without its "ItemIndex." or "EquipmentIndex." part),
        // or every pickup of a tier.
        public static List<PickupIndex> Find(string name)
        {
            var found = new List<PickupIndex>();
            if (Tiers.TryGetValue(name, out var tier))
            {
                foreach (var def in PickupCatalog.allPickups)
                {
                    var item = ItemCatalog.GetItemDef(def.itemIndex);
                    if (item && item.tier == tier && !item.hidden && (!Run.instance || Run.instance.IsPickupAvailable(def.pickupIndex))) found.Add(def.pickupIndex);
                }
                return found;
            }

            foreach (var candidate in new[] { name, "ItemIndex." + name, "EquipmentIndex." + name })
            {
                var index = PickupCatalog.FindPickupIndex(candidate);
                if (index.isValid) { found.Add(index); break; }
            }
            return found;
        }
    }
}
