// The host standing in for the game with BepInEx: starts the plug-ins through the chainloader,
// runs frames (time, the scoreboard while Tab is held, Update, then OnGUI per GUI event and for
// Repaint) and turns typed commands into keys, clicks, runs and command cube openings.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using RiskOfOptions;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Game
{
    public sealed class Host
    {
        private const float FrameSeconds = 1f / 60f;
        private const float CursorSize = 24f;

        private readonly TextWriter output;
        private readonly List<UnityEngine.Event> queued = new List<UnityEngine.Event>();
        private Vector2 mouse;
        private PickupPickerController picker;
        // The game's cursor: an image on a screen-space overlay canvas that follows the mouse.
        private Image cursor;
        private string lastBoard = "closed";

        public Host(string catalogPath, string configPath, bool riskOfOptions, TextWriter output)
        {
            this.output = output;
            ManualLogSource.Output = output.WriteLine;
            Content.Load(catalogPath);
            Paths.ConfigPath = configPath;
            Input.held.Clear();
            ModSettingsManager.options.Clear();
            ModSettingsManager.description = null;
            ModSettingsManager.icon = null;
            var assemblies = new List<Assembly> { typeof(CommandItemQueue.CommandItemQueuePlugin).Assembly };
            // Risk of Options counts as loaded only when its plug-in is among those started.
            if (riskOfOptions) assemblies.Insert(0, typeof(RiskOfOptionsPlugin).Assembly);
            Chainloader.LoadPlugins(assemblies.ToArray());
            RoR2Application.FireOnLoad();
        }

        public bool Execute(string line)
        {
            var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#")) return true;
            var args = words.Skip(1).ToArray();
            switch (words[0].ToLowerInvariant())
            {
                case "run": StartRun(args); break;
                case "end": EndRun(); break;
                case "down": Key(Parse(args[0]), true); break;
                case "up": Key(Parse(args[0]), false); break;
                case "press": Key(Parse(args[0]), true); Key(Parse(args[0]), false); break;
                case "type": TypeText(line.Trim().Substring(5)); break;
                case "click": Click(Number(args[0]), Number(args[1]), args.Length > 2 ? Array.IndexOf(new[] { "left", "right", "middle" }, args[2]) : 0); break;
                case "drag": Drag(Number(args[0]), Number(args[1]), Number(args[2]), Number(args[3])); break;
                case "move": mouse = new Vector2(Number(args[0]), Number(args[1])); Frame(); break;
                case "cube": Cube(args[0], args.Skip(1)); break;
                case "choose": picker.SubmitChoice(int.Parse(args[0])); Frame(); ReportPicker(); break;
                // The clock jumps by the whole wait and only one frame runs, whereas Unity would
                // run a frame for every frame's worth of elapsed time.
                case "wait": Time.unscaledTime += Number(args[0]); Frame(); break;
                case "screen": Screen(); break;
                case "options": Options(); break;
                case "set": Set(args[0], string.Join(" ", args.Skip(1))); break;
                case "quit": Quit(); return false;
                default: output.WriteLine("Unknown command: " + words[0]); break;
            }

            return true;
        }

        // One frame: time, the HUD's scoreboard while Tab is held, Update on every live behaviour,
        // then OnGUI once per queued event and once for Repaint.
        public void Frame()
        {
            Time.unscaledTime += FrameSeconds;
            foreach (var hud in HUD.readOnlyInstanceList) hud.scoreboardPanel.SetActive(Input.GetKey(KeyCode.Tab));
            // World rectangles run up from the bottom of the screen; the mouse is the top left corner.
            if (cursor) cursor.rectTransform.worldRect = new Rect(mouse.x, UnityEngine.Screen.height - mouse.y - CursorSize, CursorSize, CursorSize);
            // Only Update is sent each frame; Unity also sends messages such as Start, LateUpdate
            // and FixedUpdate, which no behaviour receives here.
            foreach (var behaviour in Behaviours()) Call(behaviour, "Update");

            Queue(EventType.Repaint);
            // Once an OnGUI call uses the event, later behaviours are not called for it at all;
            // Unity still calls their OnGUI, with the event's type set to Used.
            foreach (var ev in queued)
            {
                UnityEngine.Event.current = ev;
                foreach (var behaviour in Behaviours())
                    if (ev.type != EventType.Used) Call(behaviour, "OnGUI");
            }

            queued.Clear();
            Input.down.Clear();
            ReportBoard();
        }

        private static List<MonoBehaviour> Behaviours() => Object.FindObjectsOfType<MonoBehaviour>().Where(b => b.isActiveAndEnabled).ToList();

        private static void Call(MonoBehaviour behaviour, string method) =>
            behaviour.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(behaviour, null);

        private void Queue(EventType type, int button = 0, KeyCode key = KeyCode.None, char character = '\0') =>
            queued.Add(new UnityEngine.Event { type = type, button = button, keyCode = key, character = character, screenPosition = mouse });

        private void StartRun(string[] args)
        {
            if (Run.instance) EndRun();
            var survivor = args.FirstOrDefault(a => a != "nocommand") ?? "Survivor";
            var body = new GameObject("Body").AddComponent<CharacterBody>();
            body.displayName = survivor;
            LocalUserManager.localUsers.Clear();
            var eventSystem = new GameObject("EventSystem").AddComponent<MPEventSystem>();
            LocalUserManager.localUsers.Add(new LocalUser { cachedBody = body, eventSystem = eventSystem });
            cursor = new GameObject("Cursor").AddComponent<Image>();
            cursor.canvas = cursor.gameObject.AddComponent<Canvas>();
            cursor.rectTransform = cursor.gameObject.AddComponent<RectTransform>();
            cursor.sprite = Sprite.Create(new Texture2D((int)CursorSize, (int)CursorSize), new Rect(0f, 0f, CursorSize, CursorSize), new Vector2(0f, 1f));
            eventSystem.cursorIndicatorController = cursor;
            new GameObject("HUD").AddComponent<HUD>();

            RunArtifactManager.instance = new GameObject("RunArtifactManager").AddComponent<RunArtifactManager>();
            var command = ArtifactCatalog.FindArtifactDef("Command");
            if (!args.Contains("nocommand") && command) RunArtifactManager.instance.enabledArtifacts.Add(command);

            var run = new GameObject("Run").AddComponent<Run>();
            run.unavailablePickups.UnionWith(Content.Unavailable);
            output.WriteLine($"[game] Run started as {survivor}, Artifact of Command {(args.Contains("nocommand") ? "off" : "on")}.");
            // Start is called by hand, straight away; Unity calls it itself before the object's
            // first Update.
            run.Start();
            Frame();
        }

        private void EndRun()
        {
            if (!Run.instance) { output.WriteLine("[game] No run."); return; }
            // The run ends first, then its scene with the HUD goes.
            foreach (var go in Object.FindObjectsOfType<GameObject>().OrderBy(g => g.name != "Run"))
                if (go.name is "Run" or "HUD" or "RunArtifactManager" or "Body" or "EventSystem" or "Cursor") Object.Destroy(go);
            LocalUserManager.localUsers.Clear();
            output.WriteLine("[game] Run ended.");
            Frame();
        }

        private static KeyCode Parse(string key) => (KeyCode)Enum.Parse(typeof(KeyCode), key, true);

        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        private void Key(KeyCode key, bool down)
        {
            if (down)
            {
                Input.held.Add(key);
                Input.down.Add(key);
                Queue(EventType.KeyDown, key: key);
            }
            else
            {
                Input.held.Remove(key);
                Queue(EventType.KeyUp, key: key);
            }

            Frame();
        }

        private void TypeText(string text)
        {
            foreach (var c in text) Queue(EventType.KeyDown, character: c);
            Frame();
        }

        private void Click(float x, float y, int button)
        {
            mouse = new Vector2(x, y);
            Input.mouseHeld[button] = true;
            Queue(EventType.MouseDown, button);
            Frame();
            Input.mouseHeld[button] = false;
            Queue(EventType.MouseUp, button);
            Frame();
        }

        private void Drag(float x1, float y1, float x2, float y2)
        {
            mouse = new Vector2(x1, y1);
            Input.mouseHeld[0] = true;
            Queue(EventType.MouseDown);
            Frame();
            for (var step = 1; step <= 4; step++)
            {
                mouse = new Vector2(x1 + (x2 - x1) * step / 4f, y1 + (y2 - y1) * step / 4f);
                Queue(EventType.MouseDrag);
                Frame();
            }

            Input.mouseHeld[0] = false;
            Queue(EventType.MouseUp);
            Frame();
        }

        // Opens a picker of that kind offering the named pickups, shown to the local player.
        private void Cube(string kind, IEnumerable<string> names)
        {
            var offered = names.SelectMany(Content.Find).ToList();
            var go = new GameObject(kind + "(Clone)");
            picker = go.AddComponent<PickupPickerController>();
            picker.networkUIPromptController = go.AddComponent<NetworkUIPromptController>();
            picker.options = offered.Select(p => new PickupPickerController.Option { pickupIndex = p, available = true }).ToArray();
            output.WriteLine($"[game] {kind} offers {string.Join(", ", offered.Select(Name))}.");
            picker.OnDisplayBegin();
            Frame();
            ReportPicker();
        }

        private void ReportPicker()
        {
            if (picker.chosen.isValid) output.WriteLine($"[game] Chosen: {Name(picker.chosen)}.");
            else output.WriteLine(picker.panelOpen ? "[game] The chooser is open." : "[game] Nothing chosen.");
        }

        private static string Name(PickupIndex p) => PickupCatalog.GetPickupDef(p).internalName;

        private void ReportBoard()
        {
            var hud = HUD.readOnlyInstanceList.FirstOrDefault();
            var panel = hud ? hud.scoreboardPanel : null;
            var board = !panel || !panel.activeSelf ? "closed"
                : panel.GetComponent<CanvasGroup>() is { alpha: 0f } ? "open, its content hidden" : "open";
            if (board != lastBoard) output.WriteLine("[game] Scoreboard " + board + ".");
            lastBoard = board;
        }

        private void Screen()
        {
            var labels = GUI.lastRepaint;
            for (var i = 0; i < labels.Count; i++)
            {
                // A drop shadow is drawn just before its label, 2 units down and right.
                var next = i + 1 < labels.Count ? labels[i + 1].screenRect : default;
                if (i + 1 < labels.Count && Math.Abs(next.width - labels[i].screenRect.width) < 0.5f && next.x < labels[i].screenRect.x) continue;
                output.WriteLine($"{labels[i].screenRect} {labels[i].text.Replace("\n", "\\n")}");
            }

            if (GUI.lastTexture)
                output.WriteLine($"{GUI.lastTextureRect} [texture {GUI.lastTexture.width} x {GUI.lastTexture.height}: " +
                                 (cursor && GUI.lastTexture == cursor.sprite.texture ? "the game's cursor]" : "not the game's cursor]"));
        }

        private void Options()
        {
            if (ModSettingsManager.description != null) output.WriteLine("Description: " + ModSettingsManager.description);
            if (ModSettingsManager.icon) output.WriteLine($"Icon: {ModSettingsManager.icon.texture.width} x {ModSettingsManager.icon.texture.height}");
            if (ModSettingsManager.options.Count == 0) output.WriteLine("No Mod Options entries.");
            foreach (var option in ModSettingsManager.options)
                output.WriteLine($"{option.GetType().Name,-15} [{option.entry.Definition.Section}] {option.entry.Definition.Key} = {option.entry.GetSerializedValue()}");
        }

        private void Set(string key, string value)
        {
            var option = ModSettingsManager.options.FirstOrDefault(o => string.Equals(o.entry.Definition.Key, key, StringComparison.OrdinalIgnoreCase));
            if (option == null) { output.WriteLine("No option " + key); return; }
            option.entry.SetSerializedValue(value);
            output.WriteLine($"{option.entry.Definition.Key} = {option.entry.GetSerializedValue()}");
            Frame();
        }

        // Destroys every object, the plug-in included (its OnDestroy runs).
        public void Quit()
        {
            if (Run.instance) EndRun();
            foreach (var go in Object.FindObjectsOfType<GameObject>()) Object.Destroy(go);
            output.WriteLine("[game] Quit.");
        }
    }
}
