/*
 * Runs an admin-only tool that resets natural terrain inside a circle. Each frame, Update aims a
 * ring at the terrain under the camera and lets the wheel resize it. A click opens a confirmation
 * dialog, and confirming starts a coroutine. That coroutine refreshes network permission, claims
 * exclusive access to a captured reset plan, asks Gate for authorization and only then applies the
 * reset. Update and the coroutine share the static flags, and Fechar bumps versaoReset so older
 * dialog callbacks do nothing.
 */
using System;
using System.Collections;
using BepInEx.Configuration;
using UnityEngine;
namespace Architect;

internal static class ResetTerrenoAdmin
{
    /// <summary>
    /// ativo marks the aiming mode as open, trabalhando marks a running reset coroutine, and
    /// cancelar asks that coroutine to stop at its next Interrompido check.
    /// </summary>
    static bool ativo, trabalhando, cancelar;
    static Vector3 centro;
    static float abriu, proximoAviso, raio = 3f;
    static int versaoReset;
    internal static bool Ocupada => trabalhando;
    internal static void Fechar()
    {
        // Changing the version makes any confirmation callback captured earlier return without
        // starting work.
        versaoReset++;
        // The coroutine is not stopped here; Executar only notices cancelar after each of its
        // waits.
        if (trabalhando) cancelar = true;
        if (ativo) Anel.Esconder();
        ativo = false;
    }
    static bool Interrompido() => cancelar || Player.m_localPlayer == null || Player.m_localPlayer.IsDead();
    /// <summary>
    /// A reset may not start while any build, dismantle, update, comfort, repair or transit work is
    /// busy, or while another reset choice is pending.
    /// </summary>
    static bool OutraOperacao() => Obra.OcupadaSemReset || Obra.Fase != Fase.Parado || Desmontar.Ativo || Desmontar.Ocupada ||
        AtualizacaoObra.Ocupada || ConfortoPendente.Ocupada || ConsertoObra.Ocupada || Transito.Ocupado || Transito.EscolhendoReset;
    static bool AreaCarregada(Vector3 c, float r)
    {
        // The callback gets cell coordinates that are scaled by 8 into world positions, so cell
        // (3, -2) checks world (24, -16). A cell counts only if the scene reports it ready and a
        // heightmap exists there. Coverage extends to the largest legacy reset radius too.
        return ZNetScene.instance != null && RegraResetTerreno.CoberturaCarregada(c.x, c.z, r, Transito.MaiorRaioLegadoReset(), (x, z) =>
            ZNetScene.instance.IsAreaReady(new Vector3(x * 8f, c.y, z * 8f)) && Heightmap.FindHeightmap(new Vector3(x * 8f, 0f, z * 8f)) != null);
    }
    /// <summary>
    /// Returns null when the location passes, otherwise the message to show. Checks run in order:
    /// admin rights, then a valid finite centre within 60 m of the player, then loaded area.
    /// </summary>
    internal static string ValidarLocal(Vector3 c, float r)
    {
        if (!Rede.Local || !Rede.Liberado() || !Rede.Admin) return "Reset exclusivo para admin.";
        if (!RegraResetTerreno.Valido(c.x, c.z, r) || !Gate.Finita(c) || Player.m_localPlayer == null ||
            Vector3.Distance(Player.m_localPlayer.transform.position, c) > 60f) return "Área inválida ou distante.";
        if (!AreaCarregada(c, r)) return "Carregue a área e sua vizinhança antes de resetar. Modificadores antigos também precisam estar carregados.";
        return null;
    }
    internal static void Update()
    {
        if (trabalhando)
        {
            // While a reset runs, only the cancel keys are read; Fechar then sets cancelar for the
            // coroutine.
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(Plugin.TeclaVoltar.Value)) Fechar();
            return;
        }
        if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead() || !Ferramentas.ResetNaMao() || !Rede.Liberado() || !Rede.Admin)
        {
            if (ativo) Fechar();
            return;
        }
        if (!Obra.OcupadaSemReset && (Obra.Fase == Fase.Fixado || Obra.Fase == Fase.Mirando)) Obra.CancelarAoTrocarFuncao();
        if (OutraOperacao())
        {
            Fechar();
            // Fechar runs every frame here, but the warning appears at most once every 3 seconds.
            if (Time.unscaledTime >= proximoAviso)
            {
                proximoAviso = Time.unscaledTime + 3f;
                Plugin.Avisar("Aguarde a operação atual terminar antes de resetar o terreno.");
            }
            return;
        }
        if (!ativo)
        {
            ativo = true;
            raio = 3f;
            abriu = Time.unscaledTime;
            Plugin.Dizer("RESETAR TERRENO (ADMIN): mire o chão, ajuste o raio com a roda e clique para confirmar.");
        }
        if (!Plugin.UiLivre()) return;
        if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(Plugin.TeclaVoltar.Value))
        {
            Fechar();
            Ferramentas.CancelarSelecao();
            return;
        }
        bool fino = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        // One wheel unit moves the radius by 0.5 m, or 2 m with Shift. From 29.5 with Shift the
        // sum is 31.5, which clamps to 30.
        raio = Mathf.Clamp(raio + Plugin.Roda() * (fino ? 2f : 0.5f), 1f, 30f);
        var cam = GameCamera.instance;
        if (cam == null) return;
        // Only the terrain layer up to 60 m is hit; on a miss the ring hides and confirming is
        // impossible this frame.
        if (!Physics.Raycast(cam.transform.position, cam.transform.forward, out var hit, 60f, LayerMask.GetMask("terrain")))
        {
            Anel.Esconder();
            return;
        }
        centro = hit.point;
        Anel.Mostrar(centro, raio, true);
        if (Time.unscaledTime - abriu <= 0.25f) return;
        if (Input.GetMouseButtonDown(0) || Input.GetKeyDown(Plugin.TeclaConfirmar.Value))
        {
            // Centre and radius are copied so aiming after the click cannot change the confirmed
            // area.
            Vector3 c = centro;
            float r = raio;
            if (!AreaCarregada(c, r)) { Plugin.Avisar("Carregue a área e sua vizinhança antes de resetar."); return; }
            if (Rede.Local)
            {
                string erro = ValidarLocal(c, r);
                if (erro != null) { Plugin.Avisar(erro); return; }
            }
            int versao = versaoReset;
            ConfirmacaoVanilla.Abrir("Resetar o terreno natural num raio de " + r.ToString("F1") + " m? Isso remove elevação, cortes e pintura. Construções podem perder apoio. Um backup será salvo antes do reset.", () =>
            {
                // Stale if Fechar ran since the dialog opened, a reset already runs, or another
                // operation began meanwhile.
                if (versao != versaoReset || trabalhando || OutraOperacao()) return;
                cancelar = false;
                trabalhando = true;
                Plugin.Instancia.StartCoroutine(ExecutarProtegido(c, r));
            }, () => { });
        }
    }
    /// <summary>
    /// Each wait ends on a reply or a timeout (5, 2 and 8 seconds); a timeout itself does not
    /// abort, and the checks that follow decide.
    /// </summary>
    static IEnumerator Executar(Vector3 c, float r)
    {
        Rede.Pedir();
        float limite = Time.realtimeSinceStartup + 5f;
        while (!Rede.Respondeu && Time.realtimeSinceStartup < limite) yield return null;
        if (Interrompido() || !Rede.Liberado() || !Rede.Admin || !Ferramentas.ResetNaMao() || OutraOperacao() || !AreaCarregada(c, r)) yield break;

        Transito.PlanoReset plano = Transito.CapturarReset(c, r);
        Transito.PedirPosseReset(plano);
        // One frame passes before polling ownership.
        yield return null;
        limite = Time.realtimeSinceStartup + 2f;
        while (!Transito.PossuiReset(plano) && Time.realtimeSinceStartup < limite) yield return null;
        if (Interrompido()) yield break;
        if (!Transito.ConferirReset(plano))
        {
            Plugin.Avisar("O terreno mudou ou não foi possível obter acesso exclusivo.");
            yield break;
        }
        string id = Gate.PedirReset(c, r);
        limite = Time.realtimeSinceStartup + 8f;
        while (!Gate.RespondeuReset(id) && Time.realtimeSinceStartup < limite) yield return null;
        if (Interrompido()) yield break;
        string motivo;
        // Everything is checked again because the state may have changed during the 8-second wait;
        // ConsumirReset goes last.
        if (!Ferramentas.ResetNaMao() || OutraOperacao() || !AreaCarregada(c, r) || !Transito.ConferirReset(plano) ||
            Player.m_localPlayer == null || Vector3.Distance(Player.m_localPlayer.transform.position, c) > 60f ||
            !Gate.ConsumirReset(id, c, r, out motivo)) { Plugin.Avisar("Reset não autorizado. A área inteira precisa estar na ilha de spawn e liberada pelo servidor."); yield break; }
        int pontos = Transito.AplicarReset(plano);
        Rede.Registrar("reset de terreno por admin: " + pontos + " registros em raio " + r.ToString("F1") + " m");
        Plugin.Avisar("Terreno restaurado ao natural.");
    }

    /// <summary>
    /// C# forbids yield return inside a try with a catch, so Executar is stepped manually. Each
    /// MoveNext is guarded, and the result is yielded outside the guard.
    /// </summary>
    static IEnumerator ExecutarProtegido(Vector3 c, float r)
    {
        IEnumerator e = Executar(c, r);
        try
        {
            while (true)
            {
                object current;
                try
                {
                    if (!e.MoveNext()) break;
                    current = e.Current;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("Reset de terreno: " + ex);
                    // An InvalidOperationException shows its own message; other errors show
                    // generic text.
                    Plugin.Avisar(ex is InvalidOperationException ? ex.Message
                        : "Reset interrompido. Confira a área; o backup é salvo antes de qualquer alteração.");
                    break;
                }
                yield return current;
            }
        }
        finally { trabalhando = false; Fechar(); }
    }
}
