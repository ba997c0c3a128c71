/*
 * Finishes a creature's custom setup after spawn: companion or champion preparation, wild stats or
 * a missing bloodline on the owner, a one-time speed scaling, and the shiny look. `Tick` runs from
 * `Start` and then every 0.5 seconds until `_ready`. Each stage returns early until its condition
 * holds, so setup can span several ticks. Foreign creatures, tamed ones and species missing from
 * the catalog are marked ready without stats. The static `All` set holds the enabled instances.
 */
using System.Collections.Generic;
using UnityEngine;
using VCC.Core;

namespace VCC.Wild;

public class VccCreature : MonoBehaviour
{
    /// <summary>
    /// Filled in `OnEnable` and emptied in `OnDisable`, so disabled creatures drop out.
    /// </summary>
    public static readonly HashSet<VccCreature> All = new();

    private bool _ready, _shinyDone, _prepared, _speedDone;
    private float _next, _born;
    public Character Character { get; private set; }
    public ZNetView View { get; private set; }
    public string PrefabName { get; private set; }
    /// <summary>
    /// Null while the view is missing or invalid. `Level`, `IsCompanion` and `IsShiny` hand that
    /// result straight to `Stats`.
    /// </summary>
    public ZDO Zdo => View != null && View.IsValid() ? View.GetZDO() : null;
    public int Level => Stats.Level(Zdo);
    public bool IsCompanion => Stats.IsCompanion(Zdo);

    public bool IsShiny => Stats.IsShiny(Zdo);
    private float _walk, _jog, _run, _swim, _flySlow, _flyFast;
    private bool _haveSpeeds;
    /// <summary>
    /// Multiplies the speed scale, but only takes effect on the next `ApplySpeed` call.
    /// </summary>
    public float RideFactor = 1f;

    private void Awake()
    {
        Character = GetComponent<Character>();
        View = GetComponent<ZNetView>();
        PrefabName = Utils.GetPrefabName(gameObject);
        _born = Time.time;
        if (Character != null && Stats.IsCompanion(Zdo))
            Character.m_boss = false;
    }

    private void OnEnable() => All.Add(this);

    private void OnDisable() => All.Remove(this);

    private void Start() => Tick();

    private void Update()
    {
        // Once ready, the component stops ticking for good.
        if (_ready || Time.time < _next)
            return;
        _next = Time.time + 0.5f;
        Tick();
    }

    private void Tick()
    {
        var zdo = Zdo;
        if (zdo == null || Character == null)
            return;
        if (Compat.Foreign(zdo))
        {
            _ready = true;
            return;
        }

        // Preparation runs once, keyed on the role stored in the ZDO.
        if (!_prepared && zdo.GetInt(ZdoKeys.Role) == Roles.Companion)
        {
            Companions.CompanionPrep.Apply(this);
            _prepared = true;
        }
        else if (!_prepared && zdo.GetInt(ZdoKeys.Role) == Roles.Champion)
        {
            Companions.CompanionPrep.Strip(this);
            _prepared = true;
        }

        // no stats of our own yet: a wild creature (only its owner rolls them)
        if (zdo.GetInt(ZdoKeys.Level) <= 0)
        {
            // Non-owners wait, polling until the owner has written a level.
            if (!View.IsOwner())
                return;
            if (CreatureCatalog.Get(PrefabName) == null || Character.IsTamed())
            {
                _ready = true;
                return;
            }

            // `Roll` ends with `ApplySpeed`, so on the owner the speed stage below is already
            // done.
            WildInit.Roll(this);
        }
        // levelled already but without a bloodline: give it one (companions are left as they are)
        else if (!Bloodlines.Rolled(zdo) && !IsCompanion && View.IsOwner())
        {
            WildInit.RollBloodline(this);
        }

        // the speeds change only once, after the bloodline has landed (or after a grace period)
        if (!_speedDone)
        {
            // A creature whose bloodline never appears still gets its speeds 15 seconds after
            // `Awake`.
            if (Bloodlines.Rolled(zdo) || Time.time - _born > 15f)
                ApplySpeed();
            else
                return;
        }

        if (!_shinyDone)
        {
            // The shiny look waits at least 0.4 seconds after `Awake`.
            if (Time.time - _born < 0.4f)
                return;
            if (zdo.GetBool(ZdoKeys.Shiny))
                ShinyLook.Apply(this);
            _shinyDone = true;
        }

        _ready = true;
    }

    public void ApplySpeed()
    {
        var c = Character;
        if (c == null)
            return;
        // Base speeds are captured on the first call only, so repeated calls rescale from them
        // instead of compounding.
        if (!_haveSpeeds)
        {
            _walk = c.m_walkSpeed;
            _jog = c.m_speed;
            _run = c.m_runSpeed;
            _swim = c.m_swimSpeed;
            _flySlow = c.m_flySlowSpeed;
            _flyFast = c.m_flyFastSpeed;
            _haveSpeeds = true;
        }

        // The multiplier is the stat multiplier times `RideFactor`, clamped to 0.3–4. A stat of
        // 1.5 with a ride factor of 3 gives 4, so a base run speed of 8 becomes 32.
        var mult = Mathf.Clamp(Stats.SpeedMult(Stats.Of(Zdo, PrefabName)) * RideFactor, 0.3f, 4f);
        c.m_walkSpeed = _walk * mult;
        c.m_speed = _jog * mult;
        c.m_runSpeed = _run * mult;
        c.m_swimSpeed = _swim * mult;
        c.m_flySlowSpeed = _flySlow * mult;
        c.m_flyFastSpeed = _flyFast * mult;
        _speedDone = true;
    }

    // the unscaled run speed, before level and ride factors
    public float BaseRunSpeed => _haveSpeeds ? _run : Character != null ? Character.m_runSpeed : 0f;
}
