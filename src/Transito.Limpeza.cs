/*
 * Clears the ground for a building plan in three ways: it removes natural and harvestable
 * networked objects, it resets or paints terrain, and it records the plan's target cells to a
 * file. Natural objects are selected either from the plan's clearing area or from the rotated
 * bounds of the plan's pieces. For the clearing area, NaturezaDaFaixa builds a list of objects and
 * caches it in naturezaDe, naturezaLista and naturezaQuando. BloqueioLimpeza, LimparFaixaEmPartes
 * and LimparCaminho read that cache, and the last two empty it after removing objects. Capinar and
 * CapinarRente paint dirt under ground-level pieces by calling TerrainComp's DoOperation through
 * reflection. ResetarTerreno removes loose terrain modifiers in a circle and clears height and
 * paint flags on the vertices there.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Architect
{
    internal static partial class Transito
    {
        /// <summary>
        /// Adds every cell within one step of each target cell, a 3x3 block per target. For
        /// example, target (4,7) adds x 3..5 by z 6..8. The HashSet drops the overlap between
        /// neighbouring targets.
        /// </summary>
        internal static void GravarDestino(string arquivo, PlanoChao pronto)
        {
            int raio = 1;
            var areas = new HashSet<Vector2Int>();
            foreach (Vector2Int a in pronto.Alvos.Keys)
                for (int dx = -raio; dx <= raio; dx++)
                    for (int dz = -raio; dz <= raio; dz++)
                        areas.Add(new Vector2Int(a.x + dx, a.y + dz));
            // Writes one "x|y" line per cell using the culture C. Any exception is only logged as
            // a warning, so the caller never sees a failed write.
            try { GravarAtomico(ArqDestino(arquivo), areas.Select(k => k.x.ToString(C) + "|" + k.y.ToString(C))); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Trânsito: " + e.Message); }
        }

        /// <summary>
        /// Runs in two phases: it first destroys terrain modifiers, then clears height and paint
        /// flags on vertices inside the circle, skipping cells in manter. It returns only the
        /// number of height vertices reset; cleared paint flags are not counted.
        /// </summary>
        private static int ResetarTerreno(float cx, float cz, float raio, HashSet<Vector2Int> manter)
        {
            var pintados = new HashSet<TerrainComp>();
            int modificados = 0;
            foreach (TerrainModifier tm in UnityEngine.Object.FindObjectsOfType<TerrainModifier>())
            {
                if (tm == null || tm.GetComponent<Piece>() != null) continue; // edifício da obra fica
                Vector3 q = tm.transform.position;
                // The distance test uses raio + 1, so modifiers centred up to one unit outside the
                // circle are also removed. With raio 4, any modifier with squared horizontal
                // distance up to 25 qualifies.
                if ((q.x - cx) * (q.x - cx) + (q.z - cz) * (q.z - cz) > (raio + 1f) * (raio + 1f)) continue;
                ZNetView z = tm.GetComponent<ZNetView>();
                if (z == null || !z.IsValid()) continue;
                // Takes network ownership first if this client does not already hold it, so the
                // destroy is issued as owner.
                if (!z.IsOwner()) z.ClaimOwnership();
                ZNetScene.instance.Destroy(tm.gameObject);
            }

            // Walks the integer grid square that encloses the circle. Each cell is tested once at
            // its corner for height and once at its centre for paint.
            for (int x = Mathf.FloorToInt(cx - raio); x <= Mathf.CeilToInt(cx + raio); x++)
            for (int z = Mathf.FloorToInt(cz - raio); z <= Mathf.CeilToInt(cz + raio); z++)
            {
                if (manter.Contains(new Vector2Int(x, z))) continue;
                if ((x - cx) * (x - cx) + (z - cz) * (z - cz) <= raio * raio)
                    foreach (Vertice v in Vertices(new Vector3(x, 0, z), false, false))
                    {
                        // The height, level and smoothing arrays are read through reflected
                        // fields. A vertex is counted and zeroed only when its modified flag is
                        // already set.
                        var mods = (bool[])fModAlt.GetValue(v.tc);
                        var niveis = (float[])fNivel.GetValue(v.tc);
                        var suaves = (float[])fSuave.GetValue(v.tc);
                        if (mods == null || v.i >= mods.Length || !mods[v.i]) continue;
                        modificados++;
                        mods[v.i] = false; niveis[v.i] = 0f; suaves[v.i] = 0f;
                        pintados.Add(v.tc);
                    }
                // The paint grid is sampled at cell centres, half a unit from the height vertices.
                // The Vertices call with true is the one whose results are used for paint flags.
                float mx = x + 0.5F, mz = z + 0.5F;
                if ((mx - cx) * (mx - cx) + (mz - cz) * (mz - cz) <= raio * raio)
                    foreach (Vertice v in Vertices(new Vector3(mx, 0f, mz), true, false))
                    {
                        var pint = (bool[])fModPint.GetValue(v.tc);
                        if (pint == null || v.i >= pint.Length) continue;
                        pint[v.i] = false;
                        pintados.Add(v.tc);
                    }
            }
            // Each touched compiler was collected once in the set, so Salvar runs once per
            // compiler no matter how many of its vertices changed.
            Salvar(pintados);
            if (ClutterSystem.instance != null) ClutterSystem.instance.ResetGrass(new Vector3(cx, 0f, cz), raio);
            return modificados;
        }

        /// <summary>
        /// A null simular list means objects are really destroyed.
        /// </summary>
        internal static int LimparCaminho(List<Peca> pecas, Vector3 ancora, float giro)
        {
            return LimparCaminho(pecas, ancora, giro, null);
        }

        // simular = lista do que seria removido, sem remover nada
        internal static int LimparCaminho(List<Peca> pecas, Vector3 ancora, float giro,
                                          List<string> simular)
        {
            // A null plan selects the mode that intersects objects with the pieces' bounds, rather
            // than the plan's clearing area.
            return LimparCaminho(pecas, ancora, giro, simular, null);
        }

        // só objetos dentro da caixa da área de limpeza daquele plano
        static bool TocaFaixa(PlanoChao plano, Bounds b)
        {
            // Returns false for an empty area, for NaN in min.x, and for infinity in any
            // horizontal extent of the bounds.
            if (plano.AreaLimpeza.Count == 0 || float.IsNaN(b.min.x) || float.IsInfinity(b.min.x) ||
                float.IsInfinity(b.max.x) || float.IsInfinity(b.min.z) || float.IsInfinity(b.max.z))
                return false;
            // The area's integer extent is cached in ax, az, bx and bz. It is recomputed only when
            // the plan reference or the area's count changes.
            if (caixaDe != plano || caixaN != plano.AreaLimpeza.Count)
            {
                caixaDe = plano; caixaN = plano.AreaLimpeza.Count;
                ax = az = int.MaxValue; bx = bz = int.MinValue;
                foreach (Vector2Int k in plano.AreaLimpeza)
                {
                    if (k.x < ax) ax = k.x; if (k.x > bx) bx = k.x;
                    if (k.y < az) az = k.y; if (k.y > bz) bz = k.y;
                }
            }
            // Widens the bounds by half a cell, then clips them to the area's extent. For bounds x
            // 2.3–3.1 this gives floor(1.8)=1 and ceil(3.6)=4, so columns 1..4 are checked. If the
            // clipped range is empty, the loops do nothing and the method returns false.
            int x0 = Math.Max(ax, Mathf.FloorToInt(b.min.x - 0.5f)), x1 = Math.Min(bx, Mathf.CeilToInt(b.max.x + 0.5f));
            int z0 = Math.Max(az, Mathf.FloorToInt(b.min.z - 0.5f)), z1 = Math.Min(bz, Mathf.CeilToInt(b.max.z + 0.5f));
            for (int x = x0; x <= x1; x++)
                for (int z = z0; z <= z1; z++)
                    if (plano.AreaLimpeza.Contains(new Vector2Int(x, z))) return true;
            return false;
        }

        /// <summary>
        /// Unless nova is set, a cached list for the same plan is returned after dropping destroyed
        /// entries. Otherwise it scans all instances within 64 units of the area's extent. It keeps
        /// natural or harvestable objects that touch the area and do not lean on a built piece,
        /// then stores the result with the current time.
        /// </summary>
        static List<ZNetView> NaturezaDaFaixa(PlanoChao plano, bool nova = false)
        {
            if (!nova && plano != null && plano == naturezaDe && naturezaLista != null)
            {
                naturezaLista.RemoveAll(nv => nv == null || !nv.IsValid());
                return naturezaLista;
            }
            Rastro.Marca("natureza: inicio area " + (plano != null ? plano.AreaLimpeza.Count : 0));
            var itens = new List<ZNetView>();
            var instancias = Instancias();
            // This early return leaves the cache as it was and returns an empty list.
            if (instancias == null || plano == null || plano.AreaLimpeza.Count == 0) return itens;
            float minX = plano.AreaLimpeza.Min(k => k.x) - 64f;
            float maxX = plano.AreaLimpeza.Max(k => k.x) + 64f;
            float minZ = plano.AreaLimpeza.Min(k => k.y) - 64f;
            float maxZ = plano.AreaLimpeza.Max(k => k.y) + 64f;
            var apoios = new List<Bounds>();
            foreach (Piece p in UnityEngine.Object.FindObjectsOfType<Piece>())
            {
                if (p == null) continue;
                Vector3 pp = p.transform.position;
                // Support pieces are gathered 20 units beyond the search box, so objects near its
                // edge can still find the pieces beside them. Pieces belonging to the plan itself
                // are never supports.
                if (pp.x < minX - 20f || pp.x > maxX + 20f || pp.z < minZ - 20f || pp.z > maxZ + 20f) continue;
                ZNetView z = p.GetComponent<ZNetView>();
                if (z == null || !z.IsValid() || Obra.EhPecaDaPlanta(p)) continue;
                foreach (Collider c in p.GetComponentsInChildren<Collider>())
                    if (c != null && c.enabled && !c.isTrigger) apoios.Add(c.bounds);
            }
            // Colisor colhível que está encostado numa peça construída é apoio/estrutura,
            // não natureza solta. Sem esta regra, a capina derrubaria o que faz parte
            // de uma construção real.
            var grade = new GradeApoios(apoios, 0.3f);
            foreach (ZNetView nv in instancias.Values)
            {
                if (nv == null || !nv.IsValid()) continue;
                Vector3 pp = nv.transform.position;
                if (pp.x < minX || pp.x > maxX || pp.z < minZ || pp.z > maxZ) continue;
                // An object with a Piece above or below it in the hierarchy is treated as part of
                // a construction.
                if (nv.GetComponentInParent<Piece>() != null || nv.GetComponentInChildren<Piece>() != null) continue;
                if (!Natural(nv) && !Colhivel(nv)) continue;
                bool dentro = false;
                // Trees are tested with a fixed 1.6 x 10 x 1.6 box that rises from the base,
                // centred 5 units up.
                if (nv.GetComponent<TreeBase>() != null)
                    dentro = TocaFaixa(plano, new Bounds(pp + Vector3.up * 5f, new Vector3(1.6f, 10f, 1.6f)));
                else
                {
                    var esquadrias = nv.GetComponentsInChildren<Collider>();
                    foreach (Collider c in esquadrias)
                        if (c != null && c.enabled && !c.isTrigger && TocaFaixa(plano, c.bounds)) { dentro = true; break; }
                    // A 0.5 box at the object's position is used only when it has no colliders at
                    // all. If every collider is disabled or a trigger, dentro stays false.
                    if (esquadrias.Length == 0) dentro = TocaFaixa(plano, new Bounds(pp, Vector3.one * 0.5f));
                }
                // An object enters the list only when it touches the area and none of its solid
                // colliders touch a support.
                if (dentro && !NaturezaApoiaPeca(nv, grade)) itens.Add(nv);
            }
            Rastro.Marca("natureza: fim, " + itens.Count + " objetos, " + apoios.Count + " colisores de apoio");
            naturezaDe = plano;
            naturezaQuando = UnityEngine.Time.time;
            naturezaLista = itens;
            return itens;
        }

        // Encosta numa peça com tolerância pequena, pela caixa inteira de cada colisor.
        static bool NaturezaApoiaPeca(ZNetView natureza, GradeApoios grade)
        {
            foreach (Collider c in natureza.GetComponentsInChildren<Collider>())
                if (c != null && c.enabled && !c.isTrigger && grade.Encosta(c.bounds, 0.09f))
                    return true;
            return false;
        }

        /// <summary>
        /// Scans every support box without a grid. It takes the per-axis gap, zero where the boxes
        /// overlap, and compares the squared distance with 0.09, which is a 0.3-unit reach. Gaps of
        /// 0.2 on x and 0.1 on y give 0.05, so the boxes count as touching.
        /// </summary>
        static bool NaturezaApoiaPecaAntigo(ZNetView natureza, List<Bounds> apoios)
        {
            foreach (Collider c in natureza.GetComponentsInChildren<Collider>())
            {
                if (c == null || !c.enabled || c.isTrigger) continue;
                Bounds b = c.bounds;
                foreach (Bounds a in apoios)
                {
                    float dx = Mathf.Max(0f, Mathf.Max(a.min.x - b.max.x, b.min.x - a.max.x));
                    float dy = Mathf.Max(0f, Mathf.Max(a.min.y - b.max.y, b.min.y - a.max.y));
                    float dz = Mathf.Max(0f, Mathf.Max(a.min.z - b.max.z, b.min.z - a.max.z));
                    if (dx * dx + dy * dy + dz * dz <= 0.09f) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks only when the cache already belongs to this plan; otherwise it reports no block.
        /// It returns the message for the first cached object whose position fails the access
        /// check.
        /// </summary>
        internal static string BloqueioLimpeza(PlanoChao plano)
        {
            if (plano == null || plano != naturezaDe || naturezaLista == null) return null;
            foreach (ZNetView nv in NaturezaDaFaixa(plano))
                if (!Dono.Acesso(nv.transform.position, 0f, false, false))
                    return "Há vegetação ou pedra protegida na planta ou na rampa.";
            return null;
        }

        // Remove a natureza da faixa em partes, entre frames, conforme o orçamento.
        internal static IEnumerator LimparFaixaEmPartes(PlanoChao plano)
        {
            // Yielding the nested search lets it fill the cache across frames before removal
            // begins.
            if (naturezaDe != plano || naturezaLista == null)
                yield return BuscarNaturezaAosPoucos(plano);
            // Works on a copy because NaturezaDaFaixa can prune the shared list while this
            // coroutine is paused.
            var copia = naturezaLista != null ? new List<ZNetView>(naturezaLista) : new List<ZNetView>();
            foreach (ZNetView nv in copia)
            {
                // When the budget is spent, this waits one frame and then continues with the same
                // object.
                if (Orcamento.Acabou()) yield return null;
                if (nv == null || !nv.IsValid()) continue;
                // Throwing stops the coroutine with the cache still set. Objects already destroyed
                // stay destroyed.
                if (!Dono.Acesso(nv.transform.position, 0f, false, false))
                    throw new System.InvalidOperationException("A natureza da rampa passou a estar protegida.");
                nv.ClaimOwnership();
                ZNetScene.instance.Destroy(nv.gameObject);
            }
            // Clearing the cache makes the next lookup rebuild it from the world.
            naturezaLista = null;
            naturezaDe = null;
        }

        internal static int LimparCaminho(List<Peca> pecas, Vector3 ancora, float giro,
                                          List<string> simular, PlanoChao plano)
        {
            // The list is rebuilt when the plan differs, the cache is empty, or the cache is at
            // least 20 seconds old. The cache is then cleared even in simulation, and the return
            // value counts every listed object.
            if (plano != null)
            {
                var natureza = NaturezaDaFaixa(plano, plano != naturezaDe || naturezaLista == null ||
                    Time.time - naturezaQuando >= 20f)
                    .Where(nv => nv != null && nv.IsValid()).ToList();
                naturezaLista = null;
                naturezaDe = null;
                foreach (ZNetView nv in natureza)
                {
                    if (simular != null)
                    {
                        simular.Add(Utils.GetPrefabName(nv.gameObject) + "@" + nv.transform.position.ToString("F1"));
                        continue;
                    }
                    if (!Dono.Acesso(nv.transform.position, 0f, false, false))
                        throw new System.InvalidOperationException("A natureza da rampa passou a estar protegida.");
                    if (!nv.IsOwner()) nv.ClaimOwnership();
                    ZNetScene.instance.Destroy(nv.gameObject);
                }
                return natureza.Count;
            }
            // Piece mode applies only when pieces exist and the network scene is running.
            if (pecas == null || pecas.Count == 0 || ZNetScene.instance == null) return 0;
            Quaternion rot = Quaternion.Euler(0f, giro, 0f);
            var apoios = new List<Bounds>();
            var donas = new List<Peca>();
            Bounds uniao = default(Bounds);
            bool primeira = true;
            foreach (Peca p in pecas)
            {
                if (p == null) continue;
                // Each piece box is moved into plan space, rotated by giro around the anchor, and
                // then grown by 0.2 in size, which adds 0.1 on each side.
                Bounds b = Girar(Planta.Transformar(p.Caixa, p.Local, p.LocalRot), rot, ancora);
                b.Expand(0.2f);
                apoios.Add(b);
                donas.Add(p);
            }
            if (apoios.Count == 0) return 0;
            // terreo is the lowest bottom among all boxes. Any box starting within 1.4 of it is
            // counted as ground floor and extended 30 units down.
            float terreo = float.MaxValue;
            foreach (Bounds b in apoios) terreo = Mathf.Min(terreo, b.min.y);
            for (int i = 0; i < apoios.Count; i++)
            {
                Bounds b = apoios[i];
                if (b.min.y <= terreo + 1.4f)
                {
                    Vector3 mn = b.min; mn.y -= 30f; // fundação enterrada desce até achar chão
                    b.SetMinMax(mn, b.max);
                    apoios[i] = b;
                }
                // The union of all boxes is a quick rejection test before checking each box.
                if (primeira) { uniao = apoios[i]; primeira = false; }
                else uniao.Encapsulate(apoios[i]);
            }
            Dictionary<ZDO, ZNetView> instancias = Instancias();
            if (instancias == null) return 0;
            List<ZNetView> alvos = new List<ZNetView>();
            foreach (ZNetView nv in instancias.Values)
            {
                if (nv == null) continue;
                if (!Natural(nv) && !Colhivel(nv)) continue; // estrutura e terreno ficam
                List<Bounds> caixas = new List<Bounds>();
                // Trees use the same fixed box as in the clearing-area search. Other objects use
                // their enabled, non-trigger colliders.
                if (nv.GetComponent<TreeBase>() != null)
                    caixas.Add(new Bounds(nv.transform.position + Vector3.up * 5f, new Vector3(1.6f, 10f, 1.6f)));
                else
                    foreach (Collider c in nv.GetComponentsInChildren<Collider>())
                    {
                        if (c == null || !c.enabled || c.isTrigger) continue;
                        caixas.Add(c.bounds);
                    }
                if (caixas.Count == 0) caixas.Add(new Bounds(nv.transform.position, Vector3.one * 0.5f));
                bool apoia = false; string onde = null;
                foreach (Bounds outra in caixas)
                {
                    // The first box hit records the piece name and sizes, which go into the
                    // simulation report.
                    if (!outra.Intersects(uniao)) continue;
                    for (int i = 0; i < apoios.Count; i++)
                    {
                        Bounds b = apoios[i];
                        if (!b.Intersects(outra)) continue;
                        apoia = true; onde = donas[i].Nome + " " + apoios[i].size.ToString("F1") + " colisor " + outra.center.ToString("F1") + " " + outra.size.ToString("F1"); break;
                    }
                    if (apoia) break;
                }
                if (!apoia) continue;
                alvos.Add(nv);
                if (simular != null)
                    simular.Add(Utils.GetPrefabName(nv.gameObject) + "@" + nv.transform.position.ToString("F1") + " por " + onde);
            }
            // Simulation returns the count without destroying anything.
            if (simular != null) return alvos.Count;
            foreach (ZNetView nv in alvos)
            {
                if (nv == null || !nv.IsValid()) continue;
                if (!nv.IsOwner()) nv.ClaimOwnership();
                ZNetScene.instance.Destroy(nv.gameObject);
            }
            return alvos.Count;
        }

        // Pinta o terreno sob as peças do térreo, célula a célula.
        internal static int Capinar(List<Peca> pecas, Vector3 ancora, float giro)
        {
            if (pecas == null || pecas.Count == 0) return 0;
            Quaternion rot = Quaternion.Euler(0f, giro, 0f);
            var caixas = new List<Bounds>();
            float terreo = float.MaxValue;
            foreach (Peca p in pecas)
            {
                if (p == null) continue;
                Bounds b = Girar(Planta.Transformar(p.Caixa, p.Local, p.LocalRot), rot, ancora);
                caixas.Add(b);
                terreo = Mathf.Min(terreo, b.min.y);
            }
            var celulas = new HashSet<Vector2Int>();
            foreach (Bounds b in caixas)
            {
                if (b.min.y > terreo + 1.2f) continue;
                for (int x = Mathf.FloorToInt(b.min.x); x <= Mathf.FloorToInt(b.max.x); x++)
                    for (int z = Mathf.FloorToInt(b.min.z); z <= Mathf.FloorToInt(b.max.z); z++)
                    {
                        float mx = x + 0.5f, mz = z + 0.5f;
                        if (mx >= b.min.x && mx <= b.max.x && mz >= b.min.z && mz <= b.max.z)
                            celulas.Add(new Vector2Int(x, z));
                    }
            }
            // DoOperation is found by name through reflection. If it cannot be found, nothing is
            // painted and 0 is returned.
            var manual = HarmonyLib.AccessTools.Method(typeof(TerrainComp), "DoOperation");
            if (manual == null) return 0;
            int mexidos = 0; float sx = 0f, sz = 0f, raioMax = 0f;
            foreach (Vector2Int c in celulas)
            {
                Vector3 pos = new Vector3(c.x + 0.5f, 0f, c.y + 0.5f);
                // The ground height is used when available; otherwise y stays 0.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out float h)) pos.y = h;
                TerrainComp tc = TerrainComp.FindTerrainCompiler(pos);
                if (tc == null) continue;
                ZNetView nv = tc.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid() && !nv.IsOwner()) nv.ClaimOwnership();
                var op = new TerrainOp.Settings();
                // Paint only, with no levelling, raising or smoothing: a square dirt stamp of
                // radius 0.75 with the height check turned off.
                op.m_level = false; op.m_raise = false; op.m_smooth = false; op.m_square = true;
                op.m_paintCleared = true; op.m_paintType = TerrainModifier.PaintType.Dirt; op.m_paintRadius = 0.75f; op.m_paintHeightCheck = false;
                manual.Invoke(tc, new object[] { pos, Vector3.zero, op }); mexidos++; sx += pos.x; sz += pos.z;
            }
            // Grass is reset around the mean of the painted positions. The radius is the farthest
            // cell centre from that mean plus 4, and cells without a compiler are included in that
            // distance.
            if (mexidos > 0 && ClutterSystem.instance != null)
            {
                sx /= mexidos; sz /= mexidos;
                foreach (Vector2Int c in celulas) raioMax = Mathf.Max(raioMax, new Vector2(c.x + 0.5f - sx, c.y + 0.5f - sz).magnitude);
                ClutterSystem.instance.ResetGrass(new Vector3(sx, 0f, sz), raioMax + 4f);
            }
            return mexidos;
        }

        /// <summary>
        /// Samples a half-unit grid over each ground-level piece's world bounds, widened by 0.4. It
        /// keeps points within 0.45 of the piece's own box at height terreo + 0.1, storing them as
        /// doubled integer coordinates. It also records the x range of each row and the z range of
        /// each column.
        /// </summary>
        static System.Collections.Generic.HashSet<UnityEngine.Vector2Int> PontosRentes(List<Peca> pecas, float terreo)
        {
            var itens = new System.Collections.Generic.HashSet<UnityEngine.Vector2Int>();
            var laterais = new System.Collections.Generic.Dictionary<int, UnityEngine.Vector2>();
            var traseiras = new System.Collections.Generic.Dictionary<int, UnityEngine.Vector2>();
            foreach (Peca p in pecas)
            {
                // Only pieces whose bottom is within 0.6 of terreo are used.
                if (p == null || p.Mundo.min.y > terreo + 0.6f) continue;
                Bounds w = p.Mundo;
                Quaternion rotInversa = Quaternion.Inverse(p.Rot);
                for (float x = w.min.x - 0.4f; x <= w.max.x + 0.4f + 0.001f; x += 0.5f)
                    for (float z = w.min.z - 0.4f; z <= w.max.z + 0.4f + 0.001f; z += 0.5f)
                    {
                        // The inverse rotation puts the sample in the piece's frame. Clamping to
                        // the box then gives its nearest point, so the distance check works for
                        // rotated pieces.
                        Vector3 local = rotInversa * (new Vector3(x, terreo + 0.1f, z) - p.Pos);
                        Bounds c = p.Caixa;
                        Vector3 perto = new Vector3(Mathf.Clamp(local.x, c.min.x, c.max.x),
                            Mathf.Clamp(local.y, c.min.y, c.max.y), Mathf.Clamp(local.z, c.min.z, c.max.z));
                        if ((perto - local).magnitude > 0.45000002f) continue;
                        // Doubling and rounding snap samples onto the half-unit grid. Because
                        // sampling starts at min − 0.4, min.x = 1.2 samples 0.8, which becomes
                        // 1.6, rounds to 2, and so maps to world x 1.0.
                        UnityEngine.Vector2Int ponto = new UnityEngine.Vector2Int(Mathf.RoundToInt(x * 2f), Mathf.RoundToInt(z * 2f));
                        itens.Add(ponto);
                        laterais[ponto.y] = laterais.TryGetValue(ponto.y, out UnityEngine.Vector2 lado) ? new UnityEngine.Vector2(Mathf.Min(lado.x, ponto.x), Mathf.Max(lado.y, ponto.x)) : new UnityEngine.Vector2(ponto.x, ponto.x);
                        traseiras[ponto.x] = traseiras.TryGetValue(ponto.x, out UnityEngine.Vector2 trasEHorizontal) ? new UnityEngine.Vector2(Mathf.Min(trasEHorizontal.x, ponto.y), Mathf.Max(trasEHorizontal.y, ponto.y)) : new UnityEngine.Vector2(ponto.y, ponto.y);
                    }
            }
            // Preenche os pontos que ficam entre os extremos da mesma linha e da mesma
            // coluna, fechando os buracos do contorno.
            foreach (System.Collections.Generic.KeyValuePair<int, UnityEngine.Vector2> lado in laterais)
                for (int x = (int)lado.Value.x + 1; x < lado.Value.y; x++)
                    if (traseiras.TryGetValue(x, out UnityEngine.Vector2 traseira) && lado.Key > traseira.x && lado.Key < traseira.y)
                        itens.Add(new UnityEngine.Vector2Int(x, lado.Key));
            // A gap point is added only when it lies strictly inside its row's range and its
            // column's range. Row 4 spanning x 2..8 with column 5 spanning rows 1..7 adds (5,4).
            return itens;
        }

        /// <summary>
        /// Works like Capinar but on half-unit points with a 0.3 stamp, which keeps the paint close
        /// to each piece's outline.
        /// </summary>
        internal static int CapinarRente(List<Peca> pecas, float terreo)
        {
            var pontos = PontosRentes(pecas, terreo);
            var manual = HarmonyLib.AccessTools.Method(typeof(TerrainComp), "DoOperation");
            if (manual == null) return 0;
            int mexidos = 0; float sx = 0f, sz = 0f, raioMax = 0f;
            foreach (UnityEngine.Vector2Int p in pontos)
            {
                // Halving turns the doubled grid coordinates back into world positions.
                Vector3 pos = new Vector3(p.x / 2f, 0f, p.y / 2f);
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out float h)) pos.y = h;
                TerrainComp tc = TerrainComp.FindTerrainCompiler(pos);
                if (tc == null) continue;
                ZNetView z = tc.GetComponent<ZNetView>();
                if (z != null && z.IsValid() && !z.IsOwner()) z.ClaimOwnership();
                var op = new TerrainOp.Settings();
                op.m_level = false; op.m_raise = false; op.m_smooth = false; op.m_square = true;
                op.m_paintCleared = true; op.m_paintType = TerrainModifier.PaintType.Dirt; op.m_paintRadius = 0.3f; op.m_paintHeightCheck = false;
                manual.Invoke(tc, new object[] { pos, Vector3.zero, op }); mexidos++; sx += pos.x; sz += pos.z;
            }
            if (mexidos > 0 && ClutterSystem.instance != null)
            {
                sx /= mexidos; sz /= mexidos;
                foreach (UnityEngine.Vector2Int p in pontos) raioMax = Mathf.Max(raioMax, new Vector2(p.x / 2f - sx, p.y / 2f - sz).magnitude);
                ClutterSystem.instance.ResetGrass(new Vector3(sx, 0f, sz), raioMax + 4f);
            }
            return mexidos;
        }
    }
}
