/*
 * Re-creates a saved build site at a new anchor and yaw, and clears the ground and vegetation
 * around construction, using Unity coroutines that yield now and then so the work spreads over
 * frames. Moldar turns saved local offsets into world positions, writes paint flags and colours
 * into terrain components, regrows grass, records the destination and respawns trees and rocks
 * from serialized ZDO data. BuscarNaturezaAosPoucos picks the natural or harvestable objects that
 * touch a plan's strip and hold up no player piece, and caches them with the plan and time.
 * CapinarRenteAosPoucos paints flush points as cleared dirt and then resets grass over them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using HarmonyLib;

namespace Architect
{
    internal static partial class Transito
    {
            /// <summary>
            /// When given, recriada receives the prefab name of each object right after it is
            /// instantiated, before its ZDO data is loaded.
            /// </summary>
            internal static IEnumerator Moldar(string arquivo, Vector3 ancora, float giro,
                PlanoChao pronto, Action<string> recriada = null)
            {
                // Only yaw is applied: with giro 90, a saved offset (1,0,0) becomes (0,0,-1)
                // before ancora is added.
                Quaternion rot = Quaternion.Euler(0f, giro, 0f);
                int lidos = 0, pintura = 0, semTerreno = 0;

                // Each terrain component whose paint arrays changed is held once here and saved in
                // one Salvar call after the loop.
                HashSet<TerrainComp> tocados = new HashSet<TerrainComp>();
                // Keyed by snapped vertex, so two lines landing on the same vertex leave one entry
                // with the later height, while lidos counts both.
                Dictionary<Vector2Int, float> altPlanejada = new Dictionary<Vector2Int, float>();

                // 1) o chão gravado no arquivo de terreno
                if (File.Exists(ArqTerreno(arquivo))) foreach (string l in File.ReadAllLines(ArqTerreno(arquivo)))
                {
                    string[] c = l.Split('|');
                    // formato: "h|x|z|altura" ou "p|x|z|pintado|r|g|b|a";
                    // a forma antiga "x|z|altura" (sem o tipo) vale como "h"
                    bool antigo = c.Length == 3;
                    // The old three-field line "3.5|2|0.8" reads as tipo h with i 0, and
                    // "h|3.5|2|0.8" reads the same with i 1.
                    string tipo = antigo ? "h" : c[0];
                    int i = antigo ? 0 : 1;
                    // A line of the newer format needs at least four fields; shorter lines are
                    // skipped without counting.
                    if (c.Length < i + 3) continue;

                    Vector3 posMundo = ancora
                        + rot * new Vector3(float.Parse(c[i], C), 0f, float.Parse(c[i + 1], C));
                    // Heights snap through RegraTerraplenagem.Vertice, while paint snaps to a cell
                    // centre: x 3.2 gives Floor 3 plus 0.5, so 3.5, and -0.7 gives -0.5.
                    if (tipo == "h") { posMundo.x = RegraTerraplenagem.Vertice(posMundo.x); posMundo.z = RegraTerraplenagem.Vertice(posMundo.z); }
                    else { posMundo.x = Mathf.Floor(posMundo.x) + 0.5f; posMundo.z = Mathf.Floor(posMundo.z) + 0.5f; }

                    if (tipo == "h")
                    {
                        // The saved height is relative to the anchor's y.
                        float altura = ancora.y + float.Parse(c[i + 2], C);
                        List<Vertice> vs = Vertices(posMundo, false, true);
                        // If no loaded terrain vertex is found, the point is only counted in
                        // semTerreno and gets no planned height.
                        if (vs.Count == 0) { semTerreno++; continue; }
                        // Nothing is written to the terrain here; only the count and the keys of
                        // this map are used further down.
                        altPlanejada[new Vector2Int(RegraTerraplenagem.Vertice(posMundo.x), RegraTerraplenagem.Vertice(posMundo.z))] = altura;
                        lidos++;
                    }
                    else if (tipo == "p" && c.Length >= i + 7)
                    {
                        // Only "1" sets the painted flag; any other value clears it and leaves the
                        // stored colour as it was.
                        bool pintado = c[i + 2] == "1";
                        Color cor = new Color(float.Parse(c[i + 3], C), float.Parse(c[i + 4], C),
                            float.Parse(c[i + 5], C), float.Parse(c[i + 6], C));
                        foreach (Vertice v in Vertices(posMundo, true, true))
                        {
                            bool[] mp = (bool[])fModPint.GetValue(v.tc);
                            Color[] pin = (Color[])fPintura.GetValue(v.tc);
                            // A vertex is skipped if either reflected array is missing or its
                            // index falls outside the colour array.
                            if (mp == null || pin == null || v.i >= pin.Length) continue;
                            mp[v.i] = pintado;
                            if (pintado) pin[v.i] = cor;
                            tocados.Add(v.tc);
                        }
                        pintura++;
                    }
                    // While both counters are still zero, this condition also holds, so skipped
                    // lines before the first counted one yield too.
                    if ((lidos + pintura) % 200 == 0) yield return null;
                }
                // Plan targets without a recorded height are reported as transition points; the
                // value goes negative if more heights were recorded than there are targets.
                int triscado = pronto.Alvos.Count - altPlanejada.Count;

                Salvar(tocados);

                // a grama e tufos que o chão havia espantado de lá voltam a crescer
                if (ClutterSystem.instance != null && altPlanejada.Count > 0)
                {
                    // The radius is the largest horizontal distance from the anchor to a recorded
                    // key, plus 5: a farthest key at 12 resets grass out to 17.
                    float raio = 0f;
                    foreach (Vector2Int pt in altPlanejada.Keys)
                        raio = Mathf.Max(raio, new Vector2(pt.x - ancora.x, pt.y - ancora.z).magnitude);
                    ClutterSystem.instance.ResetGrass(new Vector3(ancora.x, 0f, ancora.z), raio + 3f + 2f);
                }
                GravarDestino(arquivo, pronto);

                // 3) a natureza de volta
                int mexidas = 0;
                if (File.Exists(ArqNatureza(arquivo))) foreach (string l in File.ReadAllLines(ArqNatureza(arquivo)))
                {
                    string[] c = l.Split('|');
                    // Fields used: 0 prefab name, 1 to 3 local position, 4 to 7 quaternion, 11
                    // base64 ZDO data; fields 8 to 10 are not read here.
                    if (c.Length < 12) continue;
                    // prefab que não existe mais no jogo: pula
                    GameObject prefab = ZNetScene.instance.GetPrefab(c[0]);
                    if (prefab == null) continue;

                    Vector3 pos = ancora + rot * new Vector3(float.Parse(c[1], C), float.Parse(c[2], C), float.Parse(c[3], C));
                    Quaternion giroPeca = rot * new Quaternion(float.Parse(c[4], C), float.Parse(c[5], C),
                        float.Parse(c[6], C), float.Parse(c[7], C));
                    GameObject novo = UnityEngine.Object.Instantiate(prefab, pos, giroPeca);
                    if (recriada != null) recriada(c[0]);
                    ZNetView zn = novo.GetComponent<ZNetView>();
                    if (zn != null && zn.IsValid())
                    {
                        // Loading the saved ZDO replaces its stored values, which is why position,
                        // rotation and scale are read or set after this.
                        zn.GetZDO().Deserialize(new ZPackage(Convert.FromBase64String(c[11])));
                        // o ZDO guarda a própria posição: repetir depois do que ele carrega
                        zn.GetZDO().SetPosition(pos);
                        zn.GetZDO().SetRotation(giroPeca);
                        // A non-zero vector scale wins; otherwise a positive scalar scale is
                        // applied on all axes, and if neither is present the prefab scale stays.
                        Vector3 escalaNova = zn.GetZDO().GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
                        if (escalaNova != Vector3.zero)
                            novo.transform.localScale = escalaNova;
                        else
                        {
                            float escalaEscalar = zn.GetZDO().GetFloat(ZDOVars.s_scaleScalarHash, 0f);
                            if (escalaEscalar > 0f) novo.transform.localScale = Vector3.one * escalaEscalar;
                        }
                    }
                    // Every instantiated object counts, even one without a valid ZNetView; a frame
                    // is yielded after each ten.
                    mexidas++;
                    if (mexidas % 10 == 0) yield return null;
                }

                Plugin.Log.LogInfo("Mover obra (admin): chão igual em " + lidos
                    + " pontos, transição em " + triscado
                    + ", pintura em " + pintura
                    + (semTerreno > 0 ? " (" + semTerreno + " sem terreno carregado)" : "")
                    + "; " + mexidas + " árvores/pedras recriadas");

                yield return new WaitForSeconds(1f);
            }

    
    /// <summary>
    /// Nothing is returned: results go into naturezaDe, naturezaQuando and naturezaLista, and an
    /// early exit leaves whatever they held before.
    /// </summary>
    internal static IEnumerator BuscarNaturezaAosPoucos(PlanoChao plano)
        {
            if (plano == null || plano.AreaLimpeza.Count == 0) yield break;
            Rastro.Marca("natureza aos poucos: inicio area " + plano.AreaLimpeza.Count);
            Dictionary<ZDO, ZNetView> todas = Instancias();
            if (todas == null) yield break;

            // a área do plano, com uma margem
            float minX = plano.AreaLimpeza.Min(v => v.x) - 64f;
            float maxX = plano.AreaLimpeza.Max(v => v.x) + 64f;
            float minZ = plano.AreaLimpeza.Min(v => v.y) - 64f;
            float maxZ = plano.AreaLimpeza.Max(v => v.y) + 64f;

            List<Bounds> paredes = new List<Bounds>();
            List<Piece> todasPecas = new List<Piece>(UnityEngine.Object.FindObjectsOfType<Piece>());
            foreach (Piece pc in todasPecas)
            {
                // When Orcamento reports its budget spent, the loop waits a frame and then carries
                // on with the same piece.
                if (Orcamento.Acabou()) yield return null;
                if (pc == null) continue;
                Vector3 a = pc.transform.position;
                // Pieces get a further 20 beyond the search box, so supports just outside it still
                // count.
                if (a.x < minX - 20 || a.x > maxX + 20 || a.z < minZ - 20 || a.z > maxZ + 20) continue;
                var zdoP = pc.GetComponent<ZNetView>();
                if (zdoP == null || !zdoP.IsValid() || Obra.EhPecaDaPlanta(pc)) continue; // as peças da própria planta não contam como apoio
                foreach (Collider cl in pc.GetComponentsInChildren<Collider>())
                    if (cl != null && cl.enabled && !cl.isTrigger) paredes.Add(cl.bounds);
            }
            // Only enabled, non-trigger collider bounds of player pieces outside the blueprint
            // reach this grid, built with 0.3 as its second argument.
            GradeApoios paredesG = new GradeApoios(paredes, 0.3f);

            List<ZNetView> aSalvar = new List<ZNetView>();
            List<ZNetView> instancias = new List<ZNetView>(todas.Values);
            foreach (ZNetView zn in instancias)
            {
                if (Orcamento.Acabou()) yield return null;
                if (zn == null || !zn.IsValid()) continue;
                Vector3 p = zn.transform.position;
                if (p.x < minX || p.x > maxX || p.z < minZ || p.z > maxZ) continue;

                // filtro barato primeiro: quase todas ficam de fora sem encostar na física
                if (zn.GetComponentInParent<Piece>() != null || zn.GetComponentInChildren<Piece>() != null) continue;
                if (!Natural(zn) && !Colhivel(zn)) continue;
                bool noPlano = false;
                // Trees are tested with a fixed 1.6 by 10 by 1.6 box standing on their position,
                // whatever colliders they have.
                if (zn.GetComponent<TreeBase>() != null)
                    noPlano = TocaFaixa(plano, new Bounds(p + Vector3.up * 5f, new Vector3(1.6f, 10f, 1.6f)));
                else
                {
                    Collider[] cs = zn.GetComponentsInChildren<Collider>();
                    foreach (Collider cl in cs)
                        if (cl != null && cl.enabled && !cl.isTrigger && TocaFaixa(plano, cl.bounds)) { noPlano = true; break; }
                    // An object with no colliders at all is tested with a half-unit cube at its
                    // position.
                    if (cs.Length == 0) noPlano = TocaFaixa(plano, new Bounds(p, Vector3.one * 0.5f));
                }
                if (!noPlano) continue;

                // a árvore ou pedra que apoia alguma peça do jogador fica de fora
                if (!NaturezaApoiaPeca(zn, paredesG)) aSalvar.Add(zn);
            }
            Rastro.Marca("natureza aos poucos: fim, " + aSalvar.Count + " objetos");

            // The time is stored with the plan so readers can tell which plan the list belongs to
            // and how old it is.
            naturezaDe = plano;
            naturezaQuando = Time.time;
            naturezaLista = aSalvar;
        }

    
    internal static IEnumerator CapinarRenteAosPoucos(List<Peca> pecas, float terreo)
        {
            // Reset first, so a reader sees 0 while the loop runs, and also when DoOperation
            // cannot be found.
            UltimaContagem = 0;
            // os pontos rentes, calculados do jeito do Moldar
            List<Vector2Int> pontos = new List<Vector2Int>(PontosRentes(pecas, terreo));

            // DoOperation não é público: chamado por reflexão
            System.Reflection.MethodInfo mOp = AccessTools.Method(typeof(TerrainComp), "DoOperation");
            if (mOp == null) yield break;

            int mexidos = 0;
            float somaX = 0f, somaZ = 0f, raio = 0f;
            foreach (Vector2Int pt in pontos)
            {
                if (Orcamento.Acabou()) yield return null;
                // Points sit on a half-unit grid: (101,-40) becomes world (50.5, -20).
                Vector3 ponto = new Vector3(pt.x / 2f, 0f, pt.y / 2f);
                // If no ground height is available, y stays 0.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(ponto, out float h))
                    ponto.y = h;
                TerrainComp tc = TerrainComp.FindTerrainCompiler(ponto);
                // Points without a terrain component are skipped and left out of the count and the
                // centre.
                if (tc == null) continue;
                ZNetView zn = tc.GetComponent<ZNetView>();
                // o terreno passa a ser nosso antes de mexer nele
                if (zn != null && zn.IsValid() && !zn.IsOwner()) zn.ClaimOwnership();
                // No height change is made: only a square dirt patch of radius 0.3 is painted as
                // cleared, with no height check.
                TerrainOp.Settings capinar = new TerrainOp.Settings();
                capinar.m_level = false;
                capinar.m_raise = false;
                capinar.m_smooth = false;
                capinar.m_square = true;
                capinar.m_paintCleared = true;
                capinar.m_paintType = TerrainModifier.PaintType.Dirt;
                capinar.m_paintRadius = 0.3f;
                capinar.m_paintHeightCheck = false;
                mOp.Invoke(tc, new object[] { ponto, Vector3.zero, capinar });
                mexidos++;
                somaX += ponto.x; somaZ += ponto.z;
            }
            // a grama que o chão espantou não volta sozinha
            if (mexidos > 0 && ClutterSystem.instance != null)
            {
                // The centre averages only the points that were painted, but the radius spans
                // every point, plus 4.
                somaX /= mexidos;
                somaZ /= mexidos;
                foreach (Vector2Int pt in pontos)
                    raio = Mathf.Max(raio, new Vector2(pt.x / 2f - somaX, pt.y / 2f - somaZ).magnitude);
                ClutterSystem.instance.ResetGrass(new Vector3(somaX, 0f, somaZ), raio + 4f);
            }
            UltimaContagem = mexidos;
        }
    }
}
