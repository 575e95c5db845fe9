/*
 * Runs a two-stage copy flow. In the aiming stage, Update puts the centre where the camera ray
 * hits, lets the wheel change the radius and rescans matching pieces every 0.25 s. Confirming
 * writes the type, centre and radius into the active table's ZDO, closes the aiming stage and
 * reopens through AbrirPelaMesa, which reads those values back and asks for a name. The name
 * callback runs Salvar, which rescans, validates and writes one line per piece. The static fields
 * carry state between the stages, and Fechar clears the flags and the piece list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Architect
{
    // Modo "Copiar": escolhe-se uma área; ao confirmar, a mesa guarda o pedido
    // e as peças suas dentro do raio são salvas (centro e rotação normalizada
    // a 22,5°) na pasta de plantas. Barco, vagão e peças com corpo físico
    // ficam de fora.
    internal static class CopiarBlueprint
    {
        /// <summary>
        /// Ativo is true during both stages; Nomeando marks the name stage, in which aiming, the
        /// wheel and clicks are ignored.
        /// </summary>
        internal static bool Ativo, Nomeando;
        private static float raio = 3f;
        private static string nome = "";
        private static string erro = "";
        private static Vector3 centro;
        /// <summary>
        /// Unscaled time of the next periodic rescan.
        /// </summary>
        private static float proxima;
        /// <summary>
        /// Time the mode opened; a confirm press within 0.25 s of this is ignored.
        /// </summary>
        private static float abriu;
        private static List<Piece> pecas = new List<Piece>();
        internal static bool AjustandoRaio { get { return Ativo && !Nomeando; } }

        internal static void Abrir()
        {
            // The table selection is prepared first; if that fails, nothing else changes.
            if (!BancadaObra.PrepararSelecao()) return;
            if (Obra.Ocupada || Desmontar.Ativo)
            {
                Plugin.Avisar("termine a obra ou o desmonte antes de copiar");
                return;
            }
            if (Player.m_localPlayer == null)
            {
                Plugin.Avisar("entre em um mundo para copiar uma construcao");
                return;
            }
            Seletor.Fechar();
            PainelObra.Fechar();
            raio = 3f;
            Ativo = true;
            Nomeando = false;
            erro = "";
            pecas.Clear();
            abriu = Time.unscaledTime;
            // The centre starts at the player's position until the first raycast hit replaces it.
            centro = Player.m_localPlayer.transform.position;
            Obra.OcultarParaCopiar();
            Plugin.Dizer("COPIAR: mire o centro, ajuste o raio com a roda e clique para conferir e salvar");
        }

        internal static void Fechar()
        {
            // While naming, the table still holds the copy request. It is cleared only if this
            // client owns the ZDO and the request is still "copiar", so any other kind of request
            // is left alone.
            if (Nomeando)
            {
                Piece mesa = BancadaObra.Ativa;
                ZNetView mesaView = mesa != null ? mesa.GetComponent<ZNetView>() : null;
                if (mesaView != null && mesaView.IsValid() && mesaView.IsOwner() &&
                    mesaView.GetZDO().GetString("architect_pedido_tipo", "") == "copiar")
                    mesaView.GetZDO().Set("architect_pedido_tipo", "");
            }
            if (Nomeando && TextInput.instance != null && TextInput.IsVisible())
                TextInput.instance.Hide();
            Ativo = Nomeando = false;
            pecas.Clear();
            Anel.Esconder();
            ZCursor.Hide();
        }

        private static bool Pode(Piece p)
        {
            // Accepts only pieces placed by the local player, with no Rigidbody on them or their
            // parents, not flagged architect_obra, and within the radius.
            if (p == null || !p.IsPlacedByPlayer() || p.GetCreator() != Player.m_localPlayer.GetPlayerID() ||
                p.GetComponentInParent<Rigidbody>() != null) return false;
            if (p.GetComponent<Ship>() != null || p.GetComponent<Vagon>() != null) return false;
            ZNetView view = p.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || view.GetZDO().GetBool("architect_obra", false)) return false;
            // The distance is horizontal only: a piece 10 m above the centre but 2 m away sideways
            // still counts with a radius of 3.
            Vector3 d = p.transform.position - centro;
            d.y = 0f;
            return d.magnitude <= raio;
        }

        private static void Levantar()
        {
            pecas.Clear();
            List<Piece> todas = new List<Piece>();
            // A search radius of float.MaxValue gathers every piece, leaving the radius test to
            // Pode's horizontal check, so height never limits the selection.
            Piece.GetAllPiecesInRadius(centro, float.MaxValue, todas);
            foreach (Piece p in todas) if (Pode(p)) pecas.Add(p);
        }

        internal static void Update()
        {
            // Without the hammer, the ring is hidden but the mode stays active.
            if (Ativo && !Nomeando && !Plugin.ComMartelo())
            {
                Anel.Esconder();
                return;
            }
            if (!Ativo) return;
            if (Player.m_localPlayer == null || (!Nomeando && !Ferramentas.CopiarNaMao()))
            {
                Fechar();
                return;
            }
            if (Nomeando)
            {
                // If the name dialog disappears without a submit, the mode is closed.
                if (!TextInput.IsVisible()) Fechar();
                return;
            }
            if (!Plugin.UiLivre()) return;
            if (Input.GetKeyDown(Plugin.TeclaVoltar.Value) || Input.GetKeyDown(KeyCode.Escape))
            {
                Fechar();
                return;
            }
            // Each wheel unit changes the radius by 0.5 m, or by 2 m with left Shift. The radius
            // never drops below 1: at 1.5, one step down gives 1, and the next would give 0.5 but
            // is clamped to 1.
            raio = Mathf.Max(1f, raio + Plugin.Roda() * (Input.GetKey(KeyCode.LeftShift) ? 2f : 0.5f));
            if (GameCamera.instance != null)
            {
                Transform cam = GameCamera.instance.transform;
                RaycastHit hit;
                // The ray reaches 120 m; on a miss the centre keeps its last value.
                if (Physics.Raycast(cam.position, cam.forward, out hit, 120f,
                        LayerMask.GetMask("terrain", "piece", "Default", "static_solid")))
                    centro = hit.point;
            }
            Anel.Mostrar(centro, raio);
            // Rescans for the live count are throttled to every 0.25 s.
            if (Time.unscaledTime >= proxima)
            {
                Levantar();
                proxima = Time.unscaledTime + 0.25f;
            }
            if (Time.unscaledTime - abriu <= 0.25f) return;
            if (Input.GetMouseButtonDown(0) || Input.GetKeyDown(Plugin.TeclaConfirmar.Value))
            {
                // A fresh scan on confirm, so the checks below see the current frame.
                Levantar();
                if (pecas.Count == 0)
                {
                    Plugin.Avisar("nenhuma peça sua dentro da área");
                    return;
                }
                if (pecas.Count > 20000)
                {
                    Plugin.Avisar("a área tem peças demais; reduza o raio");
                    return;
                }
                if (!BancadaObra.PodeVincular()) return;
                Piece mesa = BancadaObra.Ativa;
                ZNetView view = mesa.GetComponent<ZNetView>();
                // Ownership is claimed so this client can write the request fields.
                view.ClaimOwnership();
                view.GetZDO().Set("architect_pedido_tipo", "copiar");
                view.GetZDO().Set("architect_pedido_centro", centro);
                view.GetZDO().Set("architect_pedido_raio", raio);
                Fechar();
                // The naming stage reads the centre and radius back from the ZDO, not from the
                // fields.
                AbrirPelaMesa(mesa);
            }
        }

        internal static void AbrirPelaMesa(Piece mesa)
        {
            // Only the local player's own table, and only when no construction or dismantling is
            // under way.
            if (mesa == null || Player.m_localPlayer == null || mesa.GetCreator() != Player.m_localPlayer.GetPlayerID() ||
                Obra.Ocupada || Desmontar.Ocupada) return;
            ZNetView view = mesa.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || view.GetZDO().GetString("architect_pedido_tipo", "") != "copiar") return;
            BancadaObra.Ativa = mesa;
            centro = view.GetZDO().GetVec3("architect_pedido_centro", mesa.transform.position);
            // If the fields are missing, the centre falls back to the table's position and the
            // radius to 8.
            raio = view.GetZDO().GetFloat("architect_pedido_raio", 8f);
            Levantar();
            Ativo = true;
            Nomeando = true;
            nome = "";
            erro = "";
            abriu = Time.unscaledTime;
            // The dialog's text limit is 80 characters; submitting calls NomeDaBlueprint.SetText.
            TextInput.instance.RequestText(new NomeDaBlueprint(), "Nome da blueprint", 80);
        }

        /// <summary>
        /// Round-trip format with the invariant culture, so the separator is always a dot and
        /// parsing gives back the same float.
        /// </summary>
        private static string F(float f) { return f.ToString("R", CultureInfo.InvariantCulture); }

        private static void Salvar()
        {
            try
            {
                // Every failure is thrown and its message ends up in erro.
                if (Player.m_localPlayer == null || !Rede.Liberado())
                    throw new InvalidOperationException("Você não pode fazer isso.");
                if (!PrivateArea.CheckAccess(centro, raio, false, false))
                    throw new InvalidOperationException("A área tem proteção de outro jogador.");
                Levantar();
                if (pecas.Count == 0 || pecas.Count > 20000)
                    throw new InvalidOperationException("A seleção mudou; escolha a área novamente.");
                // baseY is the lowest bottom of any piece's world box. piso is the lowest height
                // of pieces named "floor" that lie flat, with up within about 2.6° of world up.
                // The origin uses piso when one exists: floors at 30 and 33 with a beam bottom at
                // 29.6 give 30.
                float baseY = float.PositiveInfinity, piso = float.PositiveInfinity;
                foreach (Piece p in pecas)
                {
                    string prefab = Utils.GetPrefabName(p.gameObject);
                    GameObject origem = ZNetScene.instance.GetPrefab(prefab);
                    if (origem == null || origem.GetComponent<Piece>() == null)
                        throw new InvalidOperationException("Peça sem modelo: " + prefab);
                    // The world scale must match the prefab's within 0.001.
                    if (Vector3.Distance(p.transform.lossyScale, origem.transform.lossyScale) > 0.001f)
                        throw new InvalidOperationException("Há peça com escala alterada: " + prefab);
                    baseY = Mathf.Min(baseY, Planta.Transformar(Planta.CaixaLocal(origem), p.transform.position, p.transform.rotation).min.y);
                    if (prefab.IndexOf("floor", StringComparison.OrdinalIgnoreCase) >= 0 && Vector3.Dot(p.transform.up, Vector3.up) > 0.999f)
                        piso = Mathf.Min(piso, p.transform.position.y);
                }
                Vector3 origem0 = new Vector3(centro.x, float.IsInfinity(piso) ? baseY : piso, centro.z);
                // The player's heading is snapped to 22.5° steps: 100° becomes 4.44, which rounds
                // to 4, giving 90°.
                float angulo = Mathf.Round(Player.m_localPlayer.transform.eulerAngles.y / 22.5f) * 22.5f;
                // The inverse heading rotation stores positions and rotations relative to that
                // snapped direction.
                Quaternion volta = Quaternion.Inverse(Quaternion.Euler(0f, angulo, 0f));
                List<string> linhas = new List<string>();
                // Lines are written from the lowest piece to the highest by world y.
                pecas.Sort((a, b) => a.transform.position.y.CompareTo(b.transform.position.y));
                foreach (Piece p in pecas)
                {
                    Vector3 pos = volta * (p.transform.position - origem0);
                    Quaternion rot = volta * p.transform.rotation;
                    if (!Gate.Finita(pos)) throw new InvalidOperationException("Posição inválida.");
                    // Line format: prefab;Building;x;y;z;qx;qy;qz;qw;;1;1;1.
                    linhas.Add(Utils.GetPrefabName(p.gameObject) + ";Building;" + F(pos.x) + ";" + F(pos.y) + ";" + F(pos.z) +
                        ";" + F(rot.x) + ";" + F(rot.y) + ";" + F(rot.z) + ";" + F(rot.w) + ";;1;1;1");
                }
                string arquivo = ArquivoCopia.Gravar(Planta.Pasta, nome, linhas);
                // The count is read before Fechar clears pecas.
                int total = pecas.Count;
                Fechar();
                Obra.AtualizarLista();
                Plugin.Avisar("salva: " + Path.GetFileName(arquivo) + " — " + total + " peças");
                Plugin.Log.LogInfo("Blueprint copiada: " + arquivo);
            }
            catch (Exception e)
            {
                // On failure the mode stays active, so SetText sees Ativo, shows erro and closes.
                // After a success Fechar has already reset Ativo.
                erro = e.GetBaseException().Message;
                Plugin.Log.LogWarning("copiar blueprint: " + erro);
            }
        }

        private sealed class NomeDaBlueprint : TextReceiver
        {
            public string GetText() { return nome; }

            public void SetText(string valor)
            {
                nome = valor;
                Salvar();
                if (Ativo) { Plugin.Avisar(erro); Fechar(); }
            }
        }

        internal static void OnGUI() { }
    }
}
