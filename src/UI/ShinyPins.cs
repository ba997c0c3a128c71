/*
 * Keeps one minimap pin for each shiny creature in a shared static list: Add creates the pin and
 * records the creature with a deadline, and Tick updates or drops each entry. Tick must be called
 * again and again, such as from a per-frame update, or pins neither move nor expire. Describe
 * turns the same list into a readable status report. The recoloured pin sprite is built once and
 * then shared by every pin.
 */
using System.Collections.Generic;
using UnityEngine;
using VCC.Catching;
using VCC.Core;

namespace VCC.UI {
  /// Marks shinies on the map with an animated pin that follows the creature.
  ///
  /// A pin is taken off once the creature dies or is hidden, once the player is too far from it, after a few
  /// minutes, or when the setting is turned off.
  public static class ShinyPins {
    /// The ceiling, after which a pin goes regardless.
    private const float MaxSeconds = 300f;
    /// <summary>
    /// Straight-line distance in world units between the creature and the local player, checked in
    /// Tick.
    /// </summary>
    private const float MaxDistance = 300f;

    /// <summary>
    /// Pairs a creature with its minimap pin and the Time.time at which the pin expires.
    /// </summary>
    private class Pin {
      public Character C;
      public Minimap.PinData Data;
      public float Until;
    }
    private static readonly List<Pin> _pins = new List<Pin>();
    private static Sprite _icon;
    private static float _nextTick;

    public static void Add(Character c, string name) {
      if (c == null || VccConfig.ShinyPins == null || !VccConfig.ShinyPins.Value || Minimap.instance == null) return;
      // A creature that is already pinned is ignored, so calling Add twice does not stack pins.
      foreach (var p in _pins) if (p.C == c) return; // already pinned

      var pin = Minimap.instance.AddPin(c.transform.position, Minimap.PinType.Icon3, "Shiny " + name, false, false);
      // When the minimap gives no pin, nothing is tracked, so Tick never sees this creature.
      if (pin == null) return;
      pin.m_animate = true;
      pin.m_doubleSize = true;
      var ic = Icon();
      // Without the sparkle texture the pin keeps the stock Icon3 image.
      if (ic != null) pin.m_icon = ic;

      _pins.Add(new Pin { C = c, Data = pin, Until = Time.time + MaxSeconds });
    }

    public static void Tick() {
      if (_pins.Count == 0 || Time.time < _nextTick) return;
      // Throttles the work to once per second of game time: a tick at 10.2 s skips every call
      // until 11.2 s.
      _nextTick = Time.time + 1f;
      var local = Player.m_localPlayer;
      // Walks backwards so RemoveAt does not shift an entry that has not been checked yet.
      for (int i = _pins.Count - 1; i >= 0; i--) {
        var p = _pins[i];
        // With no local player, every pin counts as gone and is removed.
        bool gone = p.C == null || p.C.IsDead() || CaptureHide.IsHidden(p.C) || Time.time > p.Until
          || local == null || Vector3.Distance(p.C.transform.position, local.transform.position) > MaxDistance
          || !VccConfig.ShinyPins.Value;
        if (gone) {
          // The entry is dropped even when the minimap no longer exists.
          if (Minimap.instance != null) Minimap.instance.RemovePin(p.Data);
          _pins.RemoveAt(i);
        } else {
          // Position only updates once a second, so the pin trails a moving creature slightly.
          p.Data.m_pos = p.C.transform.position;
        }
      }
    }

    public static string Describe() {
      if (_pins.Count == 0) return "pins: none";
      var local = Player.m_localPlayer;
      var outs = new List<string>();
      foreach (var p in _pins) {
        var pos = p.Data != null ? p.Data.m_pos : Vector3.zero;
        float dHere = local != null ? Vector3.Distance(pos, local.transform.position) : 0f;
        // Uses -1 when the creature has been destroyed, and the distance to the player is 0 when
        // there is no player.
        float dCreature = p.C != null ? Vector3.Distance(pos, p.C.transform.position) : -1f;
        bool onMap = Minimap.instance != null && Minimap.instance.m_pins.Contains(p.Data);
        outs.Add(string.Format("{0}: {1:0} m away, {2:0.0} m from its creature, {3:0} s left, on the map {4}",
          p.Data?.m_name, dHere, dCreature, p.Until - Time.time, onMap));
      }
      return "pins:\n" + string.Join("\n", outs);
    }

    /// The sparkle texture recoloured in the shiny pink.
    private static Sprite Icon() {
      // The texture is built on the first call only; later calls reuse the cached sprite.
      if (_icon != null) return _icon;
      var src = Glyphs.SparkleTexture;
      if (src == null) return null;
      var t = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
      var c = Glyphs.ShinyPink;
      var px = src.GetPixels();
      // Keeps each pixel's alpha and replaces its colour, so the sparkle's shape stays while the
      // whole icon turns pink.
      for (int i = 0; i < px.Length; i++) px[i] = new Color(c.r, c.g, c.b, px[i].a);
      t.SetPixels(px);
      t.Apply();
      _icon = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f));
      return _icon;
    }
  }
}
