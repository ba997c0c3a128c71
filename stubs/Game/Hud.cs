// Stand-in for the game's HUD (the mount panel and the user's hide toggle) and its bars, written from this project's callers.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The game's HUD: hidden by the user or not, the radial menu, the panel of the ridden mount.</summary>
public class Hud : MonoBehaviour
{
    public static Hud instance;

    public bool m_userHidden;
    public bool m_radialOpen;
    public GameObject m_rootObject;
    public GameObject m_mountPanel;
    public Image m_mountIcon;
    public GuiBar m_mountHealthBarSlow;
    public GuiBar m_mountHealthBarFast;
    public GuiBar m_mountStaminaBar;
    public TextMeshProUGUI m_mountHealthText;
    public TextMeshProUGUI m_mountStaminaText;
    public TextMeshProUGUI m_mountNameText;

    /// <summary>
    /// The game's Hud gets its root and mount panel from its prefab. Here, Awake builds bare child
    /// objects named hudroot and MountPanel whenever the fields are unassigned, so those objects
    /// carry no layout or graphics.
    /// </summary>
    void Awake()
    {
        instance = this;
        if (m_rootObject == null) m_rootObject = Child("hudroot", transform);
        if (m_mountPanel == null)
        {
            m_mountPanel = Child("MountPanel", m_rootObject.transform);
            m_mountIcon = Child("Icon", m_mountPanel.transform).AddComponent<Image>();
            m_mountHealthBarSlow = Child("HealthSlow", m_mountPanel.transform).AddComponent<GuiBar>();
            m_mountHealthBarFast = Child("HealthFast", m_mountPanel.transform).AddComponent<GuiBar>();
            m_mountStaminaBar = Child("Stamina", m_mountPanel.transform).AddComponent<GuiBar>();
            m_mountHealthText = Child("HealthText", m_mountPanel.transform).AddComponent<TextMeshProUGUI>();
            m_mountStaminaText = Child("StaminaText", m_mountPanel.transform).AddComponent<TextMeshProUGUI>();
            m_mountNameText = Child("Name", m_mountPanel.transform).AddComponent<TextMeshProUGUI>();
            m_mountPanel.SetActive(false);
        }
    }

    static GameObject Child(string name, Transform parent)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    void Update()
    {
        m_rootObject.SetActive(!m_userHidden);
        Player player = Player.m_localPlayer;
        if (player != null) UpdateMount(player, Time.deltaTime);
    }

    public static bool IsUserHidden() => instance != null && instance.m_userHidden;
    public static bool InRadial() => instance != null && instance.m_radialOpen;

    /// <summary>Shows the ridden mount's health, stamina and name; hides the panel when nothing is ridden.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMount(Player player, float dt)
    {
        Sadle s = player.GetDoodadController() as Sadle;
        Character c = s != null ? s.GetCharacter() : null;
        if (c == null)
        {
            m_mountPanel.SetActive(false);
            return;
        }
        m_mountPanel.SetActive(true);
        m_mountIcon.overrideSprite = s.m_mountIcon;
        m_mountHealthBarSlow.SetValue(c.GetHealthPercentage());
        m_mountHealthBarFast.SetValue(c.GetHealthPercentage());
        m_mountHealthText.text = Mathf.CeilToInt(c.GetHealth()).ToString();
        float max = Mathf.Max(1f, s.GetMaxStamina());
        m_mountStaminaBar.SetValue(s.GetStamina() / max);
        m_mountStaminaText.text = Mathf.CeilToInt(s.GetStamina()).ToString();
        m_mountNameText.text = c.GetHoverName();
    }
}

/// <summary>A HUD bar: its fill (0..1) as a value.</summary>
public class GuiBar : MonoBehaviour
{
    /// <summary>
    /// This bar only keeps its clamped value and draws nothing. The game's GuiBar resizes a bar
    /// graphic to show the same fill.
    /// </summary>
    public float m_value = 1f;

    public void SetValue(float value) => m_value = Mathf.Clamp01(value);
}
