// Stand-in for the game's third-person camera, written from this project's callers.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Follows the local player from m_distance behind its eyes, zoomed by the scroll wheel; frees the
/// cursor while a menu is open and captures it otherwise.
/// </summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public float m_distance = 4f;
    public float m_minDistance = 1f;
    public float m_maxDistance = 6f;
    public float m_zoomSens = 10f;
    public float m_shakeIntensity;

    void Awake()
    {
        instance = this;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void LateUpdate()
    {
        float dt = Time.deltaTime;
        UpdateCamera(dt);
        UpdateMouseCapture();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateCamera(float dt)
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        if (p.TakeInput())
        {
            m_distance -= ZInput.GetMouseScrollWheel() / 120f * m_zoomSens * 0.1f;
            m_shakeIntensity = Mathf.Max(0f, m_shakeIntensity - dt);
        }
        m_distance = Mathf.Clamp(m_distance, m_minDistance, m_maxDistance);
        Vector3 look = p.GetLookDir();
        if (look == Vector3.zero) look = p.transform.forward;
        Vector3 eye = p.GetEyePoint();
        transform.position = eye - look.normalized * m_distance;
        transform.rotation = Quaternion.LookRotation(look);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateMouseCapture()
    {
        bool free = Menu.IsVisible() || Console.IsVisible() || InventoryGui.IsVisible() || TextInput.IsVisible()
            || StoreGui.IsVisible() || Minimap.IsOpen() || (Chat.instance != null && Chat.instance.HasFocus());
        ZCursor.LockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        ZCursor.Visible = free;
    }
}

/// <summary>Reads the player's movement input and hands it to the player.</summary>
public class PlayerController : MonoBehaviour
{
    public Player m_character;

    void Awake()
    {
        m_character = GetComponent<Player>();
    }

    /// <summary>Whether input goes to the player: not while a menu, the console, the chat or a text box is up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput()
    {
        if (Console.IsVisible() || Menu.IsVisible() || TextInput.IsVisible() || Minimap.InTextInput() || InventoryGui.IsVisible()) return false;
        return Chat.instance == null || !Chat.instance.HasFocus();
    }

    void FixedUpdate()
    {
        if (m_character == null || m_character != Player.m_localPlayer) return;
        if (!TakeInput())
        {
            m_character.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false);
            return;
        }
        Vector3 move = Vector3.zero;
        if (ZInput.GetButton("Forward")) move.z += 1f;
        if (ZInput.GetButton("Backward")) move.z -= 1f;
        if (ZInput.GetButton("Left")) move.x -= 1f;
        if (ZInput.GetButton("Right")) move.x += 1f;
        m_character.SetControls(move, ZInput.GetButtonDown("Attack"), ZInput.GetButton("Attack"),
            ZInput.GetButtonDown("SecondaryAttack"), ZInput.GetButton("SecondaryAttack"),
            ZInput.GetButtonDown("Block"), ZInput.GetButton("Block"), ZInput.GetButtonDown("Jump"),
            ZInput.GetButtonDown("Crouch"), ZInput.GetButton("Run"), ZInput.GetButtonDown("AutoRun"));
    }
}
