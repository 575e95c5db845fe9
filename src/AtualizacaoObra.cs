using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Architect
{
    static partial class AtualizacaoObra
    {
        internal static bool Ocupada;
        static bool executando, silencioso;
        static int feitas, total;
        static Plano atual, ultimoOrcamento;
        static Registro registro;
        static string diario;
        static Vector3? pendente;      // acabou a fase construir; falta retirar o antigo
        static bool cancelar;          // o jogador parou pelo martelo da bancada
        static Piece mesaOperacao;     // a bancada dona da operação atual
        static int versaoOperacao;     // toda nova operação invalida as anteriores
        static TerrenoUp terrenoUp;    // o terreno preparado sob a construção nova
        static string terrenoUpMundo;
        static bool recuperando;
        static float proximaRecuperacao, proximaRenovacao;
        static bool conferindo;        // antes de aplicar, revê-se o que o mundo ainda sustenta
        static PlanoBaus planoBaus;    // estouro do que não cabe no bau da base

        static List<RegraUpgradeDiferencial.Ponto> Pontos(IEnumerable<Piece> pecas)
        {
            return pecas.Select(p => Ponto(Utils.GetPrefabName(p.gameObject), p.transform.position,
                p.transform.rotation)).ToList();
        }
        /// O mesmo, a partir das peças de um esquadro: localizadas com relação à âncora e
        /// giradas como ela.
        static List<RegraUpgradeDiferencial.Ponto> Pontos(IEnumerable<Peca> pecas, Vector3 ancora, float giro)
        {
            var q = Quaternion.Euler(0f, giro, 0f);
            return pecas.Select(pc => Ponto(pc.Nome, ancora + q * pc.Local, q * pc.LocalRot)).ToList();
        }
        /// Compara as duas plantas pela construção em si, sem a âncora.
        static bool MesmoEsquadro(Planta a, Planta b)
        {
            if (ReferenceEquals(a, b)) return true;
            var antes = Pontos(a.Pecas, Vector3.zero, 0f);
            var depois = Pontos(b.Pecas, Vector3.zero, 0f);
            // Both layouts are laid out at a zero anchor and zero turn, so only the pieces
            // themselves are compared; they count as the same layout when the comparison keeps at
            // least five pieces.
            return !(RegraUpgradeDiferencial.Comparar(antes, depois).Manter.Count < 5);
        }
        static bool EhRecurso(Piece p)
        {
            return p.GetComponentInChildren<Container>() != null || PilhasMateriais.Receita(p) != null;
        }
        static bool PodeFicar(Piece p)
        {
            return EhRecurso(p) || !RegraUpgradeDiferencial.Estrutural(p.m_category.ToString(),
                Utils.GetPrefabName(p.gameObject));
        }
        /// <summary>O que entra na área da construção: o que pertence ao jogador e não é
        /// disso aqui.</summary>
        static bool EntraNaArea(Piece p)
        {
            // Fora o que não é posto, o que não pode ser removido, o que não é de quem está
            // fazendo e a própria bancada.
            if (p == null || !p.IsPlacedByPlayer() || !p.m_canBeRemoved || !Dono.Peca(p)
                || BancadaObra.Eh(p)) return false;
            // Embarcações, carroções e tudo que tem físico próprio não entram.
            if (p.GetComponentInParent<Rigidbody>() != null || p.GetComponent<Ship>() != null
                || p.GetComponent<Vagon>() != null) return false;
            // Sem uid não há como acompanhar a peça.
            if (Uid(p) == "") return false;
            return Dono.Acesso(p.transform.position, 0f, false, false);
        }
        /// <summary>As peças que caem na área.</summary>
        internal static List<Piece> PecasDaArea(FormaSelecao forma)
        {
            var candidatas = new List<Piece>();
            // This radius takes every loaded piece; only the shape's x and z decide, and height is
            // ignored.
            Piece.GetAllPiecesInRadius(new Vector3(forma.x, 0f, forma.z), float.MaxValue, candidatas);
            return candidatas.Where(p => p != null
                && forma.Contem(p.transform.position.x, p.transform.position.z)
                && EntraNaArea(p)).ToList();
        }
        /// As peças fora da origem que ficam dentro da caixa da planta de destino.
        static List<Piece> PecasVizinhas(Planta destino, IEnumerable<Piece> origem)
        {
            var dentro = new HashSet<Piece>(origem);
            var area = destino.Pecas[0].Mundo;
            foreach (var q in destino.Pecas) area.Encapsulate(q.Mundo);
            // Expand(1f) adds 0.5 on each side; the search radius then covers the box corners, for
            // example extents (3,4,0) give a radius of 6.
            area.Expand(1f);
            var candidatas = new List<Piece>();
            Piece.GetAllPiecesInRadius(area.center, area.extents.magnitude + 1f, candidatas);
            return candidatas.Where(p => p != null && !dentro.Contains(p)
                && area.Contains(p.transform.position) && EntraNaArea(p)).ToList();
        }
        static Bounds CaixaDe(Piece p)
        {
            return Planta.Transformar(Planta.CaixaLocal(p.gameObject), p.transform.position, p.transform.rotation);
        }
        /// <summary>O que está em cima do outro: encosta por baixo e por um pouco por fora.</summary>
        static bool ApoiaPorBaixo(Bounds a, Bounds b)
        {
            // Example: with a.min.y = 10, b's top must lie between 9.65 and 10.3, and the two must
            // overlap in x and z within 0.05.
            return b.max.y <= a.min.y + 0.3f && b.max.y >= a.min.y - 0.35f
                && b.max.x >= a.min.x - 0.05f && b.min.x <= a.max.x + 0.05f
                && b.max.z >= a.min.z - 0.05f && b.min.z <= a.max.z + 0.05f;
        }
        /// O ponto fica sobre algum dos pisos.
        static bool SobrePiso(Vector3 q, List<Bounds> pisos)
        {
            foreach (var b in pisos)
                if (q.x >= b.min.x - 0.1f && q.x <= b.max.x + 0.1f
                    && q.z >= b.min.z - 0.1f && q.z <= b.max.z + 0.1f
                    && q.y >= b.min.y - 0.6f && q.y <= b.max.y + 3f) return true;
            return false;
        }
        /// Recipientes e peças sem suporte não apoiam nada.
        static bool Sustenta(Piece p)
        {
            if (p == null || p.GetComponentInChildren<Container>() != null) return false;
            var w = p.GetComponent<WearNTear>();
            return w == null || w.m_supports;
        }
        /// <summary>Cada sobrevivente tem de se sustentar sem nenhum que vai sair, e suporte
        /// cai em cascata.</summary>
        /// <param name="todas">As peças do orçamento: nunca retira nada.</param>
        static IEnumerator AvaliarAcrescimos(List<Piece> acrescimos, HashSet<Piece> retirar,
            List<Peca> adicionar, List<Piece> todas)
        {
            // Every piece in acrescimos must also be in todas, or the lookup below throws; a
            // duplicate in todas makes ToDictionary throw.
            var caixa = todas.ToDictionary(p => p, CaixaDe);
            var pendentes = new List<Piece>();
            int n = 0;
            // New floors are found by the name containing "floor", case-sensitive.
            var pisosNovos = adicionar.Where(pc => pc.Nome.Contains("floor"))
                .Select(pc => pc.Mundo).ToList();
            foreach (var p in acrescimos)
            {
                // Pieces that clash with the new layout, and containers not standing over a new
                // floor, leave at once; the rest wait for the support check.
                if (Obra.InterfereCom(p, adicionar)
                    || (p.GetComponentInChildren<Container>() != null && !SobrePiso(p.transform.position, pisosNovos)))
                    retirar.Add(p);
                else pendentes.Add(p);
                // Work is spread across frames every 8 pieces; n is shared with the loop below.
                if (++n % 8 == 0) yield return null;
            }
            // Removing one piece can take support from another, so passes repeat until one removes
            // nothing; this always ends because pendentes only shrinks.
            bool mudou = true;
            while (mudou)
            {
                mudou = false;
                // A copy is iterated because pendentes is changed inside the loop.
                foreach (var p in pendentes.ToList())
                {
                    var c = caixa[p];
                    bool porBaixo = EhRecurso(p); // recurso só se apoia no que está embaixo dele
                    // Expand grows the size by 0.24, which is 0.12 on each side.
                    var folga = c; folga.Expand(0.24f);
                    int apoios = 0, saem = 0;
                    foreach (var o in caixa)
                    {
                        // Pieces already marked to leave still count as supports, but are also
                        // counted in saem; containers and pieces without m_supports never count.
                        if (o.Key == p || !Sustenta(o.Key)) continue;
                        if (porBaixo ? ApoiaPorBaixo(c, o.Value) : folga.Intersects(o.Value))
                        {
                            apoios++;
                            if (retirar.Contains(o.Key)) saem++;
                        }
                    }
                    // New pieces add at most one support, and only for pieces that are not
                    // resources.
                    if (!porBaixo)
                        foreach (var pc in adicionar)
                            if (folga.Intersects(pc.Mundo)) { apoios++; break; }
                    // The piece counts as on the ground when its bottom is less than 0.3 above the
                    // terrain height, or below it.
                    bool noChao = c.min.y - ZoneSystem.instance.GetGroundHeight(p.transform.position) < 0.3f;
                    if (RegraUpgradeDiferencial.PerdeApoio(noChao, apoios, saem))
                    {
                        retirar.Add(p); pendentes.Remove(p); mudou = true;
                    }
                    if (++n % 8 == 0) yield return null;
                }
            }
        }

        /// A obra está mexendo nesta peça ou perto dela agora.
        internal static bool Segurando(WearNTear w)
        {
            if (SegurandoTerreno(w)) return true;
            if (pendente.HasValue)
            {
                var d = w.transform.position - pendente.Value; d.y = 0;
                // This is 90 units horizontally from the pending point; height is ignored.
                if (d.sqrMagnitude < 90f * 90f) return true;
            }
            return executando && atual != null && atual.Segura.Contains(w.transform.position);
        }

        /// Parar pelo martelo da bancada que começou a operação.
        internal static void CancelarPelaBancada(Piece mesa)
        {
            // A hammer on another bench is ignored; a null bench always cancels.
            if (mesa != null && mesaOperacao != mesa
                && (atual == null || atual.Mesa != mesa)) return;
            cancelar = true;
            // While running, the routine sees cancelar itself; otherwise the hold is released
            // here.
            if (!executando) Liberar();
        }

        static string Uid(Piece p)
        {
            var z = p != null ? p.GetComponent<ZNetView>() : null;
            // An empty string means no valid ZDO; EntraNaArea and ValidarPeca reject such pieces.
            return (z != null && z.IsValid()) ? z.GetZDO().m_uid.ToString() : "";
        }
        /// <summary>
        /// The key is per world and per local player, so a local player must exist.
        /// </summary>
        static string Chave() { return Plugin.Hash(ZNet.World.m_uid + "|" + Player.m_localPlayer.GetPlayerID()); }
        static void Gravar()
        {
            Directory.CreateDirectory(Planta.PastaEstado);
            RegraAcoesArquivo.Gravar(diario, UpgradeRegistroJson.Gravar(registro), null);
        }
        static RegraUpgradeDiferencial.Ponto Ponto(string nome, Vector3 p, Quaternion q)
        {
            return new RegraUpgradeDiferencial.Ponto { Nome = nome, X = p.x, Y = p.y, Z = p.z, Qx = q.x, Qy = q.y, Qz = q.z, Qw = q.w };
        }
        /// Uma peça que segue com o mesmo uid, o mesmo nome e no mesmo lugar.
        static bool Intacta(Salva s, Piece p)
        {
            if (p == null) return false;
            // Tolerances are 0.04 in position and 0.3 degrees in rotation.
            return Uid(p) == s.uid && Utils.GetPrefabName(p.gameObject) == s.nome
                && (p.transform.position - s.pos).sqrMagnitude < 0.04f * 0.04f
                && Quaternion.Angle(p.transform.rotation, s.rot) < 0.3f;
        }
        static bool NoLugar(Piece p, string nome, Vector3 pos)
        {
            if (p == null || Utils.GetPrefabName(p.gameObject) != nome) return false;
            return (p.transform.position - pos).sqrMagnitude < 0.04f * 0.04f;
        }
        static Salva Salvar(Piece p)
        {
            var z = p.GetComponent<ZNetView>();
            var pacote = new ZPackage();
            z.GetZDO().Serialize(pacote);
            var perto = new List<Piece>();
            Piece.GetAllPiecesInRadius(p.transform.position, 0.1f, perto);
            var nome = Utils.GetPrefabName(p.gameObject);
            return new Salva
            {
                uid = Uid(p), nome = nome, pos = p.transform.position, rot = p.transform.rotation,
                mesmoLugar = perto.Count(x => NoLugar(x, nome, p.transform.position)),
                dados = Convert.ToBase64String(pacote.GetArray())
            };
        }
        static void ValidarPeca(Piece p)
        {
            // This throws to abort when the selection no longer holds or permission is missing.
            if (p == null || !p.m_canBeRemoved || !p.IsPlacedByPlayer() || !Dono.Remover(p) || Uid(p) == ""
                || BancadaObra.Eh(p) || !Dono.Acesso(p.transform.position, 0f, false, false))
                throw new InvalidOperationException("A seleção mudou ou contém peças sem permissão.");
        }
        /// <summary>Primeira olhada, antes de derrubar qualquer coisa: recipiente em uso ou
        /// expositor com item impedem a troca.</summary>
        static string Conteudo(Piece p)
        {
            var c = p.GetComponentInChildren<Container>();
            if (c != null && (c.IsInUse() || c.GetInventory() == null))
                return "Feche o recipiente antes de continuar, ou preserve-o na blueprint.";
            // Itens em exposição não são um Container: se não forem retirados, somem.
            var expo = p.GetComponent<ItemStand>();
            // Armor stand items are checked separately from item stands.
            if ((expo != null && expo.HaveAttachment()) || (p.GetComponent<ArmorStand>() != null
                && p.GetComponent<ArmorStand>().GetNrOfAttachedItems() > 0))
                return "Retire os expositores das peças que serão substituídas para preservar seus itens.";
            return null;
        }

        /// O piso da construção: o piso mais baixo, ou o chão quando não há piso.
        static float AlturaPiso(List<Piece> origem, Vector3 ponto)
        {
            // The floor height is the lowest transform y among "floor" pieces; the fallback is
            // terrain height, then the point's own y.
            var y = float.MaxValue;
            foreach (var p in origem)
                if (p != null && Utils.GetPrefabName(p.gameObject).Contains("floor")) y = Mathf.Min(y, p.transform.position.y);
            if (y < float.MaxValue) return y;
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(ponto, out float h) ? h : ponto.y;
        }

        internal static bool Executando { get { return executando; } }

        static string ArqTerrenoUp()
        {
            return Path.Combine(Planta.PastaEstado, "upgrade-terreno-" + Rede.IdMundo() + ".txt");
        }
        /// O terreno preparado gravado para o mundo atual.
        static TerrenoUp LerTerrenoUp()
        {
            var mundo = Rede.IdMundo();
            // The value is cached per world id, including a null result; changing world reloads
            // it.
            if (terrenoUpMundo == mundo) return terrenoUp;
            terrenoUpMundo = mundo; terrenoUp = null;
            try
            {
                var arq = ArqTerrenoUp();
                if (File.Exists(arq))
                {
                    var l = File.ReadAllLines(arq);
                    var inv = CultureInfo.InvariantCulture;
                    if (l.Length >= 4)
                    {
                        var a = l[2].Split('|'); var c = l[3].Split('|');
                        terrenoUp = new TerrenoUp
                        {
                            arquivo = l[0], chave = l[1],
                            ancora = new Vector3(float.Parse(a[0], inv), float.Parse(a[1], inv), float.Parse(a[2], inv)),
                            giro = float.Parse(a[3], inv),
                            centro = new Vector3(float.Parse(c[0], inv), 0, float.Parse(c[1], inv)),
                            raio = float.Parse(c[2], inv)
                        };
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Terreno do upgrade: " + e.Message); }
            return terrenoUp;
        }
        internal static void TerrenoPreparado(string arquivo, Vector3 a, float g, string chave)
        {
            var orcamento = ultimoOrcamento;
            var forma = orcamento != null ? orcamento.Forma : null;
            var t = new TerrenoUp { arquivo = arquivo, chave = chave, ancora = a, giro = g,
                centro = forma != null ? new Vector3(forma.x, 0f, forma.z) : a,
                raio = forma != null ? forma.Cerco + 3f : 25f };
            var inv = CultureInfo.InvariantCulture;
            try
            {
                Directory.CreateDirectory(Planta.PastaEstado);
                File.WriteAllLines(ArqTerrenoUp(),
                    new[] { t.arquivo, t.chave,
                        t.ancora.x.ToString("R", inv) + "|" + t.ancora.y.ToString("R", inv) + "|" + t.ancora.z.ToString("R", inv)
                            + "|" + t.giro.ToString("R", inv),
                        t.centro.x.ToString("R", inv) + "|" + t.centro.z.ToString("R", inv) + "|" + t.raio.ToString("R", inv) });
            }
            catch (Exception e) { Plugin.Log.LogWarning("Terreno do upgrade: " + e.Message); }
            // The memory copy is updated even if writing the file failed.
            terrenoUp = t; terrenoUpMundo = Rede.IdMundo();
            PecasSobreTerreno.Ignorar = null;
        }
        /// Esquece o terreno preparado e arquiva o arquivo gravado.
        static void EsquecerTerrenoUp()
        {
            terrenoUp = null; terrenoUpMundo = Rede.IdMundo();
            // The file is renamed with a timestamp rather than deleted; setting terrenoUpMundo
            // keeps the next read from reloading it for this world.
            try { var arq = ArqTerrenoUp(); if (File.Exists(arq)) File.Move(arq, arq + ".concluido-" + DateTime.Now.ToString("yyyyMMddHHmmss")); }
            catch (Exception e) { Plugin.Log.LogWarning("Terreno do upgrade: " + e.Message); }
        }
    }
}
