/*
 * Prepares an in-place upgrade of a player's existing build to a blueprint file. It checks server
 * and ownership gates, collects the player's pieces in the selected area and finds where the
 * blueprint lines up with them: by a recognised blueprint, by material, by the door, or by a
 * position fixed on the map. It then applies the player's rotation and offset and diffs the
 * existing pieces against the placed blueprint into keep, remove and add lists. The result is
 * published as the shared plan in AtualizacaoObra.atual, which AdiarConforto and the material
 * planning then edit. Unless only a budget was asked for, it checks stations, support and
 * materials before asking the player to confirm.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Architect
{
  internal static partial class AtualizacaoObra
  {
    /// <summary>
    /// A coroutine: each nested enumerator is pumped by hand and its Current re-yielded so long
    /// steps span frames, and any InvalidOperationException aborts with a message for the player.
    /// </summary>
    private static System.Collections.IEnumerator Preparar(Piece mesa
      , string arquivo , FormaSelecao forma , bool somenteOrcamento)
    {
      if (!Rede.Liberado() || !Rede.Montar || !Rede.Desmontar
        || !BancadaObra.Eh(mesa) || !Dono.Bancada(mesa)
        || !Dono.Acesso(mesa.transform.position, 0f, false, false))
        throw new System.InvalidOperationException(
          "O servidor não autorizou a atualização.");
      // Set only after every gate passes; nothing in this method clears it on the later throw
      // paths.
      BancadaObra.Ativa = mesa;
      List<Piece> origem = AtualizacaoObra.PecasDaArea(forma);
      if (origem.Count == 0)
        throw new System.InvalidOperationException("Nenhuma peça sua dentro da área.");
      if (origem.Count > 20000)
        throw new System.InvalidOperationException("Reduza a área de seleção.");
      Planta destino = Planta.Carregar(arquivo);
      AtualizacaoObra.Alinhamento base_ = new AtualizacaoObra.Alinhamento();
      // Reconhecer fills base_; a non-null base_.Planta means the build matched a known blueprint.
      IEnumerator passo = AtualizacaoObra.Reconhecer(origem, arquivo, destino, base_);
      while (passo.MoveNext())
        yield return passo.Current;
      AtualizacaoObra.Alinhamento est = base_;
      // When nothing was recognised, or the recognised layout differs from the target, the anchor
      // comes from aligning by material instead, while base_ keeps the recognition result for the
      // diff below.
      if (
        (base_.Planta == null || !AtualizacaoObra.MesmoEsquadro(base_.Planta, destino)))
      {
        AtualizacaoObra.Alinhamento porMaterial = new AtualizacaoObra.Alinhamento();
        porMaterial.Planta = destino;
        est = porMaterial;
        passo = AtualizacaoObra.Alinhar(origem, porMaterial);
        while (passo.MoveNext())
          yield return passo.Current;
      }
      bool portaConfirmada = false;
      // The comparison count is the recognised blueprint's piece count when there is one,
      // otherwise the target's.
      if (RegraUpgradeDiferencial.CasaDiferente(est.Nota, origem.Count
        , (((base_.Planta ?? destino).Pecas).Count)))
      {
        AtualizacaoObra.Alinhamento aPorta = new AtualizacaoObra.Alinhamento();
        aPorta.Planta = destino;
        passo = AtualizacaoObra.AlinharPelaPorta(origem, aPorta
          , new Vector3(forma.x , 0f , forma.z));
        while (passo.MoveNext())
          yield return passo.Current;
        if (aPorta.Nota >= 0)
        {
          est = aPorta;
          portaConfirmada = true;
          Plugin.Log.LogInfo(("Upgrade: lugar pela porta " + aPorta.Ancora) + (" giro " + aPorta.Giro + "; " + aPorta.Nota + " peças coincidem."));
        }
      }
      // Nota counts matching pieces (see the door log), so fewer than 5 with no door match and no
      // fixed map position cannot be trusted.
      if (est.Nota < 5 && !portaConfirmada && !forma.posFixa)
        throw new System.InvalidOperationException("Não foi possível confirmar um alinhamento único com a obra existente.");
      Vector3 destinoPos = est.Ancora;
      float destinoGiro = est.Giro;
      if (forma.posFixa)
      {
        // A fixed position keeps the aligned height when the alignment was trusted; otherwise it
        // takes the floor height at the chosen point.
        float altura = est.Nota >= 5 || portaConfirmada ? est.Ancora.y : AtualizacaoObra.AlturaPiso(origem, new Vector3(forma.ancX, 0.0f, forma.ancZ));
        destinoPos = new Vector3(forma.ancX , altura , forma.ancZ);
        destinoGiro = Mathf.Repeat(forma.ancGiro , 360f);
        Plugin.Log.LogInfo(("Upgrade: lugar escolhido no mapa " + destinoPos) + (" giro " + destinoGiro));
      }
      // Example: giroExtra 270 with virar gives 450, wrapped to 90.
      float rotacaoEscolhida = Mathf.Repeat(
        forma.giroExtra + (forma.virar ? 180f : 0f) , 360f);
      if (rotacaoEscolhida > 0.01f)
      {
        // Turns about the horizontal centre of the blueprint's local bounds so the footprint
        // rotates in place. Example: mid (4,0,2), giro 0, turn 180: fixo = pos+(4,0,2), the
        // rotated mid is (-4,0,-2), so the new pos is pos+(8,0,4) and the centre stays put.
        Vector3 nmin = destino.Pecas[0].Local, nmax = nmin;
        foreach (Peca p in destino.Pecas)
        {
          nmin = Vector3.Min(nmin, p.Local);
          nmax = Vector3.Max(nmax, p.Local);
        }
        Vector3 mid = (nmin + nmax) * 0.5f;
        mid.y = 0f;
        Vector3 fixo = destinoPos + Quaternion.Euler(0f , destinoGiro , 0f) * mid;
        destinoGiro = Mathf.Repeat(destinoGiro + rotacaoEscolhida , 360f);
        destinoPos = fixo - Quaternion.Euler(0f , destinoGiro , 0f) * mid;
        Plugin.Log.LogInfo(("Upgrade: girada " + rotacaoEscolhida.ToString("F1")) + (" graus pelo jogador; giro " + destinoGiro + " em " + destinoPos));
      }
      // The offset is added after the rotation, along world X and Z.
      if (Mathf.Abs(forma.deslocX) > 0.001f || Mathf.Abs(forma.deslocZ) > 0.001f)
      {
        destinoPos = destinoPos + new Vector3(forma.deslocX , 0f , forma.deslocZ);
        Plugin.Log.LogInfo(("Upgrade: deslocada pelo jogador " + forma.deslocX.ToString("F2") + ", " + forma.deslocZ.ToString("F2") + " m para ") + destinoPos);
      }
      // Afastar may move destinoPos by ref; a negative result means it could not clear the area, a
      // positive one is the distance moved.
      float desvio = AreaProtegida.Afastar(destino, ref destinoPos , destinoGiro);
      if (desvio < 0f)
        throw new System.InvalidOperationException("Área protegida");
      if (desvio > 0f)
        Plugin.Log.LogInfo(("Upgrade: obra afastada " + desvio.ToString("F2")) + " m da área protegida para " + destinoPos);
      // The reach check below runs on the blueprint placed at the final anchor and rotation.
      destino.Posicionar(destinoPos , destinoGiro);
      if (!BancadaObra.AlcancaInicio(destino))
        throw new System.InvalidOperationException("A nova obra ultrapassa o alcance da bancada.");
      // todas begins with origem in the same order, so indices below origem.Count are the player's
      // pieces and higher ones are neighbours; the Retirar loop skips the latter, so neighbours
      // are never removed.
      List<Piece> todas = new List<Piece>(origem);
      todas.AddRange(AtualizacaoObra.PecasVizinhas(destino , origem));
      RegraUpgradeDiferencial.Resultado plano = RegraUpgradeDiferencial.Comparar(
        AtualizacaoObra.Pontos(todas), (
        from pc in destino.Pecas
        select AtualizacaoObra.Ponto(pc.Nome , pc.Pos , pc.Rot)).ToList());
      // Compares the build with the recognised blueprint at its own anchor; null when nothing was
      // recognised.
      RegraUpgradeDiferencial.Resultado planoReal = base_.Planta != null ? RegraUpgradeDiferencial.Comparar(
        AtualizacaoObra.Pontos(origem), AtualizacaoObra.Pontos(
        base_.Planta.Pecas, base_.Ancora, base_.Giro)) : null;
      List<Piece> materiaisRecolhidos = new List<Piece>();
      HashSet<int> recolher = new HashSet<int>(RegraUpgradeDiferencial.Acrescimos(plano , planoReal , origem.Count));
      HashSet<Piece> retirar = new HashSet<Piece>();
      foreach (int i in plano.Retirar)
      {
        if (i >= origem.Count)
          continue;
        // && binds tighter than ||: a piece is kept as collected material when Acrescimos flagged
        // it and PodeFicar allows it, or when no blueprint was recognised and it is a resource;
        // anything else is removed.
        if (recolher.Contains(i) && AtualizacaoObra.PodeFicar(todas[i])
          || planoReal == null
          && AtualizacaoObra.EhRecurso(todas[i]))
          materiaisRecolhidos.Add(todas[i]);
        else
          retirar.Add(todas[i]);
      }
      List<Peca> adicionar = (
        from i in plano.Adicionar select destino.Pecas[i]).ToList();
      passo = AtualizacaoObra.AvaliarAcrescimos(materiaisRecolhidos
        , retirar , adicionar , todas);
      while (passo.MoveNext())
        yield return passo.Current;
      // The first added piece that Gate refuses aborts with its reason.
      foreach (Peca peca in adicionar)
      {
        string motivo;
        if (!Gate.PermitirPeca(peca.Piece, out motivo))
          throw new System.InvalidOperationException(motivo);
      }
      // Contents only block a real upgrade, not a budget.
      if (!somenteOrcamento)
      {
        foreach (Piece p in retirar)
        {
          string bloqueio = AtualizacaoObra.Conteudo(p);
          if (bloqueio != null)
            throw new System.InvalidOperationException(bloqueio);
        }
      }
      // Covers both the old pieces and the new ones; Expand(4) grows each axis by 4, that is 2 m
      // per side.
      Bounds segura = destino.Pecas[0].Mundo;
      foreach (Peca p in destino.Pecas)
        segura.Encapsulate(p.Mundo);
      foreach (Piece p in origem)
        segura.Encapsulate(p.transform.position);
      segura.Expand(4f);
      AtualizacaoObra.Plano novo = new AtualizacaoObra.Plano();
      novo.Mesa = mesa;
      novo.Destino = destino;
      novo.Origem = origem;
      novo.Retirar = retirar.ToList();
      novo.Acrescimos = materiaisRecolhidos;
      novo.Mantidas = (from i in plano.Manter
        select todas[i]).ToList();
      novo.Adicionar = adicionar;
      novo.Ancora = destinoPos;
      novo.Giro = destinoGiro;
      novo.Manter = plano.Manter.Count;
      novo.Hash = Plugin.Hash(File.ReadAllText(arquivo));
      novo.Original = base_.Planta != null ? base_.Planta.Nome : null;
      novo.Forma = forma;
      novo.Segura = segura;
      // Snapshot of every original piece's uid, prefab, position and rotation, taken before
      // anything changes.
      novo.Estado = origem.Select(p => new AtualizacaoObra.Salva()
      {
        uid = AtualizacaoObra.Uid(p),
        nome = Utils.GetPrefabName(p.gameObject),
        pos = p.transform.position,
        rot = p.transform.rotation
      }).ToList();
      // Published here because the calls below and AdiarConforto read and edit
      // AtualizacaoObra.atual.
      AtualizacaoObra.atual = novo;
      if (!somenteOrcamento)
        AtualizacaoObra.AdiarSemEstacao();
      AtualizacaoObra.atual.FaltaEstacao = AtualizacaoObra.EstacoesFaltando();
      AtualizacaoObra.ultimoOrcamento = AtualizacaoObra.atual;
      // Collected materials whose index in todas is in plano.Manter; used only in the log.
      int ficamComoAcrescimo = materiaisRecolhidos
        .Count(p => todas.Any(o => object.ReferenceEquals(o , p) && plano.Manter.Contains(todas.IndexOf(o))));
      Plugin.Log.LogInfo(("Upgrade: obra atual " + (AtualizacaoObra.atual.Original ?? "sem blueprint")) + ("; " + forma.Descrever() + "; " + origem.Count + " peças na área; manter " + AtualizacaoObra.atual.Manter + "; retirar " + AtualizacaoObra.atual.Retirar.Count + "; colocar ") + adicionar.Count + ("; acréscimos " + materiaisRecolhidos.Count + " (" + ficamComoAcrescimo + " ficam)."));
      PlanejarUpgrade.RegistrarAnalise(AtualizacaoObra.atual.Original
        , materiaisRecolhidos.Select(p => Utils.GetPrefabName(p.gameObject) + "@" + AtualizacaoObra.Uid(p)).ToList());
      if (!somenteOrcamento)
      {
        if (AtualizacaoObra.atual.FaltaEstacao != null)
          throw new System.InvalidOperationException(AtualizacaoObra.atual.FaltaEstacao);
        passo = SuporteDaPlanta.ConferirAtualizacao(
          destino , destinoPos , destinoGiro);
        while (passo.MoveNext())
          yield return passo.Current;
        // After the support check, Pronto must be true and Erro null.
        if (!SuporteDaPlanta.Pronto || SuporteDaPlanta.Erro != null)
          throw new System.InvalidOperationException("Não deu para conferir o suporte da nova blueprint: " + SuporteDaPlanta.Resumo);
        if (SuporteDaPlanta.Aviso != null)
        {
          Plugin.Avisar(SuporteDaPlanta.Aviso);
          Plugin.Log.LogInfo(("Upgrade liberado com " + SuporteDaPlanta.Aviso));
        }
      }
      // Nothing to add or remove, so the plan is released at once.
      if (AtualizacaoObra.atual.Adicionar.Count == 0 && AtualizacaoObra.atual.Retirar.Count == 0)
      {
        Plugin.Avisar("A obra já corresponde à blueprint.");
        AtualizacaoObra.Liberar();
      }
      else
      {
        // PlanejarReciclagem fills planoBaus; Faltam lists the materials still missing.
        AtualizacaoObra.ColetarCaixas(false);
        passo = AtualizacaoObra.PlanejarReciclagem(true);
        while (passo.MoveNext())
          yield return passo.Current;
        // Deferring comfort pieces may bring Faltam down to empty.
        if (!somenteOrcamento && AtualizacaoObra.planoBaus.Faltam.Count > 0)
        {
          passo = AtualizacaoObra.AdiarConforto();
          while (passo.MoveNext())
            yield return passo.Current;
        }
        // A budget always ends here; a real upgrade does too while materials are missing.
        if (somenteOrcamento || AtualizacaoObra.planoBaus.Faltam.Count > 0)
        {
          if (!somenteOrcamento)
            Plugin.Avisar("Ainda faltam materiais para a atualização.");
          AtualizacaoObra.Liberar();
        }
        else
        {
          AtualizacaoObra.Plano confirmado = AtualizacaoObra.atual;
          // Accepting runs Executar; cancelling calls Liberar.
          ConfirmacaoVanilla.Abrir("Atualizar para " + destino.Nome + "?"
            , () => AtualizacaoObra.Executar()
            , AtualizacaoObra.Liberar);
        }
      }
    }

    /// <summary>
    /// Works on the shared plan: it finds the largest prefix of non-structural pieces that the
    /// materials cover alongside all structural ones, and moves the rest to Pendentes.
    /// </summary>
    private static System.Collections.IEnumerator AdiarConforto()
    {
      List<Peca> todas = AtualizacaoObra.atual.Adicionar;
      List<Peca> conforto = (
          from pc in todas
          where !AtualizacaoObra.Estrutural(pc)
          select pc).ToList();
      if (conforto.Count == 0)
        yield break;
      // calcular(k) keeps every structural piece plus the first k comfort pieces, in their
      // original order.
      Func<int, List<Peca>> calcular = k =>
      {
        HashSet<Peca> entra = new HashSet<Peca>(conforto.Take(k));
        return todas.Where(pc => AtualizacaoObra.Estrutural(pc) || entra.Contains(pc)).ToList();
      };
      AtualizacaoObra.atual.Adicionar = calcular(0);
      IEnumerator passo = AtualizacaoObra.PlanejarReciclagem(true);
      while (passo.MoveNext())
        yield return passo.Current;
      // If even structure alone is short, the full list is restored and replanned, so Faltam
      // describes the whole upgrade and nothing is deferred.
      if (AtualizacaoObra.planoBaus.Faltam.Count > 0)
      {
        AtualizacaoObra.atual.Adicionar = todas;
        passo = AtualizacaoObra.PlanejarReciclagem(true);
        while (passo.MoveNext())
          yield return passo.Current;
      }
      else
      {
        // Binary search over k. The full count is not tried, since this runs only after the full
        // list came up short, and the rounded-up mid lets baixo = mid advance. Example: 4 pieces
        // and only 2 fit: mid 2 fits, so baixo is 2; mid 3 fails, so alto is 2, and the search
        // stops at 2.
        int baixo = 0;
        int alto = conforto.Count - 1;
        while (baixo < alto)
        {
          int mid = (baixo + alto + 1) / 2;
          AtualizacaoObra.atual.Adicionar = calcular(mid);
          passo = AtualizacaoObra.PlanejarReciclagem(true);
          while (passo.MoveNext())
            yield return passo.Current;
          if (AtualizacaoObra.planoBaus.Faltam.Count == 0)
            baixo = mid;
          else
            alto = mid - 1;
        }
        // Replans with the chosen set so planoBaus matches the final Adicionar.
        AtualizacaoObra.atual.Adicionar = calcular(baixo);
        passo = AtualizacaoObra.PlanejarReciclagem(true);
        while (passo.MoveNext())
          yield return passo.Current;
        AtualizacaoObra.atual.Pendentes.AddRange(conforto.Skip(baixo));
        Plugin.Log.LogInfo(("Upgrade: estrutura agora; " + baixo + " peças de conforto agora e ") + (conforto.Count - baixo + " pendentes."));
      }
    }
  }
}
