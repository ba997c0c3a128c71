using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using VCC.Core;

namespace VCC.Breeding
{

    /// <summary>
    /// The den, as a buildable hammer piece. It is a copy of the vanilla piece named in
    /// the tables. The copy loses its own interactions (everything but the Piece and
    /// WearNTear parts) and gains a BreedingDen, which gives it its panel.
    /// </summary>
    public static class DenPiece
    {
        private static bool _registered;

        public static void Register()
        {
            // Set before the base-piece check, so a missing base is reported once and not retried
            // this session.
            if (_registered) return;
            _registered = true;
            var d = Tables.Items.breeding.den;
            if (PrefabManager.Instance.GetPrefab(d.basePiece) == null)
            {
                VccLog.Error("Breeding Den: base piece '" + d.basePiece + "' not found; no den this session.");
                return;
            }
            try
            {
                var pc = new PieceConfig
                {
                    Name = d.name,
                    Description = d.description,
                    PieceTable = PieceTables.Hammer,
                    Category = PieceCategories.Misc,
                    CraftingStation = d.station,
                    Requirements = d.requirements.Select(r => new RequirementConfig(r.item, r.amount)).ToArray(),
                };
                var piece = new CustomPiece(d.id, d.basePiece, pc);
                var prefab = piece.PiecePrefab;
                // Inactive children too, so no hidden part keeps the base piece's interaction.
                foreach (var m in prefab.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (m is Interactable || m is Hoverable)
                    {
                        // Kept so the copy still builds and wears like the piece it came from.
                        if (m is Piece || m is WearNTear) continue;
                        // Immediate, since the prefab is registered straight after and must
                        // already be stripped.
                        Object.DestroyImmediate(m);
                    }
                }
                // Added after the sweep, so the den's own component isn't swept away with the
                // rest.
                prefab.AddComponent<BreedingDen>();
                PieceManager.Instance.AddPiece(piece);
                VccLog.Info($"Breeding Den registered ({d.id}, from {d.basePiece})");
            }
            catch (System.Exception e)
            {
                // A failure leaves no den this session.
                VccLog.Error($"Breeding Den: {e}");
            }
        }
    }
}
