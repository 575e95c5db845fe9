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
            // half-widths meioX and meioZ.
            Quaternion giroItem = Quaternion.Euler(0f, giro, 0f);
            Vector3 center = ponto + giroItem * ((caixa.min + caixa.max) * 0.5f);
            Vector3 eixoXItem = giroItem * Vector3.right;
            Vector3 eixoZItem = giroItem * Vector3.forward;
            Quaternion giroOriginal = Quaternion.Euler(0f, original.Oang, 0f);
            Vector3 X = giroOriginal * Vector3.right;
            Vector3 Z = giroOriginal * Vector3.forward;
            float meioX = (caixa.max.x - caixa.min.x) * 0.5f;
            float meioZ = (caixa.max.z - caixa.min.z) * 0.5f;
            float dx = center.x - original.Ox;
            float dz = center.z - original.Oz;
            Vector3 eixo;
            foreach (Vector3 eixoCandidato in new[]
            {
                eixoXItem, eixoZItem, X, Z
            })
            {
                eixo = eixoCandidato;
                float distancia = Math.Abs(dx * eixo.x + dz * eixo.z);
                float raio = meioX * Math.Abs(eixoXItem.x * eixo.x + eixoXItem.z * eixo.z)
                    + meioZ * Math.Abs(eixoZItem.x * eixo.x + eixoZItem.z * eixo.z)
                    + original.Olx * Math.Abs(X.x * eixo.x + X.z * eixo.z)
                    + original.Olz * Math.Abs(Z.x * eixo.x + Z.z * eixo.z);
                // Touching areas count as overlapping; only a gap strictly wider than the
                // projected half-sizes separates them.
                if (distancia > raio) return false;
            }
            return true;
        }
    }
}
