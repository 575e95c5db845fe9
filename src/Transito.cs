/*
 * Resets player terrain edits inside a circle and provides height helpers used by levelling.
 * CapturarReset records every height and paint vertex in the circle and every old player terrain
 * modifier that reaches into it. PedirPosseReset then asks for ownership of all of them, and
 * PossuiReset reports when ownership is held. AplicarReset re-checks the capture through
 * ConferirReset and writes a binary backup. It then clears the edits and rolls them back if
 * persisting fails. The remaining helpers read current, base and origin heights through reflected
 * TerrainComp arrays, and AlturaNoLimite clamps a requested height to ±8 of what the read cells
 * allow.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using BepInEx.Bootstrap;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Architect
{
    internal static partial class Transito
    {
        internal const float PatamarSemRampa = 1.5f;
        internal const string Marca = "architect_mudanca";
        internal const string Nova = "architect_movida";
        internal const string PerguntaResetar = "Resetar o terreno ao original?";
        internal const string PerguntaTerreno = "Mover com o terreno?";
        const float LarguraFaixa = 3f;
        internal const float MargemGrama = 3.5f;
        internal static string RampaLados;
        static string cacheRampa;
        static Vector3 planoAncora;
        static float planoGiro;
        static PlanoChao cachePlano;
        static string cacheArquivo;
        static Vector3 cacheAncora;
        static float cacheGiro;
        static bool cacheNivelar;
        static int cacheAssinatura;
        static DateTime cacheData;
        static DateTime cacheQuando;
        internal static bool ConeEmSegundoPlano;
        internal static bool Ocupado;
        static Piece mesaDaEscolha;
        static int versaoEscolha;
        static float varrida;
        static bool comTerreno;
        static string nomeMover;
        static bool pelaAgenda;
        static float resetX;
        static float resetZ;
        static float resetRaio;
        static bool escolhendoReset;
        static Vector3 resetCentro;
        static FormaSelecao resetForma;
        static float resetAbriu;
        static float resetEscolha;
        static float proxima;
        static PlanoChao caixaDe;
        static int caixaN;
        static int ax;
        static int bx;
        static int az;
        static int bz;
        static PlanoChao naturezaDe;
        static List<ZNetView> naturezaLista;
        internal static int UltimaContagem;
        /// <summary>
        /// Reach of a modifier: a square is scaled by √2 so its corners are covered, plus 1 of
        /// margin. A square of radius 2 gives 2·1.414+1 ≈ 3.83.
        /// </summary>
        static float RaioModificador(TerrainModifier tm) => tm.GetRadius()
            * (tm.m_square ? Mathf.Sqrt(2f) : 1f) + 1f;
        /// <summary>
        /// Largest reach among registered prefabs and live scene modifiers that are player
        /// modifications with a ZNetView. The result is at least 1. NaN means the answer cannot be
        /// trusted.
        /// </summary>
        internal static float MaiorRaioLegadoReset()
        {
            if (!ZNetScene.instance) return float.NaN;
            float maior = 1f;
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (!prefab) continue;
                TerrainModifier tm = prefab.GetComponent<TerrainModifier>();
                if (!tm || !tm.m_playerModifiction
                    || !tm.GetComponent<ZNetView>()) continue;
                float raio = RaioModificador(tm);
                // One non-finite or negative reach fails the whole scan, so no partial maximum is
                // returned.
                if (!RegraResetTerreno.Finito(raio) || raio < 0f) return float.NaN;
                maior = Mathf.Max(maior, raio);
            }
            foreach (TerrainModifier tm in UnityEngine.Object.FindObjectsOfType<TerrainModifier>())
            {
                if (!tm || !tm.m_playerModifiction
                    || !tm.GetComponent<ZNetView>()) continue;
                float raio = RaioModificador(tm);
                if (!RegraResetTerreno.Finito(raio) || raio < 0f) return float.NaN;
                maior = Mathf.Max(maior, raio);
            }
            // Reaches above 128 are also reported as NaN.
            return maior <= 128f ? maior : float.NaN;
        }
        /// <summary>
        /// Throws rather than returning a partial plan whenever any part of the circle is unloaded,
        /// unreadable, or cut by an old modifier.
        /// </summary>
        internal static PlanoReset CapturarReset(Vector3 centro, float raio)
        {
            if (!RegraResetTerreno.Valido(centro.x, centro.z, raio))
                throw new InvalidOperationException("Área de reset inválida.");
            PlanoReset p = new PlanoReset { Centro = centro, Raio = raio };
            List<Heightmap> hms = new List<Heightmap>();
            // The extra 1 also picks up heightmaps whose edge only touches the circle.
            Heightmap.FindHeightmap(centro, raio + 1f, hms);
            foreach (Heightmap hm in hms)
                p.Mapas[hm] = TerrainComp.FindTerrainCompiler(hm.transform.position);
            foreach (TerrainModifier tm in UnityEngine.Object.FindObjectsOfType<TerrainModifier>())
            {
                // Modifiers attached to a Piece are not collected here.
                if (!tm || tm.GetComponent<Piece>() || !tm.m_playerModifiction) continue;
                ZNetView zn = tm.GetComponent<ZNetView>();
                if (!zn || !zn.IsValid()) continue;
                Vector3 wp = tm.transform.position;
                float raioMod = RaioModificador(tm);
                float dxm = wp.x - centro.x, dzm = wp.z - centro.z;
                float dm = new Vector2(dxm, dzm).magnitude;
                // Skips modifiers whose reach cannot touch the circle. With raio 10 and reach
                // 3.83, a distance of 14 is skipped, while a distance of 12 must lie entirely
                // inside or the capture throws.
                if (dm > raio + raioMod) continue;
                if (!RegraResetTerreno.ContemModificador(
                    wp.x, wp.z, raioMod, centro.x, centro.z, raio))
                    throw new InvalidOperationException(
                        "Um modificador antigo ultrapassa o círculo. Ajuste a seleção para incluí-lo por inteiro.");
                p.Antigos.Add(new ModReset { Mod = tm, Pos = wp, Raio = raioMod });
            }
            // The bounds are rounded outward so that border integer positions are tested by
            // Dentro.
            for (int x = Mathf.FloorToInt(centro.x - raio); x <= Mathf.CeilToInt(centro.x + raio); x++)
            {
                for (int z = Mathf.FloorToInt(centro.z - raio); z <= Mathf.CeilToInt(centro.z + raio); z++)
                {
                    // Height vertices sit on integer world coordinates.
                    if (RegraResetTerreno.Dentro(x, z, centro.x, centro.z, raio))
                    {
                        Vector3 wp = new Vector3(x, 0f, z);
                        if (!Heightmap.FindHeightmap(wp))
                            throw new InvalidOperationException("Carregue toda a área antes de resetar.");
                        // Every vertex entry returned for the point is stored, with its compiler,
                        // heightmap and array index.
                        foreach (Vertice v in Vertices(wp, false, false))
                        {
                            bool[] m = fModAlt.GetValue(v.tc) as bool[];
                            float[] n = fNivel.GetValue(v.tc) as float[];
                            float[] s = fSuave.GetValue(v.tc) as float[];
                            if (m == null || n == null || s == null
                                || v.i >= m.Length || v.i >= n.Length || v.i >= s.Length)
                                throw new InvalidOperationException("Dados de altura indisponíveis.");
                            p.Alturas.Add(new AlturaReset {
                                V = new VerticeReset { TC = v.tc, HM = v.hm, I = v.i },
                                Mod = m[v.i], Nivel = n[v.i], Suave = s[v.i] });
                            p.Compiladores.Add(v.tc);
                        }
                    }
                    // Paint is sampled at cell centres, half a unit off the height grid, so it is
                    // tested separately against the circle.
                    float wx = x + 0.5f, wz = z + 0.5f;
                    if (!RegraResetTerreno.Dentro(wx, wz, centro.x, centro.z, raio)) continue;
                    Vector3 mundo = new Vector3(wx, 0f, wz);
                    if (!Heightmap.FindHeightmap(mundo))
                        throw new InvalidOperationException("Carregue toda a área antes de resetar.");
                    foreach (Vertice v in Vertices(mundo, true, false))
                    {
                        bool[] m = fModPint.GetValue(v.tc) as bool[];
                        Color[] c = fPintura.GetValue(v.tc) as Color[];
                        if (m == null || c == null || v.i >= m.Length || v.i >= c.Length)
                            throw new InvalidOperationException("Pintura indisponível.");
                        p.Pinturas.Add(new PinturaReset {
                            V = new VerticeReset { TC = v.tc, HM = v.hm, I = v.i },
                            Mod = m[v.i], Cor = c[v.i] });
                        p.Compiladores.Add(v.tc);
                    }
                }
            }
            return p;
        }
        /// <summary>
        /// Requests ownership of each compiler and old modifier. PossuiReset is how a caller learns
        /// whether ownership is actually held.
        /// </summary>
        internal static void PedirPosseReset(PlanoReset p)
        {
            foreach (TerrainComp tc in p.Compiladores)
            {
                ZNetView zn = tc.GetComponent<ZNetView>();
                if (zn != null && zn.IsValid()) zn.ClaimOwnership();
            }
            foreach (ModReset r in p.Antigos)
                if (r.Mod) r.Mod.GetComponent<ZNetView>().ClaimOwnership();
        }
        /// <summary>
        /// True only for a live, valid network view owned locally.
        /// </summary>
        static bool PosseReset(GameObject go)
        {
            ZNetView zn = go != null ? go.GetComponent<ZNetView>() : null;
            return zn != null && zn.IsValid() && zn.IsOwner();
        }
        internal static bool PossuiReset(PlanoReset p)
        {
            // A destroyed compiler or modifier counts as not owned.
            foreach (TerrainComp tc in p.Compiladores) if (tc == null || !PosseReset(tc.gameObject)) return false;
            foreach (ModReset r in p.Antigos) if (r.Mod == null || !PosseReset(r.Mod.gameObject)) return false;
            return true;
        }
        /// <summary>
        /// Verifies that nothing changed since capture. The compiler mapping, ownership, every
        /// stored value and every old modifier's position and reach must match. Exact equality is
        /// used because the stored values were copied from these same arrays.
        /// </summary>
        internal static bool ConferirReset(PlanoReset p)
        {
            foreach (KeyValuePair<Heightmap, TerrainComp> e in p.Mapas)
                if (e.Key == null || TerrainComp.FindTerrainCompiler(e.Key.transform.position) != e.Value) return false;
            if (!PossuiReset(p)) return false;
            foreach (AlturaReset r in p.Alturas)
                if (r.V.HM == null
                    || ((bool[])fModAlt.GetValue(r.V.TC))[r.V.I] != r.Mod
                    || ((float[])fNivel.GetValue(r.V.TC))[r.V.I] != r.Nivel
                    || ((float[])fSuave.GetValue(r.V.TC))[r.V.I] != r.Suave) return false;
            foreach (PinturaReset r in p.Pinturas)
                if (r.V.HM == null
                    || ((bool[])fModPint.GetValue(r.V.TC))[r.V.I] != r.Mod
                    || ((Color[])fPintura.GetValue(r.V.TC))[r.V.I] != r.Cor) return false;
            foreach (ModReset r in p.Antigos)
                if (r.Mod == null || !r.Mod.m_playerModifiction || !PosseReset(r.Mod.gameObject)
                    || r.Mod.transform.position != r.Pos
                    || RaioModificador(r.Mod) != r.Raio) return false;
            // A new player modifier that is owned locally, reaches the circle and is not among the
            // captured ones makes the plan stale.
            foreach (TerrainModifier tm in UnityEngine.Object.FindObjectsOfType<TerrainModifier>())
            {
                if (tm == null || !tm.m_playerModifiction || tm.GetComponent<Piece>()) continue;
                ZNetView zn = tm.GetComponent<ZNetView>();
                if (!zn || !zn.IsValid() || !PosseReset(tm.gameObject)) continue;
                Vector3 wp = tm.transform.position;
                if (new Vector2(wp.x - p.Centro.x, wp.z - p.Centro.z).magnitude
                    <= p.Raio + RaioModificador(tm)
                    && !p.Antigos.Any(m => m.Mod == tm)) return false;
            }
            return true;
        }
        /// <summary>
        /// Layout: a tag, world id, centre and radius. Next come the ZDO uid and serialized ZDO of
        /// each compiler and old modifier, then each height record and each paint record keyed by
        /// compiler uid and index. Returns the file path.
        /// </summary>
        static string BackupReset(PlanoReset p)
        {
            ZPackage w = new ZPackage();
            w.Write("ArchitectReset-v1"); w.Write(Rede.IdMundo()); w.Write(p.Centro); w.Write(p.Raio);
            w.Write(p.Compiladores.Count + p.Antigos.Count);
            foreach (ZNetView zn in p.Compiladores.Select(tc => tc.GetComponent<ZNetView>())
                .Concat(p.Antigos.Select(m => m.Mod.GetComponent<ZNetView>())))
            {
                ZDO zdo = zn.GetZDO(); w.Write(zdo.m_uid.ToString());
                ZPackage z = new ZPackage(); zdo.Serialize(z); w.Write(z.GetArray());
            }
            w.Write(p.Alturas.Count);
            foreach (AlturaReset r in p.Alturas)
            {
                w.Write(r.V.TC.GetComponent<ZNetView>().GetZDO().m_uid.ToString());
                w.Write(r.V.I); w.Write(r.Mod); w.Write(r.Nivel); w.Write(r.Suave);
            }
            w.Write(p.Pinturas.Count);
            foreach (PinturaReset r in p.Pinturas)
            {
                w.Write(r.V.TC.GetComponent<ZNetView>().GetZDO().m_uid.ToString());
                w.Write(r.V.I); w.Write(r.Mod); w.Write(r.Cor.r); w.Write(r.Cor.g); w.Write(r.Cor.b); w.Write(r.Cor.a);
            }
            string pasta = Path.Combine(Planta.PastaEstado, "backups-terreno");
            Directory.CreateDirectory(pasta);
            // The UTC timestamp plus a GUID keeps repeated resets from overwriting each other.
            string arquivo = Path.Combine(pasta, "reset-" + Rede.IdMundo() + "-"
                + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N") + ".bin");
            File.WriteAllBytes(arquivo, w.GetArray());
            return arquivo;
        }
        /// <summary>
        /// The backup is written before any mutation. The old modifiers are destroyed only after
        /// the cleared terrain has been saved. Returns the number of touched items, so 120 heights,
        /// 80 paints and 2 modifiers give 202.
        /// </summary>
        internal static int AplicarReset(PlanoReset p)
        {
            if (!ConferirReset(p)) throw new InvalidOperationException("O terreno mudou durante a autorização.");
            string backup = BackupReset(p);
            try
            {
                // Clearing the modified flag together with the level and smoothing deltas returns
                // a vertex to generated terrain.
                foreach (AlturaReset r in p.Alturas)
                {
                    ((bool[])fModAlt.GetValue(r.V.TC))[r.V.I] = false;
                    ((float[])fNivel.GetValue(r.V.TC))[r.V.I] = 0f;
                    ((float[])fSuave.GetValue(r.V.TC))[r.V.I] = 0f;
                }
                foreach (PinturaReset r in p.Pinturas)
                {
                    ((bool[])fModPint.GetValue(r.V.TC))[r.V.I] = false;
                    ((Color[])fPintura.GetValue(r.V.TC))[r.V.I] = Color.clear;
                }
                Salvar(p.Compiladores);
            }
            catch (Exception etapaJaExecutada)
            {
                foreach (AlturaReset r in p.Alturas)
                {
                    ((bool[])fModAlt.GetValue(r.V.TC))[r.V.I] = r.Mod;
                    ((float[])fNivel.GetValue(r.V.TC))[r.V.I] = r.Nivel;
                    ((float[])fSuave.GetValue(r.V.TC))[r.V.I] = r.Suave;
                }
                foreach (PinturaReset r in p.Pinturas)
                {
                    ((bool[])fModPint.GetValue(r.V.TC))[r.V.I] = r.Mod;
                    ((Color[])fPintura.GetValue(r.V.TC))[r.V.I] = r.Cor;
                }
                try { Salvar(p.Compiladores); }
                catch (Exception falha) { throw new AggregateException("Falha no reset e ao persistir a restauração; backup preservado.", etapaJaExecutada, falha); }
                throw;
            }
            // Reached only after a successful save, so a failed reset leaves the old modifiers in
            // place.
            foreach (ModReset r in p.Antigos) ZNetScene.instance.Destroy(r.Mod.gameObject);
            try
            { if (ClutterSystem.instance) ClutterSystem.instance.ResetGrass(p.Centro, p.Raio + 2f); }
            catch (Exception falha)
            { Plugin.Log.LogWarning("Terreno restaurado, mas a grama não pôde ser atualizada: " + falha.Message); }
            Terreno.NovoLugar();
            // The cached ground plan no longer matches the terrain and is dropped.
            EsquecerPlano();
            return p.Alturas.Count + p.Pinturas.Count + p.Antigos.Count;
        }
        internal static void EsquecerPlano() { cachePlano = null; }
        /// <summary>
        /// Base level is the current height minus the smoothing delta on a modified vertex. With no
        /// compiler, the terrain is unedited: it returns true with nivel equal to atual. L is
        /// vertices per row, so a width of 64 gives L 65, and x 3, z 2 give i 133.
        /// </summary>
        static bool LerBaseNivel(Heightmap hm, TerrainComp tc, Vector3 p,
            float atual, out float nivel)
        {
            nivel = atual;
            if (!hm) return false;
            if (!tc) return true;
            hm.WorldToVertex(p, out int x, out int z);
            int L = (int)fLargura.GetValue(tc) + 1, i = z * L + x;
            float[] suave = fSuave.GetValue(tc) as float[];
            bool[] mod = fModAlt.GetValue(tc) as bool[];
            if (suave == null || mod == null || x < 0 || z < 0 || x >= L || z >= L
                || i >= suave.Length || i >= mod.Length) return false;
            if (mod[i]) nivel = atual - suave[i];
            return !float.IsNaN(nivel) && !float.IsInfinity(nivel);
        }
        /// <summary>
        /// The key is used directly as world x and z.
        /// </summary>
        static bool LerBaseNivel(Vector2Int k, float atual, out float nivel)
        {
            Vector3 wp = new Vector3(k.x, 0f, k.y);
            Heightmap hm = Heightmap.FindHeightmap(wp);
            return LerBaseNivel(hm, hm ? TerrainComp.FindTerrainCompiler(hm.transform.position) : null,
                wp, atual, out nivel);
        }
        /// <summary>
        /// Like LerBaseNivel: no heightmap means false, and no compiler means the current height is
        /// already the origin.
        /// </summary>
        static bool LerOrigemChao(Vector2Int k, float atual, out float origem)
        {
            origem = atual;
            Vector3 wp = new Vector3(k.x, 0f, k.y);
            Heightmap hm = Heightmap.FindHeightmap(wp);
            if (!hm) return false;
            TerrainComp tc = TerrainComp.FindTerrainCompiler(hm.transform.position);
            if (!tc) return true;
            hm.WorldToVertex(wp, out int x, out int z);
            int L = (int)fLargura.GetValue(tc) + 1;
            if (x < 0 || z < 0 || x >= L || z >= L) return false;
            return LerOrigemComp(new Vertice { hm = hm, tc = tc, i = z * L + x }, wp, out origem);
        }
        /// <summary>
        /// origem starts as the vertex's current height. Once the arrays are confirmed readable at
        /// the index, OrigemTerrainComp.Ler provides the result.
        /// </summary>
        static bool LerOrigemComp(Vertice v, Vector3 p, out float origem)
        {
            v.hm.WorldToVertex(p, out int x, out int z);
            origem = v.hm.GetHeight(x, z);
            bool[] mod = fModAlt.GetValue(v.tc) as bool[];
            float[] niv = fNivel.GetValue(v.tc) as float[];
            float[] suave = fSuave.GetValue(v.tc) as float[];
            if (mod == null || niv == null || suave == null
                || v.i < 0 || v.i >= mod.Length || v.i >= niv.Length || v.i >= suave.Length)
                return false;
            return OrigemTerrainComp.Ler(v.hm, p, out origem);
        }
        /// <summary>
        /// Splits a target into a level delta clamped to ±8 on the origin and a smoothing delta
        /// clamped to ±1 on top. With origem 10, base 15 and alvo 15.4, nivel is 5 and suave 0.4,
        /// so the target is reached exactly. With base 20 and alvo 20.5, nivel clamps to 8 and
        /// suave to 1, leaving 19, so it fails.
        /// </summary>
        static bool DeltasFinais(float natural, float origem, float alvo, float baseDesejada,
            out float nivel, out float suave)
        {
            nivel = Mathf.Clamp(baseDesejada - origem, -8f, 8f);
            float topo = origem + nivel;
            suave = Mathf.Clamp(alvo - topo, -1f, 1f);
            float final = topo + suave;
            return RegraTerraplenagem.DentroDoLimite(alvo, natural)
                && RegraTerraplenagem.DentroDoLimite(alvo, origem)
                && Mathf.Abs(final - alvo) <= 0.001f;
        }
        /// <summary>
        /// Drives the chunked check to completion synchronously. The result stays false if the
        /// callback is never invoked.
        /// </summary>
        static bool MesmaLeitura(PlanoChao plano)
        {
            bool resultado = false;
            IEnumerator enumerador = MesmaLeituraEmPartes(plano, r => resultado = r);
            TrabalhoObra.Terminar(enumerador);
            return resultado;
        }
        /// <summary>
        /// Returns false when there is no heightmap or no base height. Otherwise it returns the
        /// vertex's current height and its base.
        /// </summary>
        static bool LerChao(Vector2Int k, out float atual, out float baseMundo)
        {
            Vector3 wp = new Vector3(k.x, 0f, k.y);
            Heightmap hm = Heightmap.FindHeightmap(wp);
            atual = baseMundo = 0f;
            if (!hm || !AlturaBase(hm, wp, out baseMundo)) return false;
            hm.WorldToVertex(wp, out int x, out int z);
            atual = hm.GetHeight(x, z);
            return true;
        }
        /// <summary>
        /// Builds the interval of allowed heights from every read cell. Type 0 cells cap it at
        /// min(natural, origem) − Base + 8, and every cell floors it at max(natural, origem) − Base
        /// − 8. Returns false when nothing was read, the interval is empty, or y already fits.
        /// </summary>
        internal static bool AlturaNoLimite(float y, out float ajustada)
        {
            ajustada = y;
            float maximo = float.MaxValue, minimo = float.MinValue;
            int lidos = 0;
            foreach (Terreno.Celula c in Terreno.Celulas)
            {
                if (!c.Lida) continue;
                // The cell's world position is snapped to its terrain vertex before reading.
                Vector2Int v = new Vector2Int(
                    RegraTerraplenagem.Vertice(c.W.x), RegraTerraplenagem.Vertice(c.W.z));
                if (!LerChao(v, out float atual, out float natural)
                    || !LerOrigemChao(v, atual, out float origem)) continue;
                lidos++;
                if (c.Tipo == 0) maximo = Mathf.Min(maximo,
                    Mathf.Min(natural, origem) - c.Base + 8f);
                minimo = Mathf.Max(minimo, Mathf.Max(natural, origem) - c.Base - 8f);
            }
            if (lidos == 0 || minimo > maximo) return false;
            // The clamp keeps 0.01 inside the bound and rounds inward to hundredths. A maximum of
            // 3.456 yields 3.44.
            if (y > maximo) ajustada = Mathf.Floor((maximo - .01f) * 100f) / 100f;
            else if (y < minimo) ajustada = Mathf.Ceil((minimo + .01f) * 100f) / 100f;
            return ajustada != y;
        }
    }
}
