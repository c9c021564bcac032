/*
 * Draws an item-queue window on top of the game's scoreboard with Unity's immediate-mode GUI, and
 * turns clicks and drags into changes on the plugin's per-category queues and saved builds. Update
 * runs each frame to decide whether the window is offered and which view shows, and hides the
 * game's scoreboard while the queue view is up. OnGUI then draws the tabs, the category list, the
 * selected category's queue strip and item grid, and the build list, all in one scaled coordinate
 * space. A left press only records a pending press; the queue change happens in FinishPress when
 * the button comes up, as a click or a drop depending on how far the mouse moved. Hover, drag,
 * confirmation, status and rename state live in fields that the drawing methods share across GUI
 * passes.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;

namespace CommandItemQueue
{
    /// <summary>
    /// OnGUI draws nothing until Update has set offered, so Update has to run before the GUI pass
    /// for the window to appear.
    /// </summary>
    internal sealed class QueueWindow
    {
        //Styled after the game's own settings dialogs: dark panels with corner brackets, grey-blue
        //section strips with gold accent lines, left-anchored titles, small greyed fact lines and
        //gold/red value chips. Drawn in a scaled GUI space.
        #region Non-interactive things

        private const float ConfirmSeconds = 3f;

        /// <summary>
        /// Source of the scoreboard wrapper, the queues and the builds; the window itself keeps no
        /// queue data.
        /// </summary>
        private readonly CommandItemQueuePlugin plugin;
        
        // state
        private bool offered;
        /// <summary>
        /// Value of offered from the previous Update, so the start view is chosen only on the frame
        /// the window becomes offered and not every frame.
        /// </summary>
        private bool wasOpen;
        /// <summary>
        /// True while the Item Queue view is shown and false for the plain scoreboard; seeded from
        /// config in the constructor and again on each opening.
        /// </summary>
        private bool showQueue;
        /// <summary>
        /// Key of the category shown in the main area; CollectVisibleGroups resets it to the first
        /// visible category, or to null, when it is not among the visible ones.
        /// </summary>
        private string selectedKey;
        /// <summary>
        /// Scroll offsets of the four scroll views, kept between frames; selecting another category
        /// resets the queue and item offsets to zero.
        /// </summary>
        private Vector2 categoryScroll;
        private Vector2 queueScroll;
        private Vector2 itemScroll;
        private Vector2 buildScroll;
        /// <summary>
        /// Pickup and hint under the cursor this frame; Draw clears both before anything is drawn
        /// and the strip or grid sets them, so the tooltip drawn last only shows what is hovered
        /// now.
        /// </summary>
        private PickupIndex hoverPickup = PickupIndex.none;
        private string hoverHint;

        // drag & drop
        private const float QueueSlot = 76f;
        /// <summary>
        /// Slot size plus this gap gives the 86-unit pitch used by the queue strip, the item grid,
        /// DropIndex and the insertion line; the gap also serves as padding in several layouts.
        /// </summary>
        private const float QueueGap = 10f;

        /// <summary>
        /// Pending press: where it began, the queue index for queue presses (-1 for grid presses)
        /// and the pickup; None means no press is in progress.
        /// </summary>
        private DragSource dragSource = DragSource.None;
        private int dragIndex;
        private PickupIndex dragPickup = PickupIndex.none;
        /// <summary>
        /// Mouse position read in Draw before any scroll view begins; inside a scroll view
        /// Event.current.mousePosition is relative to the content, so drag and drop tests use this
        /// copy against window rects such as queueViewRect.
        /// </summary>
        private Vector2 outerMouse;
        private Vector2 dragStart;
        /// <summary>
        /// Set only once the press has moved more than 8 units; until then a release counts as a
        /// click.
        /// </summary>
        private bool dragging;
        /// <summary>
        /// Last time the mouse button was seen held, for the release fallback in HandleDragEvents.
        /// </summary>
        private float lastMouseHeldTime;
        /// <summary>
        /// Outer rect of the queue strip's slot area from the latest draw, used to decide whether a
        /// drop lands on the queue.
        /// </summary>
        private Rect queueViewRect;

        // categories editing / customizing
        private bool editCategories;
        /// <summary>
        /// Number of categories with content that the player has hidden, shown on the show/hide
        /// button.
        /// </summary>
        private int hiddenCategoryCount;

        /// <summary>
        /// Static, so shared by all windows and looked up at most once; when the lookup finds
        /// nothing the artifact check passes.
        /// </summary>
        private static ArtifactDef commandArtifact;
        private static bool commandLookupDone;

        // build renaming
        private const string RenameControl = "CommandItemQueue_Rename";
        /// <summary>
        /// Build whose name is being edited, compared by reference; null when no rename is open.
        /// </summary>
        private BuildData renaming;
        private string renameText = "";
        /// <summary>
        /// Asks DrawRenameField to focus the text field on the next repaint.
        /// </summary>
        private bool focusRename;
        /// <summary>
        /// True only when BeginRename pinned the scoreboard itself, so ending the rename unpins it
        /// only in that case.
        /// </summary>
        private bool pinnedForRename;

        /// <summary>
        /// Message shown in the hint line until statusUntil, in red when statusIsError is set.
        /// </summary>
        private string status;
        private bool statusIsError;
        private float statusUntil;
        /// <summary>
        /// Two-click confirmation: an action name plus a target object compared by reference, valid
        /// until pendingConfirmUntil, which is ConfirmSeconds after the first click.
        /// </summary>
        private object pendingConfirm;
        private string pendingConfirmAction;
        private float pendingConfirmUntil;
        /// <summary>
        /// Each flag makes the matching exception log once per window, so a failure repeated on
        /// every GUI event does not flood the log.
        /// </summary>
        private bool loggedGuiError;
        private bool loggedCursorError;
        #endregion

        
        #region Styles setup

        /// <summary>
        /// Styles are built lazily on the first Draw because they copy from GUI.skin, which Unity
        /// only lets code read during a GUI call.
        /// </summary>
        private bool stylesReady;
        /// <summary>
        /// Null when no suitable loaded font is found; Make and the text field then keep the skin's
        /// default font.
        /// </summary>
        private Font gameFont;
        /// <summary>
        /// Shared label styles; several methods change normal.textColor for one label and restore
        /// it afterwards, so a missed restore would recolour every later use of that style.
        /// </summary>
        private GUIStyle titleStyle, headerStyle, nameStyle, textStyle, smallStyle, smallWrapStyle, centerStyle, centeredSmall, centeredSmallRed,
            goldSmallLeft, redSmallLeft, countStyle, slotNumberStyle, buttonStyle, buttonDarkStyle, tabStyle, tabActiveStyle,
            tooltipTitleStyle, tooltipBodyStyle, tooltipHintStyle, iconFallbackStyle;
        private GUIStyle textFieldStyle;

        /// <summary>
        /// Window palette; alphas below 1 let the game show through panels and strips, and Fill
        /// applies each colour by tinting a white texture.
        /// </summary>
        private static readonly Color PanelColor = new(0.130f, 0.160f, 0.200f, 0.55f);
        private static readonly Color StripColor = new(0.270f, 0.310f, 0.380f, 0.62f);
        private static readonly Color StripHover = new(0.360f, 0.410f, 0.490f, 0.75f);
        private static readonly Color StripSelected = new(0.400f, 0.440f, 0.510f, 0.82f);
        private static readonly Color SlotColor = new(0.170f, 0.200f, 0.250f, 0.55f);
        private static readonly Color BracketColor = new(0.040f, 0.045f, 0.060f, 0.95f);
        private static readonly Color Gold = new(0.930f, 0.800f, 0.330f, 1f);
        private static readonly Color GoldFill = new(0.800f, 0.640f, 0.180f, 0.95f);
        private static readonly Color GoldHover = new(0.900f, 0.740f, 0.250f, 1f);
        private static readonly Color ButtonColor = new(0.120f, 0.150f, 0.190f, 0.85f);
        private static readonly Color ButtonHover = new(0.220f, 0.260f, 0.320f, 0.9f);
        private static readonly Color DangerFill = new(0.620f, 0.180f, 0.160f, 0.9f);
        private static readonly Color DangerHover = new(0.780f, 0.240f, 0.200f, 1f);
        private static readonly Color White = new(1f, 1f, 1f, 1f);
        private static readonly Color Muted = new(0.780f, 0.810f, 0.860f, 1f);
        private static readonly Color Dim = new(0.600f, 0.640f, 0.700f, 1f);
        private static readonly Color Red = new(0.900f, 0.360f, 0.300f, 1f);
        private static readonly Color Shadow = new(0f, 0f, 0f, 0.75f);
        private static readonly Color TooltipBody = new(0.270f, 0.300f, 0.360f, 0.94f);

        #endregion

        /// <summary>
        /// Starts in the view last used; Update picks the start view again when the window is
        /// opened.
        /// </summary>
        public QueueWindow(CommandItemQueuePlugin plugin)
        {
            this.plugin = plugin;
            showQueue = CommandItemQueuePlugin.Cfg.LastViewWasQueue.Value;
        }

        #region Updating the window over the Scoreboard thing

        /// <summary>
        /// Runs the scoreboard wrapper's own update, then decides whether the window is offered:
        /// the scoreboard must be open, a run must exist and, when the config asks for it, Command
        /// must be enabled. On the frame it first becomes offered the start view is picked, the
        /// switch key then toggles views, and the game's scoreboard is hidden only while the queue
        /// view is offered.
        /// </summary>
        public void Update()
        {
            var cfg = CommandItemQueuePlugin.Cfg;
            var board = plugin.Scoreboard;
            board.Update();

            // With OnlyWithArtifactOfCommand off, any existing run is enough and the artifact is
            // never looked up.
            bool runReady = Run.instance && (!cfg.OnlyWithArtifactOfCommand.Value || IsCommandEnabled());
            offered = board.IsOpen && runReady;

            // Rising edge only: closed last frame (wasOpen false) and open now picks the start
            // view once; keeping the board open afterwards keeps whatever view the player switched
            // to.
            if (offered && !wasOpen)
            {
                //the view shown on opening comes from the config (or the last one used)
                showQueue = cfg.DefaultView.Value switch
                {
                    StartView.Scoreboard => false,
                    StartView.ItemQueue => true,
                    _ => cfg.LastViewWasQueue.Value
                };
            }

            wasOpen = offered;

            // The switch key is ignored while the window is not offered.
            if (offered && cfg.SwitchViewKey.Value.IsDown()) SetView(!showQueue);

            //the game's scoreboard is hidden while the queue is shown
            board.SetHidden(offered && showQueue);
        }

        /// <summary>
        /// Writes the config entry only when the value differs, so clicking the tab already shown
        /// leaves the config untouched.
        /// </summary>
        private void SetView(bool queue)
        {
            showQueue = queue;
            if (CommandItemQueuePlugin.Cfg.LastViewWasQueue.Value != queue) CommandItemQueuePlugin.Cfg.LastViewWasQueue.Value = queue;
        }

        /// <summary>
        /// Returns false when no artifact manager exists yet, and true when the artifact def cannot
        /// be found, so a missing definition shows the window rather than hiding it for good.
        /// </summary>
        private static bool IsCommandEnabled()
        {
            var manager = RunArtifactManager.instance;
            if (!manager) return false;
            // The lookup waits until a manager exists and is then done once; commandLookupDone
            // stays true even when the def was not found, so the warning is logged only once.
            if (!commandLookupDone)
            {
                commandLookupDone = true;
                commandArtifact = ArtifactCatalog.FindArtifactDef("Command");
                if (!commandArtifact) Log.Warning("Artifact of Command not found by name - the Item Queue tab will always be shown.");
            }

            return !commandArtifact || manager.IsArtifactEnabled(commandArtifact);
        }
        #endregion

        #region Rendering the whole window via OnGUI - ouch

        /// <summary>
        /// Does nothing unless Update marked the window offered. Draw runs inside try/finally so an
        /// exception mid-draw still restores the scale matrix and colour for the rest of the GUI;
        /// the cursor overlay is drawn afterwards, in the restored unscaled space, on top of the
        /// window.
        /// </summary>
        public void OnGUI()
        {
            if (!offered) return;

            var savedMatrix = GUI.matrix;
            var savedColor = GUI.color;
            try
            {
                Draw();
            }
            catch (Exception e)
            {
                if (!loggedGuiError)
                {
                    loggedGuiError = true;
                    Log.Error("Item Queue window error: " + e);
                }
            }
            finally
            {
                GUI.matrix = savedMatrix;
                GUI.color = savedColor;
            }
            
            //cursor drawn on top of the window
            try
            {
                CursorOverlay.Draw();
            }
            catch (Exception e)
            {
                if (!loggedCursorError)
                {
                    loggedCursorError = true;
                    Log.Warning("Cursor overlay error: " + e);
                }
            }
        }

        /// <summary>
        /// Sets up the scaled space and draws the tabs; in the scoreboard view it stops there,
        /// otherwise it lays out three columns (categories, main, builds) in a centred panel and
        /// ends with either the drag ghost or the tooltip so that one sits on top.
        /// </summary>
        private void Draw()
        {
            EnsureStyles();
            var cfg = CommandItemQueuePlugin.Cfg;

            // Scale fits the 1760x1000 reference into the screen, times UiScale clamped to 0.6..1,
            // and never drops below 0.2. Example: 1920x1080 gives min(1.091, 1.08)=1.08, and with
            // UiScale 1 the scaled view is 1777.8 wide and 1000 high.
            float fit = Mathf.Min(Screen.width / ReferenceWidth, Screen.height / ReferenceHeight);
            float scale = Mathf.Max(0.2f, fit * Mathf.Clamp(cfg.UiScale.Value, 0.6f, 1f));
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1f));

            // vw and vh are the screen size in scaled units, the space every rect below is laid
            // out in.
            float vw = Screen.width / scale;
            float vh = Screen.height / scale;
            outerMouse = Event.current.mousePosition;

            hoverPickup = PickupIndex.none;
            hoverHint = null;

            //Nothing of the game is drawn at the top - the Scoreboard is hidden while the Item Queue is
            //open. The window simply starts below a row of view tabs which keeps it reachable.
            float top = Mathf.Max(0f, (vh - BaseSize) / 2f);
            // Tabs are drawn in both views so the player can switch back from the scoreboard; top
            // centres a BaseSize-high block vertically and is 0 when the view is 1000 high or
            // less.
            DrawTabs(vw, top);

            if (!showQueue)
            {
                // Leaving the queue view drops any pending press so it cannot finish later against
                // a strip that is no longer drawn.
                CancelDrag();
                return;
            }

            //button releases are caught globally because the item is usually no longer under the
            //cursor when it ends
            HandleDragEvents();

            // centred, capped width
            float allowed = Mathf.Min(PanelWidth, vw - 40f);
            // Layout example for a 1777.8 x 1000 view: width min(1640, 1737.8)=1640, height
            // min(860, 890)=860, panel at x 68.9, y 92; the side column takes 260, the builds
            // column 330 and main gets 1640-260-330-2*18=1014.
            float height = Mathf.Min(860f, vh - top - 110f);
            var panel = new Rect((vw - allowed) / 2f, top + 92f, allowed, height);
            var side = new Rect(panel.x, panel.y, 260f, height);
            var right = new Rect(panel.xMax - 330f, panel.y, 330f, height);
            // Main fills what is left between the two side columns with an 18-unit gap on each
            // side, so it is the column that shrinks on narrow screens.
            var main = new Rect(side.xMax + 18f, panel.y, right.x - 18f - (side.xMax + 18f), height);

            // Runs before the categories and main area so both see this frame's visible list and a
            // selectedKey that is valid for it.
            CollectVisibleGroups();
            DrawCategories(side);
            DrawMain(main);
            DrawBuilds(right);

            //clicks inside the panel must not fall through to the game
            var ev = Event.current;
            // Checked after all controls, so presses they already used are no longer MouseDown;
            // only leftover presses inside the panel are consumed here.
            if (ev.type == EventType.MouseDown && panel.Contains(ev.mousePosition)) ev.Use();

            // The tooltip is left out while dragging so it cannot cover the ghost and its drop
            // hint.
            if (dragging) DrawDragGhost();
            else if (cfg.ShowTooltips.Value) DrawTooltip(vw, vh);
        }

        /// <summary>
        /// BaseSize is the reference height and the block centred by top; PanelWidth caps the
        /// three-column panel, and ReferenceWidth is 120 wider, leaving side margins at full scale.
        /// </summary>
        private const float BaseSize = 1000f;
        private const float PanelWidth = 1640f;
        private const float ReferenceWidth = 1760f;
        private const float ReferenceHeight = BaseSize;

        /// <summary>
        /// Records a left press on a queue slot or grid item without changing anything yet;
        /// dragStart and the held time are reset so HandleDragEvents can tell a drag from a click
        /// and the fallback timer starts fresh.
        /// </summary>
        private void StartPress(DragSource source, int index, PickupIndex pickup)
        {
            dragSource = source;
            dragIndex = index;
            dragPickup = pickup;
            dragStart = outerMouse;
            dragging = false;
            lastMouseHeldTime = Time.unscaledTime;
        }

        /// <summary>
        /// dragIndex and dragStart are left as they are, since dragSource None makes them unused.
        /// </summary>
        private void CancelDrag()
        {
            dragSource = DragSource.None;
            dragging = false;
            dragPickup = PickupIndex.none;
        }

        //presses end wherever the mouse is - if the GUI never sees that button-up, fall back to
        //polling the actual button state
        private void HandleDragEvents()
        {
            // Called every GUI event while a press is pending, before the category list, strip,
            // grid or builds are drawn, so a release is seen before any of them can react to it.
            if (dragSource == DragSource.None) return;

            var ev = Event.current;
            // A drag starts past 8 scaled units of movement (squared distance 64); moving 5 right
            // and 6 down gives 61, still a click.
            if (ev.type == EventType.MouseDrag && !dragging && (outerMouse - dragStart).sqrMagnitude > 8f * 8f) dragging = true;

            // Left release finishes the press and uses the event so nothing behind the window
            // reacts to it.
            if (ev.type == EventType.MouseUp && ev.button == 0)
            {
                FinishPress();
                ev.Use();
                return;
            }

            //safety net for releases the window never gets - only while the game really reports the
            //button as up for a moment, otherwise a fast click could cancel a click itself
            if (ev.type == EventType.Repaint)
            {
                // If polling the button throws, it counts as held, which turns the fallback off
                // instead of cancelling.
                bool down;
                try { down = Input.GetMouseButton(0); }
                catch { down = true; }

                // The press is cancelled only after the button has read as up for more than 0.3
                // seconds of unscaled time; a normal click finishes through the MouseUp branch
                // before that.
                if (down) lastMouseHeldTime = Time.unscaledTime;
                else if (Time.unscaledTime - lastMouseHeldTime > 0.3f) CancelDrag();
            }
        }
        
        /// <summary>
        /// Decides what a finished press does. State is copied first because CancelDrag resets it;
        /// the queue is that of the category selected at release time, and nothing happens without
        /// one. Queue source: a click adds one to that entry, a drop on the strip moves it to
        /// DropIndex, a drop elsewhere removes it. Grid source: a click appends the pickup, a drop
        /// on the strip inserts it at DropIndex, and a drop elsewhere does nothing.
        /// </summary>
        private void FinishPress()
        {
            var group = PickupGroups.Find(selectedKey);
            var queue = group != null ? plugin.Queues.Get(group.Key) : null;
            var source = dragSource;
            bool wasDragging = dragging;
            int index = dragIndex;
            var pickup = dragPickup;
            CancelDrag();

            if (queue == null) return;
            // outerMouse holds the release position, read by Draw before HandleDragEvents ran.
            bool overQueue = queueViewRect.Contains(outerMouse);

            if (source == DragSource.Queue)
            {
                if (!wasDragging)
                {
                    //plain click on a queue entry - one more (right: one less), like the item grid
                    queue.ChangeEntry(index, 1);
                    return;
                }

                if (overQueue) queue.MoveTo(index, DropIndex(queue));
                else
                {
                    queue.RemoveEntry(index);
                    SetStatus("Removed " + PickupGroups.DisplayName(pickup) + " from the queue.");
                }
            }
            else if (source == DragSource.Grid)
            {
                if (!wasDragging)
                {
                    queue.Add(pickup);
                    return;
                }

                if (overQueue) queue.Insert(DropIndex(queue), pickup);
            }
        }

        /// <summary>
        /// Maps the mouse x to a gap between slots: offset into the strip plus scroll plus half a
        /// slot, divided by the 86-unit pitch, clamped to 0..Count so a drop past the end appends.
        /// Example with no scroll: 47 units in gives 85/86, index 0 (before the first entry); 48
        /// units gives 1 (after it); with 3 entries a far-right drop gives 3.
        /// </summary>
        private int DropIndex(GroupQueue queue)
        {
            float x = outerMouse.x - queueViewRect.x + queueScroll.x + QueueSlot / 2f;
            return Mathf.Clamp(Mathf.FloorToInt(x / (QueueSlot + QueueGap)), 0, queue.Entries.Count);
        }

        /// <summary>
        /// Returns the button (0 left, 1 right, 2 middle) of a MouseDown inside r and uses the
        /// event so no later control handles the same press, otherwise -1. r is compared in the
        /// current GUI space, so inside a scroll view it must be in content coordinates.
        /// </summary>
        private static int Clicked(Rect r)
        {
            var ev = Event.current;
            if (ev.type != EventType.MouseDown || !r.Contains(ev.mousePosition)) return -1;
            int button = ev.button;
            ev.Use();
            return button;
        }

        /// <summary>
        /// Draws the dragged icon at 85% opacity centred on the mouse with a hint to its right,
        /// gold when the drop would place the pickup and red when a queue entry would be dropped
        /// outside the strip, which removes it.
        /// </summary>
        private void DrawDragGhost()
        {
            if (!dragPickup.isValid) return;
            const float s = 64f;
            var r = new Rect(outerMouse.x - s / 2f, outerMouse.y - s / 2f, s, s);

            var color = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, 0.85f);
            DrawIcon(r, dragPickup, true);
            GUI.color = color;

            string hint = queueViewRect.Contains(outerMouse) ? "Drop to place here" : dragSource == DragSource.Queue ? "Drop outside to remove" : "Drop onto the queue";
            var hintStyle = dragSource == DragSource.Queue && !queueViewRect.Contains(outerMouse) ? redSmallLeft : goldSmallLeft;
            ShadowLabel(new Rect(outerMouse.x + s / 2f + 4f, outerMouse.y - 10f, 260f, 22f), hint, hintStyle);
        }
        #endregion
        
        #region Drawing the different parts of the window
        
        /// <summary>
        /// The two tabs meet at the centre with an 8-unit gap and the pin button sits right of
        /// them; the queue tab shows the total queued count when it is above zero, and the pin
        /// toggles the scoreboard wrapper's pinned state.
        /// </summary>
        private void DrawTabs(float vw, float top)
        {
            float y = top + 14f;
            int total = plugin.Queues.TotalQueued;

            var leftRect = new Rect(vw / 2f - TabWidth - 4f, y, TabWidth, TabHeight);
            var rightRect = new Rect(vw / 2f + 4f, y, TabWidth, TabHeight);

            if (Tab(leftRect, "Scoreboard", !showQueue)) SetView(false);
            if (Tab(rightRect, total > 0 ? $"Item Queue  ·  {total}" : "Item Queue", showQueue)) SetView(true);

            var board = plugin.Scoreboard;
            var pin = new Rect(rightRect.xMax + 14f, y + 4f, 190f, TabHeight - 8f);
            if (Button(pin, board.Pinned ? "Pinned · Tab closes" : "Keep open", board.Pinned ? ButtonKind.Active : ButtonKind.Normal)) board.SetPinned(!board.Pinned);
        }

        /// <summary>
        /// Returns true only for a left press on an inactive tab, so clicking the tab already shown
        /// does nothing, though the press is used either way; active tabs get dark text on gold
        /// without a shadow.
        /// </summary>
        private bool Tab(Rect r, string text, bool active)
        {
            var ev = Event.current;
            bool hover = r.Contains(ev.mousePosition);
            if (ev.type == EventType.Repaint)
            {
                Fill(r, active ? GoldFill : (hover ? ButtonHover : ButtonColor));
                Brackets(r, BracketColor, 10f);
                ShadowLabel(r, text, active ? tabActiveStyle : tabStyle, !active);
            }

            if (ev.type != EventType.MouseDown || ev.button != 0 || !hover) return false;
            ev.Use();
            return !active;
        }

        //categories actually drawn this frame, in config order. Empty categories are filtered out
        //so they don't just look like clutter; untick them in Mod Options to hide even the ones
        //that do have items.
        private readonly List<PickupGroup> visibleGroups = new();

        //what the item grid currently shows, in drawing order
        private readonly List<PickupIndex> visibleItems = new();

        /// <summary>
        /// Rebuilds visibleGroups each frame in the order PickupGroups returns. A group has content
        /// when its queue has entries, it has items available this run, or, with
        /// ShowUnavailableItems on, it has any members. Hidden groups with content are counted, and
        /// they stay in the list only in edit mode so they can be shown again.
        /// </summary>
        private void CollectVisibleGroups()
        {
            var cfg = CommandItemQueuePlugin.Cfg;
            bool showEmpty = cfg.ShowUnavailableItems.Value;
            visibleGroups.Clear();
            hiddenCategoryCount = 0;
            foreach (var group in PickupGroups.GetAll())
            {
                var queue = plugin.Queues.TryGet(group.Key);
                bool hasContent = (queue != null && queue.Entries.Count > 0) || group.Available.Count > 0 || (showEmpty && group.Members.Count > 0);
                if (!hasContent) continue;
                //hidden by the player - tracked either way so the button can say how many are off
                if (!cfg.IsCategoryVisible(group))
                {
                    hiddenCategoryCount++;
                    if (!editCategories) continue;
                }

                visibleGroups.Add(group);
            }

            //don't leave the grid on a category that just got hidden (unless we're still editing)
            bool selectedVisible = false;
            foreach (var group in visibleGroups)
            {
                if (group.Key != selectedKey) continue;
                selectedVisible = true;
                break;
            }

            // Falls back to the first visible category, or to null when there are none, which
            // DrawMain shows as a placeholder.
            if (!selectedVisible) selectedKey = visibleGroups.Count > 0 ? visibleGroups[0].Key : null;
        }

        /// <summary>
        /// Rows are 52 high on a 60 pitch inside a scroll view; the list leaves 46 at the top for
        /// the header and 108 at the bottom for the two buttons. Example: a column 860 high gives a
        /// 706-high list, and 12 groups need 720, so the scrollbar appears and 16 comes off the
        /// content width.
        /// </summary>
        private void DrawCategories(Rect area)
        {
            Section(area);
            ShadowLabel(new Rect(area.x + 14f, area.y + 8f, area.width - 28f, 30f), "Categories", headerStyle);

            var list = new Rect(area.x + QueueGap, area.y + 46f, area.width - 20f, area.height - 46f - 108f);
            bool needsScroll = visibleGroups.Count * 60f > list.height;
            var content = new Rect(0f, 0f, list.width - (needsScroll ? 16f : 0f), visibleGroups.Count * 60f);
            // Computed before BeginScrollView, in window space; buttons and row clicks only react
            // while it is true, so a press outside the viewport cannot hit a row the content
            // coordinates would place there.
            bool over = list.Contains(Event.current.mousePosition);

            categoryScroll = GUI.BeginScrollView(list, categoryScroll, content, false, false);
            for (int i = 0; i < visibleGroups.Count; i++)
            {
                var group = visibleGroups[i];
                var row = new Rect(0f, i * 60f + 2f, content.width, 52f);
                var queue = plugin.Queues.TryGet(group.Key);
                bool selected = group.Key == selectedKey;
                bool hover = over && row.Contains(Event.current.mousePosition);
                // Outside edit mode every listed group is visible; in edit mode hidden groups are
                // drawn at 40% alpha with a "hidden" line.
                bool visible = !editCategories || CommandItemQueuePlugin.Cfg.IsCategoryVisible(group);

                if (Event.current.type == EventType.Repaint)
                {
                    var save = GUI.color;
                    if (!visible) GUI.color = new Color(1f, 1f, 1f, 0.4f);

                    Fill(row, selected ? StripSelected : (hover ? StripHover : StripColor));
                    if (selected) GoldLines(row);
                    Fill(new Rect(row.x + 8f, row.y + 10f, 4f, row.height - 20f), group.Color);
                    Brackets(row, BracketColor, 9f);

                    ShadowLabel(new Rect(row.x + 22f, row.y + 6f, row.width - 90f, 24f), group.DisplayName, nameStyle);
                    ShadowLabel(new Rect(row.x + 22f, row.y + 29f, row.width - 90f, 18f),
                        !visible ? "hidden" : $"{group.Available.Count} items" + (queue is { Repeat: true } ? "  ·  repeat" : ""), smallStyle);

                    // The count badge is left out in edit mode, where the Hide / Show button takes
                    // its spot.
                    int total = queue?.TotalCount ?? 0;
                    if (total > 0 && !editCategories)
                        ShadowLabel(new Rect(row.xMax - 70f, row.y, 58f, 52f), "x" + total, countStyle);

                    GUI.color = save;
                }

                //per-row switch usually used to hide the categories you never play with
                if (editCategories)
                {
                    var vis = new Rect(row.xMax - 74f, row.y + 10f, 64f, 32f);
                    if (Button(vis, visible ? "Hide" : "Show", visible ? ButtonKind.Normal : ButtonKind.Active, over))
                    {
                        // Writes the config toggle, which CollectVisibleGroups picks up on the
                        // next frame; the row's selection click is skipped for this press.
                        CommandItemQueuePlugin.Cfg.CategoryToggle(group).Value = !visible;
                        continue;
                    }
                }

                // Selecting a category resets the item and queue scroll offsets so the new lists
                // start at the beginning.
                if (over && Clicked(row) == 0)
                {
                    selectedKey = group.Key;
                    itemScroll = Vector2.zero;
                    queueScroll = Vector2.zero;
                }
            }

            GUI.EndScrollView();

            if (visibleGroups.Count == 0)
                ShadowLabel(new Rect(area.x + 14f, area.y + 50f, area.width - 28f, 60f), "No categories yet.\nThey appear once the run is loaded.", smallWrapStyle);

            var select = new Rect(area.x + QueueGap, area.yMax - 98f, area.width - 20f, 40f);
            string selectText = editCategories ? "Done" : (hiddenCategoryCount > 0 ? $"Show / hide categories ({hiddenCategoryCount} hidden)" : "Show / hide categories");
            if (Button(select, selectText, editCategories ? ButtonKind.Active : ButtonKind.Normal))
            {
                editCategories = !editCategories;
                if (editCategories) SetStatus("Click Hide / Show next to a category. Hidden categories stay hidden in every run (also in Mod Options).");
            }

            var clearAllButton = new Rect(area.x + QueueGap, area.yMax - 52f, area.width - 20f, 40f);
            // Clear all needs a second click within ConfirmSeconds; only one confirmation is
            // pending at a time, so starting another one replaces it.
            bool confirming = IsConfirming("clearall", this);
            if (Button(clearAllButton, confirming ? "Click again to clear all" : "Clear all queues", confirming ? ButtonKind.Danger : ButtonKind.Normal))
            {
                if (confirming)
                {
                    plugin.Queues.ClearAll();
                    ClearConfirm();
                    SetStatus("All queues cleared.");
                }
                else StartConfirm("clearall", this);
            }
        }

        /// <summary>
        /// Draws the selected category's header with Run once / Repeat / Clear, then the queue
        /// strip, the item grid and a one-line status or hint at the bottom. The header buttons are
        /// laid out right to left from the header's right edge, and the title keeps 440 units clear
        /// for them.
        /// </summary>
        private void DrawMain(Rect area)
        {
            var group = PickupGroups.Find(selectedKey);
            if (group == null)
            {
                Section(area);
                ShadowLabel(area, "Nothing to show yet.", centerStyle);
                return;
            }

            var queue = plugin.Queues.Get(group.Key);

            //header strip (name in the category's own colour so you always see which one you're in)
            var header = new Rect(area.x, area.y, area.width, 60f);
            Fill(header, StripSelected);
            GoldLines(header);
            Brackets(header, BracketColor, 12f);
            Fill(new Rect(header.x + QueueGap, header.y + 12f, 5f, header.height - 24f), group.Color);

            // titleStyle is shared, so its colour becomes the category colour only for this label
            // and is restored right after.
            var titleColor = titleStyle.normal.textColor;
            titleStyle.normal.textColor = group.Color;
            ShadowLabel(new Rect(header.x + 26f, header.y + 4f, header.width - 440f, 34f), group.DisplayName, titleStyle);
            titleStyle.normal.textColor = titleColor;

            ShadowLabel(new Rect(header.x + 26f, header.y + 36f, header.width - 440f, 18f),
                $"{group.Available.Count} items available this run  ·  {queue.TotalCount} queued", smallStyle);

            var clear = new Rect(header.xMax - 14f - 96f, header.y + 12f, 96f, HeaderButtonHeight);
            var repeat = new Rect(clear.x - QueueGap - RepeatButtonWidth, header.y + 12f, RepeatButtonWidth, HeaderButtonHeight);
            var runOnce = new Rect(repeat.x - 4f - RunOnceButtonWidth, header.y + 12f, RunOnceButtonWidth, HeaderButtonHeight);

            if (Button(runOnce, "Run once", queue.Repeat ? ButtonKind.Normal : ButtonKind.Active))
            {
                queue.SetRepeat(false);
                SetStatus(group.DisplayName + ": the queue is used up entry by entry.");
            }

            if (Button(repeat, "Repeat", queue.Repeat ? ButtonKind.Active : ButtonKind.Normal))
            {
                queue.SetRepeat(true);
                SetStatus(group.DisplayName + ": the queue starts over when it reaches the end.");
            }

            if (Button(clear, "Clear", ButtonKind.Normal))
            {
                queue.Clear();
                SetStatus(group.DisplayName + " queue cleared.");
            }

            //queue strip
            var strip = new Rect(area.x, header.yMax + 12f, area.width, 150f);
            DrawQueueStrip(strip, group, queue);

            //item grid
            var grid = new Rect(area.x, strip.yMax + 12f, area.width, area.yMax - 28f - 6f - (strip.yMax + 12f));
            // The grid takes the height between the strip and the bottom 34 units, which hold the
            // 28-high hint line and a 6-unit gap.
            DrawItemGrid(grid, group, queue);

            //hint line
            var hint = new Rect(area.x + 6f, area.yMax - 28f, area.width - 12f, 28f);
            // A status message wins for StatusSeconds after SetStatus; afterwards the standing
            // hint returns, naming the manual-pick key only when one is bound.
            if (!string.IsNullOrEmpty(status) && Time.unscaledTime < statusUntil)
            {
                var save = textStyle.normal.textColor;
                textStyle.normal.textColor = statusIsError ? Red : Gold;
                ShadowLabel(hint, status, textStyle);
                textStyle.normal.textColor = save;
            }
            else
            {
                var manual = CommandItemQueuePlugin.Cfg.ManualPickKey.Value;
                string manualHint = manual.MainKey != KeyCode.None ? $"  ·  Hold {manual} while opening a cube to choose yourself" : "";
                ShadowLabel(hint, "Items a cube can't offer are skipped automatically." + manualHint, smallStyle);
            }
        }

        /// <summary>
        /// Stores the slot area in queueViewRect for FinishPress, DropIndex and the ghost, then
        /// draws the entries in a horizontal scroll view. Slots out of view are skipped, the entry
        /// PeekNextIndex reports gets thick gold brackets and a NEXT label, and entries not
        /// available this run are faded with a red note.
        /// </summary>
        private void DrawQueueStrip(Rect area, PickupGroup group, GroupQueue queue)
        {
            Section(area);
            ShadowLabel(new Rect(area.x + 14f, area.y + 6f, 120f, 28f), "Queue", headerStyle);
            ShadowLabel(new Rect(area.x + 110f, area.y + 8f, area.width - 124f, 24f), "Left +1   ·   Right −1   ·   Drag to reorder   ·   Drag out to remove", smallStyle);

            var box = new Rect(area.x + 14f, area.y + 40f, area.width - 28f, area.height - 44f);
            queueViewRect = box;
            // Uses outerMouse because it is tested against the outer rect before the scroll view
            // begins.
            bool dropTarget = dragging && box.Contains(outerMouse);

            if (queue.Entries.Count == 0)
            {
                if (dropTarget) Fill(box, new Color(Gold.r, Gold.g, Gold.b, 0.12f));
                ShadowLabel(box, dropTarget ? "Drop here" : "Empty – click or drag items below to queue them. The first entry is picked first.", centerStyle);
                return;
            }

            //the entry picked next is recomputed at draw time
            int nextIndex = queue.PeekNextIndex(group.IsAvailable);
            
            // Content is one slot wider than the entries so there is room to drop after the last
            // one; 5 entries give 6*86=516, or the box width when that is larger.
            var content = new Rect(0f, 0f, Mathf.Max(box.width, (queue.Entries.Count + 1) * (QueueSlot + QueueGap)), 98f);
            bool over = box.Contains(Event.current.mousePosition);
            int dropIndex = dropTarget ? DropIndex(queue) : -1;
            queueScroll = GUI.BeginScrollView(box, queueScroll, content, false, false);

            for (int i = 0; i < queue.Entries.Count; i++)
            {
                var entry = queue.Entries[i];
                var slot = new Rect(i * (QueueSlot + QueueGap), 2f, QueueSlot, QueueSlot);
                // A slot is skipped when it lies fully outside the scrolled view plus a 4-unit
                // margin.
                if (slot.xMax < queueScroll.x - 4f || slot.x > queueScroll.x + box.width + 4f) continue;

                // No hover highlight or tooltip while dragging, so only the insertion line marks
                // the target.
                bool hover = !dragging && over && slot.Contains(Event.current.mousePosition);
                bool available = group.IsAvailable(entry.Pickup);
                // The entry being dragged stays in place at 30% alpha until the drop.
                bool source = dragging && dragSource == DragSource.Queue && dragIndex == i;

                if (Event.current.type == EventType.Repaint)
                {
                    var save = GUI.color;
                    if (source) GUI.color = new Color(1f, 1f, 1f, 0.3f);

                    Fill(slot, hover ? StripHover : SlotColor);
                    DrawIcon(slot, entry.Pickup, available);
                    Brackets(slot, i == nextIndex ? Gold : BracketColor, 12f, i == nextIndex ? 3f : 2f);

                    ShadowLabel(new Rect(slot.x + 5f, slot.y + 2f, 30f, 20f), (i + 1).ToString(), slotNumberStyle);

                    //in repeat mode the count doesn't tell the whole story anymore once part of an
                    //iteration is spent: "1/3" = one of this iteration used up
                    string countText = queue.Repeat && i == queue.Cursor && queue.UsedAtCursor > 0 ? $"{queue.UsedAtCursor}/{entry.Count}" : "x" + entry.Count;
                    ShadowLabel(new Rect(slot.x, slot.y + 2f, slot.width - 5f, 22f), countText, countStyle);

                    if (i == nextIndex) ShadowLabel(new Rect(slot.x, slot.yMax + 2f, slot.width, 18f), "NEXT", centeredSmall);
                    else if (!available) ShadowLabel(new Rect(slot.x - 10f, slot.yMax + 2f, slot.width + 20f, 18f), "not in run", centeredSmallRed);

                    GUI.color = save;
                }

                if (hover)
                {
                    hoverPickup = entry.Pickup;
                    hoverHint = available ? $"Queue slot {i + 1}: picked {entry.Count}x" : "Not available in this run – skipped.";
                }

                // Clicks are ignored while dragging or while the pointer is outside the strip.
                if (!over || dragging) continue;
                int button = Clicked(slot);
                // Left only starts a press; the +1, move or removal happens in FinishPress on
                // release.
                if (button == 0) StartPress(DragSource.Queue, i, entry.Pickup);
                else if (button == 1)
                {
                    queue.ChangeEntry(i, -1);
                    // ChangeEntry and RemoveEntry may change the entry list, so the loop stops
                    // instead of going on with indices that may have shifted.
                    break;
                }
                else if (button == 2)
                {
                    queue.RemoveEntry(i);
                    break;
                }
            }

            //insertion line for the entry being dragged
            if (dropIndex >= 0 && Event.current.type == EventType.Repaint)
            {
                // Puts the 4-wide line in the gap before slot dropIndex: for index 2,
                // 2*86-5-2=165, just after slot 1 ends at 162; index 0 gives -7, clamped to 0.
                float x = dropIndex * (QueueSlot + QueueGap) - QueueGap / 2f - 2f;
                Fill(new Rect(Mathf.Max(0f, x), 0f, 4f, 80f), Gold);
            }

            GUI.EndScrollView();
        }

        /// <summary>
        /// Lists the group's members, only the available ones unless ShowUnavailableItems is on, in
        /// a wrapping grid inside a vertical scroll view. Each slot shows its count in the queue
        /// with gold brackets; a left press starts a press handled in FinishPress and a right click
        /// removes one of that pickup from the queue.
        /// </summary>
        private void DrawItemGrid(Rect area, PickupGroup group, GroupQueue queue)
        {
            Section(area);
            ShadowLabel(new Rect(area.x + 14f, area.y + 6f, 120f, 28f), "Items", headerStyle);
            ShadowLabel(new Rect(area.x + 110f, area.y + 8f, area.width - 124f, 24f), "Left add   ·   Right remove   ·   Drag onto the queue to insert at a position", smallStyle);

            bool showEmpty = CommandItemQueuePlugin.Cfg.ShowUnavailableItems.Value;

            visibleItems.Clear();
            foreach (var pickup in group.Members)
            {
                if (showEmpty || group.IsAvailable(pickup)) visibleItems.Add(pickup);
            }
            
            var list = new Rect(area.x + 14f, area.y + 40f, area.width - 20f, area.height - 48f);
            // Columns fit 76-wide slots with 10 between them in the width left after 16 for the
            // scrollbar; adding one gap accounts for there being one gap fewer than slots.
            // Example: 994 wide gives (994-16+10)/86=11.5, so 11 columns using 11*76+10*10=936 of
            // 978.
            int cols = Mathf.Max(1, Mathf.FloorToInt((list.width - 16f + QueueGap) / (QueueSlot + QueueGap)));
            // Rows round up: 25 items in 11 columns need 3 rows, and the content is never shorter
            // than the list.
            int rows = Mathf.CeilToInt(visibleItems.Count / (float)cols);
            var content = new Rect(0f, 0f, list.width - 16f, Mathf.Max(list.height, rows * (QueueSlot + QueueGap) + 4f));
            bool over = list.Contains(Event.current.mousePosition);
            itemScroll = GUI.BeginScrollView(list, itemScroll, content, false, false);

            for (int i = 0; i < visibleItems.Count; i++)
            {
                var pickup = visibleItems[i];
                var slot = new Rect((i % cols) * (QueueSlot + QueueGap) + 2f, (i / cols) * (QueueSlot + QueueGap) + 2f, QueueSlot, QueueSlot);
                // Rows fully outside the scrolled view plus a 4-unit margin are skipped.
                if (slot.yMax < itemScroll.y - 4f || slot.y > itemScroll.y + list.height + 4f) continue;

                bool hover = !dragging && over && slot.Contains(Event.current.mousePosition);
                bool available = group.IsAvailable(pickup);
                int inQueue = queue.CountOf(pickup);

                if (Event.current.type == EventType.Repaint)
                {
                    Fill(slot, hover ? StripHover : SlotColor);
                    DrawIcon(slot, pickup, available);
                    Brackets(slot, inQueue > 0 ? Gold : BracketColor, 12f, inQueue > 0 ? 3f : 2f);
                    if (inQueue > 0) ShadowLabel(new Rect(slot.x, slot.y + 2f, slot.width - 5f, 22f), "x" + inQueue, countStyle);
                }

                if (hover)
                {
                    hoverPickup = pickup;
                    hoverHint = !available ? "Not available in this run – will be skipped." : inQueue > 0 ? $"In queue: {inQueue}x" : "Click to add to the queue.";
                }

                if (!over || dragging) continue;
                int button = Clicked(slot);
                if (button == 0) StartPress(DragSource.Grid, -1, pickup);
                else if (button == 1) queue.RemoveOne(pickup);
            }

            GUI.EndScrollView();

            // Shown after the scroll view when the filter left nothing; with ShowUnavailableItems
            // on this happens only for a group without members.
            if (visibleItems.Count == 0)
                ShadowLabel(list, "No items of this category can drop in this run.", centerStyle);
        }

        /// <summary>
        /// Offers saving all queues as a new build, then lists builds with Load, Update, Delete,
        /// Rename and Auto, or a name field with Save / Cancel for the build being renamed. Update
        /// and Delete need a second click within ConfirmSeconds. A deletion is only recorded in the
        /// loop and carried out after the scroll view ends, so the list is not changed while it is
        /// being iterated.
        /// </summary>
        private void DrawBuilds(Rect area)
        {
            Section(area);
            ShadowLabel(new Rect(area.x + 14f, area.y + 8f, area.width - 28f, 30f), "Builds", headerStyle);

            var save = new Rect(area.x + QueueGap, area.y + 46f, area.width - 20f, 44f);
            if (Button(save, "Save queue as new build", ButtonKind.Active))
            {
                // With nothing queued, saving is refused with an error status.
                if (plugin.Queues.TotalQueued == 0) SetStatus("The queue is empty – nothing to save.", true);
                else
                {
                    var build = plugin.Queues.Snapshot(MakeBuildName());
                    plugin.Builds.Add(build);
                    buildScroll = Vector2.zero;
                    BeginRename(build); //let the player name it right away (also pins the scoreboard)
                    SetStatus("Saved. Type a name and press Enter (or click Save).");
                }
            }

            var buildList = plugin.Builds.Builds;
            var list = new Rect(area.x + QueueGap, save.yMax + 12f, area.width - 20f, area.yMax - (save.yMax + 12f) - 50f);
            // Rows are 150 high on a 160 pitch; the scrollbar width comes off the rows only when
            // they overflow the list.
            bool needsScroll = buildList.Count * (BuildRowHeight + BuildRowGap) > list.height;
            var content = new Rect(0f, 0f, list.width - (needsScroll ? 16f : 0f), buildList.Count * (BuildRowHeight + BuildRowGap));
            bool over = list.Contains(Event.current.mousePosition);

            if (buildList.Count == 0)
                ShadowLabel(list, "No builds yet.\nSet up your queues and save them\nhere to reuse them in later runs.", centerStyle);

            BuildData deleteThis = null;
            buildScroll = GUI.BeginScrollView(list, buildScroll, content, false, false);
            for (int i = 0; i < buildList.Count; i++)
            {
                var build = buildList[i];
                var row = new Rect(0f, i * (BuildRowHeight + BuildRowGap) + 2f, content.width, BuildRowHeight);
                // Rows fully outside the scrolled view plus a 4-unit margin are skipped.
                if (row.yMax < buildScroll.y - 4f || row.y > buildScroll.y + list.height + 4f) continue;

                // By reference: the rename belongs to this exact build object, not to one with the
                // same name.
                bool isRenaming = ReferenceEquals(renaming, build);
                if (Event.current.type == EventType.Repaint)
                {
                    //self-loading builds stand out with the gold markers (plus a sentence below)
                    Fill(row, build.AutoLoad || isRenaming ? StripSelected : StripColor);
                    if (build.AutoLoad || isRenaming) GoldLines(row);
                    Brackets(row, BracketColor, 10f);

                    if (!isRenaming) ShadowLabel(new Rect(row.x + 12f, row.y + 6f, row.width - 24f, 26f), build.Name, nameStyle);
                    ShadowLabel(new Rect(row.x + 12f, row.y + 34f, row.width - 24f, 18f), DescribeBuild(build), smallStyle);

                    if (build.AutoLoad)
                    {
                        var c = smallStyle.normal.textColor;
                        smallStyle.normal.textColor = Gold;
                        ShadowLabel(new Rect(row.x + 12f, row.y + 52f, row.width - 24f, 18f), "Loads automatically at run start", smallStyle);
                        smallStyle.normal.textColor = c;
                    }
                    else ShadowLabel(new Rect(row.x + 12f, row.y + 52f, row.width - 24f, 18f), build.Created.ToString("dd.MM.yyyy HH:mm"), smallStyle);
                }

                // Three equal buttons across a row with 12 padding on each side and two 6-unit
                // gaps: a 310-wide row gives (310-36)/3=91.3 each. The first button row starts 76
                // above the row bottom and the second 40 above, each 32 high, leaving 4 between
                // them.
                float colW = (row.width - 24f - 12f) / 3f;
                float row1 = row.yMax - FirstButtonRowOffset;
                float row2 = row.yMax - 40f;

                if (isRenaming)
                {
                    DrawRenameField(new Rect(row.x + 10f, row.y + 4f, row.width - 20f, 30f));
                    var r1 = new Rect(row.x + 12f, row2, (row.width - 30f) / 2f, 32f);
                    var r2 = new Rect(r1.xMax + 6f, row2, r1.width, 32f);
                    if (Button(r1, "Save name", ButtonKind.Active, over)) CommitRename();
                    if (Button(r2, "Cancel", ButtonKind.Normal, over)) CancelRename();
                    // A row being renamed shows only the name field and its two buttons.
                    continue;
                }
                
                var loadButton = new Rect(row.x + 12f, row1, colW, 32f);
                var updateButton = new Rect(loadButton.xMax + 6f, row1, colW, 32f);
                var deleteButton = new Rect(updateButton.xMax + 6f, row1, colW, 32f);

                float halfW = (row.width - 24f - 6f) / 2f;
                var renameButton = new Rect(row.x + 12f, row2, halfW, 32f);
                var autoButton = new Rect(renameButton.xMax + 6f, row2, halfW, 32f);

                bool confirmingOverwrite = IsConfirming("overwrite", build);
                bool confirmingDelete = IsConfirming("delete", build);
                
                if (Button(loadButton, "Load", ButtonKind.Normal, over))
                {
                    // Apply reports how many build items it could not place; the status mentions
                    // them only when there are any.
                    int skipped = plugin.Queues.Apply(build);
                    SetStatus(skipped > 0 ? $"Loaded '{build.Name}' ({skipped} unknown items skipped)." : $"Loaded '{build.Name}'.");
                }

                string deleteText = confirmingDelete ? "Sure?" : "Delete";
                ButtonKind deleteStyle = confirmingDelete ? ButtonKind.Danger : ButtonKind.Normal;
                if (Button(deleteButton, deleteText, deleteStyle, over))
                {
                    if (confirmingDelete)
                    {
                        // The deletion is carried out after EndScrollView.
                        deleteThis = build;
                        ClearConfirm();
                    }
                    else StartConfirm("delete", build);
                }

                if (Button(renameButton, "Rename", ButtonKind.Normal, over)) BeginRename(build);
                if (Button(autoButton, "Auto", build.AutoLoad ? ButtonKind.Active : ButtonKind.Normal, over))
                {
                    // The status is built after SetAutoLoad, so it reads the build's new AutoLoad
                    // state.
                    plugin.Builds.SetAutoLoad(build, !build.AutoLoad);
                    SetStatus(build.AutoLoad ? $"'{build.Name}' will be loaded automatically at run start." : "Auto-load disabled.");
                }

                string updateText = confirmingOverwrite ? "Sure?" : "Update";
                ButtonKind updateStyle = confirmingOverwrite ? ButtonKind.Danger : ButtonKind.Normal;
                if (Button(updateButton, updateText, updateStyle, over))
                {
                    if (confirmingOverwrite)
                    {
                        // Replaces the build's content with a fresh snapshot of the current queues
                        // under the same name and restamps its time before saving.
                        build.CopyContentFrom(plugin.Queues.Snapshot(build.Name));
                        build.Created = DateTime.Now;
                        plugin.Builds.Save();
                        ClearConfirm();
                        SetStatus($"Updated '{build.Name}' with the current queue.");
                    }
                    else StartConfirm("overwrite", build);
                }
            }

            GUI.EndScrollView();

            if (deleteThis != null)
            {
                //don't keep editing what no longer exists (deleting while that one was being renamed)
                if (ReferenceEquals(renaming, deleteThis)) CancelRename();
                plugin.Builds.Remove(deleteThis);
                SetStatus($"Deleted '{deleteThis.Name}'.");
            }

            ShadowLabel(new Rect(area.x + 14f, area.yMax - 46f, area.width - 28f, 40f), "Each category's Run once / Repeat setting is saved with the build.", smallWrapStyle);
        }

        /// <summary>
        /// Opens the name editor with the build's current name, requests focus on the next repaint
        /// and pins the scoreboard if it is not pinned already; opening another rename replaces the
        /// current one.
        /// </summary>
        private void BeginRename(BuildData build)
        {
            renaming = build;
            renameText = build.Name ?? "";
            focusRename = true;

            //keep the scoreboard open so the player can click into the field
            if (!plugin.Scoreboard.Pinned)
            {
                plugin.Scoreboard.SetPinned(true);
                pinnedForRename = plugin.Scoreboard.Pinned; //did it stick?
            }
        }

        /// <summary>
        /// Trims the typed name; an empty or whitespace-only result keeps the old name but still
        /// closes the editor, while a non-empty one is written to the build and the builds are
        /// saved.
        /// </summary>
        private void CommitRename()
        {
            if (renaming == null) return;
            var name = (renameText ?? "").Trim();
            if (name.Length > 0)
            {
                renaming.Name = name;
                plugin.Builds.Save();
                SetStatus("Renamed to '" + name + "'.");
            }

            EndRename();
        }

        private void CancelRename() => EndRename();

        /// <summary>
        /// Clears keyboard focus so the text field does not keep it once it disappears, then undoes
        /// the pin only if BeginRename set it.
        /// </summary>
        private void EndRename()
        {
            renaming = null;
            GUI.FocusControl(null);

            if (pinnedForRename) plugin.Scoreboard.SetPinned(false); //only undo our own pin
            pinnedForRename = false;
        }

        //field + Enter / Escape while it's focused. The focus is set on the first repaint.
        private void DrawRenameField(Rect r)
        {
            var ev = Event.current;
            // Enter and Escape are handled before the field is drawn and only while it holds
            // focus; using the event keeps the key from reaching anything else.
            if (ev.type == EventType.KeyDown && GUI.GetNameOfFocusedControl() == RenameControl)
            {
                if (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter)
                {
                    ev.Use();
                    CommitRename();
                    return;
                }

                if (ev.keyCode == KeyCode.Escape)
                {
                    ev.Use();
                    CancelRename();
                    return;
                }
            }

            GUI.SetNextControlName(RenameControl);
            // Input is capped at BuildNameMaxLength characters, and a null text is treated as
            // empty.
            renameText = GUI.TextField(r, renameText ?? "", BuildNameMaxLength, textFieldStyle);
            // Focus is requested on a repaint after the named field has been drawn in this pass,
            // then the flag is cleared so the player can click away.
            if (focusRename && ev.type == EventType.Repaint)
            {
                GUI.FocusControl(RenameControl);
                focusRename = false;
            }
        }

        /// <summary>
        /// One line: total picks, then category names (display name when the key is known, else the
        /// raw key), shortened to the first two plus a count, so four categories give "A, B +2";
        /// categories with repeat on are added after "repeat:".
        /// </summary>
        private string DescribeBuild(BuildData b)
        {
            var names = new List<string>();
            foreach (string key in b.Queues.Keys)
            {
                var g = PickupGroups.Find(key);
                names.Add(g != null ? g.DisplayName : key);
            }

            string cats = names.Count <= 2 ? string.Join(", ", names) : names[0] + ", " + names[1] + $" +{names.Count - 2}";
            string line = $"{b.TotalCount} picks  ·  " + cats;

            if (b.RepeatKeys.Count > 0)
            {
                var rep = new List<string>();
                foreach (string key in b.RepeatKeys)
                {
                    var g = PickupGroups.Find(key);
                    rep.Add(g != null ? g.DisplayName : key);
                }

                line += "  ·  repeat: " + string.Join(", ", rep);
            }

            return line;
        }

        //character name + date - readable defaults instead of one word
        private static string MakeBuildName()
        {
            // Takes the display name of the first local user's body; any exception or a missing
            // body leaves who null.
            string who = null;
            try
            {
                var user = LocalUserManager.GetFirstLocalUser();
                var body = user?.cachedBody;
                if (body) who = body.GetDisplayName();
            }
            catch
            {
                //not ingame yet / no body - default name instead
            }

            // Falls back to "Build"; tags are stripped from the name and day, month, hour and
            // minute are appended.
            if (string.IsNullOrEmpty(who)) who = "Build";

            return $"{StripAllTags(who)} · {DateTime.Now:dd.MM. HH:mm}";
        }

        /// <summary>
        /// Draws a tooltip for the hovered pickup: a title bar tinted with the pickup colour at
        /// 85%, the short and long descriptions joined by a blank line, and the hover hint. Heights
        /// come from CalcHeight at the 508-unit text width, so wrapping text makes the box taller.
        /// </summary>
        private void DrawTooltip(float vw, float vh)
        {
            if (!hoverPickup.isValid) return;

            const float w = 540f;
            string title = PickupGroups.DisplayName(hoverPickup);

            //class coloring (health red, damage yellow, ...) - that's how the game itself writes item texts
            string desc = GameRichText(PickupGroups.Description(hoverPickup));

            string longDesc = GameRichText(PickupGroups.LongDescription(hoverPickup));
            // Either description may be empty; the body is then just the other one, and with both
            // empty no body is drawn.
            string body = string.IsNullOrEmpty(longDesc) ? desc : string.IsNullOrEmpty(desc) ? longDesc : desc + "\n\n" + longDesc;

            float titleH = tooltipTitleStyle.CalcHeight(new GUIContent(title), w - 32f);
            // The title bar is at least 52 high and grows when the title wraps.
            float titleBarH = Mathf.Max(52f, titleH + 18f);

            float bodyH = string.IsNullOrEmpty(body) ? 0f : tooltipBodyStyle.CalcHeight(new GUIContent(body), w - 32f);
            float hintH = string.IsNullOrEmpty(hoverHint) ? 0f : 24f;

            float height = titleBarH + 16f + bodyH + (hintH > 0f ? QueueGap + hintH : 0f) + 16f;

            float x = outerMouse.x + 22f;
            float y = outerMouse.y + 22f;
            // Flips to the left of the mouse when the box would come within 8 units of the right
            // edge, and moves up when it would pass the bottom. Example: mouse x 1400 in a
            // 1777.8-wide view gives 1422+540=1962 > 1769.8, so x becomes 1400-540-14=846.
            if (x + w > vw - 8f) x = outerMouse.x - w - 14f;
            if (y + height > vh - 8f) y = vh - height - 8f;

            var box = new Rect(x, y, w, height);
            var titleColor = PickupGroups.PickupColor(hoverPickup);

            var titleBar = new Rect(box.x, box.y, box.width, titleBarH);
            Fill(new Rect(box.x, box.y + titleBarH, box.width, box.height - titleBarH), TooltipBody);
            Fill(titleBar, new Color(titleColor.r * 0.85f, titleColor.g * 0.85f, titleColor.b * 0.85f, 0.96f));

            ShadowLabel(new Rect(box.x + 16f, box.y, w - 32f, titleBarH), title, tooltipTitleStyle);

            float textY = box.y + titleBarH + 16f;
            if (bodyH > 0f)
            {
                ShadowLabel(new Rect(box.x + 16f, textY, w - 32f, bodyH), body, tooltipBodyStyle);
                textY += bodyH + QueueGap;
            }

            if (hintH > 0f) ShadowLabel(new Rect(box.x + 16f, textY, w - 32f, hintH), hoverHint, tooltipHintStyle);
        }
        #endregion
        
        #region Utility stuff for the window
        /// <summary>
        /// Draws a button and returns true on a left press inside it, using the event. With enabled
        /// false it shows no hover and never fires; the scrolled lists pass their over flag here.
        /// Active buttons are gold with dark unshadowed text, Danger ones red.
        /// </summary>
        private bool Button(Rect r, string text, ButtonKind kind, bool enabled = true)
        {
            var ev = Event.current;
            bool hover = enabled && r.Contains(ev.mousePosition);
            if (ev.type == EventType.Repaint)
            {
                var bg = kind switch
                {
                    ButtonKind.Active => hover ? GoldHover : GoldFill,
                    ButtonKind.Danger => hover ? DangerHover : DangerFill,
                    _ => hover ? ButtonHover : ButtonColor
                };

                Fill(r, bg);
                Brackets(r, BracketColor, 8f);
                ShadowLabel(r, text, kind == ButtonKind.Active ? buttonDarkStyle : buttonStyle, kind != ButtonKind.Active);
            }

            if (!enabled || ev.type != EventType.MouseDown || ev.button != 0 || !hover) return false;
            ev.Use();
            return true;
        }

        /// <summary>
        /// Draws the pickup's sprite region inset by 6 units, or its name when no icon is known;
        /// unavailable pickups get 30% of the current alpha, which multiplies with any fade the
        /// caller already set.
        /// </summary>
        private void DrawIcon(Rect r, PickupIndex pickup, bool available)
        {
            var color = GUI.color;
            if (!available) GUI.color = new Color(color.r, color.g, color.b, color.a * 0.30f);

            var icon = new Rect(r.x + 6f, r.y + 6f, r.width - 12f, r.height - 12f);
            // Non-square sprites are fitted inside the square: aspect 2 in a 64x64 area gives
            // 64x32 moved down 16, aspect 0.5 gives 32x64 moved right 16.
            if (PickupGroups.TryGetIcon(pickup, out var texture, out var uv, out float aspect))
            {
                //keep the sprite's aspect instead of squashing it into a square
                if (aspect > 1f)
                {
                    float h = icon.width / aspect;
                    icon = new Rect(icon.x, icon.y + (icon.height - h) / 2f, icon.width, h);
                }
                else if (aspect < 1f)
                {
                    float w = icon.height * aspect;
                    icon = new Rect(icon.x + (icon.width - w) / 2f, icon.y, w, icon.height);
                }

                GUI.DrawTextureWithTexCoords(icon, texture, uv);
            }
            else GUI.Label(icon, PickupGroups.DisplayName(pickup), iconFallbackStyle);

            GUI.color = color;
        }

        /// <summary>
        /// Standard panel background with 16-unit corner brackets.
        /// </summary>
        private static void Section(Rect r)
        {
            Fill(r, PanelColor);
            Brackets(r, BracketColor, 16f);
        }

        //gold accent lines at the top and bottom of a strip
        private static void GoldLines(Rect r)
        {
            Fill(new Rect(r.x, r.y, r.width, 2f), Gold);
            Fill(new Rect(r.x, r.yMax - 2f, r.width, 2f), Gold);
        }

        /// <summary>
        /// Draws four L-shaped corners with each arm at most half the side, so brackets on small
        /// rects meet instead of crossing; length 16 on a 20-high rect gives vertical arms of 10.
        /// </summary>
        private static void Brackets(Rect r, Color c, float length, float thickness = 2f)
        {
            float l = Mathf.Min(length, r.width / 2f);
            float v = Mathf.Min(length, r.height / 2f);

            //top
            Fill(new Rect(r.x, r.y, l, thickness), c);
            Fill(new Rect(r.x, r.y, thickness, v), c);
            Fill(new Rect(r.xMax - l, r.y, l, thickness), c);
            Fill(new Rect(r.xMax - thickness, r.y, thickness, v), c);

            //bottom
            Fill(new Rect(r.x, r.yMax - thickness, l, thickness), c);
            Fill(new Rect(r.x, r.yMax - v, thickness, v), c);
            Fill(new Rect(r.xMax - l, r.yMax - thickness, l, thickness), c);
            Fill(new Rect(r.xMax - thickness, r.yMax - v, thickness, v), c);
        }

        /// <summary>
        /// Draws only on Repaint by tinting Unity's white texture with c and restoring GUI.color,
        /// so callers can call it on every event.
        /// </summary>
        private static void Fill(Rect r, Color c)
        {
            if (Event.current.type != EventType.Repaint) return;
            var saved = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = saved;
        }

        /// <summary>
        /// Empty text draws nothing. On repaint, a copy of the text with all tags removed is drawn
        /// 2 units down and right in the shadow colour, then the real label on top; the style's
        /// colour is restored after the shadow.
        /// </summary>
        private static void ShadowLabel(Rect r, string text, GUIStyle style, bool shadow = true)
        {
            if (string.IsNullOrEmpty(text)) return;

            if (shadow && Event.current.type == EventType.Repaint)
            {
                //the shadow carries no colour tags, so it keeps the labels own colour
                var save = style.normal.textColor;
                style.normal.textColor = Shadow;
                GUI.Label(new Rect(r.x + 2f, r.y + 2f, r.width, r.height), StripAllTags(text), style);
                style.normal.textColor = save;
            }

            GUI.Label(r, text, style);
        }

        /// <summary>
        /// Captures the style name and the shortest body up to the next closing tag, across line
        /// breaks.
        /// </summary>
        private static readonly Regex StyleTag = new(@"<style=([^>]+)>(.*?)</style>", RegexOptions.Compiled | RegexOptions.Singleline);
        /// <summary>
        /// Matches every tag except opening or closing b, i and color, the ones kept for the
        /// labels.
        /// </summary>
        private static readonly Regex UnsupportedTags = new(@"<(?!/?(b|i|color)\b)[^>]*>", RegexOptions.Compiled);
        private static readonly Regex AnyTag = new("<[^>]*>", RegexOptions.Compiled);

        //The <style> spans the item texts use, mapped to colours
        private static readonly Dictionary<string, string> StyleColors = new(StringComparer.OrdinalIgnoreCase)
        {
            { "cIsDamage", "#E5C962" },
            { "cIsHealing", "#C9F24D" },
            { "cIsUtility", "#95CDE5" },
            { "cIsHealth", "#E25F5F" },
            { "cDeath", "#E25F5F" },
            { "cStack", "#A6A6A6" },
            { "cSub", "#A6A6A6" },
            { "cMono", "#A6A6A6" },
            { "cShrine", "#DFA0FF" },
            { "cArtifact", "#A07FDF" },
            { "cIsVoid", "#ED7FCD" },
            { "cIsLunar", "#307FFF" },
            { "cKeywordName", "#FFFFFF" },
            { "cHumanObjective", "#E5C962" },
            { "cLunarObjective", "#307FFF" },
            { "cWorldEvent", "#FFA34C" },
            { "cUserSetting", "#A6A6A6" }
        };
        
        //Item texts use style tags - this normalizes them to what GUI labels understand.
        private static string GameRichText(string s)
        {
            // Each pass turns the leftmost style span into a color span, or into its plain body
            // when the name is unknown. With nesting the lazy match stops at the first closing
            // tag, so one pass peels one level; three passes handle up to three levels this way.
            if (string.IsNullOrEmpty(s)) return s;

            //<style=..> spans don't exist for GUI labels - turn them into <color> (or drop them), nested ones too
            for (int i = 0; i < 3 && s.Contains("<style="); i++)
                s = StyleTag.Replace(s, m => StyleColors.TryGetValue(m.Groups[1].Value.Trim(), out string hex) ? "<color=" + hex + ">" + m.Groups[2].Value + "</color>" : m.Groups[2].Value);

            // Removes every remaining tag other than b, i and color, including style tags left
            // over from the passes above.
            return UnsupportedTags.Replace(s, "");
        }

        //the drop shadow is drawn from the string itself, so any colours inside it would go too
        private static string StripAllTags(string s) => string.IsNullOrEmpty(s) ? s : AnyTag.Replace(s, "");

        /// <summary>
        /// Replaces any current message, which then stays for StatusSeconds of unscaled time.
        /// </summary>
        private void SetStatus(string message, bool error = false)
        {
            status = message;
            statusIsError = error;
            statusUntil = Time.unscaledTime + StatusSeconds;
        }

        /// <summary>
        /// True only for the same action on the same object within ConfirmSeconds; one confirmation
        /// is pending at a time, so starting another cancels the previous one.
        /// </summary>
        private bool IsConfirming(string action, object target) => pendingConfirmAction == action && ReferenceEquals(pendingConfirm, target) && Time.unscaledTime < pendingConfirmUntil;

        private void StartConfirm(string action, object target)
        {
            pendingConfirmAction = action;
            pendingConfirm = target;
            pendingConfirmUntil = Time.unscaledTime + ConfirmSeconds;
        }

        /// <summary>
        /// The deadline is left alone; clearing the target and action is enough to make
        /// IsConfirming false.
        /// </summary>
        private void ClearConfirm()
        {
            pendingConfirm = null;
            pendingConfirmAction = null;
        }
        #endregion

        #region Loading the Font and some style options to fit into the window-design of the base-game

        /// <summary>
        /// Builds every style once, on the first draw, after looking up the game font they use.
        /// </summary>
        private void EnsureStyles()
        {
            if (stylesReady) return;
            stylesReady = true;

            gameFont = FindGameFont();

            titleStyle = Make(28, FontStyle.Normal, TextAnchor.MiddleLeft, White);
            headerStyle = Make(22, FontStyle.Normal, TextAnchor.MiddleLeft, White);
            nameStyle = Make(19, FontStyle.Normal, TextAnchor.MiddleLeft, White);
            textStyle = Make(16, FontStyle.Normal, TextAnchor.MiddleLeft, White);
            smallStyle = Make(14, FontStyle.Normal, TextAnchor.MiddleLeft, Muted);
            smallWrapStyle = Make(13, FontStyle.Normal, TextAnchor.UpperLeft, Dim, wordWrap: true);
            centerStyle = Make(16, FontStyle.Normal, TextAnchor.MiddleCenter, Muted, wordWrap: true);
            centeredSmall = Make(13, FontStyle.Normal, TextAnchor.MiddleCenter, Gold);
            centeredSmallRed = Make(12, FontStyle.Normal, TextAnchor.MiddleCenter, Red);
            goldSmallLeft = Make(15, FontStyle.Normal, TextAnchor.MiddleLeft, Gold);
            redSmallLeft = Make(15, FontStyle.Normal, TextAnchor.MiddleLeft, Red);

            countStyle = Make(17, FontStyle.Normal, TextAnchor.UpperRight, White);
            slotNumberStyle = Make(14, FontStyle.Normal, TextAnchor.UpperLeft, Muted);

            buttonStyle = Make(16, FontStyle.Normal, TextAnchor.MiddleCenter, White);
            buttonDarkStyle = Make(16, FontStyle.Normal, TextAnchor.MiddleCenter, new Color(0.10f, 0.09f, 0.05f, 1f));
            tabStyle = Make(17, FontStyle.Normal, TextAnchor.MiddleCenter, Muted);
            tabActiveStyle = Make(17, FontStyle.Normal, TextAnchor.MiddleCenter, new Color(0.10f, 0.09f, 0.05f, 1f));

            tooltipTitleStyle = Make(26, FontStyle.Normal, TextAnchor.MiddleLeft, White, wordWrap: true);
            tooltipBodyStyle = Make(17, FontStyle.Normal, TextAnchor.UpperLeft, new Color(0.80f, 0.82f, 0.86f, 1f), wordWrap: true);
            tooltipHintStyle = Make(15, FontStyle.Italic, TextAnchor.MiddleLeft, Gold);
            iconFallbackStyle = Make(11, FontStyle.Normal, TextAnchor.MiddleCenter, Muted, wordWrap: true);

            //rename field - isn't built from the label style, so the in-game font has to be attached
            //here as well (otherwise it clashes with the rest of the window)
            textFieldStyle = new GUIStyle(GUI.skin.textField)
            {
                fontSize = 18,
                alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset(8, 8, 2, 2),
                margin = new RectOffset(0, 0, 0, 0)
            };
            if (gameFont) textFieldStyle.font = gameFont;

            // Plain dark textures replace the skin's field images; hover, focus and active share
            // the lighter one.
            var back = SolidTexture(new Color(0.06f, 0.07f, 0.09f, 0.95f));
            var focusBack = SolidTexture(new Color(0.10f, 0.11f, 0.14f, 1f));
            textFieldStyle.normal.background = back;
            textFieldStyle.hover.background = focusBack;
            textFieldStyle.focused.background = focusBack;
            textFieldStyle.active.background = focusBack;
            textFieldStyle.normal.textColor = White;
            textFieldStyle.hover.textColor = White;
            textFieldStyle.focused.textColor = White;
            textFieldStyle.active.textColor = White;
        }

        //The game's own Bombard font if it's loaded already, otherwise any RoR2 font that is loaded
        //- never create one.
        private static Font FindGameFont()
        {
            // Scans all loaded Font objects by lower-cased name: one containing "bombard" wins at
            // once, otherwise the first containing "ror" or "risk" is kept; null when neither is
            // found or the scan throws.
            try
            {
                Font fallback = null;
                foreach (var font in Resources.FindObjectsOfTypeAll<Font>())
                {
                    if (!font) continue;
                    var name = font.name.ToLowerInvariant();
                    if (name.Contains("bombard")) return LogFont(font);
                    if (fallback == null && (name.Contains("ror") || name.Contains("risk"))) fallback = font;
                }

                if (fallback) return LogFont(fallback);
            }
            catch (Exception e)
            {
                Log.Warning("Font lookup failed: " + e.Message);
            }

            Log.Info("Game font not available as a Unity font - using the default font.");
            return null;
        }

        /// <summary>
        /// A 1x1 RGBA texture holding one colour, used as a field background; HideAndDontSave keeps
        /// it out of the hierarchy and from being saved or unloaded with scenes.
        /// </summary>
        private static Texture2D SolidTexture(Color c)
        {
            var t = new Texture2D(1, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }

        private static Font LogFont(Font f)
        {
            Log.Info("Using game font: " + f.name);
            return f;
        }

        /// <summary>
        /// Label style from the skin with rich text on so color tags render, no padding or margin
        /// so rects align exactly, and the same colour for normal and hover so labels do not change
        /// on mouse-over.
        /// </summary>
        private GUIStyle Make(int size, FontStyle fontStyle, TextAnchor anchor, Color color, bool wordWrap = false)
        {
            var style = new GUIStyle(GUI.skin.label)
            {
                fontSize = size,
                fontStyle = fontStyle,
                alignment = anchor,
                wordWrap = wordWrap,
                richText = true,
                clipping = TextClipping.Clip,
                padding = new RectOffset(0, 0, 0, 0),
                margin = new RectOffset(0, 0, 0, 0)
            };

            if (gameFont) style.font = gameFont;
            style.normal.textColor = color;
            style.hover.textColor = color;
            return style;
        }

        //button and tab sizes in the window
        private const float TabHeight = 40f;
        private const float TabWidth = 250F;
        private const float HeaderButtonHeight = 36f;
        private const float RepeatButtonWidth = 130f;
        private const float RunOnceButtonWidth = 130f;
        /// <summary>
        /// How long a status message replaces the standing hint line.
        /// </summary>
        private const float StatusSeconds = 4f;
        /// <summary>
        /// Character cap for the rename field.
        /// </summary>
        private const int BuildNameMaxLength = 48;

        //distance of the first button row from the bottom of a build entry
        private const float FirstButtonRowOffset = 76f;

        //height of a build entry and the space between build entries
        private const float BuildRowHeight = 150f;
        private const float BuildRowGap = 10f;
        #endregion

        /// <summary>
        /// Colour scheme for Button: Normal grey, Active gold, Danger red.
        /// </summary>
        private enum ButtonKind
        {
            Normal,
            Active,
            Danger
        }

        /// <summary>
        /// Where a pending press started; None means no press is pending.
        /// </summary>
        private enum DragSource
        {
            None,
            Queue,
            Grid
        }
    }
}
