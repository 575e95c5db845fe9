/*
 * Gives a workbench or construction chest the look of another prefab by copying that prefab's
 * meshes onto it, and can undo this. Apply saves the piece's renderers, LOD groups, name and
 * description in a BuildVisual component. It copies the donor's meshes into each of the piece's
 * damage-state objects, then hides the originals and renames the piece. BuildVisual.Restore undoes
 * one piece, and RestoreAll undoes every piece recorded in the visuals list.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Architect;

internal static class BuildFurniture {
	/// <summary>
	/// Apply also compares against this name to choose the description.
	/// </summary>
	internal const string Workbench = "Planning table";
	private static readonly List<BuildVisual> visuals = new();
	/// <summary>
	/// WearNTear's private state objects, read through reflection; State returns null when a field
	/// or value is missing.
	/// </summary>
	private static readonly FieldInfo fresh = AccessTools.Field(typeof(WearNTear), "m_new");
	private static readonly FieldInfo spent = AccessTools.Field(typeof(WearNTear), "m_worn");
	private static readonly FieldInfo broken = AccessTools.Field(typeof(WearNTear), "m_broken");

	/// <summary>
	/// Other benches get the donor look only for the piece_workbench prefab. A dismantle request
	/// copies the workbench at unit scale, and otherwise the cartography table is squashed to 0.65
	/// by 1 by 0.5.
	/// </summary>
	internal static void BenchAt(Piece p) {
		if (BuildBench.Eh(p)) { BuildBenchModel.Apply(p); return; }
		if (!p || Utils.GetPrefabName(p.gameObject) != "piece_workbench") return;
		if (BenchRequest.IsDismantle(p)) Apply(p, "piece_workbench", Vector3.one, "Dismantling table");
		else Apply(p, "piece_cartographytable", new(0.65f, 1f, 0.5f), Workbench);
	}

	internal static void ChestAt(Container c) {
		if (!c || !BuildChest.Eh(c)) return;
		var p = c.GetComponentInParent<Piece>(); if (!p) return;
		string n = Utils.GetPrefabName(p.gameObject);
		if (n != "architect_bau") return;
		Apply(p, "dvergrprops_crate", new Vector3(1.55f, .75f, .7f), "Construction crate");
	}

	/// <summary>
	/// Undoes a copied look left on a plain wood chest.
	/// </summary>
	internal static void NormalChest(Container c) {
		var p = c != null ? c.GetComponentInParent<Piece>() : null;
		if (!p || Utils.GetPrefabName(p.gameObject) != "piece_chest_wood") return;
		var v = p.GetComponent<BuildVisual>(); if (v == null) return;
		v.Restore(); Object.Destroy(v);
	}

	private static GameObject State(WearNTear w, FieldInfo f) => w != null && f != null ? f.GetValue(w) as GameObject : null;

	/// <summary>
	/// Does nothing when the piece already has a BuildVisual, or when the scene or donor is
	/// missing. One object shared by two state fields is copied once through the visible set. A
	/// donor state falls back to its fresh state, then to the donor root. With no state objects, a
	/// single copy goes under the piece root, and with nothing copied everything is undone.
	/// </summary>
	private static void Apply(Piece p, string donor, Vector3 scale, string name) {
		if (p.GetComponent<BuildVisual>() != null || ZNetScene.instance == null) return;
		var prefab = ZNetScene.instance.GetPrefab(donor); if (prefab == null) return;
		var v = p.gameObject.AddComponent<BuildVisual>(); v.Store(p);
		var source = p.GetComponent<WearNTear>(); var model = prefab.GetComponent<WearNTear>();
		var visible = new HashSet<GameObject>();
		var states = new[] { fresh, spent, broken };
		int count = 0;
		foreach (var f in states) {
			var state = State(source, f); if (!state || !visible.Add(state)) continue;
			var model_state = State(model, f) ?? State(model, fresh) ?? prefab;
			count += Copy(prefab, model_state.transform, p.transform, state.transform, scale, v);
		}
		if (visible.Count == 0) count += Copy(prefab, (State(model, fresh) ?? prefab).transform, p.transform, p.transform, scale, v);
		if (count == 0) { v.Restore(); Object.Destroy(v); return; }
		v.HideOriginals();
		p.m_name = name;
		p.m_description = name == Workbench
			? "Architect planning post. Keeps the requirements and function of the workbench."
			: "Build materials in normal stacks; linked chests nearby also count.";
		visuals.Add(v);
	}

	/// <summary>
	/// True only if every object from t up to, but not including, limit is active and limit is
	/// actually reached.
	/// </summary>
	private static bool ActiveUntil(Transform t, Transform limit) {
		for (; t != null && t != limit; t = t.parent)
			if (!t.gameObject.activeSelf) return false;
		return t == limit;
	}

	/// <summary>
	/// Renderers that appear only in LOD levels above 0 are skipped, so each mesh is copied once at
	/// full detail. The matrix places each mesh relative to the donor root, and the parent copy
	/// applies the scale.
	/// </summary>
	private static int Copy(GameObject source, Transform state, Transform target, Transform targetState, Vector3 scale, BuildVisual v) {
		var lod0 = new HashSet<Renderer>(); var higher = new HashSet<Renderer>();
		foreach (var group in source.GetComponentsInChildren<LODGroup>(true)) {
			var lods = group.GetLODs();
			for (int l=0; l < lods.Length; l++) foreach (var r in lods[l].renderers) if (r != null) {
				if (l == 0) lod0.Add(r); else higher.Add(r);
			}
		}
		var copy = new GameObject("Architect_Visual"); copy.layer = target.gameObject.layer;
		copy.transform.SetParent(target, false); copy.transform.localScale = scale;
		int n = 0;
		foreach (var renderer in state.GetComponentsInChildren<MeshRenderer>(true)) {
			if (!ActiveUntil(renderer.transform, state) || higher.Contains(renderer) && !lod0.Contains(renderer)) continue;
			var mf = renderer.GetComponent<MeshFilter>(); if (mf == null || mf.sharedMesh == null) continue;
			var m = source.transform.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
			var go = new GameObject(renderer.gameObject.name); go.layer = target.gameObject.layer;
			go.transform.SetParent(copy.transform, false);
			// Column 3 of the matrix is the translation part.
			go.transform.localPosition = m.GetColumn(3); go.transform.localRotation = m.rotation; go.transform.localScale = m.lossyScale;
			go.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
			var r = go.AddComponent<MeshRenderer>(); r.sharedMaterials = renderer.sharedMaterials;
			r.shadowCastingMode = renderer.shadowCastingMode; r.receiveShadows = renderer.receiveShadows; n++;
		}
		if (n == 0) { Object.Destroy(copy); return 0; }
		// Reparenting with world pose kept makes the copy follow the state object's activation
		// without moving it.
		copy.transform.SetParent(targetState, true);
		v.roots.Add(copy);
		return n;
	}

	internal static void RestoreAll() { foreach (var v in visuals) if (v != null) { v.Restore(); Object.Destroy(v); } visuals.Clear(); }
}

internal sealed class BuildVisual : MonoBehaviour {
	internal readonly List<GameObject> roots = new();
	private Renderer[] originals;
	private bool[] activeRenderer;
	private LODGroup[] lods;
	private bool[] lodActive;
	private Piece piece;
	private string name;
	private string description;

	/// <summary>
	/// Must run before any copy is added, so the saved renderers are only the piece's own.
	/// </summary>
	internal void Store(Piece p) {
		piece = p; name = p.m_name; description = p.m_description;
		originals = p.GetComponentsInChildren<MeshRenderer>(true);
		activeRenderer = new bool[originals.Length];
		for (int i=0;i<originals.Length;i++) activeRenderer[i] = originals[i].enabled;
		lods = p.GetComponentsInChildren<LODGroup>(true); lodActive = new bool[lods.Length];
		for (int i=0;i<lods.Length;i++) lodActive[i] = lods[i].enabled;
	}
	internal void HideOriginals() {
		foreach (var l in lods) if (l != null) l.enabled = false;
		foreach (var r in originals) if (r != null) r.enabled = false;
	}
	internal void Restore() {
		// Deactivating first hides copies at once, because Destroy takes effect later in the
		// frame.
		foreach (var r in roots) if (r != null) { r.SetActive(false); Object.Destroy(r); }
		roots.Clear();
		if (originals != null) for (int i=0;i<originals.Length;i++) if (originals[i] != null) originals[i].enabled = activeRenderer[i];
		if (lods != null) for (int i=0;i<lods.Length;i++) if (lods[i] != null) lods[i].enabled = lodActive[i];
		if (piece) { piece.m_name = name; piece.m_description = description; }
	}
}
