/*
 * Draws a modal IMGUI window that lists every catalog power and lets the local player pick one as
 * their guardian power. Open only succeeds when the mod is enabled and a living local player
 * exists; it forces an availability refresh and takes modal input, which Close releases again.
 * Draw must run on each GUI pass while IsOpen is true: it scales the layout to the screen, dims
 * the background and hands row rendering to DrawContent and DrawPower. Window position, scroll
 * offsets, lazily built styles and the last error message live in static fields shared by all of
 * these calls. A row click goes to PassivePowerService.Select, and any failure is shown in the
 * footer.
 */
using System;
using UnityEngine;

namespace Sydabex.ForsakenPowerHotbar
{
    /// <summary>A small MonoBehaviour-free singleton for the power selector window.</summary>
    public static class SelectorWindow
    {
        /// <summary>
        /// Passed to GUI.Window on every pass so IMGUI treats each frame's window as the same
        /// window.
        /// </summary>
        private const int WindowId = 17493423; // Stable custom window ID.

        public static bool IsOpen { get; private set; }

        private static Rect _window;
        private static Vector2 _scroll;
        private static Vector2 _detailsScroll;
        private static SelectorStyles _styles;
        /// <summary>
        /// Becomes true once the first Draw has centred the window; after that the dragged position
        /// is kept and only clamped.
        /// </summary>
        private static bool _placed;
        /// <summary>
        /// Footer message; cleared by Open and by a successful selection.
        /// </summary>
        private static string _error;

        public static void Open()
        {
            // Returning early when already open keeps ModalInput.Open and ModalInput.Close paired
            // one to one, since Close also skips when not open.
            if (IsOpen || Plugin.Settings == null || !Plugin.Settings.Enabled.Value)
                return;

            if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead())
                return;

            // Forced so the list reflects the current stones at once instead of waiting for the
            // refresh throttle.
            VanillaPowerAvailability.Refresh(force: true);
            IsOpen = true;
            _error = null;
            _detailsScroll = Vector2.zero;
            ModalInput.Open();
        }

        public static void Close()
        {
            if (!IsOpen)
                return;

            IsOpen = false;
            ModalInput.Close();
        }

        public static void Draw()
        {
            if (!IsOpen || Player.m_localPlayer == null)
                return;

            if (_styles == null)
                _styles = new SelectorStyles();

            Matrix4x4 oldMatrix = GUI.matrix;
            Color oldColor = GUI.color;
            int oldDepth = GUI.depth;

            // Layout uses a 960x720 virtual reference. At 1920x1080 the factor is min(2, 1.5) =
            // 1.5, clamped to 1.35, giving a virtual width of about 1422; at 1280x720 it is
            // exactly 1.
            float scale = Mathf.Clamp(Mathf.Min(Screen.width / 960f, Screen.height / 720f), 0.65f, 1.35f);
            float width = Screen.width / scale;
            float height = Screen.height / scale;
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1f));
            // Lower depth draws in front, so the overlay is placed above other IMGUI layers.
            GUI.depth = -1000;

            // Dims the whole virtual screen behind the window.
            Fill(new Rect(0f, 0f, width, height), new Color(0f, 0f, 0f, 0.55f));
            if (!_placed)
            {
                // Centred on first use, e.g. virtual width 1422 gives x = (1422 - 460) / 2 = 481.
                _window = new Rect((width - 460f) / 2f, (height - 660f) / 2f, 460f, 660f);
                _placed = true;
            }

            // Shrinks on small screens so a 12-unit margin remains on each side.
            _window.width = Mathf.Min(460f, width - 24f);
            _window.height = Mathf.Min(660f, height - 24f);
            ClampWindow(width, height);

            try
            {
                // GUI.Window returns the rect after dragging; storing it back is what makes drags
                // persist.
                _window = GUI.Window(WindowId, _window, DrawContent, GUIContent.none, _styles.Window);
                Event current = Event.current;
                // Marks leftover mouse and scroll events as used so clicks on the dimmed backdrop
                // count as handled for the rest of this GUI pass.
                if (current.type == EventType.MouseDown || current.type == EventType.MouseUp || current.type == EventType.ScrollWheel)
                    current.Use();
            }
            finally
            {
                // Restored in finally so a drawing exception cannot leave the global GUI state
                // scaled, tinted or disabled; DrawPower toggles GUI.enabled.
                GUI.matrix = oldMatrix;
                GUI.color = oldColor;
                GUI.depth = oldDepth;
                GUI.enabled = true;
            }
        }

        private static void ClampWindow(float width, float height)
        {
            // Max keeps the upper bound at least 12, so Clamp stays valid when the window nearly
            // fills the screen (e.g. width 400 and window 376 give range 12..12).
            _window.x = Mathf.Clamp(_window.x, 12f, Mathf.Max(12f, width - _window.width - 12f));
            _window.y = Mathf.Clamp(_window.y, 12f, Mathf.Max(12f, height - _window.height - 12f));
        }

        private static void DrawContent(int id)
        {
            // Content width with a 20-unit margin on both sides.
            float inner = _window.width - 40f;
            Fill(new Rect(0f, 0f, _window.width, 3f), new Color(0.75f, 0.59f, 0.27f));
            GUI.Label(new Rect(20f, 17f, inner - 34f, 30f), "FORSAKEN POWERS", _styles.Title);
            if (GUI.Button(new Rect(_window.width - 50f, 17f, 30f, 28f), "X", _styles.Button))
                Close();

            GUI.Label(new Rect(20f, 51f, inner, 22f), ModeText(), _styles.Small);
            string selectedId = Player.m_localPlayer.GetGuardianPowerName();
            PowerDefinition selectedPower = PowerCatalog.Find(selectedId);
            // Only a catalog power the player has not unlocked counts as locked; ids missing from
            // the catalog are never shown as locked.
            bool lockedSelection = selectedPower != null && !PassivePowerService.IsUnlocked(Player.m_localPlayer, selectedPower);
            string selectedText = "Selected: " + PowerName(selectedId) + (lockedSelection ? " (locked)" : "");
            GUI.Label(new Rect(20f, 85f, inner, 24f), selectedText, _styles.Label);
            // The power list starts 14 units below wherever the details block ends, so its top
            // moves with the details height.
            float top = DrawSelectionDetails(inner) + 14f;

            Fill(new Rect(20f, top - 8f, inner, 1f), new Color(0.25f, 0.28f, 0.31f));
            // Leaves 69 units at the bottom for the footer row.
            float maxH = _window.height - top - 69f;
            // Each row takes 61 units (56 row plus 5 gap); content is 18 units narrower to leave
            // room for the vertical scrollbar.
            _scroll = GUI.BeginScrollView(new Rect(20f, top, inner, maxH), _scroll, new Rect(0f, 0f, inner - 18f, PowerCatalog.All.Count * 61f));
            for (int i = 0; i < PowerCatalog.All.Count; i++)
                DrawPower(PowerCatalog.All[i], new Rect(0f, i * 61f, inner - 18f, 56f), selectedId);
            GUI.EndScrollView();

            float footerY = _window.height - 58f;
            if (!string.IsNullOrEmpty(_error))
                GUI.Label(new Rect(20f, footerY, inner - 112f, 20f), _error, _styles.Small);

            if (GUI.Button(new Rect(_window.width - 120f, footerY - 3f, 100f, 32f), "Close", _styles.Button))
                Close();

            // Only the header strip drags the window, stopping 55 units short of the right edge so
            // the X button stays clickable.
            GUI.DragWindow(new Rect(0f, 0f, _window.width - 55f, 74f));
        }

        /// <summary>
        /// Shows the selected power's details in a scroll view capped at 112 units and returns its
        /// bottom edge: content 80 high returns 193, content 300 high scrolls inside 112 and
        /// returns 225.
        /// </summary>
        private static float DrawSelectionDetails(float inner)
        {
            string details = PowerText.SelectedDetails(Player.m_localPlayer);
            float contentHeight = _styles.Detail.CalcHeight(new GUIContent(details), inner - 18f);
            const float maxViewportHeight = 112f;
            float viewport = Mathf.Min(maxViewportHeight, contentHeight);
            _detailsScroll = GUI.BeginScrollView(new Rect(20f, 113f, inner, viewport), _detailsScroll, new Rect(0f, 0f, inner - 18f, contentHeight));
            GUI.Label(new Rect(0f, 0f, inner - 18f, contentHeight), details, _styles.Detail);
            GUI.EndScrollView();
            return 113f + viewport;
        }

        private static void DrawPower(PowerDefinition power, Rect rect, string selected)
        {
            bool unlocked = PassivePowerService.IsUnlocked(Player.m_localPlayer, power);
            // A selected but locked power is not treated as selected, so its row shows LOCKED.
            bool isSelected = unlocked && selected == power.Id;
            // Locked and already-selected rows are drawn as disabled buttons, which do not report
            // clicks.
            GUI.enabled = unlocked && !isSelected;
            bool clicked = GUI.Button(rect, GUIContent.none, _styles.Row);
            // Re-enabled before the labels so they are not dimmed by the disabled state; locked
            // rows are greyed through GUI.color instead.
            GUI.enabled = true;

            if (isSelected)
                Fill(new Rect(rect.x, rect.y, 3f, rect.height), new Color(0.88f, 0.71f, 0.36f));

            Color oldColor = GUI.color;
            if (!unlocked)
                GUI.color = new Color(0.52f, 0.56f, 0.59f);

            DrawIcon(power.Id, new Rect(rect.x + 9f, rect.y + 9f, 36f, 36f));
            GUI.Label(new Rect(rect.x + 57f, rect.y + 7f, rect.width - 150f, 23f), power.Name, _styles.Name);
            string badge = !unlocked ? "LOCKED" : isSelected ? "SELECTED" : "SELECT";
            GUI.Label(new Rect(rect.xMax - 100f, rect.y + 8f, 88f, 20f), badge, _styles.Badge);
            string subtitle = unlocked ? power.ShortDescription : VanillaPowerAvailability.LockedReason(power);
            GUI.Label(new Rect(rect.x + 57f, rect.y + 31f, rect.width - 65f, 18f), subtitle, _styles.Small);
            GUI.color = oldColor;

            // Selection is handled after drawing, so this frame's row still shows the state from
            // before the click.
            if (!clicked)
                return;

            try
            {
                // A true result resets the details scroll because the details text changes with
                // the new selection.
                if (PassivePowerService.Select(Player.m_localPlayer, power.Id))
                {
                    _detailsScroll = Vector2.zero;
                    _error = null;
                }
                else
                {
                    _error = "Power could not be selected. See the mod log.";
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Power selection failed: " + ex);
                _error = "Selection failed. See the mod log.";
            }
        }

        /// <summary>
        /// Catalog name for an id, else the raw id, or "None" when the id is null or empty.
        /// </summary>
        private static string PowerName(string id)
        {
            foreach (PowerDefinition power in PowerCatalog.All)
                if (power.Id == id) return power.Name;
            return string.IsNullOrEmpty(id) ? "None" : id;
        }

        /// <summary>
        /// In One mode the hint depends on whether the current selection is unlocked; any mode
        /// other than One or All falls through to the vanilla text.
        /// </summary>
        private static string ModeText()
        {
            PowerDefinition selected = PowerCatalog.Find(Player.m_localPlayer.GetGuardianPowerName());
            if (Plugin.Settings.Mode.Value == PowerMode.One)
                return selected != null && PassivePowerService.IsUnlocked(Player.m_localPlayer, selected) ? "PASSIVE  /  Your selected power stays active" : "PASSIVE  /  Defeat a boss and mount its trophy";
            if (Plugin.Settings.Mode.Value == PowerMode.All)
                return "PASSIVE  /  All unlocked powers stay active";
            return "VANILLA  /  Activate your selected power normally";
        }

        private static void DrawIcon(string id, Rect rect)
        {
            if (ObjectDB.instance == null) return;
            // The icon comes from the status effect looked up by the stable hash of the power id;
            // if it or its icon is missing, nothing is drawn.
            StatusEffect status = ObjectDB.instance.GetStatusEffect(id.GetStableHashCode());
            if (status == null || status.m_icon == null) return;
            Sprite sprite = status.m_icon;
            Rect r = sprite.textureRect;
            // Converts the sprite's pixel rect into 0..1 texture coordinates within its atlas,
            // e.g. x 64 and width 32 on a 256-wide texture become 0.25 and 0.125.
            GUI.DrawTextureWithTexCoords(rect, sprite.texture, new Rect(r.x / sprite.texture.width, r.y / sprite.texture.height, r.width / sprite.texture.width, r.height / sprite.texture.height));
        }

        private static void Fill(Rect rect, Color color)
        {
            // Tinting the built-in white texture draws a solid rectangle; the previous colour is
            // restored afterwards.
            Color oldColor = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = oldColor;
        }
    }
}
