using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Architect;

internal static partial class AtualizacaoObra
{
    /// <summary>
    /// C# forbids a yield inside a try with a catch, so this steps Conferir by hand to catch each
    /// step's exception and end cleanly instead of leaving the check stuck.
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

            // Runs on normal end and after an exception alike, so conferindo and Dono are always
            // reset.
            if (!avancou) { conferindo = false; Dono.Usar(null); yield break; }
            yield return atual;
        }
    }

    private static IEnumerator Conferir(Piece mesa)
    {
        Vector3 centro = mesa.transform.position;

        List<Piece> origem = PecasDaArea(FormaSelecao.Nova(0, centro.x, centro.z, 50f, 0f, 0f));
        if (origem.Count == 0)
        {
            Plugin.Avisar("Nenhuma peça sua dentro da área.");
            yield break;
        }

        Alinhamento escolhido = new Alinhamento();
        IEnumerator reconhecer = Reconhecer(origem, null, null, escolhido);
        while (reconhecer.MoveNext()) yield return reconhecer.Current;
        if (escolhido.Planta == null)
        {
            Plugin.Avisar("Não foi possível confirmar um alinhamento único com a obra existente.");
            yield break;
        }

        Planta planta = escolhido.Planta;
        planta.Posicionar(escolhido.Ancora, escolhido.Giro);

        RegraUpgradeDiferencial.Resultado desenho = RegraUpgradeDiferencial.Comparar(
            Pontos(origem), planta.Pecas.Select(pc => Ponto(pc.Nome, pc.Pos, pc.Rot)).ToList());
        HashSet<int> desenhar = new HashSet<int>(desenho.Adicionar);

        List<Peca> estruturais = new List<Peca>();
        List<Peca> decoracao = new List<Peca>();
        List<Peca> faltando = new List<Peca>();
        List<Peca> penduradas = new List<Peca>();
        int faltamEstrutura = 0;
        for (int i = 0; i < planta.Pecas.Count; i++)
        {
            Peca peca = planta.Pecas[i];
            bool estrutural = Estrutural(peca);
            if (!desenhar.Contains(i))
            {
                (estrutural ? estruturais : decoracao).Add(peca);
                continue;
            }

            if (estrutural) { faltamEstrutura++; penduradas.Add(peca); }
            else faltando.Add(peca);
        }

        // Indices past the end of origem are skipped.
        List<Piece> retiradas = desenho.Retirar.Where(i => i < origem.Count).Select(i => origem[i]).ToList();

        int rodadas = 0;
        // Iterates over a copy because matching pieces are removed from faltando. A missing piece
        // that overlaps one marked for removal is dropped.
        foreach (Peca peca in faltando.ToList())
        {
            List<Peca> um = new List<Peca> { peca };
            if (retiradas.Any(p => Obra.InterfereCom(p, um))) faltando.Remove(peca);
            // The counter is shared with the later loop, so the coroutine gives up a frame every
            // 16 overlap checks in total.
            if (++rodadas % 16 == 0) yield return null;
        }

        Plugin.Log.LogInfo($"Conferir obra {planta.Nome}: {desenho.Manter.Count} de {planta.Pecas.Count} no lugar; faltam {faltamEstrutura} de estrutura e {faltando.Count} de decoração.");
        if (!RegraConfortoPendente.EstruturaInteira(estruturais.Count, estruturais.Count + faltamEstrutura))
        {
            Plugin.Avisar("Essa blueprint já está completa.");
            yield break;
        }

        ConsertoObra.Registrar(mesa, planta.Nome, planta.Pecas);
        foreach (Peca peca in penduradas.ToList())
        {
            List<Peca> um = new List<Peca> { peca };
            if (retiradas.Any(p => Obra.InterfereCom(p, um))) penduradas.Remove(peca);
            if (++rodadas % 16 == 0) yield return null;
        }

        // Missing structural pieces go ahead of decoration in the pending list.
        faltando.InsertRange(0, penduradas);
        if (faltando.Count == 0)
        {
            Plugin.Avisar("Essa blueprint já está completa.");
            yield break;
        }

        Bounds forma = planta.Total;
        // Example: a largest |x| of 4 and a largest |z| of 3 give sqrt(16 + 9) + 1 = 6.
        float alcance = new Vector2(Mathf.Max(Mathf.Abs(forma.min.x), Mathf.Abs(forma.max.x)),
            Mathf.Max(Mathf.Abs(forma.min.z), Mathf.Abs(forma.max.z))).magnitude + 1f;
        ConfortoPendente.Gravar(planta.Nome, escolhido.Ancora, alcance, estruturais, faltando, decoracao);
    }
}
