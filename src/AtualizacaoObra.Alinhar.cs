/*
 * Finds where a saved blueprint sits relative to pieces already built, as an anchor position plus
 * a yaw angle. Each guess is scored by the Manter count that RegraUpgradeDiferencial.Comparar
 * returns for the existing points against the placed blueprint's points. Reconhecer runs Alinhar
 * over every listed blueprint and keeps the best. AlinharPelaPorta instead anchors on matching
 * doors and breaks ties by fire position and distance to a target. The search methods write their
 * result into the Alinhamento they receive and yield every few candidates to spread work over
 * frames, and Protegido wraps such a coroutine to stop it, report failures and roll back a paid
 * operation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Architect
{
    internal static partial class AtualizacaoObra
    {
        /// <summary>
        /// Each hypothesis pairs one existing piece with one blueprint piece of the same prefab
        /// name and derives the anchor and yaw that would make them coincide.
        /// </summary>
        private static IEnumerator Alinhar(List<Piece> origem,
            Alinhamento r)
        {
            var planta = r.Planta;
            var pontos = Pontos(origem);
            // Existing pieces are indexed by prefab name so blueprint groups without any built
            // counterpart are skipped below.
            var grupos = origem.GroupBy(
                p => Utils.GetPrefabName(p.gameObject))
                .ToDictionary(g => g.Key, g => g.ToList());
            var pares = new List<KeyValuePair<Piece, Peca>>();
            // Groups with the fewest Apoiada pieces come first, with ties broken by name so the
            // order is repeatable; at most 64 pairs are collected in total.
            foreach (var grupo in planta.Pecas
                .GroupBy(pc => pc.Nome)
                .Where(g => grupos.ContainsKey(g.Key))
                .OrderBy(g => g.LongCount(pc => pc.Apoiada))
                .ThenBy(g => g.Key))
            {
                // Only the first existing piece of each name serves as the reference, and every
                // blueprint piece of that name is tried against it.
                var referencia = grupos[grupo.Key][0];
                foreach (var pc in grupo.Take(64 - pares.Count))
                    pares.Add(new KeyValuePair<Piece, Peca>(
                        referencia, pc));
                if (pares.Count >= 64) break;
            }
            // Hypotheses are scored against every Nth blueprint piece to keep each test cheap;
            // with 200 pieces N is 3, giving indices 0, 3, …, 198 (67 pieces).
            var candidatos = planta.Pecas.Where(
                (pc, i) => i % Math.Max(1, planta.Pecas.Count /
                64) == 0).ToList();
            var vistos = new HashSet<string>();
            int testadas = 0, melhor = -1;
            foreach (var par in pares)
            {
                var giro = (par.Key.transform.rotation *
                    Quaternion.Inverse(par.Value.LocalRot));
                // Only pure yaw is accepted; a pair whose implied rotation tilts up by more than
                // 0.1 degrees cannot be a level placement.
                if (Vector3.Angle(giro * Vector3.up, Vector3.up) > 0.1f)
                    continue;
                float giroEnc = giro.eulerAngles.y;
                // The anchor is the reference position minus the rotated local offset, so the
                // blueprint piece lands exactly on the reference.
                var lugarEnc = par.Key.transform.position -
                    Quaternion.Euler(0, giroEnc, 0) * par.Value.Local;
                // Near-identical hypotheses share a key quantised to 0.05 units and 0.1 degrees,
                // so x = 1.237 becomes 25 and the repeat is not scored again.
                var chave = Mathf.RoundToInt(
                    lugarEnc.x * 20) + "|" +
                    Mathf.RoundToInt(
                    lugarEnc.y * 20) + "|" + Mathf.RoundToInt(
                    lugarEnc.z * 20) + "|" +
                    Mathf.RoundToInt(giroEnc * 10);
                if (!vistos.Add(chave)) continue;
                // Strictly greater scores win, so the earliest hypothesis keeps a tie.
                int nota = RegraUpgradeDiferencial.Comparar(pontos,
                    Pontos(candidatos, lugarEnc, giroEnc)).Manter.Count;
                if (nota > melhor)
                {
                    melhor = nota;
                    r.Ancora = lugarEnc;
                    r.Giro = giroEnc;
                }
                // Control returns to the caller after every eighth scored hypothesis.
                if (++testadas % 8 == 0) yield return null;
            }
            // The winner is rescored on the full blueprint; if no pair was scored, Ancora, Giro
            // and Nota are left untouched.
            if (melhor >= 0)
                r.Nota = RegraUpgradeDiferencial.Comparar(pontos,
                    Pontos(planta.Pecas, r.Ancora, r.Giro)).Manter.Count;
        }
        /// <summary>
        /// Unlike Alinhar, every pair of same-named doors is scored against the full blueprint, and
        /// the yaw is snapped with GiroExato.
        /// </summary>
        private static IEnumerator AlinharPelaPorta(List<Piece> origem,
            Alinhamento r, Vector3 alvo)
        {
            var planta = r.Planta;
            var pontos = Pontos(origem);
            var portas = origem.Where(
                p => p.GetComponentInChildren<Door>() != null).ToList();
            var pecasPorta = planta.Pecas.Where(
                pc => pc.Prefab.GetComponentInChildren<Door>() != null)
                .ToList();
            int testadas = 0;
            int melhor = -1;
            var melhorPerto = float.MaxValue;
            var melhorLonge = float.MaxValue;
            int melhorSentido = 2;
            // The average position of existing fire pieces is compared later with the average of
            // the placed blueprint's fire pieces.
            var fogos = origem.Where(p =>
                EhFogo(Utils.GetPrefabName(p.gameObject)))
                .Select(p => p.transform.position).ToList();
            var pecasFogo = planta.Pecas.Where(
                pc => EhFogo(pc.Nome)).ToList();
            var centroFogo = Vector3.zero;
            foreach (var p in fogos) centroFogo += p;
            if (fogos.Count > 0) centroFogo /= fogos.Count;
            var centroPlanta = alvo;
            var centro = Vector3.zero;
            // Mean local offset of all blueprint pieces, later rotated and moved to get the placed
            // blueprint's centre.
            foreach (var pc in planta.Pecas) centro += pc.Local;
            if (planta.Pecas.Count > 0) centro /= planta.Pecas.Count;
            foreach (var porta in portas)
            foreach (var pc in pecasPorta)
            {
                if (pc.Nome != Utils.GetPrefabName(porta.gameObject))
                    continue;
                var giroPorta = porta.transform.rotation *
                    Quaternion.Inverse(pc.LocalRot);
                if (Vector3.Angle(giroPorta * Vector3.up, Vector3.up)
                    > 0.1f) continue;
                float giroExato = RegraUpgradeDiferencial.GiroExato(
                    giroPorta.eulerAngles.y);
                // Both the snapped yaw and its opposite are scored, so 270 also tries 90.
                foreach (var giro in new[] { giroExato,
                    Mathf.Repeat(giroExato + 180, 360) })
                {
                    var sentidoCerto = giro == giroExato;
                    var lugarPorta = porta.transform.position -
                        Quaternion.Euler(0, giro, 0) * pc.Local;
                        int nota = RegraUpgradeDiferencial.Comparar(pontos,
                            Pontos(planta.Pecas, lugarPorta, giro))
                            .Manter.Count;
                        var centroPeca = lugarPorta + Quaternion.Euler(0,
                            giro, 0) * centro;
                        // Horizontal distance from the placed centre to alvo, floored to whole
                        // units so small differences tie.
                        var perto = Mathf.Floor(new Vector2(
                            centroPeca.x - centroPlanta.x, centroPeca.z -
                            centroPlanta.z).magnitude);
                        int sentido = sentidoCerto ? 0 : 1;
                        var fogo = 0f;
                        // Without fires on either side fogo stays 0, and the choice falls through
                        // to the distance test.
                        if (fogos.Count > 0 && pecasFogo.Count > 0)
                        {
                            var centroFogoPlanta = Vector3.zero;
                            foreach (var f in pecasFogo)
                                centroFogoPlanta += lugarPorta +
                                Quaternion.Euler(0, giro, 0) *
                                f.Local;
                            centroFogoPlanta /= pecasFogo.Count;
                            // Fire distance is halved before flooring, so 3.7 becomes 1 and
                            // anything under 2 units counts as 0.
                            fogo = Mathf.Floor(new Vector2(
                                centroFogoPlanta.x - centroFogo.x,
                                centroFogoPlanta.z -
                                centroFogo.z).magnitude / 2);
                        }
                        // Order of preference: higher score, then closer fire centres, then closer
                        // to alvo, then the unflipped yaw.
                        if (nota > melhor || nota == melhor && (fogo <
                            melhorLonge || fogo == melhorLonge && (perto <
                            melhorPerto || perto == melhorPerto &&
                            sentido < melhorSentido)))
                        {
                            melhor = nota;
                            melhorLonge = fogo;
                            melhorPerto = perto;
                            melhorSentido = sentido;
                            r.Ancora = lugarPorta;
                            r.Giro = giro;
                            r.Nota = nota;
                        }
                    // Control returns to the caller after every fourth orientation tested.
                    if (++testadas % 4 == 0) yield return null;
                }
            }
        }
        /// <summary>
        /// Aligns every listed blueprint against the existing pieces, forwarding Alinhar's yields,
        /// and copies the best result into melhor.
        /// </summary>
        private static IEnumerator Reconhecer(List<Piece> origem,
            string arquivo, Planta destino, Alinhamento melhor)
        {
            foreach (var caminho in Planta.Listar())
            {
                Planta planta = null;
                // The file being edited is matched case-insensitively and reused from destino
                // rather than reloaded from disk.
                var eDestino = string.Equals(caminho, arquivo,
                    StringComparison.OrdinalIgnoreCase);
                if (eDestino)
                {
                    planta = destino;
                }
                else
                {
                    // A blueprint that fails to load is logged and skipped so the remaining ones
                    // are still tried.
                    try { planta = Planta.Carregar(caminho); }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("Blueprint ignorada no " +
                            "reconhecimento: " + e.Message);
                    }
                }
                if (planta == null) continue;
                var alinhamento = new Alinhamento
                {
                    Arquivo = caminho, Planta = planta
                };
                var passos = Alinhar(origem, alinhamento);
                while (passos.MoveNext()) yield return passos.Current;
                Plugin.Log.LogInfo("Reconhecer " + planta.Nome + ": " +
                    alinhamento.Nota + " de " + origem.Count +
                    " peças; lugar " + alinhamento.Ancora + " giro " +
                    alinhamento.Giro);
                // Only a strictly higher score replaces melhor, so the earlier blueprint wins ties
                // and melhor's starting Nota acts as a floor.
                if (alinhamento.Nota > melhor.Nota)
                {
                    melhor.Nota = alinhamento.Nota;
                    melhor.Arquivo = caminho;
                    melhor.Planta = planta;
                    melhor.Ancora = alinhamento.Ancora;
                    melhor.Giro = alinhamento.Giro;
                }
            }
            // A weak match is discarded; with 40 existing and 30 blueprint pieces the bar is
            // max(5, ceil(30 × 0.25)) = 8.
            if (melhor.Planta != null && melhor.Nota < Math.Max(5,
                Mathf.CeilToInt(Mathf.Min(origem.Count,
                melhor.Planta.Pecas.Count) * 0.25f)))
                melhor.Planta = null;
        }
        /// <summary>
        /// Drives fluxo step by step; it ends quietly when versaoOperacao changes and otherwise, on
        /// cancel, player loss or an exception, reports and undoes the work.
        /// </summary>
        private static IEnumerator Protegido(IEnumerator fluxo)
        {
            Exception falha = null;
            bool perdida = false;
            // The operation version is captured once, so a newer operation makes this one stop
            // without running cleanup.
            int versao = versaoOperacao;
            try
            {
                while (true)
                {
                    if (versao != versaoOperacao)
                    {
                        yield break;
                    }
                    if (cancelar || Player.m_localPlayer == null ||
                        Player.m_localPlayer.IsDead()) { perdida = true; break; }
                    object atual = null;
                    bool avancou = false;
                    // Each step is advanced inside its own try because C# forbids yield return
                    // inside a try block that has a catch.
                    try
                    {
                        avancou = fluxo.MoveNext();
                        if (avancou) atual = fluxo.Current;
                    }
                    catch (Exception e) { falha = e; break; }
                    if (falha != null || !avancou) break;
                    yield return atual;
                }
                // A normal finish reaches neither the rollback nor Liberar.
                if (falha != null || perdida)
                {
                    if (falha != null)
                    {
                        // In silent mode a failure is treated as a failed quote and reported to
                        // PlanejarUpgrade instead of the player.
                        if (silencioso)
                        {
                            Plugin.Log.LogInfo("Orçamento do upgrade: " +
                                falha.GetBaseException().Message);
                            PlanejarUpgrade.OrcamentoFalhou();
                        }
                        else
                        {
                            Plugin.Log.LogError("Atualização: " + falha);
                            Plugin.Avisar(falha.GetBaseException().Message);
                        }
                    }
                    // During recovery the record is dropped rather than reverted again.
                    if (recuperando)
                    {
                        if (falha != null) Plugin.Log.LogError(
                            "Recuperação pendente: " + falha);
                        registro = null;
                        recuperando = false;
                    }
                    else if (registro != null && registro.pago)
                    {
                        // A paid operation is undone by running Reverter to completion, forwarding
                        // its yields; if it throws, the player is told to keep the recovery
                        // record.
                        var reversao = Reverter();
                        try
                        {
                            while (true)
                            {
                                object atual = null;
                                bool avancou = false;
                                try
                                {
                                    avancou = reversao.MoveNext();
                                    if (avancou) atual = reversao.Current;
                                }
                                catch (Exception e)
                                {
                                    Plugin.Log.LogError("Recuperação pendente: " + e);
                                    Plugin.Avisar("Atualização interrompida; " +
                                        "preserve o registro de recuperação.");
                                    break;
                                }
                                if (!avancou) break;
                                yield return atual;
                            }
                        }
                        finally
                        {
                            ((IDisposable)reversao).Dispose();
                        }
                    }
                    // Runs after any failure or player loss, whichever branch above was taken.
                    Liberar();
                }
            }
            finally
            {
                ((IDisposable)fluxo).Dispose();
            }
        }
    }
}
