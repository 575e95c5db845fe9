using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using BepInEx;

namespace Architect
{
    internal class BlueprintPart
    {
        public string Name;
        public GameObject Prefab;
        public Piece Piece;         // the prefab's own component
        public Vector3 Local;       // anchor space, relative to the blueprint's origin
        public Quaternion LocationRot;  // rotation from the file
        public Bounds Box;          // local collider bounds, anchor at origin
        public int Line;            // 0-based index among the file's piece lines, so owners can be read by position rather than by name, which is ambiguous when the same piece is there twice
        public long Owner;          // who built this piece, 0 if unknown
        public string OwnerTally;   // that player's name tag, null if none

        // World-space pose once the blueprint has an anchor.
        public Vector3 Pos;
        public Quaternion Rot;
        public Bounds World;
    }

    internal class BlueprintData
    {
        public string Name;
        public string File;
        public readonly List<BlueprintPart> Pieces = new List<BlueprintPart>();
        public readonly List<string> Unknown = new List<string>();   // names that don't resolve
        public Bounds Total;
        internal bool HasOwners;        // at least one piece has a known owner

        // Where this mod keeps its own state files.
        internal static string StateFolder
        {
            // The state folder is always derived from the game root, whatever the blueprints
            // folder resolves to.
            get { return GameFolder.State(BepInEx.Paths.GameRootPath); }
        }

        // The blueprints folder, falling back to one under the game root.
        internal static string Folder
        {
            get
            {
                try { return CatalogoBlueprints.Pasta(BepInEx.Paths.ConfigPath, BepInEx.Paths.GameRootPath); }
                catch (System.Exception ex)
                {
                    Plugin.Log.LogWarning("blueprints folder: " + ex.Message);
                    return System.IO.Path.Combine(BepInEx.Paths.GameRootPath, "Blueprints");
                }
            }
        }

        internal static void PrepareFolders()
        {
            // CreateDirectory does nothing for a folder that already exists, so this is safe to
            // call on every start.
            Directory.CreateDirectory(Folder);
            Directory.CreateDirectory(StateFolder);
        }

        internal static List<string> Enumerate()
        {
            List<string> roots = new List<string>();
            roots.Add(Folder);
            roots.Add(StateFolder);
            return CatalogoBlueprints.Listar(roots, delegate (string notice) { Plugin.Log.LogWarning(notice); });
        }

        // Dots and commas both, since a file may use either as the decimal separator.
        private static float F(string s)
        {
            // "1,5" and "1.5" both parse as 1.5 under the invariant culture.
            return float.Parse(s.Trim().Replace(',', '.'), NumberStyles.Float,
                CultureInfo.InvariantCulture);
        }

        // Whoever built each piece, one line per piece line of the blueprint.
        internal static string OwnersFile(string file)
        {
            // Same path with only the extension swapped, so "house.vbuild" pairs with
            // "house.donos".
            return System.IO.Path.ChangeExtension(file, ".donos");
        }

        // An owners file whose line count doesn't match the blueprint is ignored whole.
        // One row is "id" or "id<TAB>name", in the same position as its piece.
        private static void ReadOwners(BlueprintData p)
        {
            try
            {
                string file = OwnersFile(p.File);
                if (!System.IO.File.Exists(file)) return;
                string[] lines = System.IO.File.ReadAllLines(file);

                // Pieces may already be sorted, so the count comes from the highest Line rather
                // than the last piece. Three piece lines give 0..2 and need exactly 3 owner lines.
                int lastLine = 0;
                foreach (BlueprintPart piece in p.Pieces) lastLine = System.Math.Max(lastLine, piece.Line + 1);
                if (lines.Length != lastLine) return;   // its count no longer matches the file

                foreach (BlueprintPart piece in p.Pieces)
                {
                    // Split always returns at least one element, so cols[0] exists even on an
                    // empty line.
                    string[] cols = lines[piece.Line].Split('\t');
                    long id;
                    // An id that doesn't parse leaves Owner at 0, meaning unknown.
                    if (long.TryParse(cols[0].Trim(), out id)) piece.Owner = id;
                    if (cols.Length > 1 && cols[1].Trim().Length > 0) piece.OwnerTally = cols[1].Trim();
                }
                p.HasOwners = p.Pieces.Exists(delegate(BlueprintPart x) { return x.Owner != 0; });
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("Blueprint owners: " + ex.Message);
            }
        }

        // Parse a vbuild file into bounds-checked parts, spread over frames by the work budget.
        internal static IEnumerator LoadInParts(string file, System.Action<BlueprintData> finish)
        {
            BlueprintData p = new BlueprintData();
            p.File = file;
            p.Name = Path.GetFileNameWithoutExtension(file);
            bool inPieces = false;
            int line = 0;
            foreach (string raw in System.IO.File.ReadAllLines(file))
            {
                // Once the frame's budget is used up, the loop yields and resumes on this same
                // line next frame.
                if (Budget.Finished()) yield return null;
                string s = raw.Trim();
                if (s.Length == 0)
                    continue;
                if (s.StartsWith("#"))
                {
                    // "#Name:" is 6 characters, so a name is taken only when text follows it.
                    if (s.StartsWith("#Name:") && s.Length > 6) p.Name = s.Substring(6).Trim();
                    // Any other header line, "#Name:" included, ends the pieces section until the
                    // next "#Pieces".
                    inPieces = s.StartsWith("#Pieces");
                }
                else if (inPieces)
                {
                    string[] f = s.Split(';');
                    // Exactly 9 fields, or 13 and more, are accepted. 10 to 12 are rejected.
                    if (f.Length < 9) throw new System.FormatException("incomplete piece line");
                    if (f.Length != 9 && f.Length < 13)
                        throw new System.FormatException("unsupported metadata/chest contents");
                    if (f.Length >= 13)
                    {
                        float sx, sy, sz;
                        try { sx = F(f[10]); sy = F(f[11]); sz = F(f[12]); }
                        catch { throw new System.FormatException("invalid position/rotation: " + f[0]); }
                        // Each scale axis must be 1 within 0.001.
                        if (Mathf.Abs(sx - 1f) > 0.001f || Mathf.Abs(sy - 1f) > 0.001f || Mathf.Abs(sz - 1f) > 0.001f)
                            throw new System.FormatException("embedded content or altered scale not allowed");
                    }
                    // This needs a live ZNetScene, and a name with no prefab or no Piece fails the
                    // whole file.
                    GameObject prefab = ZNetScene.instance.GetPrefab(f[0]);
                    Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                    if (piece == null) throw new System.FormatException("unknown piece: " + f[0]);
                    BlueprintPart part = new BlueprintPart();
                    // Counts only accepted piece lines, across every pieces section, skipping
                    // blanks and headers.
                    part.Line = line++;
                    part.Name = f[0];
                    part.Prefab = prefab;
                    part.Piece = piece;
                    try { part.Local = new Vector3(F(f[2]), F(f[3]), F(f[4])); part.LocationRot = new Quaternion(F(f[5]), F(f[6]), F(f[7]), F(f[8])); }
                    catch { throw new System.FormatException("invalid position/rotation: " + f[0]); }
                    // Squared length of the quaternion, which must be within 0.02 of 1. A w of
                    // 0.99 gives 0.9801 and passes, while 0.98 gives 0.9604 and fails.
                    float qq = part.LocationRot.x * part.LocationRot.x + part.LocationRot.y * part.LocationRot.y
                        + part.LocationRot.z * part.LocationRot.z + part.LocationRot.w * part.LocationRot.w;
                    // NaN is checked separately because any comparison with NaN is false, and it
                    // would slip past the 0.02 test.
                    if (!Gate.Finita(part.Local) || float.IsNaN(qq) || float.IsInfinity(qq) || Mathf.Abs(qq - 1f) > 0.02f)
                        throw new System.FormatException("invalid transform");
                    part.Box = LocalBox(prefab);
                    p.Pieces.Add(part);
                }
            }
            // Checked only after the whole file is read, so an empty or oversized blueprint is
            // never cached.
            if (p.Pieces.Count == 0 || p.Pieces.Count > 20000)
                throw new System.FormatException("invalid piece count");

            // Union of every piece's box, in blueprint space.
            bool first = true;
            foreach (BlueprintPart part in p.Pieces)
            {
                if (Budget.Finished()) yield return null;
                Bounds b = Transform(part.Box, part.Local, part.LocationRot);
                // The first box seeds the total so the union doesn't also take in the default
                // bounds at the origin.
                if (first) { p.Total = b; first = false; } else { p.Total.Encapsulate(b); }
            }

            // Lowest pieces first; pieces at about the same height, nearest the origin first.
            Dictionary<BlueprintPart, float> depths = new Dictionary<BlueprintPart, float>();
            foreach (BlueprintPart part in p.Pieces)
            {
                if (Budget.Finished()) yield return null;
                // Bottoms are computed once, so the comparer doesn't transform boxes on every
                // comparison.
                depths[part] = Transform(part.Box, part.Local, part.LocationRot).min.y;
            }
            p.Pieces.Sort(delegate(BlueprintPart a, BlueprintPart b)
            {
                float diff = depths[a] - depths[b];
                // Bottoms within 0.05 count as the same height. For 1.00 and 1.04, the one with
                // the smaller x²+z² from the origin comes first.
                if (Mathf.Abs(diff) > 0.05f) return depths[a].CompareTo(depths[b]);
                float near = a.Local.x * a.Local.x + a.Local.z * a.Local.z;
                float far = b.Local.x * b.Local.x + b.Local.z * b.Local.z;
                return near.CompareTo(far);
            });
            // Owners are matched by Line, not by list position, so reading them after the sort is
            // fine.
            ReadOwners(p);
            // The cache holds this instance itself, and callers that pose pieces get a copy from
            // Load.
            StoreCache(file, p);
            finish(p);
        }

        /// <summary>
        /// Keyed by full path and compared without case, so different spellings of one file share
        /// an entry.
        /// </summary>
        private static readonly Dictionary<string, CacheEntry> readBlueprints =
            new Dictionary<string, CacheEntry>(System.StringComparer.OrdinalIgnoreCase);

        private sealed class CacheEntry
        {
            internal BlueprintData Model;
            /// <summary>
            /// Last write time in UTC ticks, used with Size to detect a changed file.
            /// </summary>
            internal long Data;
            internal long Size;
            /// <summary>
            /// An entry made under another ZNetScene instance is treated as stale.
            /// </summary>
            internal ZNetScene Scene;
        }

        internal static BlueprintData Load(string file)
        {
            BlueprintData model = NoCache(file);
            if (model == null)
                BuildWork.Finish(LoadInParts(file, delegate(BlueprintData p) { model = p; }));
            return CopyModel(model);
        }

        private static BlueprintData NoCache(string file)
        {
            CacheEntry cache;
            FileInfo info = new FileInfo(file);
            // A hit requires the same scene, an existing file, and an unchanged write time and
            // size.
            if (!readBlueprints.TryGetValue(Path.GetFullPath(file), out cache) ||
                !(cache.Scene == ZNetScene.instance) || !info.Exists ||
                cache.Data != info.LastWriteTimeUtc.Ticks || cache.Size != info.Length)
            {
                return null;
            }
            return cache.Model;
        }

        private static void StoreCache(string file, BlueprintData p)
        {
            FileInfo info = new FileInfo(file);
            // With more than 8 entries the whole cache is dropped before adding, so it never holds
            // more than 9.
            if (readBlueprints.Count > 8) readBlueprints.Clear();
            readBlueprints[Path.GetFullPath(file)] = new CacheEntry { Model = p, Data = info.LastWriteTimeUtc.Ticks,
                Size = info.Length, Scene = ZNetScene.instance };
        }

        // A copy, so callers can pose the pieces without touching the cached model.
        private static BlueprintData CopyModel(BlueprintData m)
        {
            BlueprintData p = new BlueprintData();
            // Pos, Rot and World are not copied, so a copy starts unposed.
            p.Name = m.Name; p.File = m.File; p.Total = m.Total;
            p.Unknown.AddRange(m.Unknown);
            foreach (BlueprintPart src in m.Pieces)
            {
                BlueprintPart dst = new BlueprintPart();
                dst.Name = src.Name; dst.Prefab = src.Prefab; dst.Piece = src.Piece;
                dst.Local = src.Local; dst.LocationRot = src.LocationRot; dst.Box = src.Box;
                dst.Line = src.Line; dst.Owner = src.Owner; dst.OwnerTally = src.OwnerTally;
                p.Pieces.Add(dst);
            }
            p.HasOwners = m.HasOwners;
            return p;
        }

        internal static BlueprintData Reference(string file)
        {
            // On a hit this returns the shared cached model, not a copy, so it must not be posed.
            return NoCache(file) ?? Load(file);
        }

        // Loads a blueprint into the cache over several frames, unless it is cached already.
        internal static IEnumerator Preload(string file)
        {
            // The nested load stores its result in the cache itself, so the callback has nothing
            // to do.
            if (NoCache(file) == null) yield return LoadInParts(file, delegate(BlueprintData p) { });
        }

        // World-space pose from an anchor. The rotation is about world up.
        internal void Position(Vector3 anchor, float rotation)
        {
            // Rotation is in degrees about world Y.
            Quaternion q = Quaternion.Euler(0f, rotation, 0f);
            foreach (BlueprintPart part in Pieces)
            {
                part.Pos = anchor + q * part.Local;
                part.Rot = q * part.LocationRot;
                part.World = Transform(part.Box, part.Pos, part.Rot);
            }
        }

        private static readonly Dictionary<string, Bounds> boxes = new Dictionary<string, Bounds>();

        // Collider bounds of a prefab relative to its origin, cached by prefab name.
        internal static Bounds LocalBox(GameObject prefab)
        {
            Bounds cached;
            // Keyed by prefab name, so prefabs sharing a name share one box.
            if (boxes.TryGetValue(prefab.name, out cached)) return cached;

            // Measured on a temporary copy far below the world, with network init suppressed.
            Vector3 spot = new Vector3(0f, -5000f, 0f);
            // The flag is cleared right after instantiating, so only this copy skips network init.
            ZNetView.m_forceDisableInit = true;
            GameObject copy = Object.Instantiate(prefab, spot, Quaternion.identity);
            ZNetView.m_forceDisableInit = false;
            bool any = false;
            Bounds box = new Bounds(Vector3.zero, Vector3.zero);
            foreach (Collider c in copy.GetComponentsInChildren<Collider>())
            {
                // Trigger and disabled colliders don't count toward the size.
                if (c.isTrigger || !c.enabled) continue;
                Bounds b = c.bounds;
                // Collider bounds are in world space. Subtracting the spawn point makes them
                // relative to the prefab origin, which the identity rotation keeps axis-aligned.
                b.center = b.center - spot;
                if (!any) { box = b; any = true; } else { box.Encapsulate(b); }
            }
            // Destroyed in the same call, so the copy never lives into another frame.
            Object.DestroyImmediate(copy);
            // The fallback is a 1 m cube resting on the origin, spanning y from 0 to 1.
            if (!any) box = new Bounds(Vector3.up * 0.5f, Vector3.one); // no collider at all
            boxes[prefab.name] = box;
            return box;
        }

        /// <summary>
        /// Rotates all eight corners and returns their axis-aligned hull. A 1×1 footprint turned
        /// 45° becomes about 1.414 wide.
        /// </summary>
        internal static Bounds Transform(Bounds lb, Vector3 pos, Quaternion rot)
        {
            Bounds b = new Bounds(pos + rot * lb.center, Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick the sign on x, y and z, so i=0 is the min corner and
                // i=7 the max.
                Vector3 corner = lb.center + Vector3.Scale(lb.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                b.Encapsulate(pos + rot * corner);
            }
            return b;
        }
    }
}
