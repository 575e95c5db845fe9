/*
 * Tests whether an item's footprint overlaps a scheduled task's footprint in the XZ plane, using
 * the separating axis test for two rotated rectangles. Height is ignored.
 */
using System;
using UnityEngine;

namespace Architect
{
    internal static class ScheduleRule
    {
        internal static bool Overlaps(Bounds box, Vector3 point, float rotation, BuildSchedule.Task original)
        {
            Quaternion itemTurn = Quaternion.Euler(0f, rotation, 0f), originalTurn = Quaternion.Euler(0f, original.Oang, 0f);
            // The box's local centre is rotated with the item, so an off-centre box is placed
            // correctly.
            Vector3 center = point + itemTurn * ((box.min + box.max) * 0.5f);
            Vector3 itemX = itemTurn * Vector3.right, itemZ = itemTurn * Vector3.forward;
            Vector3 originalX = originalTurn * Vector3.right, originalZ = originalTurn * Vector3.forward;
            // Half extents of the item box. Olx and Olz are added below as they are, so they act
            // as the task's half extents.
            float itemHalfX = (box.max.x - box.min.x) * 0.5f, itemHalfZ = (box.max.z - box.min.z) * 0.5f;
            float dx = center.x - original.Ox, dz = center.z - original.Oz;
            // For two rectangles, the four edge directions are the only axes that can separate
            // them.
            Vector3[] axes = { itemX, itemZ, originalX, originalZ };
            foreach (Vector3 axis in axes)
            {
                float distance = Math.Abs(dx * axis.x + dz * axis.z);
                float radius = itemHalfX * Math.Abs(itemX.x * axis.x + itemX.z * axis.z)
                    + itemHalfZ * Math.Abs(itemZ.x * axis.x + itemZ.z * axis.z)
                    + original.Olx * Math.Abs(originalX.x * axis.x + originalX.z * axis.z)
                    + original.Olz * Math.Abs(originalZ.x * axis.x + originalZ.z * axis.z);
                // A strict comparison, so rectangles that only touch still count as overlapping.
                if (distance > radius) return false;
            }
            return true;
        }
    }
}
