/*
 * Holds the blueprint file paths and a callback while the picker is open, and passes their bare
 * names to SelecaoConstrucoesUI on each OnGUI call. A valid index closes the picker and hands that
 * index, which points into the original path list, to the callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Architect;

internal static class Seletor
{
    internal static bool Aberto;
    static List<string> lista = new List<string>();
    static Action<int> escolhida;

    internal static void Abrir(List<string> arquivos, Action<int> aoEscolher)
    {
        lista = arquivos;
        escolhida = aoEscolher;
        SelecaoConstrucoesUI.Reiniciar();
        Aberto = true;
    }

    internal static void Fechar()
    {
        bool era = Aberto;
        Aberto = false;
        SelecaoConstrucoesUI.Fechar();
        escolhida = null;
        // Hides the cursor only when closing a picker that was open.
        if (era) ZCursor.Hide();
    }

    internal static void OnGUI()
    {
        if (!Aberto) return;
        List<string> nomes = new List<string>();
        foreach (string x in lista) nomes.Add(Path.GetFileNameWithoutExtension(x));
        int escolha = SelecaoConstrucoesUI.Desenhar(nomes);
        if (escolha == -2)
        {
            Fechar();
            return;
        }
        if (escolha >= 0 && escolha < lista.Count)
        {
            // Copied first because Fechar clears escolhida.
            Action<int> acao = escolhida;
            Fechar();
            if (acao != null) acao(escolha);
        }
    }
}
