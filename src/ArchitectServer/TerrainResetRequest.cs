/*
 * Decides whether an admin may reset the terrain in a circle. The request must be small and well
 * formed, rate-limited per sender, from an enabled admin, centred within 60 m of the sender's
 * character and inside both the player's area and the bench rules. Every request whose token could
 * be read gets an answer carrying the token, a hash of the raw request and the verdict.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ArchitectServer
{
    internal static class TerrainResetRequest
    {
        /// <summary>
        /// Last accepted request time per sender; Net.Unregister clears it.
        /// </summary>
        static readonly Dictionary<long, float> lastItems = new Dictionary<long, float>();

        internal static void Clear()
        {
            lastItems.Clear();
        }

        internal static void Receive(long sender, ZPackage package)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // Requests over 256 bytes are dropped without any reply.
            if (ZRoutedRpc.instance == null || package == null || package.Size() > 256) return;
            string token = null;
            // Hashes the whole raw request before reading, so the reply can be tied to these exact
            // bytes.
            string point = Plugin.Hash(Convert.ToBase64String(package.GetArray()));
            bool accepted = false;
            try
            {
                token = package.ReadString();
                Vector3 origin = package.ReadVector3();
                float radius = package.ReadSingle();
                // The token must be 32 characters and no bytes may follow the radius.
                if (token.Length != 32 || package.GetPos() != package.Size() ||
                    !Architect.TerrainResetRule.IsFinite(origin.y) ||
                    !Architect.TerrainResetRule.Valid(origin.x, origin.z, radius))
                    throw new Exception("invalid request");
                float last;
                // This return leaves the method, so a repeat within 2 seconds gets no reply at
                // all.
                if (lastItems.TryGetValue(sender, out last) && Time.unscaledTime - last < 2f) return;
                lastItems[sender] = Time.unscaledTime;
                string reason;
                List<Area> player;
                // Requires both admin and enabled permission; an admin outside Allowed is refused.
                if (!Net.IsAdmin(sender) || !Net.Can(sender, out reason, out player)) throw new Exception("no enabled admin permission");
                var info = ZNet.instance.GetPeer(sender);
                var character = info != null ? ZDOMan.instance.GetZDO(info.m_characterID) : null;
                if (character == null) throw new Exception("character missing");
                var actor = character.GetPosition();
                if (!Architect.TerrainResetRule.IsFinite(actor.x) || !Architect.TerrainResetRule.IsFinite(actor.y) ||
                    !Architect.TerrainResetRule.IsFinite(actor.z) ||
                    Vector3.Distance(actor, origin) > 60f)
                    throw new Exception("center too far or invalid position");
                var points = new List<Vector3>();
                points.Add(origin);
                // The margin radius + 1 requires the whole circle, plus 1 m, to lie inside one of
                // the player's areas.
                if (!Rules.Fits(player, points, radius + 1f, out reason) || !BenchArea.AllowsReset(origin, radius))
                    throw new Exception("outside the spawn island or the authorized area");
                accepted = true;
                Plugin.Log.LogInfo("terrain reset authorized for admin at " + origin.x.ToString("F1") + "," + origin.z.ToString("F1") + ", radius " + radius.ToString("F1"));
            }
            catch (Exception e) { Plugin.Log.LogWarning("terrain reset refused: " + e.Message); }
            // A null token means the string could not be read, so there is nothing to answer.
            if (token == null) return;
            var result = new ZPackage();
            result.Write(token);
            result.Write(point);
            result.Write(accepted);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "Architect_ResetTerrenoValidado_v1", result);
        }
    }
}
