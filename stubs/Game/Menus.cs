// Stand-in for the game's menus and text input (Menu, TextInput, InventoryGui and its crafting panel, StoreGui), written from this project's callers.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The in-game menu: Escape shows and hides it.</summary>
public class Menu : MonoBehaviour
{
    public static Menu instance;
    public bool m_visible;

    void Awake()
    {
        instance = this;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (!ZInput.GetKeyDown(KeyCode.Escape, false)) return;
        if (TextInput.IsVisible() || InventoryGui.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus())) return;
        if (m_visible) Hide();
        else Show();
    }

    public void Show()
    {
        m_visible = true;
        System.Console.WriteLine("[Menu] shown");
    }

    public void Hide()
    {
        m_visible = false;
        System.Console.WriteLine("[Menu] hidden");
    }
}

/// <summary>The text entry box: a receiver asks for a line; the host's /type answers it.</summary>
public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public TextReceiver m_queuedSign;
    public string m_topic = "";
    public int m_charLimit;
    public bool m_visible;

    void Awake()
    {
        instance = this;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void RequestText(TextReceiver sender, string topic, int charLimit)
    {
        m_queuedSign = sender;
        m_topic = topic ?? "";
        m_charLimit = charLimit;
        m_visible = true;
        string shown = Localization.instance != null ? Localization.instance.Localize(m_topic) : m_topic;
        System.Console.WriteLine("[TextInput] " + shown + " (" + (sender?.GetText() ?? "") + ")");
    }

    /// <summary>Enters a line into the open box, as typing it and pressing Enter does.</summary>
    public void Submit(string text)
    {
        if (!m_visible) return;
        TextReceiver r = m_queuedSign;
        Hide();
        if (text != null && m_charLimit > 0 && text.Length > m_charLimit) text = text.Substring(0, m_charLimit);
        r?.SetText(text ?? "");
    }

    public void Hide()
    {
        m_visible = false;
        m_queuedSign = null;
    }

    void Update()
    {
        if (m_visible && ZInput.GetKeyDown(KeyCode.Escape, false)) Hide();
    }
}

/// <summary>The inventory window.</summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public bool m_visible;

    void Awake()
    {
        instance = this;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Hide()
    {
        m_visible = false;
    }

    /// <summary>
    /// The crafting panel's craft button: the recipe's station must be in range and its requirements in the
    /// inventory; they leave it and the recipe's amount of the item arrives. Otherwise the panel's answer is shown.
    /// </summary>
    public bool DoCrafting(Player player, Recipe recipe)
    {
        if (recipe.m_craftingStation != null && CraftingStation.HaveBuildStationInRange(recipe.m_craftingStation.m_name, player.transform.position) == null)
        {
            player.Message(MessageHud.MessageType.Center, "Requires " + Localization.instance.Localize(recipe.m_craftingStation.m_name));
            return false;
        }
        if (!player.HaveRequirements(recipe))
        {
            player.Message(MessageHud.MessageType.Center, "Missing requirements");
            return false;
        }
        Inventory inventory = player.GetInventory();
        foreach (Piece.Requirement req in recipe.m_resources)
        {
            if (req.m_resItem != null)
            {
                inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount);
            }
        }
        inventory.AddItem(recipe.m_item.gameObject.name, recipe.m_amount, 1, 0, player.GetPlayerID(), player.GetPlayerName());
        player.Message(MessageHud.MessageType.TopLeft, "Crafted " + Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name), recipe.m_amount);
        return true;
    }
}

/// <summary>The trader's window.</summary>
public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public bool m_visible;

    void Awake()
    {
        instance = this;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;
}
