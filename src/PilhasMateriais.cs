/*
 * Turns loose material counts into the game's resource-pile pieces, placed in rings around a
 * point. `Receita` accepts only the listed pile prefabs that have a single recoverable requirement
 * of more than one item. `Modelo` picks the known, permitted pile that uses the most of a resource
 * under a cap. `Restos` and `Empilhar` call `Modelo` again and again, so the largest piles are
 * used first. `Perto` finds the local player's removable piles nearby, nearest first. `PinsDaObra`
 * keeps minimap pins on tagged workbenches and refreshes them every two seconds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Architect
{
    // Pilhas de recurso do jogo, como peça colocável.
    internal static class PilhasMateriais
    {
        static readonly HashSet<string> nomes = new HashSet<string>
        {
            "bar_ancientmetal_stack", "bar_blackmetal_stack", "bar_bronze_stack",
            "bar_copper_stack", "bar_flametal_stack", "bar_gold_stack",
            "bar_iron_stack", "bar_silver_stack", "bar_tin_stack",
            "blackmarble_pile", "blackwood_stack", "bone_stack", "coal_pile",
            "flint_pile", "grausten_pile", "obsidian_pile", "skull_pile",
            "stone_pile", "treasure_pile", "treasure_stack",
            "wood_core_stack", "wood_fine_stack", "wood_frost_stack",
            "wood_stack", "wood_yggdrasil_stack"
        };

        /// <summary>
        /// Returns the pile's single requirement, or null for a prefab not in the set, one with
        /// zero or several requirements, an unrecoverable one, or one whose amount is 1 or less.
        /// </summary>
        internal static Piece.Requirement Receita(Piece p)
        {
            if (p == null || !nomes.Contains(Utils.GetPrefabName(p.gameObject)))
                return null;
            if (p.m_resources == null || p.m_resources.Length != 1)
                return null;
            Piece.Requirement r = p.m_resources[0];
            if (r == null || !r.m_recover || r.m_resItem == null || r.m_amount <= 1)
                return null;
            return r;
        }

        /// <summary>
        /// Returns an empty list when there is no local player.
        /// </summary>
        internal static List<Piece> Perto(Vector3 centro, float raio)
        {
            List<Piece> todas = new List<Piece>();
            List<Piece> ok = new List<Piece>();
            Player jogador = Player.m_localPlayer;
            if (jogador == null)
                return ok;
            Piece.GetAllPiecesInRadius(centro, raio, todas);
            foreach (Piece p in todas)
            {
                // Keeps only piles this player placed and may remove, that aren't under a
                // `Rigidbody`, and whose spot passes the ward access check.
                if (Receita(p) == null || !p.IsPlacedByPlayer()
                    || p.GetCreator() != jogador.GetPlayerID()
                    || !p.m_canBeRemoved
                    || p.GetComponentInParent<Rigidbody>() != null
                    || !PrivateArea.CheckAccess(p.transform.position,
                        0f, false, false))
                    continue;
                ZNetView z = p.GetComponent<ZNetView>();
                if (z == null || !z.IsValid())
                    continue;
                ok.Add(p);
            }
            // Sorts by squared distance, which gives the same order as true distance without a
            // square root.
            ok.Sort((a, b) =>
            {
                Vector3 a2 = a.transform.position - centro;
                Vector3 b2 = b.transform.position - centro;
                return a2.sqrMagnitude.CompareTo(b2.sqrMagnitude);
            });
            return ok;
        }

        /// <summary>
        /// With the default `maximo` this returns the largest known pile for the resource. Null
        /// means no pile fits, so a cap of 0 or 1 always yields null.
        /// </summary>
        internal static Piece Modelo(string recurso, int maximo = int.MaxValue)
        {
            if (ZNetScene.instance == null)
                return null;
            Piece melhor = null;
            foreach (string n in nomes)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(n);
                Piece p = prefab != null ? prefab.GetComponent<Piece>() : null;
                Piece.Requirement r = Receita(p);
                if (r == null || r.m_amount > maximo
                    || r.m_resItem.m_itemData.m_shared.m_name != recurso
                    || !Gate.PermitirPeca(p, out _))
                    continue;
                // The pile counts only if the local player already knows its recipe.
                if (Player.m_localPlayer == null
                    || !Player.m_localPlayer.HaveRequirements(p,
                        Player.RequirementMode.IsKnown))
                    continue;
                // Only a strictly larger amount replaces the current pick, so on a tie the first
                // pile met in the set's iteration is kept.
                if (melhor == null || r.m_amount > Receita(melhor).m_amount)
                    melhor = p;
            }
            return melhor;
        }

        // o que sobra de cada material depois de formar as maiores pilhas que cabem
        internal static Dictionary<string, int> Restos(Dictionary<string, int> mat)
        {
            // Works on a copy, so the caller's dictionary is left unchanged, and a material with
            // no pile keeps its full count.
            Dictionary<string, int> restos = new Dictionary<string, int>(mat);
            foreach (KeyValuePair<string, int> m in mat)
            {
                int resto = m.Value;
                Piece modelo;
                // Each pass picks the largest pile that fits, and the modulo leaves less than that
                // amount. The cap therefore shrinks until nothing fits. For example, with piles of
                // 50 and 20, 130 → 30 → 10.
                while ((modelo = Modelo(m.Key, resto)) != null)
                    resto %= Receita(modelo).m_amount;
                restos[m.Key] = resto;
            }
            return restos;
        }

        /// <summary>
        /// Coroutine that places piles from `mat`, subtracts what they used from `mat` itself, and
        /// adds each new piece to `formadas` when that list is not null.
        /// </summary>
        internal static IEnumerator Empilhar(Dictionary<string, int> mat, Vector3 centro, float raio,
            string madeira, int reservarMadeira, List<Piece> formadas)
        {
            Player jogador = Player.m_localPlayer;
            if (jogador == null)
                yield break;
            // Ordinal sort gives the same resource order on every run.
            List<string> ordem = new List<string>(mat.Keys);
            ordem.Sort(StringComparer.Ordinal);

            // pontos candidatos em anéis em volta do centro
            List<Vector3> lugar = new List<Vector3>();
            // Rings run every 2.5 m from 3 m out to `raio` + 10 m, with points about 2.8 m apart
            // along each ring and an angle step of at least 0.06 rad. At r = 3 the step is about
            // 0.93 rad, giving 7 points.
            for (float r = 3f; r <= raio + 10f; r += 2.5f)
            {
                for (float a2 = 0f; a2 < Mathf.PI * 2f;
                     a2 += Mathf.Max(0.06f, 2.8f / r))
                    lugar.Add(centro + new Vector3(
                        Mathf.Cos(a2) * r, 0f, Mathf.Sin(a2) * r));
            }

            // This index is shared across resources, so a spot already tried or used is never
            // tried again.
            int desde = 0;
            foreach (string recurso in ordem)
            {
                Piece modelo = PilhasMateriais.Modelo(recurso);
                if (modelo == null)
                    continue;
                // Keeps `reservarMadeira` of the chosen wood out of the piles.
                int guarda = recurso == madeira ? reservarMadeira : 0;

                // The cap is what is left after the reserve, clamped at 0, so the loop ends once
                // too little remains for any pile.
                while ((modelo = PilhasMateriais.Modelo(recurso,
                    Mathf.Max(0, mat[recurso] - guarda))) != null)
                {
                    Piece.Requirement rc = PilhasMateriais.Receita(modelo);
                    // Stops the whole coroutine if the local player changed or the `Net`
                    // conditions no longer hold.
                    if (Player.m_localPlayer != jogador || !Net.Released() || !Net.Dismantle)
                        yield break;
                    bool achou = false;
                    while (desde < lugar.Count)
                    {
                        Vector3 pos = lugar[desde++];
                        // Yields every 10 candidates to spread the placement checks over several
                        // frames.
                        if (desde % 10 == 0)
                            yield return null;
                        Quaternion rot = PostoDaObra.Olhar(pos, centro);
                        if (!PostoDaObra.Bom(modelo, pos, rot, null, out Vector3 apontado))
                            continue;
                        // Taken before placing, so the new piece can be found as the one that
                        // wasn't there.
                        List<Piece> antes = new List<Piece>();
                        Piece.GetAllPiecesInRadius(apontado, 0.1f, antes);
                        try
                        {
                            // A throw is only logged; the search below still decides whether a
                            // piece appeared.
                            jogador.PlacePiece(modelo, apontado, rot, false, false);
                        }
                        catch (Exception e)
                        {
                            Plugin.Log.LogWarning("Pilha: " + e.Message);
                        }
                        List<Piece> depois = new List<Piece>();
                        Piece.GetAllPiecesInRadius(apontado, 0.1f, depois);
                        foreach (Piece nova in depois)
                        {
                            if (nova == null || antes.Contains(nova)
                                || nova.GetCreator() != jogador.GetPlayerID()
                                || Utils.GetPrefabName(nova.gameObject)
                                    != Utils.GetPrefabName(modelo.gameObject))
                                continue;
                            // Counts as placed only a new piece of the same prefab made by this
                            // player.
                            mat[recurso] -= rc.m_amount;
                            formadas?.Add(nova);
                            achou = true;
                            break;
                        }
                        if (achou)
                        {
                            // Syncs transforms so the next checks and radius queries see the piece
                            // just placed.
                            Physics.SyncTransforms();
                            yield return null;
                            break;
                        }
                    }
                    // With no spot left, this resource stops; later resources begin from the same
                    // exhausted index.
                    if (!achou)
                        break;
                }
            }
        }
    }

    internal static class PinsDaObra
    {
        /// <summary>
        /// Private static list of all crafting stations, read through reflection.
        /// </summary>
        static readonly System.Reflection.FieldInfo estacoes =
            AccessTools.Field(typeof(CraftingStation), "m_allStations");
        static readonly System.Reflection.FieldInfo pins =
            AccessTools.Field(typeof(Minimap), "m_pins");
        static float proxima;

        /// <summary>
        /// Gives the pin label from the request type stored on the piece's ZDO. It returns null for
        /// pieces flagged as the build table, for unknown types and for invalid views.
        /// </summary>
        static string Nome(Piece p)
        {
            ZNetView z = p != null ? p.GetComponent<ZNetView>() : null;
            if (z == null || !z.IsValid())
                return null;
            if (z.GetZDO().GetBool("architect_mesa_obra", false))
                return null;
            string tipo = z.GetZDO().GetString("architect_pedido_tipo", "");
            if (tipo == "montar")
                return "Architect: Construção";
            if (tipo == "desmontar")
                return "Architect: Desconstrução";
            return null;
        }

        /// <summary>
        /// Returns true when a matching pin already exists or has just been added, and false when
        /// the piece is skipped.
        /// </summary>
        internal static bool Registrar(Piece p)
        {
            Player jogador = Player.m_localPlayer;
            string nome = Nome(p);
            if (jogador == null || p == null || p.GetCreator() != jogador.GetPlayerID()
                || nome == null || Minimap.instance == null
                || !p.gameObject.activeInHierarchy)
                return false;
            WearNTear wnt = p.GetComponent<WearNTear>();
            // A piece at zero health gets no pin.
            if (wnt != null && wnt.GetHealthPercentage() <= 0f)
                return false;

            var lista = pins.GetValue(Minimap.instance) as List<Minimap.PinData>;
            if (lista != null)
                foreach (Minimap.PinData pin in lista)
                {
                    // Owner 0 marks a local pin. A pin with the same label within 0.5 m (0.25
                    // squared) counts as this piece's pin, which avoids duplicates.
                    if (pin.m_ownerID != 0L || pin.m_name != nome)
                        continue;
                    if ((pin.m_pos - p.transform.position).sqrMagnitude < 0.25f)
                        return true;
                }
            Minimap.instance.AddPin(p.transform.position, Minimap.PinType.Icon3,
                nome, true, false);
            return true;
        }

        internal static void Remover(Piece p)
        {
            Player jogador = Player.m_localPlayer;
            string nome = Nome(p);
            if (jogador == null || p == null || p.GetCreator() != jogador.GetPlayerID()
                || nome == null || Minimap.instance == null)
                return;
            var lista = pins.GetValue(Minimap.instance) as List<Minimap.PinData>;
            if (lista == null)
                return;
            // Loops over a copy because `RemovePin` changes the list being read.
            foreach (Minimap.PinData pin in new List<Minimap.PinData>(lista))
                if (pin.m_ownerID == 0L && pin.m_name == nome
                    && (pin.m_pos - p.transform.position).sqrMagnitude < 0.25f)
                    Minimap.instance.RemovePin(pin);
        }

        /// <summary>
        /// Uses unscaled time, so the two-second throttle does not depend on the time scale.
        /// </summary>
        internal static void Update()
        {
            if (Time.unscaledTime < proxima || Minimap.instance == null
                || Player.m_localPlayer == null)
                return;
            proxima = Time.unscaledTime + 2f;

            var st = estacoes.GetValue(null) as List<CraftingStation>;
            if (st == null)
                return;
            // Only workbenches are checked here, and `Registrar` still requires the request tag.
            foreach (CraftingStation cs in st)
                if (cs != null && cs.m_name == "$piece_workbench")
                    Registrar(cs.GetComponent<Piece>());
        }
    }

}
