using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Architect
{
    /// <summary>
    /// Storing a build for moving: the pieces are written as a blueprint in the transit folder of
    /// the world, with their saved data and places beside it, and the original is marked and
    /// guarded until the copy stands at the new place.
    /// </summary>
    internal static partial class Transit
    {
        private static string recalled;

        /// <summary>
        /// The move this client stored last, while it still waits in phase "guardada". Store offers
        /// to give it up instead of starting another; null once it is being built or is gone.
        /// </summary>
        internal static string RecalledFile
        {
            get
            {
                State s = recalled != null && File.Exists(StateFile(recalled)) ? ReadState(StateFile(recalled)) : null;
                return s != null && s.Phase == "guardada" ? recalled : null;
            }
        }

        /// <summary>
        /// After "Move the build?". Only an admin takes the ground along or resets the old place, as
        /// in StoreBySchedule; anyone else moves the pieces only, with no reset.
        /// </summary>
        private static void Ask(Vector3 c, SelectionShape shape)
        {
            withTerrain = false;
            bySchedule = false;
            if (!Owner.Admin)
            {
                Kickoff(c, shape, 0f, 0f, 0f);
                return;
            }
            VanillaConfirmation.Choose(TerrainQuestion,
                "Pieces only", () => AskReset(c, shape, false),
                "With terrain", () => AskReset(c, shape, true));
        }

        // Yes marks the reset circle with the ring; no starts without a reset.
        private static void AskReset(Vector3 c, SelectionShape shape, bool terrain)
        {
            withTerrain = terrain;
            VanillaConfirmation.Open(ResetQuestion, () => ChooseReset(c, shape),
                () => Kickoff(c, shape, 0f, 0f, 0f));
        }

        // "No" or Escape on a move question drops the choice made at the bench.
        private static void VAbort()
        {
            CancelFromBench(null);
        }

        /// <summary>
        /// Writes the move and marks the original. Files, all under Folder: the blueprint (one line
        /// per piece, lowest first, relative to the origin), .dados ("line|zdo|inventory" in
        /// base64, read back by Restore), .lugares (prefab and world place of each piece, for
        /// Redo), with the ground .terreno and .natureza, and .estado last, which lists the move.
        /// Nothing is marked before every file is written.
        /// </summary>
        private static IEnumerator Storing(Vector3 c, SelectionShape shape)
        {
            // Taken again: the name box may have stayed open while the area changed.
            List<Piece> found, stuck;
            if (!Split(c, shape, out found, out stuck) || found.Count == 0 || found.Count > 20000)
            {
                Plugin.Avisar("The selection changed; choose the area again.");
                yield break;
            }

            // The origin is that of a copied blueprint; the build keeps its world rotation.
            Vector3 origin = CopyBlueprint.Origin(found, c);

            // Line i of the blueprint, of the data and of the places is the same piece.
            List<Piece> pieces = found.OrderBy(p => p.transform.position.y).ToList();
            List<string> lines = new List<string>();
            List<string> data = new List<string>();
            List<string> places = new List<string>();
            for (int i = 0; i < pieces.Count; i++)
            {
                if (Budget.Finished()) yield return null;
                Piece p = pieces[i];
                ZNetView view = p != null ? p.GetComponent<ZNetView>() : null;
                if (view == null || !view.IsValid()) throw new InvalidOperationException("The selection changed; choose the area again.");
                string code = Utils.GetPrefabName(p.gameObject);
                Vector3 at = p.transform.position;
                Quaternion turn = p.transform.rotation;
                Vector3 local = at - origin;
                lines.Add(code + ";Building;" + F(local.x) + ";" + F(local.y) + ";" + F(local.z) + ";"
                    + F(turn.x) + ";" + F(turn.y) + ";" + F(turn.z) + ";" + F(turn.w) + ";;1;1;1");
                ZPackage z = new ZPackage();
                view.GetZDO().Serialize(z);
                Container container = p.GetComponentInChildren<Container>(true);
                string inv = container != null && container.GetInventory() != null ? Convert.ToBase64String(Bytes(container.GetInventory())) : "";
                data.Add(i.ToString(C) + "|" + Convert.ToBase64String(z.GetArray()) + "|" + inv);
                places.Add(code + "|" + F(at.x) + "|" + F(at.y) + "|" + F(at.z) + "|"
                    + F(turn.x) + "|" + F(turn.y) + "|" + F(turn.z) + "|" + F(turn.w));
            }

            // A fresh name, so an earlier move of the same name is never overwritten. The file name
            // is the one the schedule rebuilds from the task name.
            string name = string.IsNullOrEmpty(moveName) ? Text.T("Moved build ") + DateTime.Now.ToString("yyyy-MM-dd HH-mm", C) : moveName;
            Directory.CreateDirectory(Folder);
            string file = Path.Combine(Folder, name + " (a ser movida).blueprint");
            for (int n = 1; File.Exists(file) || File.Exists(StateFile(file)); n++)
                file = Path.Combine(Folder, name + " (" + n.ToString(C) + ") (a ser movida).blueprint");

            State state = new State
            {
                File = file,
                Token = "mv" + System.Guid.NewGuid().ToString("N"),
                Phase = "guardada",
                X = shape.x,
                Z = shape.z,
                Lx = shape.width,
                Lz = shape.depthValue,
                Pieces = pieces.Count,
                Ret = shape.rectangular,
                Radius = shape.radius,
                Angle = shape.angle,
                ResetX = resetX,
                ResetZ = resetZ,
                ResetRadius = resetRadius
            };
            int ground = 0, nature = 0;
            try
            {
                SaveAtomic(file, new[] { "#Name:" + name + " (to be moved)", "#Pieces" }.Concat(lines));
                SaveAtomic(Data(file), data);
                SaveAtomic(PlacesFile(file), places);
                if (withTerrain)
                {
                    Dictionary<Vector2Int, float> ceiling;
                    Bounds area;
                    Func<float, float, bool> under = GroundUnderPieces(pieces, out area, out ceiling);
                    ground = SaveTerrainCopy(file, under, area, origin, Quaternion.identity, ceiling);
                    nature = CopyBlueprint.SaveNature(file, pieces, (x, z) => shape.Contains(x, z), origin, Quaternion.identity);
                }
                // The state goes last: without it the move is not listed.
                SaveState(state);
            }
            catch
            {
                foreach (string f in new[] { StateFile(file), NatureFile(file), TerrainFile(file), PlacesFile(file), Data(file), file })
                {
                    try { if (File.Exists(f)) File.Delete(f); }
                    catch (Exception e) { Plugin.Log.LogWarning($"Transit: {e.Message}"); }
                }
                throw;
            }

            // The original stays where it is, marked and guarded, until the copy stands; its
            // containers are hidden so nothing is taken out twice.
            foreach (Piece p in pieces)
            {
                ZNetView view = p.GetComponent<ZNetView>();
                if (!view.IsOwner()) view.ClaimOwnership();
                view.GetZDO().Set(Tag, state.Token);
                Vanish(p.gameObject, state.Token);
            }
            recalled = file;
            Build.UpdateList();
            Plugin.Log.LogInfo("Move build: " + Path.GetFileName(file) + " stored (" + pieces.Count + " pieces, "
                + nature + " trees/rocks, ground at " + ground + " points" + (resetRadius > 0f ? ", reset " + F(resetRadius) + " m" : "") + ")");
            if (!bySchedule)
                Plugin.Avisar("Build stored for moving: " + name + " — " + pieces.Count + " pieces. Choose it in Build to place it.");
        }
    }
}
