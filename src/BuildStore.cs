/*
 * Keeps saved item-queue builds in memory and persists them to one UTF-8 text file. A BuildData
 * holds named per-category lists of item entries, repeat keys and an auto-load flag.
 * BuildStore.Load rebuilds the Builds list from the file, and each mutator (Add, Remove,
 * SetAutoLoad) changes the list and then rewrites the whole file through Save. The file is a
 * sequence of "[build]" sections of key=value lines, and Save writes exactly the keys Load reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace CommandItemQueue
{
    internal sealed class BuildEntry
    {
        public string InternalName;
        public int Count;
    }

    internal sealed class BuildData
    {
        // Category key -> queued items (internalName + count).
        public readonly Dictionary<string, List<BuildEntry>> Queues =
            new Dictionary<string, List<BuildEntry>>();

        /// <summary>
        /// Keys are stored as written in the file; Load keeps only semicolon-separated parts that
        /// contain a colon.
        /// </summary>
        public readonly HashSet<string> RepeatKeys = new HashSet<string>();

        public string Name;
        public DateTime Created;
        public bool AutoLoad;

        /// <summary>
        /// Sums counts over every category, so queues {a: [x*3], b: [y*1, z*2]} give 6.
        /// </summary>
        public int TotalCount
        {
            get
            {
                var total = 0;
                foreach (var list in Queues.Values)
                {
                    foreach (var entry in list)
                    {
                        total += entry.Count;
                    }
                }

                return total;
            }
        }

        /// <summary>
        /// Queue lists are assigned by reference, so this build shares them with the other one
        /// afterwards; Name and AutoLoad are left as they were.
        /// </summary>
        public void CopyContentFrom(BuildData other)
        {
            Queues.Clear();
            foreach (var pair in other.Queues)
            {
                Queues[pair.Key] = pair.Value;
            }

            RepeatKeys.Clear();
            foreach (var key in other.RepeatKeys)
            {
                RepeatKeys.Add(key);
            }

            Created = other.Created;
        }
    }

    // Builds are saved in a small text file.
    internal sealed class BuildStore
    {
        /// <summary>
        /// Invariant minute-precision format used for both writing and parsing the created key, so
        /// seconds are lost on a save and reload.
        /// </summary>
        private const string DateFormat = "yyyy-MM-dd HH:mm";

        private readonly string path;

        /// <summary>
        /// Newest first, because Add inserts at the front; Save writes in this order, so the order
        /// survives a reload.
        /// </summary>
        public readonly List<BuildData> Builds = new List<BuildData>();

        public BuildStore(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// Returns the first marked build; the file could mark several, but SetAutoLoad leaves at
        /// most one.
        /// </summary>
        public BuildData GetAutoLoadBuild()
        {
            foreach (var build in Builds)
            {
                if (build.AutoLoad)
                {
                    return build;
                }
            }

            return null;
        }

        /// <summary>
        /// Every build is unmarked first, so passing false or a null build leaves none marked.
        /// </summary>
        public void SetAutoLoad(BuildData build, bool value)
        {
            // Only one build may be marked.
            foreach (var other in Builds)
            {
                other.AutoLoad = false;
            }

            if (build != null)
            {
                build.AutoLoad = value;
            }

            Save();
        }

        public void Add(BuildData build)
        {
            Builds.Insert(0, build);
            Save();
        }

        public void Remove(BuildData build)
        {
            Builds.Remove(build);
            Save();
        }

        /// <summary>
        /// Clears Builds before reading, so a missing file yields an empty list; a read error is
        /// logged and the builds parsed up to that point are kept.
        /// </summary>
        public void Load()
        {
            Builds.Clear();

            if (!File.Exists(path))
            {
                return;
            }

            try
            {
                BuildData current = null;
                foreach (var rawLine in File.ReadAllLines(path, Encoding.UTF8))
                {
                    var line = rawLine.Trim();
                    // Lines are trimmed before the checks, so indented comments and blank lines
                    // are skipped too.
                    if (line.Length == 0 || line.StartsWith("#"))
                    {
                        continue;
                    }

                    if (line.Equals("[build]", StringComparison.OrdinalIgnoreCase))
                    {
                        // Defaults apply when a section lacks name or created keys, or when
                        // created fails to parse.
                        current = new BuildData { Name = "Build", Created = DateTime.Now };
                        Builds.Add(current);
                        continue;
                    }

                    // Key lines before the first [build] header have no build to attach to and are
                    // ignored.
                    if (current == null)
                    {
                        continue;
                    }

                    // Splits at the first '=', so a queue line like "queue=cat=ItemA*2" gives key
                    // "queue" and value "cat=ItemA*2"; a line starting with '=' or without one is
                    // skipped.
                    var split = line.IndexOf('=');
                    if (split <= 0)
                    {
                        continue;
                    }

                    var key = line.Substring(0, split).Trim().ToLowerInvariant();
                    var value = line.Substring(split + 1).Trim();

                    switch (key)
                    {
                        case "name":
                            current.Name = value;
                            break;
                        case "autoload":
                            // Only "1" or "true" in any case turn it on; any other value turns it
                            // off.
                            current.AutoLoad = value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
                            break;
                        case "created":
                            DateTime created;
                            if (DateTime.TryParseExact(
                                    value, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out created))
                            {
                                current.Created = created;
                            }

                            break;
                        case "repeat":
                            foreach (var part in value.Split(';'))
                            {
                                if (part.Trim().Contains(":"))
                                {
                                    current.RepeatKeys.Add(part.Trim());
                                }
                            }

                            break;
                        case "queue":
                            ParseQueue(current, value);
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error($"Could not read builds from {path}: {e}");
            }
        }

        /// <summary>
        /// Parses "&lt;category&gt;=&lt;entries&gt;": "red=ItemA*3, ItemB" stores ItemA with count
        /// 3 and ItemB with count 1 under "red". A later queue line for the same category replaces
        /// the earlier one.
        /// </summary>
        private static void ParseQueue(BuildData build, string value)
        {
            var separator = value.IndexOf('=');
            if (separator <= 0)
            {
                return;
            }

            var category = value.Substring(0, separator).Trim();
            var entryList = new List<BuildEntry>();
            foreach (var part in value.Substring(separator + 1).Split(','))
            {
                var trimmed = part.Trim();
                if (trimmed.Length == 0)
                {
                    continue;
                }

                // "name*3" or just "name"
                var star = trimmed.LastIndexOf('*');
                var count = 1;
                var name = trimmed;
                int parsed;
                if (star > 0 && int.TryParse(trimmed.Substring(star + 1), out parsed))
                {
                    count = parsed;
                    name = trimmed.Substring(0, star);
                }

                // Zero or negative counts are dropped, and a category left with no entries is not
                // stored.
                if (count > 0)
                {
                    entryList.Add(new BuildEntry { InternalName = name, Count = count });
                }
            }

            if (entryList.Count > 0)
            {
                build.Queues[category] = entryList;
            }
        }

        /// <summary>
        /// Rebuilds the whole file from Builds; errors are logged and not thrown, so callers carry
        /// on with the in-memory state.
        /// </summary>
        public void Save()
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("# CommandItemQueue builds. Builds can be renamed in game (Tab -> Item Queue -> Builds -> Rename).");
                sb.AppendLine("# Format: queue=<category>=<item internal name>*<count>,...");

                foreach (var build in Builds)
                {
                    sb.AppendLine();
                    sb.AppendLine("[build]");
                    // Line breaks in a name are replaced so the name stays on its one key line.
                    sb.AppendLine("name=" + (build.Name ?? "Build").Replace("\n", " ").Replace("\r", " "));
                    sb.AppendLine("autoload=" + (build.AutoLoad ? "1" : "0"));
                    sb.AppendLine("created=" + build.Created.ToString(DateFormat, CultureInfo.InvariantCulture));

                    if (build.RepeatKeys.Count > 0)
                    {
                        sb.AppendLine("repeat=" + string.Join(";", build.RepeatKeys));
                    }

                    foreach (var pair in build.Queues)
                    {
                        var parts = new List<string>();
                        foreach (var entry in pair.Value)
                        {
                            parts.Add(entry.InternalName + "*" + entry.Count);
                        }

                        sb.AppendLine("queue=" + pair.Key + "=" + string.Join(",", parts));
                    }
                }

                var directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // The text is written to a temporary file first; the old file is deleted before
                // the move because File.Move fails when the target exists.
                var temp = path + ".tmp";
                File.WriteAllText(temp, sb.ToString(), Encoding.UTF8);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                File.Move(temp, path);
            }
            catch (Exception e)
            {
                Log.Error($"Could not save builds to {path}: {e}");
            }
        }
    }
}
