/*
 * Builds a hand-made workbench model from the built-in cube and cylinder meshes, with materials
 * derived from the vanilla wood_beam "woodwall" material. The materials and meshes are static and
 * created lazily on the first Criar. If that material is missing, Criar returns null. Aplicar
 * attaches a VisualMesaOficina to a piece once, and that component records and disables the
 * piece's renderers and LODs, parents the model under the piece, and puts everything back in
 * OnDestroy.
 */
using UnityEngine;

namespace Architect;

internal static class ModeloMesaObra {
  static Mesh caixa, cilindro, rustica;
  static Material madeira, escura, papel, tinta, metal, corda;

  static void Materiais() {
    // madeira acts as the "already built" flag. If the atlas is not found, it stays null and the
    // next call tries again.
    if (madeira != null) return;
    // Extrai o material de madeira da viga vanilla.
    GameObject viga = ZNetScene.instance.GetPrefab("wood_beam");
    Material atlas = null;
    foreach (var r in viga.GetComponentsInChildren<MeshRenderer>(true))
      foreach (var m in r.sharedMaterials)
        if (m != null && m.name == "woodwall") atlas = m;
    if (atlas == null) return;
    madeira = new Material(atlas) { name = "Architect_MadeiraMesa" };
    escura = new Material(atlas); papel = new Material(atlas);
    tinta = new Material(atlas); metal = new Material(atlas);
    // These materials lose the atlas texture, so they render as flat tinted colours. madeira and
    // escura keep the wood grain.
    papel.mainTexture = tinta.mainTexture = metal.mainTexture = Texture2D.whiteTexture;
    Cor(madeira, new(0.64f,0.47f,0.29f)); Cor(escura, new(0.40f,0.29f,0.18f));
    corda = new Material(atlas); corda.mainTexture = Texture2D.whiteTexture;
    Cor(corda, new(0.42f,0.31f,0.18f));
    Cor(papel, new(0.48f,0.38f,0.23f)); Cor(tinta, new(0.18f,0.115f,0.06f));
    Cor(metal, new(0.25f,0.24f,0.20f));
    // The primitive is created only to borrow Unity's shared mesh, and its GameObject is destroyed
    // right away.
    GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cube);
    caixa = g.GetComponent<MeshFilter>().sharedMesh; UnityEngine.Object.Destroy(g);
    // Malha própria com normais recalculadas, nunca mutando o cubo built-in da Unity.
    rustica = UnityEngine.Object.Instantiate(caixa);
    var v = rustica.vertices;
    for (int i = 0; i < v.Length; i++) {
      Vector3 p = v[i];
      // A deterministic sine offset of at most 0.012, 0.027 and 0.018 on the unit cube. Parte
      // scales it by the part's size, so on a 1.04-tall leg the vertical offset reaches about
      // 0.028.
      float entalhe = Mathf.Sin(p.x * 17f + p.y * 11f + p.z * 23f);
      v[i] = new(p.x + Mathf.Sin(p.y * 13f + p.z * 19f) * 0.012f,
                 p.y + entalhe * 0.027f,
                 p.z + Mathf.Sin(p.x * 19f + p.y * 7f) * 0.018f);
    }
    rustica.vertices = v; rustica.RecalculateNormals(); rustica.RecalculateBounds();
    g = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
    cilindro = g.GetComponent<MeshFilter>().sharedMesh; UnityEngine.Object.Destroy(g);
  }
  /// <summary>
  /// Shaders without _Color keep their default colour.
  /// </summary>
  static void Cor(Material m, Color c) { if (m.HasProperty("_Color")) m.color = c; }
  static GameObject Parte(Transform pai, string nome, Vector3 pos,
                          Vector3 tam, Quaternion rot, Material mat,
                          bool redondo = false) {
    var o = new GameObject(nome);
    o.layer = pai.gameObject.layer;
    o.transform.SetParent(pai, false);
    o.transform.localPosition = pos; o.transform.localRotation = rot;
    o.transform.localScale = tam;
    // The test is by reference because all six materials are separate instances. Cylinders win
    // over everything, the two wood materials get the jittered cube, and the rest get the plain
    // cube.
    Mesh m = redondo ? cilindro
      : (ReferenceEquals(mat, madeira) || ReferenceEquals(mat, escura))
      ? rustica : caixa;
    o.AddComponent<MeshFilter>().sharedMesh = m;
    o.AddComponent<MeshRenderer>().sharedMaterial = mat;
    return o;
  }

  internal static GameObject Criar(Transform pai) {
    Materiais();
    if (madeira == null) return null;
    var raiz = new GameObject("Architect_MesaOficina");
    raiz.layer = pai.gameObject.layer;
    raiz.transform.SetParent(pai, false);
    Transform t = raiz.transform;
    // The two ±1 loops give four legs at x ±0.82 and z ±0.43, each splayed outward by its own
    // signs.
    for (int side = -1; side <= 1; side += 2)
    for (int end = -1; end <= 1; end += 2) {
      Parte(t, "Perna_talhada", new(side * 0.82f, 0.510f, end * 0.43f),
        new(0.22f, 1.04f, 0.23f), Quaternion.Euler(end * 11f, 0f, side * -7f), escura);
      // Three rope rings per leg at heights 0.85, 0.881 and 0.912. The built-in cylinder is 2
      // units tall, so a y scale of 0.013 makes each ring 0.026 thick.
      for (int amarra = 0; amarra < 3; amarra++)
        Parte(t, "Amarracao_cavalete", new(side*.79f, .85f+amarra*.031f, end*.37f),
              new(.27f,.013f,.27f), Quaternion.identity, corda, true);
    }
    for (int side = -1; side <= 1; side += 2) {
      Parte(t, "Travessa_encaixada", new(side * 0.82f, 0.29f, 0f),
        new(0.23f, 0.18f, 1.15f), Quaternion.Euler(0f, 0f, side * 1.5f), madeira);
      Parte(t, "Escora_diagonal", new(side * 0.65f, 0.68f, 0.42f),
        new(0.14f, 0.73f, 0.14f), Quaternion.Euler(0f, 0f, side * -36f), escura);
    }
    // Shelf planks at z −0.24, 0 and 0.24. The middle one is 0.05 wider, and their yaws are −1°,
    // 0° and 1°.
    for (int lv = 0; lv < 3; lv++)
      Parte(t, "Tabua_prateleira", new(0f, 0.30f, -0.24f+lv*0.24f),
        new(1.90f+(lv==1?.05f:0f), 0.09f, 0.22f), Quaternion.Euler(0f,lv-1f,0f), madeira);
    Parte(t, "Trave_longitudinal", new(0, 0.52f, 0.42f), new(2.02f, .18f, .19f),
          Quaternion.identity, escura);

    // Prancheta rústica: cinco tábuas, cabeceiras, sarrafo frontal e cavilhas.
    var board = new GameObject("Prancheta_rustica");
    board.layer = pai.gameObject.layer;
    board.transform.SetParent(t, false);
    board.transform.localPosition = new(0, 1.10f, 0);
    // Tilts the whole top by 9° around x, so every child of board inherits the slope.
    board.transform.localRotation = Quaternion.Euler(-9f, 0, 0);
    // Planks at z −0.59, −0.30, −0.01, 0.28 and 0.57. Odd and even planks shift slightly in x and
    // y, and the middle plank is the longest at 2.46.
    for (int i = 0; i < 5; i++)
      Parte(board.transform, "Tabua_tampo",
        new(i%2==0?.016f:-.022f, (i%2)*.005f, -.59f+i*.29f),
        new(2.38f+(i==2?.08f:i==4?-.04f:0f), .14f, .278f),
        Quaternion.Euler(0f, (i-2)*.32f, 0f), madeira);
    for (int side = -1; side <= 1; side += 2)
      Parte(board.transform, "Cabeceira_entalhada", new(side*1.17f,-.040f,0), new(.16f,.20f,1.52f),
            Quaternion.identity, escura);
    Parte(board.transform, "Sarrafo_frontal", new(0, .065f, -.75f),
          new(2.46f, .12f, .12f), Quaternion.Euler(0, .5f, 0), escura);
    for (int sa = -1; sa <= 1; sa += 2)
    for (int ab = -1; ab <= 1; ab += 2)
      Parte(board.transform, "Cavilha_madeira", new(sa*1.14f,.084f,ab*.55f),
            new(.055f,.026f,.055f), Quaternion.identity, escura, true);

    var mapa = new GameObject("Planta_desenhada_a_mao");
    mapa.transform.SetParent(board.transform, false);
    mapa.layer = pai.gameObject.layer;
    mapa.transform.localPosition = new(-.12f, .115f, 0);
    mapa.transform.localRotation = Quaternion.Euler(0, -11, 0);
    Parte(mapa.transform, "Pergaminho", Vector3.zero, new(1.25f,.014f,.84f),
          Quaternion.identity, papel);
    // Each row is one charcoal line on the map, given as x1, z1, x2, z2 in the map's local space.
    float[,] risco = {
      {-.39f,-.26f,.34f,-.26f},
      {.34f,-.26f,.34f,.22f},
      {.34f,.22f,-.39f,.22f},
      {-.39f,.22f,-.39f,-.26f},
      {-.05f,-.25f,-.05f,.22f},
      {-.39f,-.03f,.34f,-.02f},
      {.05f,.22f,.05f,.34f},
      {.05f,.34f,.28f,.34f},
      {.28f,.34f,.28f,.22f}
    };
    // Each line becomes a thin box centred on its midpoint, with a z scale equal to its length,
    // and LookRotation turns its local z along the line. The first row gives a length of 0.73
    // centred at x −0.025.
    for (int i=0;i<risco.GetLength(0);i++) {
      var a=new Vector3(risco[i,0],.011f,risco[i,1]);
      var b=new Vector3(risco[i,2],.011f,risco[i,3]);
      var d=b-a;
      Parte(mapa.transform, "Traco_de_carvao", (a+b)*.5f,
            new(.013f,.006f,d.magnitude), Quaternion.LookRotation(d), tinta);
    }
    // Cylinders turned 90° around z lie along x. A y scale of 0.66 gives rolls 1.32 long at either
    // edge of the parchment.
    for (int side=-1;side<=1;side+=2)
      Parte(mapa.transform, "Borda_enrolada", new(0,.047f,side*.44f), new(.075f,.66f,.075f),
            Quaternion.Euler(0,0,90), papel, true);
    Parte(board.transform, "Regua_de_marcacao", new(.90f,.100f,.06f),
          new(.075f,.050f,.83f), Quaternion.Euler(0,19f,0), escura);
    Parte(board.transform, "Maco_cabo", new(-.91f,.11f,.11f), new(.055f,.055f,.51f),
          Quaternion.Euler(0,-17f,0), escura);
    Parte(board.transform, "Maco_cabeca", new(-.85f,.15f,.34f), new(.32f,.16f,.16f),
          Quaternion.Euler(0,-17f,0), madeira);

    for (int i = 0; i < 2; i++)
      Parte(t, "Plantas_guardadas", new(-.40f+i*.32f,.41f,.08f),
        new(.10f,.34f,.10f), Quaternion.Euler(90,i*7,0), papel, true);
    return raiz;
  }

  internal static void Aplicar(Piece p) {
    if (p == null) return;
    var station = p.GetComponent<CraftingStation>();
    // The roof requirement is cleared on every call, even for a piece that already has the visual.
    if (station != null) station.m_craftRequireRoof = false;
    // Ensures one model per piece.
    if (p.GetComponent<VisualMesaOficina>() != null) return;
    var v = p.gameObject.AddComponent<VisualMesaOficina>();
    v.Iniciar(p);
  }
}

internal sealed class VisualMesaOficina : MonoBehaviour {
  private Renderer[] originais;
  private bool[] estados;
  private LODGroup[] lods;
  private bool[] estadosLod;
  private GameObject raiz;
  /// <summary>
  /// The renderer list is captured before Criar, so the new model's renderers are never among the
  /// ones hidden or restored.
  /// </summary>
  internal void Iniciar(Piece p) {
    originais = p.GetComponentsInChildren<MeshRenderer>(true);
    estados = new bool[originais.Length];
    for (int i=0;i<originais.Length;i++) estados[i] = originais[i].enabled;
    lods = p.GetComponentsInChildren<LODGroup>(true);
    estadosLod = new bool[lods.Length];
    for (int i=0;i<lods.Length;i++) {
      estadosLod[i]=lods[i].enabled;
      lods[i].enabled = false;
    }
    raiz = ModeloMesaObra.Criar(p.transform);
    // If the model could not be built, Destroy triggers OnDestroy, which re-enables the LODGroups
    // disabled above. The renderers were never touched.
    if (raiz == null) { Destroy(this); return; }
    foreach (var r in originais) r.enabled = false;
    p.m_name = "Bancada de obra"; p.m_description = "";
  }
  /// <summary>
  /// Restores each renderer and LODGroup to its recorded flag by index, skipping any that were
  /// already destroyed.
  /// </summary>
  void OnDestroy() {
    if (raiz != null) Destroy(raiz);
    if (originais!=null) for (int i=0;i<originais.Length;i++) if (originais[i]!=null) originais[i].enabled=estados[i];
    if (lods!=null) for (int i=0;i<lods.Length;i++) if (lods[i]!=null) lods[i].enabled=estadosLod[i];
  }
}
