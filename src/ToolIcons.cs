/*
 * Loads the tool icons from embedded PNG resources on first request and keeps each Sprite in a
 * static field for later calls. Every accessor follows the same pattern and calls Load only while
 * its field compares equal to null, which for Unity objects also holds after the sprite is
 * destroyed.
 */
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Architect
{
    internal static class ToolIcons
    {
        private static Sprite select, assemble, dismantle, copy, bench, makePlan;

        internal static Sprite Plan()
        {
            if (makePlan == null)
                makePlan = Load("atualizar");
            return makePlan;
        }

        internal static Sprite Select()
        {
            if (select == null) select = Load("selecionar");
            return select;
        }

        internal static Sprite Assemble()
        {
            if (assemble == null) assemble = Load("montar");
            return assemble;
        }

        internal static Sprite Dismantle()
        {
            if (dismantle == null) dismantle = Load("desmontar");
            return dismantle;
        }

        internal static Sprite Copy()
        {
            if (copy == null) copy = Load("copiar");
            return copy;
        }

        internal static Sprite Bench()
        {
            if (bench == null) bench = Load("bancada-obra");
            return bench;
        }

        private static Sprite Load(string name)
        {
            // Builds the embedded resource name, such as "montar" giving
            // "Architect.Icons.montar.png".
            var resource = "Architect.Icons." + name + ".png";
            byte[] bytes;
            using (var stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream(resource))
            {
                // A missing resource throws instead of returning null, so the accessors never
                // cache a null sprite.
                if (stream == null) throw new System.InvalidOperationException(
                    "Icone incorporado ausente: " + resource);
                using (var mem = new MemoryStream())
                {
                    stream.CopyTo(mem);
                    bytes = mem.ToArray();
                }
            }
            // The 2×2 size is only a starting size; LoadImage replaces it with the PNG's own
            // dimensions.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
            {
                name = "Architect_icone_" + name
            };
            // On decode failure the texture is destroyed before throwing so it does not remain
            // alive.
            if (!ImageConversion.LoadImage(texture, bytes, false))
            {
                Object.Destroy(texture);
                throw new System.InvalidOperationException("PNG invalido: " + resource);
            }
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            // Uses the whole texture, a centred pivot and 100 pixels per unit.
            return Sprite.Create(texture,
                new Rect(0, 0, texture.width, texture.height),
                new Vector2(0.5f, 0.5f), 100);
        }
    }
}
