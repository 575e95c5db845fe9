/*
 * Decides whose authorship applies to pieces the local player places or handles. For an admin this
 * is the creator of the selected bench when it has one; otherwise it is the local player. The
 * permission checks compare a piece's creator with the local player and that owner, and test an
 * optional admin selection area. A per-world tab-separated file maps prefab name and rounded
 * position to a recorded creator and account; it is loaded lazily into a cache, and ManterDonos
 * appends to it. ColocarComoCriador and ColocarComo set static fields around a placement callback,
 * and a Harmony patch on Piece.SetCreator reads them to substitute the creator and, when one is
 * given, the account index.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Architect
{
    internal static class Dono
    {
        static Piece mesa;
        static FormaSelecao areaAdmin;
        /// <summary>
        /// Creator id to force during a placement callback; 0 means no override. The finally blocks
        /// reset it even when the callback throws.
        /// </summary>
        static long colocandoPara;
        static string colocandoConta;
        /// <summary>
        /// Cache of recorded owners keyed by ChaveLugar, valid only for the file path held in
        /// arqPorLugar.
        /// </summary>
        static Dictionary<string, long> porLugar;
        static Dictionary<string, string> contaPorLugar;
        static string arqPorLugar;
        /// <summary>
        /// Returns 0 when there is no local player.
        /// </summary>
        static long Eu { get { Player p = Player.m_localPlayer; return p != null ? p.GetPlayerID() : 0; } }

        internal static bool Admin { get { return Rede.Admin; } }
        internal static void Usar(Piece bancada) { mesa = bancada; }
        /// <summary>
        /// Uses the explicit bench, otherwise the active one. Non-admins always get their own id,
        /// while an admin gets the bench creator unless that creator is 0.
        /// </summary>
        internal static long DaObra()
        {
            Piece p = mesa != null ? mesa : Architect.BancadaObra.Ativa;
            long u = p != null ? p.GetCreator() : 0;
            if (!Admin || u == 0) return Eu;
            return u;
        }
        /// <summary>
        /// A bench is usable by its creator, or by an admin when it has any creator.
        /// </summary>
        internal static bool Bancada(Piece p) { if (p == null) return false; long u = p.GetCreator(); return u == Eu || (Admin && u != 0); }
        internal static void UsarArea(FormaSelecao forma) { areaAdmin = forma; }
        /// <summary>
        /// True only for an admin with an area set and a piece with a known creator whose x/z lies
        /// inside that area.
        /// </summary>
        internal static bool NaAreaAdmin(Piece p) { if (p == null || areaAdmin == null || !Admin || p.GetCreator() == 0) return false; Vector3 v = p.transform.position; return areaAdmin.Contem(v.x, v.z); }
        /// <summary>
        /// A piece is someone else's only if its creator is neither the local player nor the build
        /// owner and it lies in the admin area.
        /// </summary>
        internal static bool Alheia(Piece p)
        {
            if (p == null) return false;
            long u = p.GetCreator();
            if (u == Eu || u == DaObra()) return false;
            return NaAreaAdmin(p);
        }
        /// <summary>
        /// A piece belongs to the build if its creator is the build owner, it lies in the admin
        /// area, or the place record names that same creator.
        /// </summary>
        internal static bool Peca(Piece p){ return p != null && (Peca(p.GetCreator()) || NaAreaAdmin(p) || DonoGravado(p)); }
        static bool DonoGravado(Piece p){ long u = p.GetCreator(); return u != 0 && CriadorDe(Utils.GetPrefabName(p.gameObject), p.transform.position) == u; }
        internal static bool Peca(long criador) { return criador != 0 && criador == DaObra(); }
        /// <summary>
        /// Containers are allowed when they are the player's own; an admin may also use those of
        /// the build owner.
        /// </summary>
        internal static bool Bau(Piece p) { if (p == null) return false; long u = p.GetCreator(); return u == Eu || (Admin && u == DaObra()); }
        internal static bool DemolirComoAdmin(Piece p) { return p != null && Admin && p.GetCreator() != 0; }
        /// <summary>
        /// Removable pieces are build pieces, plus containers the player may use or that lie in the
        /// admin area.
        /// </summary>
        internal static bool Remover(Piece p) { return Peca(p) || (p != null && p.GetComponentInChildren<Container>() != null && (Bau(p) || NaAreaAdmin(p))); }
        /// <summary>
        /// Admins bypass the private-area check entirely.
        /// </summary>
        internal static bool Acesso(Vector3 ponto, float raio, bool avisar, bool protecao) { return Admin || PrivateArea.CheckAccess(ponto, raio, avisar, protecao); }

        /// <summary>
        /// Builds the key from the position in tenths of a unit, so small float drift still
        /// matches. Example: name X at (1.234, 0, -2.06) gives X|12|0|-21.
        /// </summary>
        static string ChaveLugar(string nome, Vector3 p)
        {
            return nome + "|" + Mathf.RoundToInt(p.x * 10f) + "|" + Mathf.RoundToInt(p.y * 10f) + "|" + Mathf.RoundToInt(p.z * 10f);
        }

        /// <summary>
        /// Reloads only when the world id changes the file path. Each line holds key, id and an
        /// optional account; later lines override earlier ones, and a later line without an account
        /// drops the stored one. Malformed lines are skipped, and read errors are logged while
        /// keeping whatever was loaded.
        /// </summary>
        static Dictionary<string, long> PorLugar()
        {
            string arq = System.IO.Path.Combine(Planta.PastaEstado, "donos-por-lugar-" + Rede.IdMundo() + ".txt");
            if (porLugar != null && arqPorLugar == arq) return porLugar;
            arqPorLugar = arq;
            porLugar = new Dictionary<string, long>();
            contaPorLugar = new Dictionary<string, string>();
            try
            {
                if (System.IO.File.Exists(arq))
                    foreach (string linha in System.IO.File.ReadAllLines(arq))
                    {
                        string[] campos = linha.Split('\t');
                        long u;
                        if (campos.Length < 2 || !long.TryParse(campos[1], out u)) continue;
                        porLugar[campos[0]] = u;
                        if (campos.Length > 2 && campos[2].Length > 0) contaPorLugar[campos[0]] = campos[2];
                        else contaPorLugar.Remove(campos[0]);
                    }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Donos por lugar: " + e.Message); }
            return porLugar;
        }

        /// <summary>
        /// Records each owned piece in the cache and appends the same lines to the file. PorLugar
        /// runs first so that arqPorLugar names the current world's file. The file only grows,
        /// because later lines win on load.
        /// </summary>
        internal static void ManterDonos(Planta p)
        {
            if (p == null || !p.TemDonos) return;
            Dictionary<string, long> donos = PorLugar();
            List<string> linhas = new List<string>();
            foreach (Peca c in p.Pecas)
            {
                if (c.Dono == 0) continue;
                string chave = ChaveLugar(c.Nome, c.Pos);
                donos[chave] = c.Dono;
                if (c.DonoConta != null) contaPorLugar[chave] = c.DonoConta;
                else contaPorLugar.Remove(chave);
                linhas.Add(chave + "\t" + c.Dono + (c.DonoConta != null ? "\t" + c.DonoConta : ""));
            }
            try
            {
                System.IO.Directory.CreateDirectory(Planta.PastaEstado);
                System.IO.File.AppendAllLines(arqPorLugar, linhas.ToArray());
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Donos por lugar: " + e.Message); }
            Plugin.Log.LogInfo(p.Nome + ": " + linhas.Count + " peças com o dono original gravado");
        }

        internal static long CriadorDe(string nome, Vector3 pos)
        {
            long u;
            // Returns 0 when the place has no record.
            return PorLugar().TryGetValue(ChaveLugar(nome, pos), out u) ? u : 0;
        }

        internal static string ContaDe(string nome, Vector3 pos)
        {
            // PorLugar makes sure contaPorLugar holds the current world's data before the lookup.
            PorLugar(); string c;
            return contaPorLugar.TryGetValue(ChaveLugar(nome, pos), out c) ? c : null;
        }

        internal static void ColocarComoCriador(long criador, string conta, System.Action colocar)
        {
            colocandoPara = criador; colocandoConta = conta;
            try { colocar(); } finally { colocandoPara = 0; colocandoConta = null; }
        }
        /// <summary>
        /// Reads the piece's account index into the world's player history. Returns null when there
        /// is no world, the index is out of range, or anything throws.
        /// </summary>
        internal static string ContaDaPeca(Piece p)
        {
            try
            {
                List<ZNet.CrossNetworkUserInfo> hist = ZNet.World != null ? ZNet.World.m_playerHistory : null;
                int i = p.GetCreatorPlatformUserIdIndex();
                return hist != null && i >= 0 && i < hist.Count ? hist[i].m_id.ToString() : null;
            }
            catch { return null; }
        }
        /// <summary>
        /// Searches the history by id string; returns -1 when the account is absent or there is no
        /// world.
        /// </summary>
        internal static int IndiceConta(string conta)
        {
            List<ZNet.CrossNetworkUserInfo> hist = ZNet.World != null ? ZNet.World.m_playerHistory : null;
            if (hist == null || conta == null) return -1;
            for (int i = 0; i < hist.Count; i++) if (hist[i].m_id.ToString() == conta) return i;
            return -1;
        }
        /// <summary>
        /// Writes the account index only when this client owns the piece's network object. It sets
        /// the stored ZDO value and also the piece's field through reflection, the latter only if
        /// that field was found.
        /// </summary>
        internal static bool AplicarConta(Piece p, string conta)
        {
            int idx = IndiceConta(conta);
            var nv = p != null ? p.GetComponent<ZNetView>() : null;
            if (idx < 0 || nv == null || !nv.IsValid() || !nv.IsOwner()) return false;
            nv.GetZDO().Set(ZDOVars.s_creatorIndex, idx);
            if (campoIndiceConta != null) campoIndiceConta.SetValue(p, idx);
            return true;
        }
        static readonly System.Reflection.FieldInfo campoIndiceConta =
            HarmonyLib.AccessTools.Field(typeof(Piece), "m_creatorPlatformUserIDIndex");

        /// <summary>
        /// Overrides the creator only when the build owner differs from the local player. No
        /// account is set, so the postfix leaves the account untouched.
        /// </summary>
        internal static void ColocarComo(System.Action colocar)
        {
            long u = Dono.DaObra();
            colocandoPara = u != Eu ? u : 0;
            try { colocar(); } finally { colocandoPara = 0; }
        }

        [HarmonyLib.HarmonyPatch(typeof(Piece), "SetCreator")]
        static class CriadorDaObra
        {
            /// <summary>
            /// While an override is active, replaces the creator id passed to SetCreator.
            /// </summary>
            static void Prefix(ref long uid) { if (colocandoPara != 0) uid = colocandoPara; }
            static void Postfix(Piece __instance)
            {
                // Applies the account only when the creator actually became the override id. An
                // account missing from this world's history is logged, and the creator is kept.
                if (colocandoConta != null && colocandoPara != 0 && __instance.GetCreator() == colocandoPara &&
                    !AplicarConta(__instance, colocandoConta))
                    Plugin.Log.LogWarning("Conta " + colocandoConta + " não está no histórico de jogadores deste mundo; a autoria fica sem ela");
            }
        }
    }
}
