/*
 * Keeps one lazily built badge, an orb icon plus a catch count, beside a nameplate's name text.
 * Show reparents it to whichever text it is given, refreshes tint and count, sizes it from that
 * text's font size and places it left of the rendered text. Hide only deactivates it. If building
 * throws once, _failed stops every later attempt and Show does nothing.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VCC.Catching;
using VCC.Core;
using VCC.Data;

namespace VCC.UI
{
    /// <summary>
    /// The little caught-it mark beside the nameplate: the first orb sprite - dark
    /// until the species has been caught - with the species' times count beside it.
    /// Built once and moved to whichever nameplate is showing.
    /// </summary>
    public static class CaughtBadge
    {
        /// <summary>
        /// If the nameplate that owns the badge is destroyed, its child goes too, _go compares
        /// equal to null, and the next Show rebuilds it.
        /// </summary>
        static GameObject _go;
        static RectTransform _rt, _iconRt, _countRt;
        static Image _icon;
        static TextMeshProUGUI _count;
        static bool _failed;

        static readonly Color Never = new Color(0.22f, 0.22f, 0.22f, 0.85f);
        static readonly Color CountColor = new Color(1f, 0.85f, 0.4f);

        public static void Show(TMP_Text name, string speciesKey)
        {
            if (name == null || !VccConfig.ShowCaughtIcon.Value) { Hide(); return; }
            if (_go == null && (_failed || !Make(name))) return;
            if (_rt.parent != name.transform) _rt.SetParent(name.transform, false);

            // The sprite is looked up once; while no tier-1 orb or icon is found, it is looked up
            // again on each call.
            if (_icon.sprite == null)
            {
                var orb = Orbs.ForTier(1);
                _icon.sprite = orb == null ? null : Icons.Item(orb.id);
            }
            var caught = Compendium.Get(speciesKey)?.caught ?? 0;
            _icon.color = caught <= 0 ? Never : Color.white;
            var count = caught > 0 ? "x" + caught : "";
            if (_count.text != count) _count.text = count;  // only set when it changes
            // Example: font size 20 gives a 26-unit icon and a count at 17; font size 8 gives
            // 10.4, raised to the 12 minimum.
            var s = Mathf.Max(12f, name.fontSize * 1.3f);
            _count.fontSize = name.fontSize * 0.85f;
            // With no catches the count is empty and gets zero width, so the badge shrinks to the
            // icon alone.
            var cw = count.Length > 0 ? _count.preferredWidth + 2f : 0f;
            _iconRt.sizeDelta = new Vector2(s, s);
            _countRt.sizeDelta = new Vector2(cw, s);
            _rt.sizeDelta = new Vector2(s + cw, s);

            // The mesh is refreshed first so textBounds match the current text; empty text has
            // zero size, and the position falls back to the centre.
            name.ForceMeshUpdate();
            var bounds = name.textBounds;
            var left = bounds.size.x > 0f ? bounds.min.x : 0f;
            // The pivot sits on the right edge, so this puts the badge's right side 4 units left
            // of the text.
            _rt.localPosition = new Vector3(left - 4f, bounds.size.y > 0f ? bounds.center.y : 0f, 0f);
            if (!_go.activeSelf) _go.SetActive(true);
        }

        public static void Hide()
        {
            if (_go != null && _go.activeSelf) _go.SetActive(false);
        }

        static bool Make(TMP_Text name)
        {
            try
            {
                _go = new GameObject("VCC caught badge", typeof(RectTransform));
                _go.SetActive(false);
                _go.layer = name.gameObject.layer;
                _rt = _go.transform as RectTransform;
                _rt.SetParent(name.transform, false);
                _rt.anchorMin = _rt.anchorMax = new Vector2(0.5f, 0.5f);
                _rt.pivot = new Vector2(1f, 0.5f);

                var iconGo = new GameObject("icon", typeof(RectTransform)) { layer = _go.layer };
                _iconRt = iconGo.transform as RectTransform;
                _iconRt.SetParent(_rt, false);
                // The icon hangs off the left edge and the count off the right, so they sit side
                // by side within the width s + cw set in Show.
                _iconRt.anchorMin = _iconRt.anchorMax = _iconRt.pivot = new Vector2(0f, 0.5f);
                _icon = iconGo.AddComponent<Image>();
                _icon.preserveAspect = true;
                _icon.raycastTarget = false;

                var countGo = new GameObject("count", typeof(RectTransform)) { layer = _go.layer };
                _countRt = countGo.transform as RectTransform;
                _countRt.SetParent(_rt, false);
                _countRt.anchorMin = _countRt.anchorMax = _countRt.pivot = new Vector2(1f, 0.5f);
                _count = countGo.AddComponent<TextMeshProUGUI>();
                _count.font = name.font;
                _count.fontSharedMaterial = name.fontSharedMaterial;
                _count.color = CountColor;
                _count.alignment = TextAlignmentOptions.MidlineRight;
                _count.overflowMode = TextOverflowModes.Overflow;
                _count.raycastTarget = false;
                _count.richText = false;
                _count.text = "";
                return true;
            }
            catch (System.Exception e)
            {
                // Any partly built object is destroyed, so a half-made badge is never shown.
                VccLog.Warn("Caught badge couldn't be made: " + e.Message);
                _failed = true;
                if (_go != null) UnityEngine.Object.Destroy(_go);
                _go = null;
                return false;
            }
        }
    }
}
