using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Architect
{
    // Brought over from AtualizacaoObra.6.cs (ConferirProtegido, Conferir), which has no EN twin.
    internal static partial class BuildUpgrade
    {
        /// <summary>
        /// C# forbids a yield inside a try with a catch, so this steps Check by hand to catch each
        /// step's exception and end cleanly instead of leaving the check stuck.
        /// </summary>
        private static IEnumerator CheckProtected(Piece workbench)
        {
            IEnumerator e = Check(workbench);
            while (true)
            {
                bool advanced = false;
                object value = null;
                try
                {
                    advanced = e.MoveNext();
                    if (advanced) value = e.Current;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("Check build: " + ex);
                    advanced = false;
                }

                // Runs on normal end and after an exception alike, so verifying and Owner are
                // always reset.
                if (!advanced) { verifying = false; Owner.Use(null); yield break; }
                yield return value;
            }
        }

        private static IEnumerator Check(Piece workbench)
        {
            Vector3 center = workbench.transform.position;

            List<Piece> origin = AreaPieces(SelectionShape.NewItem(0, center.x, center.z, 50f, 0f, 0f));
            if (origin.Count == 0)
            {
                Plugin.Avisar("None of your pieces are inside the area.");
                yield break;
            }

            Alignment chosen = new Alignment();
            IEnumerator recognize = Recognize(origin, null, null, chosen);
            while (recognize.MoveNext()) yield return recognize.Current;
            if (chosen.BlueprintData == null)
            {
                Plugin.Avisar("Could not confirm a unique alignment with the existing build.");
                yield break;
            }

            BlueprintData blueprintData = chosen.BlueprintData;
            blueprintData.Position(chosen.Anchor, chosen.Rotation);

            DifferentialUpgradeRule.Result drawing = DifferentialUpgradeRule.Compare(
                Points(origin), blueprintData.Pieces.Select(pc => Point(pc.Name, pc.Pos, pc.Rot)).ToList());
            HashSet<int> draw = new HashSet<int>(drawing.Add);

            List<BlueprintPart> structural = new List<BlueprintPart>();
            List<BlueprintPart> decoration = new List<BlueprintPart>();
            List<BlueprintPart> missing = new List<BlueprintPart>();
            List<BlueprintPart> hanging = new List<BlueprintPart>();
            int missingStructure = 0;
            for (int i = 0; i < blueprintData.Pieces.Count; i++)
            {
                BlueprintPart part = blueprintData.Pieces[i];
                bool isStructural = Structural(part);
                if (!draw.Contains(i))
                {
                    (isStructural ? structural : decoration).Add(part);
                    continue;
                }

                if (isStructural) { missingStructure++; hanging.Add(part); }
                else missing.Add(part);
            }

            // Indices past the end of origin are skipped.
            List<Piece> removed = drawing.TakeOut.Where(i => i < origin.Count).Select(i => origin[i]).ToList();

            int rounds = 0;
            // Iterates over a copy because matching pieces are removed from missing. A missing piece
            // that overlaps one marked for removal is dropped.
            foreach (BlueprintPart part in missing.ToList())
            {
                List<BlueprintPart> one = new List<BlueprintPart> { part };
                if (removed.Any(p => Build.InterferesWith(p, one))) missing.Remove(part);
                // The counter is shared with the later loop, so the coroutine gives up a frame every
                // 16 overlap checks in total.
                if (++rounds % 16 == 0) yield return null;
            }

            Plugin.Log.LogInfo($"Check build {blueprintData.Name}: {drawing.Keep.Count} of {blueprintData.Pieces.Count} in place; missing {missingStructure} of structure and {missing.Count} of decoration.");
            if (!PendingComfortRule.WholeStructure(structural.Count, structural.Count + missingStructure))
            {
                Plugin.Avisar("This blueprint is already complete.");
                yield break;
            }

            ConsertoObra.Registrar(workbench, blueprintData.Name, blueprintData.Pieces);
            foreach (BlueprintPart part in hanging.ToList())
            {
                List<BlueprintPart> one = new List<BlueprintPart> { part };
                if (removed.Any(p => Build.InterferesWith(p, one))) hanging.Remove(part);
                if (++rounds % 16 == 0) yield return null;
            }

            // Missing structural pieces go ahead of decoration in the pending list.
            missing.InsertRange(0, hanging);
            if (missing.Count == 0)
            {
                Plugin.Avisar("This blueprint is already complete.");
                yield break;
            }

            Bounds shape = blueprintData.Total;
            // Example: a largest |x| of 4 and a largest |z| of 3 give sqrt(16 + 9) + 1 = 6.
            float reach = new Vector2(Mathf.Max(Mathf.Abs(shape.min.x), Mathf.Abs(shape.max.x)),
                Mathf.Max(Mathf.Abs(shape.min.z), Mathf.Abs(shape.max.z))).magnitude + 1f;
            PendingComfort.Save(blueprintData.Name, chosen.Anchor, reach, structural, missing, decoration);
        }
    }
}
