// Host example that stands in for the game + the BepInEx chainloader: the world it sets up (prefabs, the game's
// managers, terrain, localization and the local player). Enter/SpawnPlayer are what a session, a relog or a
// later server/client mode calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Host
{
    static class HostWorld
    {
        public const long SessionID = 1001, PlayerID = 5001;
        public static readonly PlayerProfile Profile = new PlayerProfile(PlayerID);
        public static readonly World TheWorld = new World("HostWorld", "hostseed", 424242);
        static readonly List<GameObject> NetPrefabs = new List<GameObject>(), Items = new List<GameObject>();
        static GameObject root, playerPrefab;
        static PieceTable hammerTable, hoeTable;

        // Generated ground: the spawn island, a gentle slope with hills above the sea level (30) that sinks under the
        // sea beyond 96 m from the origin (outside the loaded zones).
        public static float Height(float x, float z) => 34f + 2f * Mathf.Sin(x * 0.12f) * Mathf.Cos(z * 0.09f) + 0.02f * x
            - 0.5f * Mathf.Max(0f, Mathf.Sqrt(x * x + z * z) - 96f);

        static readonly Color WoodColor = new Color(0.55f, 0.35f, 0.2f, 1f), StoneColor = new Color(0.5f, 0.5f, 0.5f, 1f);

        static Sprite Icon(string name, Color c)
        {
            // Each icon is a plain 8×8 texture filled with one colour, not the game's drawn art.
            var t = new Texture2D(8, 8) { name = name };
            var px = new Color[64];
            Array.Fill(px, c);
            t.SetPixels(px);
            t.Apply();
            var s = Sprite.Create(t, new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f));
            s.name = name;
            return s;
        }

        // A prefab kept under an inactive root (as assets are: never awake, not in scene queries), with a box model
        // (collider + renderer) and, for networked ones, a ZNetView first so it wakes before the other components.
        static GameObject Prefab(string name, string layer, bool net, Vector3 size, Vector3 center, Color color)
        {
            var go = new GameObject(name);
            go.transform.SetParent(root.transform, false);
            go.layer = LayerMask.NameToLayer(layer);
            if (net) { go.AddComponent<ZNetView>(); NetPrefabs.Add(go); }
            // Every model is one cube, scaled to the piece's size and given a Standard material of
            // a single colour, where the game has its own meshes.
            var model = GameObject.CreatePrimitive(PrimitiveType.Cube);
            model.name = "model";
            model.layer = go.layer;
            model.transform.SetParent(go.transform, false);
            model.transform.localPosition = center;
            model.transform.localScale = size;
            model.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { color = color };
            return go;
        }

        static ItemDrop Item(string name, string token, int stack, Color color)
        {
            var go = Prefab(name, "item", true, new Vector3(0.4f, 0.2f, 0.4f), new Vector3(0f, 0.1f, 0f), color);
            var drop = go.AddComponent<ItemDrop>();
            var s = drop.m_itemData.m_shared;
            s.m_name = token;
            s.m_maxStackSize = stack;
            s.m_icons = new[] { Icon(name, color) };
            Items.Add(go);
            return drop;
        }

        static Piece MakePiece(string name, string token, Piece.PieceCategory cat, Vector3 size, WearNTear.MaterialType mat,
            CraftingStation station, params (ItemDrop item, int n)[] cost)
        {
            Color color = mat == WearNTear.MaterialType.Stone ? StoneColor : WoodColor;
            var go = Prefab(name, "piece", true, size, new Vector3(0f, size.y * 0.5f, 0f), color);
            // The game's wooden pieces share its "woodwall" material.
            if (mat == WearNTear.MaterialType.Wood) go.GetComponentInChildren<MeshRenderer>(true).sharedMaterial.name = "woodwall";
            var p = go.AddComponent<Piece>();
            p.m_name = token;
            p.m_category = cat;
            p.m_craftingStation = station;
            p.m_icon = Icon(name, color);
            p.m_resources = cost.Select(c => new Piece.Requirement { m_resItem = c.item, m_amount = c.n }).ToArray();
            go.AddComponent<WearNTear>().m_materialType = mat;
            hammerTable.m_pieces.Add(go);
            return p;
        }

        // A hoe tool: a terrain operation placed as a piece (not networked: it applies itself and goes away).
        static void HoeTool(string name, string token, TerrainOp.Settings settings, params (ItemDrop item, int n)[] cost)
        {
            var go = Prefab(name, "piece", false, new Vector3(0.2f, 0.2f, 0.2f), Vector3.zero, WoodColor);
            var p = go.AddComponent<Piece>();
            p.m_name = token;
            p.m_resources = cost.Select(c => new Piece.Requirement { m_resItem = c.item, m_amount = c.n }).ToArray();
            go.AddComponent<TerrainOp>().m_settings = settings;
            NetPrefabs.Add(go);
            hoeTable.m_pieces.Add(go);
        }

        static PieceTable Table(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(root.transform, false);
            return go.AddComponent<PieceTable>();
        }

        // Once per process: the prefabs (kept across relogs, as the game's assets are).
        public static void BuildPrefabs()
        {
            root = new GameObject("_Prefabs");
            root.SetActive(false);
            Object.DontDestroyOnLoad(root);
            hammerTable = Table("_HammerPieceTable");
            hoeTable = Table("_HoePieceTable");

            var wood = Item("Wood", "$item_wood", 50, WoodColor);
            var stone = Item("Stone", "$item_stone", 50, StoneColor);
            var fine = Item("FineWood", "$item_finewood", 50, WoodColor);
            Item("Hammer", "$item_hammer", 1, WoodColor).m_itemData.m_shared.m_buildPieces = hammerTable;
            Item("Hoe", "$item_hoe", 1, WoodColor).m_itemData.m_shared.m_buildPieces = hoeTable;

            // The game's hammer starts with its repair tool, shown first in every tab (the default selection).
            var repair = Prefab("piece_repair", "piece", false, new Vector3(0.2f, 0.2f, 0.2f), Vector3.zero, WoodColor).AddComponent<Piece>();
            repair.m_name = "$piece_repair";
            repair.m_category = Piece.PieceCategory.All;
            repair.m_repairPiece = true;
            hammerTable.m_pieces.Add(repair.gameObject);

            const WearNTear.MaterialType W = WearNTear.MaterialType.Wood, S = WearNTear.MaterialType.Stone;
            var bench = MakePiece("piece_workbench", "$piece_workbench", Piece.PieceCategory.Crafting, new Vector3(1.8f, 1.1f, 1f), W, null, (wood, 10));
            var station = bench.gameObject.AddComponent<CraftingStation>();
            station.m_name = "$piece_workbench";
            station.m_rangeBuild = 20f;
            var chest = MakePiece("piece_chest_wood", "$piece_chestwood", Piece.PieceCategory.Furniture, new Vector3(1.4f, 0.8f, 0.8f), W, station, (wood, 10));
            var container = chest.gameObject.AddComponent<Container>();
            container.m_name = "$piece_chestwood";
            container.m_width = 5;
            container.m_height = 2;
            MakePiece("wood_floor", "$piece_woodfloor", Piece.PieceCategory.BuildingWorkbench, new Vector3(2f, 0.2f, 2f), W, station, (wood, 1));
            MakePiece("woodwall", "$piece_woodwall", Piece.PieceCategory.BuildingWorkbench, new Vector3(2f, 2f, 0.2f), W, station, (wood, 2));
            MakePiece("wood_roof", "$piece_woodroof", Piece.PieceCategory.BuildingWorkbench, new Vector3(2f, 0.2f, 2f), W, station, (wood, 2));
            MakePiece("wood_beam", "$piece_woodbeam", Piece.PieceCategory.BuildingWorkbench, new Vector3(2f, 0.2f, 0.2f), W, station, (wood, 1));
            MakePiece("stone_floor_2x2", "$piece_stonefloor", Piece.PieceCategory.BuildingStonecutter, new Vector3(2f, 0.5f, 2f), S, station, (stone, 6));
            var bed = MakePiece("bed", "$piece_bed", Piece.PieceCategory.Furniture, new Vector3(1f, 0.5f, 2f), W, station, (wood, 8));
            bed.m_comfort = 1;
            // A material pile: its whole cost comes back when it is torn down.
            MakePiece("wood_stack", "$piece_woodstack", Piece.PieceCategory.Misc, new Vector3(2f, 1f, 1f), W, station, (wood, 10));
            var ward = MakePiece("guard_stone", "$piece_guardstone", Piece.PieceCategory.Misc, new Vector3(0.6f, 1.6f, 0.6f), S, station, (fine, 5), (stone, 5));
            ward.gameObject.AddComponent<PrivateArea>().m_radius = 32f;
            // Its area marker: a CircleProjector (hidden until shown) laying small segments, without colliders, on the ground.
            var segment = GameObject.CreatePrimitive(PrimitiveType.Cube);
            segment.name = "areamarker_segment";
            segment.transform.SetParent(root.transform, false);
            segment.transform.localScale = new Vector3(0.5f, 0.05f, 0.1f);
            Object.DestroyImmediate(segment.GetComponent<Collider>());
            var marker = new GameObject("AreaMarker");
            marker.transform.SetParent(ward.transform, false);
            marker.SetActive(false);
            var projector = marker.AddComponent<CircleProjector>();
            projector.m_prefab = segment;
            projector.m_mask = LayerMask.GetMask("terrain");
            ward.GetComponent<PrivateArea>().m_areaMarker = projector;

            HoeTool("raise_v2", "$piece_raise", new TerrainOp.Settings { m_raise = true, m_raiseRadius = 1.5f, m_raiseDelta = 0.5f,
                m_raisePower = 3f, m_square = false, m_paintCleared = false }, (stone, 1));
            HoeTool("mud_road_v2", "$piece_mud_road", new TerrainOp.Settings { m_smooth = true, m_smoothRadius = 3f, m_smoothPower = 3f,
                m_square = false, m_paintCleared = true, m_paintRadius = 2f });

            // The terrain compiler comes back from its ZDO after a reload.
            var tc = new GameObject("_TerrainCompiler");
            tc.transform.SetParent(root.transform, false);
            tc.AddComponent<ZNetView>();
            tc.AddComponent<TerrainComp>();
            NetPrefabs.Add(tc);

            playerPrefab = new GameObject("Player");
            playerPrefab.transform.SetParent(root.transform, false);
            playerPrefab.layer = LayerMask.NameToLayer("character");
            playerPrefab.AddComponent<ZNetView>();
            playerPrefab.AddComponent<ZSyncTransform>();
            playerPrefab.AddComponent<Player>();
            playerPrefab.AddComponent<PlayerController>();
            NetPrefabs.Add(playerPrefab);
        }

        // The $words in English and Portuguese.
        public static void AddWords()
        {
            var words = new (string key, string en, string pt)[]
            {
                ("piece_repair", "Repair", "Reparar"), ("piece_workbench", "Workbench", "Bancada de trabalho"), ("piece_chestwood", "Chest", "Baú"),
                ("piece_woodfloor", "Wood floor 2x2", "Piso de madeira 2x2"), ("piece_woodwall", "Wood wall", "Parede de madeira"),
                ("piece_woodroof", "Wood roof", "Telhado de madeira"), ("piece_woodbeam", "Wood beam 2m", "Viga de madeira 2m"),
                ("piece_stonefloor", "Stone floor 2x2", "Piso de pedra 2x2"), ("piece_bed", "Bed", "Cama"), ("piece_woodstack", "Wood stack", "Pilha de madeira"), ("piece_guardstone", "Ward", "Pedra de guarda"),
                ("piece_raise", "Raise ground", "Elevar terreno"), ("piece_mud_road", "Level ground", "Nivelar terreno"),
                ("item_wood", "Wood", "Madeira"), ("item_stone", "Stone", "Pedra"), ("item_finewood", "Fine wood", "Madeira nobre"),
                ("item_hammer", "Hammer", "Martelo"), ("item_hoe", "Hoe", "Enxada"), ("piece_use", "Use", "Usar"), ("KEY_Use", "E", "E"),
                ("msg_invalidplacement", "Invalid placement", "Posição inválida"),
                ("msg_missingrequirement", "Missing requirements", "Faltam materiais"),
                ("msg_missingstation", "Requires a crafting station", "Requer uma bancada"),
                ("msg_privatezone", "Private zone", "Área protegida"), ("msg_inuse", "In use", "Em uso"),
                ("menu_yes", "Yes", "Sim"), ("menu_no", "No", "Não"), ("menu_ok", "OK", "OK"),
                ("menu_logoutquestion", "Log out?", "Sair?"),
            };
            string was = Localization.instance.GetSelectedLanguage();
            foreach (var lang in new[] { "Portuguese", "English" })
            {
                Localization.HostSetLanguage(lang);
                foreach (var w in words) Localization.HostAddWord(w.key, lang == "English" ? w.en : w.pt);
            }
            Localization.HostSetLanguage(was);
        }

        /// <summary>
        /// The object is built inactive, so Unity holds back Awake until the object is activated.
        /// Because the init callback runs before activation, the component's Awake already sees
        /// those settings. In the game these managers come from the scene with their values preset.
        /// </summary>
        static T Make<T>(string name, Action<T> init = null) where T : Component
        {
            var go = new GameObject(name);
            go.SetActive(false);
            var c = go.AddComponent<T>();
            init?.Invoke(c);
            go.SetActive(true);
            return c;
        }

        // The game scene of a world: managers, terrain. The ZDO table is kept if there is one (a relog).
        public static void Enter(long sessionID, bool server)
        {
            if (ZDOMan.instance == null) new ZDOMan(sessionID);
            ZNet.World = TheWorld;
            Make<ZNetScene>("_NetScene", s => s.m_prefabs.AddRange(NetPrefabs));
            Make<ZNet>("_ZNet", n => n.HostSetRole(server, false));
            Make<ObjectDB>("_ObjectDB", d => d.m_items.AddRange(Items));
            Make<Game>("_Game", g => g.HostSetProfile(Profile));
            Make<ZoneSystem>("_ZoneSystem");
            Make<ClutterSystem>("_ClutterSystem");
            // The start temple (the spawn, where building is allowed) at the origin of the island.
            Make<Location>("StartTemple", l => { l.m_noBuild = false; l.transform.position = new Vector3(0f, Height(0f, 0f), 0f); });
            Make<Hud>("Hud");
            Make<MessageHud>("MessageHud");
            Make<Minimap>("Minimap");
            Make<Chat>("Chat");
            Make<Console>("Console");
            Make<Menu>("Menu");
            Make<TextInput>("TextInput");
            Make<InventoryGui>("InventoryGui", g =>
            {
                foreach (var side in new[] { "player", "container" })
                {
                    var grid = new GameObject(side + " grid").AddComponent<InventoryGrid>();
                    grid.transform.SetParent(g.transform, false);
                    if (side == "player") g.m_playerGrid = grid; else g.m_containerGrid = grid;
                }
            });
            Make<GameCamera>("GameCamera");
            // Four 64 m zones around the origin.
            for (int ix = -1; ix <= 1; ix += 2)
                for (int iz = -1; iz <= 1; iz += 2)
                    Heightmap.HostCreate(new Vector3(32f * ix, 0f, 32f * iz), 64, 1f, Height);
        }

        /// <summary>
        /// This is the Player's private set of known recipe names, reached by reflection. If the
        /// field is not found, fKnown is null, the check below fails, and the player is taught no
        /// pieces.
        /// </summary>
        static readonly FieldInfo fKnown = typeof(Player).GetField("m_knownRecipes", BindingFlags.Instance | BindingFlags.NonPublic);

        // The local player: a networked character named by its ZDO, knowing every piece of the tools, with its items.
        public static Player SpawnPlayer(string name, Vector3 pos, float yaw, IEnumerable<(string prefab, int n)> items, string equip)
        {
            var go = Object.Instantiate(playerPrefab, pos, Quaternion.Euler(0f, yaw, 0f));
            var p = go.GetComponent<Player>();
            Player.m_localPlayer = p;
            go.GetComponent<ZNetView>().GetZDO().Set("playerName", name);
            // Filling the set with every hammer and hoe piece skips the game's gradual unlocking,
            // in which a piece becomes known once the player has come across its materials.
            if (fKnown?.GetValue(p) is HashSet<string> known)
                foreach (var t in new[] { hammerTable, hoeTable })
                    foreach (var pc in t.m_pieces) known.Add(pc.GetComponent<Piece>().m_name);
            foreach (var (prefab, n) in items) p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab), n);
            p.EquipItem(p.GetInventory().GetAllItems().Find(i => i.m_dropPrefab != null && i.m_dropPrefab.name == equip));
            return p;
        }
    }
}
