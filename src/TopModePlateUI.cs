using UnityEngine;
using UnityEngine.UI;

namespace RunescapeMagicValheim
{
    // Плашка режима вверху HUD: заклинание (активное или наведённое в меню) и его текущий режим
    public class TopModePlateUI : MonoBehaviour
    {
        public static TopModePlateUI Instance { get; private set; }

        private GameObject _plateRoot;
        private Text _plateText;

        public static void Init(Transform hudRoot)
        {
            // Like the radial menu, the plate is built once, under the first HUD root.
            if (Instance != null) return;

            GameObject go = new GameObject("RunescapeTopModePlate", typeof(RectTransform));
            go.transform.SetParent(hudRoot, false);
            Instance = go.AddComponent<TopModePlateUI>();
            Instance.BuildUI();
        }

        private void BuildUI()
        {
            _plateRoot = new GameObject("PlateRoot", typeof(RectTransform), typeof(Image));
            _plateRoot.transform.SetParent(transform, false);
            RectTransform rootRect = _plateRoot.GetComponent<RectTransform>();
            rootRect.anchorMin = new Vector2(0.5f, 1f);
            rootRect.anchorMax = new Vector2(0.5f, 1f);
            rootRect.pivot = new Vector2(0.5f, 1f);
            rootRect.anchoredPosition = new Vector2(0f, -20f);
            rootRect.sizeDelta = new Vector2(440f, 40f);
            Image bgImg = _plateRoot.GetComponent<Image>();
            bgImg.color = new Color(0.06f, 0.05f, 0.04f, 0.75f);
            bgImg.raycastTarget = false;

            // The menu's text style and game font; the menu is built first, in the same HUD wake.
            _plateText = SpellRadialMenu.CreateText(_plateRoot.transform, "PlateText", new Vector2(0f, 0f), 15, new Color(1f, 0.84f, 0.38f), FontStyle.Bold);
            _plateText.GetComponent<RectTransform>().sizeDelta = new Vector2(420f, 36f);

            // Hidden until the local player takes the wand.
            _plateRoot.SetActive(false);
        }

        public void OnModeChanged()
        {
            if (_plateText == null) return;
            Player player = Player.m_localPlayer;
            SpellType spell = SpellRadialMenu.GetActiveOrHoveredSpell();
            SpellRadialMenu.SpellUIInfo info = SpellRadialMenu.GetSpellInfo(player, spell);
            SpellModeInfo mode = SpellModeManager.GetCurrentModeInfo(player, spell);
            _plateText.text = info.Name + "  •  <color=#FFDE59>[" + mode.Name + "]</color>";
        }

        private void Update()
        {
            // Shown only while the local player holds the wand; refreshed when it appears.
            bool show = Player.m_localPlayer != null && WandInputPatches.IsHoldingMagicWand(Player.m_localPlayer);
            if (_plateRoot != null && _plateRoot.activeSelf != show)
            {
                _plateRoot.SetActive(show);
                if (show) OnModeChanged();
            }
        }
    }
}
