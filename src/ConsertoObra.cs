/*
 * Records the prefab name, position and rotation of each part of a build into a per-bench JSON
 * file, and later repairs only the parts still standing at those exact spots. RegistrarEmPartes
 * builds the record as a coroutine, runs the serialization through BuildWork.Tally and saves the
 * result with a backup file; Registrar hands that same coroutine to BuildWork.Finish. Interagir
 * loads the record, asks for confirmation and starts RepararRegistrada, which sets and then clears
 * the shared reparando flag that Ocupada exposes. Consertar is a separate path: after a one-second
 * delay it repairs damaged parts of one creator inside a vertical cylinder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

namespace Architect
{
    /// <summary>Conserta a obra registrada pela bancada, sem reconstruir peças ausentes.</summary>
    internal static class ConsertoObra
    {
        /// <summary>
        /// One recorded part: the prefab name to match, plus the position and quaternion
        /// components, which are rebuilt into a Vector3 and a Quaternion on repair.
        /// </summary>
        private sealed class Alvo
        {
            public string Nome;
            public float X, Y, Z;
            public float Qx, Qy, Qz, Qw;
        }

        private sealed class Registro
        {
            public string Nome;
            public List<Alvo> Pecas = new List<Alvo>();
        }

        /// <summary>
        /// Set when a repair is confirmed and cleared in RepararRegistrada's finally block, so it
        /// blocks a second Interagir while that repair runs.
        /// </summary>
        private static bool reparando;
        internal static bool Ocupada { get { return reparando; } }

        /// <summary>
        /// Returns null for a null bench or one without a valid network view; otherwise it hashes
        /// the world id and the bench's ZDO uid, so each bench in each world maps to its own file.
        /// </summary>
        private static string Arquivo(Piece mesa)
        {
            ZNetView nv = mesa != null ? mesa.GetComponent<ZNetView>() : null;
            if (nv == null || !nv.IsValid()) return null;
            return Path.Combine(BlueprintData.StateFolder,
                "manutencao-" + Plugin.Hash(Net.WorldId() + "|" + nv.GetZDO().m_uid) + ".json");
        }

        internal static bool TemRegistro(Piece mesa)
        {
            string arquivo = Arquivo(mesa);
            return arquivo != null && File.Exists(arquivo);
        }

        internal static void Registrar(Piece mesa, string nome, IEnumerable<BlueprintPart> pecas)
        {
            BuildWork.Finish(RegistrarEmPartes(mesa, nome, pecas));
        }

        /// <summary>
        /// Records nothing when Arquivo yields no path. It yields whenever the frame budget is
        /// spent while copying parts, then polls the serialization task once per frame. A failed
        /// save is logged, not thrown.
        /// </summary>
        internal static System.Collections.IEnumerator RegistrarEmPartes(Piece mesa, string nome, IEnumerable<BlueprintPart> pecas)
        {
            string arquivo = Arquivo(mesa);
            if (arquivo == null) yield break;
            Registro r = new Registro { Nome = nome };
            foreach (BlueprintPart p in pecas)
            {
                if (Budget.Finished()) yield return null;
                r.Pecas.Add(new Alvo { Nome = p.Name, X = p.Pos.x, Y = p.Pos.y, Z = p.Pos.z,
                    Qx = p.Rot.x, Qy = p.Rot.y, Qz = p.Rot.z, Qw = p.Rot.w });
            }
            Task<string> json = BuildWork.Tally(() => Newtonsoft.Json.JsonConvert.SerializeObject(r));
            while (!json.IsCompleted) yield return null;
            try
            {
                Directory.CreateDirectory(BlueprintData.StateFolder);
                FileActionsRule.Save(arquivo, json.Result, arquivo + ".bak");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Registro de manutenção: " + e.Message); }
        }

        internal static void Interagir(Piece mesa)
        {
            // Refuses to start while this repair or any other build, dismantle, comfort or upgrade
            // operation is running.
            if (reparando || Build.Busy || Dismantle.Busy || PendingComfort.Busy || BuildUpgrade.Busy)
            {
                Plugin.Avisar("Aguarde a operação atual terminar."); return;
            }
            if (!BuildBench.CanUse(mesa) || !Net.Assemble) return;
            Registro r = null;
            try
            {
                string arquivo = Arquivo(mesa);
                if (arquivo != null && File.Exists(arquivo))
                    r = Newtonsoft.Json.JsonConvert.DeserializeObject<Registro>(File.ReadAllText(arquivo));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Manutenção: " + e.Message); }
            // A missing, unreadable or empty record all lead to the same message, because read
            // errors only leave r as null.
            if (r == null || r.Pecas == null || r.Pecas.Count == 0)
            {
                Plugin.Avisar("Esta bancada ainda não tem uma obra registrada para reparar."); return;
            }
            VanillaConfirmation.Open(Texto.T("Reparar as peças existentes de " + r.Nome + "? Peças ausentes não serão reconstruídas."),
                () =>
                {
                    // Checks again on confirm, since the bench or the other operations may have
                    // changed while the dialog was open.
                    if (!BuildBench.CanUse(mesa) || Build.Busy || Dismantle.Busy ||
                        PendingComfort.Busy || BuildUpgrade.Busy) return;
                    // The flag is raised before the coroutine starts, so Ocupada is already true
                    // from the first frame.
                    reparando = true;
                    Plugin.Instancia.StartCoroutine(RepararRegistrada(mesa, r));
                },
                () => { });
        }

        internal static void Consertar(Vector3 centro, float raio, long dono, float altura = 0f)
        {
            if (Plugin.Instancia != null)
                Plugin.Instancia.StartCoroutine(Rodar(centro, raio, dono, altura));
        }

        /// <summary>
        /// For each recorded part, it searches within 0.12 m for a piece from the bench's creator
        /// with the same prefab name. It accepts a piece only if it lies within 0.04 m and 0.75
        /// degrees and passes the access check, then repairs the first such piece and stops
        /// looking.
        /// </summary>
        private static IEnumerator RepararRegistrada(Piece mesa, Registro r)
        {
            int total = 0, contadas = 0;
            long dono = mesa.GetCreator();
            try
            {
                foreach (Alvo a in r.Pecas)
                {
                    if (Budget.Finished()) yield return null;
                    if (!BuildBench.CanUse(mesa) || Player.m_localPlayer.IsDead() || !Net.Assemble)
                    {
                        // An early exit skips the summary message and the log entry, but the
                        // finally block still clears reparando.
                        yield break;
                    }
                    Vector3 pos = new Vector3(a.X, a.Y, a.Z);
                    Quaternion rot = new Quaternion(a.Qx, a.Qy, a.Qz, a.Qw);
                    var candidatas = new List<Piece>();
                    Piece.GetAllPiecesInRadius(pos, 0.12f, candidatas);
                    foreach (Piece p in candidatas)
                    {
                        if (p == null || p.GetCreator() != dono || Utils.GetPrefabName(p.gameObject) != a.Nome) continue;
                        if (Vector3.Distance(p.transform.position, pos) > 0.04f ||
                            Quaternion.Angle(p.transform.rotation, rot) > 0.75f ||
                            !Owner.Access(p.transform.position, 0f, false, false)) continue;
                        WearNTear w = p.GetComponent<WearNTear>();
                        if (w != null) { try { if (w.Repair()) total++; } catch (Exception e) { Plugin.Log.LogWarning("Reparo: " + e.Message); } }
                        break;
                    }
                    // Yields again after every 100 recorded parts, on top of the budget check.
                    if (++contadas % 100 == 0) yield return null;
                }
                Plugin.Avisar(Texto.T("Obra reparada: " + total + " peças."));
                Net.Register("reparo pela bancada: " + total + " peças de " + r.Nome);
            }
            finally
            {
                reparando = false;
            }
        }

        private static System.Collections.IEnumerator Rodar(Vector3 centro, float raio, long dono, float altura)
        {
            yield return new WaitForSeconds(1f);

            var pecas = new List<Piece>();
            // A sphere of radius sqrt(raio² + altura²) covers a cylinder of radius raio reaching
            // altura above and below centro; for example, raio 10 and altura 5 give about 11.18.
            // Only the horizontal distance is checked afterwards.
            Piece.GetAllPiecesInRadius(centro, Mathf.Sqrt(raio * raio + altura * altura), pecas);
            int total = 0, contadas = 0;

            foreach (Piece p in pecas)
            {
                if (Budget.Finished()) yield return null;
                if (p != null)
                {
                    Vector2 d = new Vector2(p.transform.position.x - centro.x,
                                            p.transform.position.z - centro.z);
                    if (d.sqrMagnitude > raio * raio)
                        continue;
                }

                if (p == null || !p.IsPlacedByPlayer() || p.GetCreator() != dono) continue;

                WearNTear wnt = p.GetComponent<WearNTear>();
                ZNetView nv = p.GetComponent<ZNetView>();
                // Repairs only when the stored health is more than 0.01 below the maximum. When no
                // health is stored, the maximum is used, so the part counts as undamaged.
                if (wnt != null && nv != null && nv.IsValid() &&
                    nv.GetZDO().GetFloat(ZDOVars.s_health, wnt.m_health) < wnt.m_health - 0.01f)
                {
                    try
                    {
                        if (wnt.Repair())
                            total++;
                    }
                    catch (System.Exception e)
                    {
                        Plugin.Log.LogWarning("conserto: " + e.Message);
                    }
                }

                if (++contadas % 150 == 0)
                    yield return null;
            }
            // contadas counts only the pieces that passed the radius and owner filters, not every
            // piece the sphere found.
            Net.Register("conserto no fim da obra: " + total + " de " + contadas + " peças");
        }
    }
}
