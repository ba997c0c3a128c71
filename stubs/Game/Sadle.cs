// Stand-in for the game's Sadle (a saddle a player rides a creature with), written from this project's callers.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A saddle on a creature: a player attaches, steers it through <see cref="ApplyControlls"/>, and it spends stamina.</summary>
public class Sadle : MonoBehaviour, Interactable, Hoverable, IDoodadController
{
    public string m_hoverText = "";
    public float m_maxUseRange = 10f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_chair";
    public float m_maxStamina = 100f;
    public float m_runStaminaDrain = 10f;
    public float m_swimStaminaDrain = 10f;
    public float m_staminaRegen = 10f;
    public float m_staminaRegenHungry = 10f;
    public Sprite m_mountIcon;

    public Character m_character;
    public ZNetView m_nview;
    public Tameable m_tambable;
    public MonsterAI m_monsterAI;
    public float m_staminaRegenTimer;
    public Vector3 m_controlDir = Vector3.zero;
    public int m_speed;
    public float m_rideSkill;
    public long m_user;
    public Player m_rider;
    float m_stamina = -1f;

    public void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_nview = m_character != null ? m_character.GetComponent<ZNetView>() : GetComponentInParent<ZNetView>();
        m_tambable = GetComponentInParent<Tameable>();
        m_monsterAI = GetComponentInParent<MonsterAI>();
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register<Vector3, int, float>("Controls", RPC_Controls);
            m_nview.Register<Vector3>("RemoveSaddle", RPC_RemoveSaddle);
        }
    }

    // ---- stamina ----

    public float GetStamina()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            return m_nview.GetZDO().GetFloat("stamina", m_maxStamina);
        }
        return m_stamina < 0f ? m_maxStamina : m_stamina;
    }

    public void SetStamina(float stamina)
    {
        m_stamina = stamina;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set("stamina", stamina);
        }
    }

    public float GetMaxStamina() => m_maxStamina;

    public void UseStamina(float v)
    {
        if (v <= 0f)
        {
            return;
        }
        SetStamina(Mathf.Max(0f, GetStamina() - v));
        m_staminaRegenTimer = 1f;
    }

    /// <summary>Regains stamina while the mount rests.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateStamina(float dt)
    {
        m_staminaRegenTimer -= dt;
        if (m_staminaRegenTimer > 0f || m_character == null || m_character.InAttack() || m_character.IsSwimming())
        {
            return;
        }
        float max = GetMaxStamina();
        float stamina = GetStamina();
        if (stamina < max)
        {
            SetStamina(Mathf.Min(max, stamina + m_staminaRegen * dt));
        }
    }

    // ---- riding ----

    /// <summary>The owner's per-frame ride: moves the mount along the rider's controls and spends stamina.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRiding(float dt)
    {
        if (!HaveValidUser())
        {
            m_controlDir = Vector3.zero;
            m_speed = 0;
            UpdateStamina(dt);
            return;
        }
        UpdateStamina(dt);
        if (m_character == null || m_monsterAI == null || m_speed == 0)
        {
            return;
        }
        bool run = m_speed == 2 && GetStamina() > 0f;
        if (run)
        {
            UseStamina(m_runStaminaDrain * dt);
        }
        Vector3 goal = m_character.transform.position + m_controlDir * 5f;
        m_monsterAI.MoveTo(dt, goal, 0f, run);
        if (m_rider != null && m_attachPoint != null)
        {
            m_rider.transform.position = m_attachPoint.position;
        }
    }

    /// <summary>The rider's steering, sent to the mount's owner.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        if (Player.m_localPlayer == null || m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        float skill = Player.m_localPlayer.GetSkills().GetSkillFactor(Skills.SkillType.Ride);
        Vector3 forward = lookDir;
        forward.y = 0f;
        forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;
        Vector3 right = Vector3.Cross(Vector3.up, forward);
        Vector3 controls = (forward * moveDir.z + right * moveDir.x);
        int speed = controls.sqrMagnitude > 0.01f ? (run ? 2 : 1) : 0;
        m_nview.InvokeRPC("Controls", controls.normalized, speed, skill);
    }

    public void RPC_Controls(long sender, Vector3 rideDir, int rideSpeed, float skill)
    {
        m_controlDir = rideDir;
        m_speed = rideSpeed;
        m_rideSkill = skill;
    }

    /// <summary>Takes the saddle off (drops it and disables this component).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RemoveSaddle(long sender, Vector3 userPoint)
    {
        if (HaveValidUser() && m_rider != null)
        {
            m_rider.StopDoodadControl();
        }
        // This stub ignores userPoint and only deactivates this object, so no saddle item appears.
        // The game's Sadle has the Tameable drop the saddle near userPoint.
        gameObject.SetActive(false);
    }

    public bool HaveValidUser() => m_rider != null && !m_rider.IsDead() && m_rider.GetDoodadController() == (IDoodadController)this;

    public float GetRiderSkill() => m_rideSkill;

    public Tameable GetTameable() => m_tambable;

    public Character GetCharacter() => m_character;

    // ---- interaction ----

    /// <summary>A player mounts (or, already riding, dismounts).</summary>
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !(character is Player player))
        {
            return false;
        }
        if (m_attachPoint != null && Vector3.Distance(player.transform.position, m_attachPoint.position) > m_maxUseRange)
        {
            return false;
        }
        if (player.GetDoodadController() == (IDoodadController)this)
        {
            player.StopDoodadControl();
            return true;
        }
        if (HaveValidUser())
        {
            return false;
        }
        m_rider = player;
        m_user = player.GetPlayerID();
        player.StartDoodadControl(this);
        if (m_attachPoint != null)
        {
            player.transform.position = m_attachPoint.position;
        }
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    /// <summary>
    /// This stub returns fixed English text with no localization, unlike the game, which passes
    /// hover text through its Localization.
    /// </summary>
    public string GetHoverText() => m_hoverText + "\n[Use] Ride";

    public string GetHoverName() => m_hoverText;

    // ---- doodad controller ----

    public void OnUseStop(Player player)
    {
        if (m_rider == player)
        {
            m_rider = null;
            m_user = 0L;
            m_speed = 0;
            m_controlDir = Vector3.zero;
            Transform root = m_character != null ? m_character.transform : transform;
            player.transform.position = root.position + root.rotation * m_detachOffset;
        }
    }

    public bool IsValid() => this != null && m_character != null && !m_character.IsDead();
}
