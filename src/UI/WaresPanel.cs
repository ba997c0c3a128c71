/*
 * Shows a modal shop for one champion, listing their wares with a price in an essence tier and a
 * Trade button on each row. Show stores the champion and its NPC and closes the collector and den
 * panels. Draw must run every GUI frame, and it closes the panel itself when the definition or NPC
 * is gone, a battle is active, or the player is more than 6 units from the NPC. A trade goes
 * through Row into Buy, and the result is reported as a four-second flash message beside the
 * rematch button.
 */
using Jotunn.Managers;
using VCC.Battle;
using VCC.Care;
using VCC.Core;
using VCC.Data;
using static VCC.UI.Widgets;

namespace VCC.UI;

// A Champion's shop: their badge for material, in the Collector's parchment.
public static class WaresPanel
{
    /// <summary>
    /// Draw does nothing while this is false.
    /// </summary>
    public static bool Open;
    private static ChampionDef _def;
    private static ChampionNpc _npc;
    private static UnityEngine.Vector2 _scroll;
    private static string _flash;
    private static float _flashUntil;

    public static void Show(ChampionDef d, ChampionNpc npc)
    {
        if (d == null) return;
        CollectorPanel.Close();
        DenPanel.Close();
        // The scroll position is reset so each opening starts at the top of the list.
        _def = d; _npc = npc; _scroll = UnityEngine.Vector2.zero; Open = true;
        npc?.Say(d.lines?.wares);
    }

    public static void Close()
    {
        Open = false;
        _def = null;
        _npc = null;
    }

    private static void Flash(string msg)
    {
        // An empty message leaves any earlier flash in place.
        if (string.IsNullOrEmpty(msg)) return;
        _flash = msg;
        _flashUntil = UnityEngine.Time.unscaledTime + 4f;
    }

    public static void Draw(Player p)
    {
        if (!Open) return;
        // These checks run every frame, so walking away or a battle starting closes the shop
        // without any other call.
        if (_def == null || _npc == null || BattleManager.Active || UnityEngine.Vector3.Distance(p.transform.position, _npc.transform.position) > 6f)
        { Close(); return; }

        // The panel is at most 760×560 and shrinks to keep 20 px of margin on each side of a small
        // HUD. Its position is rounded to whole pixels.
        var w = UnityEngine.Mathf.Min(760f, Hud.W - 40f);
        var h = UnityEngine.Mathf.Min(560f, Hud.H - 40f);
        var rect = new UnityEngine.Rect(UnityEngine.Mathf.Round((Hud.W - w) / 2f), UnityEngine.Mathf.Round((Hud.H - h) / 2f), w, h);
        var prev = UnityEngine.GUI.color;
        UnityEngine.GUI.color = new(0f, 0f, 0f, 0.3f);
        UnityEngine.GUI.DrawTexture(new(0f, 0f, Hud.W, Hud.H), UnityEngine.Texture2D.whiteTexture);
        UnityEngine.GUI.color = prev;
        Styles.Box(rect);

        UnityEngine.GUI.Label(new(rect.x, rect.y + 8f, rect.width, 44f), $"{_def.name}'s wares", Styles.Title);
        // Close clears _def, so drawing stops right away.
        if (Tip.Button(new(rect.xMax - 112f, rect.y + 14f, 92f, 32f), "Close", "Close (Escape)", Styles.Button)) { Close(); return; }

        var x = rect.x + 24f;
        var y = rect.y + 64f;
        var cw = rect.width - 48f;
        var sub = new UnityEngine.GUIStyle(Styles.Body) { fontSize = 14, wordWrap = true };
        UnityEngine.GUI.Label(new(x, y, cw, 22f), $"<color=#bbbbbb>{_def.title} · {Champions.RuneName(_def)} earned</color>", sub);
        y += 26f;
        // The essence count line appears only when the champion's tier has a definition; the space
        // below is kept either way.
        var tier = Essence.ForTier(Champions.Tier(_def));
        if (tier != null)
            UnityEngine.GUI.Label(new(x, y, cw, 22f), $"You have <b>{Essence.Count(p, tier)}</b> {tier.name}.", sub);
        y += 30f;

        // The list ends where 44 px of buttons and 24 px of margin begin.
        var list = new UnityEngine.Rect(x, y, cw, rect.yMax - y - 44f - 24f);
        var wares = _def.wares ?? new();
        // Each ware takes a 52 px slot, with 46 px drawn and a 6 px gap; ten wares make 520 px of
        // content. The vertical scrollbar appears only when that is taller than the list.
        var inner = new UnityEngine.Rect(0f, 0f, cw - 18f, wares.Count * 52f);
        // Pad scrolling is added before the scroll view reads the position.
        _scroll.y += PadNav.TakeScroll(list);
        _scroll = UnityEngine.GUI.BeginScrollView(list, _scroll, inner, false, inner.height > list.height);
        for (int i = 0; i < wares.Count; i++) Row(new(0f, i * 52f, inner.width, 46f), wares[i], p);
        UnityEngine.GUI.EndScrollView();

        var btns = new UnityEngine.Rect(x, rect.yMax - 44f - 16f, cw, 44f);
        if (VccConfig.ChampionRematches.Value)
        {
            var wait = Champions.RematchIn(_def);
            var tip = wait > 0 ? $"{_def.name} wants a rest first: {Text.Brief(wait)}." : $"Battle {_def.name} again: their team is a little stronger each time you win. A win pays spirit essence.";
            // The button is disabled while a rest time remains.
            if (Tip.Button(new(btns.x, btns.y, 200f, btns.height), wait > 0 ? $"Rematch in {Text.Brief(wait)}" : "Rematch", tip, Styles.Button, wait <= 0))
            {
                // Close clears _def and _npc, so the NPC is kept in n and the champion then comes
                // from n.Def. The player's position is used if there is no NPC.
                var n = _npc;
                Close();
                BattleManager.ChallengeChampion(_def ?? n?.Def, n != null ? n.transform.position : p.transform.position, true);
                return;
            }
        }
        if (!string.IsNullOrEmpty(_flash) && UnityEngine.Time.unscaledTime < _flashUntil)
        {
            var msg = new UnityEngine.GUIStyle(Styles.Body) { fontSize = 13, alignment = UnityEngine.TextAnchor.MiddleRight, wordWrap = true };
            msg.normal.textColor = new UnityEngine.Color(1f, 0.75f, 0.6f);
            UnityEngine.GUI.Label(new(btns.x + 210f, btns.y, btns.width - 210f, btns.height), _flash, msg);
        }
    }

    private static void Row(UnityEngine.Rect row, WareDef ware, Player p)
    {
        Styles.Card(row);
        // The item prefab is looked up by the ware's item name. With no ObjectDB or an unknown
        // name, the row shows the raw name, has no icon, and its Trade button stays disabled.
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(ware.item) : null;
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;

        var icon = new UnityEngine.Rect(row.x + 8f, row.y + 5f, row.height - 10f, row.height - 10f);
        var sprite = drop != null ? drop.m_itemData.GetIcon() : null;
        if (sprite != null) Icons.Draw(icon, sprite);

        var name = drop != null && Localization.instance != null ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : ware.item;
        // A ware with no price counts as tier 1 with a base amount of 1, before the configured
        // multiplier.
        var tierDef = Essence.ForTier(ware.price?.tier ?? 1);
        var cost = ChampionRules.Price(ware.price?.n ?? 1, VccConfig.ChampionPriceMultiplier.Value);
        var have = Essence.Count(p, tierDef);

        var label = new UnityEngine.GUIStyle(Styles.Body) { fontSize = 15, alignment = UnityEngine.TextAnchor.MiddleLeft };
        Styles.Fit(new(icon.xMax + 10f, row.y, row.width - icon.width - 290f, row.height), name + (ware.amount > 1 ? $" ×{ware.amount}" : ""), label, 11);

        var priceStyle = new UnityEngine.GUIStyle(Styles.Body) { fontSize = 13, alignment = UnityEngine.TextAnchor.MiddleRight };
        // The price is drawn in red when the player cannot afford it.
        priceStyle.normal.textColor = ChampionRules.CanBuy(have, cost) ? Theme.Beige : new UnityEngine.Color(1f, 0.55f, 0.5f);
        UnityEngine.GUI.Label(new(row.xMax - 270f, row.y, 160f, row.height), $"{cost} {tierDef?.name ?? "essence"}", priceStyle);

        // A trade needs the item, a tier definition and enough essence.
        var can = drop != null && tierDef != null && ChampionRules.CanBuy(have, cost);
        var buy = drop == null ? "That item isn't in this game."
            : can ? $"Trade {cost} {tierDef.name} for it."
            : $"You need {cost} {tierDef?.name} (you have {have}).";
        if (Tip.Button(new(row.xMax - 100f, row.y + 8f, 90f, row.height - 16f), "Trade", buy, Styles.Small, can))
            Flash(Buy(p, ware, prefab, tierDef, cost, name));
    }

    private static string Buy(Player p, WareDef ware, UnityEngine.GameObject prefab, EssenceTierDef tier, int price, string name)
    {
        var inv = p.GetInventory();
        // Bag room is checked before essence is taken, so a full bag costs nothing; if taking
        // essence fails, no item is added.
        if (!inv.CanAddItem(prefab, ware.amount)) return "Your bags are full.";
        if (!Essence.Take(p, tier, price)) return $"You need {price} {tier.name}.";
        inv.AddItem(prefab, ware.amount);
        return $"Traded {price} {tier.name} for {name}{(ware.amount > 1 ? $" ×{ware.amount}" : "")}.";
    }
}
