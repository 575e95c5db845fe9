/*
 * Coroutine step that settles leftover items after an upgrade. It first reconciles each
 * non-recycled container, logging in registro.sobras every prefab whose final count exceeds what
 * was paid. It then writes the final contents to the real inventory and keeps their bytes in
 * Depois. Next it places new chests for moved contents and for overflow outputs. Each time it
 * snapshots the pieces at the spot, places the model, and identifies the new chest as a piece
 * absent from the snapshot with the expected prefab name. Every new chest is tagged with the
 * transaction token and recorded, and Gravar persists state before and after it is filled.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Architect;

internal static partial class AtualizacaoObra
{
    struct Girada { internal Vector3 Centro, X, Y, Z, Meia; internal string Nome; }

    private static IEnumerator GuardarSaldo()
    {
        foreach (var c in caixas.Where(c => !c.Reciclar))
        {
            // When the budget check reports exhaustion, the coroutine yields one frame before
            // handling this container.
            if (Orcamento.Acabou())
                yield return null;
            var esperado = Contar(c.Final);
            var real = Contar(c.Pago);
            foreach (var e in esperado)
            {
                real.TryGetValue(e.Key, out int visto);
                // Example: if the final contents hold 10 of a prefab and 6 were paid, a leftover
                // of 4 is logged. Prefabs present only in Pago are ignored.
                if (e.Value > visto)
                    registro.sobras.Add(new() { prefab = e.Key, quantidade = e.Value - visto });
            }
            Gravar();
            Aplicar(c.Final, c.Real.GetInventory());
            c.Depois = Bytes(c.Real.GetInventory());
        }

        for (int i = 0; i < planoBaus.Mover.Count; i++)
        {
            // Placement stops with an exception as soon as the server withdraws permission or the
            // build or dismantle right.
            if (!Rede.Liberado() || !Rede.Montar || !Rede.Desmontar)
                throw new InvalidOperationException("Atualização interrompida pelo servidor.");
            var modelo = planoBaus.ModelosMover[i];
            var local = planoBaus.LocaisDentro[i];
            var giro = planoBaus.GirosMover[i];
            var ids = new HashSet<string>();
            var achadas = new List<Piece>();
            Piece.GetAllPiecesInRadius(local, 0.1f, achadas);
            foreach (var e in achadas)
                ids.Add(Uid(e));
            while (Player.m_localPlayer == null)
                yield return null;
            OperacaoSemEfeitos.Colocar(Player.m_localPlayer, modelo, local, giro);
            achadas.Clear();
            Piece.GetAllPiecesInRadius(local, 0.1f, achadas);
            var bau = achadas.FirstOrDefault(p => !ids.Contains(Uid(p)) && Utils.GetPrefabName(p.gameObject) == modelo.name);
            if (bau == null)
                throw new InvalidOperationException("Falha ao criar baú para as sobras.");
            bau.GetComponent<ZNetView>().GetZDO().Set("architect_upgrade_tx", registro.token);
            registro.novas.Add(Uid(bau));
            novas.Add(bau.gameObject);
            // The new chest's id is persisted before filling, so a stored record already names the
            // chest if the fill is interrupted.
            Gravar();
            Aplicar(planoBaus.Movidas[i], bau.GetComponentInChildren<Container>().GetInventory());
            Gravar();
            yield return new WaitForSeconds(0.1f);
        }

        for (int i = 0; i < planoBaus.Saidas.Count; i++)
        {
            if (!Rede.Liberado() || !Rede.Montar || !Rede.Desmontar)
                throw new InvalidOperationException("Atualização interrompida pelo servidor.");
            var reservado = planoBaus.Locais[i];
            var local = reservado;
            // Only outputs from index SaidasDentro onward are revalidated. Bom may return a
            // different position in local, which is then used for placing and searching.
            if (i >= planoBaus.SaidasDentro && !PostoDaObra.Bom(planoBaus.Modelo, reservado, Quaternion.identity, null, out local))
                throw new InvalidOperationException("O espaço reservado para as sobras mudou.");
            var ids = new HashSet<string>();
            var achadas = new List<Piece>();
            Piece.GetAllPiecesInRadius(reservado, 0.1f, achadas);
            foreach (var e in achadas)
                ids.Add(Uid(e));
            while (Player.m_localPlayer == null)
                yield return null;
            OperacaoSemEfeitos.Colocar(Player.m_localPlayer, planoBaus.Modelo, local, Quaternion.identity);
            achadas.Clear();
            Piece.GetAllPiecesInRadius(local, 0.1f, achadas);
            var bau = achadas.FirstOrDefault(p => !ids.Contains(Uid(p)) && Utils.GetPrefabName(p.gameObject) == planoBaus.Modelo.name);
            if (bau == null)
                throw new InvalidOperationException("Falha ao criar baú para as sobras.");
            bau.GetComponent<ZNetView>().GetZDO().Set("architect_upgrade_tx", registro.token);
            registro.novas.Add(Uid(bau));
            novas.Add(bau.gameObject);
            Gravar();
            var container = bau.GetComponent<Container>();
            Aplicar(planoBaus.Saidas[i], container.GetInventory());
            Gravar();
            yield return new WaitForSeconds(0.1f);
        }
    }
}
