/*
 * Finds which terrain vertices lie under or beside nearby objects, in two ways, each written as a
 * coroutine with a blocking wrapper that hands it to TrabalhoObra.Terminar and keeps what its
 * callback returns. IlhasNaturezaEmPartes groups the vertices around each tree, log, rock,
 * destructible or pickable that lies within 2 m of an existing piece's collider. LerEmPartes
 * copies the given terrain heights for vertices within 1.5 m of player-placed pieces whose
 * colliders reach to within 1 m of the ground. Both scan every loaded object and yield whenever
 * Orcamento.Acabou() is true, so the work can be spread out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Architect
{
    // Le o que esta sobre o terreno em volta da obra: pedras, arvores e arbustos
    // encostados nas pecas existentes, e a altura do chao junto das pecas que o
    // jogador construiu encostadas na terra.
    internal static class PecasSobreTerreno
    {
        /// <summary>
        /// Pieces skipped by LerEmPartes only; null skips nothing. IlhasNaturezaEmPartes still
        /// treats these pieces as contacts.
        /// </summary>
        internal static HashSet<Piece> Ignorar;

        /// <summary>
        /// Blocking form of IlhasNaturezaEmPartes: the callback stores the list and it is returned
        /// once TrabalhoObra.Terminar comes back; it stays null if the callback never ran.
        /// </summary>
        internal static List<HashSet<Vector2Int>> IlhasNatureza(
            IEnumerable<Vector2Int> vertices)
        {
            List<HashSet<Vector2Int>> resultado = null;
            TrabalhoObra.Terminar(IlhasNaturezaEmPartes(
                vertices,
                delegate (List<HashSet<Vector2Int>> r) { resultado = r; }));
            return resultado;
        }

        // A ponta fica a ate 2 m de alguma das caixas de contato?
        private static bool PertoDoContato(List<Bounds> contatos, int px, int pz)
        {
            foreach (Bounds chao in contatos)
            {
                // dx and dz are how far the vertex lies outside the box on each axis, zero when
                // inside. For a box x 0..1, z 0..1, vertex (3,0) gives 2²+0 = 4, within range;
                // vertex (3,2) gives 4+1 = 5, out.
                float dx = Mathf.Max(0f, Mathf.Max(
                    chao.min.x - px, px - chao.max.x));
                float dz = Mathf.Max(0f, Mathf.Max(
                    chao.min.z - pz, pz - chao.max.z));
                if (dx * dx + dz * dz <= 4f) return true; // ate 2 m
            }
            return false;
        }

        // Altura do terreno nas pontas que ficam junto de pecas do jogador
        // encostadas no chao.
        internal static Dictionary<Vector2Int, float> Ler(
            Dictionary<Vector2Int, float> alturas)
        {
            Dictionary<Vector2Int, float> resultado = null;
            // Blocking form of LerEmPartes, returning the callback's dictionary, or null if the
            // callback never ran.
            TrabalhoObra.Terminar(LerEmPartes(
                alturas,
                delegate (Dictionary<Vector2Int, float> r) { resultado = r; }));
            return resultado;
        }

        /// <summary>
        /// Reports one set of vertices per natural object that touches a built piece; the callback
        /// runs exactly once, also on the early exits.
        /// </summary>
        internal static IEnumerator IlhasNaturezaEmPartes(
            IEnumerable<Vector2Int> vertices,
            Action<List<HashSet<Vector2Int>>> concluir)
        {
            // Duplicate vertices collapse here; an empty input finishes at once with an empty
            // list.
            HashSet<Vector2Int> pontas = new HashSet<Vector2Int>(vertices);
            List<HashSet<Vector2Int>> resultado =
                new List<HashSet<Vector2Int>>();
            if (pontas.Count == 0) { concluir(resultado); yield break; }

            // Bounding rectangle of the vertices; Vector2Int.y holds the world z. Every later
            // search is cut to this rectangle plus a margin.
            float minX = float.MaxValue, maxX = float.MinValue,
                  minZ = float.MaxValue, maxZ = float.MinValue;
            foreach (Vector2Int v in pontas)
            {
                if (Orcamento.Acabou()) yield return null;
                minX = System.Math.Min(minX, v.x);
                maxX = System.Math.Max(maxX, v.x);
                minZ = System.Math.Min(minZ, v.y);
                maxZ = System.Math.Max(maxZ, v.y);
            }

            // Caixas das pecas ja construidas em volta das pontas: sao o
            // contato com que a natureza precisa encostar para contar.
            List<Bounds> contatos = new List<Bounds>();
            // Any piece with a valid ZNetView counts as a contact, player-placed or not.
            foreach (Piece obraPeca in UnityEngine.Object.FindObjectsOfType<Piece>())
            {
                if (Orcamento.Acabou()) yield return null;
                if (obraPeca == null) continue;
                ZNetView obraNv = obraPeca.GetComponent<ZNetView>();
                if (obraNv == null || !obraNv.IsValid()) continue;
                foreach (Collider c in obraPeca.GetComponentsInChildren<Collider>())
                {
                    if (Orcamento.Acabou()) yield return null;
                    if (c == null || !c.enabled || c.isTrigger) continue;
                    Bounds b = c.bounds;
                    // Boxes more than 2 m outside the rectangle cannot reach a vertex within
                    // PertoDoContato's 2 m, so they are dropped.
                    if (b.max.x + 2f < minX || b.min.x - 2f > maxX
                        || b.max.z + 2f < minZ || b.min.z - 2f > maxZ) continue;
                    contatos.Add(b);
                }
            }

            // With no contact box no object can qualify, so the scan of natural objects is
            // skipped.
            if (contatos.Count == 0) { concluir(resultado); yield break; }
            GradeApoios livres = new GradeApoios(contatos, 0.3f);

            // Natural objects are picked by network view within a wider 20 m margin; their
            // colliders are cut to 2 m later.
            foreach (ZNetView nv in UnityEngine.Object.FindObjectsOfType<ZNetView>())
            {
                if (Orcamento.Acabou()) yield return null;
                if (nv == null || !nv.IsValid()) continue;
                Vector3 posicao = nv.transform.position;
                if (posicao.x < minX - 20f || posicao.x > maxX + 20f
                    || posicao.z < minZ - 20f || posicao.z > maxZ + 20f)
                    continue;
                if (nv.GetComponent<TreeBase>() == null
                    && nv.GetComponent<TreeLog>() == null
                    && nv.GetComponent<MineRock>() == null
                    && nv.GetComponent<MineRock5>() == null
                    && nv.GetComponent<Destructible>() == null
                    && nv.GetComponent<Pickable>() == null) continue;

                // O que faz parte de uma peca construida nao e natureza.
                if (nv.GetComponentInParent<Piece>() != null
                    || nv.GetComponentInChildren<Piece>() != null) continue;
                // Only enabled, non-trigger colliders that come near the rectangle count as the
                // object's shape.
                List<Bounds> caixas = new List<Bounds>();
                foreach (Collider c in nv.GetComponentsInChildren<Collider>())
                {
                    if (Orcamento.Acabou()) yield return null;
                    if (c == null || !c.enabled || c.isTrigger) continue;
                    Bounds b = c.bounds;
                    if (b.max.x + 2f < minX || b.min.x - 2f > maxX
                        || b.max.z + 2f < minZ || b.min.z - 2f > maxZ) continue;
                    caixas.Add(b);
                }
                if (caixas.Count == 0) continue;

                // Pedra que ninguem encosta e enfeite de fora; so conta a que
                // encosta nas pecas da obra.
                List<Bounds> contato = new List<Bounds>();
                foreach (Bounds b in caixas)
                {
                    if (Orcamento.Acabou()) yield return null;
                    // Whatever the grid returns near each of the object's boxes becomes its
                    // contact list; a box may appear more than once, which only costs extra checks
                    // in PertoDoContato.
                    foreach (Bounds chao2 in livres.Perto(b, 0.09f))
                    {
                        if (Orcamento.Acabou()) yield return null;
                        contato.Add(chao2);
                    }
                }
                // Objects whose boxes are close to no contact are left out entirely.
                if (contato.Count == 0) continue;

                HashSet<Vector2Int> topo = new HashSet<Vector2Int>();
                foreach (Bounds b in caixas)
                {
                    if (Orcamento.Acabou()) yield return null;
                    // Caixa invalida fica com Infinity/NaN e viraria um laco
                    // enorme.
                    if (float.IsInfinity(b.min.x) || float.IsInfinity(b.max.x)
                        || float.IsInfinity(b.min.z) || float.IsInfinity(b.max.z)
                        || float.IsNaN(b.min.x)) continue;
                    // -0,3 / +0,3 de folga em volta da caixa.
                    int x0 = System.Math.Max((int)System.Math.Floor(minX),
                        Mathf.CeilToInt(b.min.x - 0.3f));
                    int x1 = System.Math.Min((int)System.Math.Ceiling(maxX),
                        Mathf.FloorToInt(b.max.x + 0.3f));
                    int z0 = System.Math.Max((int)System.Math.Floor(minZ),
                        Mathf.CeilToInt(b.min.z - 0.3f));
                    int z1 = System.Math.Min((int)System.Math.Ceiling(maxZ),
                        Mathf.FloorToInt(b.max.z + 0.3f));
                    for (int x = x0; x <= x1; x++)
                    {
                        if (Orcamento.Acabou()) yield return null;
                        for (int z = z0; z <= z1; z++)
                        {
                            if (Orcamento.Acabou()) yield return null;
                            Vector2Int p = new Vector2Int(x, z);
                            // The vertex must be one of the inputs and lie within 2 m of one of
                            // this object's own contacts, not just any piece.
                            if (pontas.Contains(p) && PecasSobreTerreno.PertoDoContato(contato, x, z))
                                topo.Add(p);
                        }
                    }
                }
                // One set per object; sets from neighbouring objects may share vertices.
                if (topo.Count > 0) resultado.Add(topo);
            }
            concluir(resultado);
        }

        /// <summary>
        /// Returns the subset of alturas whose vertices lie within 1.5 m of a player-placed piece
        /// that reaches the ground; the callback runs exactly once.
        /// </summary>
        internal static IEnumerator LerEmPartes(
            Dictionary<Vector2Int, float> alturas,
            Action<Dictionary<Vector2Int, float>> concluir)
        {
            Dictionary<Vector2Int, float> ponta = new Dictionary<Vector2Int, float>();
            // No heights means nothing to report.
            if (alturas.Count == 0) { concluir(ponta); yield break; }
            float minX = float.MaxValue, maxX = float.MinValue,
                  minZ = float.MaxValue, maxZ = float.MinValue;
            foreach (Vector2Int v in alturas.Keys)
            {
                if (Orcamento.Acabou()) yield return null;
                minX = System.Math.Min(minX, v.x);
                maxX = System.Math.Max(maxX, v.x);
                minZ = System.Math.Min(minZ, v.y);
                maxZ = System.Math.Max(maxZ, v.y);
            }
            foreach (Piece peca in UnityEngine.Object.FindObjectsOfType<Piece>())
            {
                if (Orcamento.Acabou()) yield return null;
                if (peca == null) continue;
                ZNetView nv = peca.GetComponent<ZNetView>();
                // Skips invalid views, pieces for which BancadaObra.Eh is true, pieces in Ignorar,
                // pieces with an ItemDrop, and pieces not placed by a player.
                if (nv == null || !nv.IsValid()
                    || BancadaObra.Eh(peca)
                    || (Ignorar != null && Ignorar.Contains(peca))
                    || peca.GetComponent<ItemDrop>() != null || !peca.IsPlacedByPlayer()) continue;
                foreach (Collider c in peca.GetComponentsInChildren<Collider>())
                {
                    if (Orcamento.Acabou()) yield return null;
                    if (c == null || !c.enabled || c.isTrigger
                        || c.GetComponentInParent<Piece>() != peca) continue;
                    Bounds b = c.bounds;
                    if (b.max.x + 1.5f < minX || b.min.x - 1.5f > maxX
                        || b.max.z + 1.5f < minZ || b.min.z - 1.5f > maxZ) continue;

                    // A peca so conta se a sua caixa chega a ate 1 m do
                    // terreno em algum dos nove pontos de amostra.
                    bool toca = false;
                    // Samples the ground at the box's four corners, four edge midpoints and centre
                    // in XZ; points without a heightmap are skipped.
                    foreach (float sx in new[] { b.min.x, b.center.x, b.max.x })
                    foreach (float sz in new[] { b.min.z, b.center.z, b.max.z })
                    {
                        if (Orcamento.Acabou()) yield return null;
                        Heightmap terra = Heightmap.FindHeightmap(new Vector3(sx, 0f, sz));
                        if (terra == null) continue;
                        int vx, vy;
                        terra.WorldToVertex(new Vector3(sx, 0f, sz), out vx, out vy);
                        float altura = terra.GetHeight(vx, vy);
                        // Vertical overlap with a 1 m band: at ground height 30, a box y 31.5..33
                        // fails (31.5 > 31) and a box y 30.8..33 passes.
                        if (b.min.y <= altura + 1f && b.max.y >= altura - 1f) toca = true;
                    }
                    if (!toca) continue;

                    // Same clamping as in IlhasNaturezaEmPartes, with the box grown by 1.5 instead
                    // of 0.3.
                    for (int x = System.Math.Max((int)System.Math.Floor(minX),
                        Mathf.CeilToInt(b.min.x - 1.5f)); x <= System.Math.Min(
                        (int)System.Math.Ceiling(maxX),
                        Mathf.FloorToInt(b.max.x + 1.5f)); x++)
                    {
                        if (Orcamento.Acabou()) yield return null;
                        for (int z = System.Math.Max((int)System.Math.Floor(minZ),
                            Mathf.CeilToInt(b.min.z - 1.5f)); z <= System.Math.Min(
                            (int)System.Math.Ceiling(maxZ),
                            Mathf.FloorToInt(b.max.z + 1.5f)); z++)
                        {
                        if (Orcamento.Acabou()) yield return null;
                        // So conta a ponta a menos de 1,5 m da caixa da peca.
                        float dx = Mathf.Max(0f, Mathf.Max(b.min.x - x, x - b.max.x));
                        float dz = Mathf.Max(0f, Mathf.Max(b.min.z - z, z - b.max.z));
                        // The bound is strict here, unlike PertoDoContato. For a box x 0..2, z
                        // 0..2, vertex (3,3) gives 1+1 = 2 and is kept; (4,1) gives 4 and is
                        // skipped.
                        if (dx * dx + dz * dz >= 2.25f) continue; // ate 1,5 de folga
                        Vector2Int p = new Vector2Int(x, z);
                        float terreno;
                        // The stored height is copied from alturas, not from the heightmap
                        // samples; vertices missing from alturas are skipped, and repeats simply
                        // rewrite the same value.
                        if (alturas.TryGetValue(p, out terreno)) ponta[p] = terreno;
                        }
                    }
                }
            }
            // Vertices near several pieces appear only once in the dictionary.
            concluir(ponta);
        }
    }
}
