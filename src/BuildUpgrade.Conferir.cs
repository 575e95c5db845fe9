/*
 * Checks a placed build against a recognized blueprint, spread over frames as a coroutine.
 * ConferirProtegido drives Conferir one step at a time, so an exception ends the check instead of
 * escaping the coroutine. Conferir collects nearby pieces, aligns a blueprint to them and diffs
 * the two. It then registers the build with ConsertoObra and saves the missing pieces, structural
 * ones first, through PendingComfort.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Architect;

internal static partial class BuildUpgrade
{
    /// <summary>
    /// The try/catch wraps only MoveNext and Current, because a yield cannot sit inside a try with
    /// a catch. Whether the check ends normally or fails, it clears verifying and calls
    /// Owner.Use(null).
    /// </summary>
    private static IEnumerator ConferirProtegido(Piece mesa)
    {
        IEnumerator e = Conferir(mesa);
        while (true)
        {
            bool avancou = false;
            object atual = null;
            try
            {
                avancou = e.MoveNext();
                if (avancou) atual = e.Current;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Conferir obra: " + ex);
                avancou = false;
            }

            if (!avancou) { verifying = false; Owner.Use(null); yield break; }
            yield return atual;
        }
    }

    private static IEnumerator Conferir(Piece mesa)
    {
        Vector3 centro = mesa.transform.position;

        // Samples own pieces in a 50-unit circle centred on the table's x and z.
        List<Piece> origem = AreaPieces(SelectionShape.NewItem(SelectionShape.Circle, centro.x, centro.z, 50f, 0f, 0f));
        if (origem.Count == 0)
        {
            Plugin.Avisar(Texto.T("Nenhuma peça sua dentro da área."));
            yield break;
        }

        Alignment escolhido = new Alignment();
        // Recognize fills escolhido. A null BlueprintData there means no single alignment was
        // accepted.
        IEnumerator reconhecer = Recognize(origem, null, null, escolhido);
        while (reconhecer.MoveNext()) yield return reconhecer.Current;
        if (escolhido.BlueprintData == null)
        {
            Plugin.Avisar(Texto.T("Não foi possível confirmar um alinhamento único com a obra existente."));
            yield break;
        }

        BlueprintData planta = escolhido.BlueprintData;
        planta.Position(escolhido.Anchor, escolhido.Rotation);

        DifferentialUpgradeRule.Result desenho = DifferentialUpgradeRule.Compare(
            Points(origem), planta.Pieces.Select(pc => Point(pc.Name, pc.Pos, pc.Rot)).ToList());
        // Indices in Add point into planta.Pieces and mark blueprint parts that are absent in the
        // world.
        HashSet<int> desenhar = new HashSet<int>(desenho.Add);

        List<BlueprintPart> estruturais = new List<BlueprintPart>();
        List<BlueprintPart> decoracao = new List<BlueprintPart>();
        List<BlueprintPart> faltando = new List<BlueprintPart>();
        List<BlueprintPart> penduradas = new List<BlueprintPart>();
        int faltamEstrutura = 0;
        for (int i = 0; i < planta.Pieces.Count; i++)
        {
            BlueprintPart peca = planta.Pieces[i];
            bool estrutural = Structural(peca);
            if (!desenhar.Contains(i))
            {
                (estrutural ? estruturais : decoracao).Add(peca);
                continue;
            }

            if (estrutural) { faltamEstrutura++; penduradas.Add(peca); }
            else faltando.Add(peca);
        }

        // TakeOut indices beyond origem are dropped before mapping them to existing pieces.
        List<Piece> retiradas = desenho.TakeOut.Where(i => i < origem.Count).Select(i => origem[i]).ToList();

        int rodadas = 0;
        // Missing decoration that overlaps a piece due for removal is discarded. rodadas is shared
        // with the later loop, so the coroutine yields once per 16 checks across both loops.
        foreach (BlueprintPart peca in faltando.ToList())
        {
            List<BlueprintPart> um = new List<BlueprintPart> { peca };
            if (retiradas.Any(p => Build.InterferesWith(p, um))) faltando.Remove(peca);
            if (++rodadas % 16 == 0) yield return null;
        }

        Plugin.Log.LogInfo($"Conferir obra {planta.Name}: {desenho.Keep.Count} de {planta.Pieces.Count} no lugar; faltam {faltamEstrutura} de estrutura e {faltando.Count} de decoração.");
        // If WholeStructure rejects the present and total structural counts, the build is reported
        // complete and nothing is registered.
        if (!PendingComfortRule.WholeStructure(estruturais.Count, estruturais.Count + faltamEstrutura))
        {
            Plugin.Avisar(Texto.T("Essa blueprint já está completa."));
            yield break;
        }

        ConsertoObra.Registrar(mesa, planta.Name, planta.Pieces);
        foreach (BlueprintPart peca in penduradas.ToList())
        {
            List<BlueprintPart> um = new List<BlueprintPart> { peca };
            if (retiradas.Any(p => Build.InterferesWith(p, um))) penduradas.Remove(peca);
            if (++rodadas % 16 == 0) yield return null;
        }

        // Missing structural parts go ahead of decoration in the saved list.
        faltando.InsertRange(0, penduradas);
        if (faltando.Count == 0)
        {
            Plugin.Avisar(Texto.T("Essa blueprint já está completa."));
            yield break;
        }

        Bounds forma = planta.Total;
        // The reach is the largest absolute x and z of the bounds, plus 1. For x in [-3,5] and z
        // in [-4,2], that is |(5,4)| ≈ 6.40, so 7.40.
        float alcance = new Vector2(Mathf.Max(Mathf.Abs(forma.min.x), Mathf.Abs(forma.max.x)),
            Mathf.Max(Mathf.Abs(forma.min.z), Mathf.Abs(forma.max.z))).magnitude + 1f;
        PendingComfort.Save(planta.Name, escolhido.Anchor, alcance, estruturais, faltando, decoracao);
    }
}
