/*
 * Keeps the material list of the pinned build up to date and draws it through MaterialListHUD.
 * Update, called each frame, keeps the panel open while a build is pinned and nothing is busy,
 * closes it otherwise, and calls Read at most once a second. Read stores requests, stations,
 * groups and readiness in static fields that OnGUI passes to the HUD. ItemIcon and StationIcon
 * share one cache of sprites by name.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Architect
{
    /// <summary>
    /// Material list of the pinned build, read again every second while open.
    /// </summary>

    internal static class BuildPanel
    {
        /// <summary>
        /// Set by Open and Update, cleared by Close; Update sets it again on the next frame while
        /// the build stays pinned, so Close alone does not keep the panel shut.
        /// </summary>
        internal static bool IsOpen;

        static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();
        /// <summary>
        /// Shown total per requested key, refilled by each Read before Groups splits it.
        /// </summary>
        static readonly Dictionary<string, int> tem = new Dictionary<string, int>();
        static List<KeyValuePair<string, int>> requests = new List<KeyValuePair<string, int>>();
        static List<KeyValuePair<string, int>> structure = new List<KeyValuePair<string, int>>();
        static List<KeyValuePair<string, int>> furniture = new List<KeyValuePair<string, int>>();
        static List<KeyValuePair<string, List<KeyValuePair<string, int>>>> byStation
            = new List<KeyValuePair<string, List<KeyValuePair<string, int>>>>();
        static readonly Dictionary<string, int> noStock = new Dictionary<string, int>();
        static Dictionary<string, bool> stations = new Dictionary<string, bool>();
        /// <summary>
        /// Starts empty, so a ready build, whose reason text is empty, logs nothing.
        /// </summary>
        static string loggedReasons = "";
        /// <summary>
        /// Time of the next Read; each read pushes it one second ahead, so a read at 10.3 s allows
        /// the next from 11.3 s.
        /// </summary>
        static float next;
        static Vector3 whereOpened;

        /// <summary>
        /// Whether the last reading found the build ready.
        /// </summary>
        internal static bool Ready => isReady;
        /// <summary>
        /// Set only by Read, so it can be up to about a second old.
        /// </summary>
        static bool isReady;
        static List<BuildStations.Requirement> structureStations;
        static List<BuildStations.Requirement> furnitureStations;

        static void Read()
        {
            requests = Build.Requests();
            stations = Build.StationsOfBuild();
            structureStations = Build.GroupStations(structure: true);
            furnitureStations = Build.GroupStations(structure: false);
            isReady = Build.ReadyToBuild();
            string why = isReady ? "" : Build.Reasons();
            // log the reasons only when they change
            if (why != loggedReasons)
            {
                loggedReasons = why;
                if (why.Length > 0)
                    Plugin.Log.LogInfo("not possible yet: " + why);
            }
            tem.Clear();
            foreach (KeyValuePair<string, int> r in requests)
            {
                tem[r.Key] = Build.TotalShown(r.Key);
            }
            // tem must be filled first, since Groups builds structure, furniture and byStation
            // from it.
            Build.Groups(tem, out structure, out furniture, out byStation);
        }

        internal static void Open()
        {
            Read();
            next = Time.time + 1f;
            whereOpened = Player.m_localPlayer != null
                ? Player.m_localPlayer.transform.position : Vector3.zero;
            IsOpen = true;
        }

        internal static void Close()
        {
            IsOpen = false;
        }

        internal static void Update()
        {
            // Ctrl+I hides or shows the material list, here or in the furnishing HUD.
            MaterialListHUD.Update();
            // The HUD update above runs before these checks, so its toggle works even while the
            // panel is closed.
            Player player = Player.m_localPlayer;
            if (player == null || Build.Phase != Phase.Pinned || Build.Busy
                || CopyBlueprint.IsActive)
            {
                Close();
                return;
            }

            // Reopens on every frame that passes the checks, so the panel follows the pinned phase
            // without a call to Open.
            IsOpen = true;
            if (Time.time >= next)
            {
                next = Time.time + 1f;
                Read();
            }
        }

        static Texture2D TintOf(Color c)
        {
            Texture2D t = new Texture2D(1, 1);
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }
        /// <summary>
        /// Converts the sprite's pixel rectangle into texture coordinates so only its part of an
        /// atlas is drawn: x 64, width 32 in a 256-wide texture gives u 0.25, width 0.125.
        /// </summary>
        static void Icon(Rect r, Sprite s)
        {
            if (s == null || s.texture == null) return;
            Rect sr = s.textureRect;
            Texture tex = s.texture;
            GUI.DrawTextureWithTexCoords(r, tex, new Rect(
                sr.x / tex.width, sr.y / tex.height,
                sr.width / tex.width, sr.height / tex.height));
        }

        // sprites from the prefabs are loaded, shared irreplaceable assets, so
        // they are cached and never destroyed
        internal static Sprite ItemIcon(string name)
        {
            // A miss is cached as null too, so each name is scanned once; items match on their
            // shared name and the first icon is used.
            if (icons.TryGetValue(name, out Sprite s)) return s;
            s = null;
            if (ObjectDB.instance != null)
            {
                foreach (GameObject p in ObjectDB.instance.m_items)
                {
                    ItemDrop d = p != null ? p.GetComponent<ItemDrop>() : null;
                    if (d != null && d.m_itemData.m_shared.m_name == name
                        && d.m_itemData.m_shared.m_icons.Length > 0)
                    {
                        s = d.m_itemData.m_shared.m_icons[0];
                        break;
                    }
                }
            }
            icons[name] = s;
            return s;
        }
        internal static Sprite StationIcon(string name)
        {
            // Looks among scene prefabs for one with both a Piece and a CraftingStation of that
            // name, uses the piece's icon, and shares the icons cache with ItemIcon.
            if (icons.TryGetValue(name, out Sprite s)) return s;
            s = null;
            if (ZNetScene.instance != null)
            {
                foreach (GameObject p in ZNetScene.instance.m_prefabs)
                {
                    CraftingStation cs = p != null
                        ? p.GetComponent<CraftingStation>() : null;
                    Piece piece = p != null ? p.GetComponent<Piece>() : null;
                    if (cs == null || piece == null || cs.m_name != name) continue;
                    s = piece.m_icon;
                    break;
                }
            }
            icons[name] = s;
            return s;
        }

        internal static void OnGUI()
        {
            if (!IsOpen) return;

            // The pinned phase and the player are checked here as well, so drawing stops even
            // between Update calls.
            if (Build.Phase != Phase.Pinned
                || Player.m_localPlayer == null)
            {
                Close();
                return;
            }

            // While another screen or prompt is showing, drawing is skipped but the panel stays
            // open.
            if (Selector.IsOpen || VanillaConfirmation.Modal
                || InventoryGui.IsVisible() || Menu.IsVisible()
                || Minimap.IsOpen()) return;

            if (AgendaObra.MarcadaNaAgenda) return;

            // draws the material list of the build
            MaterialListHUD.Draw(Build.BlueprintLabel(), structure, noStock,
                stations, ItemIcon, StationIcon, Build.Name,
                Build.VisibleBlock(), furniture, byStation,
                structureStations, furnitureStations);
        }
    }
}
