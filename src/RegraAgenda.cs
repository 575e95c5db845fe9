using System;
using UnityEngine;

namespace Architect
{
    internal static class RegraAgenda
    {
        // Teste de eixos separadores entre a caixa girada e a area da tarefa.
        internal static bool Sobrepoe(Bounds caixa, Vector3 ponto, float giro,
            AgendaObra.Tarefa original)
        {
            // Only the XZ plane is tested and heights are ignored. Olx and Olz are summed like the
            // half-widths extnd and meio.
            Quaternion dst = Quaternion.Euler(0f, giro, 0f);
            Vector3 center = ponto + dst * ((caixa.min + caixa.max) * 0.5f);
            Vector3 Xeste = dst * Vector3.right;
            Vector3 Zeste = dst * Vector3.forward;
            Quaternion quarter = Quaternion.Euler(0f, original.Oang, 0f);
            Vector3 X = quarter * Vector3.right;
            Vector3 Z = quarter * Vector3.forward;
            float extnd = (caixa.max.x - caixa.min.x) * 0.5f;
            float meio = (caixa.max.z - caixa.min.z) * 0.5f;
            float dx = center.x - original.Ox;
            float dz = center.z - original.Oz;
            Vector3 eixo;
            foreach (Vector3 candida in new[]
            {
                Xeste, Zeste, X, Z
            })
            {
                eixo = candida;
                float distancia = Math.Abs(dx * eixo.x + dz * eixo.z);
                float separaca = extnd * Math.Abs(Xeste.x * eixo.x + Xeste.z * eixo.z)
                    + meio * Math.Abs(Zeste.x * eixo.x + Zeste.z * eixo.z)
                    + original.Olx * Math.Abs(X.x * eixo.x + X.z * eixo.z)
                    + original.Olz * Math.Abs(Z.x * eixo.x + Z.z * eixo.z);
                // Touching areas count as overlapping; only a gap strictly wider than the
                // projected half-sizes separates them.
                if (distancia > separaca) return false;
            }
            return true;
        }
    }
}
