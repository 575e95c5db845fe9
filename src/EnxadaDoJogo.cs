/*
 * Reads the game's hoe from the object database to get its terrain-raising and smoothing
 * parameters and the stone cost of one raise. The hoe is found by its "Hoe" prefab name, and its
 * two build pieces are found by their names "raise_v2" and "mud_road_v2". Their TerrainOp settings
 * and Piece requirements are checked against the only mechanics this cost model supports:
 * raise-only, smooth-only, with stone as the single paid material. It throws
 * InvalidOperationException when the hoe is not loaded yet or its setup differs, and otherwise
 * returns a filled CustoEnxada.Ferramenta.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Architect
{
    internal static class EnxadaDoJogo
    {
        internal static CustoEnxada.Ferramenta Ler()
        {
            var loja = ObjectDB.instance;
            // Each step yields null when the one before is missing, so an unloaded database leaves
            // both pieces null and the check below throws.
            var hoe = loja == null ? null : loja.GetItemPrefab("Hoe");
            var item = hoe == null ? null : hoe.GetComponent<ItemDrop>();
            var tabela = item == null ? null : item.m_itemData.m_shared.m_buildPieces;
            GameObject elevar = null;
            GameObject aplainar = null;
            if (tabela != null)
            {
                foreach (var p in tabela.m_pieces)
                {
                    if (p == null) continue;
                    // If two pieces share a name, the later one in the list wins.
                    if (p.name == "raise_v2") elevar = p;
                    if (p.name == "mud_road_v2") aplainar = p;
                }
            }

            var opR = elevar == null ? null : elevar.GetComponent<TerrainOp>();
            var opS = aplainar == null ? null : aplainar.GetComponent<TerrainOp>();
            if (opR == null || opS == null) throw new InvalidOperationException("Aguarde a enxada do jogo carregar para calcular as pedras.");
            var r = opR.m_settings;
            var s = opS.m_settings;
            // Any extra flag would change the terrain outcome, such as square shape or a nonzero
            // level offset on smoothing, so the numbers read here would no longer describe what
            // the tool does.
            if (!r.m_raise || r.m_level || r.m_smooth || r.m_square
                || !s.m_smooth || s.m_raise || s.m_level || s.m_square || s.m_levelOffset != 0)
                throw new InvalidOperationException("A mecânica da enxada foi alterada e não pode ser orçada com segurança.");

            int pedras = 0;
            foreach (var rq in elevar.GetComponent<Piece>().m_resources)
            {
                // Requirements with no item, or a level-1 amount of zero or less, add nothing and
                // are skipped.
                if (rq.m_resItem == null || rq.GetAmount(1) <= 0) continue;
                if (rq.m_resItem.gameObject.name != "Stone")
                    throw new InvalidOperationException("Elevar terreno exige um material adicional não suportado.");
                // checked makes an overflowing total throw OverflowException instead of wrapping
                // to a negative count.
                pedras = checked(pedras + rq.GetAmount(1));
            }
            // Any real requirement on the smoothing piece aborts, because the returned cost only
            // counts stones for raising.
            foreach (var rq in aplainar.GetComponent<Piece>().m_resources)
                if (rq.m_resItem != null && rq.GetAmount(1) > 0)
                    throw new InvalidOperationException("Aplainar terreno deixou de ser gratuito nesta configuração.");

            return new CustoEnxada.Ferramenta
            {
                Raio = r.m_raiseRadius, Delta = r.m_raiseDelta, Potencia = r.m_raisePower,
                RaioAlisar = s.m_smoothRadius, PotenciaAlisar = s.m_smoothPower, Pedras = pedras
            };
        }
    }
}
