/*
 * Holds a selection shape's type, rotation and depth, builds a FormaSelecao from them for Anel to
 * draw, changes them from keys, and saves them to a ZDO that Ler reads back.
 */
using UnityEngine;

namespace Architect {
    internal sealed class SelecaoForma {
        private const string Dados = "architect_pedido_forma";

        internal int Tipo;
        internal float Angulo;
        internal float Fundo = 3f;

        /// <summary>
        /// Folga widens size and depth alike.
        /// </summary>
        internal FormaSelecao Forma(Vector3 centro, float tamanho, float folga = 0f)
            => FormaSelecao.Nova(Tipo, centro.x, centro.z, tamanho + folga, Fundo + folga, Angulo);

        internal void Mostrar(Vector3 centro, float tamanho, bool desmonte = false) {
            if (Tipo == 0) { Anel.Mostrar(centro, tamanho, desmonte); return; }
            Anel.Contorno(Forma(centro, tamanho).Contorno(1.2f), centro.y, desmonte);
        }

        // devolve o incremento que sai da variável do chamado.
        internal float Teclas(float passo) {
            if (Input.GetKeyDown(Plugin.TeclaForma.Value)) { Tipo = FormaSelecao.Seguinte(Tipo); Anel.Esconder(); }
            bool f = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            // Shift turns 90 degrees, else 22.5; 0 minus 22.5 wraps to 337.5.
            if (Input.GetKeyDown(Plugin.TeclaGirarEsq.Value)) Angulo = Mathf.Repeat(Angulo - (f ? 90f : 22.5f), 360f);
            if (Input.GetKeyDown(Plugin.TeclaGirarDir.Value)) Angulo = Mathf.Repeat(Angulo + (f ? 90f : 22.5f), 360f);
            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) {
                // Control sends the step to depth, floored at 1, and returns 0 so the caller's
                // value stays.
                Fundo = Mathf.Max(1f, Fundo + passo);
                return 0f;
            }
            return passo;
        }

        internal void Gravar(ZDO z) {
            // Type and depth share one Vector3; z is unused.
            z.Set(Dados, new Vector3(Tipo, Fundo, 0f));
            z.Set(Dados + "_giro", Angulo);
        }

        internal void Ler(ZDO z) {
            Vector3 v = z.GetVec3(Dados, new Vector3(0f, 3f, 0f));
            Tipo = Mathf.RoundToInt(v.x);
            // Type is stored as a float, so it is rounded; 3 or more resets to 0.
            if (Tipo >= 3) Tipo = 0;
            Fundo = v.y;
            Angulo = z.GetFloat(Dados + "_giro");
            Anel.Esconder();
        }
    }
}
