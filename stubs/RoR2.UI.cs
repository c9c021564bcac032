// Stand-in for the game's UI types (RoR2.UI): the HUD with its scoreboard panel, which the host
// shows while Tab is held, and the local user's event system.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace RoR2.UI
{
    public class HUD : MonoBehaviour
    {
        private static readonly List<HUD> instances = new List<HUD>();
        public static IReadOnlyList<HUD> readOnlyInstanceList => instances;

        public GameObject scoreboardPanel;

        public void Awake()
        {
            instances.Add(this);
            scoreboardPanel = new GameObject("ScoreboardPanel");
            scoreboardPanel.SetActive(false);
        }

        public void OnDestroy()
        {
            instances.Remove(this);
            Destroy(scoreboardPanel);
        }
    }

    public class MPEventSystem : EventSystem
    {
        public Component cursorIndicatorController;
    }
}
