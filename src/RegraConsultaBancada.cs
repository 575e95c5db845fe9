/*
 * Three time-window checks on a reply code and its receipt time. Each needs code 1, a non-negative
 * receipt time that is not after agora, and an age under 1.5, 3 or 6 units. Aceita also requires a
 * squared distance below 0.0004, which means a distance under 0.02.
 */
namespace Architect
{
    internal static class RegraConsultaBancada
    {
        internal static bool Aceita(int resposta, float agora, float recebida, float distanciaQuadrada)
        {
            float decorrido = agora - recebida;
            return resposta == 1 && recebida >= 0f && decorrido >= 0f && decorrido < 1.5f && distanciaQuadrada >= 0f && distanciaQuadrada < 0.0004f;
        }

        internal static bool Fantasma(int resposta, float agora, float recebida)
        {
            float decorrido = agora - recebida;
            return resposta == 1 && recebida >= 0f && decorrido >= 0f && decorrido < 3f;
        }

        internal static bool Menu(int resposta, float agora, float recebida)
        {
            float decorrido = agora - recebida;
            return resposta == 1 && recebida >= 0f && decorrido >= 0f && decorrido < 6f;
        }
    }
}
