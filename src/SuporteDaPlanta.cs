/*
 * Predicts whether a blueprint placed at a given anchor and yaw would be held up by the support
 * rules before anything is built, and looks for a nearby height where it would be. Solicitar
 * starts a guarded coroutine, Buscar, that tries candidate heights and runs Calcular on each.
 * Calcular first builds a graph of the blueprint's pieces, or waits for it, then anchors pieces
 * against the world and relaxes support values until they settle. If no free height passes,
 * Aplainar repeats the relaxation against a leveled floor to fill in the warning. All results live
 * in shared static fields, and each request bumps versao so that any older coroutine stops at its
 * next yield.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Splatform;

namespace Architect
{
    internal static class SuporteDaPlanta
    {
        /// <summary>
        /// Blueprint of the latest request; a different blueprint discards the cached graph.
        /// </summary>
        private static BlueprintData atual;
        /// <summary>
        /// Piece graph in the blueprint's local frame, shared by every height tried; null until
        /// PrepararGrafo publishes it.
        /// </summary>
        private static List<No> nos;
        /// <summary>
        /// True while a graph coroutine runs, so Calcular starts only one.
        /// </summary>
        private static bool preparando;
        /// <summary>
        /// Token of the current graph build; bumping it makes a running PrepararGrafo stop without
        /// publishing.
        /// </summary>
        private static int grafoId;
        /// <summary>
        /// True from a request until its result or error is published; Solicitar counts it as
        /// already answering a repeated request.
        /// </summary>
        private static bool ocupado;
        /// <summary>
        /// Request generation; each coroutine keeps its own id and quits once this no longer
        /// matches.
        /// </summary>
        private static int versao;
        /// <summary>
        /// Terrain signature passed to Solicitar; a change forces a new check even at the same
        /// placement.
        /// </summary>
        private static int assinatura;
        /// <summary>
        /// Anchor of the result; Buscar moves it to the fitted height when one is found.
        /// </summary>
        private static Vector3 ancora;
        /// <summary>
        /// Yaw in degrees, compared with Mathf.DeltaAngle so 359 and -1 count as equal.
        /// </summary>
        private static float giro;
        internal static bool Pronto;
        internal static bool Aprovado;
        internal static bool TemEncaixe;
        internal static float AlturaEncaixada;
        /// <summary>
        /// Height as requested, kept apart from ancora so a request at the original height still
        /// matches after a fit.
        /// </summary>
        private static float alturaPedida;
        /// <summary>
        /// Number of checked pieces short of support at the requested height once Buscar finishes.
        /// </summary>
        internal static int SemApoio;
        internal static string Erro;

        /// <summary>
        /// A conferência terminou sem erro, mas há peças com apoio insuficiente: a obra segue com
        /// este aviso. Nulo quando aprovada, ainda calculando ou com erro.
        /// </summary>
        internal static string Aviso => Pronto && Erro == null && !Aprovado ? TextoAviso() : null;

        /// <summary>
        /// A obra sai com aviso (ver Aviso).
        /// </summary>
        internal static bool ComAviso => Aviso != null;

        /// <summary>
        /// O que dizer enquanto a conferência não terminou (ou o erro dela).
        /// </summary>
        internal static string Aguarde => Erro != null ? Resumo : "Conferindo o apoio da obra";

        /// <summary>
        /// Previsão com o chão aplainado pelo preparo do terreno, feita quando a conferência termina
        /// sem aprovação: AprovadoAplainando quando nenhuma peça cai assim; senão CaemMesmoAssim
        /// peças, com os nomes em ListaQueda.
        /// </summary>
        internal static bool AprovadoAplainando;
        internal static int CaemMesmoAssim;
        internal static readonly List<string> ListaQueda = new List<string>();
        // Peças sem apoio na última altura calculada, e na altura pedida.
        private static readonly List<string> semApoioNomes = new List<string>();
        /// <summary>
        /// Replaced by a copy, not cleared, because semApoioNomes is reused by every later
        /// Calcular.
        /// </summary>
        private static List<string> semApoioLinha = new List<string>();

        /// <summary>
        /// With every piece held on a leveled floor, the warning counts the pieces that fail at the
        /// requested height; otherwise it lists those that fail even when leveled.
        /// </summary>
        private static string TextoAviso()
        {
            return AprovadoAplainando
                ? SemApoio + " peças só ficam apoiadas com o chão aplainado (quadrados coloridos): " + Nomes(semApoioLinha)
                : CaemMesmoAssim + " peças podem cair mesmo com o chão aplainado: " + Nomes(ListaQueda);
        }

        // Os três primeiros nomes, e quantos mais.
        private static string Nomes(List<string> l)
        {
            // For five names this gives "a, b, c e mais 2"; an empty list gives an empty string.
            return string.Join(", ", l.GetRange(0, Mathf.Min(3, l.Count)).ToArray()) + (l.Count > 3 ? " e mais " + (l.Count - 3) : "");
        }

        /// <summary>
        /// Drops the blueprint, the graph and every flag; bumping versao and grafoId makes running
        /// coroutines stop and not publish.
        /// </summary>
        internal static void Esquecer()
        {
            versao++;
            grafoId++;
            preparando = false;
            atual = null;
            nos = null;
            ocupado = false;
            TemEncaixe = Aprovado = Pronto = false;
            Erro = null;
        }

        private static Vector3 Abs(Vector3 v)
        {
            return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
        }

        /// <summary>
        /// Reads a private bool field by reflection; a field that is missing reads as false.
        /// </summary>
        private static bool Flag(WearNTear w, string nome)
        {
            FieldInfo f = AccessTools.Field(typeof(WearNTear), nome);
            return f != null && (bool)f.GetValue(w);
        }

        /// <summary>
        /// Only true when every object from t up to, but not including, root is active and root
        /// really is an ancestor of t.
        /// </summary>
        private static bool Ativo(Transform t, Transform root)
        {
            while (t != null && t != root)
            {
                if (!t.gameObject.activeSelf)
                {
                    return false;
                }

                t = t.parent;
            }

            return t == root;
        }

        /// <summary>
        /// Oriented box: c is the center, h the half extents along its own axes, r its rotation.
        /// </summary>
        internal sealed class Caixa
        {
            internal Vector3 c;
            internal Vector3 h;
            internal Quaternion r;

            internal Vector3[] Ax
            {
                // World directions of the box's local x, y and z axes.
                get { return new[] { r * Vector3.right, r * Vector3.up, r * Vector3.forward }; }
            }

            internal Bounds Aabb
            {
                get
                {
                    Vector3[] x = Ax;
                    // Half size of the enclosing axis-aligned box: the sum of each half extent
                    // times the absolute axis components.
                    Vector3 s = Abs(x[0]) * h.x + Abs(x[1]) * h.y + Abs(x[2]) * h.z;
                    return new Bounds(c, s * 2f);
                }
            }

            internal Caixa Expandir()
            {
                // Grows every half extent by 0.15 so boxes that only touch still count as
                // overlapping.
                return new Caixa { c = c, h = h + Vector3.one * 0.15f, r = r };
            }

            internal Vector3 Perto(Vector3 p)
            {
                // Moves p into the box frame and clamps each coordinate to the extents, giving the
                // box point closest to p.
                Vector3 l = Quaternion.Inverse(r) * (p - c);
                return c + r * new Vector3(
                    Mathf.Clamp(l.x, -h.x, h.x),
                    Mathf.Clamp(l.y, -h.y, h.y),
                    Mathf.Clamp(l.z, -h.z, h.z));
            }
        }

        /// <summary>
        /// Support data of one piece type, from its WearNTear and colliders, in the prefab's own
        /// frame.
        /// </summary>
        private sealed class Modelo
        {
            internal float max;
            internal float min;
            internal float hl;
            internal float vl;
            internal bool suporta;
            internal bool confere;
            internal bool comCorreto;
            internal bool estatico;
            internal Vector3 com;
            internal readonly List<Caixa> busca = new List<Caixa>();
            internal readonly List<Caixa> solidas = new List<Caixa>();
        }

        /// <summary>
        /// Direct link from a node to one supporting neighbour, with outro the neighbour index.
        /// </summary>
        private sealed class Elo
        {
            internal int outro;
            internal float direto;
            internal float vertical;
            internal Vector3 v;
        }

        /// <summary>
        /// Two links from opposite sides below a node's center of mass, used together by
        /// SupportRule.Par.
        /// </summary>
        private sealed class Par
        {
            internal int a;
            internal int b;
            internal float ca;
            internal float cb;
        }

        /// <summary>
        /// One blueprint piece placed in the blueprint frame, with its boxes moved there and its
        /// graph links.
        /// </summary>
        private sealed class No
        {
            internal BlueprintPart p;
            internal Modelo m;
            internal Vector3 pos;
            internal Vector3 com;
            internal bool ancora;
            internal readonly List<Caixa> busca = new List<Caixa>();
            internal readonly List<Caixa> solidas = new List<Caixa>();
            internal readonly List<Elo> elos = new List<Elo>();
            internal readonly List<Par> pares = new List<Par>();
        }

        /// <summary>
        /// Spatial grid entry: a solid box and the index of the node it belongs to.
        /// </summary>
        private sealed class Entrada
        {
            internal int no;
            internal Caixa caixa;
        }

        /// <summary>
        /// Cache keyed by piece name, so pieces that share a name share one model.
        /// </summary>
        private static readonly Dictionary<string, Modelo> modelos = new Dictionary<string, Modelo>();

        /// <summary>
        /// Invoked with four out floats, which land in the args array in the order max, min, hl and
        /// vl.
        /// </summary>
        private static readonly MethodInfo propriedades = AccessTools.Method(
            typeof(WearNTear), "GetMaterialProperties");
        /// <summary>
        /// Layers that count as solid contact, both for world queries and for the solid boxes of a
        /// piece.
        /// </summary>
        private static readonly int mascara = LayerMask.GetMask(
            "piece", "Default", "static_solid", "Default_small", "terrain");

        /// <summary>
        /// Builds the support model of a piece type once and caches it by name.
        /// </summary>
        private static Modelo Obter(BlueprintPart p)
        {
            Modelo cached;
            if (modelos.TryGetValue(p.Name, out cached))
            {
                return cached;
            }

            Modelo m = new Modelo();
            WearNTear w = p.Prefab.GetComponent<WearNTear>();
            // A piece without WearNTear is treated as static: it never fails and anchors
            // everything linked to it.
            if (w == null)
            {
                m.estatico = true;
                m.max = 1000000f;
                m.suporta = true;
            }
            else
            {
                object[] args = { 0f, 0f, 0f, 0f };
                propriedades.Invoke(w, args);
                m.max = (float)args[0];
                m.min = (float)args[1];
                m.hl = (float)args[2];
                m.vl = (float)args[3];
                // Throwing here happens before caching, so a later call for the same name tries
                // again.
                if (m.max <= 0f)
                {
                    throw new InvalidOperationException("material sem regra de suporte: " + p.Name);
                }

                m.suporta = Flag(w, "m_supports");
                m.confere = Flag(w, "m_noSupportWear");
                m.comCorreto = Flag(w, "m_forceCorrectCOMCalculation");
                FieldInfo o = AccessTools.Field(typeof(WearNTear), "m_comOffset");
                if (o != null)
                {
                    m.com = (Vector3)o.GetValue(w);
                }
            }

            foreach (Collider c in p.Prefab.GetComponentsInChildren<Collider>(true))
            {
                // Trigger colliders and those under a Rigidbody add no boxes.
                if (c.isTrigger || c.GetComponentInParent<Rigidbody>() != null)
                {
                    continue;
                }

                // Maps the collider's local space into the prefab root's space, so boxes do not
                // depend on where the prefab sits.
                Matrix4x4 raiz = p.Prefab.transform.worldToLocalMatrix * c.transform.localToWorldMatrix;
                Vector3 loc;
                Vector3 exte;
                if (c is BoxCollider bx)
                {
                    loc = bx.center;
                    exte = bx.size * 0.5f;
                }
                else if (c is MeshCollider mc)
                {
                    // A mesh collider without a mesh has no bounds and is skipped.
                    if (mc.sharedMesh == null)
                    {
                        continue;
                    }

                    loc = mc.sharedMesh.bounds.center;
                    exte = mc.sharedMesh.bounds.extents;
                }
                else if (c is SphereCollider sp)
                {
                    // Spheres and capsules are boxed by their radius; a capsule is stretched along
                    // its axis to half its height, but never below the radius.
                    loc = sp.center;
                    exte = Vector3.one * sp.radius;
                }
                else if (c is CapsuleCollider cp)
                {
                    loc = cp.center;
                    exte = Vector3.one * cp.radius;
                    exte[cp.direction] = Mathf.Max(cp.radius, cp.height * 0.5f);
                }
                else
                {
                    continue;
                }

                Caixa k = new Caixa
                {
                    c = raiz.MultiplyPoint3x4(loc),
                    r = raiz.rotation,
                    h = Vector3.Scale(Abs(raiz.lossyScale), exte)
                };
                // Box colliders keep their orientation; other shapes become an axis-aligned box in
                // the prefab frame, which is looser but always encloses the shape.
                if (c is BoxCollider)
                {
                    m.busca.Add(k.Expandir());
                }
                else
                {
                    Bounds aa = k.Aabb;
                    m.busca.Add(new Caixa { c = aa.center, h = aa.extents + Vector3.one * 0.15f, r = Quaternion.identity });
                }

                // Search boxes are taken from every collider, but only enabled, active colliders
                // on masked layers count as solid for other pieces.
                if (c.enabled && Ativo(c.transform, p.Prefab.transform) && ((1 << c.gameObject.layer) & mascara) != 0)
                {
                    m.solidas.Add(k);
                }
            }

            modelos[p.Name] = m;
            return m;
        }

        private static Caixa Trans(Caixa b, Vector3 pos, Quaternion r)
        {
            // Places a box from a local frame at pos and rotation r: the center is rotated then
            // moved, and the rotations compose.
            return new Caixa { c = pos + r * b.c, h = b.h, r = r * b.r };
        }

        // Teste de eixos separadores: os eixos das duas caixas e os produtos vetoriais entre eles.
        internal static bool Sobrepoe(Caixa a, Caixa b)
        {
            // The cheap axis-aligned test rejects most pairs before the fifteen-axis test.
            if (!a.Aabb.Intersects(b.Aabb))
            {
                return false;
            }

            Vector3[] x = a.Ax;
            Vector3[] y = b.Ax;
            Vector3 distancia = b.c - a.c;
            List<Vector3> eixos = new List<Vector3>(x);
            eixos.AddRange(y);
            foreach (Vector3 i in x)
            {
                foreach (Vector3 j in y)
                {
                    eixos.Add(Vector3.Cross(i, j));
                }
            }

            foreach (Vector3 eixo in eixos)
            {
                // Parallel edge axes give a near-zero cross product, which separates nothing and
                // would not normalize.
                if (eixo.sqrMagnitude < 0.000000000001f)
                {
                    continue;
                }

                Vector3 p = eixo.normalized;
                float da = Mathf.Abs(Vector3.Dot(x[0], p)) * a.h.x + Mathf.Abs(Vector3.Dot(x[1], p)) * a.h.y + Mathf.Abs(Vector3.Dot(x[2], p)) * a.h.z;
                float db = Mathf.Abs(Vector3.Dot(y[0], p)) * b.h.x + Mathf.Abs(Vector3.Dot(y[1], p)) * b.h.y + Mathf.Abs(Vector3.Dot(y[2], p)) * b.h.z;
                // On each axis the boxes are apart when the center gap exceeds the sum of both
                // projected radii; one such axis proves there is no overlap.
                if (Mathf.Abs(Vector3.Dot(distancia, p)) > da + db + 0.000001f)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Grid cells of 2 units covering the bounds; x from 1.5 to 4.1 gives floor(0.75)=0 to
        /// floor(2.05)=2, so cells 0, 1 and 2.
        /// </summary>
        private static IEnumerable<Vector3Int> Chaves(Bounds b)
        {
            for (int x = Mathf.FloorToInt(b.min.x / 2f); x <= Mathf.FloorToInt(b.max.x / 2f); x++)
            {
                for (int y = Mathf.FloorToInt(b.min.y / 2f); y <= Mathf.FloorToInt(b.max.y / 2f); y++)
                {
                    for (int z = Mathf.FloorToInt(b.min.z / 2f); z <= Mathf.FloorToInt(b.max.z / 2f); z++)
                    {
                        yield return new Vector3Int(x, y, z);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the link from p to neighbour q touching at ponto, the point of q's solid box
        /// closest to p's center of mass.
        /// </summary>
        private static Elo Contato(No p, No q, int i, Vector3 ponto)
        {
            float dist = Vector3.Distance(p.com, q.com) + 0.1f;
            float alt = Vector3.Distance(p.com, q.pos) + 0.1f;
            // Unless the piece forces exact center-of-mass math, the shorter of the two distances
            // is used, each padded by 0.1.
            if (!p.m.comCorreto && alt < dist)
            {
                dist = alt;
            }

            Vector3 d = ponto - p.com;
            // The coefficient comes from the material's horizontal and vertical loss, the
            // distance, the slope toward the contact and whether it lies below the center.
            float dir = SupportRule.Coefficient(p.m.hl, p.m.vl, dist, d.normalized.y, ponto.y < p.com.y + 0.05f);
            d.y = 0f;
            // vertical is NaN for contacts above the center of mass, which keeps them out of Par
            // pairs; v is the horizontal offset.
            return new Elo
            {
                outro = i,
                direto = dir,
                vertical = ponto.y < p.com.y + 0.05f ? 1f - p.m.vl * dist : float.NaN,
                v = d
            };
        }

        /// <summary>
        /// Tells whether a single piece at pos and rot would touch solid ground: any overlap with a
        /// collider that has no Rigidbody, Piece or WearNTear.
        /// </summary>
        internal static bool ApoioDireto(Piece p, Vector3 pos, Quaternion rot)
        {
            Modelo m = Obter(new BlueprintPart { Name = p.gameObject.name, Prefab = p.gameObject, Piece = p });
            foreach (Caixa original in m.busca)
            {
                Caixa b = Trans(original, pos, rot);
                foreach (Collider c in Physics.OverlapBox(b.c, b.h, b.r, mascara, QueryTriggerInteraction.Ignore))
                {
                    if (c.attachedRigidbody == null
                        && c.GetComponentInParent<Piece>() == null
                        && c.GetComponentInParent<WearNTear>() == null)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        // A prévia nova da mesma peça com a mesma posição e rotação herda o resultado.
        internal static void Solicitar(BlueprintData p, Vector3 a, float rot, int terreno)
        {
            // Close to the old anchor, or to it raised to the requested height, within 0.015, with
            // yaw within 0.01 degrees and a result present or pending, the request is already
            // answered.
            if (atual == p && assinatura == terreno
                && (Vector3.Distance(a, ancora) < 0.015f || Vector3.Distance(a, new Vector3(ancora.x, alturaPedida, ancora.z)) < 0.015f)
                && Mathf.Abs(Mathf.DeltaAngle(rot, giro)) < 0.01f && (Pronto || ocupado))
            {
                return;
            }

            int id = ++versao;
            bool mesmaPlanta = atual == p;
            atual = p;
            ancora = a;
            giro = rot;
            assinatura = terreno;
            TemEncaixe = Aprovado = Pronto = false;
            alturaPedida = a.y;
            Erro = null;
            ocupado = true;
            // The graph is kept for the same blueprint because it lives in the blueprint frame and
            // does not depend on placement.
            if (!mesmaPlanta)
            {
                nos = null;
                grafoId++;
                preparando = false;
            }

            // Protegido turns any exception from the search into Erro, so Pronto is always
            // reached.
            Plugin.Instancia.StartCoroutine(Protegido(Buscar(p, a, rot, id), id));
        }

        internal static bool Confere(BlueprintData p, Vector3 a, float rot)
        {
            // Unlike Solicitar, this compares against the current anchor only, which may be the
            // fitted height.
            return atual == p && Vector3.Distance(a, ancora) < 0.015f && Mathf.Abs(Mathf.DeltaAngle(rot, giro)) < 0.01f;
        }

        /// <summary>
        /// A atualização fica onde a casa já está: pede a conferência do suporte nesse lugar e espera
        /// o resultado (Pronto, Erro, Aviso).
        /// </summary>
        internal static IEnumerator ConferirAtualizacao(BlueprintData p, Vector3 a, float rot)
        {
            // Terrain signature 0; Pronto also turns true on error, so the wait always ends.
            Solicitar(p, a, rot, 0);
            while (!Pronto) yield return null;
        }

        /// <summary>
        /// y always gets AlturaEncaixada, but the result is true only when a fit exists for this
        /// blueprint and yaw and a.y is either the requested or the fitted height.
        /// </summary>
        internal static bool Encaixe(BlueprintData p, Vector3 a, float rot, out float y)
        {
            y = AlturaEncaixada;
            return TemEncaixe && Pronto && atual == p && Mathf.Abs(a.x - ancora.x) < 0.01f && Mathf.Abs(a.z - ancora.z) < 0.01f
                && Mathf.Abs(Mathf.DeltaAngle(rot, giro)) < 0.01f
                && (Mathf.Abs(a.y - alturaPedida) < 0.015f || Mathf.Abs(a.y - y) < 0.015f);
        }

        /// <summary>
        /// Tries the heights from FitRule.Heights in order and stops at the first free one that
        /// passes; the requested height is computed even when not free, for the warning.
        /// </summary>
        private static IEnumerator Buscar(BlueprintData p, Vector3 a, float rot, int id)
        {
            bool achou = false;
            int sem = 0;
            string erro;
            foreach (float nivel in FitRule.Heights(a.y))
            {
                bool livre = Terrain.FreeHeight(nivel, out erro);
                bool linha = Mathf.Abs(nivel - a.y) < 0.001f;
                // Heights that are neither free nor the requested one are skipped.
                if (!livre && !linha)
                {
                    continue;
                }

                Vector3 cand = new Vector3(a.x, nivel, a.z);
                IEnumerator calculo = Calcular(p, cand, rot, id);
                while (calculo.MoveNext())
                {
                    yield return calculo.Current;
                    // Checked after each step so a newer request stops this one at once.
                    if (id != versao)
                    {
                        yield break;
                    }
                }

                if (id != versao)
                {
                    yield break;
                }

                // Calcular publishes its verdict into shared fields; it is read here and hidden
                // again so nobody takes one height's result as final.
                bool ap = Aprovado;
                int falta = SemApoio;
                Aprovado = Pronto = false;
                ocupado = true;
                if (linha)
                {
                    // Only the requested height decides the final Aprovado and SemApoio.
                    achou = ap;
                    sem = falta;
                    semApoioLinha = new List<string>(semApoioNomes);
                }

                // The first free height with full support wins and becomes the anchor and the fit.
                if (livre && ap)
                {
                    ancora = cand;
                    AlturaEncaixada = nivel;
                    TemEncaixe = true;
                    Aprovado = Pronto = true;
                    ocupado = false;
                    yield break;
                }
            }

            // Sem altura aprovada, a previsão com o chão aplainado completa o aviso.
            IEnumerator plano = Aplainar(id);
            // Aplainar fills ListaQueda, CaemMesmoAssim and AprovadoAplainando for the warning.
            while (plano.MoveNext())
            {
                yield return plano.Current;
                if (id != versao)
                {
                    yield break;
                }
            }

            if (id == versao)
            {
                // With no fit the anchor returns to the request; if the requested height was never
                // tried, achou stays false and sem stays 0.
                ancora = a;
                SemApoio = sem;
                Aprovado = achou;
                TemEncaixe = false;
                Pronto = true;
                ocupado = false;
            }
        }

        /// <summary>
        /// Runs the search step by step inside try and catch, since a yield cannot sit in a try
        /// with a catch, and passes each yielded value on.
        /// </summary>
        private static IEnumerator Protegido(IEnumerator calculo, int id)
        {
            while (true)
            {
                bool seguir = false;
                string erro = null;
                try
                {
                    seguir = calculo.MoveNext();
                }
                catch (Exception e)
                {
                    erro = e.GetBaseException().Message;
                }

                if (erro != null)
                {
                    // An error from an outdated request is dropped so it cannot overwrite a newer
                    // result.
                    if (id == versao)
                    {
                        Erro = erro;
                        // Pronto is set with the error so waiters such as ConferirAtualizacao
                        // stop.
                        Pronto = true;
                        Aprovado = false;
                        ocupado = false;
                        Plugin.Log.LogWarning("previsao de suporte: " + erro);
                    }

                    yield break;
                }

                if (!seguir)
                {
                    yield break;
                }

                yield return calculo.Current;
            }
        }

        /// <summary>
        /// Same guard for the graph build, keyed by grafoId; the error reaches Calcular's wait
        /// loop, which throws it on.
        /// </summary>
        private static IEnumerator GrafoProtegido(IEnumerator calculo, int token)
        {
            while (true)
            {
                bool seguir = false;
                string erro = null;
                try
                {
                    seguir = calculo.MoveNext();
                }
                catch (Exception e)
                {
                    erro = e.GetBaseException().Message;
                }

                if (erro != null)
                {
                    if (token == grafoId)
                    {
                        Erro = erro;
                        // Clearing preparando lets a later Calcular start a new build.
                        preparando = false;
                    }

                    yield break;
                }

                if (!seguir)
                {
                    yield break;
                }

                yield return calculo.Current;
            }
        }

        /// <summary>
        /// Builds the graph in the blueprint frame: nodes with moved boxes, a 2-unit grid of solid
        /// boxes, then the links and pairs of each node.
        /// </summary>
        private static IEnumerator PrepararGrafo(BlueprintData p, int token)
        {
            List<No> tmp = new List<No>();
            int feitos = 0;
            foreach (BlueprintPart q in p.Pieces)
            {
                Modelo m = Obter(q);
                // The center of mass is the piece position plus its rotated model offset.
                No n = new No
                {
                    p = q,
                    m = m,
                    pos = q.Local,
                    com = q.Local + q.LocationRot * m.com
                };
                foreach (Caixa c in m.busca)
                {
                    n.busca.Add(Trans(c, q.Local, q.LocationRot));
                }

                foreach (Caixa c in m.solidas)
                {
                    n.solidas.Add(Trans(c, q.Local, q.LocationRot));
                }

                tmp.Add(n);
                // Yields every 60 pieces and stops if the graph was discarded meanwhile.
                if (++feitos % 60 == 0)
                {
                    yield return null;
                    if (token != grafoId)
                    {
                        yield break;
                    }
                }
            }

            // Each solid box goes into every cell its axis-aligned bounds cover, so a box can sit
            // in several cells.
            Dictionary<Vector3Int, List<Entrada>> grade = new Dictionary<Vector3Int, List<Entrada>>();
            for (int i = 0; i < tmp.Count; i++)
            {
                foreach (Caixa c in tmp[i].solidas)
                {
                    foreach (Vector3Int k in Chaves(c.Aabb))
                    {
                        List<Entrada> l;
                        if (!grade.TryGetValue(k, out l))
                        {
                            l = new List<Entrada>();
                            grade[k] = l;
                        }

                        l.Add(new Entrada { no = i, caixa = c });
                    }
                }
            }

            for (int i = 0; i < tmp.Count; i++)
            {
                No n = tmp[i];
                foreach (Caixa c in n.busca)
                {
                    // One box can be met in several cells; vistos counts it once per search box,
                    // but another search box of the same node can link it again.
                    HashSet<Caixa> vistos = new HashSet<Caixa>();
                    foreach (Vector3Int k in Chaves(c.Aabb))
                    {
                        List<Entrada> l;
                        if (!grade.TryGetValue(k, out l))
                        {
                            continue;
                        }

                        foreach (Entrada e in l)
                        {
                            // Only other pieces whose model supports are linked, and only where
                            // the boxes really overlap.
                            if (e.no == i || !vistos.Add(e.caixa) || !tmp[e.no].m.suporta || !Sobrepoe(c, e.caixa))
                            {
                                continue;
                            }

                            n.elos.Add(Contato(n, tmp[e.no], e.no, e.caixa.Perto(n.com)));
                        }
                    }
                }

                // Pairs two contacts below the center of mass whose horizontal directions are at
                // least 100 degrees apart, so the piece rests on both sides.
                for (int a = 0; a < n.elos.Count; a++)
                {
                    Elo e = n.elos[a];
                    if (float.IsNaN(e.vertical))
                    {
                        continue;
                    }

                    for (int b = a + 1; b < n.elos.Count; b++)
                    {
                        Elo f = n.elos[b];
                        if (!float.IsNaN(f.vertical) && Vector3.Angle(e.v, f.v) >= 100f)
                        {
                            n.pares.Add(new Par { a = e.outro, b = f.outro, ca = e.vertical, cb = f.vertical });
                        }
                    }
                }

                // Yields every 30 nodes during the link pass.
                if (i % 30 == 0)
                {
                    yield return null;
                    if (token != grafoId)
                    {
                        yield break;
                    }
                }
            }

            // Only a build that is still current publishes its graph and ends preparando.
            if (token == grafoId)
            {
                nos = tmp;
            }

            if (token == grafoId)
            {
                preparando = false;
            }
        }

        /// <summary>
        /// Computes support at one candidate anchor and sets SemApoio, semApoioNomes, Aprovado and
        /// Pronto.
        /// </summary>
        private static IEnumerator Calcular(BlueprintData p, Vector3 a, float rot, int id)
        {
            List<No> tmp = nos;
            if (tmp == null)
            {
                // Starts one build and waits; a build error surfaces here as an exception for
                // Protegido.
                if (!preparando)
                {
                    preparando = true;
                    Plugin.Instancia.StartCoroutine(GrafoProtegido(PrepararGrafo(p, grafoId), grafoId));
                }

                while (nos == null)
                {
                    yield return null;
                    if (id != versao)
                    {
                        yield break;
                    }

                    if (Erro != null)
                    {
                        throw new InvalidOperationException(Erro);
                    }
                }

                tmp = nos;
            }

            Quaternion q = Quaternion.Euler(0f, rot, 0f);
            float[] atual = new float[tmp.Count];
            float[] proximo = new float[tmp.Count];
            for (int i = 0; i < tmp.Count; i++)
            {
                No p2 = tmp[i];
                // Shared node state: each call resets and recomputes which nodes are anchored at
                // this anchor.
                p2.ancora = p2.m.estatico;
                foreach (Caixa original in p2.busca)
                {
                    Caixa b = Trans(original, a, q);
                    // Each search box is moved to world space at the candidate anchor and yaw and
                    // tested against the world.
                    foreach (Collider c in Physics.OverlapBox(b.c, b.h, b.r, mascara, QueryTriggerInteraction.Ignore))
                    {
                        if (c.attachedRigidbody != null)
                        {
                            continue;
                        }

                        Piece terreno = c.GetComponentInParent<Piece>();
                        if (terreno != null)
                        {
                            // World pieces whose position, seen in the blueprint frame, falls
                            // inside the blueprint's x and z bounds plus 0.5 are ignored.
                            Vector3 rel = Quaternion.Inverse(q) * (terreno.transform.position - a);
                            Bounds tot = p.Total;
                            if (rel.x > tot.min.x - 0.5f && rel.x < tot.max.x + 0.5f
                                && rel.z > tot.min.z - 0.5f && rel.z < tot.max.z + 0.5f)
                            {
                                continue;
                            }
                        }

                        // Only a collider without WearNTear above it anchors, so existing
                        // buildings outside the footprint do not count as ground.
                        if (c.GetComponentInParent<WearNTear>() == null)
                        {
                            p2.ancora = true;
                        }
                    }
                }

                // Every node starts at its maximum and the sweeps lower it to a stable value.
                atual[i] = p2.m.max;
                if (i % 40 == 0)
                {
                    yield return null;
                    if (id != versao)
                    {
                        yield break;
                    }
                }
            }

            bool conv = false;
            for (int passo = 0; passo < 1800; passo++)
            {
                // Double buffering: each sweep reads atual only, then the arrays are swapped.
                float dif = Varrer(tmp, atual, proximo, i => tmp[i].ancora);
                float[] troca = atual;
                atual = proximo;
                proximo = troca;
                // Converged once no node changes by 0.0001 or more; after 1800 sweeps it counts as
                // failed.
                if (dif < 0.0001f)
                {
                    conv = true;
                    break;
                }

                // Yields every 8 sweeps to spread the work over frames.
                if (passo % 8 == 0)
                {
                    yield return null;
                    if (id != versao)
                    {
                        yield break;
                    }
                }
            }

            if (id != versao)
            {
                yield break;
            }

            if (!conv)
            {
                throw new InvalidOperationException("previsao de suporte nao convergiu");
            }

            SemApoio = 0;
            semApoioNomes.Clear();
            for (int i = 0; i < tmp.Count; i++)
            {
                // Only pieces that wear without support are counted, and only when their settled
                // value is not enough for their minimum.
                if (tmp[i].m.confere && !SupportRule.Sufficient(atual[i], tmp[i].m.min))
                {
                    SemApoio++;
                    semApoioNomes.Add(tmp[i].p.Name);
                }
            }

            Aprovado = SemApoio == 0;
            Pronto = true;
            ocupado = false;
        }

        /// <summary>
        /// One sweep of the relaxation of Calcular and Aplainar: from atual into proximo, each node
        /// takes its anchor value, or the best of its direct links and paired supports, capped at its
        /// own max. Returns the largest change.
        /// </summary>
        private static float Varrer(List<No> tmp, float[] atual, float[] proximo, Func<int, bool> ancora)
        {
            // A non-anchored node with max 100, linked to a node at 1000 by a coefficient of 0.8,
            // gets 800, capped at 100.
            float dif = 0f;
            for (int i = 0; i < tmp.Count; i++)
            {
                No p2 = tmp[i];
                float v = ancora(i) ? p2.m.max : 0f;
                if (!ancora(i))
                {
                    foreach (Elo e in p2.elos)
                    {
                        // A link to a static piece gives full support and ends the link scan;
                        // pairs are still checked after it.
                        if (tmp[e.outro].m.estatico)
                        {
                            v = p2.m.max;
                            break;
                        }

                        v = Mathf.Max(v, e.direto * atual[e.outro]);
                    }

                    foreach (Par s in p2.pares)
                    {
                        v = Mathf.Max(v, SupportRule.Par(atual[s.a], s.ca, atual[s.b], s.cb));
                    }
                }

                proximo[i] = Mathf.Min(v, p2.m.max);
                dif = Mathf.Max(dif, Mathf.Abs(proximo[i] - atual[i]));
            }

            return dif;
        }

        /// <summary>
        /// The same relaxation as Calcular, anchored as the prepared ground would be: static pieces
        /// and every piece whose search box reaches the leveled floor (Terrain.GroundLevel, relative
        /// to the anchor). The graph is local, so this does not depend on the height tried.
        /// </summary>
        private static IEnumerator Aplainar(int id)
        {
            // Results are reset first, so a missing graph leaves no piece listed and
            // AprovadoAplainando false.
            List<No> tmp = nos;
            ListaQueda.Clear();
            CaemMesmoAssim = 0;
            AprovadoAplainando = false;
            if (tmp == null)
            {
                yield break;
            }

            float chao = Terrain.GroundLevel;
            bool[] fixo = new bool[tmp.Count];
            float[] atual = new float[tmp.Count];
            float[] proximo = new float[tmp.Count];
            for (int i = 0; i < tmp.Count; i++)
            {
                fixo[i] = tmp[i].m.estatico;
                foreach (Caixa c in tmp[i].busca)
                {
                    // Boxes are in the blueprint frame, so a box reaching down to GroundLevel
                    // anchors whatever the tried height.
                    if (c.Aabb.min.y <= chao)
                    {
                        fixo[i] = true;
                    }
                }

                // Like Calcular, values start at each maximum.
                atual[i] = tmp[i].m.max;
            }

            bool conv = false;
            for (int passo = 0; passo < 1800; passo++)
            {
                float dif = Varrer(tmp, atual, proximo, i => fixo[i]);
                float[] troca = atual;
                atual = proximo;
                proximo = troca;
                if (dif < 0.0001f)
                {
                    conv = true;
                    break;
                }

                if (passo % 8 == 0)
                {
                    yield return null;
                    if (id != versao)
                    {
                        yield break;
                    }
                }
            }

            // Convergence is not checked for a stale request here, since the loop already stops
            // once the id is old.
            if (!conv)
            {
                throw new InvalidOperationException("previsao de suporte nao convergiu");
            }

            for (int i = 0; i < tmp.Count; i++)
            {
                if (tmp[i].m.confere && !SupportRule.Sufficient(atual[i], tmp[i].m.min))
                {
                    ListaQueda.Add(tmp[i].p.Name);
                }
            }

            // AprovadoAplainando means no checked piece fails when every low piece rests on
            // leveled ground.
            CaemMesmoAssim = ListaQueda.Count;
            AprovadoAplainando = CaemMesmoAssim == 0;
        }

        /// <summary>
        /// Text for the current state: the error if there is one, a waiting message before Pronto,
        /// or the verdict with SemApoio.
        /// </summary>
        internal static string Resumo
        {
            get
            {
                if (Erro != null)
                {
                    return "suporte: " + Erro;
                }

                if (!Pronto)
                {
                    return "ajustando altura pelos apoios";
                }

                return Aprovado ? "apoio suficiente pelas regras de suporte" : "apoio insuficiente em " + SemApoio + " pecas";
            }
        }
    }
}
