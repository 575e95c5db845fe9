using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Architect
{
    // Who authors an action: the local player, or, for an admin, the creator of the
    // workbench the blueprint is built from.
    internal static class Owner
    {
        /// <summary>
        /// The local player's ID, or 0 when no player is spawned.
        /// </summary>
        static long Eu { get { Player p = Player.m_localPlayer; return p != null ? p.GetPlayerID() : 0; } }
        static Piece workbench;
        internal static bool Admin { get { return Net.Admin; } }

        // The author's bench that is performing the job.
        internal static void Use(Piece bench) { workbench = bench; }

        // An admin acts for the creator of the bench in use; everyone else acts as
        // themselves.
        internal static long FromBuild()
        {
            // The bench set for the job wins over the active one, and Use(null) falls back to
            // BuildBench.Active.
            Piece p = workbench != null ? workbench : BuildBench.Active;
            long author = p != null ? p.GetCreator() : 0;
            // An admin whose bench has no creator acts as themselves, and non-admins always act as
            // themselves.
            return Admin && author != 0 ? author : Eu;
        }

        // The bench can be controlled by its author, and an admin can control any
        // bench that has a creator.
        internal static bool Bench(Piece p)
        {
            if (p == null) { return false; }
            long c = p.GetCreator();
            // For an admin, pieces whose creator is 0 stay out of reach.
            return c == Eu || (Admin && c != 0);
        }

        // The removal area, honoured only for admins.
        static SelectionShape adminArea;
        internal static void UseArea(SelectionShape shape) { adminArea = shape; }
        static long placingFor;

        // Whether the piece is inside the removal area.
        internal static bool InAdminArea(Piece p)
        {
            // Pieces without a creator never count, and the area is ignored for non-admins even
            // when one was set.
            if (p == null || adminArea == null || !Admin || p.GetCreator() == 0) { return false; }
            Vector3 c = p.transform.position;
            // Only the horizontal plane is tested, so height plays no part.
            return adminArea.Contains(c.x, c.z);
        }

        // Another account's piece inside the admin's removal area.
        internal static bool Foreign(Piece p)
        {
            if (p == null) { return false; }
            long c = p.GetCreator();
            // Pieces of the admin and of the acting author are excluded, so only third accounts
            // count.
            return c != Eu && c != FromBuild() && InAdminArea(p);
        }

        // A piece belongs to the blueprint when its creator is the acting author, when
        // it lies in the admin's removal area, or when its creator matches the owner
        // saved for its place.
        internal static bool BlueprintPart(Piece p)
        {
            return p != null && (BlueprintPart(p.GetCreator()) || InAdminArea(p) || SavedOwner(p));
        }

        // The piece's creator matches the owner saved for its name and position.
        static bool SavedOwner(Piece p)
        {
            long c = p.GetCreator();
            // The c != 0 test stops a missing entry, which reads as 0, from matching a piece with
            // no creator.
            return c != 0
                && CreatorOf(Utils.GetPrefabName(p.gameObject), p.transform.position) == c;
        }

        // Whether the creator belongs to the blueprint.
        internal static bool BlueprintPart(long creator)
        {
            // Creator 0 never belongs, even when FromBuild yields 0 because there is no local
            // player.
            return creator != 0 && creator == FromBuild();
        }

        // A chest is the local player's own, or, for an admin, the acting author's.
        internal static bool Chest(Piece p)
        {
            if (p == null) { return false; }
            long c = p.GetCreator();
            return c == Eu || (Admin && c == FromBuild());
        }

        // An admin may demolish any piece that has a creator.
        internal static bool DemolishAsAdmin(Piece p)
        {
            return p != null && Admin && p.GetCreator() != 0;
        }

        // Blueprint pieces plus chests/piles, but never another player's bench.
        internal static bool Remove(Piece p)
        {
            if (BlueprintPart(p)) { return true; }
            // A container anywhere among the children makes the piece a chest.
            if (p != null
                && (p.GetComponentInChildren<Container>() != null || PilhasMateriais.Receita(p) != null))
            { return Chest(p) || InAdminArea(p); }
            return false;
        }

        // Admins bypass the ward access check.
        internal static bool Access(Vector3 point, float radius, bool notify, bool protection)
        {
            return Admin || PrivateArea.CheckAccess(point, radius, notify, protection);
        }

        // The owner saved for the piece at this name and position, 0 if none was saved.
        internal static long CreatorOf(string name, Vector3 pos)
        {
            long creator;
            return PerPlace().TryGetValue(PlaceKey(name, pos), out creator) ? creator : 0;
        }

        // The account tally saved for the piece at this name and position, or null.
        internal static string TallyOf(string name, Vector3 pos)
        {
            // This loads or reloads the file first, because only PerPlace fills countPerPlace.
            PerPlace();
            string count;
            return countPerPlace.TryGetValue(PlaceKey(name, pos), out count) ? count : null;
        }

        // Pieces placed by `place` get this creator and account tally through the
        // SetCreator patch.
        internal static void PlaceAsCreator(long creator, string count, Action place)
        {
            // The finally clears both values even when `place` throws, so later placements keep
            // their own creator.
            placingFor = creator;
            placingCount = count;
            try { place(); }
            finally { placingFor = 0; placingCount = null; }
        }

        // The platform account behind the piece's player-history index, or null.
        internal static string PieceTally(Piece p)
        {
            try {
                var history = ZNet.World == null ? null : ZNet.World.m_playerHistory;
                int i = p.GetCreatorPlatformUserIdIndex();
                // An index outside the history, such as -1, yields null.
                return history == null || i < 0 || i >= history.Count ? null : history[i].m_id.ToString();
            } catch { return null; }
        }

        // The placement of this player-history account, -1 if it is missing. Search by the
        // tally and not by the index, because the index is tied to the current world.
        internal static int AccountIndex(string count)
        {
            var history = ZNet.World == null ? null : ZNet.World.m_playerHistory;
            if (history == null || count == null) { return -1; }
            for (int i = 0; i < history.Count; i++) {
                if (history[i].m_id.ToString() == count) { return i; }
            }
            return -1;
        }

        // Writes an account tally on an existing piece, in the field and in the
        // synchronised value, when this client owns the piece.
        static readonly FieldInfo countIndexField = AccessTools.Field(typeof(Piece), "m_creatorPlatformUserIDIndex");
        [HarmonyPatch(typeof(Piece), "SetCreator")]
        static class BuildCreator
        {
            // `uid` is the creator being set; the postfix writes the pending account tally.
            static void Prefix(ref long uid) { if (placingFor != 0) { uid = placingFor; } }
            static void Postfix(Piece __instance)
            {
                // The tally is stamped only when SetCreator ended with the creator being placed
                // for.
                if (placingCount != null && placingFor != 0 && __instance.GetCreator() == placingFor
                    && !ApplyTally(__instance, placingCount)) {
                    Plugin.Log.LogWarning("Account " + placingCount + " is not in this world's player history; the authorship stays without it");
                }
            }
        }
        internal static bool ApplyTally(Piece p, string count)
        {
            int i = AccountIndex(count);
            var z = p != null ? p.GetComponent<ZNetView>() : null;
            // Only the owner can write the ZDO, and on any failure nothing is changed.
            if (i < 0 || z == null || !z.IsValid() || !z.IsOwner()) { return false; }
            z.GetZDO().Set(ZDOVars.s_creatorIndex, i);
            // When the field cannot be found, only the synchronised value is written.
            if (countIndexField != null) { countIndexField.SetValue(p, i); }
            return true;
        }
        static string placingCount;

        internal static void PlaceAs(Action place)
        {
            long o = FromBuild();
            // When the author is the local player, 0 leaves SetCreator's own uid untouched. Unlike
            // PlaceAsCreator, no tally is set.
            placingFor = o != Eu ? o : 0;
            try { place(); } finally { placingFor = 0; }
        }

        // Path = [state folder]/donos-por-lugar-[world].txt: "[place] \t [author] [ \t [tally]]" per line.
        static Dictionary<string, long> byPlace;
        static Dictionary<string, string> countPerPlace;
        static string filePerPlace;
        static string PlaceKey(string name, Vector3 p)
        {
            // Coordinates are kept to a tenth of a unit, so a small drift still finds the entry:
            // (1.23, 4.0, -5.67) gives "name|12|40|-57".
            return name + "|" + Mathf.RoundToInt(p.x * 10) + "|" + Mathf.RoundToInt(p.y * 10) + "|" + Mathf.RoundToInt(p.z * 10);
        }
        static Dictionary<string, long> PerPlace()
        {
            string f = Path.Combine(BlueprintData.StateFolder, "donos-por-lugar-" + Net.WorldId() + ".txt");
            // A different world gives a different file, which forces a reload.
            if (byPlace != null && filePerPlace == f) { return byPlace; }
            // Both maps are reset before reading, so a failed read leaves them empty instead of
            // holding another world's entries.
            filePerPlace = f; byPlace = new Dictionary<string, long>(); countPerPlace = new Dictionary<string, string>();
            try {
                if (File.Exists(f)) {
                    foreach (string l in File.ReadAllLines(f)) {
                        string[] a = l.Split('\t');
                        long id;
                        // Lines with fewer than two fields or an unreadable author are skipped.
                        if (a.Length >= 2 && long.TryParse(a[1], out id)) {
                            // The file is only appended to, so a later line for the same place
                            // replaces the earlier one. A later line without a tally also drops
                            // the earlier tally.
                            byPlace[a[0]] = id;
                            if (a.Length > 2 && a[2].Length > 0) { countPerPlace[a[0]] = a[2]; }
                            else { countPerPlace.Remove(a[0]); }
                        }
                    }
                }
            } catch (Exception e) { Plugin.Log.LogWarning("Owners by place: " + e.Message); }
            return byPlace;
        }

        // Saves the original owner, and the account tally when known, of every blueprint
        // piece that has one; later entries replace earlier ones for the same place.
        internal static void KeepOwners(BlueprintData p)
        {
            if (p == null || !p.HasOwners) { return; }
            // PerPlace also sets filePerPlace, which the append below writes to.
            var dict = PerPlace(); var lines = new List<string>();
            foreach (var pc in p.Pieces) {
                if (pc.Owner == 0) { continue; }
                string k = PlaceKey(pc.Name, pc.Pos); dict[k] = pc.Owner;
                if (pc.OwnerTally != null) { countPerPlace[k] = pc.OwnerTally; } else { countPerPlace.Remove(k); }
                lines.Add(k + "\t" + pc.Owner + (pc.OwnerTally != null ? "\t" + pc.OwnerTally : ""));
            }
            // The maps are already updated even if this write fails, and the file only ever grows.
            try { Directory.CreateDirectory(BlueprintData.StateFolder); File.AppendAllLines(filePerPlace, lines.ToArray()); }
            catch (Exception e) { Plugin.Log.LogWarning("Owners by place: " + e.Message); }
            Plugin.Log.LogInfo(p.Name + ": " + lines.Count + " pieces with the original owner saved");
        }
    }
}
