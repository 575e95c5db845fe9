// Host example that stands in for the game + the BepInEx chainloader: loads the plug-ins (RecipeGate, Architect) as
// BepInEx would, runs the game's frames and reads commands (a script file or stdin), printing what a player sees.
// Run: dotnet run --project stubs/Host -- [--root DIR] [--server PORT | --connect PORT] [SCRIPT]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Host
{
    static class Program
    {
        /// <summary>
        /// Each frame moves game time on by this fixed 1/30 s, unlike Unity, whose frame time
        /// varies with the machine; Frame also waits for that much real time only while a network
        /// link is active.
        /// </summary>
        const float Dt = 1f / 30f;
        const string PlayerName = "Builder";
        static readonly CultureInfo C = CultureInfo.InvariantCulture;
        static GameObject manager;
        static Vector3? aim;
        static Vector3? mouse;   // the cursor while a drag moves it (else the screen centre)
        static bool attackNext;
        static float centreTime = -1f;
        // --server PORT: a dedicated server (no local player); --connect PORT: a player on that server (Network.cs).
        static int serverPort, connectPort;
        static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        static double nextFrameAt;
        static readonly BindingFlags Inst = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        static void Out(string s) => System.Console.WriteLine(s);
        static readonly Printed printed = new Printed(System.Console.Out);
        static string N(float f) => f.ToString("0.##", C);
        static string V(Vector3 v) => "(" + N(v.x) + ", " + N(v.y) + ", " + N(v.z) + ")";
        static string Loc(string s) => Localization.instance.Localize(s);
        static string Plain(string s) => System.Text.RegularExpressions.Regex.Replace(s ?? "", "<[^<>]*>", "").Replace("\n", " | ");
        static float F(string s) => float.Parse(s, NumberStyles.Float, C);

        static int Main(string[] args)
        {
            string root = "run", script = null;
            for (int i = 0; i < args.Length; i++)
                if (args[i] == "--root" && i + 1 < args.Length) root = args[++i];
                else if (args[i] == "--server" && i + 1 < args.Length) serverPort = int.Parse(args[++i], C);
                else if (args[i] == "--connect" && i + 1 < args.Length) connectPort = int.Parse(args[++i], C);
                else script = args[i];
            Directory.CreateDirectory(root);
            System.Console.SetOut(printed);
            // The mod calls user32.dll for the native cursor: the host hands it libuser32.so (user32.c).
            System.Runtime.InteropServices.NativeLibrary.SetDllImportResolver(Assembly.Load("Architect"), (lib, asm, path) =>
                lib == "user32.dll" ? System.Runtime.InteropServices.NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "libuser32.so")) : IntPtr.Zero);
            Paths.HostSetRoot(Path.GetFullPath(root));
            MessageHud.HostShown = t =>
            {
                Out("message: " + t);
                if (MessageHud.instance != null && MessageHud.instance.m_lastCenter == t) centreTime = Time.time;
            };
            Out("host: game root " + Paths.GameRootPath + ", session " + (serverPort > 0 ? HostNet.ServerSessionID : HostWorld.SessionID) + ", player " + HostWorld.PlayerID);
            HostWorld.BuildPrefabs();
            HostWorld.AddWords();
            LoadPlugins("RecipeGate", "Architect");
            if (serverPort > 0) StartServer(); else StartSession();
            // A server reads its standard input on a thread of its own (NextLine): a reader of its own, so that closing it
            // at the end does not wait for that thread.
            using (TextReader input = script != null ? new StreamReader(script) : serverPort > 0 ? new StreamReader(System.Console.OpenStandardInput()) : System.Console.In)
                for (string line; (line = NextLine(input)) != null;)
                {
                    string cmd = StripComment(line);
                    if (cmd.Length == 0) continue;
                    printed.Unkept("> " + cmd);
                    try { if (!Run(cmd)) break; }
                    catch (IndexOutOfRangeException) { Out("error: missing argument"); }
                    catch (Exception e) when (e is ArgumentException || e is FormatException || e is InvalidOperationException) { Out("error: " + e.Message); }
                    catch (Exception e) { Out("error: " + e); }
                }
            HostNet.Close();
            return 0;
        }

        static System.Collections.Concurrent.BlockingCollection<string> pending;

        // The next command. A server keeps running frames on its clock while none is pending, also after the end
        // of its input (it stops with `quit`).
        static string NextLine(TextReader input)
        {
            if (serverPort == 0) return input.ReadLine();
            if (pending == null)
            {
                pending = new System.Collections.Concurrent.BlockingCollection<string>();
                new System.Threading.Thread(() => { for (string l; (l = input.ReadLine()) != null;) pending.Add(l); }) { IsBackground = true }.Start();
            }
            for (string line; ;)
            {
                if (pending.TryTake(out line)) return line;
                Frame();
            }
        }

        // A dedicated server: the world scene without a local player, the plug-ins ticked as on a server.
        static void StartServer()
        {
            HostWorld.Enter(HostNet.ServerSessionID, true);
            ZNet.instance.HostSetRole(true, true);
            HostNet.Listen(serverPort);
            Frame();
        }

        // A host game: the world scene and the local player near the origin, then a first frame.
        static void StartSession()
        {
            HostWorld.Enter(HostWorld.SessionID, connectPort == 0);
            float h = HostWorld.Height(0f, 0f);
            Player p = HostWorld.SpawnPlayer(PlayerName, new Vector3(0f, h, 0f), 0f,
                new[] { ("Hammer", 1), ("Hoe", 1), ("Wood", 100), ("Stone", 50), ("FineWood", 20) }, "Hammer");
            if (connectPort > 0) HostNet.Connect(connectPort, PlayerName, p.GetComponent<ZNetView>().GetZDO().m_uid);
            Frame();
        }

        // '#' at the start of a word starts a comment.
        static string StripComment(string line)
        {
            for (int i = 0; i < line.Length; i++)
                if (line[i] == '#' && (i == 0 || char.IsWhiteSpace(line[i - 1]))) return line.Substring(0, i).Trim();
            return line.Trim();
        }

        // As BepInEx's chainloader: every plug-in class of each assembly on one kept manager object, all registered in
        // Chainloader.PluginInfos, then woken (Awake) in load order.
        static void LoadPlugins(params string[] assemblies)
        {
            // Plug-ins come only from the assemblies named in the call, in that order, and within
            // one assembly in GetTypes order. BepInEx's chainloader instead finds plug-ins by
            // scanning its plugins folder and orders them by their [BepInDependency] attributes;
            // no such ordering happens here.
            manager = new GameObject("BepInEx_Manager");
            manager.SetActive(false);
            Object.DontDestroyOnLoad(manager);
            foreach (string name in assemblies)
            {
                Type[] types;
                try { types = Assembly.Load(name).GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                catch (Exception e) { Out(name + ".dll: not loaded: " + e.Message); continue; }
                var found = types.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract).ToList();
                if (found.Count == 0) Out(name + ".dll: no plug-in type found");
                foreach (Type t in found)
                {
                    var meta = t.GetCustomAttribute<BepInPlugin>();
                    if (meta == null) { Out(name + ".dll: " + t.FullName + " has no [BepInPlugin], skipped"); continue; }
                    Out("loading [" + meta.Name + " " + meta.Version + "] (" + meta.GUID + ") from " + name + ".dll");
                    Chainloader.HostRegister((BaseUnityPlugin)manager.AddComponent(t));
                }
            }
            manager.SetActive(true);
        }

        // One game frame: the player's controls (the game calls SetControls from its input), the view aimed, then
        // Update/LateUpdate/OnGUI of every behaviour.
        static void Frame()
        {
            Player p = Player.m_localPlayer;
            if (p != null)
            {
                // The game's player controller turns the keys and mouse into the character's controls.
                p.GetComponent<PlayerController>()?.HostControls(attackNext);
                attackNext = false;
            }
            AimView();
            HostNet.Poll();
            HostLoop.Frame(Dt);
            HostNet.Flush();
            // Between processes a frame takes its 1/30 s of real time, so that both sides keep the same clock.
            if (!HostNet.Active) return;
            nextFrameAt = Math.Max(nextFrameAt + Dt, clock.Elapsed.TotalSeconds - Dt);
            double ahead = nextFrameAt - clock.Elapsed.TotalSeconds;
            if (ahead > 0) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(ahead));
        }

        static void Frames(int n) { for (int i = 0; i < n; i++) Frame(); }

        // The mod spreads much of its work over frames by real time (2 ms a frame), so how many frames a result takes
        // depends on the machine: `until TEXT` runs frames until TEXT is printed after what the previous `until` took
        // (commands' echoes aside; it takes the output up to the last TEXT), or shown on the screen (it takes what
        // came before that frame), for at most UntilLimit seconds of game time, after which it says so.
        const float UntilLimit = 300f;

        static void Until(string text)
        {
            if (text.Length == 0) throw new ArgumentException("until TEXT");
            for (int i = 0, read = -1, before = 0; i <= UntilLimit / Dt; i++)
            {
                if (i > 0) { before = printed.Since.Length; Frame(); }
                int at = printed.Since.Length == read ? -1 : printed.Since.ToString().LastIndexOf(text, StringComparison.Ordinal);
                read = printed.Since.Length;
                if (at >= 0) { printed.Since.Remove(0, at + text.Length); return; }
                if (ScreenText().Contains(text, StringComparison.Ordinal)) { printed.Since.Remove(0, before); return; }
            }
            printed.Unkept("until: not seen within " + N(UntilLimit) + " s: " + text);
        }

        // What `screen` would print, not printed.
        static string ScreenText()
        {
            TextWriter was = System.Console.Out;
            var seen = new StringWriter();
            System.Console.SetOut(seen);
            try { ShowScreen(); }
            finally { System.Console.SetOut(was); }
            return seen.ToString();
        }

        // Standard output, also kept for `until` from what the previous one took on; a command's echo is only printed.
        sealed class Printed : TextWriter
        {
            readonly TextWriter to;
            internal readonly System.Text.StringBuilder Since = new System.Text.StringBuilder();
            internal Printed(TextWriter to) { this.to = to; }
            public override System.Text.Encoding Encoding => to.Encoding;
            public override void Write(char c) { to.Write(c); Since.Append(c); }
            public override void Write(string s) { to.Write(s); Since.Append(s); }
            public override void Flush() => to.Flush();
            internal void Unkept(string line) => to.WriteLine(line);
        }

        // The camera sits behind the player's eye looking at the aim point (default: the ground 4 m ahead), and the
        // mouse is at the screen centre, so every view ray goes through the aim point.
        static void AimView()
        {
            GameCamera cam = GameCamera.instance;
            Player p = Player.m_localPlayer;
            if (cam == null || p == null) return;
            Vector3 eye = p.transform.position + Vector3.up * cam.m_height;
            Vector3 target = aim ?? p.transform.position + p.transform.forward * 4f;
            Vector3 dir = target - eye;
            if (dir.sqrMagnitude < 1e-4f) return;
            cam.transform.rotation = Quaternion.LookRotation(dir);
            cam.transform.position = eye - cam.transform.forward * cam.m_distance;
            Input.HostMousePosition = mouse ?? new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
        }

        static Vector3 Vec(string[] a, int i) => new Vector3(F(a[i]), F(a[i + 1]), F(a[i + 2]));

        static KeyCode Key(string s)
        {
            if (Enum.TryParse(s, true, out KeyCode k) && Enum.IsDefined(typeof(KeyCode), k)) return k;
            throw new ArgumentException("unknown key '" + s + "' (known: " + string.Join(" ", Enum.GetNames(typeof(KeyCode))) + ")");
        }

        static string Rest(string cmd) { int i = cmd.IndexOf(' '); return i < 0 ? "" : cmd.Substring(i + 1).Trim(); }

        // Runs one command; false ends the session.
        static bool Run(string cmd)
        {
            string[] a = cmd.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            Player p = Player.m_localPlayer;
            switch (a[0].ToLowerInvariant())
            {
                case "frames": Frames(int.Parse(a[1], C)); break;
                case "wait": Frames(Mathf.CeilToInt(F(a[1]) / Dt)); break;
                case "until": Until(Rest(cmd)); break;
                case "key": Input.HostPressKey(Key(a[1])); Frame(); break;
                case "hold": Input.HostSetKey(Key(a[1]), true); Frame(); break;
                case "release": Input.HostSetKey(Key(a[1]), false); Frame(); break;
                case "click":
                    if (a[1] != "left" && a[1] != "right") throw new ArgumentException("click left|right");
                    Input.HostClick(a[1] == "left" ? 0 : 1);
                    Frame();
                    break;
                case "wheel": Input.HostScroll(F(a[1])); Frame(); break;
                case "drag": Drag(F(a[1]), F(a[2]), F(a[3]), F(a[4])); break;
                case "aim":
                    aim = Vec(a, 1);
                    Face(p, aim.Value);
                    Frame();
                    Out("aiming at " + V(aim.Value));
                    break;
                case "goto":
                    p.transform.position = Vec(a, 1);
                    Frame();
                    Out("player at " + V(p.transform.position));
                    break;
                case "select": Select(p, Rest(cmd)); break;
                case "place": Place(p, a); break;
                case "use": Use(Vec(a, 1), false); break;
                case "hover": Use(Vec(a, 1), true); break;
                case "button": PressButton(Rest(cmd)); break;
                case "type": TypeText(Rest(cmd)); break;
                case "screen": ShowScreen(); break;
                case "world": ShowWorld(a.Length >= 4 ? new Vector3(F(a[1]), F(a[2]), F(a[3])) : null); break;
                case "inventory": ShowInventory(a.Length >= 4 ? Vec(a, 1) : null); break;
                case "give":
                {
                    GameObject prefab = ObjectDB.instance.m_items.Find(i => string.Equals(i.name, a[1], StringComparison.OrdinalIgnoreCase));
                    if (prefab == null) throw new ArgumentException("no item '" + a[1] + "'");
                    int n = int.Parse(a[2], C);
                    Out(p.GetInventory().AddItem(prefab, n) ? "gave " + n + " " + prefab.name : "no room for " + n + " " + prefab.name);
                    Frame();
                    break;
                }
                case "put": Put(p, a[1], int.Parse(a[2], C)); break;
                case "ground": Out("ground at (" + a[1] + ", " + a[2] + "): " + Ground(F(a[1]), F(a[2]))); break;
                case "level": Level(F(a[1]), F(a[2]), F(a[3]), F(a[4])); break;
                case "destroy": DestroyAt(Vec(a, 1), a.Length > 4 ? F(a[4]) : 1e9f); break;
                case "relog": Relog(); break;
                case "lang":
                    Localization.HostSetLanguage(a[1]);
                    Frame();
                    Out("language " + Localization.instance.GetSelectedLanguage());
                    break;
                case "quit":
                    Object.Destroy(manager);
                    Frame();
                    HostNet.Close();
                    Frame();
                    ShowScreen();   // what the player sees on the next frame, the plug-ins gone
                    Out("plug-ins unloaded; bye");
                    return false;
                default: Out("error: unknown verb '" + a[0] + "'"); break;
            }
            return true;
        }

        // Left button down at the first screen point (pixels from the top left), moved in steps to the second, released.
        static void Drag(float x1, float y1, float x2, float y2)
        {
            const int steps = 4;
            for (int i = 0; i <= steps + 1; i++)
            {
                float t = Math.Min(i, steps) / (float)steps;
                mouse = new Vector3(x1 + (x2 - x1) * t, Screen.height - (y1 + (y2 - y1) * t), 0f);
                Input.HostSetMouseButton(0, i <= steps);
                Frame();
            }
            mouse = null;
            Out("dragged from (" + N(x1) + ", " + N(y1) + ") to (" + N(x2) + ", " + N(y2) + ")");
        }

        static void Face(Player p, Vector3 target)
        {
            Vector3 d = target - p.transform.position;
            d.y = 0f;
            if (d.sqrMagnitude > 1e-4f) p.transform.rotation = Quaternion.LookRotation(d);
        }

        static string Ground(float x, float z)
            => ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z), out float h) ? N(h) : "no terrain";

        // ---- the hammer ----
        static readonly FieldInfo fRight = typeof(Humanoid).GetField("m_rightItem", Inst);
        static readonly FieldInfo fTabs = typeof(PieceTable).GetField("m_availablePiecesByCategory", Inst);

        static ItemDrop.ItemData RightItem(Player p) => fRight?.GetValue(p) as ItemDrop.ItemData;

        // The tabs of the held tool's build menu, as the game's HUD lists them.
        static List<List<Piece>> Tabs(Player p)
        {
            PieceTable t = p != null && p.InPlaceMode() ? RightItem(p)?.m_shared.m_buildPieces : null;
            return t != null ? fTabs?.GetValue(t) as List<List<Piece>> ?? new List<List<Piece>>() : null;
        }

        static Piece FindPiece(Player p, string name)
        {
            var tabs = Tabs(p) ?? throw new InvalidOperationException("not in place mode (no building tool in hand)");
            return tabs.SelectMany(t => t).FirstOrDefault(pc => string.Equals(Loc(pc.m_name), name, StringComparison.OrdinalIgnoreCase)
                || pc.m_name == name || Utils.GetPrefabName(pc.gameObject) == name);
        }

        static void Select(Player p, string name)
        {
            Piece piece = FindPiece(p, name) ?? throw new ArgumentException("no piece '" + name + "' in the build menu");
            p.SetSelectedPiece(piece);
            Frame();
            Piece now = p.GetSelectedPiece();
            Out(now == piece ? "selected " + Loc(piece.m_name) : "selection is " + (now != null ? Loc(now.m_name) : "none"));
        }

        // The player selects the piece, stands so that its ghost is at the point, and attacks: the game's
        // TryPlacePiece/PlacePiece path.
        static void Place(Player p, string[] a)
        {
            Piece piece = null;
            float yaw = 0f;
            int nums = 0;
            foreach (int k in new[] { 4, 3 })
            {
                if (a.Length - 1 <= k || !a.Skip(a.Length - k).All(s => float.TryParse(s, NumberStyles.Float, C, out _))) continue;
                piece = FindPiece(p, string.Join(" ", a.Skip(1).Take(a.Length - 1 - k)));
                if (piece != null) { nums = k; break; }
            }
            if (piece == null) throw new ArgumentException("usage: place NAME X Y Z [YAW], NAME from the build menu");
            Vector3 at = Vec(a, a.Length - nums);
            if (nums == 4) yaw = F(a[a.Length - 1]);
            p.SetSelectedPiece(piece);
            Quaternion rot = Quaternion.Euler(0f, yaw, 0f);
            p.transform.SetPositionAndRotation(at - rot * Vector3.forward * 3f, rot);
            aim = at;
            Frame();
            int before = Object.FindObjectsOfType<Piece>().Count(Placed);
            attackNext = true;
            Frame();
            Frame();
            var made = Object.FindObjectsOfType<Piece>().Where(Placed).Where(x => Vector3.Distance(x.transform.position, at) < 0.01f).ToList();
            bool placed = Object.FindObjectsOfType<Piece>().Count(Placed) > before;
            Out(placed ? "placed " + Loc(piece.m_name) + " at " + V(at) + " yaw " + N(yaw) + (made.Count > 0 ? ", creator " + made[0].GetCreator() : "")
                : "not placed: " + Loc(piece.m_name) + " at " + V(at));
        }

        static bool Placed(Component c) { var v = c.GetComponentInParent<ZNetView>(); return v != null && v.IsValid(); }

        // ---- use / hover: the interactable nearest the point ----
        static void Use(Vector3 at, bool hover)
        {
            string method = hover ? "GetHoverText" : "Interact";
            Type iface = hover ? typeof(Hoverable) : typeof(Interactable);
            Type[] sig = hover ? Type.EmptyTypes : new[] { typeof(Humanoid), typeof(bool), typeof(bool) };
            MonoBehaviour best = null;
            MethodInfo bestM = null;
            foreach (var mb in Object.FindObjectsOfType<MonoBehaviour>())
            {
                var view = mb.GetComponentInParent<ZNetView>();
                if (view != null && !view.IsValid()) continue;   // ghosts and previews
                MethodInfo m = iface.IsInstanceOfType(mb) ? iface.GetMethod(method)
                    : mb.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public, null, sig, null);
                if (m != null && (best == null || Vector3.Distance(mb.transform.position, at) < Vector3.Distance(best.transform.position, at)))
                { best = mb; bestM = m; }
            }
            if (best == null || Vector3.Distance(best.transform.position, at) > 5f) { Out("nothing to " + (hover ? "hover" : "use") + " near " + V(at)); return; }
            string what = Utils.GetPrefabName(best.gameObject) + " (" + best.GetType().Name + ") at " + V(best.transform.position);
            object r = bestM.Invoke(best, hover ? null : new object[] { Player.m_localPlayer, false, false });
            if (hover) Out("hover " + what + ": " + Plain((string)r));
            else { Out("use " + what + ": " + r); Frame(); }
        }

        // ---- UI ----
        static readonly Dictionary<Type, PropertyInfo> textProps = new Dictionary<Type, PropertyInfo>();

        // The text of a uGUI/TMP text component (anything with a string `text` property), else null.
        static string TextOf(Component c)
        {
            if (!(c is Graphic)) return null;
            Type t = c.GetType();
            if (!textProps.TryGetValue(t, out var prop))
                textProps[t] = prop = t.GetProperty("text", BindingFlags.Instance | BindingFlags.Public) is PropertyInfo pi && pi.PropertyType == typeof(string) ? pi : null;
            return prop?.GetValue(c) as string;
        }

        static string Label(Button b)
            => string.Join(" ", b.GetComponentsInChildren<Graphic>().Select(TextOf).Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => Plain(Loc(s))));

        static bool Hidden(Component c) => !InventoryGui.IsVisible() && c.GetComponentInParent<InventoryGui>() != null;

        static void PressButton(string text)
        {
            foreach (var b in Object.FindObjectsOfType<Button>())
                if (b.interactable && !Hidden(b) && Label(b) == text) { b.HostClick(); Frame(); Out("pressed button " + text); return; }
            if (GUIRecorder.Lines.Contains("button: " + text)) { GUIRecorder.Press(text); Frame(); Out("pressed gui button " + text); return; }
            if (UnifiedPopup.HostPress(text)) { Frame(); Out("pressed popup button " + text); return; }
            Out("error: no button '" + text + "'");
        }

        static void TypeText(string text)
        {
            if (TextInput.IsVisible()) { TextInput.instance.HostSubmit(text); Out("typed into " + Loc(TextInput.instance.m_topic ?? "text input")); }
            else if (GUIRecorder.Lines.Any(l => l.StartsWith("textfield"))) { GUIRecorder.Type(text); Out("typed into gui text field"); }
            else { Out("error: no text input open"); return; }
            Frame();
        }

        static void ShowScreen()
        {
            Player p = Player.m_localPlayer;
            if (p == null) Out("player: none");
            else
            {
                var item = RightItem(p);
                Out("player " + p.GetPlayerName() + " at " + V(p.transform.position) + " yaw " + N(p.transform.eulerAngles.y)
                    + ", holding " + (item != null ? Loc(item.m_shared.m_name) : "nothing") + (p.InPlaceMode() ? ", place mode" : ""));
            }
            if (GameCamera.instance != null)
                Out("camera distance " + N(GameCamera.instance.m_distance) + ", cursor " + (ZCursor.IsVisible && Cursor.lockState == CursorLockMode.None ? "free" : "locked"));
            if (Menu.IsVisible()) Out("menu open");
            if (InventoryGui.IsVisible()) Out("inventory window open");
            if (TextInput.IsVisible()) Out("text input: " + Loc(TextInput.instance.m_topic));
            if (UnifiedPopup.HostCurrent is PopupBase pop)
                Out("popup: " + Loc(pop.m_header) + " | " + Loc(pop.m_text) + " | buttons: " + string.Join(", ", pop.m_buttons.Select(b => "[" + Loc(b.Key) + "]")));
            // uGUI: texts and buttons of the active windows, by their canvas (or root) object.
            var windows = new List<(Transform w, string line)>();
            foreach (var c in Object.FindObjectsOfType<Component>())
            {
                if (Hidden(c)) continue;
                string line = c is Button b ? "button [" + Label(b) + "]" + (b.interactable ? "" : " (disabled)")
                    : TextOf(c) is string s && s.Trim().Length > 0 && c.GetComponentInParent<Button>() == null ? "text: " + Plain(Loc(s)) : null;
                if (line == null) continue;
                Transform w = c.transform;
                for (Transform t = c.transform; t != null; t = t.parent) if (t.GetComponent<Canvas>() != null || t.parent == null) w = t;
                windows.Add((w, line));
            }
            foreach (var g in windows.GroupBy(x => x.w))
            {
                Out("window " + g.Key.name + ":");
                foreach (var x in g) Out("  " + x.line);
            }
            foreach (string l in GUIRecorder.Lines) Out("gui " + l);
            if (MessageHud.instance != null && centreTime >= 0f && Time.time - centreTime < 4f) Out("centre: " + MessageHud.instance.m_lastCenter);
            // Shown models that are no networked object nor ground (ghosts, previews, marks), by their root object.
            foreach (var g in Object.FindObjectsOfType<Renderer>()
                .Where(r => r.enabled && !(r.GetComponentInParent<ZNetView>() is ZNetView v && v.IsValid()) && r.GetComponentInParent<Heightmap>() == null)
                .GroupBy(r => r.transform.root).GroupBy(g => g.Key.name))
            {
                Transform t = g.First().Key;
                int verts = g.SelectMany(x => x).Sum(r => r.GetComponent<MeshFilter>()?.sharedMesh?.vertices.Length ?? 0);
                Out("shown " + g.Key + (g.Count() > 1 ? " x" + g.Count() + ", first" : "") + " at " + V(t.position) + " yaw " + N(t.eulerAngles.y)
                    + ": " + g.First().Count() + " models, " + verts + " vertices");
            }
            var tabs = Tabs(p);
            if (tabs != null)
            {
                var table = RightItem(p).m_shared.m_buildPieces;
                Piece sel = p.GetSelectedPiece();
                for (int i = 0; i < tabs.Count; i++)
                    if (tabs[i].Count > 0)
                        Out("build menu " + (Piece.PieceCategory)i + ((int)table.m_selectedCategory == i ? " (open)" : "") + ": "
                            + string.Join(", ", tabs[i].Select(pc => (pc == sel ? "*" : "") + Loc(pc.m_name))));
            }
            if (Minimap.instance != null)
                foreach (var pin in Minimap.instance.m_pins) Out("map pin " + Loc(pin.m_name) + " at " + V(pin.m_pos));
        }

        // ---- world ----
        static List<string> zdoKeys;

        // ZDO keys the mod may write: its string literals that start with "architect" (any case).
        static List<string> ZdoKeys()
        {
            if (zdoKeys != null) return zdoKeys;
            zdoKeys = new List<string>();
            try
            {
                using var pe = new PEReader(File.OpenRead(Assembly.Load("Architect").Location));
                MetadataReader md = pe.GetMetadataReader();
                if (md.GetHeapSize(HeapIndex.UserString) > 1)
                    for (UserStringHandle h = MetadataTokens.UserStringHandle(1); !h.IsNil; h = md.GetNextHandle(h))
                    {
                        string s = md.GetUserString(h);
                        if (s.StartsWith("architect", StringComparison.OrdinalIgnoreCase) && !zdoKeys.Contains(s)) zdoKeys.Add(s);
                    }
            }
            catch (Exception e) { Out("warning: no ZDO key names from Architect.dll: " + e.Message); }
            return zdoKeys;
        }

        static string ZdoValue(ZDO z, string key)
        {
            int h = key.GetStableHashCode();
            if (z.GetString(h, null) is string s) return "\"" + (s.Length > 60 ? s.Substring(0, 60) + "…" : s) + "\"";
            if (z.GetLong(h, long.MinValue) is long l && l != long.MinValue) return l.ToString(C);
            if (z.GetInt(h, int.MinValue) is int i && i != int.MinValue) return i.ToString(C);
            if (!float.IsNaN(z.GetFloat(h, float.NaN))) return N(z.GetFloat(h, 0f));
            Vector3 v = z.GetVec3(h, new Vector3(float.NaN, 0f, 0f));
            if (!float.IsNaN(v.x)) return V(v);
            Quaternion q = z.GetQuaternion(h, new Quaternion(float.NaN, 0f, 0f, 0f));
            if (!float.IsNaN(q.x)) return "rot " + V(q.eulerAngles);
            return z.GetByteArray(h) is byte[] b ? b.Length + " bytes" : null;
        }

        static void ShowWorld(Vector3? circle)
        {
            var views = Object.FindObjectsOfType<ZNetView>().Where(v => v.IsValid())
                .OrderBy(v => v.GetZDO().m_uid.UserID).ThenBy(v => v.GetZDO().m_uid.ID).ToList();
            int shown = 0;
            foreach (ZNetView v in views)
            {
                Vector3 pos = v.transform.position;
                if (circle is Vector3 c && new Vector2(pos.x - c.x, pos.z - c.y).magnitude > c.z) continue;
                ZDO z = v.GetZDO();
                string line = Utils.GetPrefabName(v.gameObject) + " " + V(pos) + " yaw " + N(v.transform.eulerAngles.y);
                long creator = z.GetLong(ZDOVars.s_creator, 0L);
                if (creator != 0L) line += " creator " + creator;
                if (v.GetComponent<Container>() is Container ch && ch.GetInventory() != null) line += " items " + ch.GetInventory().NrOfItems();
                if (v.GetComponent<Player>() is Player pl) line += " player \"" + pl.GetPlayerName() + "\"";
                foreach (string k in ZdoKeys()) if (ZdoValue(z, k) is string val) line += " " + k + "=" + val;
                // Its look: the child objects with a shown model (a plain piece shows its "model").
                var looks = new List<string>();
                foreach (Transform t in v.transform) if (t.GetComponentsInChildren<Renderer>().Any(r => r.enabled)) looks.Add(t.name);
                if (looks.Count > 0) line += " shows " + string.Join(", ", looks);
                Out("  " + line);
                shown++;
            }
            Out(shown + " objects" + (circle is Vector3 cc ? " within " + N(cc.z) + " m of (" + N(cc.x) + ", " + N(cc.y) + ")" : ""));
        }

        // Moves N of an item from the player's inventory into the chest open in the inventory window (as a drag).
        static void Put(Player p, string item, int n)
        {
            var ch = InventoryGui.IsVisible() ? typeof(InventoryGui).GetField("m_currentContainer", Inst).GetValue(InventoryGui.instance) as Container : null;
            if (ch == null) throw new InvalidOperationException("no chest open");
            GameObject prefab = ObjectDB.instance.m_items.Find(i => string.Equals(i.name, item, StringComparison.OrdinalIgnoreCase));
            if (prefab == null) throw new ArgumentException("no item '" + item + "'");
            string name = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            if (p.GetInventory().CountItems(name) < n) { Out("not enough " + prefab.name); return; }
            if (!ch.GetInventory().AddItem(prefab, n)) { Out("no room for " + n + " " + prefab.name); return; }
            p.GetInventory().RemoveItem(name, n);
            Out("put " + n + " " + prefab.name + " into " + Loc(ch.m_name) + " at " + V(ch.transform.position));
            Frame();
        }

        static void ShowInventory(Vector3? near)
        {
            Inventory inv;
            string title;
            if (near is Vector3 at)
            {
                Container ch = Object.FindObjectsOfType<Container>().Where(Placed)
                    .OrderBy(x => Vector3.Distance(x.transform.position, at)).FirstOrDefault();
                if (ch == null) { Out("no container"); return; }
                inv = ch.GetInventory();
                title = Loc(ch.m_name) + " at " + V(ch.transform.position);
            }
            else
            {
                inv = Player.m_localPlayer.GetInventory();
                title = "player " + Player.m_localPlayer.GetPlayerName();
            }
            Out(title + " (" + inv.GetWidth() + "x" + inv.GetHeight() + ", " + inv.NrOfItems() + " stacks):");
            var right = RightItem(Player.m_localPlayer);
            foreach (var it in inv.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x))
                Out("  " + Loc(it.m_shared.m_name) + " x" + it.m_stack + " [" + (it.m_dropPrefab != null ? it.m_dropPrefab.name : "?") + "] at "
                    + it.m_gridPos + (it == right ? " (equipped)" : ""));
        }

        // Sets the ground in the circle to height h, as a level terrain operation (TerrainOp → TerrainComp).
        static void Level(float x, float z, float r, float h)
        {
            var go = new GameObject("host_level");
            go.SetActive(false);
            go.transform.position = new Vector3(x, h, z);
            go.AddComponent<TerrainOp>().m_settings = new TerrainOp.Settings
                { m_level = true, m_levelRadius = r, m_square = false, m_raise = false, m_smooth = false, m_paintCleared = false };
            go.SetActive(true);
            Frame();
            Out("levelled r " + N(r) + " at (" + N(x) + ", " + N(z) + ") to " + N(h) + "; ground there " + Ground(x, z));
        }

        // The piece nearest the point takes a deadly hit, or one of the given damage (WearNTear.Damage → RPC to its
        // owner → Destroy when its health is gone).
        static void DestroyAt(Vector3 at, float damage)
        {
            Piece piece = Object.FindObjectsOfType<Piece>().Where(Placed)
                .OrderBy(x => Vector3.Distance(x.transform.position, at)).FirstOrDefault();
            if (piece == null || Vector3.Distance(piece.transform.position, at) > 2f) { Out("no piece near " + V(at)); return; }
            string what = Utils.GetPrefabName(piece.gameObject) + " at " + V(piece.transform.position);
            var wear = piece.GetComponent<WearNTear>();
            if (wear != null) wear.Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = damage } });
            else ZNetScene.instance.Destroy(piece.gameObject);
            Frame();
            Out(piece == null ? "destroyed " + what : "still standing: " + what + (wear != null ? ", health " + N(wear.GetHealthPercentage() * 100f) + "%" : ""));
        }

        // The player leaves the world (its character goes, the scene is unloaded) and joins again: the scene comes
        // back from the kept ZDOs, with a new local player carrying the same items. The plug-ins stay loaded.
        static void Relog()
        {
            Player p = Player.m_localPlayer;
            var items = p.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null).Select(i => (i.m_dropPrefab.name, i.m_stack)).ToList();
            string equip = RightItem(p)?.m_dropPrefab?.name;
            Vector3 pos = p.transform.position;
            float yaw = p.transform.eulerAngles.y;
            ZNetScene.instance.Destroy(p.gameObject);
            HostLoop.UnloadScene();
            Frame();
            HostWorld.Enter(HostWorld.SessionID, connectPort == 0);
            HostNet.Join();
            // As the game's respawn: the player comes in once the objects around the spawn point are in the scene.
            for (int i = 0; i < 300 && !ZNetScene.instance.IsAreaReady(pos); i++) Frame();
            HostWorld.SpawnPlayer(PlayerName, pos, yaw, items, equip);
            Frames(2);
            Out("relogged: " + Object.FindObjectsOfType<ZNetView>().Count(v => v.IsValid()) + " objects in the scene");
        }
    }
}
