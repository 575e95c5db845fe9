/*
 * Loads an embedded background image once and draws it three ways: the whole board fitted into a
 * rect, a fixed sub-region used as paper, or a window sized to the screen and centred on a given
 * rect. Pronta loads it lazily and records a single attempt, so after a missing or undecodable
 * resource every drawing call does nothing without retrying.
 */
namespace Architect;

using UnityEngine;

internal static class MesaArquiteturaUI
{
    static Texture2D fundo;
    static bool tentou;

    internal static bool Pronta()
    {
        if (fundo != null) return true;
        if (tentou) return false;
        tentou = true;
        using (var s = typeof(MesaArquiteturaUI).Assembly
            .GetManifestResourceStream("Architect.UI.mesa-arquiteto.png"))
        {
            if (s == null) return false;
            var dados = new byte[s.Length]; int pos = 0;
            while (pos < dados.Length)
            {
                int lidos = s.Read(dados, pos, dados.Length - pos);
                // A short read abandons the load, and since tentou is already set it is never
                // attempted again.
                if (lidos == 0) return false;
                pos += lidos;
            }
            fundo = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!fundo.LoadImage(dados)) { Object.Destroy(fundo); fundo = null; return false; }
            fundo.filterMode = FilterMode.Bilinear;
            // HideAndDontSave keeps the texture out of the hierarchy and from being unloaded with
            // the scene.
            fundo.hideFlags = HideFlags.HideAndDontSave;
        }
        return true;
    }

    internal static bool DesenharMesa(Rect r)
    {
        if (!Pronta()) return false;
        GUI.DrawTexture(r, fundo, ScaleMode.ScaleToFit, true);
        return true;
    }

    internal static void Papel(Rect r)
    {
        if (!Pronta()) return;
        // The UV window is given as fractions of the image's width and height.
        GUI.DrawTextureWithTexCoords(r, fundo, new Rect(0.36f, 0.29f, 0.28f, 0.41f));
    }

    internal static bool Painel(Rect conteudo, bool aberta)
    {
        if (!Pronta()) return false;
        float proporcao = Mathf.Max(1f, Screen.height / 800f);
        float telaLargura = Screen.width / proporcao - 32f;
        float telaAltura = Screen.height / proporcao - 32f;
        // Width is 720 when open and 620 when closed, capped to the screen; height follows the
        // image's aspect ratio. If that is too tall, both shrink together to fit the height.
        float largura = Mathf.Min(aberta ? 720f : 620f, telaLargura);
        float altura = largura * fundo.height / fundo.width;
        if (altura > telaAltura)
        {
            largura *= telaAltura / altura;
            altura = telaAltura;
        }
        Rect janela = new Rect(
            conteudo.center.x - largura / 2f,
            conteudo.center.y - altura / 2f, largura, altura);
        GUI.DrawTexture(janela, fundo, ScaleMode.StretchToFill, true);
        return true;
    }
}
