using System.Collections.Generic;

namespace Architect;

/// <summary>
/// Finds a minimum set cover over at most 64 bits. Each mask lists the bits one model piece covers.
/// </summary>
internal sealed class CoberturaEnxada
{
    private const int LimiteNos = 50000;
    private readonly List<ulong> mascaras;
    private readonly ulong objetivo;
    private List<int> melhor;
    private int nos;
    private readonly Dictionary<ulong, int> visitados = new Dictionary<ulong, int>();

    private CoberturaEnxada(List<ulong> m, ulong o)
    {
        mascaras = m;
        objetivo = o;
    }

    private static int Contar(ulong x)
    {
        int c = 0;
        // Clearing the lowest set bit on each pass counts the bits. For example, 0b1011 takes 3
        // passes.
        while (x != 0) { x &= x - 1; c++; }
        return c;
    }

    // null se os exemplares não cobrem todo o objetivo.
    internal static List<int> Resolver(List<ulong> mascaras, ulong objetivo)
    {
        var b = new CoberturaEnxada(mascaras, objetivo);
        // Guloso como primeira saída.
        ulong feito = 0;
        var g = new List<int>();
        while ((feito & objetivo) != objetivo)
        {
            int melhorI = -1, melhorN = 0;
            for (int i = 0; i < mascaras.Count; i++)
            {
                int n = Contar(mascaras[i] & objetivo & ~feito);
                if (n > melhorN) { melhorI = i; melhorN = n; }
            }
            // No mask adds an uncovered objective bit, so the goal can never be covered.
            if (melhorI < 0) return null;
            g.Add(melhorI);
            feito |= mascaras[melhorI];
        }
        b.melhor = g;
        // The greedy result is the bound to beat. The returned indices point into mascaras.
        b.Buscar(0UL, new List<int>());
        return b.melhor;
    }

    private void Buscar(ulong coberto, List<int> atual)
    {
        // After 50000 nodes the best cover found so far is returned. It may not be minimal.
        if (++nos > LimiteNos) return;
        var falta = objetivo & ~coberto;
        if (falta == 0)
        {
            if (atual.Count < melhor.Count) melhor = new List<int>(atual);
            return;
        }
        // Já não há como empatar nem ganhar com esse ramo.
        if (atual.Count + 1 >= melhor.Count) return;
        // Já estive aqui com pelo menos isso gasto — não volta.
        if (visitados.TryGetValue(coberto, out int gasto) && gasto <= atual.Count) return;
        visitados[coberto] = atual.Count;
        // Piso: com o que o melhor exemplar ainda tem a oferecer, não fecha menos do que isso.
        int maior = 0;
        foreach (var m in mascaras) maior = System.Math.Max(maior, Contar(m & falta));
        // Lower bound on masks still needed: ceil(missing / maior). For example, 7 missing bits
        // with maior 3 needs at least 3 more.
        if (maior == 0 || atual.Count + (Contar(falta) + maior - 1) / maior >= melhor.Count) return;
        // O bit ainda descoberto que menos exemplares cobrem. Uma forma impossível de fechar acaba aqui, sem virar busca.
        ulong alvo = 0;
        int menor = int.MaxValue;
        for (ulong bits = falta; bits != 0; bits &= bits - 1)
        {
            // Keeps only the lowest set bit, using two's complement.
            ulong bit = bits & (~bits + 1);
            int ncobrem = 0;
            foreach (var m in mascaras) if ((m & bit) != 0) ncobrem++;
            if (ncobrem < menor) { menor = ncobrem; alvo = bit; }
        }
        var cands = new List<int>();
        for (int i = 0; i < mascaras.Count; i++) if ((mascaras[i] & alvo) != 0) cands.Add(i);
        // O que mais descobre primeiro — acha a boa logo e o corte pega no resto.
        cands.Sort((a, b) =>
        {
            int c = Contar(mascaras[b] & falta).CompareTo(Contar(mascaras[a] & falta));
            // Ties fall back to index order, so the search runs the same way every time.
            return c != 0 ? c : a.CompareTo(b);
        });
        foreach (var i in cands)
        {
            atual.Add(i);
            Buscar(coberto | mascaras[i], atual);
            atual.RemoveAt(atual.Count - 1);
            if (nos > LimiteNos) return;
        }
    }
}
