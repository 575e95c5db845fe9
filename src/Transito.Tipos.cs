/*
 * Holds the record types and terrain helpers for the partial class Transito. GramarEmVolta and
 * CapinarPontos call TerrainComp's DoOperation through reflection, with paint-only square
 * operations, and then ask ClutterSystem to regrow the grass so the change shows at once.
 * GramarEmVolta resets paint around placed pieces and CapinarPontos paints dirt at given points.
 * The reset and plan classes carry per-vertex height and paint state. MesmaLeituraEmPartes
 * re-reads the ground over several frames to confirm it still matches a PlanoChao. NomeDaMudanca
 * takes a typed name and starts Iniciar.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Architect
{
    internal static partial class Transito
    {
        internal sealed class ModReset
        {
            internal TerrainModifier Mod;
            internal Vector3 Pos;
            internal float Raio;
        }

        /// <summary>
        /// Gathers height and paint records, older modifiers and touched compilers around Centro
        /// and Raio; Compiladores is a set, so each TerrainComp appears once, and Mapas pairs each
        /// Heightmap with its compiler.
        /// </summary>
        internal sealed class PlanoReset
        {
            internal Vector3 Centro;
            internal float Raio;
            internal readonly List<AlturaReset> Alturas = new List<AlturaReset>();
            internal readonly List<PinturaReset> Pinturas = new List<PinturaReset>();
            internal readonly List<ModReset> Antigos = new List<ModReset>();
            internal readonly HashSet<TerrainComp> Compiladores = new HashSet<TerrainComp>();
            internal readonly Dictionary<Heightmap, TerrainComp> Mapas = new Dictionary<Heightmap, TerrainComp>();
        }

        /// <summary>
        /// Identifies one vertex by its compiler, its heightmap and an index I.
        /// </summary>
        internal sealed class VerticeReset
        {
            internal TerrainComp TC;
            internal Heightmap HM;
            internal int I;
        }

        internal sealed class AlturaReset
        {
            internal VerticeReset V;
            internal bool Mod;
            internal float Nivel;
            internal float Suave;
        }

        internal sealed class PinturaReset
        {
            internal VerticeReset V;
            internal bool Mod;
            internal Color Cor;
        }

        // Lavoura e pavimento não são só aparência: o vegetador os lê e recusa a brotar onde estão.
        // Tocar dessas células é jogar fora a terra que a pessoa fez.
        private static bool CultivadoOuPavimentado(Vector3 p)
        {
            // Without a heightmap or compiler the point counts as unprotected, and GramarEmVolta
            // then skips it anyway when no compiler is found.
            Heightmap hm = Heightmap.FindHeightmap(p);
            if (hm == null) return false;
            TerrainComp tc = TerrainComp.FindTerrainCompiler(hm.transform.position);
            if (tc == null) return false;
            // The mask arrays are read as rows of m_width + 1 entries; with a width of 64 the
            // vertex (3, 2) sits at index 2 * 65 + 3 = 133.
            int larg = (int)fLarguraG.GetValue(tc) + 1;
            hm.WorldToVertexMask(p, out int mx, out int my);
            var mod = fPintou.GetValue(tc) as bool[];
            var pintura = fPinturaG.GetValue(tc) as Color[];
            // Missing arrays or mask coordinates outside the row count as not cultivated.
            if (mod == null || pintura == null || mx < 0 || my < 0 || mx >= larg || my >= larg) return false;
            int i = my * larg + mx;
            // A vertex whose paint was never modified is never protected, whatever colour the
            // array holds.
            if (!mod[i]) return false;
            // Either the green or the blue channel above 0.5 marks the cell; (0.2, 0.7, 0) passes,
            // while (0.9, 0.3, 0.4) does not.
            return pintura[i].g > 0.5f || pintura[i].b > 0.5f;
        }

        // Devolve a pintura original ao chão em volta das peças, fora das células delas,
        // para o vegetador voltar a semear a grama ali.
        internal static int GramarEmVolta(List<Peca> pecas, float terreo)
        {
            HashSet<Vector2Int> celulas = PontosRentes(pecas, terreo);
            if (celulas.Count == 0) return 0;

            int minX = int.MaxValue, maxX = int.MinValue, minZ = int.MaxValue, maxZ = int.MinValue;
            foreach (Vector2Int c in celulas)
            {
                minX = Math.Min(minX, c.x); maxX = Math.Max(maxX, c.x);
                minZ = Math.Min(minZ, c.y); maxZ = Math.Max(maxZ, c.y);
            }
            // MargemGrama is doubled to turn world units into half-unit cells; a margin of 1.2
            // gives ceil(2.4) = 3 cells on each side.
            int margem = Mathf.CeilToInt(MargemGrama * 2f);

            // Without DoOperation nothing is touched and 0 is returned.
            MethodInfo doOp = AccessTools.Method(typeof(TerrainComp), "DoOperation");
            if (doOp == null) return 0;
            int tocados = 0;

            // The Reset member is looked up by name; Enum.Parse throws if the enum lacks it.
            TerrainModifier.PaintType limpar = (TerrainModifier.PaintType)Enum.Parse(typeof(TerrainModifier.PaintType), "Reset");
            for (int x = minX - margem; x <= maxX + margem; x++)
                for (int z = minZ - margem; z <= maxZ + margem; z++)
                {
                    Vector2Int c = new Vector2Int(x, z);
                    // As células das próprias peças ficam como estão.
                    if (celulas.Contains(c)) continue;

                    Vector3 p = new Vector3(x / 2f, 0f, z / 2f);
                    // Lavoura e pavimento não são apagados.
                    if (CultivadoOuPavimentado(p)) continue;
                    // Height falls back to 0 when ZoneSystem is absent or finds no ground.
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out float chao)) p.y = chao;
                    TerrainComp tc = TerrainComp.FindTerrainCompiler(p);
                    if (tc == null) continue;
                    ZNetView zv = tc.GetComponent<ZNetView>();
                    // Takes ownership of the compiler's network object when another peer holds it,
                    // before changing the terrain.
                    if (zv != null && zv.IsValid() && !zv.IsOwner()) zv.ClaimOwnership();

                    // Paint only: no levelling, raising or smoothing, a square shape, the Reset
                    // paint with radius 0.3, and no height check.
                    TerrainOp.Settings op = new TerrainOp.Settings();
                    op.m_level = false;
                    op.m_raise = false;
                    op.m_smooth = false;
                    op.m_square = true;
                    op.m_paintCleared = true;
                    op.m_paintType = limpar;
                    op.m_paintRadius = 0.3f;
                    op.m_paintHeightCheck = false;
                    doOp.Invoke(tc, new object[] { p, Vector3.zero, op });
                    // Counts operations issued, not vertices actually changed.
                    tocados++;
                }

            // O capim já plantado só muda quando o vegetador volta à área; ressemeia as
            // instâncias perto daqui para o chão novo aparecer na hora.
            if (tocados > 0 && ClutterSystem.instance != null)
            {
                // Dividing the cell span by 4 gives half the world span; cells 0..20 give a centre
                // at world x 5 and a radius of 5 + MargemGrama + 4.
                float raio = Mathf.Max(maxX - minX, maxZ - minZ) / 4f + MargemGrama + 4f;
                ClutterSystem.instance.ResetGrass(new Vector3((minX + maxX) / 4f, 0f, (minZ + maxZ) / 4f), raio);
            }
            return tocados;
        }

        private static readonly CultureInfo C = CultureInfo.InvariantCulture;
        /// <summary>
        /// These FieldInfos are null when a field is not found; fLarguraG, fPintou and fPinturaG
        /// name the same fields as fLargura, fModPint and fPintura.
        /// </summary>
        private static readonly FieldInfo fLargura = AccessTools.Field(typeof(TerrainComp), "m_width");
        private static readonly FieldInfo fModAlt = AccessTools.Field(typeof(TerrainComp), "m_modifiedHeight");
        private static readonly FieldInfo fNivel = AccessTools.Field(typeof(TerrainComp), "m_levelDelta");
        private static readonly FieldInfo fSuave = AccessTools.Field(typeof(TerrainComp), "m_smoothDelta");
        private static readonly FieldInfo fModPint = AccessTools.Field(typeof(TerrainComp), "m_modifiedPaint");
        private static readonly FieldInfo fPintura = AccessTools.Field(typeof(TerrainComp), "m_paintMask");
        private static readonly FieldInfo fMapa = AccessTools.Field(typeof(TerrainComp), "m_hmap");
        private static readonly MethodInfo mBase = AccessTools.Method(typeof(Heightmap), "GetWorldBaseHeight");
        private static float naturezaQuando = -99f;
        private static readonly FieldInfo fLarguraG = AccessTools.Field(typeof(TerrainComp), "m_width");
        private static readonly FieldInfo fPintou = AccessTools.Field(typeof(TerrainComp), "m_modifiedPaint");
        private static readonly FieldInfo fPinturaG = AccessTools.Field(typeof(TerrainComp), "m_paintMask");

        // Pinta terra nos pontos para tirar o capim e ressemeia a área em volta.
        internal static int CapinarPontos(IEnumerable<Vector2Int> pontos)
        {
            MethodInfo doOp = AccessTools.Method(typeof(TerrainComp), "DoOperation");
            if (doOp == null) return 0;
            int tocados = 0; float sx = 0f, sz = 0f, raio = 0f;
            // The points are copied because they are enumerated twice, and a one-shot sequence
            // would be empty on the radius pass.
            List<Vector2Int> lista = new List<Vector2Int>(pontos);
            foreach (Vector2Int v in lista)
            {
                // Unlike GramarEmVolta, these points are whole world units.
                Vector3 p = new Vector3(v.x, 0f, v.y);
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out float chao)) p.y = chao;
                TerrainComp tc = TerrainComp.FindTerrainCompiler(p);
                if (tc == null) continue;
                ZNetView zv = tc.GetComponent<ZNetView>();
                if (zv != null && zv.IsValid() && !zv.IsOwner()) zv.ClaimOwnership();

                TerrainOp.Settings op = new TerrainOp.Settings();
                op.m_level = false;
                op.m_raise = false;
                op.m_smooth = false;
                op.m_square = true;
                op.m_paintCleared = true;
                op.m_paintType = TerrainModifier.PaintType.Dirt;
                op.m_paintRadius = 0.75f;
                op.m_paintHeightCheck = false;
                doOp.Invoke(tc, new object[] { p, Vector3.zero, op });

                // Only points that found a compiler feed the centre sums.
                tocados++; sx += p.x; sz += p.z;
            }

            if (tocados > 0 && ClutterSystem.instance != null)
            {
                // The centre averages the painted points, while the radius spans every listed
                // point; (0,0) and (4,0) give centre (2,0), radius 2 and a reset radius of 6.
                sx /= tocados; sz /= tocados;
                foreach (Vector2Int v in lista) raio = Mathf.Max(raio, new Vector2(v.x - sx, v.y - sz).magnitude);
                ClutterSystem.instance.ResetGrass(new Vector3(sx, 0f, sz), raio + 4f);
            }
            return tocados;
        }

        /// <summary>
        /// True only for a valid, active object that has Pickable and has none of Piece, Character
        /// or ItemDrop.
        /// </summary>
        private static bool Colhivel(ZNetView nv)
        {
            if (nv == null || !nv.IsValid() || !nv.gameObject.activeInHierarchy) return false;
            GameObject go = nv.gameObject;
            return go.GetComponent<Pickable>() != null
                && go.GetComponent<Piece>() == null
                && go.GetComponent<Character>() == null
                && go.GetComponent<ItemDrop>() == null;
        }

        /// <summary>
        /// Gives the world axis-aligned box of a local box rotated by q and moved to ancora. It
        /// starts as a zero-size box at the rotated centre and takes in all eight corners; bits 0,
        /// 1 and 2 of i pick the sign on x, y and z, so i = 5 is (+x, -y, +z).
        /// </summary>
        private static Bounds Girar(Bounds lb, Quaternion q, Vector3 ancora)
        {
            Bounds caixa = new Bounds(ancora + q * lb.center, Vector3.zero);
            Vector3 ext = lb.extents;
            for (int i = 0; i < 8; i++)
            {
                caixa.Encapsulate(ancora + q * (lb.center + new Vector3(
                    (i & 1) == 0 ? -ext.x : ext.x,
                    (i & 2) == 0 ? -ext.y : ext.y,
                    (i & 4) == 0 ? -ext.z : ext.z)));
            }
            return caixa;
        }

        private sealed class EstadoChao
        {
            internal Vertice V;
            internal bool Mod;
            internal float Nivel;
            internal float Suave;
        }

        /// <summary>
        /// Keeps old and new arrays side by side for the modified flags and the Nivel and Suave
        /// values.
        /// </summary>
        private sealed class CopiaChao
        {
            internal bool[] Mod;
            internal bool[] NovaMod;
            internal float[] Nivel;
            internal float[] NovoNivel;
            internal float[] Suave;
            internal float[] NovoSuave;
        }

        private sealed class Dado
        {
            internal string zdo;
            internal string inv;
        }

        private sealed class Vertice
        {
            internal TerrainComp tc;
            internal Heightmap hm;
            internal int i;
        }

        /// <summary>
        /// Every map is keyed by ground cell; Antes holds the heights read while planning and Alvos
        /// the target heights.
        /// </summary>
        internal sealed class PlanoChao
        {
            internal bool ErroDemorado;

            internal float Largura;

            internal CustoEnxada.Ferramenta Enxada;
            internal readonly Dictionary<Vector2Int, float> Alvos = new Dictionary<Vector2Int, float>();
            internal readonly Dictionary<Vector2Int, float> Antes = new Dictionary<Vector2Int, float>();
            internal readonly Dictionary<Vector2Int, float> BaseAntes = new Dictionary<Vector2Int, float>();
            internal readonly Dictionary<Vector2Int, float> BaseDepois = new Dictionary<Vector2Int, float>();
            internal readonly Dictionary<Vector2Int, float> Origens = new Dictionary<Vector2Int, float>();
            internal readonly Dictionary<Vector2Int, float> Nucleo = new Dictionary<Vector2Int, float>();
            internal readonly Dictionary<Vector2Int, float> Naturais = new Dictionary<Vector2Int, float>();

            internal int UsosElevar;
            internal readonly Dictionary<Vector2Int, float> Referencias = new Dictionary<Vector2Int, float>();
            internal int Pedras;
            internal readonly HashSet<Vector2Int> AreaLimpeza = new HashSet<Vector2Int>();
            internal string Erro;

            /// <summary>
            /// Anything over 0.001 counts as a change, so 10.0005 against 10 does not; a key
            /// missing from either map throws.
            /// </summary>
            internal bool Muda(Vector2Int k) { return Mathf.Abs(Alvos[k] - Antes[k]) > 0.001f; }
        }

        /// <summary>
        /// Coroutine that calls concluir exactly once: false for the first cell with no heightmap
        /// or any differing reading, true after every cell matches, and true at once when Antes is
        /// empty. Height allows 0.001 of drift, but the base and origin readings must be exactly
        /// equal. BaseAntes and Origens must hold every key of Antes.
        /// </summary>
        private static IEnumerator MesmaLeituraEmPartes(PlanoChao plano, Action<bool> concluir)
        {
            foreach (KeyValuePair<Vector2Int, float> caso in plano.Antes)
            {
                // When the frame budget is spent it waits one frame, then checks this same cell.
                if (Orcamento.Acabou()) yield return null;

                Heightmap hm = Heightmap.FindHeightmap(new Vector3(caso.Key.x, 0f, caso.Key.y));
                if (hm == null) { concluir(false); yield break; }
                hm.WorldToVertex(new Vector3(caso.Key.x, 0f, caso.Key.y), out int x, out int z);
                // Confere, célula a célula, que o chão ainda é o que foi lido no plano.
                float atual = hm.GetHeight(x, z);
                if (Mathf.Abs(atual - caso.Value) > 0.001f
                    || !LerBaseNivel(caso.Key, atual, out float leituraBase)
                    || leituraBase != plano.BaseAntes[caso.Key]
                    || !LerOrigemChao(caso.Key, atual, out float leituraOrigem)
                    || leituraOrigem != plano.Origens[caso.Key])
                {
                    concluir(false);
                    yield break;
                }
            }

            concluir(true);
        }

        private static readonly Dictionary<string, HashSet<GameObject>> sumidas = new Dictionary<string, HashSet<GameObject>>();
        private static readonly HashSet<GameObject> protegidas = new HashSet<GameObject>();

        private sealed class Estado
        {
            internal string Arquivo, Token, Fase;
            internal float X, Z, Lx, Lz, Raio, Angulo, ResetX, ResetZ, ResetRaio;
            internal bool Ret;
            internal int Pecas;
            /// <summary>
            /// A rectangle uses X, Z, Lx, Lz and Angulo, and a circle uses only X, Z and Raio.
            /// </summary>
            internal FormaSelecao Forma => Ret
                ? FormaSelecao.Nova(FormaSelecao.Retangulo, X, Z, Lx, Lz, Angulo)
                : FormaSelecao.Nova(FormaSelecao.Circulo, X, Z, Raio, 0f, 0f);
            /// <summary>
            /// For a rectangle this is the length of (Lx, Lz), so 3 and 4 give 5.
            /// </summary>
            internal float Alcance => Ret ? new Vector2(Lx, Lz).magnitude : Raio;
        }

        private sealed class NomeDaMudanca : TextReceiver
        {
            internal Vector3 c;
            internal FormaSelecao forma;
            internal Piece mesa;
            internal int versao;

            /// <summary>
            /// Returning an empty string makes the name field start blank.
            /// </summary>
            public string GetText() { return ""; }

            public void SetText(string valor)
            {
                // Input is dropped when versao no longer equals versaoEscolha, the table is gone
                // or unusable, or any of the listed operations is busy.
                if (versao != versaoEscolha || mesa == null || !BancadaObra.PodeUsar(mesa)
                    || Ocupado || Obra.Ocupada || Desmontar.Ocupada || ConfortoPendente.Ocupada)
                    return;
                string nome;
                try
                {
                    nome = ArquivoCopia.NomeSeguro(valor);
                }
                catch (Exception e)
                {
                    // An invalid name shows the exception message and starts nothing.
                    Plugin.Avisar(e.Message);
                    return;
                }
                nomeMover = nome;
                pelaAgenda = false;
                Iniciar(c, forma);
            }
        }
    }
}
