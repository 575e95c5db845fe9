/*
 * Flood-fills a connected land region outward from an origin cell in breadth-first order. Each
 * call to Passo expands one queued cell, so the caller drives the search over time until Pronta or
 * Falhou. Going beyond the radius or seeing more cells than the cap aborts the whole fill. A
 * finished region exports as sorted packed keys and can be rebuilt with DoCache, and
 * RegraSoloBancada uses region membership together with height, water level and nearness.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace ArchitectServidor;

/// <summary>Malha de terra contínua, varrida uma célula por passo.</summary>
internal sealed class MalhaIlha
{
    private readonly System.Func<int, int, bool> emTerra;
    private readonly int limite;
    private readonly int maximo;
    private int origemX, origemZ;

    internal bool Pronta { get { return fila.Count == 0 && !Falhou; } }
    internal bool Falhou { get; private set; }
    internal int Quantidade { get { return terra.Count; } }

    /// <summary>
    /// x goes in the high 32 bits and z in the low 32 bits. The uint cast stops a negative z from
    /// sign-extending over x: (1, -1) packs to 0x1FFFFFFFF, and Z reads it back as -1.
    /// </summary>
    private static long Chave(int x, int z) { return ((long)x << 32) | (uint)z; }
    private static int X(long k) { return (int)(k >> 32); }
    private static int Z(long k) { return (int)k; }

    private readonly Queue<long> fila = new Queue<long>();
    private readonly HashSet<long> vistos = new HashSet<long>();
    private readonly HashSet<long> terra = new HashSet<long>();

    internal MalhaIlha(int x, int z, int raio, int max,
        System.Func<int, int, bool> solo)
    {
        origemX = x; origemZ = z; limite = raio; maximo = max; emTerra = solo;
        Visitar(x, z);
        // An origin that is not land leaves the queue empty, so the fill fails at once instead of
        // reporting an empty region as ready.
        if (fila.Count == 0) Falhou = true;
    }

    private MalhaIlha(long[] pontos)
    {
        // Regions rebuilt from the cache have an empty queue and Falhou false, so they are Pronta
        // immediately.
        foreach (long ponto in pontos) terra.Add(ponto);
    }

    internal static MalhaIlha DoCache(long[] pontos) { return new MalhaIlha(pontos); }

    internal long[] Exportar()
    {
        if (!Pronta) throw new System.InvalidOperationException("Malha incompleta");
        long[] saida = new long[terra.Count];
        terra.CopyTo(saida);
        System.Array.Sort(saida);
        return saida;
    }

    private void Visitar(int x, int z)
    {
        if (Falhou) return;
        if (System.Math.Abs(x - origemX) > limite || System.Math.Abs(z - origemZ) > limite)
        {
            Falhou = true;
            return;
        }
        long chave = Chave(x, z);
        // Cells are marked seen before the land test, so water cells count toward maximo but are
        // never expanded.
        if (!vistos.Add(chave)) return;
        if (vistos.Count > maximo) { Falhou = true; return; }
        if (emTerra(x, z))
        {
            terra.Add(chave);
            fila.Enqueue(chave);
        }
    }

    internal void Passo()
    {
        if (Falhou || fila.Count == 0) return;
        long chave = fila.Dequeue();
        int x = X(chave), z = Z(chave);
        Visitar(x + 1, z);
        Visitar(x - 1, z);
        Visitar(x, z + 1);
        Visitar(x, z - 1);
    }

    internal bool Contem(int x, int z) { return Pronta && terra.Contains(Chave(x, z)); }
}

/// <summary>Regra decidida juntando malha de terra, altura e proximidade à bancada.</summary>
internal static class RegraSoloBancada
{
    internal const float AlcanceEnxada = 8.5f;
    internal const int MargemTerra = 2;
    internal const int MargemAterro = 7;

    internal static bool Aceita(bool naMalha, float altura, float agua, float y, System.Func<int, bool> perto)
    {
        if (naMalha && altura > agua) return true;
        // Points off the region must be above water. Ground above water needs the small margin.
        // Submerged ground within hoe reach needs the larger margin: height 5 with water 10 passes
        // because 5 > 1.5.
        if (y <= agua) return false;
        if (altura > agua) return perto(MargemTerra);
        return altura > agua - AlcanceEnxada && perto(MargemAterro);
    }
}
