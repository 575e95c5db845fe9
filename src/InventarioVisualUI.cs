/*
 * Draws IMGUI panels, dividers and buttons with sprites borrowed from the game's InventoryGui, so
 * custom windows match the inventory look. Preparar finds the source Image components by hierarchy
 * path and caches them until InventoryGui.instance changes. Imagem renders a sprite either
 * stretched or as a 9-slice, and the public methods combine it with tints and a drop shadow.
 */
using HarmonyLib;
using UnityEngine;

namespace Architect
{
	static class InventarioVisualUI
	{
		static InventoryGui gui; static UnityEngine.UI.Image painel, botao, tranca, rebaixo;
		static UnityEngine.UI.Image Imagem(string path) { var t = gui.transform.Find(path); return t == null ? null : t.GetComponent<UnityEngine.UI.Image>(); }
		/// <summary>
		/// The panel falls back from the crafting background to the player background; only the
		/// panel is required for success.
		/// </summary>
		static bool Preparar()
		{
			if (gui == InventoryGui.instance && painel != null) return true;
			gui = InventoryGui.instance; if (gui == null) return false;
			painel = Imagem("root/Crafting/Bkg") ?? Imagem("root/Player/Bkg"); rebaixo = Imagem("root/Player/sunken");
			botao = Imagem("root/Player/Container/TakeAll"); tranca = Imagem("root/Crafting/BraidLineHorisontalMedium"); return painel != null;
		}
		internal static string Referencias() { Preparar(); return "painel=" + Nome(painel) + "; rebaixo=" + Nome(rebaixo) + "; botao=" + Nome(botao) + "; tranca=" + Nome(tranca); }
		static string Nome(UnityEngine.UI.Image i) { return i != null && i.sprite != null ? i.sprite.name + " (" + i.type + ")" : "indisponivel"; }
		/// <summary>
		/// Draws a sprite the way a UI Image would, restoring GUI.color afterwards; opacidadeCentro
		/// scales the alpha of the middle cell only.
		/// </summary>
		static void Imagem(Rect r, UnityEngine.UI.Image image, Color tint, float opacidadeCentro = 1f)
		{
			if (image == null || image.sprite == null) return;
			var sprite = image.sprite; var recorte = sprite.textureRect; var tex = sprite.texture;
			var color = GUI.color; GUI.color = color * image.color * tint;
			if (image.type == UnityEngine.UI.Image.Type.Sliced && sprite.border.sqrMagnitude > 0f)
			{
				var b = sprite.border;
				float multiplicador = Mathf.Max(0.01f, image.pixelsPerUnitMultiplier);
				// Borders are scaled by 100 / pixels-per-unit / multiplier.
				float escala = 100f / Mathf.Max(1f, sprite.pixelsPerUnit) / multiplicador;
				float esquerda = b.x * escala, direita = b.z * escala, embaixo = b.w * escala, acima = b.y * escala;
				// Corners shrink when the rect is narrower than both borders: borders 20 + 20 in a
				// 30-wide rect give 0.75, so 15 px corners and a zero-width centre that is
				// skipped.
				float proporcao = Mathf.Min(1f, r.width / Mathf.Max(1f, esquerda + direita));
				float vertical = Mathf.Min(1f, r.height / Mathf.Max(1f, embaixo + acima));
				float[] x = { r.x, r.x + esquerda * proporcao, r.xMax - direita * proporcao, r.xMax };
				float[] y = { r.y, r.y + embaixo * vertical, r.yMax - acima * vertical, r.yMax };
				float[] tx = { recorte.x, recorte.x + b.x, recorte.xMax - b.z, recorte.xMax };
				// Texture y runs bottom-up while GUI y runs top-down, so the rows are listed from
				// the top of the sprite rect downward.
				float[] ty = { recorte.yMax, recorte.yMax - b.w, recorte.y + b.y, recorte.y };
				for (int yy = 0; yy < 3; yy++) for (int xx = 0; xx < 3; xx++)
				{
					if (!image.fillCenter && xx == 1 && yy == 1) continue;
					var d = new Rect(x[xx], y[yy], Mathf.Max(0f, x[xx + 1] - x[xx]), Mathf.Max(0f, y[yy + 1] - y[yy]));
					var cor = color * image.color * tint; if (xx == 1 && yy == 1) cor.a *= opacidadeCentro;
					GUI.color = cor;
					if (d.width > 0f && d.height > 0f) GUI.DrawTextureWithTexCoords(d, tex, new Rect(tx[xx] / tex.width, ty[yy + 1] / tex.height, (tx[xx + 1] - tx[xx]) / tex.width, (ty[yy] - ty[yy + 1]) / tex.height));
				}
			}
			else GUI.DrawTextureWithTexCoords(r, tex, new Rect(recorte.x / tex.width, recorte.y / tex.height, recorte.width / tex.width, recorte.height / tex.height));
			GUI.color = color;
		}
		/// <summary>
		/// Draws a half-transparent black copy offset by (5, 7) as a shadow, then the panel; false
		/// tells the caller the game GUI is unavailable.
		/// </summary>
		internal static bool Painel(Rect r) { if (!Preparar()) return false; Imagem(new Rect(r.x + 5f, r.y + 7f, r.width, r.height), painel, new Color(0f, 0f, 0f, .5f)); Imagem(r, painel, Color.white); return true; }
		internal static void Tranca(Rect r) { if (Preparar() && tranca != null) Imagem(r, tranca, Color.white); }
		internal static bool Botao(Rect r, string text, GUIStyle estilo)
		{
			Preparar(); var image = botao ?? rebaixo; bool hover = r.Contains(Event.current.mousePosition);
			if (image != null)
			{
				// Brighter on hover, greyed when disabled; the centre cell is mostly transparent
				// so the label stays readable.
				Imagem(r, image, GUI.enabled ? (hover ? new Color(1.12f, 1.12f, 1.12f, 1f) : Color.white) : new Color(.65f, .65f, .65f, .8f), GUI.enabled ? (hover ? .38f : .24f) : .16f);
				// The copied style has its backgrounds cleared so only the sprite shows behind the
				// text, leaving the caller's style untouched.
				var copia = new GUIStyle(estilo); var commonNormal = copia.normal; var commonHover = copia.hover; var commonActive = copia.active; var commonFocused = copia.focused; Texture2D emTexture=null; commonFocused.background = null; commonNormal.background = commonHover.background = commonActive.background = emTexture;
				return GUI.Button(r, text, copia);
			}
			return GUI.Button(r, text, estilo);
		}
	}
}
