/*
 * Shows a full-screen top-down map of the area around the player while the hammer is held. Update
 * opens it with Ctrl plus the configured key, and closes it on Escape, on the same shortcut, or
 * when the hammer is put away. OnGUI drives a four-step flow kept in etapa. Fotografar renders one
 * orthographic snapshot into rtChao, and OnGUI slides that image by the pan offset until the next
 * snapshot. ParaTela and ParaMundo convert between world X/Z and screen pixels from centro, lado
 * and the screen aspect, and every overlay goes through them. A marked rectangle is handed to
 * upgrade planning, dismantling or copy/move, and an upgrade capture comes back as a blueprint
 * texture to drag and rotate before Confirmar.
 */
namespace Architect;

using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

// Mapa de cima: uma foto da área, tirada agora, como uma lente apontada para baixo. Seleciona-se
// o que já está ali e dali mesmo manda-se para as ferramentas.
internal static class VistaCima
{
  /// <summary>
  /// True between Abrir and Fechar; while false, Update only watches the shortcut and OnGUI draws
  /// nothing.
  /// </summary>
  internal static bool Aberto;
  /// <summary>
  /// The current step of the flow; it is changed only by Abrir, the OnGUI buttons, the Agir capture
  /// callback and a left-button release in Entrada.
  /// </summary>
  static Etapa etapa;
  /// <summary>
  /// The width in metres is lado times the screen aspect; zooming keeps lado between 20 and 150.
  /// </summary>
  static float lado = 70f; // metros de lado do mapa
  /// <summary>
  /// Created once, kept across scene loads and left disabled, so it renders only on explicit Render
  /// calls; Fechar destroys it.
  /// </summary>
  static Camera cam;
  /// <summary>
  /// The snapshot target, recreated whenever the clamped screen size differs from resW/resH.
  /// </summary>
  static RenderTexture rtChao;
  static RenderTexture rtPecas;
  /// <summary>
  /// A 1x1 white texture tinted through GUI.color for boxes and lines; Garantir builds it lazily.
  /// </summary>
  static Texture2D branco;

  // A planta da obra vista de cima, pintada com as caixas das peças do térreo.
  static Texture2D desenho;
  /// <summary>
  /// The bounds of the painted ground-level pieces in blueprint space, drawn as the solid outline
  /// in Desenho.
  /// </summary>
  static Bounds terreo;
  /// <summary>
  /// Holds the time of the last font search; starting at -100 lets the first call search
  /// immediately.
  /// </summary>
  static float fonteEm = -100f;
  static Font fonte;
  /// <summary>
  /// A cached 256x256 disc for protected areas, built the first time Mancha runs.
  /// </summary>
  static Texture2D disco;

  // RawImage da Canvas em tela cheia; sem ela, a foto vai por GUI.DrawTexture.
  static GameObject tela;
  static UnityEngine.UI.RawImage imagemChao;
  static UnityEngine.UI.RawImage imagemPecas;
  /// <summary>
  /// The size of the current render textures, compared in Fotografar to decide whether to rebuild
  /// them.
  /// </summary>
  static int resW, resH;
  /// <summary>
  /// The value of centro when the last snapshot was taken; OnGUI shifts the image by the gap
  /// between centro and this point.
  /// </summary>
  static Vector3 centroFoto;
  static GUIStyle estilo;
  static GUIStyle estiloBotao;
  static GUIStyle estiloTitulo;
  static Vector3 centro; // centro do mapa, no mundo
  static Rect area; // onde o mapa aparece na janela

  // a obra que está sendo posicionada no mapa
  static BlueprintData planta;
  /// <summary>
  /// The blueprint file that is reloaded on reopening or passed to PlanUpgrade.LinkInPlace by
  /// Confirmar.
  /// </summary>
  static string arquivo;
  /// <summary>
  /// The pieces returned by the area capture, handed on unchanged to LinkInPlace.
  /// </summary>
  static List<Piece> pecasArea;
  /// <summary>
  /// The world point where the blueprint's footprint centre sits; drag or click moves it, and
  /// release snaps it to 0.25 m.
  /// </summary>
  static Vector3 centroObra;
  /// <summary>
  /// Holds centroObra at press time, so a drag adds its total offset to a fixed start instead of
  /// accumulating per event.
  /// </summary>
  static Vector3 inicioObra;
  /// <summary>
  /// The yaw in degrees, kept in [0, 360) by Mathf.Repeat in Entrada.
  /// </summary>
  static float giroObra;
  /// <summary>
  /// True when the map was opened on an already budgeted plan; Confirmar then only repositions that
  /// plan instead of linking a new one.
  /// </summary>
  static bool replanejar;

  /// <summary>
  /// Fires only on the frame the configured key goes down while either Ctrl key is held.
  /// </summary>
  static bool Atalho() => Input.GetKeyDown(Plugin.TeclaVistaCima.Value)
      && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl));

  /// <summary>
  /// Stays true for 0.4 s after a real close (bloqueioAte is set in Fechar), so callers can keep
  /// treating input as taken.
  /// </summary>
  internal static bool Bloqueando => Aberto || Time.unscaledTime < bloqueioAte;
  /// <summary>
  /// panorama marks a pan drag in progress, and arrastando marks a left-button drag that marks an
  /// area or moves the blueprint.
  /// </summary>
  static bool arrastando, panorama;
  /// <summary>
  /// These are the world points under the cursor at press time and now, on the plane at centro.y.
  /// </summary>
  static Vector3 inicioMundo, atualMundo;
  /// <summary>
  /// The last cursor position in GUI pixels during a pan, used for per-event deltas.
  /// </summary>
  static Vector2 ultimoTela;
  static float bloqueioAte;

  // diagonal da área marcada
  static Vector3 selA, selB;
  // os telhados já construídos dentro da área marcada
  static bool temTelhadoVelho;
  /// <summary>
  /// The union of those roofs' solid collider bounds; it is only meaningful while temTelhadoVelho
  /// is true.
  /// </summary>
  static Bounds telhadoVelho;

  /// <summary>
  /// Finds player-placed pieces whose prefab name contains "roof" and whose pivot lies inside the
  /// marked rectangle, then unites the bounds of their non-trigger colliders. The radius query is a
  /// circle through the rectangle's corners plus 2 m, and the X/Z test trims the result back to the
  /// rectangle. For example, corners (0,0) and (10,6) give centre (5,3) and radius 5.83 + 2 = 7.83
  /// m.
  /// </summary>
  static void MedirTelhadoVelho()
  {
    // Resetting first means a rectangle without roofs clears the outline left by the previous one.
    temTelhadoVelho = false;
    var achadas = new List<Piece>();
    var meio = (selA + selB) * 0.5f;
    Piece.GetAllPiecesInRadius(meio, Vector3.Distance(selA, selB) * 0.5f + 2f, achadas);
    var xMin = Mathf.Min(selA.x, selB.x);
    var xMax = Mathf.Max(selA.x, selB.x);
    var zMin = Mathf.Min(selA.z, selB.z);
    var zMax = Mathf.Max(selA.z, selB.z);
    foreach (var p in achadas)
    {
      if (p == null || !p.IsPlacedByPlayer()) continue;
      if (!Utils.GetPrefabName(p.gameObject).Contains("roof")) continue;
      var v = p.transform.position;
      if (v.x < xMin || v.x > xMax || v.z < zMin || v.z > zMax) continue;
      foreach (var coliso in p.GetComponentsInChildren<Collider>()) if (!coliso.isTrigger)
      {
        // The first collider seeds the bounds, because encapsulating into a default Bounds would
        // pull in the world origin.
        if (!temTelhadoVelho) { telhadoVelho = coliso.bounds; temTelhadoVelho = true; }
        else telhadoVelho.Encapsulate(coliso.bounds);
      }
    }
  }

  // referência 1080
  static float Esc => Mathf.Max(1f, Screen.height / 1080f);
  /// <summary>
  /// Width over height, or 1 when the height is zero, so it never divides by zero; it sets the
  /// map's width in metres.
  /// </summary>
  static float Aspecto => Screen.height > 0 ? Screen.width / (float)Screen.height : 1f;

  /// <summary>
  /// Runs every frame. While closed, it opens the map only when the hammer is held, the UI is free
  /// and the plan list is not showing. While open, it hides the HUD and minimap again on every
  /// frame rather than only in Abrir. It leaves Escape and the shortcut alone while the library or
  /// tool selector is up.
  /// </summary>
  internal static void Update()
  {
    // Martelo guardado com a tela aberta fecha a janela
    if (Aberto && (!Plugin.ComMartelo() || Player.m_localPlayer == null)) { Fechar(); return; }
    if (!Aberto)
    {
      if (!Atalho()) return;
      if (Plugin.ComMartelo() && Plugin.UiLivre() && !PlanUpgrade.Listing) Abrir();
      return;
    }

    // sem a HUD: a barra de vida e o resto do jogo se desenhando em cima da planta a sujavam
    var hudSumiu = Hud.instance != null ? Hud.instance.m_rootObject : null;
    if (hudSumiu != null && hudSumiu.activeSelf) hudSumiu.SetActive(false);
    var mapaSumiu = Minimap.instance != null ? Minimap.instance.m_smallRoot : null;
    if (mapaSumiu != null && mapaSumiu.activeSelf) mapaSumiu.SetActive(false);

    // With the library or tool selector over the map, Escape and the shortcut are not used to
    // close it.
    if (PlanUpgrade.Listing || Selector.IsOpen) return;

    if (Input.GetKeyDown(KeyCode.Escape) || Atalho()) Fechar();
  }

  /// <summary>
  /// These record the HUD and minimap state at opening, so closing restores only what was visible
  /// then.
  /// </summary>
  static bool hudEstava, miniEstava;

  /// <summary>
  /// Needs an active build bench, or one that PrepareSelection can set up; otherwise it logs and
  /// stays closed. It centres on the player in Navegar, or, with a budgeted plan, loads that
  /// blueprint centred where its footprint sits and starts in Desenho. Then it shows the Canvas
  /// layer and takes the first snapshot.
  /// </summary>
  static void Abrir()
  {
    if (BuildBench.Active == null && !BuildBench.PrepareSelection())
    {
      Plugin.Log.LogInfo("Mapa de cima: sem bancada de obra por perto");
      return;
    }
    PlanUpgrade.CloseSelection();
    centro = Player.m_localPlayer.transform.position;
    etapa = Etapa.Navegar;
    replanejar = false;
    // com um plano já orçado, o desenho dele abre onde a obra está, pronto para ser movido
    if (PlanUpgrade.HasPlan && BuildUpgrade.BudgetedPlace(PlanUpgrade.PlanFile, out _, out var lugar, out var giro))
    {
      arquivo = PlanUpgrade.PlanFile;
      planta = BlueprintData.Load(arquivo);
      giroObra = giro;
      var meio = planta.Total.center;
      meio.y = 0f;
      // BudgetedPlace gives the origin and yaw, and the footprint centre is the flattened
      // blueprint centre rotated by the yaw and added to the origin. For example, centre (4,0,2),
      // yaw 90 and origin (100,y,50) give (102,y,46). Confirmar applies the inverse.
      centroObra = lugar + Quaternion.Euler(0f, giro, 0f) * meio;
      centro = centroObra;
      GerarDesenho();
      replanejar = true;
      etapa = Etapa.Desenho;
    }
    Aberto = true;
    arrastando = panorama = false;
    EsconderHud(true);
    if (GarantirTela())
    {
      // Moving the layer last puts it above its sibling UI on that Canvas.
      tela.transform.SetAsLastSibling();
      tela.SetActive(true);
    }
    Fotografar();
  }

  // Cria a tela do mapa na Canvas do diálogo de logout do Menu.
  static bool GarantirTela()
  {
    // The layer is built once; later calls only report that it exists.
    if (tela != null) return true;
    var menu = UnityEngine.Object.FindFirstObjectByType<Menu>();
    if (menu == null) return false;
    // The logout dialog field is private, so it is read by reflection, and its parent Canvas hosts
    // the map layer.
    var dialogo = (Transform)AccessTools.Field(typeof(Menu), "m_logoutDialog").GetValue(menu);
    var canvasVanilla = dialogo != null ? dialogo.GetComponentInParent<Canvas>(true) : null;
    if (canvasVanilla == null) return false;
    tela = new GameObject("Architect_MapaCima", typeof(RectTransform));
    tela.transform.SetParent(canvasVanilla.transform, false);
    Cheia(tela.GetComponent<RectTransform>());
    imagemChao = Camada("Chao");
    imagemPecas = Camada("Construcoes");
    imagemPecas.enabled = false;   // o Architect não pinta construções no mapa de cima
    // The layer stays hidden until Abrir activates it.
    tela.SetActive(false);
    return true;
  }

  /// <summary>
  /// Adds a full-size RawImage child under tela with raycastTarget off, so it does not catch
  /// pointer events on the Canvas.
  /// </summary>
  static UnityEngine.UI.RawImage Camada( string nome )
  {
    var go = new GameObject(nome, typeof(RectTransform), typeof(CanvasRenderer), typeof(UnityEngine.UI.RawImage));
    go.transform.SetParent(tela.transform, false);
    Cheia(go.GetComponent<RectTransform>());
    var img = go.GetComponent<UnityEngine.UI.RawImage>();
    img.raycastTarget = false;
    return img;
  }

  /// <summary>
  /// Stretches the rect to fill its parent exactly: anchors at the corners and zero offsets.
  /// </summary>
  static void Cheia( RectTransform r )
  {
    r.anchorMin = Vector2.zero;
    r.anchorMax = Vector2.one;
    r.offsetMin = r.offsetMax = Vector2.zero;
  }

  /// <summary>
  /// Can run when already closed: it still hides the layer, destroys the camera and frees the
  /// textures. Only a real close starts the 0.4 s block, restores the HUD and hides the cursor.
  /// </summary>
  internal static void Fechar()
  {
    var estava = Aberto; Aberto = false;
    arrastando = panorama = false;
    if (estava) bloqueioAte = Time.unscaledTime + 0.4f;
    if (tela != null) tela.SetActive(false);
    if (estava) EsconderHud(false);
    // The camera is rebuilt by the next Fotografar, so nothing extra renders while the map is
    // closed.
    if (cam != null) UnityEngine.Object.Destroy(cam.gameObject);
    cam = null;
    Liberar(ref rtChao);
    Liberar(ref rtPecas);
    if (estava && Player.m_localPlayer != null) ZCursor.Hide();
  }

  /// <summary>
  /// Hiding records the previous state before switching off; showing turns on only what was on
  /// before.
  /// </summary>
  static void EsconderHud( bool esconder )
  {
    var hud = Hud.instance != null ? Hud.instance.m_rootObject : null;
    var mini = Minimap.instance != null ? Minimap.instance.m_smallRoot : null;
    if (esconder)
    {
      hudEstava = hud != null && hud.activeSelf;
      miniEstava = mini != null && mini.activeSelf;
      if (hud != null) hud.SetActive(false);
      if (mini != null) mini.SetActive(false);
    }
    else
    {
      // Uma HUD desligada antes da abertura permanece desligada.
      if (hud != null && hudEstava) hud.SetActive(true);
      if (mini != null && miniEstava) mini.SetActive(true);
    }
  }

  /// <summary>
  /// Frees the GPU memory, destroys the object and nulls the caller's field through ref, so
  /// Fotografar will allocate anew.
  /// </summary>
  static void Liberar( ref RenderTexture r )
  {
    if (r != null) { r.Release(); UnityEngine.Object.Destroy(r); }
    r = null;
  }

  // Fotografa a área com uma câmera ortográfica apontada para baixo, acima do chão mais alto
  // do recorte.
  static void Fotografar()
  {
    // The main camera supplies rendering settings and the culling mask; without it, no snapshot is
    // taken.
    var cam0 = Camera.main;
    if (cam0 == null) return;
    // The width follows the screen clamped to 640–2560, and the height keeps the screen aspect
    // with a minimum of 360; for example, 3840x2160 gives 2560x1440.
    var w = Mathf.Clamp(Screen.width, 640, 2560);
    var h = Mathf.Max(360, Mathf.RoundToInt(w / Aspecto));
    if (rtChao != null && (resW != w || resH != h)) { Liberar(ref rtChao); Liberar(ref rtPecas); }
    if (rtChao == null)
    {
      rtChao = Nova(w, h);
      rtPecas = Nova(w, h);
      resW = w; resH = h;
    }
    if (cam == null)
    {
      var go = new GameObject("Architect_VistaCima");
      UnityEngine.Object.DontDestroyOnLoad(go);
      cam = go.AddComponent<Camera>();
    }
    // CopyFrom takes the main camera's settings, then the lines below override projection, culling
    // and aspect. An orthographicSize of half of lado makes the image exactly lado metres tall.
    cam.CopyFrom(cam0);
    cam.enabled = false;
    cam.orthographic = true;
    // Zero per-layer distances make every layer use the far plane, so nothing is dropped early by
    // distance.
    cam.layerCullDistances = new float[32];
    cam.layerCullSpherical = false;
    cam.useOcclusionCulling = false;
    cam.orthographicSize = lado * 0.5f;
    cam.aspect = w / (float)h;

    // Samples ground height on a 9x9 grid across the whole visible rectangle and keeps the
    // highest, starting from centro.y. With lado 70 on a 16:9 screen, the X step is 62.2 / 4 =
    // 15.6 m.
    var chao = centro.y;
    var meioX = lado * Aspecto * 0.5f;
    var meioZ = lado * 0.5f;
    for (int iz = 0; iz <= 8; iz++)
      for (int ix = 0; ix <= 8; ix++)
      {
        var ponto = new Vector3(centro.x - meioX + ix * meioX / 4f, 0f, centro.z - meioZ + iz * meioZ / 4f);
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(ponto, out var altura))
          chao = Mathf.Max(chao, altura);
      }
    // The camera sits 40 m above the highest sample. Since chao never falls below centro.y, the
    // far plane always reaches 120 m below centro.y.
    var alto = chao + 40f;
    cam.transform.position = new Vector3(centro.x, alto, centro.z);
    cam.farClipPlane = alto - Mathf.Min(centro.y, chao) + 120f;
    cam.nearClipPlane = 0.3f;
    // Looks straight down with world +Z as screen up, which matches ParaTela putting larger z
    // higher on screen.
    cam.transform.rotation = Quaternion.LookRotation(Vector3.down, Vector3.forward);

    // sem névoa e sem os marcadores de área das bancadas na foto
    var neblina = RenderSettings.fog;
    RenderSettings.fog = false;
    var mascara = cam0.cullingMask;
    var marcadores = new List<GameObject>();
    // m_allStations is private and static, so it is read by reflection; only markers that were
    // active are hidden and then shown again.
    if (AccessTools.Field(typeof(CraftingStation), "m_allStations").GetValue(null) is List<CraftingStation> estacoes)
    {
      foreach (var est in estacoes)
      {
        if (est != null && est.m_areaMarker != null && est.m_areaMarker.activeSelf)
        {
          est.m_areaMarker.SetActive(false);
          marcadores.Add(est.m_areaMarker);
        }
      }
    }
    // o modelo mais detalhado de cada peça, mesmo com a câmera longe
    var lodBias = QualitySettings.lodBias;
    var lodMax = QualitySettings.maximumLODLevel;
    // Raising lodBias to at least 8 and forcing LOD 0 keeps the detailed models despite the
    // camera's height.
    QualitySettings.lodBias = Mathf.Max(lodBias, 8f);
    QualitySettings.maximumLODLevel = 0;
    try
    {
      cam.cullingMask = mascara;
      cam.targetTexture = rtChao;
      cam.Render();
    }
    finally
    {
      cam.targetTexture = null;
      RenderSettings.fog = neblina;
      QualitySettings.lodBias = lodBias;
      QualitySettings.maximumLODLevel = lodMax;
      foreach (var m in marcadores) if (m != null) m.SetActive(true);
    }

    // Records where this image was centred, for OnGUI's sliding.
    centroFoto = centro;
  }

  /// <summary>
  /// Uses a 24-bit depth buffer so the 3D render sorts correctly; Clamp stops the edges wrapping
  /// when OnGUI shifts the UVs past the borders.
  /// </summary>
  static RenderTexture Nova( int w, int h )
  {
    var r = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32);
    r.wrapMode = TextureWrapMode.Clamp;
    r.Create();
    return r;
  }

  /// <summary>
  /// Holds the screen rects of the buttons shown this frame, rebuilt in OnGUI, so Entrada leaves
  /// mouse-downs inside them to the buttons.
  /// </summary>
  static readonly List<Rect> controles = new();

  // Pinta a planta vista de cima a 8 pixels por metro: primeiro o piso, depois paredes e o resto
  // por cima. Telhados e o que começa acima do térreo ficam de fora.
  static void GerarDesenho()
  {
    if (desenho != null) UnityEngine.Object.Destroy(desenho);
    desenho = null;
    if (planta == null) return;
    var total = planta.Total;
    // Uses 8 pixels per metre, clamped to 8–1024 per side; for example, a 12.3 x 6 m blueprint
    // gives 99 x 48 pixels.
    var w = Mathf.Clamp(Mathf.CeilToInt(total.size.x * 8f), 8, 1024);
    var h = Mathf.Clamp(Mathf.CeilToInt(total.size.z * 8f), 8, 1024);
    var px = new Color32[w * h];
    var corPiso = new Color(0.86f, 0.72f, 0.48f, 0.7f);
    var corParede = new Color(0.28f, 0.18f, 0.1f, 0.9f);
    var corOutra = new Color(0.6f, 0.45f, 0.3f, 0.75f);
    var achou = false;
    terreo = default;
    // Pass 0 paints only floor pieces and pass 1 everything else, so walls and other pieces cover
    // floors where they overlap.
    for (int passada = 0; passada < 2; passada++)
    {
      foreach (var peca in planta.Pieces)
      {
        var nome = peca.Name ?? "";
        if (nome.Contains("roof")) continue;
        // Each box is moved into blueprint space, and pieces starting more than 2.5 m above the
        // blueprint's lowest point count as upper floors and are skipped.
        var caixa = BlueprintData.Transform(peca.Box, peca.Local, peca.LocationRot);
        if (caixa.min.y > total.min.y + 2.5f) continue;
        var piso = nome.Contains("floor");
        if ((passada == 0) != piso) continue;
        Color32 cor = piso ? corPiso
            : nome.Contains("wall") || nome.Contains("fence") || nome.Contains("pole") || nome.Contains("beam") || nome.Contains("gate") || nome.Contains("door")
              ? corParede : corOutra;
        // terreo grows to cover every painted box.
        if (!achou) { terreo = caixa; achou = true; }
        else terreo.Encapsulate(caixa);
        // Box edges become pixel indices from the blueprint's min corner, using floor for the low
        // edge and ceil for the high edge so thin pieces still get pixels. For example, a wall
        // from x 2.05 to 2.15 covers columns 16 to 18.
        var x0 = Mathf.Clamp(Mathf.FloorToInt((caixa.min.x - total.min.x) * 8f), 0, w - 1);
        var x1 = Mathf.Clamp(Mathf.CeilToInt((caixa.max.x - total.min.x) * 8f), 0, w - 1);
        var z0 = Mathf.Clamp(Mathf.FloorToInt((caixa.min.z - total.min.z) * 8f), 0, h - 1);
        var z1 = Mathf.Clamp(Mathf.CeilToInt((caixa.max.z - total.min.z) * 8f), 0, h - 1);
        // Row index z*w means pixel row 0 is the blueprint's min z.
        for (int z = z0; z <= z1; z++)
          for (int x = x0; x <= x1; x++)
            px[z * w + x] = cor;
      }
    }
    // If nothing was painted, the outline falls back to the whole blueprint box.
    if (!achou) terreo = total;
    desenho = new Texture2D(w, h, TextureFormat.RGBA32, mipChain: false);
    desenho.filterMode = FilterMode.Bilinear;
    desenho.wrapMode = TextureWrapMode.Clamp;
    desenho.SetPixels32(px);
    desenho.Apply();
  }

  /// <summary>
  /// Maps world X/Z to GUI pixels: u spans lado*Aspecto metres around centro.x, and v spans lado
  /// metres around centro.z, flipped because GUI y grows downward. For example, on 1920x1080 with
  /// lado 70, a point 10 m east of centro gives u = 0.58 and x ≈ 1114.
  /// </summary>
  static Vector2 ParaTela( Vector3 m )
  {
    var u = (m.x - centro.x) / (lado * Aspecto) + 0.5f;
    var v = (m.z - centro.z) / lado + 0.5f;
    return new Vector2(area.x + u * area.width, area.y + (1f - v) * area.height);
  }

  /// <summary>
  /// The inverse of ParaTela, with the result placed at height centro.y.
  /// </summary>
  static Vector3 ParaMundo( Vector2 t )
  {
    var u = (t.x - area.x) / area.width - 0.5f;
    var v = 0.5f - (t.y - area.y) / area.height;
    return new Vector3(centro.x + u * lado * Aspecto, centro.y, centro.z + v * lado);
  }

  // A fonte do Valheim, procurada entre as carregadas; sem ela, a do skin, tentando de novo a
  // cada 5 s.
  static Font Fonte()
  {
    if (fonte != null) return fonte;
    // Between searches, the skin font is returned without scanning all loaded fonts.
    if (Time.unscaledTime - fonteEm < 5f) return GUI.skin.font;
    fonteEm = Time.unscaledTime;
    foreach (var f in Resources.FindObjectsOfTypeAll<Font>())
      if (f != null && f.name == "AveriaSerifLibre-Bold") { fonte = f; break; }
    // The regular weight is tried only when the bold one isn't loaded.
    if (fonte == null) foreach (var f in Resources.FindObjectsOfTypeAll<Font>())
      if (f != null && f.name == "AveriaSerifLibre-Regular") { fonte = f; break; }
    return fonte ?? GUI.skin.font;
  }

  /// <summary>
  /// Creates the three styles once; the title copies the label style, and the button starts from
  /// the skin's button. Font sizes are recomputed from Esc on every call, so a resolution change
  /// shows on the next frame. For example, at 2160 lines the body text is 38 px.
  /// </summary>
  static void Estilos()
  {
    if (estilo == null)
    {
      estilo = new GUIStyle(GUI.skin.label) { font = Fonte(), alignment = TextAnchor.MiddleCenter, wordWrap = true, richText = false, padding = new RectOffset() };
      estilo.normal.textColor = new Color(1f, 0.99f, 0.95f);
    }
    if (estiloTitulo == null)
    {
      estiloTitulo = new GUIStyle(estilo);
      estiloTitulo.normal.textColor = new Color(1f, 0.91f, 0.66f);
    }
    if (estiloBotao == null)
    {
      estiloBotao = new GUIStyle(GUI.skin.button) { font = Fonte() };
      estiloBotao.normal.textColor = estiloBotao.hover.textColor = estiloBotao.active.textColor = new Color(1f, 0.91f, 0.66f);
    }
    // fonte relativa a 1080
    estilo.fontSize = Mathf.RoundToInt(19 * Esc);
    estiloTitulo.fontSize = Mathf.RoundToInt(26 * Esc);
    estiloBotao.fontSize = Mathf.RoundToInt(21 * Esc);
  }

  // Rótulo com contorno preto (8 direções) para continuar legível sobre o mapa.
  static void Rotulo( Rect r, string t, GUIStyle s )
  {
    t = Texto.T(t);
    var a = GUI.color;
    // Eight black copies offset by 1.5 px times Esc, at 95% of the current alpha, form the
    // outline; the colour is restored for the top copy.
    GUI.color = new Color(0f, 0f, 0f, 0.95f * a.a);
    float off = 1.5f * Esc;
    for (int dx = -1; dx <= 1; dx++)
      for (int dy = -1; dy <= 1; dy++)
        if (dx != 0 || dy != 0) GUI.Label(new Rect(r.x + dx * off, r.y + dy * off, r.width, r.height), t, s);
    GUI.color = a;
    GUI.Label(r, t, s);
  }

  // Os botões e o painel usam o fundo e a letra do inventário.
  static bool Botao( Rect r, string t )
  {
    return InventoryVisualUI.Button(r, Texto.T(t), estiloBotao);
  }

  static void Painel( Rect r )
  {
    // Falls back to a plain GUI box when InventoryVisualUI.Panel returns false.
    if (!InventoryVisualUI.Panel(r)) GUI.Box(r, GUIContent.none);
  }

  /// <summary>
  /// Runs for each GUI event. It draws the snapshot, then, unless the library or selector is open,
  /// reads input, draws the overlays and finally the controls for the current step. Button rects go
  /// into controles before Entrada runs, so a press on a button is not taken as a map click.
  /// </summary>
  internal static void OnGUI()
  {
    if (!Aberto) return;
    // a biblioteca e o seletor de ferramentas abrem por cima deste mapa
    bool estantes = PlanUpgrade.Listing || Selector.IsOpen;
    Estilos();
    var esc = Esc;
    area = new Rect(0, 0, Screen.width, Screen.height);

    // a foto tirada em centroFoto desliza enquanto o mapa anda, até a próxima foto
    var desvio = ParaTela(centroFoto) - area.center;
    // Shifts the UV window by the pan: with lado 70 on a 16:9 screen, panning 12.44 m east makes
    // desvio.x −10% of the width, so uvRect.x becomes 0.1.
    var d = new Rect(-desvio.x / area.width, desvio.y / area.height, 1f, 1f);
    // Checking activeSelf makes a hidden layer fall back to GUI drawing.
    if (imagemChao != null && tela.activeSelf)
    {
      imagemChao.texture = rtChao;
      imagemChao.uvRect = d;
      imagemPecas.enabled = false;   // o Architect não pinta construções no mapa de cima
    }
    else if (rtChao != null) GUI.DrawTexture(area, rtChao, ScaleMode.StretchToFill, false);

    // While the library or selector covers the map, only the snapshot and the selector are drawn
    // and no map input is read.
    if (estantes)
    {
      if (Selector.IsOpen) Selector.OnGUI();
      return;
    }

    controles.Clear();
    // The rects come from a 1080-line layout scaled by Esc.
    var topo = new Rect(area.center.x - 190 * esc, 18 * esc, 380 * esc, 52 * esc);
    var c1 = new Rect(area.center.x - 270 * esc, Screen.height - 118 * esc, 260 * esc, 52 * esc);
    var c2 = new Rect(area.center.x + 10 * esc, Screen.height - 118 * esc, 260 * esc, 52 * esc);
    if (etapa == Etapa.Navegar) controles.Add(topo);
    if (etapa == Etapa.Desenho)
    {
      controles.Add(c1);
      controles.Add(c2);
    }

    // In Escolher, the map takes no input, so only the panel's buttons respond.
    if (etapa != Etapa.Escolher) Entrada();
    // Overlays are drawn before the buttons so the buttons stay on top.
    Desenhar();

    var titulobox = new Rect(area.center.x - 480 * esc, 18 * esc, 960 * esc, 52 * esc);
    if (etapa == Etapa.Navegar)
    {
      if (Botao(topo, "Clique aqui para selecionar")) etapa = Etapa.Marcar;
      Rodape("Arraste para mover o mapa · roda aproxima · Ctrl+K fecha");
      return;
    }
    if (etapa == Etapa.Marcar)
    {
      Rotulo(titulobox, "Desenhe a área: clique e arraste", estiloTitulo);
      Rodape("Botão direito move o mapa · roda aproxima · Ctrl+K fecha");
      return;
    }
    if (etapa == Etapa.Escolher)
    {
      var painel = new Rect(area.center.x - 280 * esc, Screen.height * 0.5f - 125 * esc, 560 * esc, 250 * esc);
      Painel(painel);
      Rotulo(new Rect(painel.x, painel.y + 22 * esc, painel.width, 40 * esc), "O que fazer com a área?", estiloTitulo);
      var bw = (painel.width - 70 * esc) / 2f;
      var bh = 50 * esc;
      var bx = painel.x + 30 * esc;
      var by = painel.y + 82 * esc;
      if (Botao(new Rect(bx, by, bw, bh), "Upgrade")) Agir(0);
      if (Botao(new Rect(bx + bw + 10 * esc, by, bw, bh), "Desmontar")) Agir(1);
      if (Botao(new Rect(bx, by + bh + 12 * esc, bw, bh), "Copiar blueprint")) Agir(2);
      // Cancelling leaves selA/selB set, but outside Escolher the rectangle is no longer drawn.
      if (Botao(new Rect(bx + bw + 10 * esc, by + bh + 12 * esc, bw, bh), "Cancelar")) etapa = Etapa.Navegar;
      return;
    }

    // Only Desenho reaches this point.
    Rotulo(titulobox, "Clique onde quer a obra, ou arraste o desenho", estiloTitulo);
    if (Botao(c1, "Confirmar lugar")) Confirmar();
    if (Botao(c2, "Cancelar"))
    {
      // Dropping planta stops the blueprint from being drawn; Desenhar checks it before using
      // desenho.
      planta = null;
      etapa = Etapa.Navegar;
    }
    Rodape("Roda gira 22,5° (Shift: 90°) · botão direito move o mapa · Ctrl+roda aproxima · Ctrl+K fecha");
  }

  static void Rodape( string t )
  {
    var esc = Esc;
    // A 1040 x 36 px strip (scaled) centred near the bottom edge.
    var r = new Rect(area.center.x - 520 * esc, Screen.height - 52 * esc, 1040 * esc, 36 * esc);
    Rotulo(r, t, estilo);
  }

  // Manda a área marcada para a ferramenta escolhida: 0 Planejar upgrade, 1 Desmontar,
  // 2 Copiar blueprint ou Mover obra.
  static void Agir( int qual )
  {
    // These are the centre and half-sizes of the marked rectangle, each half-size at least 0.5 m;
    // for example, corners (10,4) and (16,12) give centre (13,8) with half-sizes 3 and 4.
    var cx = (selA.x + selB.x) * 0.5f;
    var cz = (selA.z + selB.z) * 0.5f;
    var lx = Mathf.Max(0.5f, Mathf.Abs(selA.x - selB.x) * 0.5f);
    var lz = Mathf.Max(0.5f, Mathf.Abs(selA.z - selB.z) * 0.5f);
    var c = new Vector3(cx, centro.y, cz);
    Plugin.Log.LogInfo($"Mapa de cima: ação {qual} na área {cx:F1}, {cz:F1} ({lx * 2f:F1} x {lz * 2f:F1} m)");
    // Upgrade keeps the map open: the capture callback loads the blueprint, places it at the
    // rectangle's centre with zero yaw and switches to Desenho.
    if (qual == 0)
    {
      Tools.Choose(Tools.PlanName);
      if (!PlanUpgrade.PrepareView())
      {
        Plugin.Log.LogInfo($"Mapa de cima: Planejar upgrade não pôde abrir (bancada {BuildBench.Active != null}, ocupada {BuildUpgrade.Busy})");
        return;
      }
      // Any existing plan is discarded, and replanejar false makes Confirmar link a new plan
      // rather than move one.
      if (PlanUpgrade.HasPlan) PlanUpgrade.DiscardPlan();
      replanejar = false;
      // o blueprint capturado da área volta como desenho, para escolher onde a obra vai
      PlanUpgrade.CaptureRectangleForMap(c, lx, lz, (arq, pecas) =>
      {
        arquivo = arq;
        pecasArea = pecas;
        planta = BlueprintData.Load(arq);
        GerarDesenho();
        centroObra = new(cx, centro.y, cz);
        giroObra = 0f;
        etapa = Etapa.Desenho;
        Plugin.Log.LogInfo("Mapa de cima: desenho de " + planta.Name + " pronto para posicionar");
      });
      return;
    }
    if (qual == 1)
    {
      // Dismantle closes the map first, then starts a coroutine with the rectangle.
      Tools.Choose(Tools.DismantleName);
      Fechar();
      Plugin.Instancia.StartCoroutine(Dismantle.OpenWithArea(c, lx, lz));
      return;
    }
    if (qual == 2)
    {
      Fechar();
      // The prompt either copies the area or stores the same rectangle, with zero rotation, for
      // moving.
      var forma = SelectionShape.NewItem(SelectionShape.Rectangle, cx, cz, lx, lz, 0f);
      VanillaConfirmation.Choose("Copiar ou mover a obra?", "Copiar blueprint", () =>
      {
        Tools.Choose(Tools.CopyName);
        CopyBlueprint.CopyArea(c, lx, lz);
      }, "Mover obra", () => Transit.Store(forma));
    }
  }

  static void Confirmar()
  {
    if (planta == null) return;
    // Reverses Abrir's placement: subtracting the rotated, flattened blueprint centre from
    // centroObra gives the origin.
    var meio = planta.Total.center;
    meio.y = 0f;
    var origem = centroObra - Quaternion.Euler(0f, giroObra, 0f) * meio;
    Plugin.Log.LogInfo($"Mapa de cima: lugar confirmado {origem.x:F2}, {origem.z:F2} giro {giroObra}");
    // A reopened budgeted plan is only moved; a fresh capture is linked as a rectangle fixed at
    // the chosen origin and yaw.
    if (replanejar) PlanUpgrade.RepositionOnMap(origem.x, origem.z, giroObra);
    else
    {
      var cx = (selA.x + selB.x) * 0.5f;
      var cz = (selA.z + selB.z) * 0.5f;
      var lx = Mathf.Max(0.5f, Mathf.Abs(selA.x - selB.x) * 0.5f);
      var lz = Mathf.Max(0.5f, Mathf.Abs(selA.z - selB.z) * 0.5f);
      var forma = SelectionShape.NewItem(SelectionShape.Rectangle, cx, cz, lx, lz, 0f);
      forma.fixedPos = true;
      forma.anchorX = origem.x;
      forma.anchorZ = origem.z;
      forma.anchorRotation = giroObra;
      PlanUpgrade.LinkInPlace(forma, arquivo, pecasArea);
    }
    Fechar();
    // After closing, the Plan tool is selected only if it isn't already.
    if (Tools.Selected() != Tools.PlanName)
      Tools.Choose(Tools.PlanName);
  }

  // Botão direito (ou o esquerdo, com nada marcado) arrasta o mapa e a roda dá zoom; no Desenho
  // a roda gira a obra e o Ctrl+roda dá zoom.
  static void Entrada()
  {
    var ev = Event.current;
    if (ev == null) return;
    var p = ev.mousePosition;
    // Without window focus, wheel events are consumed so no zoom or turn happens, and nothing else
    // is handled.
    if (!Application.isFocused)
    {
      if (ev.type == EventType.ScrollWheel) ev.Use();
      return;
    }
    // o clique nos botões é deles
    if (ev.type == EventType.MouseDown)
      foreach (var r in controles) if (r.Contains(p)) return;
    if (ev.type == EventType.ScrollWheel)
    {
      var desenhoAberto = etapa == Etapa.Desenho;
      if (!desenhoAberto || ev.control)
      {
        // Each notch scales lado by 1.15, zooming out when delta.y is positive, and retakes the
        // snapshot; for example, 70 goes to 80.5 or 60.9, always within 20–150.
        lado = Mathf.Clamp(lado * (ev.delta.y > 0 ? 1.15f : 1f / 1.15f), 20f, 150f);
        Fotografar();
      }
      else if (desenhoAberto)
      {
        var passo = ev.shift ? 90f : 22.5f;
        // Turns 22.5°, or 90° with Shift, with a positive delta turning backwards and the result
        // wrapped; for example, 0 becomes 337.5.
        giroObra = Mathf.Repeat(giroObra + (ev.delta.y > 0 ? -passo : passo), 360f);
      }
      ev.Use();
      return;
    }
    // The right button always pans; the left button pans only in Navegar.
    if (ev.type == EventType.MouseDown && (ev.button == 1 || (ev.button == 0 && etapa == Etapa.Navegar)))
    {
      panorama = true;
      ultimoTela = p;
      ev.Use();
      return;
    }
    // A left press in Marcar starts the rectangle, and in Desenho starts moving the blueprint from
    // its current centre.
    if (ev.type == EventType.MouseDown && ev.button == 0 && (etapa == Etapa.Marcar || etapa == Etapa.Desenho))
    {
      arrastando = true;
      inicioMundo = atualMundo = ParaMundo(p);
      inicioObra = centroObra;
      ev.Use();
      return;
    }
    if (ev.type == EventType.MouseDrag)
    {
      if (panorama)
      {
        var d = p - ultimoTela;
        ultimoTela = p;
        // Moves centro against the cursor so the map follows it: dragging right moves centro west,
        // and dragging down, with GUI y pointing down, moves it north.
        centro.x -= d.x / area.width * lado * Aspecto;
        centro.z += d.y / area.height * lado;
        ev.Use();
        return;
      }
      if (arrastando)
      {
        // o desenho acompanha o arraste inteiro no mapa
        atualMundo = ParaMundo(p);
        if (etapa == Etapa.Desenho)
        {
          // The offset is measured from the press point, not the previous event.
          var dlt = atualMundo - inicioMundo;
          centroObra = new(inicioObra.x + dlt.x, inicioObra.y, inicioObra.z + dlt.z);
        }
        ev.Use();
        return;
      }
    }
    if (ev.type == EventType.MouseUp)
    {
      if (panorama)
      {
        panorama = false;
        // A new snapshot is taken only when the pan ends, not on every drag event.
        Fotografar();
        ev.Use();
      }
      else if (ev.button == 0 && arrastando)
      {
        arrastando = false;
        if (etapa == Etapa.Marcar)
        {
          // A rectangle under 1 m on either axis is dropped and the step stays Marcar.
          if (Mathf.Abs(inicioMundo.x - atualMundo.x) >= 1f && Mathf.Abs(inicioMundo.z - atualMundo.z) >= 1f)
          {
            selA = inicioMundo; selB = atualMundo;
            MedirTelhadoVelho();
            etapa = Etapa.Escolher;
          }
        }
        else if (etapa == Etapa.Desenho)
        {
          // Menos de 30 cm de arraste é clique: a obra vai para onde se clicou.
          if (new Vector2(atualMundo.x - inicioMundo.x, atualMundo.z - inicioMundo.z).magnitude < 0.3f)
            centroObra = new(atualMundo.x, centroObra.y, atualMundo.z);
          // encaixe de 25 cm
          centroObra.x = Mathf.Round(centroObra.x * 4f) / 4f;
          // The same 25 cm snap applies to z; for example, 12.37 becomes 12.25 and 12.38 becomes
          // 12.5.
          centroObra.z = Mathf.Round(centroObra.z * 4f) / 4f;
        }
        ev.Use();
      }
    }
  }

  // Áreas protegidas, a bancada, a área marcada, os telhados que já estão nela e, no Desenho, a
  // obra no lugar e no giro em que vai ficar.
  static void Desenhar()
  {
    // Each protected area carries x and z and its radius in y, and is drawn as a disc of that
    // radius.
    foreach (var a in ProtectedArea.Areas(centro, lado * Aspecto))
      Mancha(new Vector3(a.x, 0f, a.z), a.y);

    var bancada = BuildBench.Active;
    if (bancada != null)
    {
      var pb = ParaTela(bancada.transform.position);
      // The bench is drawn as a yellow 12 px square (scaled) centred on its position.
      Caixa(new Rect(pb.x - 6f * Esc, pb.y - 6f * Esc, 12f * Esc, 12f * Esc), new Color(1f, 0.85f, 0.2f, 1f));
    }

    var azul = new Color(0.35f, 0.75f, 1f, 1f);
    // Shows the live rectangle while dragging, and the stored selection in Escolher.
    if (etapa == Etapa.Marcar && arrastando) Retangulo(inicioMundo, atualMundo, azul);
    if (etapa == Etapa.Escolher) Retangulo(selA, selB, azul);

    var laranja = new Color(1f, 0.55f, 0.15f, 1f);
    if (temTelhadoVelho && (etapa == Etapa.Escolher || etapa == Etapa.Desenho))
      Tracejado(new Vector3(telhadoVelho.min.x, 0f, telhadoVelho.min.z), new Vector3(telhadoVelho.max.x, 0f, telhadoVelho.max.z), laranja);

    if (etapa != Etapa.Desenho || planta == null || desenho == null) return;

    // Pixels per metre; X and Z match because ParaTela maps lado metres to the height and
    // lado*Aspecto to the width.
    var escala = area.height / lado;
    var tam = planta.Total.size;
    var centroTela = ParaTela(centroObra);
    var matriz = GUI.matrix;
    // The texture is drawn axis-aligned inside a GUI matrix rotated about the blueprint's screen
    // centre, and the matrix is then restored.
    GUIUtility.RotateAroundPivot(giroObra, centroTela);
    GUI.DrawTexture(new Rect(centroTela.x - tam.x * escala * 0.5f, centroTela.y - tam.z * escala * 0.5f, tam.x * escala, tam.z * escala), desenho, ScaleMode.StretchToFill, true);
    GUI.matrix = matriz;

    var giro = Quaternion.Euler(0f, giroObra, 0f);
    var meio = planta.Total.center;
    // contorno do térreo, aceso enquanto arrasta
    var cor = arrastando ? new Color(0.6f, 1f, 0.4f, 1f) : new Color(0.85f, 0.65f, 1f, 1f);
    // Corners are taken relative to the blueprint centre, rotated by the yaw and placed at
    // centroObra, so the outline matches Confirmar's placement.
    var cantos = new[]
    {
      new Vector3(terreo.min.x - meio.x, 0f, terreo.min.z - meio.z),
      new Vector3(terreo.max.x - meio.x, 0f, terreo.min.z - meio.z),
      new Vector3(terreo.max.x - meio.x, 0f, terreo.max.z - meio.z),
      new Vector3(terreo.min.x - meio.x, 0f, terreo.max.z - meio.z),
    };
    for (int i = 0; i < 4; i++)
      Linha(ParaTela(centroObra + giro * cantos[i]), ParaTela(centroObra + giro * cantos[(i + 1) % 4]), cor, 2.5f * Esc);

    // e a caixa da obra inteira, tracejada
    var total = planta.Total;
    var cantosTotal = new[]
    {
      new Vector3(total.min.x - meio.x, 0f, total.min.z - meio.z),
      new Vector3(total.max.x - meio.x, 0f, total.min.z - meio.z),
      new Vector3(total.max.x - meio.x, 0f, total.max.z - meio.z),
      new Vector3(total.min.x - meio.x, 0f, total.max.z - meio.z),
    };
    for (int i = 0; i < 4; i++)
      LinhaTracejada(ParaTela(centroObra + giro * cantosTotal[i]), ParaTela(centroObra + giro * cantosTotal[(i + 1) % 4]), laranja, 2.5f * Esc);
  }

  /// <summary>
  /// Draws an axis-aligned X/Z box from two opposite corners, ignoring height.
  /// </summary>
  static void Retangulo( Vector3 a, Vector3 b, Color c )
  {
    float esp = 2.5f * Esc;
    var p1 = new Vector3(a.x, 0, a.z);
    var p2 = new Vector3(b.x, 0, a.z);
    var p3 = new Vector3(b.x, 0, b.z);
    var p4 = new Vector3(a.x, 0, b.z);
    Linha(ParaTela(p1), ParaTela(p2), c, esp);
    Linha(ParaTela(p2), ParaTela(p3), c, esp);
    Linha(ParaTela(p3), ParaTela(p4), c, esp);
    Linha(ParaTela(p4), ParaTela(p1), c, esp);
  }

  // mesma caixa, tracejada
  static void Tracejado( Vector3 a, Vector3 b, Color c )
  {
    float esp = 2.5f * Esc;
    var p1 = new Vector3(a.x, 0, a.z);
    var p2 = new Vector3(b.x, 0, a.z);
    var p3 = new Vector3(b.x, 0, b.z);
    var p4 = new Vector3(a.x, 0, b.z);
    LinhaTracejada(ParaTela(p1), ParaTela(p2), c, esp);
    LinhaTracejada(ParaTela(p2), ParaTela(p3), c, esp);
    LinhaTracejada(ParaTela(p3), ParaTela(p4), c, esp);
    LinhaTracejada(ParaTela(p4), ParaTela(p1), c, esp);
  }

  /// <summary>
  /// Dashes and gaps are 10 px each (scaled), with n dash-gap pairs fitting the length and at least
  /// 1. For example, at Esc 1 a 95 px line gets 4 dashes, the last ending at 70 px.
  /// </summary>
  static void LinhaTracejada( Vector2 a, Vector2 b, Color c, float largura )
  {
    var total = (b - a).magnitude;
    var passo = 10f * Esc;
    var n = Mathf.Max(1, Mathf.FloorToInt(total / (passo * 2f)));
    for (int i = 0; i < n; i++)
    {
      float t0 = i * 2f * passo / total, t1 = Mathf.Min(1f, t0 + passo / total);
      Linha(Vector2.Lerp(a, b, t0), Vector2.Lerp(a, b, t1), c, largura);
    }
  }

  // área protegida: um disco translúcido de borda marcada, só indicativo
  static void Mancha( Vector3 c, float r )
  {
    // The disc is clear outside the unit circle, alpha 0.35 on the outer 3% ring and 0.12 inside.
    if (disco == null)
    {
      disco = new Texture2D(256, 256, TextureFormat.RGBA32, mipChain: false);
      disco.wrapMode = TextureWrapMode.Clamp;
      for (int y = 0; y < 256; y++) for (int x = 0; x < 256; x++)
      {
        var nx = (x + 0.5f) / 256f * 2f - 1f; var ny = (y + 0.5f) / 256f * 2f - 1f;
        var d = Mathf.Sqrt(nx * nx + ny * ny);
        var a = d > 1f ? 0f : d > 0.97f ? 0.35f : 0.12f;
        disco.SetPixel(x, y, new Color(1f, 0.35f, 0.30f, a));
      }
      disco.Apply();
    }
    // The screen square from (−r,+r) to (+r,−r) around the centre spans the circle's diameter.
    var topo = ParaTela(c + new Vector3(-r, 0, r));
    var base_ = ParaTela(c + new Vector3(r, 0, -r));
    GUI.DrawTexture(new Rect(topo.x, topo.y, base_.x - topo.x, base_.y - topo.y), disco);
  }

  static void Garantir()
  {
    if (branco == null) { branco = new Texture2D(1, 1); branco.SetPixel(0, 0, Color.white); branco.Apply(); }
  }

  /// <summary>
  /// Fills the rect with the white texture tinted to c, restoring GUI.color afterwards.
  /// </summary>
  static void Caixa( Rect r, Color c )
  {
    Garantir();
    var o = GUI.color; GUI.color = c;
    GUI.DrawTexture(r, branco);
    GUI.color = o;
  }

  /// <summary>
  /// Draws a thick segment as a white bar of length comp and height largura, centred on the axis,
  /// in a GUI matrix rotated about a by the segment's angle. Segments under half a pixel are
  /// skipped.
  /// </summary>
  static void Linha( Vector2 a, Vector2 b, Color c, float largura )
  {
    Garantir();
    var d = b - a;
    var comp = d.magnitude;
    if (comp < 0.5f) return;
    var ang = (Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
    var m = GUI.matrix;
    var o = GUI.color;
    GUIUtility.RotateAroundPivot(ang, a);
    GUI.color = c;
    GUI.DrawTexture(new Rect(a.x, a.y - largura * 0.5f, comp, largura), branco);
    GUI.matrix = m;
    GUI.color = o;
  }

  /// <summary>
  /// Flows Navegar → Marcar via the button → Escolher once the rectangle is at least 1 m each way →
  /// Desenho after an upgrade capture; cancel returns to Navegar, and Abrir can start straight in
  /// Desenho.
  /// </summary>
  enum Etapa
  {
    Navegar,   // nada marcado: mapa livre (arrastar e zoom)
    Marcar,    // arrastando para desenhar a área
    Escolher,  // área marcada: Upgrade / Desmontar / Copiar blueprint
    Desenho    // desenho da obra em cima do mapa, à espera do lugar e do giro
  }
}
