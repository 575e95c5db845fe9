/*
 * Lazily loads embedded PNG resources named Architect.Icons.<nome>.png into sprites and caches
 * each one in its own static field. A loaded sprite is reused on every later call. A missing
 * resource or an undecodable PNG throws instead of returning null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Architect
{
	static class IconesFerramentas
	{
		static Sprite selecionar, montar, desmontar, copiar, bancada;

		internal static Sprite Selecionar()
		{
			if (selecionar == null) selecionar = Carregar("selecionar");
			return selecionar;
		}
		internal static Sprite Montar()
		{
			if (montar == null) montar = Carregar("montar");
			return montar;
		}
		internal static Sprite Desmontar()
		{
			if (desmontar == null) desmontar = Carregar("desmontar");
			return desmontar;
		}
		internal static Sprite Copiar()
		{
			if (copiar == null) copiar = Carregar("copiar");
			return copiar;
		}
		internal static Sprite Bancada()
		{
			if (bancada == null) bancada = Carregar("bancada-obra");
			return bancada;
		}
		static Sprite Carregar(string nome)
		{
			var caminho = "Architect.Icons." + nome + ".png";
			byte[] bytes;
			using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(caminho))
			{
				if (s == null) throw new InvalidOperationException("Icone incorporado ausente: " + caminho);
				using (var m = new MemoryStream()) { s.CopyTo(m); bytes = m.ToArray(); }
			}
			// The 2x2 size is a placeholder that LoadImage replaces with the PNG's own size.
			var textura = new Texture2D(2, 2, TextureFormat.RGBA32, false);
			textura.name = "Architect_icone_" + nome;
			if (!ImageConversion.LoadImage(textura, bytes, false)) { UnityEngine.Object.Destroy(textura); throw new InvalidOperationException("PNG invalido: " + caminho); }
			textura.filterMode = FilterMode.Bilinear; textura.wrapMode = TextureWrapMode.Clamp;
			// Pivot at the centre, 100 pixels per unit.
			return Sprite.Create(textura, new Rect(0, 0, textura.width, textura.height), new Vector2(0.5f, 0.5f), 100f);
		}
	}
}
