using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Architect
{
    // A roda do mouse ajusta a câmera. Na obra, ela faz outra coisa: mexe o raio da
    // mira. O patch só troca o destino da leitura na hora em que a roda está de fato
    // apontada para a obra. O resto da câmera continua recebendo os valores lidos de
    // seu jeito original; nenhum método da câmera é trocado.
    [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
    internal static class CameraRaioObra
    {
        // Enquanto uma ferramenta usa a roda para ajustar seu raio, ou o seletor está
        // aberto, a câmera não recebe o giro da roda.
        static float RodaCamera()
            => Desmontar.AjustandoRaio || CopiarBlueprint.AjustandoRaio || Seletor.Aberto ? 0f : ZInput.GetMouseScrollWheel();

        /// <summary>
        /// Swaps every call that reads the wheel in UpdateCamera for RodaCamera, keeping the
        /// original instruction's labels and position.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> codigo)
        {
            var original = AccessTools.Method(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel));
            var nosso = AccessTools.Method(typeof(CameraRaioObra), nameof(RodaCamera));
            foreach (var ins in codigo)
            {
                if (ins.Calls(original))
                {
                    // The opcode is forced to Call because RodaCamera is static, even if the
                    // original instruction was different.
                    ins.opcode = OpCodes.Call;
                    ins.operand = nosso;
                }
                yield return ins;
            }
        }
    }
}
