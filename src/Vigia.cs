using UnityEngine;

namespace Architect
{
    // Enquanto alguma tela do mod esta aberta, pergunta ao servidor. Se ele nao
    // responde, ou entende que o mod nao esta ativo, volta tudo ao normal.
    internal static class Vigia
    {
        private const float Intervalo = 2.0f;
        private const float Prazo = 6.0f;
        private static float proximo;

        private static bool MontarAberto()
        {
            return Obra.Fase != Fase.Desligado && Obra.Fase != Fase.Abrindo;
        }

        private static bool Aberto()
        {
            return MontarAberto() || Desmontar.Ativo || CopiarBlueprint.Ativo;
        }

        internal static void Update()
        {
            // Nothing is checked while no screen of the mod is open, so closed screens cost no
            // pings.
            if (!Aberto()) return;

            // In a local game only a ping is sent and the remote checks are skipped.
            if (Rede.Local)
            {
                Rede.Ping();
                return;
            }

            if (ZNet.instance == null || ZRoutedRpc.instance == null) { Desligar(); return; }

            // Pings go out at most once every two seconds.
            if (UnityEngine.Time.time >= proximo)
            {
                proximo = UnityEngine.Time.time + Intervalo;
                Rede.Ping();
            }

            if (!Rede.Ativo) { Desligar(); return; }
            // A reply older than six seconds counts as no answer, which leaves room for about
            // three missed pings.
            if (UnityEngine.Time.time - Rede.Quando > Prazo) Desligar();
        }

        // So avisa quando havia mesmo algo aberto.
        internal static void Desligar()
        {
            // Read before closing, since closing resets the states that Aberto checks.
            bool era = Aberto();
            Obra.DesligadoPeloServidor();
            Desmontar.DesligadoPeloServidor();
            CopiarBlueprint.Fechar();
            ConfirmacaoVanilla.Fechar();
            if (era) Plugin.Avisar("Você não pode fazer isso");
        }

        // Desliga so a montagem, sem tocar na desmontagem eventualmente em andamento.
        internal static void DesligarMontar()
        {
            if (!MontarAberto()) return;
            Obra.DesligadoPeloServidor();
            Plugin.Avisar("Você não pode fazer isso");
        }

        // Desliga so a desmontagem.
        internal static void DesligarDesmontar()
        {
            if (!Desmontar.Ativo) return;
            Desmontar.DesligadoPeloServidor();
            Plugin.Avisar("Você não pode fazer isso");
        }
    }

    internal static class Compat
    {
        internal const string RecipeGate = "modauthor.recipegate";
    }

    internal enum Fase
    {
        Desligado,
        Abrindo,
        Mirando,
        Fixado,
        Construindo
    }
}
