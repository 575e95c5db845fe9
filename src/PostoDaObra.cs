/*
 * Sets up a temporary construction site around a blueprint footprint: it checks ground, water,
 * claimed areas and overlaps for a spot, places and pays for a workbench or chest there, moves the
 * player's own chests to a ring around the bench, and later removes the temporary benches. The
 * pieces share three static states: the list of source chests filled by PodeIniciar and read by
 * PodePagar, PagarReceita and Criar; the set of benches already sent for removal; and a counter
 * that Interromper advances. PodeIniciar has to run before Criar so that chests near the site
 * count toward costs.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
namespace Architect
{
    internal static class PostoDaObra
    {
        internal static bool MesaCriada;
        /// <summary>
        /// Holds the network ids of temporary benches that LimparMesas has asked to remove, so a
        /// bench is removed at most once and Retirando can report it.
        /// </summary>
        private static readonly HashSet<ZDOID> retirando = new HashSet<ZDOID>();
        private static int geracao;
        /// <summary>
        /// Any non-trigger collider on these layers inside the box in Bom rejects the spot.
        /// </summary>
        private static readonly int solidos = LayerMask.GetMask(new[] { "piece", "piece_nonsolid", "Default", "static_solid", "Default_small", "vehicle", "character", "character_net" });
        /// <summary>
        /// Returns true only for a piece with a valid network view whose id LimparMesas has
        /// recorded.
        /// </summary>
        internal static bool Retirando(Piece p) { ZNetView z = (p == null) ? null : p.GetComponent<ZNetView>(); return z != null && z.IsValid() && retirando.Contains(z.GetZDO().m_uid); }
        /// <summary>
        /// With no source chests, Disponivel and PagarReceita fall back to the player's inventory
        /// alone, and the chest loop in Criar has nothing to check.
        /// </summary>
        internal static void PrepararCriacaoAvulsa() => fontesPosto.Clear();
        internal static void Interromper() => geracao++;
        /// <summary>
        /// A bench is temporary only if it is the workbench prefab and its shared data carries the
        /// architect_obra flag, which Criar sets after placing it.
        /// </summary>
        internal static bool MesaTemporaria(Piece p)
        {
            ZNetView z = (p == null) ? null : p.GetComponent<ZNetView>();
            return p != null && Utils.GetPrefabName(p.gameObject) == "piece_workbench" && z != null && z.IsValid() && z.GetZDO().GetBool("architect_obra");
        }
        internal static void LimparMesas(Vector3 centro)
        {
            Player jogador = Player.m_localPlayer;
            if (jogador == null || !Net.Released()) return;
            List<Piece> pecas = new List<Piece>(); Piece.GetAllPiecesInRadius(centro, 80f, pecas);
            foreach (Piece pc in pecas)
            {
                // Only the local player's own temporary benches in accessible areas qualify; build
                // benches and benches with a pending dismantle request are left alone.
                if (!MesaTemporaria(pc) || BuildBench.Eh(pc) || BenchRequest.IsDismantle(pc) || pc.GetCreator() != jogador.GetPlayerID() ||
                    !PrivateArea.CheckAccess(pc.transform.position, 0f, false, false)) continue;
                ZNetView z = pc.GetComponent<ZNetView>();
                WearNTear desgaste = pc.GetComponent<WearNTear>();
                // Removal needs ownership of the network object and no container underneath;
                // HashSet.Add returning false skips benches already being removed.
                if (desgaste == null || !z.IsOwner() || pc.GetComponentInChildren<Container>() != null || !retirando.Add(z.GetZDO().m_uid)) continue;
                desgaste.Remove(false);
            }
        }
        /// <summary>
        /// Takes ground height at a 3×3 grid over the footprint's base and lowers the piece onto
        /// the lowest point, never raising it. Example: y 10 with a box bottom at −0.5 gives a base
        /// of 9.5; lowest ground 9.0 gives a 0.5 m gap, so the new y is 9.0 + 0.5 + 0.02 = 9.52.
        /// </summary>
        internal static void Assentar(Piece p)
        {
            if (p == null || ZoneSystem.instance == null) return;
            ZNetView z = p.GetComponent<ZNetView>(); if (z == null || !z.IsValid() || !z.IsOwner()) return;
            Bounds local = BlueprintData.LocalBox(p.gameObject);
            float menor = float.MaxValue;
            for (int i = 0; i <= 2; i++) for (int j = 0; j <= 2; j++)
            {
                Vector3 ponto = p.transform.position + p.transform.rotation * new Vector3(
                    Mathf.Lerp(local.min.x, local.max.x, i / 2f), 0f,
                    Mathf.Lerp(local.min.z, local.max.z, j / 2f));
                // If any sample has no ground height, the piece is left where it is.
                if (!ZoneSystem.instance.GetGroundHeight(ponto, out float terreno)) return;
                menor = Mathf.Min(menor, terreno);
            }
            float atual = p.transform.position.y + local.min.y;
            // Gaps under 0.15 m, and bases already below ground (negative gaps), are left
            // unchanged.
            if (atual - menor < 0.15f) return;
            Vector3 novo = p.transform.position; novo.y = menor - local.min.y + 0.02f;
            // Updates both the transform and the shared object data so other clients get the new
            // position; SyncTransforms lets physics queries see it at once.
            z.transform.position = novo; z.GetZDO().SetPosition(novo); Physics.SyncTransforms();
            Plugin.Dizer($"bancada da obra assentada no chão ({atual - menor:0.00} m abaixo)");
        }
        internal static void Cancelar(Vector3 centro)
        {
            Interromper();
            LimparMesas(centro);
        }
        /// <summary>
        /// Samples the ground on a grid over the footprint, grown by 0.12 m on each side, with
        /// samples at most 0.35 m apart. A 2 m wide box spans 2.24 m, which gives ceil(6.4) = 7
        /// cells and 8 samples per row. Every sample must be finite and at least 1 m above
        /// Build.Mar and 0.65 m above the local water level. The spread may not exceed 0.30 m. The
        /// area must be accessible and free of other colliders, and the piece must have direct
        /// support.
        /// </summary>
        internal static bool Bom(Piece modelo, Vector3 ponto, Quaternion giro, Transform ignorar, out Vector3 nivel)
        {
            nivel = ponto;
            if (modelo == null || ZoneSystem.instance == null) return false;
            Bounds caixa = BlueprintData.LocalBox(modelo.gameObject);
            float xi = caixa.min.x - 0.12f, xf = caixa.max.x + 0.12f, zi = caixa.min.z - 0.12f, zf = caixa.max.z + 0.12f;
            int cx = Mathf.Max(1, Mathf.CeilToInt((xf - xi) / 0.35f)), cz = Mathf.Max(1, Mathf.CeilToInt((zf - zi) / 0.35f));
            float menor = float.MaxValue, maior = float.MinValue;
            for (int gx = 0; gx <= cx; gx++) for (int gz = 0; gz <= cz; gz++)
            {
                Vector3 local = new Vector3(Mathf.Lerp(xi, xf, (float)gx / cx), 0f, Mathf.Lerp(zi, zf, (float)gz / cz));
                Vector3 prova = ponto + giro * local;
                if (!ZoneSystem.instance.GetGroundHeight(prova, out float solo) || float.IsNaN(solo) || float.IsInfinity(solo)) return false;
                WaterVolume agua = null; float nivelMar = Floating.GetWaterLevel(new Vector3(prova.x, solo, prova.z), ref agua);
                if (float.IsNaN(nivelMar) || float.IsPositiveInfinity(nivelMar)) return false;
                float marMin = Mathf.Max(Build.Mar + 1f, nivelMar + 0.65f);
                if (solo < marMin) return false;
                menor = Mathf.Min(menor, solo); maior = Mathf.Max(maior, solo);
            }
            if (maior - menor > 0.30f) return false;
            // The returned level sets the box bottom 0.02 m above the lowest sample.
            nivel.y = menor - caixa.min.y + 0.02f;
            // The access radius is the horizontal half-diagonal of the box plus 0.15 m.
            if (!PrivateArea.CheckAccess(nivel, new Vector2(caixa.extents.x, caixa.extents.z).magnitude + 0.15f, false, false)) return false;
            Physics.SyncTransforms();
            Collider[] porBaixo = Physics.OverlapBox(nivel + giro * caixa.center, caixa.extents + new Vector3(0.10f, 0.01f, 0.10f),
                giro, solidos, QueryTriggerInteraction.Ignore);
            foreach (Collider c in porBaixo)
                if (c != null && (ignorar == null || !c.transform.IsChildOf(ignorar))) return false;
            return SuporteDaPlanta.ApoioDireto(modelo, nivel, giro);
        }
        /// <summary>
        /// Rotates the point into the footprint's frame around the anchor and tests only X and Z
        /// against the bounds widened by the margin; height is ignored.
        /// </summary>
        private static bool Fora(Vector3 p, Bounds b, Vector3 ancora, Quaternion q, float margem)
        {
            Vector3 l = Quaternion.Inverse(q) * (p - ancora);
            return l.x < b.min.x - margem || l.x > b.max.x + margem || l.z < b.min.z - margem || l.z > b.max.z + margem;
        }
        /// <summary>
        /// Gives a yaw-only rotation toward the target, rounded to 22.5° steps; for example, 100°
        /// becomes round(4.44) × 22.5 = 90°. Points less than 0.1 m apart horizontally get yaw 0.
        /// </summary>
        internal static Quaternion Olhar(Vector3 de, Vector3 para)
        {
            Vector3 dir = para - de; dir.y = 0f;
            float yaw = dir.sqrMagnitude > 0.01f ? Quaternion.LookRotation(dir).eulerAngles.y : 0f;
            return Quaternion.Euler(0f, Mathf.Round(yaw / 22.5f) * 22.5f, 0f);
        }
        /// <summary>
        /// Moving requires all of the following: the player built the chest, it is a site chest, it
        /// is not open, this client owns a valid network view with no rigidbody parent, and the
        /// area is accessible.
        /// </summary>
        internal static bool PodeMover(Container c, Player pl)
        {
            Piece base_ = c == null ? null : c.GetComponentInParent<Piece>();
            ZNetView r = c == null ? null : BauDaObra.Rede(c);
            return pl != null && base_ != null && base_.GetCreator() == pl.GetPlayerID() && BauDaObra.Eh(c) && !c.IsInUse() &&
                r != null && r.IsValid() && r.IsOwner() && r.GetComponentInParent<Rigidbody>() == null &&
                PrivateArea.CheckAccess(base_.transform.position, 0f, false, false);
        }
        /// <summary>
        /// Gives a site chest a position and rotation sync component if it lacks one, and clears
        /// the static-position flag on its wear component, so that later moves can be replicated.
        /// </summary>
        internal static void Sincronizar(Container c)
        {
            if (c == null || !BauDaObra.Eh(c)) return;
            ZNetView z = BauDaObra.Rede(c); if (z == null || !z.IsValid() || z.GetComponentInParent<Rigidbody>() != null) return;
            ZSyncTransform sync = z.GetComponent<ZSyncTransform>();
            if (sync == null) { sync = z.gameObject.AddComponent<ZSyncTransform>(); sync.m_syncPosition = true; sync.m_syncRotation = true; sync.m_syncScale = false; sync.m_syncBodyVelocity = false; }
            WearNTear desgaste = z.GetComponent<WearNTear>();
            if (desgaste != null) desgaste.m_staticPosition = false;
        }
        private static bool Mover(Container c, Player pl, Vector3 ponto, Quaternion q)
        {
            if (!PodeMover(c, pl) || !Net.Released()) return false;
            Piece piece = c.GetComponentInParent<Piece>();
            // Passes the chest's own piece as the ignored transform, so its current colliders do
            // not block the new spot.
            if (!Bom(piece, ponto, q, piece.transform, out Vector3 nivel)) return false;
            Sincronizar(c);
            // Writes the transform and the shared data, then forces an immediate sync.
            ZNetView z = BauDaObra.Rede(c); z.transform.position = nivel; z.transform.rotation = q; z.GetZDO().SetPosition(nivel); z.GetZDO().SetRotation(q);
            ZSyncTransform sync = z.GetComponent<ZSyncTransform>(); if (sync != null) sync.SyncNow();
            Physics.SyncTransforms();
            return true;
        }
        /// <summary>
        /// Chests whose contents count toward and pay for site costs, in the order they were found.
        /// </summary>
        private static readonly List<Container> fontesPosto = new List<Container>();

        private static void PrepararFontes(Vector3 ancora, Bounds total, float giro, Player pl)
        {
            fontesPosto.Clear();
            List<Piece> pecas = new List<Piece>(); Piece.GetAllPiecesInRadius(ancora, 80f, pecas);
            Quaternion q = Quaternion.Euler(0f, giro, 0f);
            foreach (Piece pc in pecas)
            {
                // Keeps the player's own chests lying at least 1.5 m outside the footprint, not on
                // a rigidbody, not open, with a valid view and accessible.
                if (pc == null || pc.GetCreator() != pl.GetPlayerID() || !Fora(pc.transform.position, total, ancora, q, 1.5f) ||
                    pc.GetComponentInParent<Rigidbody>() != null) continue;
                Container c = pc.GetComponentInChildren<Container>();
                ZNetView r = c == null ? null : BauDaObra.Rede(c);
                if (c != null && BauDaObra.Eh(c) && !c.IsInUse() && r != null && r.IsValid() &&
                    PrivateArea.CheckAccess(pc.transform.position, 0f, false, false))
                    fontesPosto.Add(c);
            }
        }

        /// <summary>
        /// Coroutine that clears site chests off the footprint and arranges them around the bench,
        /// waiting one frame after each chest. Chests outside the footprint and within 10 m of the
        /// bench stay put and reserve their spot. Chests inside the footprint or farther away are
        /// moved if this client owns them. For the others, ownership is only requested, so they are
        /// not moved in this run.
        /// </summary>
        internal static IEnumerator TrazerBaus(Vector3 ancora, float giro, Bounds total, Piece mesa)
        {
            Player pl = Player.m_localPlayer;
            if (pl == null || mesa == null || !Net.Released()) yield break;
            Quaternion q = Quaternion.Euler(0f, giro, 0f);
            Vector3 mesaPos = mesa.transform.position;
            List<Piece> pecas = new List<Piece>(); Piece.GetAllPiecesInRadius(ancora, 80f, pecas);
            List<Container> baus = new List<Container>();
            List<Vector3> ocupados = new List<Vector3> { mesaPos };
            foreach (Piece pc in pecas)
            {
                Container c = pc == null ? null : pc.GetComponentInChildren<Container>();
                if (c == null || !BauDaObra.Eh(c)) continue;
                if (Fora(pc.transform.position, total, ancora, q, 1.5f) && Vector3.Distance(pc.transform.position, mesaPos) <= 10f)
                    ocupados.Add(pc.transform.position);
                else
                {
                    ZNetView r = BauDaObra.Rede(c);
                    if (pc.GetCreator() != pl.GetPlayerID() || c.IsInUse() || r == null || !r.IsValid()) continue;
                    if (r.IsOwner()) baus.Add(c);
                    else r.ClaimOwnership();
                }
            }
            if (baus.Count == 0) yield break;
            // Nearest chests to the bench get the first choice of spots.
            baus.Sort((a, b) => (a.transform.position - mesaPos).sqrMagnitude.CompareTo((b.transform.position - mesaPos).sqrMagnitude));
            foreach (Container host in baus)
            {
                // If the build phase leaves Pinned, the remaining chests are skipped.
                if (host == null || !PodeMover(host, pl) || Build.Phase != Phase.Pinned) continue;
                bool fixado = false;
                // Tries rings of 2.5, 3.7 … 11.9 m (9 rings), each with 24 angles 15° apart, and
                // takes the first free spot. A spot must be outside the footprint, at least 1.6 m
                // from every taken spot, and accepted by Mover.
                for (float distancia = 2.5f; distancia <= 12f && !fixado; distancia += 1.2f)
                    for (int i = 0; i < 24 && !fixado; i++)
                    {
                        float angulo = i * Mathf.PI / 12f;
                        Vector3 pos = mesaPos + new Vector3(Mathf.Cos(angulo) * distancia, 0f, Mathf.Sin(angulo) * distancia);
                        if (!Fora(pos, total, ancora, q, 1.5f) || ocupados.Exists(o => new Vector2(o.x - pos.x, o.z - pos.z).magnitude < 1.6f) ||
                            !Mover(host, pl, pos, Olhar(pos, mesaPos))) continue;
                        ocupados.Add(host.transform.position); fixado = true;
                    }
                yield return null;
            }
        }
        /// <summary>
        /// Gives the smallest squared distance from p to any chest, or the squared distance to the
        /// player when there is no chest. The values only serve for comparison.
        /// </summary>
        private static float DistanciaDosBaus(Vector3 p, List<Container> baus, Vector3 jogador)
        {
            float menor = float.MaxValue;
            foreach (Container b in baus)
                if (b != null) menor = Mathf.Min(menor, (p - b.transform.position).sqrMagnitude);
            return menor < float.MaxValue ? menor : (p - jogador).sqrMagnitude;
        }
        /// <summary>
        /// Adds the player's inventory to every source chest that is not open and has a valid view.
        /// </summary>
        private static int Disponivel(string nome, Player pl)
        {
            int total = pl.GetInventory().CountItems(nome, -1, true);
            foreach (Container c in fontesPosto)
                if (c != null && !c.IsInUse() && BauDaObra.Rede(c).IsValid()) total += c.GetInventory().CountItems(nome, -1, true);
            return total;
        }
        /// <summary>
        /// For each requirement, takes items from the player's inventory first, then from owned,
        /// unopened source chests in list order, and notifies PileTakeAll after each chest change.
        /// If the requirement still cannot be met, it throws; items already removed stay removed.
        /// </summary>
        private static void PagarReceita(Piece pc, Player pl)
        {
            foreach (Piece.Requirement req in pc.m_resources)
            {
                if (req.m_resItem == null || req.m_amount <= 0) continue;
                string nome = req.m_resItem.m_itemData.m_shared.m_name;
                int faltando = req.m_amount, daMao = Mathf.Min(faltando, pl.GetInventory().CountItems(nome, -1, true));
                pl.GetInventory().RemoveItem(nome, daMao, -1, true); faltando -= daMao;
                foreach (Container c in fontesPosto)
                {
                    if (faltando == 0) break;
                    if (c == null || c.IsInUse() || !BauDaObra.Rede(c).IsOwner()) continue;
                    Inventory baú = c.GetInventory();
                    int daqui = Mathf.Min(faltando, baú.CountItems(nome, -1, true));
                    baú.RemoveItem(nome, daqui, -1, true); faltando -= daqui;
                    PileTakeAll.Changed(baú);
                }
                if (faltando > 0) throw new System.InvalidOperationException("Materiais do posto mudaram durante a cobrança.");
            }
        }
        /// <summary>
        /// Refreshes the source chests, then accepts the site in either case. The first case is a
        /// usable existing workbench: the player's own, not temporary, at least 2 m outside the
        /// footprint, and closer than the larger footprint extent plus 20 m (extents 5×8 give 28
        /// m). The second case is that the materials for a new bench are available.
        /// </summary>
        internal static bool PodeIniciar(Vector3 ancora, float giro, Bounds total, out string motivo)
        {
            motivo = null;
            Player pl = Player.m_localPlayer;
            if (pl == null || ZNetScene.instance == null) { motivo = "Aguarde o carregamento do mundo."; return false; }
            PrepararFontes(ancora, total, giro, pl);
            List<Piece> pecas = new List<Piece>(); Piece.GetAllPiecesInRadius(ancora, 80f, pecas);
            bool bancadaDisponivel = false;
            Quaternion q = Quaternion.Euler(0f, giro, 0f);
            foreach (Piece pc in pecas)
            {
                if (pc == null || pc.GetCreator() != pl.GetPlayerID() || !Fora(pc.transform.position, total, ancora, q, 2f) ||
                    !PrivateArea.CheckAccess(pc.transform.position, 0f, false, false)) continue;
                string prefab = Utils.GetPrefabName(pc.gameObject);
                if (prefab != "piece_workbench" || MesaTemporaria(pc)) continue;
                if (Vector3.Distance(pc.transform.position, ancora) >= Mathf.Max(total.extents.x, total.extents.z) + 20f ||
                    !Bom(pc, pc.transform.position, pc.transform.rotation, pc.transform, out Vector3 ignoradoAqui)) continue;
                // A bench whose current height differs by 0.12 m or more from the level Bom
                // computes is floating or sunk, so it does not count.
                if (Mathf.Abs(ignoradoAqui.y - pc.transform.position.y) >= 0.12f) continue;
                bancadaDisponivel = true;
            }
            Piece mesa = ZNetScene.instance.GetPrefab("piece_workbench").GetComponent<Piece>();
            if (bancadaDisponivel || PodePagar(mesa, pl)) return true;
            motivo = "Faltam materiais para a bancada de construção. Deixe-os no inventário ou nos baús vinculados.";
            return false;
        }
        /// <summary>
        /// Each requirement is checked separately against the combined inventory and source chests.
        /// </summary>
        internal static bool PodePagar(Piece pc, Player pl)
        {
            foreach (Piece.Requirement req in pc.m_resources)
            {
                if (req.m_resItem == null || req.m_amount <= 0) continue;
                if (Disponivel(req.m_resItem.m_itemData.m_shared.m_name, pl) < req.m_amount) return false;
            }
            return true;
        }
        /// <summary>
        /// Sums the costs of the bench and/or chest per item name before checking them. If each
        /// needs 10 of an item, 20 must be available.
        /// </summary>
        private static bool Orcamento(Piece mesa, bool precisaMesa, Piece bau, bool precisaBau, Player pl)
        {
            Dictionary<string, int> total = new Dictionary<string, int>();
            Piece[] pecas = { precisaMesa ? mesa : null, precisaBau ? bau : null };
            foreach (Piece c in pecas)
            {
                if (c == null) continue;
                foreach (Piece.Requirement req in c.m_resources)
                {
                    if (req.m_resItem == null || req.m_amount <= 0) continue;
                    string nome = req.m_resItem.m_itemData.m_shared.m_name;
                    total.TryGetValue(nome, out int antes);
                    total[nome] = antes + req.m_amount;
                }
            }
            foreach (KeyValuePair<string, int> item in total) if (Disponivel(item.Key, pl) < item.Value) return false;
            return true;
        }

        internal static Piece Criar(Piece pc, Vector3 ponto, Quaternion q, Player pl)
        {
            if (!Net.Released() || !PodePagar(pc, pl)) return null;
            // Every source chest must be present, closed, valid and owned here, or nothing is
            // built; this keeps PagarReceita from skipping any chest.
            foreach (Container c in fontesPosto) if (c == null || c.IsInUse() || !BauDaObra.Rede(c).IsValid() || !BauDaObra.Rede(c).IsOwner()) return null;
            Piece criado = pc;
            // The mod's chest stands in for the wooden chest prefab only when checking whether the
            // player knows the recipe; this check is skipped when Net.Local is set.
            if (pc.gameObject.name == "architect_bau")
            {
                GameObject base_ = ZNetScene.instance.GetPrefab("piece_chest_wood");
                criado = base_ != null ? base_.GetComponent<Piece>() : null;
            }
            if (criado == null || (!Net.Local && !pl.HaveRequirements(criado, Player.RequirementMode.IsKnown))) return null;
            if (!Bom(pc, ponto, q, null, out Vector3 nivel)) return null;
            pl.PlacePiece(pc, nivel, q, false, false);
            List<Piece> proximos = new List<Piece>(); Piece.GetAllPiecesInRadius(nivel, 0.25f, proximos);
            // Finds the placed piece within 0.25 m by prefab name and creator; payment happens
            // only after it has been found.
            Piece feito = proximos.Find(delegate(Piece p) { return p != null && Utils.GetPrefabName(p.gameObject) == pc.gameObject.name && p.GetCreator() == pl.GetPlayerID(); });
            if (feito == null) return null;
            PagarReceita(pc, pl);
            ZNetView z = feito.GetComponent<ZNetView>(); if (z != null && z.IsValid()) z.GetZDO().Set("architect_obra", true);
            Container c2 = feito.GetComponentInChildren<Container>();
            // A placed container is marked as a site chest; otherwise the piece is registered as
            // the site bench.
            if (c2 != null) { BauDaObra.Marcar(c2); MobiliaDaObra.BauEm(c2); }
            else MobiliaDaObra.MesaEm(feito);
            return feito;
        }
    }
}
