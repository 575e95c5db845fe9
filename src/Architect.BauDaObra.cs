/*
 * Ties wooden chests to the build site ("obra") through a bool flag in each chest's ZDO, and keeps
 * those chests in shape. A separate prefab is cloned from the vanilla wooden chest and registered
 * in ZNetScene to give an enlarged 8×7 chest. Vanilla chests that get marked for the first time
 * also get a Comum flag and keep their vanilla size. Harmony patches on Container.Awake,
 * Container.Interact and Player.PlacePiece, plus the throttled AjustarPerto sweep, all route
 * through Marcar, Ampliar/Arrumar and Compactar. Stacks above the game's maximum are split inside
 * the chest, or moved by MigrarExcesso into vanilla chests it places itself. BancadasDesmonte
 * lists the stations that are out of range for pieces being taken down.
 */
using System.Collections.Generic;
using System;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;
using System.Reflection;

namespace Architect
{
    /// <summary>
    /// Harmony skips this patch because Prepare returns false, so the Prefix below never runs.
    /// </summary>
    [HarmonyPatch(typeof(WearNTear), "Destroy")]
    internal static class CancelarPedidoNaDemolicao
    {
        // Inerte: o gemeo CancelRequestOnDemolition (BenchRequest.cs) e o que age.
        static bool Prepare() => false;

        /// <summary>
        /// Only the owner of a valid ZNetView passes the destroyed piece's Piece component to
        /// BenchRequest.Removal.
        /// </summary>
        private static void Prefix(WearNTear __instance)
        {
            var zNet = __instance.GetComponent<ZNetView>();
            if (zNet == null || !zNet.IsValid() || !zNet.IsOwner()) return;
            BenchRequest.Removal(__instance.GetComponent<Piece>());
        }
    }

    /// Bancadas que faltam ao alcance das pecas a desmontar,
    /// agrupadas por nome. Pura: quem decide se a estacao esta ao alcance
    /// fica separado, para o teste nao precisar de prefab.
    internal static class BancadasDesmonte
    {
        /// <summary>
        /// Returns the sorted names of stations that none of the listed pieces has in range.
        /// Results are cached per station name. However, TryGetValue leaves ja false both for an
        /// unseen name and for one already found out of range, so a failing name is retried on its
        /// next piece. One hit turns that name true for good. Example: two pieces need the same
        /// station, the first is out of range and the second is in range, so the name is left out
        /// of the result. Null pieces and pieces without a station are skipped.
        /// </summary>
        internal static List<string> Ausentes(IEnumerable<Piece> pecas, Func<string, Vector3, bool> alcance)
        {
            var vistas = new Dictionary<string, bool>();
            foreach (var pc in pecas)
            {
                if (pc == null || pc.m_craftingStation == null) continue;
                var chave = pc.m_craftingStation.m_name;
                vistas.TryGetValue(chave, out var ja);
                if (!ja) vistas[chave] = alcance(chave, pc.transform.position);
            }
            var ausentes = new List<string>();
            foreach (var par in vistas) if (!par.Value) ausentes.Add(par.Key);
            // An ordinal sort makes the output independent of the Dictionary's enumeration order.
            ausentes.Sort(StringComparer.Ordinal);
            return ausentes;
        }

        internal static string Mensagem(IEnumerable<Piece> pecas, Func<string, string> nome)
        {
            // Supplies the game's own range check, HaveBuildStationInRange, and hands the missing
            // names with the verb to StationsMessageRule.Create, which builds the text.
            var ausentes = Ausentes(pecas, (chave, pos) => CraftingStation.HaveBuildStationInRange(chave, pos) != null);
            return StationsMessageRule.Create("desconstruir", ausentes, nome);
        }
    }

    /// <summary>
    /// Static state and helpers for the obra chest: identity checks on ZDO flags, the cloned
    /// prefab, grid resizing, stack splitting and the periodic nearby sweep.
    /// </summary>
    internal static class BauDaObra
    {
        /// <summary>
        /// ZDO bool key that marks a container or piece as part of the obra. Marcar writes it; Eh,
        /// Caixote and Marcado read it.
        /// </summary>
        internal const string Chave = "architect_obra";
        /// <summary>
        /// Grid of the enlarged chest: 8 × 7 gives the 56 slots quoted in the piece description.
        /// </summary>
        internal const int Largura = 8;
        internal const int Altura = 7;
        internal const string Nome = "Caixote da obra";
        const string Base = "piece_chest_wood";
        /// Prefab DISTINTO do vanilla. O de antes reutilizava o nome
        /// "piece_chest_wood" e aparecia repetido na lista do martelo.
        internal const string Prefab = "architect_bau";
        /// Caixote COMUM de madeira. Nao e "da obra", mesmo marcado.
        internal const string Comum = "architect_bau_comum";
        /// <summary>
        /// Same prefab name as Base. This constant is used to place and recognize the common chests
        /// created during migration.
        /// </summary>
        const string Vanilla = "piece_chest_wood";
        /// <summary>
        /// modelo is the clone registered under Prefab, and suporte is its inactive, persistent
        /// parent. Both are built once and are only dropped by Esquecer.
        /// </summary>
        static GameObject modelo, suporte;
        /// <summary>
        /// Time.time before which AjustarPerto returns at once.
        /// </summary>
        static float proximoAjuste;

        /// Peca vanilla usada para criar caixotes comuns vizinhos
        /// quando o excedente de pilhas legadas precisa de espaco.
        internal static Piece PecaComum()
        {
            // Returns null when the scene or the vanilla prefab is missing.
            var prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(Vanilla) : null;
            return prefab != null ? prefab.GetComponent<Piece>() : null;
        }

        /// <summary>
        /// True only for the enlarged chest: any instance of Prefab, or a container flagged with
        /// Chave but not with Comum. The second case is how vanilla chests marked before the Comum
        /// rule keep the larger size.
        /// </summary>
        internal static bool Caixote(Container c)
        {
            var zNet = c != null ? Rede(c) : null;
            if (zNet == null || zNet.GetZDO() == null) return false;
            // Caixote novo: parece madeira, mas a identidade esta no prefab.
            // Caixote vanilla antigo continua vanilla ate o jogador confirmar.
            if (Utils.GetPrefabName(zNet.gameObject) == Prefab) return true;
            return zNet.GetZDO().GetBool(Chave, false)
                && !zNet.GetZDO().GetBool(Comum, false);
        }

        /// <summary>
        /// Builds the clone lazily on the first call and re-registers it in the current ZNetScene
        /// on every call. Returns null while the scene or the base chest prefab is missing.
        /// </summary>
        internal static GameObject Modelo()
        {
            if (modelo == null)
            {
                var prefabBase = ZNetScene.instance != null
                    ? ZNetScene.instance.GetPrefab(Base) : null;
                if (prefabBase == null) return null;
                suporte = new GameObject("Architect_Modelos");
                suporte.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(suporte);
                // Instantiating under an inactive parent keeps the clone inactive in the
                // hierarchy, so its components don't run Awake while it serves as a template.
                modelo = UnityEngine.Object.Instantiate(prefabBase, suporte.transform, false);
                modelo.name = Prefab;
                var container = modelo.GetComponentInChildren<Container>();
                if (container != null)
                {
                    container.m_width = Largura;
                    container.m_height = Altura;
                    container.m_name = Nome;
                }
                var piece = modelo.GetComponent<Piece>();
                if (piece != null)
                {
                    piece.m_name = Nome;
                    piece.m_description = "Caixote do Architect: "
                        + (Largura * Altura) + " espaços, respeitando as pilhas normais do jogo.";
                }
            }
            Registrar();
            return modelo;
        }

        /// <summary>
        /// Adds the clone to the scene's prefab list and to the private m_namedPrefabs dictionary,
        /// keyed by the stable hash of Prefab. Returns early when that hash already maps to this
        /// exact clone, so repeated calls do nothing. If the field lookup fails, only the list is
        /// updated.
        /// </summary>
        internal static void Registrar()
        {
            var scene = ZNetScene.instance;
            if (scene == null || modelo == null) return;

            var manager = fNomeados != null ? fNomeados.GetValue(scene) as System.Collections.IDictionary : null;
            var hash = StringExtensionMethods.GetStableHashCode(Prefab);
            if (manager != null && manager.Contains(hash)
                && manager[hash] as GameObject == modelo) return;

            if (!scene.m_prefabs.Contains(modelo)) scene.m_prefabs.Add(modelo);
            if (manager != null) manager[hash] = modelo;
        }

        /// <summary>
        /// Only drops the references, so the next Modelo call builds a fresh clone. The old objects
        /// are not destroyed here.
        /// </summary>
        internal static void Esquecer()
        {
            modelo = null;
            suporte = null;
        }

        /// <summary>
        /// Containers with m_rootObjectOverride keep their network view on that root, so the ZDO
        /// has to be read there.
        /// </summary>
        internal static ZNetView Rede(Container c)
        {
            return c.m_rootObjectOverride != null
                ? c.m_rootObjectOverride.GetComponent<ZNetView>()
                : c.GetComponent<ZNetView>();
        }

        /// <summary>
        /// Broader than Caixote: it checks only the prefab name or Chave, so vanilla chests marked
        /// common count as well. Returns false without a valid ZNetView.
        /// </summary>
        internal static bool Eh(Container c)
        {
            if (c == null) return false;
            var zNet = Rede(c);
            if (zNet == null || !zNet.IsValid()) return false;
            return Utils.GetPrefabName(zNet.gameObject) == Prefab
                || zNet.GetZDO().GetBool(Chave, false);
        }

        /// <summary>
        /// Splits over-limit stacks within the same inventory, one chunk of at most the max stack
        /// per empty slot. Example: with a max of 50, a stack of 130 gives new stacks of 50 and 30
        /// and leaves 50 in the original. Runs only for the owner and only while nobody has the
        /// chest open. Splitting of an item stops when slots run out or AddItem fails.
        /// </summary>
        internal static void Compactar(Container c)
        {
            var zNet = c != null ? Rede(c) : null;
            var inv = c != null ? c.GetInventory() : null;
            if (zNet == null || !zNet.IsValid() || !zNet.IsOwner() || inv == null || c.IsInUse()) return;

            bool moved = false;
            // Iterates over a copy because AddItem adds entries to the inventory's item list.
            foreach (var item in new List<ItemDrop.ItemData>(inv.GetAllItems()))
            {
                var max = Mathf.Max(1, item.m_shared.m_maxStackSize);
                while (item.m_stack > max && inv.GetEmptySlots() > 0)
                {
                    var clone = item.Clone();
                    // Takes at most the excess above max, so the original ends at exactly max.
                    var amount = Mathf.Min(max, item.m_stack - max);
                    clone.m_stack = amount;
                    if (!inv.AddItem(clone)) break;
                    item.m_stack -= amount;
                    moved = true;
                }
            }
            if (moved) PileTakeAll.Changed(inv);

            // Caixote fisico normal vizinho: quem e dono do bau da obra e a
            // propria obra. Ela cria o recipiente fisico via Build Hammer real.
            if (TemPilhaLegada(c) && Player.m_localPlayer != null)
                MigrarExcesso(c);
        }

        /// <summary>
        /// Transforma excedente de pilha legada em um ou mais caixotes normais
        /// da obra, colocados pelo fluxo real de Player.PlacePiece e marcados aqui.
        /// </summary>
        static void MigrarExcesso(Container origem)
        {
            var dono = Player.m_localPlayer;
            var sua = origem.GetComponentInParent<Piece>();
            // Runs only on the client of the player who built the origin chest.
            if (sua == null || sua.GetCreator() != dono.GetPlayerID()) return;

            var alvos = new List<Container>();
            var pecas = new List<Piece>();
            // Existing destinations are the player's own obra containers within 12 m that are not
            // open and are owned here, excluding the origin itself.
            Piece.GetAllPiecesInRadius(origem.transform.position, 12f, pecas);
            foreach (var pc in pecas)
            {
                var alvo = pc != null
                    ? pc.GetComponentInChildren<Container>() : null;
                if (alvo == null || alvo == origem || !Eh(alvo)
                    || pc.GetCreator() != dono.GetPlayerID()
                    || alvo.IsInUse() || !Rede(alvo).IsOwner()) continue;
                alvos.Add(alvo);
            }

            var inv = origem.GetInventory();
            int criados = 0;
            foreach (var item in new List<ItemDrop.ItemData>(inv.GetAllItems()))
            {
                var max = Mathf.Max(1, item.m_shared.m_maxStackSize);
                // Each pass moves one chunk of up to max into the first target with a free slot,
                // and creates a new chest when no target has room.
                while (item.m_stack > max)
                {
                    Container destino = null;
                    foreach (var alvo in alvos)
                        if (alvo.GetInventory().GetEmptySlots() > 0)
                        {
                            destino = alvo;
                            break;
                        }

                    if (destino == null)
                    {
                        // Creates at most six new chests per call. Any excess left over stays in
                        // the origin chest.
                        if (criados >= 6) return;
                        var pos = Vector3.zero;
                        var achou = false;
                        // Searches rings of radius 2, 3.5, 5, 6.5, 8, 9.5 and 11 m, each at 24
                        // angles 15° apart (PI/12), and takes the first spot PostoDaObra.Bom
                        // accepts. The adjusted position it outputs is the one used for placement.
                        for (float raio = 2f; raio <= 12f && !achou; raio += 1.5f)
                            for (int passo = 0; passo < 24 && !achou; passo++)
                            {
                                var ang = passo * Mathf.PI / 12f;
                                var tenta = origem.transform.position
                                    + new Vector3(Mathf.Cos(ang) * raio, 0f, Mathf.Sin(ang) * raio);
                                if (PostoDaObra.Bom(PecaComum(), tenta,
                                        origem.transform.rotation, null, out var final))
                                { pos = final; achou = true; }
                            }
                        if (!achou) return;
                        // Goes through the normal Player.PlacePiece, so the VincularBauNovo
                        // postfix runs for this placement too. The call doesn't return the new
                        // piece, so the next lines look for it.
                        dono.PlacePiece(PecaComum(), pos,
                            origem.transform.rotation, false, false);
                        pecas.Clear();
                        // Identifies the placed chest as a vanilla chest of this player within 0.2
                        // m whose inventory is empty.
                        Piece.GetAllPiecesInRadius(pos, 0.2f, pecas);
                        foreach (var candidato in pecas)
                            if (candidato != null
                                && Utils.GetPrefabName(candidato.gameObject) == Vanilla
                                && candidato.GetCreator() == dono.GetPlayerID()
                                && candidato.GetComponentInChildren<Container>().GetInventory().NrOfItems() == 0)
                            { destino = candidato.GetComponentInChildren<Container>(); break; }
                        if (destino == null) return;
                        // A fresh vanilla chest gets both Chave and Comum in Marcar, so it counts
                        // for Eh but keeps the vanilla size.
                        Marcar(destino);
                        alvos.Add(destino);
                        criados++;
                        Plugin.Log.LogInfo("recipiente de migracao legado criado; sem alterar quantidade de recursos");
                    }

                    var clone = item.Clone();
                    // Same chunk size as in Compactar. The amount is removed from the source only
                    // after AddItem succeeds; on failure the method stops and the rest stays in
                    // place.
                    var amount = Mathf.Min(max, item.m_stack - max);
                    clone.m_stack = amount;
                    if (!destino.GetInventory().AddItem(clone)) return;
                    item.m_stack -= amount;
                    PileTakeAll.Changed(inv);
                    PileTakeAll.Changed(destino.GetInventory());
                }
            }
        }

        /// <summary>
        /// True if any stack is above its max, where a max of 0 or less counts as 1.
        /// </summary>
        internal static bool TemPilhaLegada(Container c)
        {
            if (c == null || c.GetInventory() == null) return false;
            foreach (var item in c.GetInventory().GetAllItems())
                if (item.m_stack > Mathf.Max(1, item.m_shared.m_maxStackSize)) return true;
            return false;
        }

        /// <summary>
        /// Claims ownership before writing the ZDO. A container that is neither Prefab nor already
        /// flagged is new to the obra and also gets Comum; one already flagged keeps its state. The
        /// chest is enlarged only if the result is a Caixote, and is then synced through
        /// PostoDaObra.
        /// </summary>
        internal static void Marcar(Container c)
        {
            var zNet = c != null ? Rede(c) : null;
            if (zNet == null || !zNet.IsValid()) return;
            zNet.ClaimOwnership();
            bool novo = Utils.GetPrefabName(zNet.gameObject) != Prefab
                && !zNet.GetZDO().GetBool(Chave, false);
            zNet.GetZDO().Set(Chave, true);
            // Caixote vanilla marcado agora fica comum; so o marcado antes
            // desta regra continua sendo caixote da obra.
            if (novo) zNet.GetZDO().Set(Comum, true);
            if (Caixote(c)) Ampliar(c);
            PostoDaObra.Sincronizar(c);
        }

        /// <summary>
        /// Private fields reached through reflection. Registrar and Ampliar skip the write when a
        /// lookup returned null.
        /// </summary>
        static readonly FieldInfo fNomeados = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
        static readonly FieldInfo fW = AccessTools.Field(typeof(Inventory), "m_width");
        static readonly FieldInfo fH = AccessTools.Field(typeof(Inventory), "m_height");
        static readonly FieldInfo fNome = AccessTools.Field(typeof(Inventory), "m_name");

        /// <summary>
        /// No maximo a cada 2s: assenta as mesas temporarias, marca os
        /// recipientes do jogador vizinhos a elas e ajusta os caixotes
        /// da obra num raio de 40.
        /// </summary>
        internal static void AjustarPerto(Vector3 p)
        {
            // Throttle: at most one sweep every 2 s of game time.
            if (Time.time < proximoAjuste) return;
            proximoAjuste = Time.time + 2f;
            var proximas = new List<Piece>();
            Piece.GetAllPiecesInRadius(p, 40f, proximas);
            var mesasNovas = new List<Piece>();
            foreach (var m in proximas)
                if (PostoDaObra.MesaTemporaria(m))
                {
                    mesasNovas.Add(m);
                    if (!BuildBench.Eh(m)) PostoDaObra.Assentar(m);
                }
            // Colegas sao varridos em TODAS as mesas.
            var meu = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            // Runs only when a temporary table is nearby and there is a local player. It marks
            // that player's unmarked containers within 8 m of any such table, skipping pieces
            // under a Rigidbody and containers that are open.
            if (mesasNovas.Count > 0 && meu != 0L)
            {
                foreach (var irma in proximas)
                {
                    if (irma == null || irma.GetCreator() != meu
                        || irma.GetComponentInParent<Rigidbody>() != null) continue;
                    var colega = irma.GetComponentInChildren<Container>();
                    if (colega == null || Eh(colega) || colega.IsInUse()) continue;
                    foreach (var mesa in mesasNovas)
                        if (Vector3.Distance(mesa.transform.position, irma.transform.position) <= 8f)
                        { Marcar(colega); break; }
                }
            }

            // For every piece within 40 m, flagged pieces get MesaEm. Obra containers that are not
            // in use are synced, resized if their grid or name differs from the constants, and
            // compacted.
            foreach (var pc in proximas)
            {
                if (pc != null && Marcado(pc)) MobiliaDaObra.MesaEm(pc);
                var conta = pc != null ? pc.GetComponentInChildren<Container>() : null;
                if (conta != null && Eh(conta) && !conta.IsInUse())
                {
                    PostoDaObra.Sincronizar(conta);
                    MobiliaDaObra.BauEm(conta);
                    MobiliaDaObra.BauNormal(conta);
                    var inv = conta.GetInventory();
                    if (Caixote(conta) && inv != null)
                    {
                        bool errado = inv.GetWidth() != Largura
                            || inv.GetHeight() != Altura
                            || conta.m_name != Nome;
                        if (errado) Ampliar(conta);
                    }
                    // Pilhas acima do maximo nao pertencem ao container. Se
                    // nao couber conversao local no momento, preserva quantidade.
                    Compactar(conta);
                }
            }
        }

        /// <summary>
        /// Define o grid do Container e tambem o do Inventory, que ja
        /// nasceu com o numero do prefab; depois recoloca na grade os
        /// itens que ficaram fora dela.
        /// </summary>
        static void Ampliar(Container c)
        {
            // The Container fields are set for inventories created later. The existing Inventory's
            // private width, height and name are written through reflection.
            c.m_width = Largura;
            c.m_height = Altura;
            c.m_name = Nome;
            var inv = c.GetInventory();
            if (inv == null) return;
            if (fW != null) fW.SetValue(inv, Largura);
            if (fH != null) fH.SetValue(inv, Altura);
            if (fNome != null) fNome.SetValue(inv, Nome);
            Arrumar(c);
        }

        /// <summary>
        /// Moves each item whose grid position is outside the current width or height to the first
        /// free cell, scanning rows from y=0 and columns from x=0. Example: an item at x=8 in an
        /// 8-wide grid is outside and moves to (0,0) if that cell is empty. When the grid is full,
        /// the item keeps its position.
        /// </summary>
        internal static void Arrumar(Container c)
        {
            var inv = c != null ? c.GetInventory() : null;
            if (inv == null) return;
            bool mudou = false;
            foreach (var item in inv.GetAllItems())
            {
                bool foraDaGrade = item.m_gridPos.x >= inv.GetWidth()
                    || item.m_gridPos.y >= inv.GetHeight();
                if (!foraDaGrade) continue;

                bool achou = false;
                for (int y = 0; y < inv.GetHeight() && !achou; y++)
                    for (int x = 0; x < inv.GetWidth() && !achou; x++)
                        if (inv.GetItemAt(x, y) == null)
                        {
                            item.m_gridPos = new Vector2i(x, y);
                            achou = true;
                        }
                if (achou) mudou = true;
            }
            // A rede so vale para quem guarda este container.
            var zNet = Rede(c);
            if (mudou && zNet != null && zNet.IsValid() && zNet.IsOwner())
                PileTakeAll.Changed(inv);
        }

        /// <summary>
        /// Container da obra mais proximo do ponto, so do proprio jogador
        /// e em area a que ele tem acesso.
        /// </summary>
        internal static Container Perto(Vector3 p, float raio)
        {
            // Picks the nearest container by squared distance, among the local player's own obra
            // containers whose position passes PrivateArea.CheckAccess. Returns null without a
            // local player or without a match.
            if (Player.m_localPlayer == null) return null;
            var pecas = new List<Piece>();
            Piece.GetAllPiecesInRadius(p, raio, pecas);
            Container melhor = null;
            float melhorDist = float.MaxValue;
            foreach (var pc in pecas)
            {
                var c = pc != null ? pc.GetComponentInChildren<Container>() : null;
                if (!Eh(c) || pc.GetCreator() != Player.m_localPlayer.GetPlayerID()) continue;
                // Guarda de area protegida: caixa em area alheia nao serve de destino.
                if (!PrivateArea.CheckAccess(pc.transform.position, 0f, false, false)) continue;
                float d = (pc.transform.position - p).sqrMagnitude;
                if (d < melhorDist) { melhorDist = d; melhor = c; }
            }
            return melhor;
        }

        static bool Marcado(Piece p)
        {
            var zNet = p != null ? p.GetComponent<ZNetView>() : null;
            return zNet != null && zNet.IsValid() && zNet.GetZDO().GetBool(Chave, false);
        }

        /// <summary>
        /// True for a station whose piece carries Chave, or for the local player's own workbench
        /// that has one of that player's obra containers within 6 m.
        /// </summary>
        internal static bool DaObra(CraftingStation st)
        {
            if (st == null) return false;
            var pc = st.GetComponentInParent<Piece>();
            if (Marcado(pc)) return true;
            // Sem marca: reconhece a workbench do proprio jogador
            // perto do proprio Caixote da obra.
            return pc != null && st.m_name == "$piece_workbench"
                && Player.m_localPlayer != null
                && pc.GetCreator() == Player.m_localPlayer.GetPlayerID()
                && Perto(st.transform.position, 6f) != null;
        }

        /// <summary>
        /// A conta toda primeiro, o debito so no fim.
        /// </summary>
        static bool PodePagar(Player pl, Piece pc, out string falta)
        {
            // Stops at the first resource the inventory lacks and reports its display name and the
            // required amount. Nothing is removed here; Pagar does that afterwards.
            falta = null;
            foreach (var r in pc.m_resources)
            {
                if (r.m_resItem == null || r.m_amount <= 0) continue;
                if (pl.GetInventory().CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount)
                {
                    falta = Build.Name(r.m_resItem.m_itemData.m_shared.m_name) + " " + r.m_amount;
                    return false;
                }
            }
            return true;
        }

        static void Pagar(Player pl, Piece pc)
        {
            foreach (var r in pc.m_resources)
                if (r.m_resItem != null && r.m_amount > 0)
                    pl.GetInventory().RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
        }

        /// <summary>
        /// Remove as pecas marcadas da obra no raio, menos as bancadas da obra.
        /// </summary>
        internal static void Explodir(Vector3 ancora, float raio)
        {
            // Removes every Chave-flagged piece within the radius through WearNTear.Remove,
            // skipping the ones BuildBench.Eh recognizes. Unflagged pieces are left alone.
            var todas = new List<Piece>();
            Piece.GetAllPiecesInRadius(ancora, raio, todas);
            foreach (var pc in todas)
            {
                if (pc == null || !Marcado(pc)) continue;
                if (BuildBench.Eh(pc)) continue;
                var wear = pc.GetComponent<WearNTear>();
                if (wear != null) wear.Remove();
            }
        }

    }

    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class BauDaObraAwake
    {
        /// Prefix ANTES do Inventory nascer com o numero do prefab.
        /// Omitir isso deixa o grid intacto e todo o resto do Postfix age
        /// sobre uma caixa ja gravada (e rede) com a capacidade velha.
        static void Prefix(Container __instance)
        {
            if (!BauDaObra.Caixote(__instance)) return;
            __instance.m_width = BauDaObra.Largura;
            __instance.m_height = BauDaObra.Altura;
            __instance.m_name = BauDaObra.Nome;
        }

        /// <summary>
        /// After Awake the inventory exists, so items outside the grid are placed back and the
        /// container is synced. This applies to every obra container, common ones included.
        /// </summary>
        static void Postfix(Container __instance)
        {
            if (BauDaObra.Eh(__instance))
            {
                BauDaObra.Arrumar(__instance);
                PostoDaObra.Sincronizar(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(Container), "Interact")]
    internal static class BloquearPilhaLegada
    {
        /// <summary>
        /// Compacts an obra container when it is opened. If over-limit stacks still remain, it
        /// shows a warning and cancels the vanilla Interact with a false result, so the chest stays
        /// closed until the excess fits.
        /// </summary>
        static bool Prefix(Container __instance, ref bool __result)
        {
            if (!BauDaObra.Eh(__instance)) return true;
            BauDaObra.Compactar(__instance);
            if (!BauDaObra.TemPilhaLegada(__instance)) return true;
            Plugin.Avisar("bau legado: quantidade preservada; falta espaco para converter pilhas vanilla");
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
    internal static class VincularBauNovo
    {
        /// <summary>
        /// When the local player places a vanilla wooden chest within 6 m of a station DaObra
        /// accepts, marks that player's chest found within 0.1 m of the placement point. Because
        /// the chest is new, Marcar makes it a common obra container.
        /// </summary>
        static void Postfix(Player __instance, Piece piece, Vector3 pos)
        {
            if (__instance != Player.m_localPlayer || piece == null) return;
            // piece is the prefab passed to PlacePiece, so its plain name is compared here. The
            // placed instance is matched further down through Utils.GetPrefabName.
            if (piece.gameObject.name != "piece_chest_wood") return;

            bool obraPerto = false;
            var partes = new List<Piece>();
            Piece.GetAllPiecesInRadius(pos, 6f, partes);
            foreach (var parte in partes)
                if (parte != null && BauDaObra.DaObra(parte.GetComponentInChildren<CraftingStation>()))
                    obraPerto = true;
            if (!obraPerto) return;

            foreach (var parte in partes)
            {
                if (parte == null || Vector3.Distance(parte.transform.position, pos) > 0.1f
                    || parte.GetCreator() != __instance.GetPlayerID()) continue;
                var c = parte.GetComponentInChildren<Container>();
                if (c != null && Utils.GetPrefabName(parte.gameObject) == "piece_chest_wood") BauDaObra.Marcar(c);
            }
        }
    }
}
