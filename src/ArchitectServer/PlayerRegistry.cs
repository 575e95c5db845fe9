using System;
using System.Collections.Generic;
using UnityEngine;

namespace ArchitectServer
{
    // The characters and ids the server has seen, written back to the cfg ("2 - Players") as a
    // lookup for whoever fills in Allowed and Admins: KnownPlayers holds "name (id)" items and
    // NicknamesToCopy the names alone. It grants nothing.
    internal static class PlayerRegistry
    {
        const int MaxKnown = 500;
        // name and id (as the platform gives it: 76561198... or Steam_...; empty if unknown),
        // oldest first
        static readonly List<KeyValuePair<string, string>> known = new List<KeyValuePair<string, string>>();
        static bool changed;
        static float nextLook;

        static readonly char[] separators = { ',', ';', '\n' };

        // Reads back what the cfg already lists.
        internal static void Start()
        {
            known.Clear();
            nextLook = 0f;
            foreach (var item in (Plugin.Known.Value ?? "").Split(separators, StringSplitOptions.RemoveEmptyEntries))
            {
                var t = item.Trim();
                int open = t.LastIndexOf('(');
                if (open > 0 && t.EndsWith(")")) Add(t.Substring(0, open).Trim(), t.Substring(open + 1, t.Length - open - 2).Trim());
                else Add(t, "");
            }
            foreach (var item in (Plugin.NicksToCopy.Value ?? "").Split(separators, StringSplitOptions.RemoveEmptyEntries))
                Add(item.Trim(), "");
            changed = false;
        }

        static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        static bool Add(string name, string id)
        {
            if (name.Length == 0 || name.Length > 64 || id.Length > 64) return false;
            for (int i = 0; i < known.Count; i++)
            {
                var k = known[i];
                if (!Same(k.Key, name)) continue;
                if (Same(k.Value, id) || id.Length == 0) return false;
                // a name seen before without an id gets it
                if (k.Value.Length == 0) { known[i] = new KeyValuePair<string, string>(name, id); changed = true; return true; }
            }
            known.Add(new KeyValuePair<string, string>(name, id));
            if (known.Count > MaxKnown) known.RemoveAt(0);
            changed = true;
            return true;
        }

        // A character that reached the server, with the id of its connection.
        internal static void Observe(string name, string id)
        {
            name = (name ?? "").Trim();
            id = (id ?? "").Trim();
            if (Add(name, id))
                Plugin.Log.LogInfo("player seen: " + name + (id.Length > 0 ? " (" + id + ")" : ""));
        }

        internal static void Update()
        {
            // Every few seconds the connected peers are looked at, also those without Architect.
            if (ZNet.instance != null && ZNet.instance.IsServer() && Time.unscaledTime >= nextLook)
            {
                nextLook = Time.unscaledTime + 5f;
                foreach (var peer in ZNet.instance.GetPeers())
                {
                    if (peer == null || string.IsNullOrEmpty(peer.m_playerName)) continue;
                    string id;
                    try { id = peer.m_socket != null ? peer.m_socket.GetHostName() ?? "" : ""; }
                    catch { id = ""; }
                    Observe(peer.m_playerName, id);
                }
            }
            if (!changed) return;
            changed = false;
            var items = new List<string>();
            var names = new List<string>();
            foreach (var k in known)
            {
                items.Add(k.Value.Length > 0 ? k.Key + " (" + k.Value + ")" : k.Key);
                if (!names.Exists(n => Same(n, k.Key))) names.Add(k.Key);
            }
            Plugin.Known.Value = string.Join(", ", items.ToArray());
            Plugin.NicksToCopy.Value = string.Join(", ", names.ToArray());
        }
    }
}
