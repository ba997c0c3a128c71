/*
 * Registers the mod's routed RPC handlers and provides send helpers built on them. Most handlers
 * pass a ZPackage on to the subsystem that owns that kind of event. Register does nothing unless
 * ZRoutedRpc.instance already exists. Messages and refunds meant for one player are broadcast to
 * everybody with that player's ID. Each receiving client acts only when the ID matches its own
 * local player.
 */
using System;
using UnityEngine;
using VCC.Battle;
using VCC.Catching;
using VCC.Companions;
using VCC.Core;
using VCC.Data;
using VCC.Wild;

namespace VCC.Net
{
    public static class VccRpc
    {
        public const string FxRpc = "VCC_Fx";
        public const string CaptureRpc = "VCC_Capture";
        public const string CatchRpc = "VCC_Catch";
        public const string XpRpc = "VCC_Xp";
        public const string FaintRpc = "VCC_Faint";
        public const string MsgRpc = "VCC_Msg";
        public const string SparkleRpc = "VCC_Sparkle";
        public const string BattleFxRpc = "VCC_BattleFx";
        public const string RefundRpc = "VCC_Refund";

        /// <summary>
        /// Returns 0 when there is no routed RPC instance yet.
        /// </summary>
        public static long LocalPeer => ZRoutedRpc.instance != null ? ZRoutedRpc.instance.m_id : 0L;

        public static void Register()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null)
                return;

            rpc.Register<string, Vector3>(FxRpc, (_, prefab, pos) => Fx.Local(prefab, pos));
            rpc.Register<Vector3, float>(SparkleRpc, (_, pos, size) => ShinyBurst.Play(pos, size));
            rpc.Register<ZPackage>(BattleFxRpc, (_, pkg) => BattleFx.OnFx(pkg));
            rpc.Register<ZPackage>(CaptureRpc, (_, pkg) => CatchResolver.OnCapture(pkg));
            rpc.Register<ZPackage>(CatchRpc, (_, pkg) => CatchResolver.OnResult(pkg));
            rpc.Register<ZPackage>(XpRpc, (_, pkg) => CompanionXp.OnXp(pkg));
            rpc.Register<ZPackage>(FaintRpc, (_, pkg) => CompanionManager.OnFaint(pkg));
            Trading.Register(rpc);
            // Every client receives this message, but only the client whose local player ID equals
            // pid shows it.
            rpc.Register<long, string>(MsgRpc, (_, pid, msg) =>
            {
                Player me = Player.m_localPlayer;
                if (me != null && me.GetPlayerID() == pid)
                    me.Message(MessageHud.MessageType.TopLeft, msg);
            });
            // On each receiving client GiveOrb does nothing and returns false unless pid is that
            // client's local player.
            rpc.Register<long, int>(RefundRpc, (_, pid, tier) => GiveOrb(pid, tier));
            VccLog.Info("RPCs registered");
        }

        public static void Broadcast(string rpc, ZPackage pkg)
        {
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, rpc, pkg);
        }

        // local if the target is us, otherwise routed through the server to the target's client
        public static void Tell(long playerId, string msg)
        {
            Player me = Player.m_localPlayer;
            if (me != null && me.GetPlayerID() == playerId)
                me.Message(MessageHud.MessageType.TopLeft, msg);
            else if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, MsgRpc, playerId, msg);
        }

        // with infinite orbs on nothing was consumed, so there is nothing to give back
        public static bool Refund(long playerId, int tier)
        {
            if (VccConfig.InfiniteOrbs.Value)
                return false;

            // The orb is given here if the player is local, otherwise the refund is broadcast. The
            // method returns false only when infinite orbs are on.
            if (!GiveOrb(playerId, tier) && ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RefundRpc, playerId, tier);
            return true;
        }

        // returns false when the player isn't the local one, so the refund is routed to their client
        private static bool GiveOrb(long playerId, int tier)
        {
            Player me = Player.m_localPlayer;
            if (me == null || me.GetPlayerID() != playerId)
                return false;

            OrbDef orb = Orbs.ForTier(tier);
            // An unknown tier or a missing item prefab still returns true. This stops Refund from
            // broadcasting, and no orb is given.
            GameObject prefab = orb != null && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(orb.id) : null;
            if (prefab == null)
                return true;
            Inventory inv = me.GetInventory();
            // If the inventory has no room or adding fails, the orb is spawned in the world one
            // unit in front of the player and one unit up.
            if (!inv.CanAddItem(prefab, 1) || !inv.AddItem(prefab, 1))
                UnityEngine.Object.Instantiate(prefab, me.transform.position + me.transform.forward + Vector3.up, Quaternion.identity);
            return true;
        }

        public static Player PlayerById(long id)
        {
            // Linear search over the loaded players; returns null when no player matches.
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && p.GetPlayerID() == id)
                    return p;
            return null;
        }
    }
}
