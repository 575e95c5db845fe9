/*
 * Swaps the visible geometry of some pieces for mesh-only copies of another prefab, while the
 * piece keeps its own components and behaviour. MesaEm and BauEm pick a donor prefab, a scale and
 * a display name, then Aplicar attaches a VisualDaObra, copies the donor's meshes into each
 * wear-state object through Copiar, and hides the originals only if something was copied. Each
 * applied component is kept in a static list so RestaurarTudo can undo them all. BauNormal undoes
 * a single piece.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Architect;

internal static class MobiliaDaObra {
  internal const string Mesa = "Mesa de planejamento";
  private static readonly List<VisualDaObra> visuais = new();
  /// <summary>
  /// Reflection handles to the wear-state GameObjects of WearNTear. If a field is not found, Estado
  /// returns null for it and that state is skipped.
  /// </summary>
  private static readonly FieldInfo novo = AccessTools.Field(typeof(WearNTear), "m_new");
  private static readonly FieldInfo gasto = AccessTools.Field(typeof(WearNTear), "m_worn");
  private static readonly FieldInfo quebrado = AccessTools.Field(typeof(WearNTear), "m_broken");

  internal static void MesaEm(Piece p) {
    if (BuildBench.Eh(p)) { BuildBenchModel.Apply(p); return; }
    // For a dismantle request the workbench keeps its own geometry at unit scale, and otherwise it
    // takes the cartography table scaled to 0.65 × 1 × 0.5.
    if (p == null || Utils.GetPrefabName(p.gameObject) != "piece_workbench") return;
    if (BenchRequest.IsDismantle(p))
      Aplicar(p, "piece_workbench", Vector3.one, "Mesa de desconstrução");
    else
      Aplicar(p, "piece_cartographytable", new(0.65f, 1f, 0.5f), Mesa);
  }

  internal static void BauEm(Container c) {
    if (c == null || !BauDaObra.Eh(c)) return;
    Piece p = c.GetComponentInParent<Piece>();
    if (p == null) return;
    string prefab = Utils.GetPrefabName(p.gameObject);
    if (prefab != "architect_bau") return;
    Aplicar(p, "dvergrprops_crate", new(1.55f, 0.75f, 0.7f), "Caixote da obra");
  }

  internal static void BauNormal(Container c) {
    Piece p = c == null ? null : c.GetComponentInParent<Piece>();
    if (p == null || Utils.GetPrefabName(p.gameObject) != "piece_chest_wood") return;
    var visual = p.GetComponent<VisualDaObra>();
    if (visual == null) return;
    // Restaurar has to come first, because VisualDaObra has no OnDestroy, so destroying it alone
    // would leave the copies in place and the originals hidden.
    visual.Restaurar();
    UnityEngine.Object.Destroy(visual);
  }

  static GameObject Estado(WearNTear w, FieldInfo f)
    => w != null && f != null ? f.GetValue(w) as GameObject : null;

  static void Aplicar(Piece p, string doador, Vector3 escala, string nome) {
    // Idempotência: uma peça que já recebeu o visual não é processada de novo.
    if (p.GetComponent<VisualDaObra>() != null || ZNetScene.instance == null) return;
    GameObject fonte = ZNetScene.instance.GetPrefab(doador);
    if (fonte == null) return;
    var v = p.gameObject.AddComponent<VisualDaObra>();
    // Guardar runs before any copy exists, so its renderer snapshot holds only the piece's own
    // renderers. If the copies were in it, OcultarOriginais would hide them too.
    v.Guardar(p);
    var of = p.GetComponent<WearNTear>();
    var dw = fonte.GetComponent<WearNTear>();
    // Copia cada estado físico (novo, gasto, quebrado) para o estado correspondente da peça.
    var tarefas = new HashSet<GameObject>();
    var estados = new[] { novo, gasto, quebrado };
    int copiados = 0;
    foreach (var campo in estados) {
      var o = Estado(of, campo);
      // The HashSet drops a state object that several fields share, so its geometry is copied only
      // once.
      if (o == null || !tarefas.Add(o)) continue;
      // Falls back from the donor's matching state to its new state and then to the donor root.
      // For example, a donor with no broken state lends its new-state meshes to the piece's broken
      // object.
      var d = Estado(dw, campo) ?? Estado(dw, novo) ?? fonte;
      copiados += Copiar(fonte, d.transform, p.transform, o.transform, escala, v);
    }
    // When the piece has no wear-state objects at all, the copy goes straight under the piece
    // root.
    if (tarefas.Count == 0)
      copiados += Copiar(fonte, (Estado(dw, novo) ?? fonte).transform, p.transform, p.transform, escala, v);
    // If nothing was copied, the originals have not been hidden yet. The component is removed and
    // is never added to visuais.
    if (copiados == 0) { v.Restaurar(); UnityEngine.Object.Destroy(v); return; }
    v.OcultarOriginais();
    p.m_name = nome;
    p.m_description = nome == Mesa ? "Posto de planejamento do Architect. Conserva os requisitos e a funcao da bancada de madeira." : "Materiais da obra em pilhas normais; os baus vinculados proximos tambem entram na contagem.";
    visuais.Add(v);
  }

  /// <summary>
  /// Walks up from t and returns false at the first node with activeSelf off. It returns true only
  /// when it reaches limite, whose own flag is not checked, and false if t is not below limite.
  /// </summary>
  static bool AtivoAte(Transform t, Transform limite) {
    for (; t != null && t != limite; t = t.parent)
      if (!t.gameObject.activeSelf) return false;
    return t == limite;
  }

  // Copia apenas a geometria do doador, sem física, colliders ou triggers.
  static int Copiar(GameObject fonte, Transform estado, Transform alvo, Transform estadoAlvo,
                    Vector3 escala, VisualDaObra v) {
    // Renderers que só aparecem em LOD1+ ficam de fora; os do LOD0 são copiados.
    var lod0 = new HashSet<Renderer>();
    var extra = new HashSet<Renderer>();
    foreach (var grupo in fonte.GetComponentsInChildren<LODGroup>(true)) {
      LOD[] níveis = grupo.GetLODs();
      for (int i = 0; i < níveis.Length; i++) foreach (var r in níveis[i].renderers)
        if (r != null) (i == 0 ? lod0 : extra).Add(r);
    }
    // The root is parented without keeping world position, so escala applies in the piece's local
    // space.
    var raiz = new GameObject("Architect_Visual");
    raiz.layer = alvo.gameObject.layer;
    raiz.transform.SetParent(alvo, false);
    raiz.transform.localScale = escala;
    int n = 0;
    foreach (var origem in estado.GetComponentsInChildren<MeshRenderer>(true)) {
      if (!AtivoAte(origem.transform, estado)) continue;
      // A renderer is dropped only when it appears in some LOD level above 0 and never in LOD0.
      // Renderers outside every LODGroup are kept.
      if (extra.Contains(origem) && !lod0.Contains(origem)) continue;
      var mf = origem.GetComponent<MeshFilter>();
      if (mf == null || mf.sharedMesh == null) continue;
      // Transformação completa no domínio do prefab fonte.
      Matrix4x4 local = fonte.transform.worldToLocalMatrix *
                        origem.transform.localToWorldMatrix;
      var o = new GameObject(origem.gameObject.name);
      o.layer = alvo.gameObject.layer;
      o.transform.SetParent(raiz.transform, false);
      o.transform.localPosition = local.GetColumn(3);
      o.transform.localRotation = local.rotation;
      o.transform.localScale = local.lossyScale;
      o.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
      var mr = o.AddComponent<MeshRenderer>();
      mr.sharedMaterials = origem.sharedMaterials;
      mr.shadowCastingMode = origem.shadowCastingMode;
      mr.receiveShadows = origem.receiveShadows;
      n++;
    }
    if (n == 0) { UnityEngine.Object.Destroy(raiz); return 0; }
    // Re-parented with world position kept, so the copy stays where it was built but now shows and
    // hides along with that wear-state object.
    raiz.transform.SetParent(estadoAlvo, true);
    v.raizes.Add(raiz);
    return n;
  }
  internal static void RestaurarTudo() {
    // The null check skips components that Unity has already destroyed along with their piece.
    foreach (var v in visuais) if (v != null) { v.Restaurar(); UnityEngine.Object.Destroy(v); }
    visuais.Clear();
  }
}

/// <summary>
/// Holds what Aplicar changed on a piece: its renderer and LODGroup enabled flags (parallel arrays
/// by index), its name and description, and the copied roots.
/// </summary>
internal sealed class VisualDaObra : MonoBehaviour {
  private Renderer[] originais;
  private bool[] rendererAtivo;
  private LODGroup[] lods;
  private bool[] lodAtivo;
  internal readonly List<GameObject> raizes = new();
  private Piece peca;
  private string nome, descricao;
  internal void Guardar(Piece p) {
    peca = p;
    nome = p.m_name; descricao = p.m_description;
    originais = p.GetComponentsInChildren<MeshRenderer>(true);
    rendererAtivo = new bool[originais.Length];
    for (int i = 0; i < originais.Length; i++) rendererAtivo[i] = originais[i].enabled;
    lods = p.GetComponentsInChildren<LODGroup>(true);
    lodAtivo = new bool[lods.Length];
    for (int i = 0; i < lods.Length; i++) lodAtivo[i] = lods[i].enabled;
  }
  internal void OcultarOriginais() {
    foreach (var l in lods) if (l != null) l.enabled = false;
    foreach (var r in originais) if (r != null) r.enabled = false;
  }
  internal void Restaurar() {
    // Destroy is deferred to the end of the frame, so SetActive(false) hides the copy at once.
    foreach (var r in raizes) if (r != null) { r.SetActive(false); UnityEngine.Object.Destroy(r); }
    raizes.Clear();
    if (originais != null) for (int i = 0; i < originais.Length; i++)
      if (originais[i] != null) originais[i].enabled = rendererAtivo[i];
    if (lods != null) for (int i = 0; i < lods.Length; i++)
      if (lods[i] != null) lods[i].enabled = lodAtivo[i];
    if (peca != null) { peca.m_name = nome; peca.m_description = descricao; }
  }
}
