/*
 * Lets the player pick a circle or shape of their own pieces and save it as a blueprint file. Open
 * starts an aiming mode in which Update moves the center to the camera's hit point, the wheel
 * changes the radius and Raise refreshes the candidate pieces. Confirming offers copy or move.
 * Copy writes a request into the active bench's ZDO, OpenFromBench reads it back and asks for a
 * name, and the name receiver calls Persist, which checks everything again and calls Save. The
 * static center, radius, selection and piece list are shared by all these steps, and copyVersion
 * marks older name receivers as stale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Architect;

internal static class CopyBlueprint
{
    /// <summary>
    /// The one shape used to draw the area, to test containment and to store the request in the
    /// bench ZDO.
    /// </summary>
    private static readonly ShapeSelection selection = new();
    /// <summary>
    /// The bench whose copy request is being named. CancelFromBench closes the mode only for this
    /// bench.
    /// </summary>
    private static Piece benchCopy;
    internal const string CopyOrMoveQuestion = "Copy or move the build?";
    internal static bool IsActive;
    internal static bool Naming;
    private static float radius = 3f;
    private static string name = "";
    private static string error = "";
    /// <summary>
    /// Close and OpenFromBench both bump this value, so any text receiver stamped with an earlier
    /// value drops its input.
    /// </summary>
    private static int copyVersion;
    private static List<Piece> pieces = [];
    private static Vector3 center;
    /// <summary>
    /// The unscaled time of the next throttled Raise while aiming.
    /// </summary>
    private static float next;
    /// <summary>
    /// Clicks within 0.25 s of this time are ignored, so the input that opened the mode cannot also
    /// confirm it.
    /// </summary>
    private static float opened;

    internal static void CancelFromBench(Piece workbench)
    {
        if (workbench == benchCopy)
            Close();
    }

    internal static bool AdjustingRadius => IsActive && !Naming;

    internal static void Open()
    {
        if (!BuildBench.PrepareSelection())
            return;
        Picker.Forget();
        // Copying is refused while a build, dismantle or transit is in progress, because those
        // change the pieces being selected.
        if (Build.Busy || Dismantle.IsActive || Transit.IsBusy)
        {
            Plugin.Avisar("finish the build or dismantling before copying");
            return;
        }
        if (Player.m_localPlayer == null)
        {
            Plugin.Avisar("enter a world to copy a build");
            return;
        }
        Selector.Close();
        BuildPanel.Close();
        radius = 3f;
        IsActive = true;
        Naming = false;
        error = "";
        pieces.Clear();
        opened = Time.unscaledTime;
        center = Player.m_localPlayer.transform.position;
        Build.HideForCopy();
        Plugin.Dizer("COPY: aim at the center, adjust the radius with the wheel and click to check and save");
    }

    internal static void Close()
    {
        // Bumped first so that a name dialog still on screen can no longer trigger a save.
        copyVersion++;
        if (Naming)
        {
            ZNetView pendingView = benchCopy != null ? benchCopy.GetComponent<ZNetView>() : null;
            // The request is cleared only when this client owns the bench ZDO and the request is
            // still a copy, so other request types are left alone.
            if (pendingView != null && pendingView.IsValid() && pendingView.IsOwner() && pendingView.GetZDO().GetString("architect_pedido_tipo", "") == "copiar")
                pendingView.GetZDO().Set("architect_pedido_tipo", "");
        }
        if (Naming && TextInput.instance != null && TextInput.IsVisible())
            TextInput.instance.Hide();
        benchCopy = null;
        IsActive = Naming = false;
        pieces.Clear();
        Ring.Hide();
        ZCursor.Hide();
    }

    /// <summary>
    /// A piece qualifies only if it is player-placed, passes Owner.BlueprintPart, is not under a
    /// Rigidbody, is not a ship or cart and is not flagged architect_obra. It must also fall inside
    /// the shape by its x and z.
    /// </summary>
    private static bool Can(Piece piece)
    {
        if (piece == null || !piece.IsPlacedByPlayer() || !Owner.BlueprintPart(piece))
            return false;
        if (piece.GetComponentInParent<Rigidbody>() != null)
            return false;
        if (piece.GetComponent<Ship>() != null || piece.GetComponent<Vagon>() != null)
            return false;
        ZNetView view = piece.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || view.GetZDO().GetBool("architect_obra", false))
            return false;
        return selection.Shape(center, radius).Contains(piece.transform.position.x, piece.transform.position.z);
    }

    private static void Raise()
    {
        pieces.Clear();
        List<Piece> all = [];
        // Every piece is fetched with an unbounded radius, and the shape test in Can does the
        // spatial filtering.
        Piece.GetAllPiecesInRadius(center, float.MaxValue, all);
        // The area is set only for the duration of the loop, and the finally block clears it even
        // if a check throws.
        Owner.UseArea(selection.Shape(center, radius));
        try
        {
            // A null filter means no pipette selection is active, so every qualifying piece is
            // kept.
            HashSet<Piece> filter = Picker.FilterFor(center);
            foreach (Piece piece in all)
                if (Can(piece) && !MaterialPiles.IsPile(piece) && (filter == null || filter.Contains(piece)))
                    pieces.Add(piece);
        }
        finally
        {
            Owner.UseArea(null);
        }
    }

    internal static void Update()
    {
        // Without the hammer the ring is hidden but the mode stays active.
        if (IsActive && !Naming && !Plugin.ComMartelo())
        {
            Ring.Hide();
            return;
        }
        if (!IsActive)
            return;
        // `&&` binds tighter than `||`, so a missing copy or picker tool ends the mode only while
        // aiming, not while naming.
        if (Player.m_localPlayer == null || !Naming && !Tools.CopyOrPickerInHand())
        {
            Close();
            return;
        }
        if (Naming)
        {
            // Closing the text box by any means ends the naming step.
            if (!TextInput.IsVisible())
                Close();
            return;
        }
        if (!Plugin.UiLivre())
            return;
        if (Input.GetKeyDown(Plugin.TeclaVoltar.Value) || Input.GetKeyDown(KeyCode.Escape))
        {
            Close();
            return;
        }
        // LeftShift makes the wheel step four times larger (2 against 0.5), and the radius never
        // drops below 1.
        radius = Mathf.Max(1f, radius + selection.Keys(Plugin.Roda() * (Input.GetKey(KeyCode.LeftShift) ? 2f : 0.5f)));
        if (GameCamera.instance != null)
        {
            Transform camera = GameCamera.instance.transform;
            // The center follows the camera's aim for up to 120 units and stays where it was when
            // nothing is hit.
            if (Physics.Raycast(camera.position, camera.forward, out RaycastHit hit, 120f,
                    LayerMask.GetMask("terrain", "piece", "Default", "static_solid")))
                center = hit.point;
        }
        selection.Show(center, radius);
        // Raise scans every piece in the scene, so it runs at most four times per second while
        // aiming.
        if (Time.unscaledTime >= next)
        {
            Raise();
            next = Time.unscaledTime + 0.25f;
        }
        if (Time.unscaledTime - opened <= 0.25f)
            return;
        if (!Input.GetMouseButtonDown(0) && !Input.GetKeyDown(Plugin.TeclaConfirmar.Value))
            return;
        // The pieces are recounted on confirm so that the checks use this frame's center.
        Raise();
        if (pieces.Count == 0)
        {
            Plugin.Avisar("none of your pieces inside the area");
            return;
        }
        if (pieces.Count > 20000)
        {
            Plugin.Avisar("the area has too many pieces; reduce the radius");
            return;
        }
        if (!BuildBench.CanLink())
            return;
        // The area is captured for the move callback before Close runs. The copy callback reads
        // the static center and radius only when it is chosen.
        SelectionShape area = selection.Shape(center, radius);
        Close();
        VanillaConfirmation.Choose(CopyOrMoveQuestion, "Copy blueprint", () =>
        {
            // Checked again because the bench may have become unusable while the dialog was open.
            if (!BuildBench.CanLink())
                return;
            Piece bench = BuildBench.Active;
            ZNetView view = bench.GetComponent<ZNetView>();
            // Ownership of the bench is taken before its ZDO fields are written.
            view.ClaimOwnership();
            view.GetZDO().Set("architect_pedido_tipo", "copiar");
            view.GetZDO().Set("architect_pedido_pipeta", Picker.FilterFor(center) != null);
            view.GetZDO().Set("architect_pedido_centro", center);
            view.GetZDO().Set("architect_pedido_raio", radius);
            // OpenFromBench reads these fields back and acts only when the type is "copiar".
            selection.Save(view.GetZDO());
            OpenFromBench(bench);
        }, "Move build", () => Transit.Store(area));
    }

    /// <summary>
    /// Skips the interactive step and uses shape type 2 at angle 0, with halfWidth as the radius
    /// and middleDepth as the depth. It then writes the same bench request that the copy choice in
    /// Update writes.
    /// </summary>
    internal static void CopyArea(Vector3 c, float halfWidth, float middleDepth)
    {
        if (!BuildBench.PrepareSelection())
            return;
        if (Build.Busy || Dismantle.IsActive)
        {
            Plugin.Avisar("finish the build or dismantling before copying");
            return;
        }
        selection.Type = 2;
        selection.Depth = middleDepth;
        selection.Angle = 0f;
        center = c;
        radius = halfWidth;
        Raise();
        if (pieces.Count == 0)
        {
            Plugin.Avisar("none of your pieces inside the area");
            return;
        }
        if (pieces.Count > 20000)
        {
            Plugin.Avisar("the area has too many pieces; reduce the radius");
            return;
        }
        if (!BuildBench.CanLink())
            return;
        Piece bench = BuildBench.Active;
        ZNetView view = bench.GetComponent<ZNetView>();
        view.ClaimOwnership();
        view.GetZDO().Set("architect_pedido_tipo", "copiar");
        view.GetZDO().Set("architect_pedido_pipeta", Picker.FilterFor(center) != null);
        view.GetZDO().Set("architect_pedido_centro", center);
        view.GetZDO().Set("architect_pedido_raio", radius);
        selection.Save(view.GetZDO());
        OpenFromBench(bench);
    }

    internal static void OpenFromBench(Piece workbench)
    {
        // Returns silently when there is no bench, no player, no bench right, or when a build or
        // dismantle is busy.
        if (workbench == null || Player.m_localPlayer == null || !Owner.Bench(workbench) || Build.Busy || Dismantle.Busy)
            return;
        ZNetView view = workbench.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || view.GetZDO().GetString("architect_pedido_tipo", "") != "copiar")
            return;
        BuildBench.Active = workbench;
        benchCopy = workbench;
        copyVersion++;
        // If the fields are missing, the center falls back to the bench's position and the radius
        // to 8.
        center = view.GetZDO().GetVec3("architect_pedido_centro", workbench.transform.position);
        radius = view.GetZDO().GetFloat("architect_pedido_raio", 8f);
        selection.Read(view.GetZDO());
        // When the pipette selection is gone, the player is told to select again and naming is
        // never entered.
        if (Picker.UnfilteredRequest(view.GetZDO(), center))
        {
            Plugin.Avisar("Select the build again with the pipette.");
            return;
        }
        Raise();
        IsActive = true;
        Naming = true;
        name = "";
        error = "";
        opened = Time.unscaledTime;
        // The receiver carries the current version, and the name is limited to 80 characters.
        TextInput.instance.RequestText(new NameOfBlueprint { Version = copyVersion }, Text.T("Blueprint name"), 80);
    }

    private sealed class NameOfBlueprint : TextReceiver
    {
        internal int Version;
        public string GetText()
        {
            return name;
        }

        public void SetText(string amount)
        {
            // Input is ignored if the receiver is stale, naming already ended, or the bench is
            // gone or no longer usable.
            if (Version != copyVersion || !Naming || benchCopy == null || !BuildBench.CanUse(benchCopy))
                return;
            name = amount;
            Persist();
            // Persist calls Close only on success. If the mode is still active, the save failed
            // and `error` holds the reason to show before closing.
            if (IsActive)
            {
                Plugin.Avisar(error);
                Close();
            }
        }
    }

    private static string F(float f)
    {
        // The "R" format with the invariant culture writes a '.' decimal separator and values that
        // parse back exactly.
        return f.ToString("R", CultureInfo.InvariantCulture);
    }

    private static void Persist()
    {
        try
        {
            // Every failure is thrown here and collected into `error` by the catch below.
            if (Player.m_localPlayer == null || !Net.Released())
                throw new InvalidOperationException("You can't do that.");
            if (!Owner.Access(center, selection.Shape(center, radius).Reach, false, false))
                throw new InvalidOperationException("The area has another player's ward.");
            Raise();
            if (pieces.Count == 0 || pieces.Count > 20000)
                throw new InvalidOperationException("The selection changed; choose the area again.");
            SelectionShape shape = selection.Shape(center, radius);
            // For example, radius 8 and depth 4 give 8*1.5+4+2 = 18, so the ground-repair bounds
            // are 36 by 1 by 36 around the center.
            float areaHalf = radius * 1.5f + selection.Depth + 2f;
            // The player's facing is snapped to 22.5° steps. For example, 100° gives 100/22.5 =
            // 4.44, which rounds to 4, so 90°.
            float yaw = Mathf.Round(Player.m_localPlayer.transform.eulerAngles.y / 22.5f) * 22.5f;
            string file = Save(name, pieces, center, yaw, (x, z) => shape.Contains(x, z), new Bounds(center, new Vector3(areaHalf * 2f, 1f, areaHalf * 2f)), false);
            int count = pieces.Count;
            Close();
            Picker.Forget();
            Build.UpdateList();
            Plugin.Avisar("saved: " + Path.GetFileName(file) + " — " + count + " pieces");
        }
        catch (Exception e)
        {
            error = e.GetBaseException().Message;
            Plugin.Log.LogWarning("copy blueprint: " + error);
        }
    }

    internal static string Save(string name, List<Piece> pieces, Vector3 center, float yaw, Func<float, float, bool> inside, Bounds area, bool nature)
    {
        // Material piles are removed again here because callers pass their own lists.
        pieces = pieces.FindAll(p => !MaterialPiles.IsPile(p));
        Vector3 origin = Origin(pieces, center);
        // Positions and rotations are stored relative to the origin and with the yaw removed, so
        // the blueprint is saved facing the player's snapped direction.
        Quaternion inv = Quaternion.Inverse(Quaternion.Euler(0f, yaw, 0f));
        List<string> lines = new();
        List<Piece> ordered = new(pieces);
        // Pieces are written from lowest to highest, and the owners file below uses the same
        // order, line for line.
        ordered.Sort((a, b) => a.transform.position.y.CompareTo(b.transform.position.y));
        foreach (Piece piece in ordered)
        {
            Vector3 position = inv * (piece.transform.position - origin);
            Quaternion rotation = inv * piece.transform.rotation;
            if (!Gate.Finita(position))
                throw new InvalidOperationException("Invalid position.");
            // Each line is the prefab name, "Building", position x, y and z, quaternion x, y, z
            // and w, an empty field and three 1s.
            lines.Add(Utils.GetPrefabName(piece.gameObject) + ";Building;" + F(position.x) + ";" + F(position.y) + ";" + F(position.z) + ";" +
                F(rotation.x) + ";" + F(rotation.y) + ";" + F(rotation.z) + ";" + F(rotation.w) + ";;1;1;1");
        }
        string file = CopyFile.Save(BlueprintData.Folder, name, lines);
        try
        {
            // Each line holds the creator id, then a tab and the tally when one exists. A failure
            // here only logs a warning because the blueprint is already written.
            File.WriteAllLines(BlueprintData.OwnersFile(file), ordered.Select(p =>
            {
                string tally = Owner.PieceTally(p);
                return p.GetCreator().ToString(CultureInfo.InvariantCulture) + (tally != null ? "\t" + tally : "");
            }).ToArray());
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Copy owners: " + e.Message);
        }
        Bounds ground = default;
        Dictionary<Vector2Int, float> grid = null;
        // With nature set, the terrain under the pieces and the touching trees and rocks are
        // saved. Without it, a fixed location and ground repair are saved instead.
        System.Func<float, float, bool> nearGround = nature ? Transit.GroundUnderPieces(pieces, out ground, out grid) : null;
        int terrain = nature ? Transit.SaveTerrainCopy(file, nearGround, ground, origin, inv, grid) : 0;
        int nature_ = nature ? SaveNature(file, pieces, inside, origin, inv) : 0;
        if (!nature)
        {
            FixedLocation.Save(file, origin, yaw);
            Transit.SaveGroundRepair(file, inside, area);
        }
        Plugin.Log.LogInfo("Blueprint copied: " + file + " (" + pieces.Count + " pieces, " + nature_ + " trees/rocks, ground at " + terrain + " points)");
        return file;
    }

    /// <summary>
    /// The origin of a blueprint of these pieces, as Save describes it; a stored move takes it too.
    /// </summary>
    internal static Vector3 Origin(List<Piece> pieces, Vector3 center)
    {
        // Its y is the lowest level floor piece (prefab name containing "floor", up vector within
        // about 2.6° of vertical). Without one, it is the lowest bottom of the pieces' prefab
        // boxes. Its x and z come from the center. A piece whose prefab is missing, or whose scale
        // differs from the prefab's by more than 0.001, aborts the save.
        float h = float.PositiveInfinity;
        float floor = float.PositiveInfinity;
        foreach (Piece piece in pieces)
        {
            string code = Utils.GetPrefabName(piece.gameObject);
            GameObject pattern = ZNetScene.instance.GetPrefab(code);
            if (pattern == null || pattern.GetComponent<Piece>() == null)
                throw new InvalidOperationException("Piece without model: " + code);
            if (Vector3.Distance(piece.transform.lossyScale, pattern.transform.lossyScale) > 0.001f)
                throw new InvalidOperationException("Piece with changed scale: " + code);
            h = Mathf.Min(h, BlueprintData.Transform(BlueprintData.LocalBox(pattern), piece.transform.position, piece.transform.rotation).min.y);
            if (code.IndexOf("floor", StringComparison.OrdinalIgnoreCase) >= 0 && Vector3.Dot(piece.transform.up, Vector3.up) > 0.999f)
                floor = Mathf.Min(floor, piece.transform.position.y);
        }
        return new(center.x, float.IsInfinity(floor) ? h : floor, center.z);
    }

    internal static int SaveNature(string file, List<Piece> pieces, Func<float, float, bool> inside, Vector3 origin, Quaternion inv)
    {
        // The world boxes of the pieces' enabled, non-trigger colliders, which nature objects are
        // tested against.
        List<Bounds> boxes = new();
        foreach (Piece piece in pieces)
            foreach (Collider collider in piece.GetComponentsInChildren<Collider>())
                if (collider != null && collider.enabled && !collider.isTrigger)
                    boxes.Add(collider.bounds);
        List<string> lines = new();
        HashSet<ZNetView> seen = new();
        System.Type[] kinds = { typeof(TreeBase), typeof(TreeLog), typeof(Destructible), typeof(MineRock), typeof(MineRock5) };
        foreach (System.Type kind in kinds)
        foreach (UnityEngine.Object found in UnityEngine.Object.FindObjectsOfType(kind))
        {
            Component target = found as Component;
            if (target == null) continue;
            ZNetView view = target.GetComponent<ZNetView>();
            // Each network object is handled once even when it matches several kinds, and objects
            // that belong to a piece are skipped.
            if (view == null || !view.IsValid() || !seen.Add(view) || view.GetComponentInParent<Piece>() != null) continue;
            Vector3 p = view.transform.position;
            if (!inside(p.x, p.z)) continue;
            // Only what touches the build's colliders is kept; for trees the trunk is measured.
            TreeBase tree = view.GetComponent<TreeBase>();
            GameObject marks = tree != null && tree.m_trunk != null ? tree.m_trunk : view.gameObject;
            bool close = false;
            foreach (Collider part in marks.GetComponentsInChildren<Collider>())
            {
                if (close) break;
                if (part == null || !part.enabled || part.isTrigger) continue;
                Bounds box = part.bounds;
                foreach (Bounds wall in boxes)
                {
                    // Each axis gap is zero when the boxes overlap on that axis. A squared gap of
                    // up to 0.09 (0.3 units) counts as touching; for example, gaps of 0.2, 0 and
                    // 0.2 give 0.08.
                    float dx = Mathf.Max(0f, Mathf.Max(wall.min.x - box.max.x, box.min.x - wall.max.x));
                    float dy = Mathf.Max(0f, Mathf.Max(wall.min.y - box.max.y, box.min.y - wall.max.y));
                    float dz = Mathf.Max(0f, Mathf.Max(wall.min.z - box.max.z, box.min.z - wall.max.z));
                    if (dx * dx + dy * dy + dz * dz <= 0.09f) { close = true; break; }
                }
            }
            if (!close) continue;
            Vector3 position = inv * (p - origin);
            Quaternion rotation = inv * view.transform.rotation;
            ZPackage package = new();
            view.GetZDO().Serialize(package);
            // A line is pipe-separated: prefab name, local position, local rotation, world
            // position, then the serialized ZDO in Base64.
            lines.Add(Utils.GetPrefabName(view.gameObject) + "|" + F(position.x) + "|" + F(position.y) + "|" + F(position.z) + "|" +
                F(rotation.x) + "|" + F(rotation.y) + "|" + F(rotation.z) + "|" + F(rotation.w) + "|" + F(p.x) + "|" + F(p.y) + "|" + F(p.z) + "|" + Convert.ToBase64String(package.GetArray()));
        }
        // The .natureza file is written only when at least one object was kept.
        if (lines.Count > 0)
            File.WriteAllLines(Path.ChangeExtension(file, ".natureza"), lines.ToArray());
        return lines.Count;
    }

    internal static void OnGUI()
    {
    }
}
