/*
 * Loads blueprint text files into validated pieces with local boxes, and hosts the plugin's Unity
 * lifecycle, which calls the other subsystems in a fixed order. Planta.Carregar parses a file and
 * checks each piece line against the scene's prefabs. It measures each prefab's collider box once
 * through the CaixaLocal cache, then sorts the pieces bottom-up. Posicionar later maps that local
 * layout onto a world anchor and yaw. Plugin keeps its settings in plain Valor holders, applies
 * Harmony patches in Awake, runs subsystems from Update and OnGUI, and tears them down in
 * OnDestroy; several patch classes here return false from Prepare, so Harmony skips them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Debug = UnityEngine.Debug;
using Logger = BepInEx.Logging.Logger;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Architect;

// Blueprints no formato do PlanBuild. Leitura pura.
internal class Planta
{
    /// <summary>
    /// Nome starts as the file name and is replaced by a "#Name:" header when one is present;
    /// Arquivo keeps the exact path passed to Carregar.
    /// </summary>
    public string Nome, Arquivo;
    /// <summary>
    /// By the time Carregar returns, this list is sorted bottom-up, so iteration order is build
    /// order.
    /// </summary>
    public readonly List<Peca> Pecas = new();
    public readonly List<string> Desconhecidas = new();
    /// <summary>
    /// Union of all piece boxes in blueprint-local space, before any anchor or yaw is applied.
    /// </summary>
    public Bounds Total;

    /// <summary>
    /// Keyed by prefab name and kept for the life of the process, so each prefab type is
    /// instantiated for measuring only once.
    /// </summary>
    private static readonly Dictionary<string, Bounds> caixas = new();

    internal static string PastaEstado
        => Path.Combine(Paths.ConfigPath, "Architect");

    internal static string Pasta
    {
        get
        {
            // If the catalog lookup throws, the warning is logged and a config-relative default
            // folder is returned, so callers still get a path.
            try { return CatalogoBlueprints.Pasta(Paths.ConfigPath, Paths.GameRootPath); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("pasta PlanBuild: " + e.Message);
                return Path.Combine(Paths.ConfigPath, "PlanBuild/blueprints");
            }
        }
    }

    internal static void PrepararPastas()
    {
        Directory.CreateDirectory(Pasta);
        Directory.CreateDirectory(PastaEstado);
    }

    /// <summary>
    /// The two extra search roots are added only when IncluirPlanBuild is set; warnings from the
    /// catalog scan go to the plugin log instead of being thrown.
    /// </summary>
    internal static List<string> Listar()
    {
        List<string> pastas = new List<string>();
        pastas.Add(Pasta);
        pastas.Add(PastaEstado);
        if (Plugin.IncluirPlanBuild.Value)
        {
            pastas.Add(Path.Combine(Paths.ConfigPath, "PlanBuild"));
            pastas.Add(Path.Combine(Paths.GameRootPath, "BepInEx/config/PlanBuild"));
        }
        return CatalogoBlueprints.Listar(pastas,
            delegate(string aviso) { Plugin.Log.LogWarning(aviso); });
    }

    /// <summary>
    /// Accepts comma decimals by turning them into dots before an invariant parse, e.g. " 1,5 "
    /// becomes 1.5; bad text throws, which Carregar rewraps only for position and rotation fields.
    /// </summary>
    private static float F(string s)
        => float.Parse(
            s.Trim().Replace(',', '.'),
            NumberStyles.Float,
            CultureInfo.InvariantCulture);

    internal static Planta Carregar(string arquivo)
    {
        Planta p = new Planta();
        p.Arquivo = arquivo;
        p.Nome = Path.GetFileNameWithoutExtension(arquivo);

        // Only lines under a header starting with "#Pieces" are read as pieces; any other '#' line
        // switches this off again.
        bool emPecas = false;
        foreach (string cru in File.ReadAllLines(arquivo))
        {
            string linha = cru.Trim();
            if (linha.Length == 0)
                continue;

            if (linha.StartsWith("#"))
            {
                // The length check keeps a bare "#Name:" line from replacing the file-name default
                // with an empty name.
                if (linha.StartsWith("#Name:") && linha.Length > 6)
                    p.Nome = linha.Substring(6).Trim();
                emPecas = linha.StartsWith("#Pieces");
                continue;
            }

            if (!emPecas)
                continue;

            // Field 0 is the prefab name, field 1 is not read, 2 to 4 are position and 5 to 8 are
            // quaternion x, y, z, w; the 13-field form adds fields 9 to 12.
            string[] c = linha.Split(';');
            if (c.Length < 9)
                throw new FormatException("linha de peca incompleta");
            // Only the 9- and 13-field forms are accepted, so for example a 10-field line rejects
            // the whole file.
            if (c.Length != 9 && c.Length != 13)
                throw new FormatException("metadados/conteudo de bau nao suportados");
            // In the 13-field form, field 9 must be blank and each of fields 10 to 12 must be
            // within 0.001 of 1; 1.0005 passes, 1.01 throws.
            if (c.Length == 13 && (!string.IsNullOrWhiteSpace(c[9]) ||
                Mathf.Abs(F(c[10]) - 1f) > 0.001f || Mathf.Abs(F(c[11]) - 1f) > 0.001f ||
                Mathf.Abs(F(c[12]) - 1f) > 0.001f))
                throw new FormatException("conteudo embutido ou escala alterada nao permitido");

            // Needs ZNetScene.instance to exist already; a name with no prefab, or a prefab
            // without a Piece component, rejects the file.
            GameObject prefab = ZNetScene.instance.GetPrefab(c[0]);
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null)
                throw new FormatException("peca desconhecida: " + c[0]);

            Peca peca = new Peca();
            peca.Nome = c[0];
            peca.Prefab = prefab;
            peca.Piece = piece;
            try
            {
                peca.Local = new Vector3(F(c[2]), F(c[3]), F(c[4]));
                peca.LocalRot = new Quaternion(F(c[5]), F(c[6]), F(c[7]), F(c[8]));
            }
            catch { throw new FormatException("posicao/rotacao invalida: " + c[0]); }
            // The squared norm must be within 0.02 of 1: (0, 0.7071, 0, 0.7071) gives about 1.0
            // and passes, while (0, 0, 0, 0.5) gives 0.25 and throws. An accepted rotation is kept
            // as read, without normalizing.
            float quadradoRotacao =
                peca.LocalRot.x * peca.LocalRot.x + peca.LocalRot.y * peca.LocalRot.y +
                peca.LocalRot.z * peca.LocalRot.z + peca.LocalRot.w * peca.LocalRot.w;
            if (!Gate.Finita(peca.Local) || float.IsNaN(quadradoRotacao) || float.IsInfinity(quadradoRotacao) ||
                Mathf.Abs(quadradoRotacao - 1f) > 0.02f)
                throw new FormatException("transformacao invalida");
            peca.Caixa = CaixaLocal(prefab);
            p.Pecas.Add(peca);
        }

        // The piece count must be between 1 and 20000; like every other check here, failure throws
        // to the caller and no partial Planta is returned.
        if (p.Pecas.Count == 0 || p.Pecas.Count > 20000)
            throw new FormatException("quantidade de pecas invalida");

        // The first box seeds Total, so the blueprint origin is only inside Total if some piece
        // box covers it.
        bool primeiro = true;
        foreach (Peca peca in p.Pecas)
        {
            Bounds b = Transformar(peca.Caixa, peca.Local, peca.LocalRot);
            if (primeiro) { p.Total = b; primeiro = false; }
            else p.Total.Encapsulate(b);
        }

        // de baixo pra cima
        p.Pecas.Sort(delegate (Peca a, Peca b)
        {
            // Boxes whose bottoms differ by no more than 0.05 count as the same layer and are
            // ordered by squared horizontal distance from the origin, inner first; e.g. bottoms at
            // 0.00 and 0.03 fall back to distance. The boxes are recomputed on every comparison.
            float ya = Transformar(a.Caixa, a.Local, a.LocalRot).min.y;
            float yb = Transformar(b.Caixa, b.Local, b.LocalRot).min.y;
            if (Mathf.Abs(ya - yb) > 0.05f)
                return ya.CompareTo(yb);
            float ra = a.Local.x * a.Local.x + a.Local.z * a.Local.z;
            float rb = b.Local.x * b.Local.x + b.Local.z * b.Local.z;
            return ra.CompareTo(rb);
        });
        return p;
    }

    // posiciona no mundo rodando em torno da ancora
    internal void Posicionar(Vector3 ancora, float giro)
    {
        // Yaw only: both offsets and rotations turn around Y. For example, giro 90 moves local
        // (1,0,0) to ancora + (0,0,-1).
        Quaternion rot = Quaternion.Euler(0f, giro, 0f);
        foreach (Peca peca in Pecas)
        {
            // Pos, Rot and Mundo are overwritten on each call, so this can run again whenever the
            // anchor or yaw changes; it relies on Local, LocalRot and Caixa set by Carregar.
            peca.Pos = ancora + rot * peca.Local;
            peca.Rot = rot * peca.LocalRot;
            peca.Mundo = Transformar(peca.Caixa, peca.Pos, peca.Rot);
        }
    }

    // caixa de cada tipo de peca, instanciado longe e sem ZNetView
    internal static Bounds CaixaLocal(GameObject prefab)
    {
        Bounds guardada;
        if (caixas.TryGetValue(prefab.name, out guardada))
            return guardada;

        // The copy spawns 5000 units below the origin with m_forceDisableInit raised only around
        // Instantiate, then the flag is lowered again right away.
        Vector3 longe = new Vector3(0f, -5000f, 0f);
        ZNetView.m_forceDisableInit = true;
        GameObject copia = UnityEngine.Object.Instantiate(prefab, longe, Quaternion.identity);
        ZNetView.m_forceDisableInit = false;

        bool inicio = false;
        guardada = new Bounds(Vector3.zero, Vector3.zero);
        // Only enabled non-trigger colliders count. Their world boxes are shifted back by the
        // spawn offset, so the result is relative to the prefab origin at identity rotation.
        foreach (Collider col in copia.GetComponentsInChildren<Collider>())
        {
            if (col.isTrigger || !col.enabled)
                continue;
            Bounds b = col.bounds;
            b.center -= longe;
            if (!inicio) { guardada = b; inicio = true; }
            else guardada.Encapsulate(b);
        }
        // sem collider nao da pra medir
        UnityEngine.Object.DestroyImmediate(copia);
        // With no usable collider, a 1-unit cube resting on the origin is used and cached like a
        // measured box.
        if (!inicio)
            guardada = new Bounds(Vector3.up * 0.5f, Vector3.one);
        caixas[prefab.name] = guardada;
        return guardada;
    }

    /// <summary>
    /// Rotates all eight corners of the local box and returns the axis-aligned box around them; a
    /// unit cube turned 45 degrees in yaw comes out about 1.414 wide in x and z.
    /// </summary>
    internal static Bounds Transformar(Bounds lb, Vector3 pos, Quaternion rot)
    {
        Bounds b = new Bounds(pos + rot * lb.center, Vector3.zero);
        for (int i = 0; i < 8; i++)
        {
            Vector3 c = lb.center + Vector3.Scale(lb.extents,
                new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
            b.Encapsulate(pos + rot * c);
        }
        return b;
    }
}

[BepInIncompatibility("bridator.architect")]
[BepInPlugin(Guid, "Architect", Versao)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Guid is both the plugin id and the Harmony id, so UnpatchAll in OnDestroy removes only this
    /// plugin's patches.
    /// </summary>
    internal const string Guid = "renritix.architect", Versao = "0.23.34";
    internal static Plugin Instancia;
    internal static ManualLogSource Log;

    /// <summary>
    /// These hold in-memory defaults read through .Value; nothing in this file binds them to a
    /// config file.
    /// </summary>
    internal static readonly Valor<bool> IncluirPlanBuild = new Valor<bool>(false);
    internal static readonly Valor<float> Tolerancia = new Valor<float>(0.3f);
    internal static readonly Valor<float> AlturaMaxima = new Valor<float>(8f);
    internal static readonly Valor<float> RaioBau = new Valor<float>(50f);
    internal static readonly Valor<int> FantasmaMax = new Valor<int>(2500);
    internal static readonly Valor<int> PecasPorQuadro = new Valor<int>(20);
    internal static readonly Valor<KeyCode> TeclaConfirmar = new Valor<KeyCode>(KeyCode.Return);
    internal static readonly Valor<KeyCode> TeclaVoltar = new Valor<KeyCode>(KeyCode.Backspace);
    internal static readonly Valor<KeyCode> TeclaGirarEsq = new Valor<KeyCode>(KeyCode.Comma);
    internal static readonly Valor<KeyCode> TeclaGirarDir = new Valor<KeyCode>(KeyCode.Period);
    internal static readonly Valor<KeyCode> TeclaSubir = new Valor<KeyCode>(KeyCode.PageUp);
    internal static readonly Valor<KeyCode> TeclaDescer = new Valor<KeyCode>(KeyCode.PageDown);
    internal static readonly Valor<KeyCode> TeclaAnterior = new Valor<KeyCode>(KeyCode.LeftBracket);
    internal static readonly Valor<KeyCode> TeclaProxima = new Valor<KeyCode>(KeyCode.RightBracket);
    internal static readonly Valor<KeyCode> TeclaAuto = new Valor<KeyCode>(KeyCode.N);
    internal static readonly Valor<KeyCode> TeclaSoSubir = new Valor<KeyCode>(KeyCode.Home);
    // Ctrl + esta tecla abre e fecha a vista de cima ("Ctrl+K fecha").
    internal static readonly Valor<KeyCode> TeclaVistaCima = new Valor<KeyCode>(KeyCode.K);
    // troca a forma da selecao ("Q troca para area").
    internal static readonly Valor<KeyCode> TeclaForma = new Valor<KeyCode>(KeyCode.Q);
    // ritmo da obra que o servidor manda (1 = ritmo do martelo do jogo).
    internal static readonly Valor<float> VelocidadeObra = new Valor<float>(30f);
    private Harmony harmony;

    /// <summary>
    /// Folder setup errors are logged rather than thrown, so Harmony patching below still runs.
    /// </summary>
    private void Awake()
    {
        Instancia = this;
        Log = base.Logger;

        // O estado mudou de config/Architect para a pasta do jogo: copia o que havia la.
        try { GameFolder.Migrate(Paths.ConfigPath, Paths.GameRootPath); BlueprintData.PrepareFolders(); }
        catch (Exception e) { Log.LogWarning("pastas de blueprints: " + e.Message); }

        harmony = new Harmony(Guid);
        // Scans this assembly for patch classes; those whose Prepare returns false are skipped.
        harmony.PatchAll(typeof(Plugin).Assembly);
        Log.LogInfo("Architect " + Versao + " carregado; blueprints em " + BlueprintData.Folder);
    }

    /// <summary>
    /// UI and tools are closed first, then world and network state, then the embedded server;
    /// unpatching runs last so patches stay active while the other teardown happens.
    /// </summary>
    private void OnDestroy()
    {
        VanillaConfirmation.Close();
        BuildBench.CloseMenu();
        CopyBlueprint.Close();
        MouseReleased.RestoreNative();
        Build.Clear();
        Dismantle.Close();
        BuildActionsPanel.Destroy();
        BuildBench.Remove();
        Tools.Remove();
        MobiliaDaObra.RestaurarTudo();
        BauDaObra.Esquecer();
        Terrain.Forget();
        Gate.Desregistrar();
        Net.Unregister();
        Ring.Hide();
        Selector.Close();
        BuildPanel.Close();
        ArchitectServer.Plugin.Stop();
        if (harmony != null)
            harmony.UnpatchAll(harmony.Id);
    }

    /// <summary>
    /// Order matters: networking and permission state update before tools. While CopyBlueprint is
    /// active, only the steps above the early return run.
    /// </summary>
    private void Update()
    {
        // O lado do servidor embutido so age quando ZNet.IsServer().
        ArchitectServer.Plugin.Tick(Log);
        Net.Update();
        Gate.Registrar();
        BuildPins.Update();
        BuildBench.Refresh();
        // Bancada fora do host: ilha local e consulta ao servidor (Architect_AreaBancada_v1).
        LocalIsland.Update();
        LocalBenchPermission.Update();
        Tools.Update();
        if (CopyBlueprint.IsActive)
        {
            CopyBlueprint.Update();
            return;
        }
        Watch.Update();
        BuildPanel.Update();
        Build.Update();
        Dismantle.Update();
        BuildUpgrade.Update();
        PlanUpgrade.Update();
        Transit.Update();
        Transit.UpdateReset();
        TerrainResetAdmin.Update();
        Picker.Update();
        VistaCima.Update();
        AgendaObra.Update();
        RotinaObra.Update();
        PendingComfort.Update();
    }

    private void LateUpdate()
    {
        MouseReleased.SyncNative();
    }

    /// <summary>
    /// The game skin is saved and restored in finally, so a drawer that throws cannot leave the
    /// themed skin in place.
    /// </summary>
    private void OnGUI()
    {
        GUISkin old = GUI.skin;
        try
        {
            GUI.skin = BuildTheme.Get();
            if (!CopyBlueprint.IsActive)
            {
                Build.OnGUI();
                Selector.OnGUI();
                BuildPanel.OnGUI();
                Dismantle.OnGUI();
                BuildUpgrade.OnGUI();
                PlanUpgrade.OnGUI();
                VistaCima.OnGUI();
                AgendaObra.OnGUI();
                PendingComfort.OnGUI();
                PendingComfort.Progress();
                Counter.OnGUI();
            }
            CopyBlueprint.OnGUI();
            BuildBench.OnGUI();
        }
        finally
        {
            GUI.skin = old;
        }
    }

    /// <summary>
    /// Lowercase hex of the SHA-256 of the UTF-8 bytes, 64 characters; null hashes the same as an
    /// empty string.
    /// </summary>
    internal static string Hash(string s)
    {
        using (System.Security.Cryptography.SHA256 h = System.Security.Cryptography.SHA256.Create())
        {
            byte[] raw = h.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s ?? ""));
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (byte b in raw) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }

    // o jogo ainda nao liberou o mouse pra gente?
    internal static bool UiLivre()
    {
        // False when there is no local player or any listed menu, chat, popup or modal of this
        // plugin holds the screen; only when none does is the mouse free for the plugin.
        if (Player.m_localPlayer == null) return false;
        if (BuildBench.OpenMenu) return false;
        if (Chat.instance != null && Chat.instance.HasFocus()) return false;
        if (Console.IsVisible() || Menu.IsVisible() ||
            InventoryGui.IsVisible() || TextInput.IsVisible()) return false;
        if (Minimap.IsOpen()) return false;
        if (Hud.IsPieceSelectionVisible()) return false;
        if (UnifiedPopup.IsVisible() || VanillaConfirmation.Modal) return false;
        if (Selector.IsOpen || CopyBlueprint.Naming) return false;
        if (Dismantle.Confirming) return false;
        return true;
    }

    /// <summary>
    /// Reads a non-public field by reflection; if the field is not found this stays null and
    /// ComMartelo returns false.
    /// </summary>
    private static readonly FieldInfo fMaoDireita =
        AccessTools.Field(typeof(Humanoid), "m_rightItem");

    // martelo de verdade, nada de cajado
    internal static bool ComMartelo()
    {
        Player p = Player.m_localPlayer;
        ItemDrop.ItemData item = p != null && fMaoDireita != null
            ? fMaoDireita.GetValue(p) as ItemDrop.ItemData : null;
        // The equipped item counts only if its drop prefab is named exactly "Hammer".
        return item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == "Hammer";
    }

    /// <summary>
    /// Collapses the wheel to -1, 0 or +1, ignoring deltas under 0.01.
    /// </summary>
    internal static float Roda()
    {
        float d = Input.mouseScrollDelta.y;
        return Mathf.Abs(d) < 0.01f ? 0f : Mathf.Sign(d);
    }

    /// <summary>
    /// Uses an 800-pixel-tall baseline with a floor of 1: 1080 high gives 1.35 and 720 gives 1;
    /// LarguraTela at 1920 wide then reports about 1422 scaled units.
    /// </summary>
    internal static float Escala()
    {
        return Mathf.Max(1f, Screen.height / 800f);
    }

    /// <summary>
    /// Sets GUI.matrix and does not restore it, so callers are responsible for resetting it.
    /// </summary>
    internal static void Ampliar()
    {
        float s = Escala();
        GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
    }

    internal static float LarguraTela()
    {
        return Screen.width / Escala();
    }

    internal static float AlturaTela()
    {
        return Screen.height / Escala();
    }

    internal static void Dizer(string s)
    {
        Log.LogInfo(s.Replace('\n', ' '));
    }

    /// <summary>
    /// Capitalizes the first character with pt-BR rules, logs a single-line copy, and shows the
    /// text with its line breaks as a center message when a player exists.
    /// </summary>
    internal static void Avisar(string s)
    {
        s = string.IsNullOrWhiteSpace(s) ? "" : s.Trim();
        if (s.Length > 0)
            s = char.ToUpper(s[0], System.Globalization.CultureInfo.GetCultureInfo("pt-BR")) +
                s.Substring(1);
        Log.LogInfo(s.Replace('\n', ' '));
        if (Player.m_localPlayer != null)
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, s);
    }
}

/// <summary>
/// A mutable holder shared by reference, so a change to Value is seen by every reader of the static
/// field.
/// </summary>
internal class Valor<T>
{
    public T Value;
    public Valor(T v) { Value = v; }
}

[HarmonyPatch(typeof(CraftingStation), "GetHoverText")]
internal static class TextoNaBancadaDaObra
{
    // Inerte: o gemeo em ArchitectPatches.cs (BuildBenchText) e o que age.
    static bool Prepare() => false;

    /// <summary>
    /// Replacements are tried in priority order: planning bench text, dismantle request text,
    /// Build's bench text, then renaming only the build visual. Each step returns early when it
    /// applies.
    /// </summary>
    private static void Postfix(CraftingStation __instance, ref string __result)
    {
        if (BuildBench.Eh(__instance.GetComponent<Piece>()))
        {
            __result = Localization.instance.Localize(
                BuildBench.Text(__instance.GetComponent<Piece>()));
            return;
        }
        if (__instance.m_name != "$piece_workbench" || !BauDaObra.DaObra(__instance))
            return;
        if (BenchRequest.IsDismantle(__instance.GetComponent<Piece>()))
        {
            __result = Localization.instance.Localize(
                "Mesa de desconstrução\n[<color=yellow><b>$KEY_Use</b></color>] Conferir pedido de desconstrução");
            return;
        }
        string t = Build.BenchText();
        if (t != null)
            __result = Localization.instance.Localize(t);
        // so o VISUAL da obra chama "Mesa de planejamento"; bau/troco que
        // quer o menu da bancada continua com o nome normal.
        else if (__instance.GetComponent<VisualDaObra>() != null)
            __result = __result.Replace(Localization.instance.Localize(
                "$piece_workbench"), "Mesa de planejamento");
    }
}

[HarmonyPatch(typeof(CraftingStation), "Interact")]
internal static class PerguntaNaBancada
{
    // Inerte: o gemeo em ArchitectPatches.cs (BenchQuestion) e o que age.
    static bool Prepare() => false;

    /// <summary>
    /// Returning false skips the game's own Interact; __result is !repeat, so a held use key
    /// reports false and does not act again.
    /// </summary>
    private static bool Prefix(CraftingStation __instance, Humanoid user, bool repeat, ref bool __result)
    {
        if (user == null || user != Player.m_localPlayer) return true;
        if (__instance.m_name != "$piece_workbench") return true;

        if (BuildBench.Eh(__instance.GetComponent<Piece>()))
        {
            if (!repeat) BuildBench.Interact(__instance.GetComponent<Piece>());
            __result = !repeat; return false;
        }

        if (BauDaObra.DaObra(__instance))
        {
            if (!repeat)
            {
                Piece pedido = __instance.GetComponent<Piece>();
                if (BenchRequest.IsDismantle(pedido))
                    BenchRequest.Interact(pedido);
                else
                    Build.InteractBench();
            }
            __result = !repeat; return false;
        }

        // Other workbenches only take over a first press when Build.Bench(false) says it handled
        // it.
        if (!repeat && Build.Bench(false))
        {
            __result = true; return false;
        }
        return true;
    }
}

[HarmonyPatch(typeof(ZNetScene), "Awake")]
internal static class RegistrarBau
{
    /// <summary>
    /// Runs after ZNetScene wakes up, which is also when Carregar's prefab lookups become possible.
    /// </summary>
    private static void Postfix()
    {
        BauDaObra.Modelo();
    }
}

// martelo nao "cola" a ferramenta
[HarmonyPatch(typeof(Player), "TryPlacePiece")]
internal static class NaoColocarFerramenta
{
    // Inerte: o gemeo em ArchitectPatches.cs (DoNotPlaceTool) e o que age.
    static bool Prepare() => false;

    /// <summary>
    /// Tool pieces are reported as not placed and the original method is skipped; other pieces pass
    /// through.
    /// </summary>
    private static bool Prefix(Piece piece, ref bool __result)
    {
        if (piece == null || !Tools.IsTool(piece.m_name)) return true;
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(Player), "PlacePiece")]
internal static class NuncaColoca
{
    // Inerte: o gemeo em ArchitectPatches.cs (NeverPlaces) e o que age.
    static bool Prepare() => false;

    private static bool Prefix(Piece piece)
    {
        return piece == null || !Tools.IsTool(piece.m_name);
    }
}

// deixa encaixar no modelo ao dar martelada
[HarmonyPatch(typeof(WearNTear), "HaveSupport")]
internal static class SegurarObra
{
    // Inerte: o gemeo em ArchitectPatches.cs (HoldBuild) e o que age.
    static bool Prepare() => false;

    /// <summary>
    /// Only turns a failed support check into success, for positions inside the held build area or
    /// the held dismantle circle.
    /// </summary>
    private static void Postfix(WearNTear __instance, ref bool __result)
    {
        if (__result || __instance == null) return;
        Vector3 p = __instance.transform.position;
        if ((Build.Holding && Build.InArea(p)) || (Dismantle.Holding && Dismantle.InCircle(p)))
            __result = true;
    }
}

// enquanto mira obra ou desmonte, attack/secondaryAttack SEMPRE false no
// SetControls.
[HarmonyPatch(typeof(Player), "SetControls")]
internal static class BloqueiaAtaque
{
    // Inerte: o gemeo em ArchitectPatches.cs (BlocksAttack) e o que age.
    static bool Prepare() => false;

    /// <summary>
    /// While aiming, copying or holding the copy tool, all four attack inputs are cleared before
    /// the game reads them.
    /// </summary>
    private static void Prefix(ref bool attack, ref bool attackHold,
        ref bool secondaryAttack, ref bool secondaryAttackHold)
    {
        if (!Build.Aiming && !CopyBlueprint.IsActive && !Tools.CopyInHand())
            return;
        attack = false; attackHold = false;
        secondaryAttack = false; secondaryAttackHold = false;
    }
}
