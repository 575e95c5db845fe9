/*
 * Turns a building plan into a grid of one-meter cells, reads the game terrain under them at a
 * chosen anchor and yaw, decides what each cell needs, and draws the result as a ground overlay.
 * Montar builds the shared Celulas list once per plan, and Ler fills in each cell's heights,
 * caching them for one frame per plan, position and yaw. Classificar, Custo and Melhor rate a
 * given anchor height and pick a preferred one. Analisar runs these in that order and stores
 * counts and flags in static fields that Curto, Resumo and Inviavel turn into text. It then asks
 * SuporteDaPlanta about support and calls Desenhar or Esconder. AlturaLivre, Preferida, AlturaLida
 * and ReverApoioFixo reuse the values left by the last Ler without reading again, and Esquecer
 * clears every cache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Architect {
  // Diz o que a planta pede de cada metro quadrado ANTES de construir, e DESENHA isso.
  //
  // O sinal da altura no jogo: positivo SOBE a terra, negativo BAIXA.
  internal static class Terreno {
    /// <summary>
    /// One square meter of the plan in plan-local space, plus the terrain readings taken for it at
    /// the current anchor and yaw.
    /// </summary>
    internal class Celula {
      /// <summary>
      /// Offset from the anchor on the plan's x and z. It is a whole meter for floor and ring
      /// cells, but left unrounded for entrance cells.
      /// </summary>
      public Vector2 L;
      /// <summary>
      /// Height above the anchor y that the ground should reach. Montar starts it at 1e9 to mark
      /// that no ground-touching piece covers the cell.
      /// </summary>
      public float Base;
      public int Tipo;               // 0 piso, 1 terra, 2 entrada
      /// <summary>
      /// False when no heightmap exists at W. Such cells skip classification, are counted in
      /// NSemLeitura, and make AlturaLivre and Preferida fail.
      /// </summary>
      public bool Lida;
      /// <summary>
      /// Current terrain height at the rounded vertex under W.
      /// </summary>
      public float Atual;
      /// <summary>
      /// Gerado is the height with both painted and smoothed deltas removed; BaseAlisar removes
      /// only the smoothing. Classificar measures its 9 m and 1 m limits against these.
      /// </summary>
      public float Gerado;
      public float BaseAlisar;
      /// <summary>
      /// World point of the cell; x and z are rounded to whole meters so it lands on a heightmap
      /// vertex.
      /// </summary>
      public Vector3 W;
      public bool Rocha;
      /// <summary>
      /// Highest rock hit found by RochaEm; equals Atual when nothing was hit.
      /// </summary>
      public float TopoRocha;
      /// <summary>
      /// The d from the last Analisar: target minus current height, so positive means the ground
      /// must rise. It is forced to 0 for non-floor cells that came out OK.
      /// </summary>
      public float D;
      /// <summary>
      /// Lowest top among the floor pieces over this cell, relative to the anchor. NaN when no
      /// floor piece covers it, which turns off the floor-top checks elsewhere.
      /// </summary>
      public float TopoPiso = float.NaN;
      public int K = -1;             // resultado de Classificar; -1 sem leitura
    }
    /// <summary>
    /// Shared by every method here. Montar rebuilds it, Ler overwrites the readings in place, and
    /// Analisar writes K and D.
    /// </summary>
    internal static readonly List<Celula> Celulas = new List<Celula>();

    /// <summary>
    /// Result codes of Classificar. Celula.Tipo reuses the first three values: ENXADA for earth
    /// cells and PEDRA for entrance cells.
    /// </summary>
    internal const int OK = 0, ENXADA = 1, PEDRA = 2, PICARETA = 3, LIMITE = 4, ROCHA = 5, AGUA = 6;
    /// <summary>
    /// Private TerrainComp arrays and the width, read by reflection in LerVertice.
    /// </summary>
    private static readonly FieldInfo fSmooth = AccessTools.Field(typeof(TerrainComp), "m_smoothDelta");
    private static readonly FieldInfo fLevel = AccessTools.Field(typeof(TerrainComp), "m_levelDelta");
    private static readonly FieldInfo fLargura = AccessTools.Field(typeof(TerrainComp), "m_width");
    /// <summary>
    /// Layers probed by RochaEm's downward ray.
    /// </summary>
    private static readonly int mascaraObstaculo = LayerMask.GetMask("static_solid", "Default", "Default_small");
    /// <summary>
    /// Lowest Base among Tipo 0 cells, or 0 when there are none. It anchors Melhor's search range,
    /// Desenhar's reference height and Resumo's target y.
    /// </summary>
    internal static float PisoMaisBaixo;
    /// <summary>
    /// Plan whose cells are in Celulas; compared by reference so Montar runs once per plan.
    /// </summary>
    private static Planta deQuem;

    /// <summary>
    /// Sea level from ZoneSystem, falling back to 30 when there is no instance.
    /// </summary>
    private static float Mar {
      get { return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f; }
    }
    /// <summary>
    /// Height tolerance in meters, taken from the plugin's config entry.
    /// </summary>
    private static float Tol { get { return Plugin.Tolerancia.Value; } }

    // ---- estado da leitura ---------------------------------------------------------------
    internal static int NOk, NEnxadaSubir, NEnxadaBaixar, NPedra, NPicareta, NRocha, NAgua, NLimite;
    /// <summary>
    /// These counters are reset and refilled by each Analisar; NSemLeitura is reset by each
    /// uncached Ler.
    /// </summary>
    internal static int NSemLeitura, NPisoCoberto;           // m² de terra cobrindo piso
    internal static float MaxSubir, MaxBaixar;               // quanto subir ou descer no maior ponto
    internal static Vector2 SubirMin, SubirMax;              // area do terreno que precisa subir
    internal static bool TudoNoNivel;
    /// <summary>
    /// Reason from AlturaLivre, or null when nothing crosses the floor.
    /// </summary>
    internal static string Obstrucao;
    internal static float MelhorY;                           // altura que a planta pede
    /// <summary>
    /// Set from Melhor only when at least one cell was read.
    /// </summary>
    internal static bool MelhorViavel;
    internal static bool TemX;                               // existe um quadrado central para se orientar
    internal static Vector3 PontoX;
    /// <summary>
    /// D of the X cell; positive means raise the ground there, negative means lower it.
    /// </summary>
    internal static float DX;

    // ---- leitura guardada por frame --------------------------------------------------------
    private static Planta leituraPlanta;
    /// <summary>
    /// Key of the one-frame cache in Ler: plan, position, rotation and frame.
    /// </summary>
    private static Vector3 leituraPos;
    private static Quaternion leituraRot;
    private static float leituraMin, leituraMax;
    /// <summary>
    /// -1 means nothing is cached.
    /// </summary>
    private static int frameLeitura = -1;

    // ---- referencia ---------------------------------------------------------------------
    private static bool temRef;
    /// <summary>
    /// Grid key of the chosen X cell, kept while temRef is true so the X does not jump between
    /// frames.
    /// </summary>
    private static Vector2Int chaveRef;

    // ---- cena ------------------------------------------------------------------------
    private static GameObject contorno;
    /// <summary>
    /// Mesh and material are created once and reused by every Desenhar.
    /// </summary>
    private static Mesh malha;
    private static Material mat;

    /// <summary>
    /// Pieces are told apart only by substrings of their name.
    /// </summary>
    private static bool EhPiso(Peca p) { return p.Nome.Contains("floor"); }
    private static bool EhPorta(Peca p) { return p.Nome.Contains("door") || p.Nome.Contains("gate"); }

    /// <summary>
    /// Builds Celulas from the plan's pieces in three passes: cells under pieces, a one-meter ring
    /// around them, and entrance cells at low doors. All Base and TopoPiso values are relative to
    /// the anchor.
    /// </summary>
    internal static void Montar(Planta p) {
      // Skipped when the same plan object is passed again; Esquecer resets deQuem to force a
      // rebuild.
      if (deQuem == p) return;
      deQuem = p;
      temRef = false;
      Celulas.Clear();

      var caixas = new List<Bounds>();
      // Despite the name, this ends as the lowest bottom among all pieces.
      float tetoPiso = 1e9f;
      foreach (var pc in p.Pecas) {
        var b = Planta.Transformar(pc.Caixa, pc.Local, pc.LocalRot);
        caixas.Add(b);
        tetoPiso = Mathf.Min(tetoPiso, b.min.y);
      }

      // Chao da obra = a altura mais baixa em que ha piso suficiente (ao menos 4 pecas ou 15% delas).
      float chao = tetoPiso;
      {
        // Histogram of floor-piece bottoms, in 0.1 m buckets.
        var altura = new Dictionary<int, int>();
        int total = 0;
        for (int i = 0; i < p.Pecas.Count; i++) if (EhPiso(p.Pecas[i])) {
          // For example, a bottom of 0.26 goes to bucket 3 and one of 0.04 goes to bucket 0.
          int k = Mathf.RoundToInt(caixas[i].min.y * 10f);
          int c;
          altura.TryGetValue(k, out c);
          altura[k] = c + 1;
          total++;
        }
        var chaves = new List<int>(altura.Keys); chaves.Sort();
        // Buckets are visited from lowest to highest. With 30 floor pieces the bar is max(4, 4.5),
        // so 5 pieces are needed; with 10 pieces it is 4. If no bucket qualifies, chao stays at
        // the lowest bottom.
        foreach (int k in chaves) if (altura[k] >= Mathf.Max(4f, total * 0.15f)) {
          // The Max keeps chao from dropping below the lowest bottom when rounding lands under it.
          chao = Mathf.Max(tetoPiso, k / 10f);
          break;
        }

        var piso = new Dictionary<Vector2Int, Celula>();
        for (int i = 0; i < p.Pecas.Count; i++) {
          var b = caixas[i];
          bool ehPiso = EhPiso(p.Pecas[i]);
          // A box reaching below chao + 0.6 is treated as resting on the ground and sets Base.
          bool temTerra = b.min.y < chao + 0.6f;
          if (!temTerra && !ehPiso) continue;
          // piso muito acima do chao nao precisa ser nivelado
          if (ehPiso && b.min.y > chao + 2.5f) continue;
          // Visits the whole-meter points inside the box. A box from 0.5 to 3.5 covers 1, 2 and 3,
          // and the 0.01 slack keeps points lying exactly on an edge.
          for (int x = Mathf.CeilToInt(b.min.x - 0.01f); x <= Mathf.FloorToInt(b.max.x + 0.01f); x++)
            for (int z = Mathf.CeilToInt(b.min.z - 0.01f); z <= Mathf.FloorToInt(b.max.z + 0.01f); z++) {
              var k = new Vector2Int(x, z);
              Celula c;
              // A cell keyed by integer x and z is created at most once, so overlapping pieces
              // merge into it.
              if (!piso.TryGetValue(k, out c)) { c = new Celula(); c.L = new Vector2(x, z); c.Base = 1e9f; piso[k] = c; }
              if (temTerra) c.Base = Mathf.Min(c.Base, b.min.y);
              if (ehPiso) c.TopoPiso = float.IsNaN(c.TopoPiso) ? b.max.y : Mathf.Min(c.TopoPiso, b.max.y);
            }
        }
        // Cells covered only by floor pieces that are higher up get no ground-touching Base. They
        // become earth cells kept 0.22 below that floor top, or at chao when there is no top.
        foreach (var c in piso.Values)
          if (c.Base > 1e8f) {
            c.Tipo = ENXADA;
            c.Base = float.IsNaN(c.TopoPiso) ? chao : c.TopoPiso - 0.22f;
          }
        Celulas.AddRange(piso.Values);

        // Faixa de 1 m em volta da area ocupada: a terra ali nao pode ficar acima do piso vizinho.
        {
          // Ring cells are the 8-neighbours of plan cells that are not plan cells themselves.
          var em = new Dictionary<Vector2Int, Celula>();
          foreach (var kv in piso)
            for (int dx = -1; dx <= 1; dx++)
              for (int dz = -1; dz <= 1; dz++) {
                var k = new Vector2Int(kv.Key.x + dx, kv.Key.y + dz);
                if (piso.ContainsKey(k)) continue;
                // For example, next to a floor top of 0.30 the ring limit is 0.28; next to a cell
                // without a floor top it is that cell's Base + 0.5. Where several neighbours
                // touch, the lowest limit wins.
                float topo = float.IsNaN(kv.Value.TopoPiso) ? kv.Value.Base + 0.5f : kv.Value.TopoPiso - 0.02f;
                Celula c;
                if (!em.TryGetValue(k, out c)) {
                  c = new Celula(); c.Tipo = ENXADA; c.L = new Vector2(k.x, k.y); c.Base = topo; em[k] = c;
                } else c.Base = Mathf.Min(c.Base, topo);
              }
          // As Tipo 1, these can only come out OK or as needing to be lowered, because Classificar
          // accepts non-floor ground at or below its target.
          foreach (var c in em.Values) Celulas.Add(c);
        }
        // Entradas: celulas na frente e atras de cada porta ou portao perto do chao.
        for (int i = 0; i < p.Pecas.Count; i++) {
          var pc = p.Pecas[i]; var b = caixas[i];
          // Only doors or gates whose bottom is within 0.8 m of chao get entrance cells.
          if (!EhPorta(pc) || b.min.y > chao + 0.8f) continue;
          var frente = pc.LocalRot * Vector3.forward; frente.y = 0; frente.Normalize();
          // Horizontal perpendicular to the door's facing.
          var lado = new Vector3(frente.z, 0, -frente.x);
          // Both sides, 1 and 2 m out, and 0.5 m either way: eight points per door. Points that
          // round onto a plan cell are dropped.
          for (int sentido = -1; sentido <= 1; sentido += 2)
            for (float andar = 1f; andar <= 2f; andar++)
              for (float abre = -0.5f; abre <= 0.5f; abre++) {
                Vector3 onde = b.center + frente * andar * sentido + lado * abre;
                var k = new Vector2Int(Mathf.RoundToInt(onde.x), Mathf.RoundToInt(onde.z));
                if (piso.ContainsKey(k)) continue;
                var c = new Celula();
                // PEDRA here means entrance (Tipo 2). The ground there may sit at most slightly
                // above the door bottom.
                c.Tipo = PEDRA; c.L = new Vector2(onde.x, onde.z); c.Base = b.min.y + 0.05f;
                Celulas.Add(c);
              }
        }
        // Recomputed after every cell exists; entrance and ring cells are not Tipo 0, so they
        // never count.
        PisoMaisBaixo = 1e9f;
        foreach (var c in Celulas) if (c.Tipo == 0) PisoMaisBaixo = Mathf.Min(PisoMaisBaixo, c.Base);
        if (PisoMaisBaixo > 1e8f) PisoMaisBaixo = 0;
      }
    }

    // ---- leitura --------------------------------------------------------------------------
    // Le a altura do vertice e, se houver TerrainComp, a parte pintada (m_levelDelta) e a suavizada (m_smoothDelta).
    private static bool LerVertice(Vector3 v, out float atual, out float level, out float smooth) {
      // Outputs stay 0 when there is no heightmap, and the method returns false.
      atual = level = smooth = 0;
      Heightmap hm = Heightmap.FindHeightmap(v);
      if (hm == null) return false;
      int x, z;
      hm.WorldToVertex(v, out x, out z);
      // This height already includes the terrain deltas; the two deltas read below are subtracted
      // later to recover the unpainted ground.
      atual = hm.GetHeight(x, z);
      TerrainComp tc = TerrainComp.FindTerrainCompiler(v);
      if (tc != null) {
        var sm = (float[])fSmooth.GetValue(tc);
        var lv = (float[])fLevel.GetValue(tc);
        // The delta arrays are indexed in rows of m_width + 1 entries.
        int w = (int)fLargura.GetValue(tc) + 1;
        int i = z * w + x;
        // Out-of-range indices leave the delta at 0 instead of throwing.
        if (sm != null && i >= 0 && i < sm.Length) smooth = sm[i];
        if (lv != null && i >= 0 && i < lv.Length) level = lv[i];
      }
      return true;
    }

    // Procura rocha acima do chao; pecas, arvores, troncos, coletaveis, itens, personagens e plantas ficam de fora.
    private static bool RochaEm(Vector3 w, float chao, out float topo) {
      // Defaults to the ground height, so a cell with no rock reports a top equal to its ground.
      topo = chao;
      // The ray starts 15 m above the ground and runs 14.7 m, so it ends 0.3 m above the ground,
      // the same height as the skip threshold below.
      foreach (var h in Physics.RaycastAll(new Vector3(w.x, chao + 15f, w.z), Vector3.down, 14.7f, mascaraObstaculo,
                                           QueryTriggerInteraction.Ignore)) {
        // Hits within 0.3 m of the ground never count as rock.
        if (h.point.y < chao + 0.3f) continue;
        var col = h.collider;
        // Skips colliders belonging to building pieces, trees, logs, pickables, items, characters,
        // plants or the ghost layer.
        if (col.GetComponentInParent<Piece>() != null || col.GetComponentInParent<TreeBase>() != null ||
            col.GetComponentInParent<TreeLog>() != null || col.GetComponentInParent<Pickable>() != null ||
            col.GetComponentInParent<ItemDrop>() != null || col.GetComponentInParent<Character>() != null ||
            col.GetComponentInParent<Plant>() != null || col.gameObject.layer == LayerMask.NameToLayer("ghost")) continue;
        // Rocha: mineravel, ou destrutivel imune ao machado mas nao a picareta, ou solido estatico.
        bool rocha = col.GetComponentInParent<MineRock>() != null ||
                     col.GetComponentInParent<MineRock5>() != null;
        var dmg = col.GetComponentInParent<Destructible>();
        if (!rocha && dmg != null)
          rocha = dmg.m_damages.m_chop == HitData.DamageModifier.Immune &&
                  dmg.m_damages.m_pickaxe != HitData.DamageModifier.Immune;
        // The static_solid layer alone marks rock only when the collider has no Destructible
        // parent.
        if (!rocha && dmg == null) rocha = col.gameObject.layer == LayerMask.NameToLayer("static_solid");
        // The highest rock hit along the ray is kept.
        if (rocha) topo = Mathf.Max(topo, h.point.y);
      }
      // For example, with ground at 40 and a boulder top at 41.2, the result is true with topo
      // 41.2.
      return topo > chao + 0.3f;
    }

    // Refaz cada metro a partir de ancora + giro, arredondando para o vertice do heightmap.
    private static void Ler(Vector3 ancora, Quaternion q, out float gMin, out float gMax) {
      // Repeat calls in the same frame for the same plan, position and yaw reuse the stored min
      // and max and leave the cells as they are. Anchor y plays no part here because the readings
      // do not depend on it.
      if (frameLeitura == Time.frameCount && leituraPlanta == deQuem &&
          Mathf.Abs(ancora.x - leituraPos.x) < 0.001f && Mathf.Abs(ancora.z - leituraPos.z) < 0.001f &&
          Quaternion.Angle(q, leituraRot) < 0.001f) {
        gMin = leituraMin; gMax = leituraMax;
        return;
      }
      // Sentinels stay in place when no cell is read; callers detect that with 1e8.
      gMin = 1e9f; gMax = -1e9f;
      NSemLeitura = 0;
      Vector3 centro = new Vector3(ancora.x, 0, ancora.z);
      foreach (var c in Celulas) {
        // Rotates the local offset about the anchor on the ground plane.
        c.W = centro + q * new Vector3(c.L.x, 0, c.L.y);
        c.W.x = Mathf.Round(c.W.x);
        c.W.z = Mathf.Round(c.W.z);
        float a, lv, sm;
        c.Lida = LerVertice(c.W, out a, out lv, out sm);
        if (!c.Lida) { NSemLeitura++; continue; }
        c.Atual = a;
        c.Gerado = a - lv - sm;      // terra sem a pintura
        c.BaseAlisar = a - sm;       // terra sem a suavizacao
        // Rock is probed upward from the current terrain height of this cell.
        c.Rocha = RochaEm(c.W, a, out c.TopoRocha);
        gMin = Mathf.Min(gMin, a); gMax = Mathf.Max(gMax, a);
      }
      frameLeitura = Time.frameCount;
      leituraPlanta = deQuem;
      leituraPos = ancora;
      leituraRot = q;
      leituraMin = gMin;
      leituraMax = gMax;
    }

    // `y` eh o y da ancora que esta sendo lido.
    private static int Classificar(Celula c, float y, out float d) {
      // Target height is anchor y plus the cell's Base. For example, with y 31, Base 0.2 and Atual
      // 30.9, alvo is 31.2 and d is 0.3, so the ground must rise.
      float alvo = y + c.Base;
      d = alvo - c.Atual;
      // Rock above the target beats every other result, whatever the cell type.
      if (c.Rocha && c.TopoRocha > alvo + Tol) return ROCHA;
      // Earth and entrance cells only care about ground that is too high: anything not above the
      // target by more than Tol is OK, with d zeroed.
      if (c.Tipo != 0) {
        if (d >= -Tol) { d = 0; return OK; }
        // Lowering more than 9 m below the generated ground is out of reach.
        if (alvo < c.Gerado - 9f) return LIMITE;
        // More than 1 m below the unsmoothed ground needs the pickaxe. For example, BaseAlisar
        // 32.5 with alvo 31.4 gives PICARETA.
        if (alvo < c.BaseAlisar - 1f - 0.001f) return PICARETA;
        return ENXADA;
      }
      // piso: nunca abaixo do mar, nunca mais de 9 m longe do terreno gerado
      if (alvo < Mar + 0.25f) return AGUA;
      if (alvo > c.Gerado + 9f) return LIMITE;
      if (alvo < c.Gerado - 9f) return LIMITE;
      if (Mathf.Abs(d) <= Tol) return OK;
      // Raising more than 1 m above the unsmoothed ground needs stone; anything less is hoe work.
      if (d > 0) {
        if (alvo > c.BaseAlisar + 1f + 0.001f) return PEDRA;
        return ENXADA;
      }
      if (alvo < c.BaseAlisar - 1f - 0.001f) return PICARETA;
      return ENXADA;
    }

    /// <summary>
    /// Scores an anchor height: hoe work costs |d|, stone 50 + 10|d|, pickaxe 200 + 20|d|, and
    /// rock, water or limit 1000. For example, a cell needing 0.4 m of stone adds 54. ruins counts
    /// unread cells plus pickaxe, rock, water and limit cells.
    /// </summary>
    private static float Custo(float y, out int ruins) {
      // Each unread cell adds 1000 up front.
      float s = NSemLeitura * 1000f;
      ruins = NSemLeitura;
      float d;
      foreach (var c in Celulas) {
        if (!c.Lida) continue;
        int k = Classificar(c, y, out d); float a = Mathf.Abs(d);
        if (k == ENXADA) s += a;
        else if (k == PEDRA) s += 50 + a * 10;
        else if (k == PICARETA) { s += 200 + a * 20; ruins++; }
        else if (k != OK) { s += 1000; ruins++; }
      }
      return s;
    }

    // Melhor altura da ancora: mediana das alturas pedidas (piso conta em dobro) dentro dos limites;
    // sem isso, busca a de menor custo.
    private static float Melhor(float gMin, float gMax, out bool viavel) {
      // lo and hi bound the anchor y within which no cell hits pickaxe, limit, sea or rock on
      // earth cells.
      float lo = float.NegativeInfinity, hi = float.PositiveInfinity;
      bool semLeitura = NSemLeitura > 0;
      int nPiso = 0; var alvos = new List<float>();
      foreach (var c in Celulas) {
        // Any unread cell forces the search path below.
        if (!c.Lida) { semLeitura = true; continue; }
        if (c.Rocha) {
          // Rock under a floor cell also forces the search, since no anchor height clears it from
          // the floor.
          if (c.Tipo == 0) semLeitura = true;
          else lo = Mathf.Max(lo, c.TopoRocha - c.Base + 0.02f);
        }
        // Keeps the target no more than 1 m below the unsmoothed ground, and below that within 9 m
        // of the generated ground.
        lo = Mathf.Max(lo, c.BaseAlisar - 1f - c.Base);
        lo = Mathf.Max(lo, c.Gerado - 9f - c.Base);
        if (c.Tipo == 0) {
          lo = Mathf.Max(lo, Mar + 0.25f - c.Base);
          hi = Mathf.Min(hi, c.Gerado + 9f - c.Base);
          // Each cell proposes the anchor y that would put it exactly level; floor cells vote
          // twice.
          alvos.Add(c.Atual - c.Base); alvos.Add(c.Atual - c.Base);
          nPiso++;
        } else alvos.Add(c.Atual - c.Base);
      }

      // The median path needs all cells read, at least one floor cell, and a non-empty range.
      if (!semLeitura && nPiso > 0 && lo <= hi) {
        alvos.Sort();
        // Takes the upper median, then clamps it. For example, sorted votes 1, 2, 2, 3 pick index
        // 2, giving 2, which is then clamped to [lo, hi].
        float ancora = Mathf.Clamp(alvos[Mathf.Clamp(alvos.Count / 2, 0, alvos.Count - 1)], lo, hi);
        int r;
        Custo(ancora, out r);
        // Still checked with Custo, because stone and hoe work do not count as ruins but rock on
        // earth cells beyond lo might.
        viavel = r == 0;
        return ancora;
      }

      // For example, gMin 40, gMax 44 and PisoMaisBaixo 0.2 give a range from 38.8 to 44.8.
      float ZMin = gMin - PisoMaisBaixo - 1f, ZMax = gMax - PisoMaisBaixo + 1f;
      float melhorY = (ZMin + ZMax) * 0.5f, melhorC = float.PositiveInfinity;
      // At most about 100 steps of at least 5 cm; the range above gives a step of 0.06.
      float passo = Mathf.Max(0.05f, (ZMax - ZMin) / 100f);
      for (float c = ZMin; c <= ZMax + 0.001f; c += passo) {
        int r;
        float k = Custo(c, out r);
        if (k < melhorC) { melhorC = k; melhorY = c; }
      }
      // A height found by search is never reported as viable.
      viavel = false;
      return melhorY;
    }

    // ---- afericao esperada pelo Plugin ---------------------------------------------
    internal static void Analisar(Planta p, Vector3 ancora, float giro, bool desenhar) {
      // Builds cells if needed, reads terrain, suggests MelhorY, then classifies every cell
      // against the given anchor y and fills the counters.
      Montar(p);
      var q = Quaternion.Euler(0, giro, 0);
      float gMin, gMax;
      Ler(ancora, q, out gMin, out gMax);

      // With nothing read, MelhorY falls back to the anchor y.
      if (gMin < 1e8f) { bool v; MelhorY = Melhor(gMin, gMax, out v); MelhorViavel = v; }
      else                      MelhorY = ancora.y;

      NOk = NEnxadaSubir = NEnxadaBaixar = NPedra = NPicareta = NRocha = NAgua = NLimite = 0;
      NPisoCoberto = 0;
      MaxSubir = MaxBaixar = 0;
      SubirMin = new Vector2(1e9f, 1e9f);
      SubirMax = new Vector2(-1e9f, -1e9f);
      foreach (var c in Celulas) {
        if (!c.Lida) { c.K = -1; continue; }
        float d;
        // Classification uses the anchor's own y, not MelhorY.
        int k = Classificar(c, ancora.y, out d);
        c.K = k; c.D = d;
        // Counts floor cells whose ground reaches within 2 cm of the floor top.
        if (c.Tipo == 0 && !float.IsNaN(c.TopoPiso) && c.Atual > ancora.y + c.TopoPiso - 0.02f) NPisoCoberto++;
        if (k == OK) NOk++;
        else if (k == ENXADA) { if (d > 0) NEnxadaSubir++; else NEnxadaBaixar++; }
        else if (k == PEDRA) NPedra++;
        else if (k == PICARETA) NPicareta++;
        else if (k == ROCHA) NRocha++;
        else if (k == AGUA) NAgua++;
        else NLimite++;
        // The raise area is taken from world points; everything else not OK updates only the
        // largest lowering.
        if (k != OK && d > 0) {
          MaxSubir = Mathf.Max(MaxSubir, d);
          SubirMin = Vector2.Min(SubirMin, new Vector2(c.W.x, c.W.z));
          SubirMax = Vector2.Max(SubirMax, new Vector2(c.W.x, c.W.z));
        } else if (k != OK) MaxBaixar = Mathf.Max(MaxBaixar, -d);
      }

      // Assinatura da leitura, para o suporte saber quando refazer a verificacao.
      int h = 17;
      // Folds each cell's height and rock top, in millimetres, into a signature so the support
      // check can tell when the ground changed.
      foreach (var c in Celulas) {
        h = h * 31 + (c.Lida ? Mathf.RoundToInt(c.Atual * 1000f) : -99999);
        h = h * 31 + (c.Rocha ? Mathf.RoundToInt(c.TopoRocha * 1000f) : 0);
      }
      // Also sets Obstrucao.
      bool livre = AlturaLivre(ancora.y, out Obstrucao);
      // The signature is sent on every call, whether or not the ground changed.
      SuporteDaPlanta.Solicitar(p, ancora, giro, h);
      // Everything is level only when nothing crosses the floor and support is ready, approved and
      // matches this plan, spot and yaw.
      TudoNoNivel = livre && SuporteDaPlanta.Pronto && SuporteDaPlanta.Aprovado &&
                    SuporteDaPlanta.Confere(p, ancora, giro);
      // Once level, all counters are zeroed and every read cell is marked OK, so the panel and
      // overlay show success.
      if (TudoNoNivel) {
        NOk = ContarLidas();
        NPisoCoberto = NLimite = NAgua = NRocha = NPicareta = NPedra = NEnxadaBaixar = NEnxadaSubir = 0;
        foreach (var c in Celulas) if (c.Lida) c.K = OK;
      }
      // The overlay is hidden whenever no drawing is asked for.
      if (desenhar) Desenhar(ancora, q);
      else Esconder();
    }

    // Checa se nada atravessa o piso na altura `y`: terra, mar, rocha, e terra bloqueando as entradas.
    internal static bool AlturaLivre(float y, out string motivo) {
      // The first failing cell decides; the order of checks decides which reason is reported.
      motivo = null;
      foreach (var o in Celulas) {
        // A single unread cell fails the whole check.
        if (!o.Lida) { motivo = "terreno ainda nao carregado"; return false; }
        if (!float.IsNaN(o.TopoPiso)) {
          // Ground may stick up to 2 cm above the floor top.
          if (o.Atual > y + o.TopoPiso + 0.02f) { motivo = "terra atravessando o piso"; return false; }
          if (y + o.TopoPiso < Mar + 0.15f) { motivo = "piso abaixo do mar"; return false; }
          if (o.Rocha && o.TopoRocha > y + o.TopoPiso + 0.02f) { motivo = "rocha atravessando o piso"; return false; }
        }
        // Entrance ground may sit up to 0.25 m above its Base.
        if (o.Tipo == 2 && o.Atual > y + o.Base + 0.25f) { motivo = "terra bloqueando a entrada"; return false; }
      }
      // An empty plan fails with a null reason.
      return Celulas.Count > 0;
    }

    /// <summary>
    /// Rates a candidate spot for the plan: returns the suggested y and a cost, and true only when
    /// that y is viable, nothing needs pickaxe, rock, water or limit work, and no floor is covered.
    /// </summary>
    internal static bool Avaliar(Planta p, Vector3 pos, float giro, out float y, out float custo) {
      Montar(p);
      y = 0; custo = float.PositiveInfinity;
      float gMin, gMax;
      Ler(pos, Quaternion.Euler(0, giro, 0), out gMin, out gMax);
      // Any unread cell rejects the spot outright.
      if (gMin > 1e8f || NSemLeitura > 0) return false;
      bool viavel;
      y = Melhor(gMin, gMax, out viavel);
      int r;
      custo = Custo(y, out r);
      // Terra cobrindo o piso pesa no custo e impede a aprovacao.
      int empurra = 0;
      foreach (var c in Celulas)
        if (c.Lida && c.Tipo == 0 && !float.IsNaN(c.TopoPiso) && c.Atual > y + c.TopoPiso - 0.02f) empurra++;
      // For example, three covered cells add 300 to the cost.
      custo += empurra * 100f;
      return viavel && r == 0 && empurra == 0;
    }

    // Le o terreno no giro dado e devolve a altura preferida para a ancora.
    internal static bool AlturaDoChao(Planta p, Vector3 ancora, float giro, out float y) {
      // Same as Preferida, but first builds and reads at the given spot and yaw. On failure, y
      // keeps the anchor's y.
      Montar(p);
      y = ancora.y;
      float d, e;
      Ler(ancora, Quaternion.Euler(0, giro, 0), out d, out e);
      // The min and max from Ler are not needed here.
      return Preferida(out y);
    }

    // Menor altura em que nada atravessa o piso; sem piso, a mediana das alturas pedidas.
    internal static bool Preferida(out float y) {
      // Takes the largest lower bound from all the constraints, starting from negative infinity.
      y = float.NegativeInfinity;
      bool algumPiso = false;
      var alvos = new List<float>();
      foreach (var c in Celulas) {
        // Needs every cell read from the last Ler.
        if (!c.Lida) return false;
        if (c.Tipo == 0) alvos.Add(c.Atual - c.Base);
        if (!float.IsNaN(c.TopoPiso)) {
          algumPiso = true;
          // Puts the floor top 2 cm above the ground. That satisfies AlturaLivre's allowance and
          // stays clear of Avaliar's stricter test at equality.
          y = Mathf.Max(y, c.Atual - c.TopoPiso + 0.02f);                    // terra nao atravessa o piso
          // Exactly meets AlturaLivre's sea margin.
          y = Mathf.Max(y, Mar + 0.15f - c.TopoPiso);                        // piso acima do mar
          if (c.Rocha) y = Mathf.Max(y, c.TopoRocha - c.TopoPiso + 0.02f);   // rocha nao atravessa o piso
        }
        // Allows 0.23 m of entrance ground, 2 cm inside AlturaLivre's 0.25 m limit.
        if (c.Tipo == 2) y = Mathf.Max(y, c.Atual - c.Base - 0.23f); // terra nao bloqueia a entrada
      }
      if (!algumPiso) {
        if (alvos.Count == 0) return false;
        alvos.Sort();
        // Without any floor top, the upper median of the floor cells' level heights is used.
        // Entrance bounds can still raise it, but it fails when there are no floor cells.
        y = Mathf.Max(y, alvos[alvos.Count / 2]);
      }
      // Rejects an empty result, for example when only earth cells exist but some floor top never
      // got set.
      return !float.IsNaN(y) && !float.IsInfinity(y);
    }
    // Altura preferida, so se a ultima leitura foi desta planta, neste ponto e neste giro.
    internal static bool AlturaLida(Planta p, Vector3 pos, float giro, out float y) {
      // Matches the last read with a 1 cm and 0.01° tolerance but does not check the frame. The
      // answer may therefore come from an older read of the same spot.
      y = pos.y;
      return leituraPlanta == p &&
             Mathf.Abs(pos.x - leituraPos.x) < 0.01f && Mathf.Abs(pos.z - leituraPos.z) < 0.01f &&
             Quaternion.Angle(Quaternion.Euler(0, giro, 0), leituraRot) < 0.01f &&
             Preferida(out y);
    }

    // ---- painel --------------------------------------------------------------------
    internal static string Curto() {
      // Panel line. The first failing check wins: support, obstruction, infeasibility, the X
      // height, then the count of cells still marked.
      if (TudoNoNivel) return "<color=lime>apoio suficiente</color>";
      if (!SuporteDaPlanta.Pronto) return "<color=orange>verificando apoio das pecas</color>";
      if (!SuporteDaPlanta.Aprovado) return "<color=orange>" + SuporteDaPlanta.Resumo + "</color>";
      if (Obstrucao != null) return "<color=orange>" + Obstrucao + "</color>";
      string motivo;
      // Only the first reason before a semicolon is shown.
      if (Inviavel(out motivo)) return "<color=red>inviável: " + motivo.Split(';')[0] + "</color>";
      // The X is reported while its own height is off by more than Tol.
      if (TemX && Mathf.Abs(DX) > Tol)
        return string.Format(CultureInfo.InvariantCulture, "<color=orange>acerte o X: {0} {1:0.00} m</color>",
                             DX > 0 ? "suba" : "baixe", Mathf.Abs(DX));
      // OK cells are left out; stone and both kinds of hoe work are all counted.
      int n = NEnxadaSubir + NEnxadaBaixar + NPedra + NPicareta + NRocha + NAgua + NLimite;
      return n <= 0 ? "" : "<color=orange>faltam " + n + " m² (quadrados coloridos)</color>";
    }
    private static int ContarLidas() {
      int n = 0;
      foreach (var c in Celulas) if (c.Lida) n++;
      return n;
    }
    // Motivos que impedem construir: agua, limite, rocha, picareta ou terreno nao carregado.
    internal static bool Inviavel(out string porque) {
      // Builds a semicolon-separated list of blocking reasons from the last Analisar counters.
      // Nothing counts as blocking once everything is level.
      porque = null;
      if (TudoNoNivel) return false;
      var m = new List<string>();
      if (NAgua > 0)      m.Add("piso abaixo do mar (" + NAgua + " m²)");
      if (NLimite > 0)    m.Add("passa do limite de 8 m do terreno (" + NLimite + " m²)");
      if (NRocha > 0)     m.Add("rocha no caminho (" + NRocha + " m²)");
      if (NPicareta > 0)  m.Add("só a picareta baixa (" + NPicareta + " m²)");
      // Unread points block as well, because readings far from the player may be missing.
      if (NSemLeitura > 0) m.Add("terreno não carregado (" + NSemLeitura + " pontos) — chegue mais perto");
      if (m.Count == 0) return false;
      // Curto shows only the first part of this; Resumo shows all of it.
      porque = string.Join("; ", m.ToArray());
      return true;
    }

    // Revalida o apoio sem ler o terreno de novo.
    internal static void ReverApoioFixo(Planta p, Vector3 ancora, float giro) {
      // Reruns the floor and support checks on the cells left by the last read, without calling
      // Ler or Classificar.
      bool ok = AlturaLivre(ancora.y, out Obstrucao);
      TudoNoNivel = ok && SuporteDaPlanta.Pronto && SuporteDaPlanta.Aprovado &&
                    SuporteDaPlanta.Confere(p, ancora, giro);
      if (TudoNoNivel) {
        NOk = ContarLidas();
        NPisoCoberto = NLimite = NAgua = NRocha = NPicareta = NPedra = NEnxadaBaixar = NEnxadaSubir = 0;
        foreach (var c in Celulas) if (c.Lida) c.K = OK;
      }
    }

    /// <summary>
    /// Multi-line instructions for the player. pisoY is added to PisoMaisBaixo to state the
    /// absolute height to build up to.
    /// </summary>
    internal static string Resumo(float pisoY) {
      if (TudoNoNivel) return "apoio suficiente";
      if (!SuporteDaPlanta.Pronto || !SuporteDaPlanta.Aprovado) return SuporteDaPlanta.Resumo;
      if (Obstrucao != null) return Obstrucao;
      string motivo;
      var m = new List<string>();
      // Stone cells are counted with the raise area, and their own count is appended.
      if (NEnxadaSubir + NPedra > 0)
        m.Add(string.Format(CultureInfo.InvariantCulture, "suba até y = {0:0.0} (até {1:0.0} m) em {2} m² na área x {3:0}…{4:0}, z {5:0}…{6:0}{7}",
                            PisoMaisBaixo + pisoY, MaxSubir, NEnxadaSubir + NPedra, SubirMin.x, SubirMax.x, SubirMin.y, SubirMax.y,
                            NPedra > 0 ? " — " + NPedra + " m² precisam de pedra (elevar)" : ""));
      if (NEnxadaBaixar > 0)
        m.Add(string.Format(CultureInfo.InvariantCulture, "baixe {0} m² com a enxada (até {1:0.0} m)", NEnxadaBaixar, MaxBaixar));
      if (NPisoCoberto > 0)
        m.Add(string.Format(CultureInfo.InvariantCulture, "{0} m² de terra cobrindo o piso", NPisoCoberto));
      // Advice differs depending on whether the X itself is already within Tol.
      if (TemX)
        m.Add(Mathf.Abs(DX) > Tol
              ? string.Format(CultureInfo.InvariantCulture, "acerte primeiro o X ({0} {1:0.00} m), depois fique nele e nivele em volta", DX > 0 ? "suba" : "baixe", Mathf.Abs(DX))
              : "fique no X vermelho e nivele com a enxada em volta");
      // Reasons from Inviavel go last.
      if (Inviavel(out motivo)) m.Add("INVIÁVEL: " + motivo);
      return string.Join("\n", m.ToArray());
    }

    // ---- desenho -------------------------------------------------------------------------
    private static Material Mat() {
      // Created once; falls back to a second built-in shader if the first is not found.
      if (mat != null) return mat;
      var sh = Shader.Find("Sprites/Default");
      if (sh == null) sh = Shader.Find("Hidden/Internal-Colored");
      mat = new Material(sh);
      // 3200 draws after Unity's default transparent queue of 3000.
      mat.renderQueue = 3200;
      return mat;
    }

    /// <summary>
    /// Ground height from ZoneSystem at this point, or the point's own y when none is available.
    /// </summary>
    private static float Chao(Vector3 w) {
      float h;
      return ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(w, out h) ? h : w.y;
    }

    /// <summary>
    /// Appends a flat strip of the given width from a to b as two triangles. For example, a =
    /// (0,0,0), b = (1,0,0) and width 0.2 give corners at z ±0.1. Segments shorter than about 1 mm
    /// add nothing.
    /// </summary>
    private static void Quad(List<Vector3> v, List<Color> col, List<int> tri, Vector3 a, Vector3 b, float largura, Color c) {
      var d = b - a; d.y = 0;
      if (d.sqrMagnitude < 1e-6f) return;
      var p = new Vector3(-d.z, 0, d.x).normalized * (largura * 0.5f);
      int i = v.Count;
      v.Add(a - p); v.Add(a + p); v.Add(b + p); v.Add(b - p);
      col.Add(c); col.Add(c); col.Add(c); col.Add(c);
      tri.Add(i); tri.Add(i + 1); tri.Add(i + 2); tri.Add(i); tri.Add(i + 2); tri.Add(i + 3);
    }

    /// <summary>
    /// Draws a line in local coordinates as two segments through its midpoint. Each point sits 6 cm
    /// above the ground, so the line follows uneven terrain.
    /// </summary>
    private static void Traco(List<Vector3> v, List<Color> col, List<int> tri, Vector3 ancora, Quaternion q,
                              Vector2 la, Vector2 lb, float largura, Color c) {
      // Traco em dois segmentos, cada ponto colado ao chao.
      Vector3 prev = Vector3.zero;
      for (int k = 0; k <= 2; k++) {
        var l = Vector2.Lerp(la, lb, k / 2f);
        var w = new Vector3(ancora.x, 0, ancora.z) + q * new Vector3(l.x, 0, l.y);
        w.y = Chao(w) + 0.06f;
        if (k > 0) Quad(v, col, tri, prev, w, largura, c);
        prev = w;
      }
    }

    // Quadrado horizontal numa altura fixa, ou colado ao chao quando yFixo e NaN.
    private static void Ladrilho(List<Vector3> v, List<Color> col, List<int> tri, Vector3 ancora, Quaternion q,
                                 Vector2 l, float meio, Color c, float yFixo) {
      // Corners go in winding order around the cell centre. meio 0.45 makes a 0.9 m tile, leaving
      // gaps between neighbours.
      int i = v.Count;
      Vector2[] diag = { new Vector2(-meio, -meio), new Vector2(-meio, meio), new Vector2(meio, meio), new Vector2(meio, -meio) };
      foreach (var o in diag) {
        var w = new Vector3(ancora.x, 0, ancora.z) + q * new Vector3(l.x + o.x, 0, l.y + o.y);
        w.y = float.IsNaN(yFixo) ? Chao(w) + 0.05f : yFixo;
        v.Add(w); col.Add(c);
      }
      tri.Add(i); tri.Add(i + 1); tri.Add(i + 2); tri.Add(i); tri.Add(i + 2); tri.Add(i + 3);
    }

    /// <summary>
    /// -1 below, 0 within, 1 above the reference height by more than Tol.
    /// </summary>
    private static int Nivel(Celula c, float refY) {
      if (c.Atual < refY - Tol) return -1;
      if (c.Atual > refY + Tol) return 1;
      return 0;
    }

    /// <summary>
    /// Rebuilds the overlay mesh from scratch: a red X on a reference floor cell, a colored outline
    /// of the floor area, and tiles for cells with problems. It also sets TemX, DX and PontoX.
    /// </summary>
    private static void Desenhar(Vector3 ancora, Quaternion q) {
      var piso = new HashSet<Vector2Int>();
      var celulas = new Dictionary<Vector2Int, Celula>();
      Vector2 soma = Vector2.zero; Celula unitarioMaisDentro = null;
      foreach (var c in Celulas)
        if (c.Tipo == 0) {
          var k = new Vector2Int(Mathf.RoundToInt(c.L.x), Mathf.RoundToInt(c.L.y));
          piso.Add(k); celulas[k] = c; soma += c.L;
          // Reuses the X chosen earlier if its cell is still a read floor cell.
          if (c.Lida && temRef && k == chaveRef) unitarioMaisDentro = c;
        }

      var v = new List<Vector3>();
      var col = new List<Color>();
      var tri = new List<int>();

      // X vermelho: celula de piso sem rocha, mais perto do nivel e do centro; fica fixa ate NovoLugar.
      if (unitarioMaisDentro == null && piso.Count > 0) {
        var alvo = soma / piso.Count;
        float saida = float.MaxValue;
        foreach (var c in Celulas)
          if (c.Tipo == 0 && c.Lida && !c.Rocha) {
            float k = Mathf.Abs(c.D) * 20f + (c.L - alvo).magnitude * 0.1f;
            if (k < saida) { saida = k; unitarioMaisDentro = c; }
          }
        // Stored until NovoLugar or Esquecer clears temRef.
        if (unitarioMaisDentro != null) { temRef = true; chaveRef = new Vector2Int(Mathf.RoundToInt(unitarioMaisDentro.L.x), Mathf.RoundToInt(unitarioMaisDentro.L.y)); }
      }

      TemX = unitarioMaisDentro != null;
      if (TemX) {
        DX = unitarioMaisDentro.D;
        var vermelho = new Color(0.55f, 0, 0, 1);
        // Two diagonal strokes 1.2 m across form the X.
        Traco(v, col, tri, ancora, q, unitarioMaisDentro.L + new Vector2(-0.6f, -0.6f), unitarioMaisDentro.L + new Vector2(0.6f, 0.6f), 0.25f, vermelho);
        Traco(v, col, tri, ancora, q, unitarioMaisDentro.L + new Vector2(-0.6f, 0.6f), unitarioMaisDentro.L + new Vector2(0.6f, -0.6f), 0.25f, vermelho);
        PontoX = new Vector3(ancora.x, 0, ancora.z) + q * new Vector3(unitarioMaisDentro.L.x, 0, unitarioMaisDentro.L.y);
        // PontoX sits on the ground below the X centre.
        PontoX.y = Chao(PontoX);
      }

      // Altura de referencia: a do X; sem X, o piso mais baixo na ancora.
      float refAltura = unitarioMaisDentro != null ? unitarioMaisDentro.Atual : ancora.y + PisoMaisBaixo;

      // Contorno: aresta de cada metro de piso cujo vizinho nao e piso.
      var foraDoNivel = new Color(1f, 1f, 1f, 0.95f);
      // Colors: green when everything is level, blue when the cell is within Tol of the reference,
      // white otherwise or when unread.
      var noNivel = new Color(0.05f, 0.3f, 1f, 1f);
      var zerado = new Color(0, 1, 0, 1);
      foreach (var kv in piso) {
        float x = kv.x, z = kv.y;
        Celula vizinho; celulas.TryGetValue(kv, out vizinho);
        // vizinho is the floor cell itself, looked up by key; unread cells count as off level.
        int k = vizinho != null && vizinho.Lida ? Nivel(vizinho, refAltura) : 1;
        var c = TudoNoNivel ? zerado : k == 0 ? noNivel : foraDoNivel;
        // Draws an edge on each side whose neighbouring key holds no floor, half a meter from the
        // centre.
        if (!piso.Contains(new Vector2Int(kv.x + 1, kv.y))) Traco(v, col, tri, ancora, q, new Vector2(x + 0.5f, z - 0.5f), new Vector2(x + 0.5f, z + 0.5f), 0.14f, c);
        if (!piso.Contains(new Vector2Int(kv.x - 1, kv.y))) Traco(v, col, tri, ancora, q, new Vector2(x - 0.5f, z - 0.5f), new Vector2(x - 0.5f, z + 0.5f), 0.14f, c);
        if (!piso.Contains(new Vector2Int(kv.x, kv.y + 1))) Traco(v, col, tri, ancora, q, new Vector2(x - 0.5f, z + 0.5f), new Vector2(x + 0.5f, z + 0.5f), 0.14f, c);
        if (!piso.Contains(new Vector2Int(kv.x, kv.y - 1))) Traco(v, col, tri, ancora, q, new Vector2(x - 0.5f, z - 0.5f), new Vector2(x + 0.5f, z - 0.5f), 0.14f, c);
      }

      // So o que esta errado vira quadrado colorido.
      foreach (var o in Celulas) {
        // Only cells that need lowering with the hoe, the pickaxe, or that hit rock, water or
        // limits get a tile.
        if (!o.Lida || o.K == OK || o.K < 0 || o.K == PEDRA) continue;
        if (o.K == ENXADA && o.D > 0) continue;
        Color c;
        if (o.K == ENXADA) c = o.D > 0 ? new Color(1f, 0.15f, 0.1f, 0.5f) : new Color(1f, 0.85f, 0.1f, 0.5f);
        else if (o.K == PEDRA) c = new Color(1f, 0.15f, 0.1f, 0.5f);
        else if (o.K == PICARETA) c = new Color(0.65f, 0.2f, 0.9f, 0.55f);
        else if (o.K == ROCHA) c = new Color(0.45f, 0.45f, 0.45f, 0.6f);
        else if (o.K == AGUA) c = new Color(0.2f, 0.85f, 1f, 0.55f);
        else c = new Color(1f, 0.2f, 0.8f, 0.55f);
        // Tiles for cells that would need raising are drawn at the target height; the rest lie on
        // the ground.
        Ladrilho(v, col, tri, ancora, q, o.L, 0.45f, c, o.D > 0 ? ancora.y + o.Base + 0.03f : float.NaN);
      }

      // The mesh object is made once, on the ghost layer that RochaEm skips, and never casts
      // shadows.
      if (contorno == null) {
        contorno = new GameObject("Architect_contorno");
        contorno.layer = LayerMask.NameToLayer("ghost");
        malha = new Mesh();
        // 32-bit indices allow more than 65535 vertices.
        malha.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        contorno.AddComponent<MeshFilter>().sharedMesh = malha;
        var r = contorno.AddComponent<MeshRenderer>();
        r.sharedMaterial = Mat();
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      }
      malha.Clear();
      malha.SetVertices(v);
      malha.SetColors(col);
      malha.SetTriangles(tri, 0);
      malha.RecalculateBounds();
      // An empty mesh hides the object.
      contorno.SetActive(v.Count > 0);
    }

    /// <summary>
    /// Hides the overlay but keeps it and all cached data.
    /// </summary>
    internal static void Esconder() { if (contorno != null) contorno.SetActive(false); }
    /// <summary>
    /// Destroys the overlay and clears every cache, so the next call rebuilds cells, reads the
    /// terrain again and picks a new X.
    /// </summary>
    internal static void Esquecer() {
      if (contorno != null) UnityEngine.Object.Destroy(contorno);
      contorno = null; malha = null; deQuem = null; frameLeitura = -1; leituraPlanta = null;
      temRef = false; TemX = false;
      Celulas.Clear();
    }
    // Lugar novo: o X sera escolhido de novo.
    internal static void NovoLugar() { temRef = false; }
  }
}
