/*
 * Builds a procedural workbench model at runtime and swaps it in for a piece's own renderers.
 * Apply adds a WorkshopBenchVisual to a Piece; its Setup records the piece's renderer and LOD
 * group states, then calls BuildBenchModel.Create. Create runs Materials, which builds the shared
 * materials and meshes on first success, and then assembles the bench from many small scaled
 * parts. The static meshes and materials are shared by every bench, while each bench's skin mesh
 * is owned and destroyed by SkinMesh. If the base material is missing, Create returns null and
 * Setup restores what it changed and removes itself; FurnitureAnnex on the right half forwards
 * hover and interaction to BuildBench.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Architect {
    internal static class BuildBenchModel {
        /// <summary>
        /// Static, so every bench shares them; they are filled by Materials and never released
        /// here.
        /// </summary>
        private static Mesh box, cylinder, rustic, leftLid, rightLid;
        private static Material wood, dark, leather, ironItem, rope;

        /// <summary>
        /// Searches the prefab's renderers, inactive children included, and returns the first
        /// shared material whose name starts with the prefix, or null when the prefab or a match is
        /// absent.
        /// </summary>
        private static Material Find(string prefab, string name) {
            GameObject? item = ZNetScene.instance.GetPrefab(prefab);
            if (item == null) return null;
            foreach (Renderer renderer in item.GetComponentsInChildren<Renderer>(true))
                foreach (Material material in renderer.sharedMaterials)
                    if (material != null && material.name.StartsWith(name)) return material;
            return null;
        }

        /// <summary>
        /// Returns a new copy so the source material is never recolored; the color is only set when
        /// the shader exposes _Color.
        /// </summary>
        private static Material Tint(Material material, Color cor) {
            Material copia = new(material);
            if (copia.HasProperty("_Color")) copia.color = cor;
            return copia;
        }

        // Bloco de madeira talhada: faces com relevo de fibras e marcas de serra.
        private static Mesh CutWood() {
            List<Vector3> vertices = new();
            List<Vector2> uvs = new();
            List<int> triangles = new();
            // Each of the six faces gets its own 17 by 17 grid of 289 vertices, so the mesh has
            // 1734 vertices and 3072 triangles, and faces share no vertices.
            Vector3[] normals = { Vector3.up, Vector3.down, Vector3.right, Vector3.left, Vector3.forward, Vector3.back };
            foreach (Vector3 normal in normals) {
                // Picks an in-plane axis that is not parallel to the normal: x faces use forward,
                // the others use right, and v completes the basis.
                Vector3 u = Mathf.Abs(normal.x) > .5f ? Vector3.forward : Vector3.right;
                Vector3 v = Vector3.Cross(normal, u);
                int start = vertices.Count;
                for (int row = 0; row <= 16; row++) for (int col = 0; col <= 16; col++) {
                    float along = col / 16f, across = row / 16f;
                    // side is zero along every border of the grid and 1 at its center, so relief
                    // fades out at the edges and neighbouring faces meet on the cube's edges.
                    float side = Mathf.Sin(along * Mathf.PI) * Mathf.Sin(across * Mathf.PI);
                    float vent = Mathf.Pow(Mathf.Sin(across * 47f + Mathf.Sin(along * 9f) * .7f), 6f);
                    float broca = Mathf.Sin(along * 39f + across * 13f) * Mathf.Sin(across * 21f);
                    float relief = side * (-.09f * vent + .025f * broca);
                    Vector3 point = normal * (.5f + relief) + u * (along - .5f) + v * (across - .5f);
                    // The wobble depends only on position, so an edge vertex duplicated on two
                    // faces moves by the same amount and the seam stays closed.
                    point += new Vector3(
                        Mathf.Sin(point.y * 13f + point.z * 19f) * .013f,
                        Mathf.Sin(point.x * 21f + point.z * 17f) * .025f,
                        Mathf.Sin(point.x * 17f + point.y * 11f) * .018f);
                    vertices.Add(point);
                    // u is stretched by 1.6, so the texture repeats more along a face than across
                    // it.
                    uvs.Add(new Vector2(along * 1.6f, across));
                }
                for (int row = 0; row < 16; row++) for (int col = 0; col < 16; col++) {
                    // Rows have 17 vertices, so b is the vertex one row above a; each grid cell
                    // becomes two triangles.
                    int a = start + row * 17 + col, b = a + 17;
                    triangles.Add(a); triangles.Add(a + 1); triangles.Add(b);
                    triangles.Add(a + 1); triangles.Add(b + 1); triangles.Add(b);
                }
            }
            Mesh mesh = new() { name = "Architect_MadeiraTalhada" };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            // Because faces share no vertices, the recalculated normals stay creased along the
            // cube's edges.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            return mesh;
        }

        // Textura mais rustica para a madeira.
        private static Texture2D RusticWoodTexture() {
            // Row-major buffer indexed y*256+x, the order SetPixels reads.
            Color[] pixels = new Color[256 * 256];
            for (int y = 0; y < 256; y++) {
                for (int x = 0; x < 256; x++) {
                    float u = x / 256f;
                    float v = y / 256f;
                    // drift is low-frequency noise that shifts the phase of the fibre and ridge
                    // patterns, bending the grain.
                    float drift = Mathf.PerlinNoise(u * 3.0f, v * 5.0f);
                    float fibre = Mathf.PerlinNoise(u * 6.0f, v * 95.0f + drift * 3.0f);
                    float knot = Mathf.PerlinNoise(u * 14.0f, v * 18.0f);
                    float ridge = Mathf.Pow(Mathf.Abs(Mathf.Sin(v * 150.0f + drift * 9.0f)), 18.0f);
                    // Floor(v*18) shifts the noise by .73 per band, so the pattern jumps every
                    // 1/18 of the height, about 14 pixels.
                    float break45 = Mathf.PerlinNoise(u * 27.0f + Mathf.Floor(v * 18.0f) * .73f, v * 18.0f);
                    // Clamped to 0..1: 0 gives the dark brown and 1 the light one, while ridge
                    // lowers blend to draw thin dark lines.
                    float blend = Mathf.Clamp01(.24f + fibre * .25f + knot * .15f + break45 * .43f - ridge * .16f);
                    pixels[y * 256 + x] = Color.Lerp(new Color(.16f, .09f, .045f), new Color(.64f, .45f, .26f), blend);
                }
            }
            Texture2D texture = new(256, 256, TextureFormat.RGBA32, true) { name = "Architect_MadeiraRustica", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear };
            texture.SetPixels(pixels);
            // Uploads the pixels and regenerates the mip levels of the mipmapped texture made
            // above.
            texture.Apply(true);
            return texture;
        }

        // Tampo de tabua: superficie desgastada e perfil irregular.
        private static Mesh IrregularTop(float phase) {
            // Works on a copy so rustic is never edited; rustic must already exist, which
            // Materials ensures by calling CutWood first.
            Mesh mesh = Object.Instantiate(rustic);
            mesh.name = "Architect_TampoIrregular_" + phase;
            Vector3[] vertices = mesh.vertices;
            for (int i = 0; i < vertices.Length; i++) {
                Vector3 point = vertices[i];
                // face is about 0 on the bottom face and 1 on the top, so the bottom stays near
                // flat and the top takes the full displacement.
                float face = Mathf.Clamp01(point.y + .5f);
                float semMemoria = Mathf.Sin(point.x * 8f + phase) * Mathf.Cos(point.z * 5f - phase);
                float depressao = Mathf.Exp(-((point.x - .14f) * (point.x - .14f) * 28f + (point.z + .12f) * (point.z + .12f) * 20f));
                float desgaste = 0f;
                // Eleven elliptical wear patches, radii .13 in x and .095 in z, placed by phase; a
                // vertex at a patch center sinks .12 for each patch covering it.
                for (int mark = 0; mark < 11; mark++) {
                    float centerX = Mathf.Sin(mark * 7.31f + phase) * .42f;
                    float centerZ = Mathf.Cos(mark * 4.73f + phase) * .40f;
                    float offsetX = (point.x - centerX) / .13f;
                    float offsetZ = (point.z - centerZ) / .095f;
                    desgaste += Mathf.Max(0, 1 - offsetX * offsetX - offsetZ * offsetZ) * .12f;
                }
                // depressao is a Gaussian dip centred near x .14, z -.12, up to .20 deep, and the
                // constant .025 lowers the whole top.
                point.y += face * (.11f * semMemoria - .20f * depressao - .025f - desgaste);
                // borda is (2|z|)^6: 1 at z = ±0.5 but about .016 at z = ±0.25, so only the long
                // edges are pulled in, most where lasca peaks near x = -.25 + phase*.04.
                float borda = Mathf.Pow(Mathf.Clamp01(Mathf.Abs(point.z) * 2f), 6f);
                float lasca = Mathf.Exp(-Mathf.Pow((point.x + .25f - phase * .04f) * 20f, 2f));
                // Sign makes the pull point toward the center on both long edges.
                point.z -= Mathf.Sign(point.z) * borda * (.025f + .025f * Mathf.Sin(point.x * 11f + phase) + .045f * lasca);
                point.x += .014f * Mathf.Sin(point.z * 9f + phase) * Mathf.Clamp01(Mathf.Abs(point.x) * 2f);
                vertices[i] = point;
            }
            // Unwelding turns 3072 triangles into 9216 vertices, within 16-bit indices, and UVs
            // are copied per corner so the mapping is unchanged.
            int[] sourceTriangles = mesh.triangles;
            Vector2[] sourceUv = mesh.uv;
            Vector3[] pieceVertices = new Vector3[sourceTriangles.Length];
            Vector2[] pieceUv = new Vector2[sourceTriangles.Length];
            int[] pieceTriangles = new int[sourceTriangles.Length];
            for (int t = 0; t < sourceTriangles.Length; t++) {
                pieceVertices[t] = vertices[sourceTriangles[t]];
                pieceUv[t] = sourceUv[sourceTriangles[t]];
                pieceTriangles[t] = t;
            }
            // Vertices separados por triangulo para as quinas ficarem marcadas.
            mesh.Clear();
            mesh.vertices = pieceVertices;
            mesh.uv = pieceUv;
            mesh.triangles = pieceTriangles;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            return mesh;
        }

        /// <summary>
        /// Returns at once after a successful first run; if the wood_beam prefab or its material is
        /// missing, wood stays null, Create reports failure, and a later call tries again.
        /// </summary>
        private static void Materials() {
            if (wood != null) return;
            Material? beam = Find("wood_beam", "woodwall");
            if (beam == null) return;
            // Every other material is a tinted copy of wood, or of the rug material for leather,
            // so dark, ironItem and rope differ from wood only by color.
            wood = new Material(beam);
            wood.mainTexture = RusticWoodTexture();
            wood.mainTextureScale = Vector2.one;
            wood.mainTextureOffset = Vector2.zero;
            // A white base color leaves the generated texture unmodified for wood.
            if (wood.HasProperty("_Color")) wood.color = Color.white;
            dark = Tint(wood, new Color(.75f, .65f, .54f));
            // A pele conta sua historia: marrom quente de couro de veado, nao o
            // ocre do tapete do vanilla.
            leather = Tint(Find("rug_deer", "deerhide_rug") ?? wood,
                new Color(.70f, .48f, .33f));
            ironItem = Tint(wood, new Color(.26f, .27f, .27f));
            rope = Tint(wood, new Color(1.0f, .88f, .65f));
            // Temporary primitives supply the built-in cube and cylinder meshes, and the shared
            // mesh stays usable after the object is destroyed.
            GameObject cubo = GameObject.CreatePrimitive(PrimitiveType.Cube);
            box = cubo.GetComponent<MeshFilter>().sharedMesh; Object.Destroy(cubo);
            // Order matters: IrregularTop clones rustic, so CutWood must run before the lids;
            // phases .7 and 2.1 make the left and right tops differ.
            rustic = CutWood();
            leftLid = IrregularTop(.7f); rightLid = IrregularTop(2.1f);
            GameObject cilindro = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            cylinder = cilindro.GetComponent<MeshFilter>().sharedMesh; Object.Destroy(cilindro);
        }

        /// <summary>
        /// Empty pivot on the parent's layer; SetParent with false keeps pos and rot as local
        /// values.
        /// </summary>
        private static Transform Group(Transform parent, string name, Vector3 pos, Vector3 rot) {
            GameObject go = new(name) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos; go.transform.localRotation = Quaternion.Euler(rot);
            return go.transform;
        }

        // Peca solida com malha propria.
        private static void P(Transform parent, string name, Vector3 pos, Vector3 sz, Vector3 rot, Material mat, bool round = false) {
            // Meshes are unit-sized and sized through localScale, so sz is the part's size; the
            // built-in cylinder is two units tall, so a round part is 2*sz.y long, e.g. .52 for
            // the mallet handle.
            GameObject go = new(name) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos; go.transform.localRotation = Quaternion.Euler(rot); go.transform.localScale = sz;
            // Tampos usam a malha irregular; pecas de madeira usam a malha talhada.
            go.AddComponent<MeshFilter>().sharedMesh = name == "Prancha_lavrada"
                ? (pos.x < 0 ? leftLid : rightLid)
                : (round ? cylinder : (mat == wood || mat == dark) ? rustic : box);
            // Parts tinted ironItem, leather or rope fall through to the plain cube, and a
            // Prancha_lavrada at x of 0 or more takes rightLid.
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        }

        // Superficie de colisao sobre o tampo; a metade da mobilia recebe a interacao.
        private static void Aim(Transform parent, Vector3 pos, Vector3 sz, bool furniture) {
            // Collider only, with no renderer; the name tells the halves apart and only the
            // furniture half gets FurnitureAnnex.
            GameObject go = new(furniture ? "Architect_AnexoMobilia" : "Architect_Planejamento") { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.AddComponent<BoxCollider>().size = sz;
            if (furniture) go.AddComponent<FurnitureAnnex>();
        }

        // Pele de couro curvada sobre a borda da bancada.
        private static void Skin(Transform parent) {
            // The .75 offset puts the skin on the right half; the grid's x runs from -.66 to .66,
            // about .09 to 1.41 in bench space.
            Transform rug = Group(parent, "Pele_curtida", new Vector3(0.75f, 0, 0), Vector3.zero);
	        const int columns = 6, rows = 4;
	        // Four rows of six vertices indexed c + r*6: row 0 lies on the top at z about .42, row
	        // 1 at the front edge, row 2 just over it, row 3 hangs down to y about .61; the
	        // literal 6, 12 and 18 equal r*columns.
	        Vector3[] vertices = new Vector3[columns * rows];
	        Vector2[] uvs = new Vector2[vertices.Length];
	        // Three row gaps by five column gaps, two triangles each, gives 90 indices.
	        int[] triangles = new int[(rows - 1) * (columns - 1) * 6];
	        for (int c = 0; c < columns; c++) {
	            float x = -0.66f + c * 0.264f;
	            vertices[c] = new Vector3(x, 0.948f, 0.420f + Mathf.Sin(c * 2f) * 0.025f);
	            vertices[c + 6] = new Vector3(x, 0.948f, -0.49f);
	            vertices[c + 12] = new Vector3(x, 0.90f, -0.548f);
	            vertices[c + 18] = new Vector3(x, 0.61f + Mathf.Cos(c * 1.8f) * 0.075f, -0.57f + Mathf.Sin(c * 2f) * 0.018f);
	            // u runs 0..1 across the columns and v runs from 1 at the top row to 0 at the
	            // hanging row.
	            for (int r = 0; r < rows; r++) uvs[c + r * columns] = new Vector2(c / (float)(columns - 1), 1 - r / (float)(rows - 1));
	        }
	        for (int r = 0; r < rows - 1; r++) {
	            for (int c = 0; c < columns - 1; c++) {
	                int a = r * columns + c, tri = (r * (columns - 1) + c) * 6;
	                triangles[tri] = a; triangles[tri + 1] = a + 1; triangles[tri + 2] = a + columns;
	                triangles[tri + 3] = a + 1; triangles[tri + 4] = a + columns + 1; triangles[tri + 5] = a + columns;
	            }
	        }
	        // This mesh is made per bench, so SkinMesh takes ownership and destroys it with the
	        // object.
	        Mesh skinMesh = new() { name = "Architect_Pele", vertices = vertices, uv = uvs, triangles = triangles };
	        skinMesh.RecalculateNormals();
	        rug.gameObject.AddComponent<MeshFilter>().sharedMesh = skinMesh;
	        rug.gameObject.AddComponent<MeshRenderer>().sharedMaterial = leather;
	        rug.gameObject.AddComponent<SkinMesh>().Mesh = skinMesh;
        }

        /// <summary>
        /// Returns the model's root, or null when the wood material could not be built; every part
        /// reads the static meshes and materials, so Materials runs first.
        /// </summary>
        public static GameObject? Create(Transform parent) {
            Materials();
            if (wood == null) return null;
	        Transform world = Group(parent, "Architect_MesaOficina", Vector3.zero, Vector3.zero);
            // side -1 and 1 mirror the halves; each gets a top board, two corner legs, a side rail
            // and a collider.
            foreach (int side in new[] { -1, 1 }) {
                // Boards 1.48 wide centred at ±.753 leave a .026 gap along the center line.
                P(world, "Prancha_lavrada", new Vector3(side * 0.753f, 0.835f, 0), new Vector3(1.48f, .20f, 1.06f), Vector3.zero, dark);
                foreach (int depth in new[] { -1, 1 }) {
                    // Each leg is a pivot tilted by depth*8 about x and -side*9 about z; its beam
                    // and peg are placed relative to that pivot.
                    Transform leg = Group(world, "Perna", new Vector3(side * 1.20f, 0.420f, depth * 0.360f), new Vector3(depth * 8f, 0, -side * 9f));
	                P(leg, "Viga", Vector3.zero, new Vector3(0.19f, 0.840f, 0.20f), Vector3.zero, dark);
	                P(leg, "Cavilha", new Vector3(0, 0.23f, depth * .106f), new Vector3(.065f, .06f, .04f), Vector3.zero, wood);
                }
                P(world, "Travessa_lateral", new Vector3(side * 1.19f, .340f, 0), new Vector3(.12f, .12f, .79f), Vector3.zero, dark);
                // Only side 1 passes true, so the right half is the interaction annex; the box
                // spans y .81 to 1.15 over the top.
                Aim(world, new Vector3(side * 0.75f, 0.980f, -0.012f), new Vector3(1.49f, .34f, 1.12f), side > 0);
            }
            P(world, "Travessa_fundo", new Vector3(0, 0.320f, .340f), new Vector3(2.48f, .13f, .14f), Vector3.zero, dark);
            // Amostra de encaixe: montante, viga, espiga e furo.
            Transform joint = Group(world, "Amostra_de_encaixe", new Vector3(-0.66f, .94f, .30f), Vector3.zero);
            P(joint, "Montante", new Vector3(.39f, .19f, 0), new Vector3(.16f, .38f, .16f), Vector3.zero, dark);
            P(joint, "Viga", new Vector3(.07f, .24f, 0), new Vector3(.50f, .16f, .16f), Vector3.zero, wood);
            P(joint, "Espiga", new Vector3(-.24f, .24f, 0), new Vector3(.14f, .085f, .085f), Vector3.zero, wood);
            P(joint, "Furo_lateral", new Vector3(-.57f, .08f, -.077f), new Vector3(.32f, .16f, .056f), Vector3.zero, dark);
            foreach (int face in new[] { -1, 1 }) {
                P(joint, "Face_do_furo", new Vector3(-.57f, .08f + face * .06f, 0), new Vector3(.32f, .04f, .13f), Vector3.zero, wood);
                P(joint, "Borda_do_furo", new Vector3(-.57f + face * .125f, .08f, 0), new Vector3(.07f, .08f, .13f), Vector3.zero, wood);
            }
            // Ferramentas sobre o tampo.
            Transform mallet = Group(world, "Malho", new Vector3(-1.19f, .995f, -.22f), new Vector3(0, -30, 0));
	        P(mallet, "Head", new Vector3(0, .027f, .12f), new Vector3(.21f, .17f, .12f), Vector3.zero, dark);
	        P(mallet, "Cabo", Vector3.zero, new Vector3(.048f, .26f, .048f), new Vector3(90, 0, 0), wood, true);
            Transform axe = Group(world, "Machado", new Vector3(-0.65f, 1.01f, -.14f), new Vector3(0, -58, 0));
	        P(axe, "Cabo", Vector3.zero, new Vector3(.043f, .27f, .043f), new Vector3(90, 0, 0), wood, true);
	        P(axe, "Blade", new Vector3(-0.062f, 0, .20f), new Vector3(.16f, .040f, .12f), new Vector3(0, 18, 0), ironItem);
            // Three loose pegs .075 apart, each turned 8 degrees more about z.
            for (int i = 0; i < 3; i++) P(world, "Cavilha_solta", new Vector3(-.35f + i * .075f, .954f, -.36f), new Vector3(.022f, .054f, .022f), new Vector3(90, 0, i * 8), wood, true);
            Skin(world);
            // Painel de couro costurado, com faca e sovela ao lado.
            Transform panel = Group(world, "Painel_costurado", new Vector3(0.940f, 0.960f, .20f), new Vector3(0, 9, 0));
	        P(panel, "Couro", Vector3.zero, new Vector3(.480f, .022f, .32f), Vector3.zero, leather);
	        // Eight stitches .056 apart, from x -.20 to .192 on the panel.
	        for (int i = 0; i < 8; i++) P(panel, "Ponto", new Vector3(-.20f + i * .056f, .015f, -.14f), new Vector3(.011f, .009f, .031f), new Vector3(0, 25, 0), rope);
	        for (int i = 0; i < 2; i++) P(world, "Tira_de_couro", new Vector3(.27f + i * .130f, .962f, -.07f), new Vector3(.07f, .026f, .55f), new Vector3(0, -10 + i * 5, 0), leather);
            Transform awl = Group(world, "Sovela", new Vector3(0.820f, 0.973f, -.240f), new Vector3(0, -40, 0));
	        P(awl, "Cabo", new Vector3(0, 0, .055f), new Vector3(.052f, .05f, .052f), new Vector3(90, 0, 0), wood, true);
            P(awl, "Ponta", new Vector3(0, 0, -.048f), new Vector3(.013f, .054f, .013f), new Vector3(90, 0, 0), ironItem, true);
            Transform knife = Group(world, "Faca_de_couro", new Vector3(1.190f, 0.973f, -.240f), new Vector3(0, -54, 0));
	        P(knife, "Cabo", new Vector3(0, 0, .065f), new Vector3(.040f, .031f, .11f), Vector3.zero, dark);
	        P(knife, "Blade", new Vector3(0, 0, -.05f), new Vector3(.038f, .012f, .12f), Vector3.zero, ironItem);
            // Enxada do jogo apoiada na lateral da bancada.
            SupportHoe(world);
            return world.gameObject;
        }

        private static void SupportHoe(Transform workbench) {
            // No hoe is added when ObjectDB is not ready or has no Hoe item.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hoe") : null;
            if (prefab == null) return;
            // The attach child, when present, is the space the copies are expressed in; otherwise
            // the prefab root is.
            Transform source = prefab.transform.Find("attach") ?? prefab.transform;
            GameObject root = new("Enxada_apoiada") { layer = workbench.gameObject.layer };
            root.transform.SetParent(workbench, false);
            // any stays true until the first corner is seen; that corner seeds bounds so the empty
            // default box at the origin isn't included.
            Bounds bounds = new(); bool any = true; int parts = 0;
            foreach (MeshRenderer mesh in source.GetComponentsInChildren<MeshRenderer>(true)) {
                MeshFilter filter = mesh.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null) continue;
                // Maps the mesh's space into source space; its translation, rotation and scale go
                // onto a new child, reproducing the layout without instantiating the prefab.
                Matrix4x4 local = source.worldToLocalMatrix * mesh.transform.localToWorldMatrix;
                GameObject copy = new(mesh.name); copy.layer = root.layer; copy.transform.SetParent(root.transform, false);
                copy.transform.localPosition = local.GetColumn(3); copy.transform.localRotation = local.rotation; copy.transform.localScale = local.lossyScale;
                copy.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh; copy.AddComponent<MeshRenderer>().sharedMaterials = mesh.sharedMaterials;
                Bounds b = filter.sharedMesh.bounds;
                // Transforms all eight corners of each mesh's bounds into source space, growing
                // one box around every copied part.
                for (int i = 0; i < 8; i++) {
                    Vector3 e = b.extents, p = local.MultiplyPoint3x4(b.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
                    if (any) { bounds = new Bounds(p, Vector3.zero); any = false; } else bounds.Encapsulate(p);
                }
                parts++;
            }
            // No renderable parts were found, so the empty root is removed.
            if (parts == 0) { Object.Destroy(root); return; }
            // Turns the longest axis onto y: z longest gives -90 about x, otherwise x longer than
            // y gives 90 about z, else no turn.
            Quaternion gripNormalization = bounds.size.z > bounds.size.y && bounds.size.z > bounds.size.x ? Quaternion.Euler(-90f, 0f, 0f) : bounds.size.x > bounds.size.y ? Quaternion.Euler(0f, 0f, 90f) : Quaternion.identity;
            // Scales the longest side to 1.48 units, e.g. a 0.74 long hoe gets scale 2; the .01
            // floor avoids dividing by zero.
            float scale = 1.48f / Mathf.Max(.01f, Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z)));
            // Shifting children by -center puts the box center at the root's origin, so rotation
            // and scale pivot about the hoe's middle.
            foreach (Transform child in root.transform) child.localPosition -= bounds.center;
            root.transform.localScale = Vector3.one * scale;
            root.transform.localRotation = Quaternion.Euler(0f, 25f, -18f) * gripNormalization;
            // Final pose beside the left legs: 25 degrees about y and -18 about z, applied after
            // the normalization.
            root.transform.localPosition = new Vector3(-1.48f, .760f, -.40f);
        }

        /// <summary>
        /// Ignores null, lets the CraftingStation work without a roof, and adds the visual only
        /// once, so repeated calls don't stack models.
        /// </summary>
        internal static void Apply(Piece p) {
            if (p == null) return;
            CraftingStation station = p.GetComponent<CraftingStation>();
            if (station != null) station.m_craftRequireRoof = false;
            if (p.GetComponent<WorkshopBenchVisual>() != null) return;
            WorkshopBenchVisual visual = p.gameObject.AddComponent<WorkshopBenchVisual>(); visual.Setup(p);
        }
    }

    /// <summary>
    /// Owns a mesh built in code and destroys it with the component, since such meshes aren't freed
    /// with their GameObject.
    /// </summary>
    internal sealed class SkinMesh : MonoBehaviour {
        internal Mesh Mesh;
        private void OnDestroy() { if (Mesh != null) Object.Destroy(Mesh); }
    }

    internal sealed class FurnitureAnnex : MonoBehaviour, Hoverable, Interactable {
        /// <summary>
        /// Looked up on every access from the nearest Piece among the parents.
        /// </summary>
        private Piece Workbench => GetComponentInParent<Piece>();
        public string GetHoverText() => Localization.instance.Localize(Architect.Text.T(BuildBench.Text(Workbench)));
        public string GetHoverName() => Architect.Text.T("Construction bench");
        public float GetHoverOffset() => 0f;
        public bool Interact(Humanoid user, bool hold, bool alt) {
            // Only the local player's tap counts; holds, null or other users return false and
            // nothing happens.
            if (hold || user == null || user != Player.m_localPlayer) return false;
            BuildBench.Interact(Workbench); return true;
        }
        /// <summary>
        /// Items can't be used on the annex.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }

    internal sealed class WorkshopBenchVisual : MonoBehaviour {
        /// <summary>
        /// Enabled flags saved by index so OnDestroy can restore exactly what Setup changed.
        /// </summary>
        private Renderer[]? originals;
        private bool[]? states;
        private LODGroup[]? lods; private bool[]? lodStates;
        private GameObject? root;

        internal void Setup(Piece p) {
            // Captured before Create runs, so the new model's own renderers are not in this list
            // and stay visible.
            originals = p.GetComponentsInChildren<MeshRenderer>(true);
            states = new bool[originals.Length];
            for (int i = 0; i < originals.Length; i++) states[i] = originals[i].enabled;
            lods = p.GetComponentsInChildren<LODGroup>(true);
            lodStates = new bool[lods.Length];
            // LOD groups are switched off first, with their prior states kept in lodStates.
            for (int i = 0; i < lods.Length; i++) { lodStates[i] = lods[i].enabled; lods[i].enabled = false; }
            root = BuildBenchModel.Create(p.transform);
            // On failure the originals are not yet hidden, so only LOD groups need restoring;
            // Destroy(this) then runs OnDestroy, which reapplies the same saved states.
            if (root == null) {
                for (int i = 0; i < lods.Length; i++) lods[i].enabled = lodStates[i];
                Destroy(this); return;
            }
            foreach (Renderer renderer in originals) renderer.enabled = false;
            // Renames the piece and clears its description once the model is in place.
            p.m_name = "Construction bench";
            p.m_description = "";
        }

        /// <summary>
        /// Undoes Setup: removes the model and restores the saved flags, skipping renderers or LOD
        /// groups already destroyed.
        /// </summary>
        private void OnDestroy() {
            if (root != null) Destroy(root);
            if (originals != null) {
                for (int i = 0; i < originals.Length; i++) if (originals[i] != null) originals[i].enabled = states![i];
            }
            if (lods != null) for (int i = 0; i < lods.Length; i++) if (lods[i] != null) lods[i].enabled = lodStates![i];
        }
    }

    /// <summary>
    /// Thin forwarders to PiecesOnTerrain, adding no logic of their own.
    /// </summary>
    internal static class NatureSupported {
        internal static Dictionary<Vector2Int, float> Fixed(Dictionary<Vector2Int, float> heights) => PiecesOnTerrain.Read(heights);
        internal static List<HashSet<Vector2Int>> Islands(IEnumerable<Vector2Int> vertices) => PiecesOnTerrain.IslandsNature(vertices);
    }
}
