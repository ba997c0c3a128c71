/*
 * Gives a shiny creature a soft pink-white point light and a sparkle effect every few seconds.
 * When the local player first comes within 45 of it, it posts a centre message, counts it in
 * player stats, adds a pin and shows a tip. `Start` attaches the light and schedules the first
 * sparkle 0.5 to 3 seconds out. `Update` then sparkles every 2.5 to 4.5 seconds and runs the
 * proximity check at most once a second. The static `_alerted` set is shared by every instance, so
 * a creature whose component is created again is still announced once.
 */
using System.Collections.Generic;
using UnityEngine;
using VCC.Catching;
using VCC.Core;
using VCC.Data;
using VCC.UI;

namespace VCC.Wild;

// The look and the glimmer - and, once per creature, word that something shiny is near
public class ShinySparkle : MonoBehaviour
{
    private float _nextSparkle;
    /// <summary>
    /// Starts at zero, so the first living, visible `Update` runs the check at once.
    /// </summary>
    private float _nextCheck;
    private Character _character;

    // each shiny is announced only once per session
    private static readonly HashSet<ZDOID> _alerted = new();

    private void Start()
    {
        _character = GetComponent<Character>();
        var lightGo = new GameObject("VCC shiny light");
        lightGo.transform.SetParent(transform, false);
        // Parenting with `false` keeps this a local offset, so the light follows the creature 1.2
        // above its origin.
        lightGo.transform.localPosition = Vector3.up * 1.2f;
        var light = lightGo.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(1f, 0.85f, 1f);
        light.range = 4f;
        light.intensity = 1.2f;
        light.shadows = LightShadows.None;
        _nextSparkle = Time.time + Random.Range(0.5f, 3f);
    }

    private void Update()
    {
        // Dead creatures and those hidden by capture neither sparkle nor alert.
        if (_character == null || _character.IsDead() || CaptureHide.IsHidden(_character))
            return;

        if (Time.time >= _nextSparkle)
        {
            _nextSparkle = Time.time + Random.Range(2.5f, 4.5f);
            Fx.Local(Tables.Items.fx.shinySparkle, _character.GetCenterPoint());
        }

        if (Time.time < _nextCheck)
            return;
        _nextCheck = Time.time + 1f;

        var player = Player.m_localPlayer;
        // Companions are never announced.
        if (player == null || !VccConfig.ShinyAlert.Value || Stats.IsCompanion(Stats.ZdoOf(_character)))
            return;
        var id = _character.GetZDOID();
        // The ID is recorded only once the player is in range, so a distant shiny keeps being
        // checked.
        if (_alerted.Contains(id) || Vector3.Distance(player.transform.position, transform.position) > 45f)
            return;
        _alerted.Add(id);
        PlayerStats.Add(s => s.shiniesSeen++);
        var prefab = Utils.GetPrefabName(gameObject);
        // Falls back to the prefab name when the catalog has no entry.
        var name = CreatureNames.Name(CreatureCatalog.Get(prefab)?.Key ?? prefab);
        var pin = VccConfig.ShinyPins.Value;
        player.Message(MessageHud.MessageType.Center, $"<color=#ff9ef5>Something rare is near... a shiny {name}!</color>" +
            (pin ? " <size=80%>(marked on your map)</size>" : ""));
        // The pin call is made regardless of the setting; only the message's map note depends on
        // `ShinyPins`.
        ShinyPins.Add(_character, name);
        HuginTips.Show("shiny");
        Fx.Local(Tables.Items.fx.catchStart, player.transform.position + Vector3.up);
    }

}
