using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Architect;

// Guarda as ferramentas do Architect (Montar, Desmontar e Copiar) no martelo.
// Cada uma tem o próprio Piece e só aparece enquanto o servidor confirma que pode usar:
// pergunta a cada poucos segundos e a resposta tem validade curta, então a ferramenta
// some sozinha assim que o servidor para de responder.
internal static class Ferramentas
{
    private const string NomeSelecionar = "Architect: Selecionar blueprint"; // ferramenta antiga, só para limpar
    private const string NomeBlueprint = "Architect: Montar";
    private const string NomeCopiar = "Architect: Copiar blueprint";
    private const string NomeAtualizarAntigo = "Architect: Atualizar obra";
    private const string NomeDesmontar = "Architect: Desmontar";
    private static GameObject raiz;
    private static GameObject goBlueprint, goDesmontar, goSelecionar, goCopiar;
    private static PieceTable tabelaFeita;
    private static Player jogadorSessao;
    private static bool abrirMontarPendente;
    private const float Pergunta = 4f, Validade = 12f;
    private static float proximaPergunta, proximaLimpeza;

    // icone emprestado de um item ou construcao do jogo
    private static Sprite Icone(string prefab)
    {
        GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        ItemDrop it = item != null ? item.GetComponent<ItemDrop>() : null;
        if (it != null && it.m_itemData.m_shared.m_icons.Length > 0)
            return it.m_itemData.m_shared.m_icons[0];
        GameObject peca = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        Piece p = peca != null ? peca.GetComponent<Piece>() : null;
        return p != null ? p.m_icon : null;
    }

    private static GameObject Criar(string nome, string descricao, Sprite icone)
    {
        GameObject go = new(nome.Replace(": ", "_").Replace(' ', '_'));
        go.transform.SetParent(raiz.transform, false);
        go.AddComponent<ZNetView>();
        Piece p = go.AddComponent<Piece>();
        p.m_name = nome;
        p.m_description = descricao;
        p.m_icon = icone;
        p.m_category = Piece.PieceCategory.All;
        p.m_resources = System.Array.Empty<Piece.Requirement>();
        p.m_craftingStation = null;
        p.m_enabled = true;
        return go;
    }

    // Instala as ferramentas na tabela do martelo e atualiza a lista quando algo mudou.
    // Chamado a cada frame pelo Update.
    private static void Garantir(Player pl)
    {
        if (ObjectDB.instance == null) return;
        GameObject martelo = ObjectDB.instance.GetItemPrefab("Hammer");
        ItemDrop id = martelo != null ? martelo.GetComponent<ItemDrop>() : null;
        PieceTable tabela = id != null ? id.m_itemData.m_shared.m_buildPieces : null;
        if (tabela == null) return;
        BancadaObra.Garantir(tabela, pl);

        if (raiz == null)
        {
            raiz = new GameObject("Architect_Ferramentas");
            raiz.SetActive(false);
            Object.DontDestroyOnLoad(raiz);
        }
        if (goBlueprint == null)
        {
            goCopiar = Criar(NomeCopiar, "Mire a area da construcao, selecione as pecas e salve uma blueprint com nome.", IconesFerramentas.Copiar());
            goBlueprint = Criar(NomeBlueprint, "", IconesFerramentas.Montar());
            goDesmontar = Criar(NomeDesmontar, "", IconesFerramentas.Desmontar());
        }

        // The old-tool sweep only runs when the hammer table object changes, which happens on
        // first install or when the table is swapped. Because of &&, nothing is removed when the
        // table is the same one as before.
        bool mudou = tabela != tabelaFeita && RemoverFerramentaAntiga(tabela, pl);
        // If any one of the three tools is missing, all of them are pulled out and put back
        // together, so their order stays fixed and none of them appears twice.
        if (!tabela.m_pieces.Contains(goBlueprint) || !tabela.m_pieces.Contains(goDesmontar) || !tabela.m_pieces.Contains(goCopiar))
        {
            tabela.m_pieces.Remove(goBlueprint);
            tabela.m_pieces.Remove(goDesmontar);
            tabela.m_pieces.Remove(goSelecionar);
            tabela.m_pieces.Remove(goCopiar);
            // fica logo depois da peça de reparo
            int pos = 0;
            for (int i = 0; i < tabela.m_pieces.Count; i++)
            {
                Piece peca = tabela.m_pieces[i] != null ? tabela.m_pieces[i].GetComponent<Piece>() : null;
                if (peca != null && peca.m_repairPiece) { pos = i + 1; break; }
            }
            // Inserting the same index in reverse order leaves the list as Montar, Desmontar,
            // Copiar right after the repair piece. With no repair piece, pos stays 0 and the three
            // tools go to the head of the list.
            tabela.m_pieces.Insert(pos, goCopiar);
            tabela.m_pieces.Insert(pos, goDesmontar);
            tabela.m_pieces.Insert(pos, goBlueprint);
            mudou = true;
        }

        // tira das receitas conhecidas as ferramentas antigas e marca as atuais como conhecidas
        HashSet<string> known = fKnown != null ? fKnown.GetValue(pl) as HashSet<string> : null;
        if (known != null)
        {
            if (known.Remove(NomeAtualizarAntigo)) mudou = true;
            if (known.Add(NomeCopiar)) mudou = true;
            if (known.Remove(NomeSelecionar)) mudou = true;
            if (known.Add(NomeBlueprint)) mudou = true;
            if (known.Add(NomeDesmontar)) mudou = true;
        }

        if (mudou || tabela != tabelaFeita)
        {
            System.Text.StringBuilder ordem = new($"martelo: {tabela.m_pieces.Count} peças; início da lista:");
            for (int i = 0; i < Mathf.Min(6, tabela.m_pieces.Count); i++)
            {
                Piece p = tabela.m_pieces[i] != null ? tabela.m_pieces[i].GetComponent<Piece>() : null;
                ordem.Append($" [{i}] {(p != null ? p.m_name + "/" + p.m_category + (p.m_enabled ? "" : "(off)") : "null")}");
            }
            ordem.Append($" | conhece Montar: {known != null && known.Contains(NomeBlueprint)}, Desmontar: {known != null && known.Contains(NomeDesmontar)}");
            Plugin.Log.LogInfo(ordem);
            tabelaFeita = tabela;
            // Errors from the list refresh are swallowed so that a failure does not break the
            // per-frame Update.
            if (mAtualizar != null) try { mAtualizar.Invoke(pl, null); } catch { }
        }
    }

    // Tira da tabela do martelo as ferramentas antigas, devolvendo se alguma foi removida.
    private static bool RemoverFerramentaAntiga(PieceTable tabela, Player pl)
    {
        bool mudou = false;
        Piece direcao = null;                   // a peça de reparo; substitui a seleção de uma antiga
        foreach (GameObject go in tabela.m_pieces)
        {
            Piece p = go != null ? go.GetComponent<Piece>() : null;
            if (p != null && p.m_repairPiece) { direcao = p; break; }
        }
        // The loop walks backwards so RemoveAt does not shift the indices still to be visited.
        for (int i = tabela.m_pieces.Count - 1; i >= 0; i--)
        {
            Piece p = tabela.m_pieces[i] != null ? tabela.m_pieces[i].GetComponent<Piece>() : null;
            if (p == null || p.m_name is not (NomeAtualizarAntigo or NomeSelecionar)) continue;
            // If the player is holding a removed tool, the hand moves to the repair piece first so
            // it does not point at a piece that has left the table. If there is no repair piece,
            // the selection is left as it is.
            if (pl.GetSelectedPiece() == p && direcao != null) pl.SetSelectedPiece(direcao);
            tabela.m_pieces.RemoveAt(i);
            mudou = true;
        }
        return mudou;
    }

    // Põe Construir de volta como ferramenta do martelo (sai da seleção de alguma das ferramentas).
    private static void VoltarAoNormal()
    {
        // This does nothing before Garantir has recorded a table, or when the table has no
        // selection array.
        if (tabelaFeita == null || tabelaFeita.m_selectedPiece == null) return;
        for (int i = 0; i < tabelaFeita.m_selectedPiece.Length; i++)
        {
            Vector2Int s = tabelaFeita.m_selectedPiece[i];
            // This resets only slots on row 0, columns 1 to 4, which is where the tools are
            // inserted after a repair piece at column 0. Any other selected slot is kept.
            if (s.y == 0 && s.x is >= 1 and <= 4) tabelaFeita.m_selectedPiece[i] = Vector2Int.zero;
        }
    }

    // ---- leituras que o resto do mod usa ----

    internal static string Selecionada()
    {
        Player pl = Player.m_localPlayer;
        if (pl == null || !pl.InPlaceMode() || !Plugin.ComMartelo()) return "";
        Piece p = pl.GetSelectedPiece();
        if (p == null) return "";
        if (p.m_name == NomeBlueprint || p.m_name == NomeDesmontar || p.m_name == NomeSelecionar || p.m_name == NomeCopiar)
            return Visivel(p.m_name) ? p.m_name : "";
        return "";
    }
    internal static bool AlgumaSelecionada() => Selecionada() != "";
    internal static bool CopiarNaMao() => Selecionada() == NomeCopiar;
    internal static bool MontarNaMao() => Selecionada() is NomeBlueprint or NomeSelecionar;
    internal static bool DesmontarNaMao() => Selecionada() == NomeDesmontar;

    // Solta a ferramenta que estiver na mão e volta para a peça de reparo do martelo.
    internal static void CancelarSelecao()
    {
        VoltarAoNormal();
        Player pl = Player.m_localPlayer;
        if (pl != null && tabelaFeita != null)
            foreach (GameObject go in tabelaFeita.m_pieces)
            {
                Piece p = go != null ? go.GetComponent<Piece>() : null;
                if (p != null && p.m_repairPiece) { pl.SetSelectedPiece(p); break; }
            }
        selAnterior = "";
    }

    // Põe Copiar na mão.
    internal static void UsarCopiar()
    {
        selAnterior = "";
        Player pl = Player.m_localPlayer;
        if (pl != null && goCopiar != null) pl.SetSelectedPiece(goCopiar.GetComponent<Piece>());
    }

    internal static void UsarDesmontar()
    {
        selAnterior = "";
        Player pl = Player.m_localPlayer;
        if (pl != null && goDesmontar != null) pl.SetSelectedPiece(goDesmontar.GetComponent<Piece>());
    }

    // Põe Montar na mão sem abrir a lista de novo.
    internal static void UsarMontar()
    {
        Player pl = Player.m_localPlayer;
        if (pl != null && goBlueprint != null)
        {
            pl.SetSelectedPiece(goBlueprint.GetComponent<Piece>());
            selAnterior = NomeBlueprint;
            abrirMontarPendente = false;
        }
    }

    // Tira as ferramentas do mod da tabela do martelo.
    internal static void Remover()
    {
        if (tabelaFeita != null)
        {
            tabelaFeita.m_pieces.Remove(goBlueprint);
            tabelaFeita.m_pieces.Remove(goDesmontar);
            tabelaFeita.m_pieces.Remove(goSelecionar);
            tabelaFeita.m_pieces.Remove(goCopiar);
            Player pl = Player.m_localPlayer;
            if (pl != null && mAtualizar != null) try { mAtualizar.Invoke(pl, null); } catch { }
        }
        if (raiz != null) Object.Destroy(raiz);
        // The references are cleared so the next Garantir creates fresh objects under a new root,
        // instead of pointing at the root that was just destroyed.
        raiz = null; goBlueprint = null; goDesmontar = null; goSelecionar = null; goCopiar = null;
        tabelaFeita = null; selAnterior = "";
    }

    internal static bool EhFerramenta(string nome) => nome is NomeBlueprint or NomeDesmontar or NomeSelecionar or NomeCopiar;

    // ---- visibilidade: segue o servidor ----

    private static bool Mostrar(GameObject go)
    {
        // Each tool shows only while the last reply is less than Validade (12 s) old. With a ping
        // every Pergunta (4 s), about two missed replies in a row make the tools disappear.
        if (go == null || !Rede.Respondeu || !Rede.Ativo || Time.time - Rede.Quando > Validade || !BancadaObra.TemPorPerto) return false;
        if (go == goSelecionar || go == goBlueprint) return Rede.Montar;
        if (go == goDesmontar) return Rede.Desmontar;
        // Copiar only needs the general checks above. It has no separate server flag.
        return go == goCopiar;
    }

    internal static bool Visivel(string nome)
    {
        if (nome == NomeSelecionar) return Mostrar(goSelecionar);
        if (nome == NomeBlueprint) return Mostrar(goBlueprint);
        if (nome == NomeDesmontar) return Mostrar(goDesmontar);
        return nome == NomeCopiar && Mostrar(goCopiar);
    }

    // Ferramentas do Architect (e a peça da bancada) que estão na tabela, as visíveis ou as escondidas.
    internal static List<Piece> PecasNaTabela(PieceTable t, bool visiveis)
    {
        List<Piece> lista = new();
        if (t == null) return lista;
        Piece bsel = BancadaObra.PecaModelo;
        // The bench piece counts on the visible or hidden side following BancadaObra.Permitida,
        // not the server check used by Mostrar.
        if (bsel != null && t.m_pieces.Contains(bsel.gameObject) && BancadaObra.Permitida == visiveis) lista.Add(bsel);
        foreach (GameObject go in t.m_pieces)
        {
            if (go == null || (go != goSelecionar && go != goBlueprint && go != goDesmontar && go != goCopiar)) continue;
            if (Mostrar(go) != visiveis) continue;
            Piece p = go.GetComponent<Piece>();
            if (p != null) lista.Add(p);
        }
        return lista;
    }

    // De tempos em tempos pergunta ao servidor se o Architect está ali; e atualiza a lista do martelo
    // sempre que uma ferramenta aparece ou some.
    private static void SeguirServidor(Player pl)
    {
        if (Time.time >= proximaPergunta) { proximaPergunta = Time.time + Pergunta; Rede.Ping(); }
        // The key is one letter for each visible tool, for example "MDC" when all three current
        // tools show. The piece list is refreshed only when this key changes, not every frame.
        string chave = (Mostrar(goSelecionar) ? "S" : "") + (Mostrar(goBlueprint) ? "M" : "") + (Mostrar(goDesmontar) ? "D" : "") + (Mostrar(goCopiar) ? "C" : "");
        if (chave == mostrando) return;
        mostrando = chave;
        // se a ferramenta da mão acabou de ser desligada: solta o clique
        Piece p = pl.GetSelectedPiece();
        // If the tool in hand has just been switched off, the hammer's selection goes back to a
        // normal slot before the list is rebuilt.
        if (p != null && EhFerramenta(p.m_name) && !Visivel(p.m_name)) VoltarAoNormal();
        if (mAtualizar != null) mAtualizar.Invoke(pl, null);
    }

    // Apaga objetos que sobraram de versões anteriores das ferramentas, no máximo a cada 15 segundos.
    private static readonly string[] sobras = { "Architect_Blueprint", "Architect_Montar", "Architect_Desmontar", "Architect_Selecionar_blueprint", "Architect_Copiar_blueprint", "Architect_Atualizar_obra" };
    private static void Limpar()
    {
        if (Time.time < proximaLimpeza || ZDOMan.instance == null || ZNetScene.instance == null) return;
        proximaLimpeza = Time.time + 15f;
        foreach (string prefab in sobras)
        {
            List<ZDO> lista = new();
            int indice = 0;
            // The iterative lookup returns true when it has finished. The cap of 1000 calls keeps
            // a single frame from looping forever on a large world.
            for (int i = 0; i < 1000 && !ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, lista, ref indice); i++) { }
            foreach (ZDO z in lista)
            {
                if (z == null) continue;
                ZNetView botao = ZNetScene.instance.FindInstance(z);
                // Ownership is claimed before destroying, so the deletion is made by this client.
                // A ZDO with no loaded instance is taken over by this session and removed
                // directly.
                if (botao != null) { if (botao.IsValid()) botao.ClaimOwnership(); ZNetScene.instance.Destroy(botao.gameObject); }
                else { z.SetOwner(ZDOMan.GetSessionID()); ZDOMan.instance.DestroyZDO(z); }
                Plugin.Log.LogInfo($"removida sobra {prefab} em {z.GetPosition()}");
            }
        }
    }

    private static string selAnterior = "";
    private static readonly FieldInfo fKnown = AccessTools.Field(typeof(Player), "m_knownRecipes");
    private static readonly MethodInfo mAtualizar = AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList");
    private static string mostrando = "";

    internal static void Update()
    {
        Player pl = Player.m_localPlayer;
        if (pl == null)
        {
            // sem jogador (deslogou): zera a seleção marcada
            selAnterior = "";
            jogadorSessao = null;
            abrirMontarPendente = false;
            return;
        }
        // Fora do modo de construção com o martelo: nada do mod precisa rodar.
        bool noCenario = Plugin.ComMartelo() && pl.InPlaceMode();
        // Outside build mode the method returns early, but only after the first frame of a
        // session. A freshly logged-in player always goes through the setup below once.
        if (!noCenario && jogadorSessao == pl)
            return;

        Piece antes = pl.GetSelectedPiece();
        Garantir(pl);
        SeguirServidor(pl);
        // If Garantir or the list refresh changed the selection, the previous piece is restored.
        // If that piece was a tool that is now hidden, the selection is dropped instead.
        if (pl.GetSelectedPiece() != antes && antes != null)
        {
            if (!EhFerramenta(antes.m_name) || Visivel(antes.m_name)) pl.SetSelectedPiece(antes);
            else CancelarSelecao();
        }
        if (jogadorSessao != pl)
        {
            // entrada no mundo ou troca de personagem: zera o estado do mod para não ficar grudado em nada
            jogadorSessao = pl;
            Obra.Limpar();
            Plugin.Instancia.StartCoroutine(Obra.Retomar());
            // não deixa o personagem no martelo segurando uma ferramenta (Montar/Desmontar/Copiar) ao logar
            if (Selecionada() != "") VoltarAoNormal();
            selAnterior = Selecionada();
            return;
        }

        BauDaObra.Modelo();
        BauDaObra.AjustarPerto(pl.transform.position);
        Limpar();
        string atual = Selecionada();
        bool montando = atual is NomeBlueprint or NomeSelecionar;
        if (!montando && Seletor.Aberto) Seletor.Fechar();
        // The build flow is cancelled when the player switches away, except when it is idle or
        // already building.
        if (!montando && Obra.Fase != Fase.Nada && Obra.Fase != Fase.Construindo) Obra.CancelarAoTrocarFuncao();
        if (atual != NomeDesmontar && Desmontar.Ativo) Desmontar.CancelarAoTrocarFuncao();
        if (atual != NomeCopiar && CopiarBlueprint.Ativo) CopiarBlueprint.Fechar();
        if (atual != selAnterior)
            abrirMontarPendente = montando && Obra.Fase != Fase.Mirando && Obra.Fase != Fase.Fixado;
        if (!montando) abrirMontarPendente = false;

        // Once Copiar is in hand, a left click reopens its window even with no change of
        // selection, but only when the UI is free.
        if (atual == NomeCopiar && !CopiarBlueprint.Ativo && Plugin.UiLivre() && Input.GetMouseButtonDown(0))
        {
            CopiarBlueprint.Abrir();
            return;
        }

        // With the same selection as last frame, the only work left is a pending open. It waits
        // until the build flow is idle (Fase.Nada) and then fires once.
        if (atual == selAnterior) { if (abrirMontarPendente && Obra.Fase == Fase.Nada) { abrirMontarPendente = false; Plugin.Instancia.StartCoroutine(Obra.Abrir()); } return; }
        selAnterior = atual;
        // Picking Montar again while aiming or fixed starts a new choice for the current placement
        // instead of opening a new list.
        if (montando && (Obra.Fase == Fase.Fixado || Obra.Fase == Fase.Mirando)) { abrirMontarPendente = false; Obra.Reescolher(); return; }
        if (atual == NomeCopiar) { CopiarBlueprint.Abrir(); return; }
        if (abrirMontarPendente && Obra.Fase == Fase.Nada) { abrirMontarPendente = false; Plugin.Instancia.StartCoroutine(Obra.Abrir()); return; }
        // Desmontar does not open while a construction is running.
        if (atual == NomeDesmontar && !Desmontar.Ativo && Obra.Fase != Fase.Construindo) Plugin.Instancia.StartCoroutine(Desmontar.Abrir());
    }
}
