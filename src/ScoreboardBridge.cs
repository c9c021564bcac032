using RoR2.UI;
using UnityEngine;

namespace CommandItemQueue
{
    /// <summary>
    /// Connects the window to the game's scoreboard: whether it is open, hiding its own content
    /// while the Item Queue is shown, and keeping it open after Tab is released (the pin).
    /// </summary>
    internal sealed class ScoreboardBridge
    {
        private GameObject panel;
        private bool pinned;

        public bool IsOpen { get; private set; }

        public bool Pinned => pinned;

        // Runs every frame before the window reads IsOpen.
        public void Update()
        {
            panel = FindPanel();
            // No HUD means no run, so no pin survives into the next one.
            if (!panel)
            {
                pinned = false;
                IsOpen = false;
                return;
            }

            // A new Tab press ends the pin; the game then closes the scoreboard once Tab is released.
            if (pinned && Input.GetKeyDown(KeyCode.Tab)) pinned = false;
            if (pinned && !panel.activeSelf) panel.SetActive(true);
            IsOpen = panel.activeSelf;
        }

        public void SetHidden(bool hidden)
        {
            var current = FindPanel();
            if (!current) return;
            // Hides only the content, so the scoreboard itself stays open.
            // Unity's bool check, not ??, because a destroyed component is not a C# null.
            var group = current.GetComponent<CanvasGroup>();
            if (!group) group = current.AddComponent<CanvasGroup>();
            group.alpha = hidden ? 0f : 1f;
        }

        // Takes effect only while there is a scoreboard to hold open.
        public void SetPinned(bool value)
        {
            pinned = value && panel;
        }

        private static GameObject FindPanel()
        {
            var huds = HUD.readOnlyInstanceList;
            return huds.Count > 0 && huds[0] ? huds[0].scoreboardPanel : null;
        }
    }
}
