/*
 * Shows a materials panel for the pinned build and keeps its data fresh, and adjusts how the
 * build's chest takes stacks. `PainelObra.Abrir` reads the data from `Obra` right away.
 * `PainelObra.Update` must run every frame: it closes the panel while the build isn't pinned or is
 * busy, and otherwise re-reads about once a second. `OnGUI` then hands the cached snapshot and
 * icon lookups to `ListaMateriaisHUD`. A postfix on `Inventory.AddItem` raises the stack of items
 * added to the chest named by `Pilhas.EhBau`, and `PilhaPegarTudo.Mudou` calls the inventory's
 * non-public `Changed` through reflection.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Architect
{
    internal static class PainelObra
    {
        /// <summary>
        /// `Update` sets this back to true on every frame the player exists, the build is pinned
        /// and it isn't busy or being copied, so it does not stay false after a `Fechar` while
        /// those hold.
        /// </summary>
        internal static bool Aberto;
        /// <summary>
        /// Game time (`Time.time`) at which the next `Ler` is due.
        /// </summary>
        static float proxima;
        static Vector3 ondeAbriu;
        /// <summary>
        /// One cache for both item and station icons, keyed by display name. A null result is
        /// stored too, so a name that is not found is never searched again.
        /// </summary>
        static readonly Dictionary<string, Sprite> icones =
            new Dictionary<string, Sprite>();
        /// <summary>
        /// Amount shown for each requested material, rebuilt on every `Ler`.
        /// </summary>
        static readonly Dictionary<string, int> tem = new Dictionary<string, int>();

        internal static bool Pronta => pronto;
        static List<KeyValuePair<string, int>> pedidos = new List<KeyValuePair<string, int>>();
        static Dictionary<string, bool> estacoes = new Dictionary<string, bool>();
        /// <summary>
        /// Last reason text that was logged, so the log gets a line only when the reasons change
        /// rather than every second.
        /// </summary>
        static string motivosLogados = "";
        static bool pronto;

        /// <summary>
        /// Takes a snapshot of requests, stations, readiness and reasons from `Obra`, for `OnGUI`
        /// to draw without querying every frame.
        /// </summary>
        static void Ler()
        {
            pedidos = Obra.Pedidos();
            estacoes = Obra.EstacoesDaObra();
            pronto = Obra.ProntaParaConstruir();
            // Reasons are queried only while not ready; readiness turns them into the empty
            // string, which resets the log guard.
            string motivos = pronto ? "" : Obra.Motivos();
            if (motivos != motivosLogados)
            {
                motivosLogados = motivos;
                if (motivos.Length > 0)
                    Plugin.Log.LogInfo("ainda não dá: " + motivos);
            }
            // Cleared first so a material that is no longer requested drops out instead of keeping
            // an old total.
            tem.Clear();
            foreach (KeyValuePair<string, int> p in pedidos)
                tem[p.Key] = Obra.TotalExibido(p.Key);
        }

        internal static void Abrir()
        {
            Ler();
            // `Ler` just ran, so the next refresh is one second later.
            proxima = Time.time + 1f;
            ondeAbriu = Player.m_localPlayer != null
                ? Player.m_localPlayer.transform.position : Vector3.zero;
            Aberto = true;
        }

        internal static void Fechar() => Aberto = false;

        internal static void Update()
        {
            Player jogador = Player.m_localPlayer;
            if (jogador == null || Obra.Fase != Fase.Fixado || Obra.Ocupada
                || CopiarBlueprint.Ativo)
            {
                Fechar();
                return;
            }
            Aberto = true;
            // Throttles the refresh to one read per second of game time.
            if (Time.time >= proxima)
            {
                proxima = Time.time + 1f;
                Ler();
            }
        }

        static Texture2D Cor(Color c)
        {
            Texture2D t = new Texture2D(1, 1);
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }

        static void Icone(Rect r, Sprite s)
        {
            if (s == null || s.texture == null)
                return;
            Rect q = s.textureRect;
            Texture y = s.texture;
            // Sprites can sit inside a larger atlas, so the pixel rect is turned into normalized
            // UVs. For example, x = 64 in a texture 256 wide gives u = 0.25.
            GUI.DrawTextureWithTexCoords(r, y, new Rect(
                q.x / y.width, q.y / y.height,
                q.width / y.width, q.height / y.height));
        }

        /// <summary>
        /// Scans `ObjectDB` items for the first `ItemDrop` whose shared name matches and that has
        /// an icon, and uses icon 0.
        /// </summary>
        static Sprite IconeItem(string nome)
        {
            if (icones.TryGetValue(nome, out Sprite s))
                return s;
            s = null;
            if (ObjectDB.instance != null)
                foreach (GameObject item in ObjectDB.instance.m_items)
                {
                    ItemDrop d = item != null ? item.GetComponent<ItemDrop>() : null;
                    if (d != null && d.m_itemData.m_shared.m_name == nome
                        && d.m_itemData.m_shared.m_icons.Length > 0)
                    {
                        s = d.m_itemData.m_shared.m_icons[0];
                        break;
                    }
                }
            icones[nome] = s;
            return s;
        }

        /// <summary>
        /// Scans the scene's prefabs for one that carries both a `CraftingStation` with this name
        /// and a `Piece`, and uses the piece icon.
        /// </summary>
        static Sprite IconeEstacao(string nome)
        {
            if (icones.TryGetValue(nome, out Sprite s))
                return s;
            s = null;
            if (ZNetScene.instance != null)
                foreach (GameObject p in ZNetScene.instance.m_prefabs)
                {
                    CraftingStation c = p != null ? p.GetComponent<CraftingStation>() : null;
                    Piece pc = p != null ? p.GetComponent<Piece>() : null;
                    if (c != null && pc != null && c.m_name == nome)
                    {
                        s = pc.m_icon;
                        break;
                    }
                }
            icones[nome] = s;
            return s;
        }

        internal static void OnGUI()
        {
            if (!Aberto)
                return;
            // Draws nothing while the selector, a confirmation, the inventory, the menu or the map
            // is open, so the panel doesn't cover them.
            if (Seletor.Aberto || ConfirmacaoVanilla.Modal
                || InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen())
                return;
            ListaMateriaisHUD.Desenhar(Obra.NomePlanta(), pedidos, tem, estacoes,
                IconeItem, IconeEstacao, Obra.Nome, Obra.BloqueioVisivel());
        }
    }

    internal static class Pilhas
    {
        /// <summary>
        /// The chest is recognized only by its inventory display name.
        /// </summary>
        internal static bool EhBau(Inventory iv) =>
            iv != null && iv.GetName() == "Caixote da obra";
    }

    /// <summary>
    /// The type array picks the `AddItem` overload with exactly these parameters.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem),
        new System.Type[] { typeof(int), typeof(int), typeof(float), typeof(Vector2i),
            typeof(bool), typeof(int), typeof(int), typeof(long), typeof(string),
            typeof(Dictionary<string, string>), typeof(int), typeof(bool), typeof(bool),
            typeof(bool) })]
    internal static class PilhaCarregar
    {
        static void Postfix(Inventory __instance, int stack, Vector2i pos, bool __result)
        {
            // `__result` is the original call's return value. Nothing changes if the add failed or
            // the inventory isn't the build chest.
            if (!__result || !Pilhas.EhBau(__instance))
                return;
            ItemDrop.ItemData it = __instance.GetItemAt(pos.x, pos.y);
            // For a stackable item, a slot holding less than the requested count is raised to it.
            // For example, `stack` 120 with 50 in the slot gives 120; `m_maxStackSize` is not
            // checked here.
            if (it != null && it.m_shared.m_maxStackSize > 1 && it.m_stack < stack)
                it.m_stack = stack;
        }
    }

    internal static class PilhaPegarTudo
    {
        /// <summary>
        /// Looked up once. It stays null if `Inventory` has no such method, and then `Mudou` does
        /// nothing.
        /// </summary>
        static readonly MethodInfo mMudou =
            AccessTools.Method(typeof(Inventory), "Changed");

        internal static void Mudou(Inventory iv)
        {
            if (mMudou == null) return;
            ParameterInfo[] ps = mMudou.GetParameters();
            object[] av = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
                av[i] = ps[i].IsOptional ? ps[i].DefaultValue
                    : ps[i].ParameterType == typeof(bool) ? true : null;
            mMudou.Invoke(iv, av);
        }
    }
}
