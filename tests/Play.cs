using System;
using System.IO;
using System.Linq;
using Game;
using UnityEngine;
using Xunit;

// The plug-in and the engine stand-ins hold static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CommandItemQueue.Tests
{
    /// <summary>The plug-in as the host starts it, in a config folder of its own.</summary>
    internal sealed class Play : IDisposable
    {
        public readonly string Dir;
        private readonly StringWriter output = new StringWriter();
        private Host host;
        private int read;

        public Play(bool riskOfOptions = false, string dir = null)
        {
            Dir = dir ?? Path.Combine(Path.GetTempPath(), "ciq-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            Start(riskOfOptions);
        }

        public void Start(bool riskOfOptions = false)
        {
            host = new Host(Path.Combine(AppContext.BaseDirectory, "catalog.txt"), Dir, riskOfOptions, output);
        }

        public CommandItemQueuePlugin Plugin => CommandItemQueuePlugin.Instance;

        /// <summary>Runs the commands and returns what they printed.</summary>
        public string Do(params string[] commands)
        {
            foreach (var command in commands) host.Execute(command);
            var all = output.ToString();
            var text = all.Substring(read);
            read = all.Length;
            return text;
        }

        public string All => output.ToString();

        public GUI.DrawnLabel? Label(string start, bool first = false)
        {
            var found = GUI.lastRepaint.Cast<GUI.DrawnLabel?>().Where(l => l.Value.text.StartsWith(start));
            return first ? found.FirstOrDefault() : found.LastOrDefault();
        }

        public bool Shows(string start) => Label(start) != null;

        /// <summary>The screen point at the middle of the last label starting with the text.</summary>
        public string At(string start, bool first = false)
        {
            // Moves the pointer away first, so no tooltip covers the screen.
            host.Execute("move 0 0");
            var r = (Label(start, first) ?? throw new InvalidOperationException("Not on screen: " + start)).screenRect;
            return $"{r.x + r.width / 2f:0} {r.y + r.height / 2f:0}";
        }

        public string Click(string start, string button = "left", bool first = false) => Do($"click {At(start, first)} {button}");

        /// <summary>A run with the Item Queue tab open.</summary>
        public void OpenQueue()
        {
            Do("run Hunter", "down Tab");
            Click("Item Queue");
        }

        public GroupQueue Queue(string key) => Plugin.Queues.Get(key);

        /// <summary>The queue's entries as "Name*count", comma-separated.</summary>
        public string Entries(string key) =>
            string.Join(",", Queue(key).Entries.Select(e => PickupGroups.DisplayName(e.Pickup) + "*" + e.Count));

        public void Dispose()
        {
            host.Quit();
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
