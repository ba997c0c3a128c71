// Stand-in for the game's Player (the local player's character), written from this project's callers.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Something a player can steer while attached to it (a saddle).</summary>
public interface IDoodadController
{
    void OnUseStop(Player player);
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
    bool IsValid();
}

/// <summary>A player: skills, tutorials, saved custom data, messages, controls and what the crosshair names.</summary>
public class Player : Humanoid
{
    public static Player m_localPlayer;
    static readonly List<Player> s_players = new List<Player>();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public HashSet<string> m_shownTutorials = new HashSet<string>();
    public Skills m_skills;
    public float m_maxInteractDistance = 5f;
    public float m_maxHoverCreatureDistance = 30f;
    public float m_baseHP = 25f;
    public float m_maxStamina = 100f;
    public float m_maxCarryWeight = 300f;
    public float m_stamina = 100f;
    public bool m_sleeping;
    public bool m_teleporting;
    public float m_teleportTimer;
    public float m_respawnTimer;
    public bool m_attack;
    public bool m_attackHold;
    public bool m_secondaryAttack;
    public bool m_secondaryAttackHold;
    public bool m_blocking;
    public bool m_crouch;
    public bool m_autoRun;
    public bool m_placeMode;
    public bool m_inCutscene;
    public Character m_hoveringCreature;
    public GameObject m_hovering;
    public IDoodadController m_doodadController;
    long m_playerID;
    string m_playerName = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Awake()
    {
        m_health = m_baseHP;
        m_faction = Faction.Players;
        m_customData = new Dictionary<string, string>();
        m_shownTutorials = new HashSet<string>();
        m_hoveringCreature = null;
        m_doodadController = null;
        base.Awake();
        s_players.Add(this);
        m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
        m_skills.m_player = this;
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    public override void Update()
    {
        base.Update();
        float dt = Time.deltaTime;
        if (m_teleporting)
        {
            m_teleportTimer -= dt;
            if (m_teleportTimer <= 0f)
            {
                m_teleporting = false;
            }
        }
        if (m_isDead && this == m_localPlayer)
        {
            m_respawnTimer -= dt;
            if (m_respawnTimer <= 0f)
            {
                Respawn();
            }
        }
        if (this == m_localPlayer && !m_isDead)
        {
            UpdateHover();
        }
        // The attack inputs that SetControls stored start the attack.
        if (m_attack && CanMove())
        {
            StartAttack(m_hoveringCreature, false);
        }
        else if (m_secondaryAttack && CanMove())
        {
            StartAttack(m_hoveringCreature, true);
        }
    }

    public static List<Player> GetAllPlayers() => s_players;

    public override bool IsPlayer() => true;

    // ---- identity ----

    /// <summary>Sets who this player is (the host does this for the local player and the linked one).</summary>
    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name ?? "";
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set("playerID", playerID);
            m_nview.GetZDO().Set("playerName", m_playerName);
        }
    }

    public long GetPlayerID()
        => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("playerID", m_playerID) : m_playerID;

    public string GetPlayerName()
        => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("playerName", m_playerName) : m_playerName;

    public override string GetHoverName() => GetPlayerName();

    /// <summary>The carry limit: the base limit run through each status effect's ModifyMaxCarryWeight.</summary>
    public float GetMaxCarryWeight()
    {
        float limit = m_maxCarryWeight;
        foreach (StatusEffect se in m_seman.GetStatusEffects()) se.ModifyMaxCarryWeight(m_maxCarryWeight, ref limit);
        return limit;
    }

    // ---- messages and tutorials ----

    /// <summary>Shows a message: printed to standard output.</summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        // Messages for any player other than the local one are dropped here. The game sends them
        // to that player's owner over the network.
        if (this != m_localPlayer || string.IsNullOrEmpty(msg))
        {
            return;
        }
        System.Console.WriteLine("[Message " + type + "] " + msg + (amount > 1 ? " x" + amount : ""));
    }

    public bool HaveSeenTutorial(string name) => m_shownTutorials.Contains(name);

    /// <summary>Shows a tutorial once (or again when forced): its text is printed.</summary>
    public void ShowTutorial(string name, bool force = false)
    {
        if (HaveSeenTutorial(name) && !force)
        {
            return;
        }
        m_shownTutorials.Add(name);
        string topic = name;
        string text = "";
        if (Tutorial.instance != null)
        {
            foreach (Tutorial.TutorialText t in Tutorial.instance.m_texts)
            {
                if (t.m_name == name)
                {
                    topic = t.m_topic;
                    text = t.m_text;
                    break;
                }
            }
        }
        System.Console.WriteLine("[Tutorial] " + topic + ": " + text);
    }

    // ---- skills ----

    public Skills GetSkills() => m_skills;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (skill == Skills.SkillType.None)
        {
            return;
        }
        m_skills.RaiseSkill(skill, value);
    }

    public override float GetSkillLevel(Skills.SkillType skill) => m_skills.GetSkillLevel(skill);

    public void OnSkillLevelup(Skills.SkillType skill, float level)
    {
        string name = Localization.instance.m_translations.TryGetValue("skill_" + skill.ToString().ToLowerInvariant(), out string word) ? word : skill.ToString();
        Message(MessageHud.MessageType.TopLeft, "Skill improved " + name + " (" + (int)level + ")");
    }

    // ---- stamina ----

    // ---- items ----

    /// <summary>Eats or uses an item: its consume effect starts and one is taken from the inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item == null || inventory == null || !inventory.ContainsItem(item))
        {
            return false;
        }
        ItemDrop.ItemData.SharedData shared = item.m_shared;
        if (shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable)
        {
            return false;
        }
        if (shared.m_consumeStatusEffect != null)
        {
            m_seman.AddStatusEffect(shared.m_consumeStatusEffect, true);
        }
        // Food here only heals a tenth of m_food once, so 30 food heals 3. The game instead puts
        // the food in the player's food slots, where it raises max health and stamina over its
        // burn time.
        if (shared.m_food > 0f)
        {
            Heal(shared.m_food * 0.1f, true);
        }
        inventory.RemoveOneItem(item);
        return true;
    }

    // ---- movement, teleport, sleep, death ----

    /// <summary>Moves the player; a distant teleport keeps it teleporting for a moment.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting())
        {
            return false;
        }
        if (IsAttached())
        {
            AttachStop();
        }
        transform.position = pos;
        transform.rotation = rot;
        m_lookDir = rot * Vector3.forward;
        m_teleporting = true;
        // The teleport ends on a fixed timer that Update counts down: 2 seconds for a distant
        // teleport and 0.5 otherwise. The game keeps a distant teleport going until the area
        // around the target has loaded.
        m_teleportTimer = distantTeleport ? 2f : 0.5f;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().SetPosition(pos);
        }
        return true;
    }

    public override bool IsTeleporting() => m_teleporting;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSleeping(bool sleep)
    {
        if (m_sleeping == sleep)
        {
            return;
        }
        m_sleeping = sleep;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set("inBed", sleep);
        }
        if (!sleep)
        {
            Message(MessageHud.MessageType.Center, "Good morning");
        }
    }

    /// <summary>The player's death: a message, then a respawn at the start after a short while.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath()
    {
        if (m_isDead)
        {
            return;
        }
        m_isDead = true;
        // This stub makes no tombstone and lowers no skills. The inventory stays on the player,
        // with only the equipped items taken off. In the game, death moves the inventory into a
        // tombstone and reduces skills.
        m_deathEffects?.Create(transform.position, transform.rotation, transform);
        UnequipAllItems();
        if (IsAttached())
        {
            AttachStop();
        }
        m_seman.RemoveAllStatusEffects(true);
        Message(MessageHud.MessageType.Center, "You died");
        m_respawnTimer = 2f;
    }

    void Respawn()
    {
        m_isDead = false;
        SetHealth(GetMaxHealth());
        m_stamina = m_maxStamina;
        m_teleporting = false;
        // Respawn here is always at the world origin. The game respawns at the player's bed or at
        // the start point.
        TeleportTo(Vector3.zero, Quaternion.identity, true);
    }

    public override bool InCutscene() => m_inCutscene;

    public bool InPlaceMode() => m_placeMode;

    public Heightmap.Biome GetCurrentBiome() => Heightmap.FindBiome(transform.position);

    /// <summary>
    /// This is always null here, because steering a ship is not modeled. In the game it gives the
    /// ship the player is controlling.
    /// </summary>
    public Ship GetControlledShip() => null;

    // ---- controls ----

    /// <summary>Whether the player can act now (not dead, asleep, teleporting, staggering or riding).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanMove()
    {
        if (IsDead() || m_sleeping || m_teleporting || IsStaggering() || InCutscene())
        {
            return false;
        }
        return m_doodadController == null;
    }

    /// <summary>Whether the player's input goes to the character (no chat, console, menu or inventory open).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput()
    {
        bool open = (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() || Menu.IsVisible()
            || InventoryGui.IsVisible() || TextInput.IsVisible() || StoreGui.IsVisible() || Minimap.IsOpen();
        return !open && !m_isDead;
    }

    /// <summary>The controls of one frame: the attack inputs are kept for Update, a doodad controller gets the steering.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        m_attack = attack;
        m_attackHold = attackHold;
        m_secondaryAttack = secondaryAttack;
        m_secondaryAttackHold = secondaryAttackHold;
        m_blocking = blockHold;
        m_crouch = crouch;
        m_autoRun = autoRun;
        if (m_doodadController != null)
        {
            m_doodadController.ApplyControlls(movedir, m_lookDir, run, autoRun, blockHold);
            m_moveDir = Vector3.zero;
        }
        else if (CanMove())
        {
            m_moveDir = movedir;
            m_run = run;
            if (jump)
            {
                Jump();
            }
        }
    }

    // ---- hover ----

    public Character GetHoverCreature() => m_hoveringCreature;

    public GameObject GetHoverObject() => m_hovering;

    /// <summary>What the crosshair names: the nearest character along the look direction.</summary>
    public void UpdateHover()
    {
        // This stub picks the hovered character by geometry rather than the game's physics
        // raycast. A character counts when it is ahead of the eye, within
        // m_maxHoverCreatureDistance along m_lookDir, and no more than its radius plus 0.5 off the
        // flattened look line. The one nearest along the look wins, so a target 10 ahead beats one
        // 12 ahead even if it is further off to the side.
        Vector3 eye = GetEyePoint();
        Character best = null;
        float bestDist = float.MaxValue;
        foreach (Character c in GetAllCharacters())
        {
            if (c == null || c == this || c.IsDead())
            {
                continue;
            }
            Vector3 to = c.GetCenterPoint() - eye;
            float along = Vector3.Dot(to, m_lookDir);
            if (along <= 0f || along > m_maxHoverCreatureDistance)
            {
                continue;
            }
            Vector3 flat = to;
            flat.y = 0f;
            Vector3 look = m_lookDir;
            look.y = 0f;
            float side = Vector3.Cross(look.normalized, flat).magnitude;
            if (side > c.GetRadius() + 0.5f)
            {
                continue;
            }
            if (along < bestDist)
            {
                bestDist = along;
                best = c;
            }
        }
        m_hoveringCreature = best;
        m_hovering = FindHoverObject(eye);
    }

    /// <summary>The nearest thing with something to name or use (a Hoverable or Interactable) in reach along the look direction.</summary>
    GameObject FindHoverObject(Vector3 eye)
    {
        GameObject best = null;
        float bestDist = float.MaxValue;
        // The same geometry stands in for a raycast here. It scans every active MonoBehaviour in
        // the scene each frame. An object with no Character gets a radius of 0.75, so it is in
        // reach up to m_maxInteractDistance plus 0.75 along the look.
        foreach (MonoBehaviour mb in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
        {
            if (!(mb is Hoverable) && !(mb is Interactable) || mb.gameObject == gameObject || !mb.isActiveAndEnabled)
            {
                continue;
            }
            Character c = mb.GetComponentInParent<Character>();
            Vector3 point = c != null ? c.GetCenterPoint() : mb.transform.position;
            float radius = c != null ? c.GetRadius() : 0.75f;
            Vector3 to = point - eye;
            float along = Vector3.Dot(to, m_lookDir);
            if (along <= 0f || along > m_maxInteractDistance + radius)
            {
                continue;
            }
            Vector3 flat = to;
            flat.y = 0f;
            Vector3 look = m_lookDir;
            look.y = 0f;
            if (Vector3.Cross(look.normalized, flat).magnitude > radius + 0.5f)
            {
                continue;
            }
            if (along < bestDist)
            {
                bestDist = along;
                best = mb.gameObject;
            }
        }
        return best;
    }

    /// <summary>Uses what the player looks at: the first Interactable on it or above it.</summary>
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null || IsDead())
        {
            return false;
        }
        foreach (MonoBehaviour mb in go.GetComponentsInParent<MonoBehaviour>(false))
        {
            if (mb is Interactable interactable && mb.isActiveAndEnabled)
            {
                return interactable.Interact(this, hold, alt);
            }
        }
        return false;
    }

    /// <summary>Whether the inventory holds everything the recipe takes.</summary>
    public bool HaveRequirements(Recipe recipe)
    {
        // Only m_amount is counted here, whatever the quality being crafted. The game scales each
        // requirement by the recipe's quality level.
        foreach (Piece.Requirement req in recipe.m_resources)
        {
            if (req.m_resItem != null && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.m_amount)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Builds a piece: needs its station in range, access and the resources, which it takes.</summary>
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot)
    {
        if (piece == null)
        {
            return false;
        }
        if (piece.m_craftingStation != null && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, pos) == null)
        {
            Message(MessageHud.MessageType.Center, "Requires " + piece.m_craftingStation.m_name);
            return false;
        }
        if (!PrivateArea.CheckAccess(pos, 0f, true, false))
        {
            return false;
        }
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req.m_resItem != null && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.m_amount)
            {
                Message(MessageHud.MessageType.Center, "Missing requirements");
                return false;
            }
        }
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req.m_resItem != null)
            {
                m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount);
            }
        }
        GameObject go = Object.Instantiate(piece.gameObject, pos, rot);
        Piece placed = go.GetComponent<Piece>();
        if (placed != null)
        {
            placed.SetCreator(GetPlayerID());
            placed.m_placeEffect?.Create(pos, rot, go.transform);
        }
        return true;
    }

    // ---- doodads (saddles) ----

    public IDoodadController GetDoodadController() => m_doodadController;

    public void StartDoodadControl(IDoodadController shipControl)
    {
        m_doodadController = shipControl;
    }

    public void StopDoodadControl()
    {
        if (m_doodadController == null)
        {
            return;
        }
        IDoodadController was = m_doodadController;
        m_doodadController = null;
        if (was.IsValid())
        {
            was.OnUseStop(this);
        }
    }

    public override bool IsAttached() => m_doodadController != null;

    public void AttachStop()
    {
        StopDoodadControl();
    }

    // ---- save ----

    /// <summary>Writes the player's own state: skills, custom data, seen tutorials and the inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        // Only this subset is written, so the package does not follow the game's player save
        // format. That format starts with a version number and also holds foods, known recipes,
        // stations and more.
        pkg.Write(GetMaxHealth());
        pkg.Write(GetHealth());
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> kv in m_customData)
        {
            pkg.Write(kv.Key);
            pkg.Write(kv.Value);
        }
        pkg.Write(m_shownTutorials.Count);
        foreach (string t in m_shownTutorials)
        {
            pkg.Write(t);
        }
        m_skills.Save(pkg);
        m_inventory.Save(pkg);
    }

    public void Load(ZPackage pkg)
    {
        // The max health written first by Save is read here and thrown away. Health is then capped
        // by the current GetMaxHealth.
        pkg.ReadSingle();
        float health = pkg.ReadSingle();
        m_customData.Clear();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            string key = pkg.ReadString();
            m_customData[key] = pkg.ReadString();
        }
        m_shownTutorials.Clear();
        n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            m_shownTutorials.Add(pkg.ReadString());
        }
        m_skills.Load(pkg);
        m_inventory.Load(pkg);
        if (health > 0f)
        {
            SetHealth(Mathf.Min(health, GetMaxHealth()));
        }
    }
}
