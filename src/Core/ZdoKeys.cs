/*
 * Holds the integer keys under which the mod reads and writes per-object ZDO values; each key is
 * computed once, at type initialization, from its string.
 */
namespace VCC.Core
{
    /// <summary>
    /// Stable ZDO data keys (<c>vcc_</c> prefix, stable string hashes).
    /// </summary>
    public static class ZdoKeys
    {
        /// <summary>
        /// A stable hash gives the same key in every process and session, which plain
        /// string.GetHashCode does not guarantee; changing any string here changes its key, so
        /// values saved under the old key are no longer found.
        /// </summary>
        public static readonly int Level = "vcc_lvl".GetStableHashCode();
        public static readonly int Floor = "vcc_floor".GetStableHashCode();
        public static readonly int Shiny = "vcc_shiny".GetStableHashCode();
        public static readonly int Role = "vcc_role".GetStableHashCode();
        public static readonly int Owner = "vcc_owner".GetStableHashCode();
        public static readonly int OwnerName = "vcc_ownername".GetStableHashCode();
        public static readonly int Rid = "vcc_rid".GetStableHashCode();
        public static readonly int Mode = "vcc_mode".GetStableHashCode();
        public static readonly int Caught = "vcc_caught".GetStableHashCode();
        public static readonly int Mercy = "vcc_mercy".GetStableHashCode();
        public static readonly int ShinyCharm = "vcc_shinycharm".GetStableHashCode();
        public static readonly int Runes = "vcc_runes".GetStableHashCode();
        public static readonly int BattleBy = "vcc_battle_by".GetStableHashCode();
        public static readonly int BattleAt = "vcc_battle_at".GetStableHashCode();
        public static readonly int Bloodline = "vcc_bl".GetStableHashCode();
        public static readonly int Variation = "vcc_var".GetStableHashCode();
        public static readonly int Saddle = "vcc_saddle".GetStableHashCode();
    }
}
