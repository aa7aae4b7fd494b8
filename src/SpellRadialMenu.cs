/*
 * Builds and runs a radial spell-selection wheel on the HUD, created entirely in code. Init makes
 * one instance under the HUD root. BuildUI lays out a ring, one slot per SpellType, a centre
 * readout and a side description panel, then hides everything. Show opens the wheel, frees the
 * cursor and marks the current spell. Update maps the mouse direction to a slot, eases a rotating
 * highlight toward it and lets the scroll wheel cycle the hovered spell's mode. Hide makes the
 * hovered slot the current spell if it is unlocked, while GetSpellInfo and GetSpellMilestones turn
 * skill levels and the active mode into the costs, ranges and perks shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace RunescapeMagicValheim
{
    public class SpellRadialMenu : MonoBehaviour
    {
        /// <summary>
        /// Assigned once by Init. Later Init calls return early, so every static helper that reads
        /// Instance sees this single menu.
        /// </summary>
        public static SpellRadialMenu Instance { get; private set; }
        /// <summary>
        /// True only after Init has built the UI and while the wheel's root object is active.
        /// Update and GetActiveOrHoveredSpell rely on it to know whether the wheel is open.
        /// </summary>
        public static bool IsVisible => Instance != null && Instance._menuRoot != null && Instance._menuRoot.activeSelf;

        /// <summary>
        /// Parent of every wheel visual. Show and Hide toggle this one object instead of the
        /// components themselves.
        /// </summary>
        private GameObject _menuRoot;
        private GameObject _highlightObj;
        private RectTransform _highlightRect;
        /// <summary>
        /// Z rotation in degrees that the highlight has right now. Update moves it toward the
        /// target a little each frame.
        /// </summary>
        private float _currentHighlightAngle;
        /// <summary>
        /// Z rotation in degrees the highlight is easing toward. It is set from the mouse angle, or
        /// from the hovered slot while the pointer is inside the dead zone.
        /// </summary>
        private float _targetHighlightAngle;

        /// <summary>
        /// Maps each spell to an icon file name for GetCustomSprite. A spell with no entry keeps
        /// whatever sprite its Icon image already has.
        /// </summary>
        private static readonly Dictionary<SpellType, string> SpellIconFiles = new Dictionary<SpellType, string>
        {
            { SpellType.SpectralAxe, "icon_spectral_axe.png" },
            { SpellType.Splinter, "icon_splinger.png" },
            { SpellType.OreBlast, "icon_ore_blast.png" },
            { SpellType.AreaHarvest, "icon_area_harvest.png" },
            { SpellType.InstantGrow, "icon_instant_grow.png" },
            { SpellType.InventoryRepair, "icon_inventory_repair.png" },
            { SpellType.PieceRepair, "icon_piece_repair.png" },
            { SpellType.Overdrive, "icon_overdrive.png" }
        };

        /// <summary>
        /// Per-slot handles kept so RefreshSlots and UpdateSelectionVisuals can recolour and
        /// rescale a slot without searching the hierarchy. IsUnlocked is recomputed on every Show.
        /// </summary>
        private class RadialSlot
        {
            public SpellType Spell;
            public RectTransform Rect;
            public Image Icon;
            public Image Frame;
            public Image LockOverlay;
            public bool IsUnlocked;
        }
        /// <summary>
        /// Index i is the i-th value from Enum.GetValues, placed clockwise from the top. The mouse
        /// segment number and _hoveredIndex use the same indexing.
        /// </summary>
        private readonly List<RadialSlot> _slots = new List<RadialSlot>();

        /// <summary>
        /// Centre readout texts for the hovered spell, rewritten by UpdateSelectionVisuals.
        /// </summary>
        private Text _titleText;
        private Text _costText;
        private Text _reqText;
        private Text _statsText;

        private GameObject _upgradesPanel;
        private Text _upgradesHeaderTitle;
        private Text _upgradesHeaderSubtitle;
        private Text _upgradesContentText;
        /// <summary>
        /// Index into _slots of the slot under the pointer, or -1 before the first Show. Every
        /// reader checks it against the _slots range before use.
        /// </summary>
        private int _hoveredIndex = -1;

        // Procedural textures
        private static Sprite _circleSprite;
        /// <summary>
        /// Procedural sprites drawn once in BuildUI and shared as statics. CreateText also reads
        /// the static _gameFont, so it depends on BuildUI having run first.
        /// </summary>
        private static Sprite _ringSprite;
        private static Sprite _lockSprite;
        private static Sprite _panelSprite;
        /// <summary>
        /// Font taken from an existing HUD Text so the labels match the game, with Arial as
        /// fallback. It stays null until BuildUI runs.
        /// </summary>
        private static Font _gameFont;

        /// <summary>
        /// Creates the menu under the given HUD transform and builds its UI. Any later call does
        /// nothing while Instance is still set.
        /// </summary>
        public static void Init(Transform hudRoot)
        {
            if (Instance != null) return;

            GameObject go = new GameObject("RunescapeSpellRadialMenu");
            go.transform.SetParent(hudRoot, false);
            Instance = go.AddComponent<SpellRadialMenu>();
            Instance.BuildUI();
        }

        /// <summary>
        /// Builds the whole hierarchy once, in sibling order: ring background, rotating highlight,
        /// slots, centre disc with texts, then the side panel. Later siblings draw on top, so slots
        /// cover the highlight and the centre disc covers the inner ring. The root is deactivated
        /// at the end.
        /// </summary>
        private void BuildUI()
        {
            // Get game font
            Text existing = Hud.instance.GetComponentInChildren<Text>(true);
            // Looks for any Text under the HUD, including inactive ones, to reuse its font.
            _gameFont = existing != null ? existing.font : Resources.GetBuiltinResource<Font>("Arial.ttf");

            // Create textures
            _circleSprite = CreateCircleSprite(256, 0f, 1.0f);
            // A 512 px ring whose inner radius is 0.44 of half the size (about 112.6 px) and whose
            // outer radius is 0.98 of it (about 250.9 px). It is drawn white so the Image colour
            // can tint it.
            _ringSprite = CreateCircleSprite(512, 0.44f, 0.98f);
            _lockSprite = CreateLockSprite(128);
            // A 48×48 bordered panel with a 4 px nine-slice border, used stretched as the side
            // panel's background.
            _panelSprite = CreatePanelSprite(48, 48, 4);

            _menuRoot = new GameObject("MenuRoot", typeof(RectTransform));
            _menuRoot.transform.SetParent(this.transform, false);
            RectTransform rootRect = _menuRoot.GetComponent<RectTransform>();
            rootRect.anchorMin = new Vector2(0.5f, 0.5f);
            rootRect.anchorMax = new Vector2(0.5f, 0.5f);
            // A 560 px square centred on the screen. The slot orbit, the centre disc and the panel
            // offset are all measured from this centre.
            rootRect.sizeDelta = new Vector2(560f, 560f);

            // 1. Ring Background
            GameObject bgGo = new GameObject("WheelBg", typeof(RectTransform), typeof(Image));
            bgGo.transform.SetParent(_menuRoot.transform, false);
            bgGo.GetComponent<RectTransform>().sizeDelta = new Vector2(560f, 560f);
            Image bgImg = bgGo.GetComponent<Image>();
            
            // A Wheel_bg.png, if present, replaces the procedural ring and is shown untinted.
            Sprite customBg = GetCustomSprite("Wheel_bg.png");
            if (customBg != null)
            {
                bgImg.sprite = customBg;
                bgImg.color = Color.white;
            }
            else
            {
                bgImg.sprite = _ringSprite;
                // Without a custom image the white ring sprite is tinted to a dark, mostly opaque
                // brown.
                bgImg.color = new Color(0.16f, 0.12f, 0.09f, 0.94f); // Dark parchment brass
            }
            bgImg.preserveAspect = true;
            bgImg.raycastTarget = false;

            // 2. Glowing Sector Highlight
            _highlightObj = new GameObject("SectorHighlight", typeof(RectTransform), typeof(Image));
            _highlightObj.transform.SetParent(_menuRoot.transform, false);
            _highlightRect = _highlightObj.GetComponent<RectTransform>();
            _highlightRect.sizeDelta = new Vector2(560f, 560f);
            Image highImg = _highlightObj.GetComponent<Image>();

            // The highlight is only visible with a custom sprite. Otherwise it stays fully
            // transparent, although Update still rotates it.
            Sprite customHighlight = GetCustomSprite("sector_highlight.png");
            if (customHighlight != null)
            {
                highImg.sprite = customHighlight;
                highImg.color = Color.white;
            }
            else
            {
                highImg.color = Color.clear;
            }
            highImg.preserveAspect = true;
            highImg.raycastTarget = false;

            // Enum.GetValues returns values sorted by their numeric value, which fixes the slot
            // order used everywhere else.
            SpellType[] spells = (SpellType[])Enum.GetValues(typeof(SpellType));
            // Slot centres sit 185 px from the wheel centre. With 88 px slots, the outer slot edge
            // reaches about 229 px, inside the 280 px half-width of the wheel.
            float orbitRadius = 185f;

            // Get custom slot frame
            Sprite slotFrame = GetCustomSprite("Slot_Frame.png");

            for (int i = 0; i < spells.Length; i++)
            {
                // Start at 90° (straight up) and step clockwise by an equal share of the circle.
                // With eight spells, i = 2 gives 0° and lands the slot at (185, 0), directly right
                // of centre.
                float angleDeg = 90f - (i * (360f / spells.Length));
                float angleRad = angleDeg * Mathf.Deg2Rad;
                Vector2 pos = new Vector2(Mathf.Cos(angleRad), Mathf.Sin(angleRad)) * orbitRadius;

                GameObject slotGo = new GameObject($"Slot_{spells[i]}", typeof(RectTransform));
                slotGo.transform.SetParent(_menuRoot.transform, false);
                RectTransform slotRt = slotGo.GetComponent<RectTransform>();
                slotRt.anchoredPosition = pos;
                slotRt.sizeDelta = new Vector2(88f, 88f);

                // Spell Icon
                GameObject iconGo = new GameObject("Icon", typeof(RectTransform), typeof(Image));
                iconGo.transform.SetParent(slotGo.transform, false);
                iconGo.GetComponent<RectTransform>().sizeDelta = new Vector2(88f, 88f);
                Image iconImg = iconGo.GetComponent<Image>();
                iconImg.preserveAspect = true;
                iconImg.raycastTarget = false;

                // Only custom PNG icons are applied here. RefreshSlots adds the fallback to game
                // item icons once ObjectDB is available on Show.
                if (SpellIconFiles.TryGetValue(spells[i], out string fileName))
                {
                    Sprite customSpell = GetCustomSprite(fileName);
                    if (customSpell != null)
                    {
                        iconImg.sprite = customSpell;
                    }
                }

                // Slot Frame
                GameObject frameGo = new GameObject("SlotFrame", typeof(RectTransform), typeof(Image));
                frameGo.transform.SetParent(slotGo.transform, false);
                frameGo.GetComponent<RectTransform>().sizeDelta = new Vector2(88f, 88f);
                Image frameImg = frameGo.GetComponent<Image>();
                // With no Slot_Frame.png the frame Image has no sprite and draws as a plain square
                // in its colour.
                if (slotFrame != null)
                {
                    frameImg.sprite = slotFrame;
                }
                frameImg.preserveAspect = true;
                frameImg.raycastTarget = false;

                // Lock Overlay
                GameObject lockGo = new GameObject("LockOverlay", typeof(RectTransform), typeof(Image));
                lockGo.transform.SetParent(slotGo.transform, false);
                lockGo.GetComponent<RectTransform>().sizeDelta = new Vector2(36f, 36f);
                Image lockImg = lockGo.GetComponent<Image>();
                lockImg.sprite = _lockSprite;
                lockImg.color = new Color(0.95f, 0.35f, 0.35f, 0.95f);
                lockImg.raycastTarget = false;
                lockGo.SetActive(false);

                // Slots are appended in loop order, so _slots[i] always holds spells[i].
                _slots.Add(new RadialSlot
                {
                    Spell = spells[i],
                    Rect = slotRt,
                    Icon = iconImg,
                    Frame = frameImg,
                    LockOverlay = lockImg
                });
            }

            // Center Container Circle
            GameObject centerGo = new GameObject("CenterContainer", typeof(RectTransform), typeof(Image));
            centerGo.transform.SetParent(_menuRoot.transform, false);
            centerGo.GetComponent<RectTransform>().sizeDelta = new Vector2(230f, 230f);
            Image centerImg = centerGo.GetComponent<Image>();
            centerImg.sprite = _circleSprite;
            // A translucent dark disc of 230 px that backs the four centre texts.
            centerImg.color = new Color(0.06f, 0.05f, 0.04f, 0.55f);
            centerImg.raycastTarget = false;

            // The four centre lines are stacked by vertical offset: title at +52, cost at +14,
            // stats at −18, requirement at −54.
            _titleText = CreateText(centerGo.transform, "Title", new Vector2(0f, 52f), 18, new Color(1f, 0.84f, 0.38f), FontStyle.Bold);
            _costText = CreateText(centerGo.transform, "Cost", new Vector2(0f, 14f), 14, Color.white, FontStyle.Normal);
            _statsText = CreateText(centerGo.transform, "Stats", new Vector2(0f, -18f), 13, new Color(0.72f, 0.86f, 1f), FontStyle.Normal);
            _reqText = CreateText(centerGo.transform, "Req", new Vector2(0f, -54f), 13, new Color(0.88f, 0.88f, 0.88f), FontStyle.Bold);

            // Right Side Description Panel
            _upgradesPanel = new GameObject("UpgradesPanel", typeof(RectTransform), typeof(Image));
            _upgradesPanel.transform.SetParent(_menuRoot.transform, false);
            RectTransform upgRect = _upgradesPanel.GetComponent<RectTransform>();
            upgRect.anchorMin = new Vector2(0.5f, 0.5f);
            upgRect.anchorMax = new Vector2(0.5f, 0.5f);
            upgRect.pivot = new Vector2(0f, 0.5f);
            // The pivot is on the panel's left edge, so the panel starts 310 px right of the wheel
            // centre. That is just outside the 280 px wheel radius, and the panel grows rightward
            // from there.
            upgRect.anchoredPosition = new Vector2(310f, 0f);
            upgRect.sizeDelta = new Vector2(370f, 520f);
            Image upgImg = _upgradesPanel.GetComponent<Image>();
            upgImg.sprite = _panelSprite;
            // Sliced drawing keeps the panel sprite's 4 px border crisp however tall the panel is
            // stretched.
            upgImg.type = Image.Type.Sliced;
            upgImg.color = Color.white;

            // Header Title
            GameObject headerGo = new GameObject("HeaderTitle", typeof(RectTransform), typeof(Text), typeof(Shadow));
            headerGo.transform.SetParent(_upgradesPanel.transform, false);
            RectTransform ht = headerGo.GetComponent<RectTransform>();
            ht.anchorMin = new Vector2(0f, 1f);
            ht.anchorMax = new Vector2(1f, 1f);
            ht.pivot = new Vector2(0.5f, 1f);
            ht.anchoredPosition = new Vector2(0f, -14f);
            // With anchors spanning the full width, a width of −24 insets the header 12 px on each
            // side. The 26 px height hangs down from 14 px below the panel's top edge.
            ht.sizeDelta = new Vector2(-24f, 26f);
            _upgradesHeaderTitle = headerGo.GetComponent<Text>();
            _upgradesHeaderTitle.font = _gameFont;
            _upgradesHeaderTitle.fontSize = 17;
            _upgradesHeaderTitle.fontStyle = FontStyle.Bold;
            _upgradesHeaderTitle.alignment = TextAnchor.MiddleCenter;
            _upgradesHeaderTitle.color = new Color(1f, 0.82f, 0.35f);
            _upgradesHeaderTitle.text = "ОПИСАНИЕ";
            _upgradesHeaderTitle.supportRichText = true;
            Shadow ht_shadow = headerGo.GetComponent<Shadow>();
            ht_shadow.effectColor = new Color(0f, 0f, 0f, 0.95f);
            ht_shadow.effectDistance = new Vector2(1.5f, -1.5f);

            // Header Subtitle
            GameObject subGo = new GameObject("HeaderSubtitle", typeof(RectTransform), typeof(Text), typeof(Shadow));
            subGo.transform.SetParent(_upgradesPanel.transform, false);
            RectTransform ht2 = subGo.GetComponent<RectTransform>();
            ht2.anchorMin = new Vector2(0f, 1f);
            ht2.anchorMax = new Vector2(1f, 1f);
            ht2.pivot = new Vector2(0.5f, 1f);
            // The subtitle sits 42 px below the top, under the 26 px title that starts at 14 px.
            ht2.anchoredPosition = new Vector2(0f, -42f);
            ht2.sizeDelta = new Vector2(-24f, 22f);
            _upgradesHeaderSubtitle = subGo.GetComponent<Text>();
            _upgradesHeaderSubtitle.font = _gameFont;
            _upgradesHeaderSubtitle.fontSize = 13;
            _upgradesHeaderSubtitle.fontStyle = FontStyle.Normal;
            _upgradesHeaderSubtitle.alignment = TextAnchor.MiddleCenter;
            _upgradesHeaderSubtitle.color = new Color(0.9f, 0.9f, 0.9f);
            _upgradesHeaderSubtitle.supportRichText = true;
            Shadow hts_shadow = subGo.GetComponent<Shadow>();
            hts_shadow.effectColor = new Color(0f, 0f, 0f, 0.95f);
            hts_shadow.effectDistance = new Vector2(1.2f, -1.2f);

            // Divider
            GameObject divGo = new GameObject("Divider", typeof(RectTransform), typeof(Image));
            divGo.transform.SetParent(_upgradesPanel.transform, false);
            RectTransform div = divGo.GetComponent<RectTransform>();
            div.anchorMin = new Vector2(0f, 1f);
            div.anchorMax = new Vector2(1f, 1f);
            div.pivot = new Vector2(0.5f, 1f);
            div.anchoredPosition = new Vector2(0f, -68f);
            div.sizeDelta = new Vector2(-28f, 2f);
            Image divImg = divGo.GetComponent<Image>();
            divImg.color = new Color(0.72f, 0.55f, 0.25f, 0.75f);

            // Content Text
            GameObject txtGo = new GameObject("ContentText", typeof(RectTransform), typeof(Text), typeof(Shadow));
            txtGo.transform.SetParent(_upgradesPanel.transform, false);
            RectTransform ct = txtGo.GetComponent<RectTransform>();
            ct.anchorMin = new Vector2(0f, 0f);
            ct.anchorMax = new Vector2(1f, 1f);
            ct.pivot = new Vector2(0.5f, 0.5f);
            ct.offsetMin = new Vector2(18f, 14f);
            // The content fills the panel except 18 px on the sides, 14 px at the bottom and 76 px
            // at the top, which clears the header and the divider.
            ct.offsetMax = new Vector2(-18f, -76f);

            _upgradesContentText = txtGo.GetComponent<Text>();
            _upgradesContentText.font = _gameFont;
            _upgradesContentText.fontSize = 13;
            _upgradesContentText.lineSpacing = 1.15f;
            _upgradesContentText.fontStyle = FontStyle.Normal;
            _upgradesContentText.alignment = TextAnchor.UpperLeft;
            _upgradesContentText.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Vertical overflow lets long text run past the box. UpdateSelectionVisuals then grows
            // the panel to fit the text's preferred height.
            _upgradesContentText.verticalOverflow = VerticalWrapMode.Overflow;
            _upgradesContentText.supportRichText = true;
            _upgradesContentText.color = Color.white;
            Shadow ct_shadow = txtGo.GetComponent<Shadow>();
            ct_shadow.effectColor = new Color(0f, 0f, 0f, 0.95f);
            ct_shadow.effectDistance = new Vector2(1f, -1f);


            // The wheel stays hidden until Show, so IsVisible is false right after Init.
            _menuRoot.SetActive(false);
        }

        /// <summary>
        /// Opens the wheel for the player. It recomputes which slots are unlocked, puts the hover
        /// and highlight on the current spell, updates all text, then frees the cursor.
        /// </summary>
        public void Show(Player player)
        {
            // Does nothing before BuildUI has run or without a player. All later steps read the
            // player's skills.
            if (_menuRoot == null || player == null) return;

            _menuRoot.SetActive(true);
            // This must run before UpdateSelectionVisuals, which reads each slot's IsUnlocked to
            // choose colours.
            RefreshSlots(player);

            // The current spell's enum value is used directly as the slot index. This lines up
            // with slot order because slots follow Enum.GetValues order.
            _hoveredIndex = (int)RunescapeMagicPlugin.CurrentSpell;
            // Uses the same mapping as Update's mouse path, slot k → 45 − 45·k degrees. For
            // example, slot 0 gives 45° and slot 2 gives −45°.
            float startAngle = 45f - (_hoveredIndex * 45f);
            _currentHighlightAngle = startAngle;
            _targetHighlightAngle = startAngle;

            if (_highlightRect != null)
            {
                // Setting the rotation directly, with current and target equal, makes the
                // highlight appear on the current spell without easing from the angle left at the
                // last Hide.
                _highlightRect.localRotation = Quaternion.Euler(0, 0, startAngle);
            }

            UpdateSelectionVisuals(player);

            if (TopModePlateUI.Instance != null) TopModePlateUI.Instance.OnModeChanged();

            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }

        /// <summary>
        /// Closes the wheel. If a slot is hovered and unlocked it becomes the current spell with a
        /// top-left message. A locked slot gets a centre-screen refusal and the previous spell is
        /// kept.
        /// </summary>
        public void Hide(Player player)
        {
            // Returns early if the wheel is already closed, so repeated Hide calls cannot
            // re-select a spell or relock the cursor twice.
            if (_menuRoot == null || !_menuRoot.activeSelf) return;

            if (_hoveredIndex >= 0 && _hoveredIndex < _slots.Count && player != null)
            {
                var slot = _slots[_hoveredIndex];
                if (slot.IsUnlocked)
                {
                    RunescapeMagicPlugin.CurrentSpell = slot.Spell;
                    if (TopModePlateUI.Instance != null) TopModePlateUI.Instance.OnModeChanged();
                    SpellUIInfo info = GetSpellInfo(player, slot.Spell);
                    player.Message(MessageHud.MessageType.TopLeft, "Выбрано заклинание: " + info.Name);
                }
                else
                {
                    player.Message(MessageHud.MessageType.Center, "Это заклинание еще не открыто!");
                }
            }

            // Deactivating the root makes IsVisible false before the plate is refreshed.
            // GetActiveOrHoveredSpell therefore returns the current spell from then on.
            _menuRoot.SetActive(false);
            // The plate goes back from the hovered spell to the current one (also after a refusal).
            if (TopModePlateUI.Instance != null) TopModePlateUI.Instance.OnModeChanged();

            // The cursor is locked and hidden again only when a game camera exists. Without one it
            // is left as it is.
            if (GameCamera.instance != null)
            {
                ZCursor.LockState = CursorLockMode.Locked;
                ZCursor.Hide();
            }
        }

        /// <summary>
        /// Runs every frame but does work only while the wheel is open and a local player exists.
        /// It handles scroll-wheel mode changes first, then hover selection, then the highlight
        /// easing.
        /// </summary>
        private void Update()
        {
            if (!IsVisible || Player.m_localPlayer == null) return;
            Player player = Player.m_localPlayer;

            // Unlocks and shows the cursor every frame the wheel is open, not only once in Show.
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();

            // Any scroll above a small threshold moves one mode step: forward for a positive axis
            // value, backward for a negative one.
            float scroll = Input.GetAxis("Mouse ScrollWheel");
            if (Mathf.Abs(scroll) > 0.01f)
            {
                int dir = scroll > 0f ? 1 : -1;
                // Cycles the mode of the hovered spell. If nothing valid is hovered, it falls back
                // to the current spell's enum value as the slot index.
                int activeIdx = (_hoveredIndex >= 0 && _hoveredIndex < _slots.Count) ? _hoveredIndex : (int)RunescapeMagicPlugin.CurrentSpell;
                if (activeIdx >= 0 && activeIdx < _slots.Count)
                {
                    SpellType st = _slots[activeIdx].Spell;
                    SpellModeManager.CycleMode(player, st, dir);
                    if (TopModePlateUI.Instance != null) TopModePlateUI.Instance.OnModeChanged();
                    UpdateSelectionVisuals(player);
                    if (TopModePlateUI.Instance != null) TopModePlateUI.Instance.OnModeChanged();
                }
            }

            // The direction is measured from the screen centre because the wheel root is anchored
            // at the centre of the HUD.
            Vector2 screenCenter = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            Vector2 mousePos = Input.mousePosition;
            Vector2 dir2d = mousePos - screenCenter;

            // Within 35 px of the centre the pointer is treated as resting. The hovered slot is
            // kept instead of jumping with small movements.
            if (dir2d.magnitude > 35f)
            {
                float rawAngle = Mathf.Atan2(dir2d.y, dir2d.x) * Mathf.Rad2Deg;
                // Atan2 gives degrees counter-clockwise from the right. Subtracting 45 makes a
                // pointer straight up (90°) target 45°, the same angle Show uses for slot 0.
                _targetHighlightAngle = rawAngle - 45f;

                // Converts to degrees clockwise from the top, shifted by half a 45° segment so
                // each slot's centre falls mid-segment. Pointer up: (0 + 360 + 22.5) % 360 = 22.5
                // → segment 0. Pointer right: 112.5 → segment 2. The sum is never negative,
                // because 90 − raw is at least −90.
                float normalized = (90f - rawAngle + 360f + 22.5f) % 360f;
                // The extra modulo keeps the segment inside the slot list.
                int segment = (int)(normalized / 45f) % _slots.Count;
                
                // Text and scale are rebuilt only when the hovered segment changes, not on every
                // frame of mouse movement.
                if (segment != _hoveredIndex)
                {
                    _hoveredIndex = segment;
                    UpdateSelectionVisuals(player);
                    if (TopModePlateUI.Instance != null) TopModePlateUI.Instance.OnModeChanged();
                }
            }
            else if (_hoveredIndex >= 0 && _hoveredIndex < _slots.Count)
            {
                // Inside the dead zone the highlight returns to the hovered slot's own angle
                // instead of following the pointer.
                _targetHighlightAngle = 45f - (_hoveredIndex * 45f);
            }

            if (_highlightRect != null)
            {
                // LerpAngle takes the short way round across ±180°. Using unscaled time keeps the
                // easing running when the game's time scale is slowed or zero. At 60 fps the
                // factor is about 0.42, closing roughly 42% of the gap each frame, and LerpAngle
                // clamps factors above 1, so very slow frames snap straight to the target.
                _currentHighlightAngle = Mathf.LerpAngle(_currentHighlightAngle, _targetHighlightAngle, Time.unscaledDeltaTime * 25f);
                _highlightRect.localRotation = Quaternion.Euler(0, 0, _currentHighlightAngle);
            }
        }

        /// <summary>
        /// Recomputes each slot's unlock state from the player's levels and reloads its icon and
        /// frame. Lock overlays follow the new state.
        /// </summary>
        private void RefreshSlots(Player player)
        {
            // Cached after the first load by GetCustomSprite, so this lookup costs a dictionary
            // hit unless the file is missing.
            Sprite slotFrame = GetCustomSprite("Slot_Frame.png");

            foreach (var slot in _slots)
            {
                SpellUIInfo info = GetSpellInfo(player, slot.Spell);
                // A slot is unlocked once the effective skill level reaches the spell's ReqLevel.
                // Spells with ReqLevel 0 are therefore always unlocked.
                slot.IsUnlocked = info.EffectiveLevel >= info.ReqLevel;

                if (SpellIconFiles.TryGetValue(slot.Spell, out string fileName))
                {
                    Sprite customSpell = GetCustomSprite(fileName);
                    if (customSpell != null)
                    {
                        slot.Icon.sprite = customSpell;
                    }
                    else
                    {
                        // If there is no custom PNG, the game item icon named in IconPrefab is
                        // used. If that also fails, the slot keeps its current sprite.
                        Sprite vanilla = GetVanillaItemIcon(info.IconPrefab);
                        if (vanilla != null) slot.Icon.sprite = vanilla;
                    }
                }

                if (slotFrame != null) slot.Frame.sprite = slotFrame;

                // These colours are replaced right away on Show, because UpdateSelectionVisuals
                // recolours every slot after RefreshSlots.
                slot.Icon.color = slot.IsUnlocked ? Color.white : new Color(0.35f, 0.35f, 0.35f, 0.6f);
                slot.Frame.color = slot.IsUnlocked 
                    ? new Color(0.9f, 0.85f, 0.75f, 0.95f) 
                    : new Color(0.5f, 0.45f, 0.4f, 0.6f);
                slot.LockOverlay.gameObject.SetActive(!slot.IsUnlocked);
            }
        }

        /// <summary>
        /// Styles every slot as hovered or not, then fills the centre texts and side panel for the
        /// hovered spell. It reads IsUnlocked, so RefreshSlots must have run since the last level
        /// change.
        /// </summary>
        private void UpdateSelectionVisuals(Player player)
        {
            for (int i = 0; i < _slots.Count; i++)
            {
                bool active = (i == _hoveredIndex);
                RadialSlot slot = _slots[i];

                // The hovered slot is drawn at 115% size. All other slots are reset to 100%.
                slot.Rect.localScale = active ? Vector3.one * 1.15f : Vector3.one;
                if (active)
                {
                    slot.Frame.color = slot.IsUnlocked 
                        ? new Color(1f, 0.96f, 0.6f, 1f) 
                        : new Color(0.95f, 0.4f, 0.4f, 0.95f);
                    slot.Icon.color = slot.IsUnlocked 
                        ? Color.white 
                        : new Color(0.45f, 0.35f, 0.35f, 0.75f);
                }
                else
                {
                    slot.Frame.color = slot.IsUnlocked 
                        ? new Color(0.85f, 0.8f, 0.72f, 0.9f) 
                        : new Color(0.45f, 0.4f, 0.35f, 0.55f);
                    slot.Icon.color = slot.IsUnlocked 
                        ? new Color(0.9f, 0.9f, 0.9f, 0.95f) 
                        : new Color(0.35f, 0.35f, 0.35f, 0.6f);
                }
            }

            // Text is left unchanged when no valid slot is hovered.
            if (_hoveredIndex >= 0 && _hoveredIndex < _slots.Count)
            {
                SpellType hoveredSpell = _slots[_hoveredIndex].Spell;
                SpellUIInfo info = GetSpellInfo(player, hoveredSpell);

                _titleText.text = info.Name.ToUpperInvariant();

                // Stamina cost is always shown. A red health cost is appended only when it is
                // above zero.
                string staminaLine = $"{info.StaminaCost} ВЫНОСЛ.";
                if (info.HealthCost > 0f)
                {
                    staminaLine += $"  /  <color=#ff6666>{info.HealthCost} ОЗ</color>";
                }
                _costText.text = staminaLine;

                SpellModeInfo mInfo = SpellModeManager.GetCurrentModeInfo(player, hoveredSpell);
                // Adds the name of the spell's currently selected mode in yellow after the spell's
                // range and radius summary.
                _statsText.text = info.ExtraStats + "  •  <color=#FFDE59>[" + mInfo.Name + "]</color>";

                // Shows how much of the effective level is a bonus over the floored base skill.
                // For example, base 40 and effective 45 show "(40+5)"; no bonus shows nothing.
                float bonus = info.EffectiveLevel - info.BaseLevel;
                string bonusStr = bonus > 0 ? $" <color=#66ff66>({info.BaseLevel}+{bonus})</color>" : "";
                // The requirement line is green once the spell is usable and red while it is
                // locked, using the same comparison as RefreshSlots.
                string reqColor = info.EffectiveLevel >= info.ReqLevel ? "#aaddaa" : "#ff5555";
                string skillName = GetSkillNameRu(info.Skill);
                _reqText.text = $"<color={reqColor}>ТРЕБ: {skillName} УР. {info.ReqLevel}\n(ТЕК: {info.EffectiveLevel}{bonusStr})</color>";

                if (_upgradesPanel != null)
                {
                    _upgradesHeaderTitle.text = "ОПИСАНИЕ";
                    // The spell name is coloured with the spell's Tint converted to an RGB hex
                    // string. Its alpha is not used.
                    _upgradesHeaderSubtitle.text = $"<color=#{ColorUtility.ToHtmlStringRGB(info.Tint)}>{info.Name}</color> — {skillName} ({info.EffectiveLevel} ур.)";

                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("<color=#FFD700><b>Описание режимов:</b></color> <color=#A0A0A0><i>(Смена: Колесо мыши)</i></color>");
                    // A spell with no entry in SpellModeManager.Modes gets only the section
                    // heading, with no mode lines.
                    if (SpellModeManager.Modes.TryGetValue(info.Spell, out var modes))
                    {
                        int activeIdx = SpellModeManager.GetCurrentMode(info.Spell);
                        for (int i = 0; i < modes.Length; i++)
                        {
                            SpellModeInfo m = modes[i];
                            bool isActive = i == activeIdx;
                            bool isUnlocked = m.IsUnlocked(player);
                            // Each mode is drawn in one of three styles: the active mode with a
                            // marker in bright yellow, other unlocked modes in grey, and locked
                            // modes dimmed with their required level in red.
                            if (isActive)
                            {
                                sb.AppendLine("▶ <color=#FFE066><b>" + m.Name + "</b></color> — <color=#FFF5CC>" + m.Description + "</color>");
                            }
                            else if (isUnlocked)
                            {
                                sb.AppendLine("   <color=#C8C8C8><b>" + m.Name + "</b></color> — <color=#A8A8A8>" + m.Description + "</color>");
                            }
                            else
                            {
                                // The ":0" format prints ReqLevel rounded to a whole number.
                                sb.AppendLine($"   <color=#666666><b>{m.Name}</b> — {m.Description} <color=#FF6666>[Требуется {m.ReqLevel:0} ур.]</color></color>");
                            }
                        }
                    }
                    sb.AppendLine("\n<color=#A07830>───────────────────────────────────────</color>\n");

                    sb.AppendLine("<color=#FFD700><b>Прогресс и улучшения:</b></color>");
                    // Milestones reached by the effective level are drawn gold and the rest grey,
                    // so the list shows progress at a glance.
                    List<SpellMilestone> milestones = GetSpellMilestones(info.Spell);
                    foreach (var m in milestones)
                    {
                        string mColor = info.EffectiveLevel >= m.Level ? "#FFD700" : "#707070";
                        sb.AppendLine($"<color={mColor}>• <b>Ур. {m.Level}:</b> {m.Description}</color>");
                    }

                    // TrimEnd drops the newline left by the last AppendLine, so preferredHeight
                    // does not count an empty trailing line.
                    _upgradesContentText.text = sb.ToString().TrimEnd();

                    RectTransform upgRt = _upgradesPanel.GetComponent<RectTransform>();
                    if (upgRt != null)
                    {
                        float preferredHeight = _upgradesContentText.preferredHeight;
                        // The panel is at least 520 px tall and grows with the text. The extra 95
                        // px covers the 76 px top inset and 14 px bottom inset with 5 px to spare;
                        // for example, text 600 px tall gives a 695 px panel.
                        upgRt.sizeDelta = new Vector2(380f, Mathf.Max(520f, preferredHeight + 95f));
                    }
                }
            }
        }

        /// <summary>
        /// While the wheel is open and a slot is hovered this returns that slot's spell; otherwise
        /// it returns the current spell. Hide closes the wheel before refreshing the plate, so the
        /// plate then sees the current spell.
        /// </summary>
        public static SpellType GetActiveOrHoveredSpell()
        {
            if (IsVisible && Instance != null && Instance._hoveredIndex >= 0 && Instance._hoveredIndex < Instance._slots.Count)
            {
                return Instance._slots[Instance._hoveredIndex].Spell;
            }
            return RunescapeMagicPlugin.CurrentSpell;
        }

        /// <summary>
        /// Display data for one spell at the player's present level and mode. It is filled by
        /// GetSpellInfo and read by the menu's text and unlock logic.
        /// </summary>
        public struct SpellUIInfo
        {
            public SpellType Spell;
            public string Name;
            public string IconPrefab;
            public Color Tint;
            public Skills.SkillType Skill;
            public float BaseLevel;
            public float EffectiveLevel;
            public float ReqLevel;
            public float StaminaCost;
            public float HealthCost;
            public string ExtraStats;
        }

        /// <summary>
        /// Builds display values for a spell from the skill it scales with and its active mode.
        /// Each tiered value is a chain of comparisons checked from the highest threshold down. A
        /// null player leaves both levels at 0, so the lowest tier is used.
        /// </summary>
        public static SpellUIInfo GetSpellInfo(Player player, SpellType spell)
        {
            SpellUIInfo info = new SpellUIInfo { Spell = spell };
            // The mode comes from SpellModeManager and is not tied to the player. Mode 0 is the
            // default branch in every case below.
            int activeMode = SpellModeManager.GetCurrentMode(spell);

            switch (spell)
            {
                case SpellType.SpectralAxe:
                    FillSkillLevels(player, Skills.SkillType.WoodCutting, ref info);
                    info.Name = "Призрачный топор";
                    info.IconPrefab = "AxeBronze";
                    info.Tint = new Color(0.50f, 1.00f, 0.90f);
                    info.ReqLevel = 10f;
                    // For example, effective level 40 skips the 75 threshold and meets 35, so the
                    // cost is 15 stamina.
                    info.StaminaCost = info.EffectiveLevel >= 75f ? 5f : info.EffectiveLevel >= 35f ? 15f : 25f;
                    info.HealthCost = 0f;
                    float axeRadius = info.EffectiveLevel >= 55f ? 10f : 5f;
                    info.ExtraStats = activeMode == 1 ? $"Кусторез | Дальность: 20м | Радиус: {axeRadius}м" : $"Лесоруб | Дальность: 20м | Радиус: {axeRadius}м";
                    break;

                case SpellType.Splinter:
                    FillSkillLevels(player, Skills.SkillType.WoodCutting, ref info);
                    info.Name = "Расщепление";
                    info.IconPrefab = "Wood";
                    info.Tint = new Color(1.00f, 0.85f, 0.45f);
                    info.ReqLevel = 25f;
                    info.StaminaCost = info.EffectiveLevel >= 75f ? 15f : 25f;
                    // No health is charged in mode 1, or at any mode once the effective level
                    // reaches 55. Below that, mode 0 costs 10.
                    info.HealthCost = (activeMode == 1 || info.EffectiveLevel >= 55f) ? 0f : 10f;
                    float splinterRadius = info.EffectiveLevel >= 90f ? 25f : info.EffectiveLevel >= 35f ? 15f : 10f;
                    info.ExtraStats = activeMode == 1 ? "Точечное расщепление (дерево / пенёк)" : $"Радиус расщепления: {splinterRadius}м";
                    break;

                case SpellType.OreBlast:
                    FillSkillLevels(player, Skills.SkillType.Pickaxes, ref info);
                    info.Name = "Рудный взрыв";
                    info.IconPrefab = "PickaxeIron";
                    info.Tint = new Color(0.55f, 0.85f, 1.00f);
                    info.ReqLevel = 0f;
                    // The blast radius is computed once. Mode 1 halves it and mode 2 shows no
                    // radius.
                    float blastRadius = info.EffectiveLevel >= 75f ? 6f : info.EffectiveLevel >= 35f ? 4f : 2f;
                    if (activeMode == 1)
                    {
                        // At effective level 30 the full cost is 25, so mode 1 shows Ceil(12.5) =
                        // 13 stamina. The 2 m radius is halved to 1 and printed with at most one
                        // decimal.
                        info.StaminaCost = Mathf.Ceil((info.EffectiveLevel >= 55f ? 10f : 25f) * 0.5f);
                        info.HealthCost = 0f;
                        info.ExtraStats = $"Компактный радиус: {blastRadius * 0.5f:0.#}м";
                    }
                    else if (activeMode == 2)
                    {
                        info.StaminaCost = info.EffectiveLevel >= 55f ? 5f : 15f;
                        info.HealthCost = 0f;
                        info.ExtraStats = "Точечный удар киркой";
                    }
                    else
                    {
                        info.StaminaCost = info.EffectiveLevel >= 55f ? 10f : 25f;
                        info.HealthCost = 0f;
                        info.ExtraStats = $"Радиус взрыва: {blastRadius}м";
                    }
                    break;

                case SpellType.AreaHarvest:
                    FillSkillLevels(player, Skills.SkillType.Farming, ref info);
                    info.Name = "Сбор в радиусе";
                    info.IconPrefab = "Cultivator";
                    info.Tint = new Color(0.75f, 1.00f, 0.40f);
                    info.ReqLevel = 0f;
                    info.StaminaCost = info.EffectiveLevel >= 75f ? 5f : info.EffectiveLevel >= 35f ? 10f : 15f;
                    info.HealthCost = 0f;
                    // Radius tiers are at 20 and 75, while the stamina tiers above step at 35 and
                    // 75.
                    float harvestRadius = info.EffectiveLevel >= 75f ? 15f : info.EffectiveLevel >= 20f ? 10f : 5f;
                    if (activeMode == 1) info.ExtraStats = $"Сбор с земли в инвентарь: {harvestRadius}м";
                    else if (activeMode == 2) info.ExtraStats = $"Точечный сбор одного вида: {harvestRadius}м";
                    else info.ExtraStats = info.EffectiveLevel >= 50f ? $"Радиус: {harvestRadius}м (Автоподбор)" : $"Радиус: {harvestRadius}м";
                    break;

                case SpellType.InstantGrow:
                    FillSkillLevels(player, Skills.SkillType.Farming, ref info);
                    info.Name = "Мгновенный рост";
                    info.IconPrefab = "Raspberries";
                    info.Tint = Color.white;
                    info.ReqLevel = 25f;
                    // Costs and range are worked out for mode 0 first. Modes 1 and 2 halve both
                    // costs, rounding up.
                    float growStamina = info.EffectiveLevel >= 75f ? 15f : 30f;
                    float growHealth = info.EffectiveLevel >= 90f ? 0f : info.EffectiveLevel >= 75f ? 5f : 15f;
                    float growRange = info.EffectiveLevel >= 90f ? 15f : info.EffectiveLevel >= 50f ? 10f : 6f;
                    if (activeMode == 1)
                    {
                        // At effective level 80: stamina Ceil(15 × 0.5) = 8, health Ceil(5 × 0.5)
                        // = 3, and the 10 m range halves to 5 m.
                        info.StaminaCost = Mathf.Ceil(growStamina * 0.5f);
                        info.HealthCost = Mathf.Ceil(growHealth * 0.5f);
                        info.ExtraStats = $"Компактный радиус: {growRange * 0.5f:0.#}м";
                    }
                    else if (activeMode == 2)
                    {
                        info.StaminaCost = Mathf.Ceil(growStamina * 0.5f);
                        info.HealthCost = Mathf.Ceil(growHealth * 0.5f);
                        info.ExtraStats = $"Рост культуры одного вида: {growRange}м";
                    }
                    else
                    {
                        info.StaminaCost = growStamina;
                        info.HealthCost = growHealth;
                        info.ExtraStats = $"Радиус роста: {growRange}м";
                    }
                    break;

                case SpellType.InventoryRepair:
                    FillSkillLevels(player, Skills.SkillType.Crafting, ref info);
                    info.Name = "Ремонт снаряжения";
                    info.IconPrefab = "ArmorIronChest";
                    info.Tint = new Color(1.00f, 0.90f, 0.60f);
                    info.ReqLevel = 10f;
                    info.StaminaCost = info.EffectiveLevel >= 65f ? 15f : 30f;
                    info.HealthCost = info.EffectiveLevel >= 85f ? 0f : (info.EffectiveLevel >= 65f ? 10f : 20f);
                    // The repair share rises 20 points per tier from 20% up to 100% at level 50.
                    // For example, level 45 meets 40 but not 50, giving 80%.
                    int repairPercent = info.EffectiveLevel >= 50f ? 100 : (info.EffectiveLevel >= 40f ? 80 : (info.EffectiveLevel >= 30f ? 60 : (info.EffectiveLevel >= 20f ? 40 : 20)));
                    info.ExtraStats = activeMode == 1 ? $"Сундук / стойка / союзник ({repairPercent}%)" : $"Свой инвентарь ({repairPercent}% прочности)";
                    break;

                case SpellType.PieceRepair:
                    FillSkillLevels(player, Skills.SkillType.Crafting, ref info);
                    info.Name = "Ремонт построек";
                    info.IconPrefab = "Hammer";
                    info.Tint = new Color(0.95f, 0.75f, 0.50f);
                    info.ReqLevel = 0f;
                    info.StaminaCost = info.EffectiveLevel >= 60f ? 10f : 25f;
                    // Mode 1 always costs 10 health. Mode 0 costs none.
                    info.HealthCost = activeMode == 1 ? 10f : 0f;
                    float pieceRadius = info.EffectiveLevel >= 80f ? 25f : info.EffectiveLevel >= 25f ? 15f : 10f;
                    info.ExtraStats = activeMode == 1 ? $"Укрепление до 150%: {pieceRadius}м" : $"Ремонт построек: {pieceRadius}м";
                    break;

                case SpellType.Overdrive:
                    FillSkillLevels(player, Skills.SkillType.Crafting, ref info);
                    info.Name = "Овердрайв механизмов";
                    info.IconPrefab = "SurtlingCore";
                    info.Tint = new Color(1.00f, 0.45f, 0.20f);
                    info.ReqLevel = 30f;
                    float odStamina = info.EffectiveLevel >= 75f ? 20f : 40f;
                    float odHealth = info.EffectiveLevel >= 90f ? 0f : info.EffectiveLevel >= 75f ? 10f : 25f;
                    float odRange = info.EffectiveLevel >= 60f ? 15f : 10f;
                    // The processing limit steps at 45, 60 and 90. Below 45 it stays at the lowest
                    // tier.
                    string odLimit = info.EffectiveLevel >= 90f ? "Всё сырьё" : info.EffectiveLevel >= 60f ? "До 10 ед." : info.EffectiveLevel >= 45f ? "До 5 ед." : "До 3 ед.";
                    if (activeMode == 1)
                    {
                        // Mode 1 halves mode 0's costs, rounding up. For example, at level 50 the
                        // costs of 40 stamina and 25 health show as 20 and 13.
                        info.StaminaCost = Mathf.Ceil(odStamina * 0.5f);
                        info.HealthCost = Mathf.Ceil(odHealth * 0.5f);
                        info.ExtraStats = $"Точечный разгон ({odLimit})";
                    }
                    else
                    {
                        info.StaminaCost = odStamina;
                        info.HealthCost = odHealth;
                        info.ExtraStats = $"Радиус: {odRange}м ({odLimit})";
                    }
                    break;
            }

            // A spell with no case returns only its Spell field set, with empty name and zero
            // costs.
            return info;
        }

        /// <summary>
        /// Upper-case skill labels for the requirement and subtitle lines. Any other skill falls
        /// back to its enum name in upper case.
        /// </summary>
        private static string GetSkillNameRu(Skills.SkillType skill)
        {
            switch (skill)
            {
                case Skills.SkillType.WoodCutting: return "РУБКА ЛЕСА";
                case Skills.SkillType.Pickaxes: return "ШАХТЕР";
                case Skills.SkillType.Farming: return "ЗЕМЛЕДЕЛИЕ";
                case Skills.SkillType.Crafting: return "РЕМЕСЛО";
                default: return skill.ToString().ToUpperInvariant();
            }
        }

        /// <summary>
        /// Records the governing skill even without a player, so the requirement line can still
        /// name it. The levels are filled only when a player is given.
        /// </summary>
        private static void FillSkillLevels(Player player, Skills.SkillType skill, ref SpellUIInfo info)
        {
            info.Skill = skill;
            if (player == null) return;
            // The raw skill level is floored to the whole number shown as the base. The effective
            // level comes unrounded from the plugin and may include bonuses.
            info.BaseLevel = Mathf.Floor(player.GetSkills().GetSkill(skill).m_level);
            info.EffectiveLevel = RunescapeMagicPlugin.GetEffectiveSkillLevel(player, skill);
        }

        /// <summary>
        /// Returns the first icon of the first item prefab in the name list that has one, or null
        /// if ObjectDB is not loaded yet.
        /// </summary>
        private static Sprite GetVanillaItemIcon(string prefabName)
        {
            if (ObjectDB.instance == null || string.IsNullOrEmpty(prefabName)) return null;
            // The "Raspberries" prefab name gets extra berry and flower names to try in order.
            // Every other name is looked up alone.
            string[] fallbacks = prefabName == "Raspberries"
                ? new[] { "Raspberries", "Blueberries", "Cloudberry", "Dandelion" }
                : new[] { prefabName };

            foreach (string name in fallbacks)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
                if (prefab != null && prefab.TryGetComponent<ItemDrop>(out ItemDrop id))
                {
                    // Each link in the chain is null-checked and the icon array must not be empty
                    // before element 0 is read.
                    if (id.m_itemData != null && id.m_itemData.m_shared != null && id.m_itemData.m_shared.m_icons != null && id.m_itemData.m_shared.m_icons.Length > 0)
                    {
                        return id.m_itemData.m_shared.m_icons[0];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Makes a centred 220×48 text box with wrapping, vertical overflow, rich text and a drop
        /// shadow. It uses _gameFont, so BuildUI must have set the font first.
        /// </summary>
        internal static Text CreateText(Transform parent, string name, Vector2 pos, int fontSize, Color color, FontStyle style)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Text), typeof(Shadow));
            go.transform.SetParent(parent, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchoredPosition = pos;
            rt.sizeDelta = new Vector2(220f, 48f);
            Text txt = go.GetComponent<Text>();
            txt.font = _gameFont;
            txt.fontSize = fontSize;
            txt.color = color;
            txt.fontStyle = style;
            txt.alignment = TextAnchor.MiddleCenter;
            txt.horizontalOverflow = HorizontalWrapMode.Wrap;
            txt.verticalOverflow = VerticalWrapMode.Overflow;
            txt.supportRichText = true;
            Shadow sh = go.GetComponent<Shadow>();
            sh.effectColor = new Color(0f, 0f, 0f, 0.95f);
            sh.effectDistance = new Vector2(1.5f, -1.5f);
            return txt;
        }

        /// <summary>
        /// Draws a white disc or ring into a new square texture. Alpha fades over 2 px at each edge
        /// to soften the outline. An inner ratio of 0 gives a filled disc.
        /// </summary>
        private static Sprite CreateCircleSprite(int size, float innerRadiusRatio, float outerRadiusRatio)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color[] colors = new Color[size * size];
            float centerX = size * 0.5f;
            float centerY = size * 0.5f;
            // The radii are fractions of half the texture size. For size 256 and outer ratio 1.0,
            // the disc reaches 128 px, the texture edge.
            float innerR = (size * 0.5f) * innerRadiusRatio;
            float outerR = (size * 0.5f) * outerRadiusRatio;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dist = Vector2.Distance(new Vector2(x, y), new Vector2(centerX, centerY));
                    float alpha = 0f;
                    if (dist >= innerR && dist <= outerR)
                    {
                        // Alpha falls from 1 to 0 across the last 2 px inside the outer radius. A
                        // pixel 1 px inside gets 0.5.
                        float outerAlpha = Mathf.Clamp01((outerR - dist) / 2.0f);
                        // For a ring the inner edge fades the same way. For a disc the inner term
                        // is fixed at 1.
                        float innerAlpha = innerRadiusRatio > 0 ? Mathf.Clamp01((dist - innerR) / 2.0f) : 1.0f;
                        alpha = outerAlpha * innerAlpha;
                    }
                    colors[y * size + x] = new Color(1f, 1f, 1f, alpha);
                }
            }
            tex.SetPixels(colors);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Draws a white padlock on a clear texture: a rectangular body, a half-ring shackle above
        /// it and a round keyhole cut out of the body.
        /// </summary>
        private static Sprite CreateLockSprite(int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color[] colors = new Color[size * size];
            for (int i = 0; i < colors.Length; i++) colors[i] = Color.clear;

            float cx = size * 0.5f;
            // At size 128 the body is 64 px wide and 51 px tall, starting at row 19. It spans rows
            // 19–69 and columns 32–96.
            int bodyW = (int)(size * 0.5f);
            int bodyH = (int)(size * 0.4f);
            int bodyY = (int)(size * 0.15f);

            for (int y = bodyY; y < bodyY + bodyH; y++)
                for (int x = (int)(cx - bodyW/2); x <= (int)(cx + bodyW/2); x++)
                    colors[y * size + x] = Color.white;

            // The shackle is the part of a ring about 17.9–28.2 px from a point on the body's top
            // edge (row 70 at size 128). Only rows from that edge upward are scanned, so only the
            // upper half is drawn.
            float rOut = size * 0.22f;
            float rIn = size * 0.14f;
            float ty = bodyY + bodyH;
            for (int y = (int)ty; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dist = Vector2.Distance(new Vector2(x, y), new Vector2(cx, ty));
                    if (dist >= rIn && dist <= rOut)
                        colors[y * size + x] = Color.white;
                }
            }

            // The keyhole is a disc of radius 6 px at size 128, centred 60% of the way up the body
            // (row 49.6). Its pixels are set back to clear.
            int keyR = (int)(size * 0.05f);
            float keyY = bodyY + bodyH * 0.6f;
            for (int y = (int)(keyY - keyR); y <= (int)(keyY + keyR); y++)
                for (int x = (int)(cx - keyR); x <= (int)(cx + keyR); x++)
                    if (Vector2.Distance(new Vector2(x, y), new Vector2(cx, keyY)) <= keyR)
                        colors[y * size + x] = Color.clear;

            tex.SetPixels(colors);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Fills a texture with a 2 px light gold rim, then a darker band out to the border width,
        /// then a dark fill. The border is also set as nine-slice margins so the rims keep their
        /// size when stretched.
        /// </summary>
        private static Sprite CreatePanelSprite(int w, int h, int border)
        {
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            Color[] colors = new Color[w * h];
            Color outer = new Color(0.72f, 0.55f, 0.25f, 0.95f); 
            Color inner = new Color(0.35f, 0.25f, 0.12f, 0.85f);
            Color fill = new Color(0.10f, 0.08f, 0.06f, 0.96f);

            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // The outer test is checked first, so the first 2 px on every side take the
                    // light colour. The inner band only covers pixels from 2 up to the border
                    // width; with border 4 that is a 2 px band.
                    bool outerBorder = x < 2 || x >= w - 2 || y < 2 || y >= h - 2;
                    bool innerBorder = x < border || x >= w - border || y < border || y >= h - border;
                    if (outerBorder) colors[y * w + x] = outer;
                    else if (innerBorder) colors[y * w + x] = inner;
                    else colors[y * w + x] = fill;
                }
            }
            tex.SetPixels(colors);
            tex.Apply();
            // The Vector4 sets all four nine-slice margins to the border width. Image.Type.Sliced
            // then stretches only the fill area.
            return Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(border, border, border, border));
        }


        /// <summary>
        /// Maps a file name to its loaded sprite, ignoring letter case in the name. Only successful
        /// loads are stored.
        /// </summary>
        private static readonly Dictionary<string, Sprite> _customSpriteCache = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// LoadImage is resolved by name through reflection when the class is first used. If it
        /// cannot be found, the property stays null and every image load reports failure.
        /// </summary>
        private static MethodInfo LoadImageMethod { get; } = AccessTools.Method(
            "UnityEngine.ImageConversion:LoadImage",
            new[] { typeof(Texture2D), typeof(byte[]) });

        /// <summary>
        /// Decodes image bytes into the texture through the reflected method. It returns false for
        /// empty input, a missing method or any exception, and logs an error for exceptions.
        /// </summary>
        private static bool LoadImageIntoTexture(Texture2D tex, byte[] data)
        {
            if (tex == null || data == null || data.Length == 0) return false;
            try
            {
                if (LoadImageMethod != null)
                {
                    return (bool)LoadImageMethod.Invoke(null, new object[] { tex, data });
                }
            }
            catch (Exception e)
            {
                RunescapeMagicPlugin.Log.LogError($"[UI] Ошибка выполнения LoadImage: {e}");
            }
            return false;
        }

        /// <summary>
        /// Returns a sprite for a UI file name, loading it at most once per name when it succeeds.
        /// A name that fails to load is tried again on every call and logs a warning each time.
        /// </summary>
        public static Sprite GetCustomSprite(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return null;
            // A cached entry whose sprite object has been destroyed compares equal to null in
            // Unity. It is then reloaded instead of returned.
            if (_customSpriteCache.TryGetValue(fileName, out Sprite cached) && cached != null)
            {
                return cached;
            }

            Sprite sprite = LoadSpriteFromDisk(fileName);
            if (sprite != null)
            {
                _customSpriteCache[fileName] = sprite;
            }
            return sprite;
        }

        /// <summary>
        /// Gets bytes from a file on disk first and from an embedded assembly resource second. It
        /// then decodes them into a clamped, bilinear-filtered sprite at 100 pixels per unit with a
        /// centred pivot. It returns null when no bytes are found or decoding fails.
        /// </summary>
        private static Sprite LoadSpriteFromDisk(string fileName)
        {
            try
            {
                byte[] data = null;

                string filePath = FindUIFile(fileName);
                if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                {
                    // A read error is swallowed so the embedded resource can still be tried.
                    try { data = File.ReadAllBytes(filePath); } catch { }
                }

                if (data == null || data.Length == 0)
                {
                    data = LoadEmbeddedBytes(fileName);
                }

                if (data == null || data.Length == 0)
                {
                    RunescapeMagicPlugin.Log.LogWarning("[UI] Не найден файл или ресурс иконки: " + fileName);
                    return null;
                }

                // The 2×2 size is only a placeholder, because LoadImage resizes the texture to the
                // decoded image.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (LoadImageIntoTexture(tex, data))
                {
                    tex.wrapMode = TextureWrapMode.Clamp;
                    tex.filterMode = FilterMode.Bilinear;
                    Sprite custom = Sprite.Create(
                        tex,
                        new Rect(0.0f, 0.0f, tex.width, tex.height),
                        new Vector2(0.5f, 0.5f),
                        100f);
                    // The sprite is named after the file without its extension.
                    custom.name = Path.GetFileNameWithoutExtension(fileName);
                    return custom;
                }
            }
            catch (Exception ex)
            {
                RunescapeMagicPlugin.Log.LogError($"[UI] Ошибка создания спрайта {fileName}: {ex}");
            }
            return null;
        }

        /// <summary>
        /// Finds the first manifest resource whose name equals the file name, or ends with "." plus
        /// the file name, ignoring case, and returns its bytes. It returns null on no match or any
        /// error.
        /// </summary>
        private static byte[] LoadEmbeddedBytes(string fileName)
        {
            try
            {
                Assembly asm = typeof(SpellRadialMenu).Assembly;
                string[] names = asm.GetManifestResourceNames();
                string fullName = null;
                foreach (string name in names)
                {
                    // Resource names usually carry namespace and folder prefixes joined with dots,
                    // so matching on the ".file" suffix finds the file wherever it was embedded.
                    if (name.EndsWith("." + fileName, StringComparison.OrdinalIgnoreCase) || name.Equals(fileName, StringComparison.OrdinalIgnoreCase))
                    {
                        fullName = name;
                        break;
                    }
                }


                if (!string.IsNullOrEmpty(fullName))
                {
                    using (Stream stream = asm.GetManifestResourceStream(fullName))
                    {
                        if (stream != null)
                        {
                            // The buffer is sized from the stream's Length and filled with a
                            // single Read call.
                            byte[] buffer = new byte[stream.Length];
                            stream.Read(buffer, 0, buffer.Length);
                            return buffer;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                RunescapeMagicPlugin.Log.LogError($"[UI] Ошибка чтения embedded resource {fileName}: {e}");
            }
            return null;
        }

        /// <summary>
        /// Looks for a UI file in a fixed order and returns the first path that exists, or null. It
        /// checks a UI subfolder beside the assembly, then beside the assembly itself, then two
        /// named plugin subfolders (each with its UI subfolder first). Errors while probing a
        /// location are ignored and the search moves on.
        /// </summary>
        private static string FindUIFile(string fileName)
        {
            try
            {
                string dllLoc = typeof(SpellRadialMenu).Assembly.Location;
                if (!string.IsNullOrEmpty(dllLoc))
                {
                    string dir = Path.GetDirectoryName(dllLoc);
                    string uiPath = Path.Combine(dir, "UI", fileName);
                    if (File.Exists(uiPath)) return uiPath;
                    string besideDllPath = Path.Combine(dir, fileName);
                    if (File.Exists(besideDllPath)) return besideDllPath;
                }
            }
            catch { }

            // The plugin folder comes from BepInEx's paths. It is searched only if that directory
            // exists.
            try
            {
                string pluginPath = BepInEx.Paths.PluginPath;
                if (Directory.Exists(pluginPath))
                {
                    string p1 = Path.Combine(pluginPath, "CaltaRen-RunescapeMagic", "UI", fileName);
                    if (File.Exists(p1)) return p1;
                    string p2 = Path.Combine(pluginPath, "CaltaRen-RunescapeMagic", fileName);
                    if (File.Exists(p2)) return p2;
                    string p3 = Path.Combine(pluginPath, "RunescapeMagic", "UI", fileName);
                    if (File.Exists(p3)) return p3;
                    string p4 = Path.Combine(pluginPath, "RunescapeMagic", fileName);
                    if (File.Exists(p4)) return p4;
                }
            }
            catch { }

            // A hard-coded absolute directory is checked last. When it does not exist the search
            // ends with null.
            string workspace = @"C:\Users\ValtaTix\Desktop\Проекты GPT\RunescapeMagic in Valheim\UI\" + fileName;
            if (File.Exists(workspace)) return workspace;

            return null;
        }
        /// <summary>
        /// Returns the level perks listed in the side panel, in ascending level order for each
        /// spell. Any spell without a case gets an empty list. The panel colours an entry gold once
        /// the effective level reaches its Level.
        /// </summary>
        public static List<SpellMilestone> GetSpellMilestones(SpellType spell)
        {
            List<SpellMilestone> list = new List<SpellMilestone>();
            switch (spell)
            {
                case SpellType.SpectralAxe:
                    list.Add(new SpellMilestone(10f, "Срубает деревья на 15м (требуется топор в инвентаре)"));
                    list.Add(new SpellMilestone(35f, "Затраты выносливости снижены до 15"));
                    list.Add(new SpellMilestone(55f, "Радиус срубания увеличен до 10 метров"));
                    list.Add(new SpellMilestone(75f, "Затраты выносливости снижены до 5"));
                    break;
                case SpellType.Splinter:
                    list.Add(new SpellMilestone(25f, "Расщепляет бревна в радиусе 10м (требуется топор в инвентаре)"));
                    list.Add(new SpellMilestone(35f, "Радиус расщепления увеличен до 15 метров"));
                    list.Add(new SpellMilestone(55f, "Затраты здоровья убраны (0 ОЗ)"));
                    list.Add(new SpellMilestone(75f, "Затраты выносливости снижены до 15"));
                    list.Add(new SpellMilestone(90f, "Радиус расщепления увеличен до 25 метров"));
                    break;
                case SpellType.OreBlast:
                    list.Add(new SpellMilestone(0f, "Добыча камней в радиусе 2м (требуется кирка в инвентаре)"));
                    list.Add(new SpellMilestone(10f, "Добыча меди и олова (любая кирка)"));
                    list.Add(new SpellMilestone(20f, "Добыча железа (бронзовая кирка или лучше)"));
                    list.Add(new SpellMilestone(30f, "Добыча серебра и обсидиана (железная кирка или лучше)"));
                    list.Add(new SpellMilestone(35f, "Радиус взрыва увеличен до 4 метров"));
                    list.Add(new SpellMilestone(40f, "Добыча черного мрамора (кирка из черного металла+)"));
                    list.Add(new SpellMilestone(50f, "Добыча огнеметалла (пепловая кирка)"));
                    list.Add(new SpellMilestone(55f, "Затраты выносливости снижены до 10"));
                    list.Add(new SpellMilestone(60f, "Добыча редких руд и льда"));
                    list.Add(new SpellMilestone(75f, "Радиус взрыва увеличен до 6 метров"));
                    break;
                case SpellType.AreaHarvest:
                    list.Add(new SpellMilestone(0f, "Сбор растений и ягод в радиусе 5м (15 выносливости)"));
                    list.Add(new SpellMilestone(20f, "Радиус сбора увеличен до 10 метров"));
                    list.Add(new SpellMilestone(35f, "Затраты выносливости снижены до 10"));
                    list.Add(new SpellMilestone(50f, "Автосбор ресурсов сразу в инвентарь"));
                    list.Add(new SpellMilestone(75f, "Радиус увеличен до 15м, затраты снижены до 5"));
                    break;
                case SpellType.InstantGrow:
                    list.Add(new SpellMilestone(25f, "Рост овощей и саженцев (Радиус: 6м, 30 вын., 15 ОЗ)"));
                    list.Add(new SpellMilestone(40f, "Выращивание ячменя, льна, берез и дубов"));
                    list.Add(new SpellMilestone(50f, "Радиус мгновенного роста увеличен до 10 метров"));
                    list.Add(new SpellMilestone(60f, "Выращивание маг-грибов, паффов и пеплоносца"));
                    list.Add(new SpellMilestone(75f, "Затраты снижены до 15 выносливости и 5 ОЗ"));
                    list.Add(new SpellMilestone(90f, "Радиус 15м, затраты здоровья убраны (0 ОЗ)"));
                    break;
                case SpellType.InventoryRepair:
                    list.Add(new SpellMilestone(10f, "Починка любого снаряжения на 20% (30 вын., 20 ОЗ)"));
                    list.Add(new SpellMilestone(20f, "Починка любого снаряжения на 40% прочности"));
                    list.Add(new SpellMilestone(30f, "Починка любого снаряжения на 60% прочности"));
                    list.Add(new SpellMilestone(40f, "Починка любого снаряжения на 80% прочности"));
                    list.Add(new SpellMilestone(50f, "Полная починка любого снаряжения на 100% за применение"));
                    list.Add(new SpellMilestone(65f, "Затраты снижены до 15 выносливости и 10 ОЗ"));
                    list.Add(new SpellMilestone(85f, "Затраты здоровья убраны (0 ОЗ)"));
                    break;
                case SpellType.PieceRepair:
                    list.Add(new SpellMilestone(0f, "Ремонт построек в радиусе 10м (25 вын., нужен верстак)"));
                    list.Add(new SpellMilestone(25f, "Радиус ремонта увеличен до 15 метров"));
                    list.Add(new SpellMilestone(40f, "Ремонт построек без наличия верстака рядом"));
                    list.Add(new SpellMilestone(60f, "Затраты выносливости снижены до 10"));
                    list.Add(new SpellMilestone(80f, "Радиус ремонта увеличен до 25 метров"));
                    break;
                case SpellType.Overdrive:
                    list.Add(new SpellMilestone(30f, "Переработка 3 ед. сырья в механизмах 10м (40 вын., 25 ОЗ)"));
                    list.Add(new SpellMilestone(45f, "Мгновенная переработка до 5 ед. сырья"));
                    list.Add(new SpellMilestone(60f, "Радиус 15м, переработка до 10 ед. сырья"));
                    list.Add(new SpellMilestone(75f, "Затраты снижены до 20 выносливости и 10 ОЗ"));
                    list.Add(new SpellMilestone(90f, "Радиус 15м, переработка ВСЕГО сырья без затрат ОЗ"));
                    break;
            }
            return list;
        }

        /// <summary>
        /// One row of the progress list: the skill level at which a perk applies and its display
        /// text.
        /// </summary>
        public struct SpellMilestone
        {
            public float Level;
            public string Description;
            public SpellMilestone(float level, string description)
            {
                Level = level;
                Description = description;
            }
        }
    }
}
