/*
 * Reads the game's hoe from ObjectDB and derives the values used to budget terrain work: raise
 * radius, delta and power, smoothing radius and power, and stones per raise. It throws
 * InvalidOperationException when the hoe is not loaded, when either tool's terrain settings differ
 * from the expected combination, when raising needs a material other than Stone, or when leveling
 * costs anything.
 */
using System;

namespace Architect
{
    /// <summary>Game hoe mechanics and materials.</summary>
    internal static class GameHoe
    {
        internal static HoeCost.Tool Read()
        {
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hoe") : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            var pieces = drop != null ? drop.m_itemData.m_shared.m_buildPieces : null;
            UnityEngine.GameObject raise = null, flatten = null;
            if (pieces != null) {
                foreach (var g in pieces.m_pieces) {
                    if (g == null) { continue; }
                    // Both tools are found by their GameObject names.
                    if (g.name == "raise_v2") { raise = g; }
                    if (g.name == "mud_road_v2") { flatten = g; }
                }
            }
            var raiseOp = raise != null ? raise.GetComponent<TerrainOp>() : null;
            var flattenOp = flatten != null ? flatten.GetComponent<TerrainOp>() : null;
            if (raiseOp == null || flattenOp == null) {
                throw new InvalidOperationException("Wait for the game's hoe to load to calculate the stones.");
            }
            var r = raiseOp.m_settings;
            var f = flattenOp.m_settings;
            // Only one combination is accepted: raise without level, smooth or square, and flatten
            // with smoothing only and a zero level offset.
            if (!r.m_raise || r.m_level || r.m_smooth || r.m_square || !f.m_smooth || f.m_raise
                || f.m_level || f.m_square || f.m_levelOffset != 0f) {
                throw new InvalidOperationException("The hoe mechanics were changed and cannot be safely budgeted.");
            }
            int stones = 0;
            foreach (var req in raise.GetComponent<Piece>().m_resources) {
                // Entries with no item or a zero amount are ignored.
                if (req.m_resItem == null || req.GetAmount(1) <= 0) { continue; }
                if (req.m_resItem.gameObject.name != "Stone") {
                    throw new InvalidOperationException("Raising ground requires an unsupported extra material.");
                }
                // The amounts are summed for a single placement; checked throws OverflowException
                // instead of wrapping.
                stones = checked(stones + req.GetAmount(1));
            }
            foreach (var req in flatten.GetComponent<Piece>().m_resources) {
                // Any real cost on the flatten piece is rejected.
                if (req.m_resItem != null && req.GetAmount(1) > 0) {
                    throw new InvalidOperationException("Leveling ground is no longer free in this configuration.");
                }
            }
            return new HoeCost.Tool { Radius = r.m_raiseRadius, Delta = r.m_raiseDelta,
                Power = r.m_raisePower, SmoothRadius = f.m_smoothRadius,
                SmoothPower = f.m_smoothPower, Stones = stones };
        }
    }
}
