using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using static Architect.Texto;

namespace Architect
{
    internal static class AgendaObra
    {
        internal sealed class Tarefa
        {
            internal string Tipo; internal string Nome; internal string Arquivo;
            internal string Rampa; // null ou "com": com rampa; "sem": sem rampa; senão os lados (F, T, D, E)
            internal Vector3 Ponto; internal float Giro;
            internal string Nota = "", Situacao = "";
            internal float Reset;
            internal int Pedras;   // pedras pedidas para aplanar o encaixe

            // Onde a obra estava antes de mover ou guardar.
            internal bool TemOrigem;
            internal float Ox, Oz, Olx, Olz, Oang;
            internal bool ComTerreno;

            // A origem como forma de seleção.
            internal SelectionShape Origem
            {
                get { return SelectionShape.NewItem(SelectionShape.Rectangle, Ox, Oz, Olx, Olz, Oang); }
            }
        }

        private sealed class Passo { internal string Texto; internal bool Feito; }

        // Os passos da tarefa escolhida, mostrados na tela.
        private static readonly List<Passo> passos = new List<Passo>();
        private static string escolhida;   // a tarefa que os passos acompanham
        private static bool escolhidaLida;
        private static Vector3? mesaEscolha; // a bancada em que foi escolhida; sai da linha quando a quebram
        private static float proxima;
        internal static bool MarcadaNaAgenda;
        private static bool listaInteira;
        private static float proximaPassos;
        private static string tituloPassos;
        private static GUIStyle estiloTitulo;
        private static GUIStyle estiloFeito;
        private static GUIStyle estiloFalta;

        private static string ArquivoEscolhida()
        {
            return Path.Combine(BlueprintData.StateFolder, "agenda-escolhida-" + Net.WorldId() + ".txt");
        }

        // A rampa em palavras, com os lados girados para os pontos cardeais.
        internal static string NomeRampa(string l, float giro = 0f)
        {
            if (string.IsNullOrEmpty(l)) return T("com rampa");
            if (l == "-") return T("sem rampa");
            var lados = new List<string>();
            Quaternion rot = Quaternion.Euler(0f, giro, 0f);
            // Only F, T, D and E are read, always in this order whatever the input order.
            foreach (char c in new[] { 'F', 'T', 'D', 'E' })
            {
                if (l.IndexOf(c) < 0) continue;
                // Sides are turned by the task's rotation before naming. Example: turn 90 makes F
                // point along +x, which is east.
                Vector3 sentido = rot * (c == 'F' ? Vector3.forward : c == 'T' ? Vector3.back : c == 'D' ? Vector3.right : Vector3.left);
                // The nearer axis wins, and a 45-degree tie goes to north or south.
                string nome = Mathf.Abs(sentido.z) >= Mathf.Abs(sentido.x)
                    ? (sentido.z > 0f ? "norte" : "sul") : (sentido.x > 0f ? "leste" : "oeste");
                lados.Add(T(nome));
            }
            return T("rampa só") + " " + string.Join(", ", lados.ToArray());
        }

        // Os lados da rampa como NomeRampa lê: "" com rampa, "-" sem rampa.
        internal static string Lados(Tarefa t)
        {
            // In the file the ramp is null/"com", "sem" or the side letters. NomeRampa expects "",
            // "-" or the letters.
            if (t.Rampa == null || t.Rampa == "com") return "";
            return t.Rampa == "sem" ? "-" : t.Rampa;
        }

        private static readonly global::System.Globalization.CultureInfo C = global::System.Globalization.CultureInfo.InvariantCulture;

        // Listas lidas pela metade: Gravar não as escreve por cima do arquivo.
        private static readonly ConditionalWeakTable<List<Tarefa>, object> incompletas = new ConditionalWeakTable<List<Tarefa>, object>();

        private static string Arquivo()
        {
            return Path.Combine(BlueprintData.StateFolder, "agenda-" + Net.WorldId() + ".txt");
        }

        internal static List<Tarefa> Ler()
        {
            var lista = new List<Tarefa>();
            try
            {
                string path = Arquivo();
                // A line with a malformed number is skipped with a warning; the lines after it
                // still load. A failed read of the file marks the list so Gravar leaves the file.
                if (!File.Exists(path)) return lista;
                foreach (string linha in File.ReadAllLines(path))
                {
                    int antes = lista.Count;
                    try
                    {
                    string[] p = linha.Split('|');
                    // Lines must start with "v1" and have at least 8 fields; shorter or
                    // other-version lines are skipped. Fields from 8 on are optional, so older
                    // lines read back with empty note, null ramp, no stones and no origin.
                    if (p.Length < 8 || p[0] != "v1") continue;
                    lista.Add(new Tarefa
                    {
                        Tipo = p[1], Nome = p[2], Arquivo = p[3],
                        Ponto = new Vector3(float.Parse(p[4], C), float.Parse(p[5], C), float.Parse(p[6], C)),
                        Giro = float.Parse(p[7], C), Nota = p.Length > 8 ? p[8] : "",
                        Rampa = p.Length > 9 && p[9] != "" ? p[9] : null, Situacao = p.Length > 10 ? p[10] : "",
                        Reset = p.Length > 11 && p[11] != "" ? float.Parse(p[11], C) : 0f,
                        Pedras = p.Length > 12 && p[12] != "" ? int.Parse(p[12], C) : 0});
                    // Origin is "x;z;lx;lz[;ang]", separated by ';' inside the '|' column. With
                    // only four values the angle reads as 0.
                    if (p.Length > 13 && p[13] != "")
                    {
                        string[] o = p[13].Split(';');
                        var t = lista[lista.Count - 1];
                        t.TemOrigem = true;
                        t.Ox = float.Parse(o[0], C); t.Oz = float.Parse(o[1], C);
                        t.Olx = float.Parse(o[2], C); t.Olz = float.Parse(o[3], C);
                        t.Oang = o.Length > 4 ? float.Parse(o[4], C) : 0f;
                    }
                    if (p.Length > 14 && p[14] == "1") { lista[lista.Count - 1].ComTerreno = true; }
                    // Sem arquivo anotado, mover e guardar usam a planta da área de trânsito.
                    var atual = lista[lista.Count - 1];
                    // This fills the path only in memory. Gravar writes it out the next time the
                    // list is saved.
                    if (string.IsNullOrEmpty(atual.Arquivo) && (atual.Tipo == "mover" || atual.Tipo == "guardar"))
                    { atual.Arquivo = Path.Combine(Transit.Folder, atual.Nome + " (a ser movida).blueprint"); }
                    }
                    catch (Exception e) { Plugin.Log.LogWarning("Agenda de obra: " + e.Message); if (lista.Count > antes) lista.RemoveAt(antes); }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Agenda de obra: " + e.Message); incompletas.Add(lista, null); }
            return lista;
        }

        private static void Gravar(List<Tarefa> l)
        {
            if (incompletas.TryGetValue(l, out object _))
            { Plugin.Log.LogWarning("Agenda de obra: lista lida pela metade; não foi gravada"); Plugin.Avisar("Não foi possível gravar a agenda de obra."); return; }
            try
            {
                Directory.CreateDirectory(BlueprintData.StateFolder);
                // Column order must match the indices read in Ler. "R" writes floats so they parse
                // back to the same value, and Mesma and Chave depend on that. A zero Reset or
                // Pedras is written empty and read back as 0.
                File.WriteAllLines(Arquivo(), l.Select(t => string.Join("|", new[]
                {
                    "v1", t.Tipo, t.Nome, t.Arquivo,
                    t.Ponto.x.ToString("R", C), t.Ponto.y.ToString("R", C), t.Ponto.z.ToString("R", C),
                    t.Giro.ToString("R", C), t.Nota ?? "", t.Rampa ?? "", t.Situacao ?? "",
                    t.Reset > 0f ? t.Reset.ToString("R", C) : "",
                    t.Pedras > 0 ? t.Pedras.ToString(C) : "",
                    t.TemOrigem ? string.Join(";", new[] { t.Ox, t.Oz, t.Olx, t.Olz, t.Oang }.Select(f => f.ToString("R", C)).ToArray()) : "",
                    t.ComTerreno ? "1" : ""
                })).ToArray());
            }
            catch (Exception e) { Plugin.Log.LogWarning("Agenda de obra: " + e.Message); Plugin.Avisar("Não foi possível gravar a agenda de obra."); }
            // Zeroing the timer makes the next Update rebuild the steps from the saved list.
            proximaPassos = 0f;
        }

        // O endereço de uma tarefa, em metros arredondados.
        private static string Onde(Tarefa t)
        {
            return "(" + Mathf.RoundToInt(t.Ponto.x) + ", " + Mathf.RoundToInt(t.Ponto.z) + ")";
        }


        // O mesmo arquivo, por qualquer caminho entre os dois.
        private static bool MesmoArquivo(string a, string b)
        {
            // Equal strings, including both null, match without touching the file system.
            if (a == b) return true;
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            // Paths are compared case-insensitively after resolving. A path GetFullPath rejects
            // counts as a different file instead of throwing.
            try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        /// <summary>
        /// Same task: same file, x/z within 1 cm and turn within 0.01 degrees. Height is ignored,
        /// and 0 and 360 do not match here.
        /// </summary>
        private static bool Mesma(Tarefa a, Tarefa b)
        {
            return a != null && b != null && MesmoArquivo(a.Arquivo, b.Arquivo)
                && new Vector2(a.Ponto.x - b.Ponto.x, a.Ponto.z - b.Ponto.z).magnitude < 0.01f
                && Math.Abs(a.Giro - b.Giro) < 0.01f;
        }

        /// <summary>
        /// The key is the path as written plus exact x and z, with no turn or height. Two entries
        /// with the same file and point share one key.
        /// </summary>
        internal static string Chave(Tarefa t)
        {
            return t.Arquivo + "|" + t.Ponto.x.ToString("R", C) + "|" + t.Ponto.z.ToString("R", C);
        }

        // A tarefa que o martelo marcou agora na área de trânsito, se ela está anotada (pelo arquivo e o ponto).
        internal static Tarefa DaObraAtual()
        {
            Tarefa a = Build.CurrentTask();
            return a == null ? null : Ler().FirstOrDefault(t => Mesma(t, a));
        }

        /// <summary>
        /// Read from disk once per session. escolhidaLida is set before reading, so a failed read
        /// is not retried and leaves no task chosen.
        /// </summary>
        private static string ChaveEscolhida
        {
            get
            {
                if (!escolhidaLida)
                {
                    escolhidaLida = true;
                    escolhida = null; mesaEscolha = null;
                    try
                    {
                        if (File.Exists(ArquivoEscolhida()))
                        {
                            string[] l = File.ReadAllLines(ArquivoEscolhida());
                            escolhida = l.Length > 0 ? l[0].Trim() : null;
                            // The optional second line is the bench position as "x|y|z".
                            if (l.Length > 1)
                            {
                                string[] m = l[1].Split('|');
                                mesaEscolha = new Vector3(float.Parse(m[0], C), float.Parse(m[1], C), float.Parse(m[2], C));
                            }
                        }
                    }
                    catch { escolhida = null; }
                }
                return string.IsNullOrEmpty(escolhida) ? null : escolhida;
            }
        }

        // mesa: a bancada em que foi escolhida — a tarefa sai da linha quando a quebram.
        private static void Escolher(Tarefa t, Piece mesa = null)
        {
            escolhida = t == null ? null : Chave(t);
            // The bench is kept only with a task. Clearing the task also clears the bench.
            mesaEscolha = t != null && mesa != null ? mesa.transform.position : null;
            escolhidaLida = true; proximaPassos = 0f;
            try
            {
                Directory.CreateDirectory(BlueprintData.StateFolder);
                // Clearing removes the file instead of writing an empty key.
                if (escolhida == null) { File.Delete(ArquivoEscolhida()); }
                else File.WriteAllLines(ArquivoEscolhida(), mesaEscolha == null ? new[] { escolhida } : new[] { escolhida,
                    mesaEscolha.Value.x.ToString("R", C) + "|" + mesaEscolha.Value.y.ToString("R", C) + "|" + mesaEscolha.Value.z.ToString("R", C) });
            }
            catch (Exception e) { Plugin.Log.LogWarning("Agenda de obra: " + e.Message); }
        }

        // Quebraram a bancada da tarefa escolhida: ela sai da linha e da visão de cima.
        internal static void BancadaSaiu(Vector3 pos)
        {
            // A bench broken within 1.5 m of where the task was chosen counts as that bench.
            if (ChaveEscolhida == null || mesaEscolha == null || Vector3.Distance(mesaEscolha.Value, pos) > 1.5f) return;
            Plugin.Log.LogInfo("Agenda de obra: bancada da tarefa escolhida quebrada; passos encerrados");
            Escolher(null);
        }

        // A tarefa escolhida, preferindo a ainda não feita; null se nenhuma foi escolhida.
        private static Tarefa Escolhida(List<Tarefa> l)
        {
            string sel = ChaveEscolhida;
            // Several entries can share the key. OrderBy is stable, so a not-done one comes first,
            // then file order.
            return sel == null ? null : l.Where(t => Chave(t) == sel).OrderBy(OrdemFeita).FirstOrDefault();
        }

        // A tarefa ainda a fazer ao alcance da bancada, ou null; a escolhida vem antes das outras.
        internal static Tarefa APerto(Vector3 mesa)
        {
            List<Tarefa> l = Ler();
            // Within reach means not started or done, blueprint file present, and the point within
            // reach of the bench.
            Func<Tarefa, bool> chega = t => t.Situacao == "" && File.Exists(t.Arquivo) && Alcanca(t, mesa);
            Tarefa esc = Escolhida(l);
            return esc != null && chega(esc) ? esc : l.FirstOrDefault(chega);
        }

        // A próxima ainda a fazer na fila.
        private static Tarefa Proxima(List<Tarefa> l)
        {
            return l.FirstOrDefault(t => t.Situacao == "");
        }

        private static string Linha(Tarefa t, bool marcada)
        {
            string o = t.Situacao == "feita" ? " (" + T("feita") + ")" : t.Situacao == "montada" ? " (" + T("falta desmontar a original") + ")" : "";
            return (t.Tipo == "mover" ? T("Mover") + " " : t.Tipo == "guardar" ? T("Guardar") + " " : T("Montar") + " ")
                + t.Nome + " " + Onde(t) + o + (marcada ? "  [" + T("escolhida") + "]" : "");
        }

        // A agenda pelo martelo na bancada: escolher a tarefa das laterais é dentro da obra, sem ir à área de trânsito.
        internal static void Abrir(Piece mesa)
        {
            List<Tarefa> l = Ler();
            Tarefa atual = Build.CurrentTask();
            var itens = new List<AgendaLista.Item>();
            Dictionary<AgendaLista.Item, Tarefa> tarefaDe = new Dictionary<AgendaLista.Item, Tarefa>();
            // While the automatic routine runs, checkboxes are disabled and the list gets no
            // Execute callback, so nothing can be queued twice.
            bool execA = RotinaObra.Ativa; // executar o pacote todo; sem item para marcar
            foreach (Tarefa t in l.Where(a => a.Situacao != "feita"))
            { AgendaLista.Item it = new AgendaLista.Item { Texto = Linha(t, false), Caixa = true, Ativo = !execA }; itens.Add(it); tarefaDe[it] = t; }
            foreach (Tarefa t in l.Where(a => a.Situacao == "feita"))
                itens.Add(new AgendaLista.Item { Texto = Linha(t, false), Ativo = false });

            Action<string, Action> acao = (txt, f) => itens.Add(new AgendaLista.Item { Texto = txt, Acao = f });
            if (execA)
                acao(T("Parar a agenda automática"), () => RotinaObra.Parar());
            // Offered only for a pending store whose blueprint exists and whose origin is within
            // 50 m of this bench.
            Func<Tarefa, bool> guardarSer = g => g.Tipo == "guardar" && g.Situacao == "" && File.Exists(g.Arquivo) && NaOrigem(g, mesa);
            foreach (Tarefa g in l.Where(guardarSer))
            { Tarefa x = g; acao(T("Executar") + ": " + T("tirar") + " " + x.Nome + " " + T("e voltar o terreno"),
                () => Plugin.Instancia.StartCoroutine(TirarDoLugar(x))); }
            if (atual != null && !l.Any(t => Mesma(t, atual)))
                acao(T("Anotar a obra marcada") + ": " + atual.Nome, () =>
                {
                    // Appends to the list read when the menu opened and saves the whole list, then
                    // makes the new entry the chosen one at this bench.
                    l.Add(atual); Gravar(l); Escolher(atual, mesa);
                    Plugin.Avisar(atual.Nome + ": " + T("anotada na agenda de obra") + " (" + l.Count + ").");
                });
            // Give-up is offered only while the original still stands. Once Transito reports it
            // removed, nothing is left to restore.
            Func<Tarefa, bool> podeDesistir = m => m.Situacao == "" && File.Exists(m.Arquivo)
                && !Transit.OriginalTaken(m.Arquivo) && NaOrigem(m, mesa);
            foreach (Tarefa m in l.Where(podeDesistir))
            { Tarefa x = m; acao(T("Desistir de mover") + ": " + m.Nome, delegate
                {
                    VanillaConfirmation.Open(T("Desistir de mover") + " " + x.Nome + "?", () =>
                    {
                        if (Transit.GiveUpOn(x.Arquivo))
                        { Plugin.Log.LogInfo("Agenda de obra: desistiu de mover " + x.Nome); Plugin.Avisar(x.Nome + ": " + T("a original voltou.")); }
                        else { Plugin.Avisar(T("chegue mais perto (até 60 m do centro)")); }
                    }, () => { });
                }); }
            if (RotinaObra.Falta.Count > 0) acao(T("Esconder a lista do que falta"), () => RotinaObra.EsconderFalta());
            if (Escolhida(l) != null && !execA) acao(T("Esconder os passos"), () => Escolher(null));

            // Nothing listed and no actions: a notice is shown instead of an empty list.
            if (itens.Count == 0)
            { VanillaConfirmation.Choose(T("Agenda de obra vazia.") + "\n" + T("Marque uma obra pelo martelo para anotar."), "Fechar", null, "Fechar", null); return; }
            Piece mesaRef = mesa;
            AgendaLista.Abrir(mesa, itens, "Executar", execA || mesaRef == null ? null
                : new Action<List<AgendaLista.Item>>(fim =>
                {
                    // Only checkbox items that map back to a task are queued, in list order.
                    List<Tarefa> marcadas = fim.Where(x => x.Caixa && x.Marcado && tarefaDe.ContainsKey(x)).Select(x => tarefaDe[x]).ToList();
                    if (marcadas.Count == 0) return;
                    Plugin.Log.LogInfo("Agenda de obra: executar marcadas: " + string.Join(", ",
                        marcadas.Select(x => x.Nome).ToArray()));
                    RotinaObra.Comecar(mesaRef, marcadas);
                }));
        }

        // O passo atual da tarefa, executado pela obra; avisa quando não deu.
        private static void Executar(Tarefa t)
        {
            string m = Build.ExecuteBySchedule(t);
            if (m != null) Plugin.Avisar(m);
            else
                Plugin.Log.LogInfo("Agenda de obra: executar " + t.Nome + " (" + NomeRampa(Lados(t), t.Giro) + ")");
        }

        // Meia diagonal da obra — a ficha de origem guarda os lados brutos, sem o degrau em volta.
        internal static float Meia(Tarefa t)
        {
            // Olx and Olz work as half-sides, so this is the half-diagonal. Example: 3 and 4 give
            // 5 m.
            return t.TemOrigem ? Mathf.Sqrt(t.Olx * t.Olx + t.Olz * t.Olz) : 0f;
        }

        // O ponto da tarefa ao alcance: 50 m, mais a meia diagonal da obra.
        private static bool Alcanca(Tarefa t, Vector3 p)
        {
            // Reach is flat distance to the point, up to 50 m plus the half-diagonal. Example:
            // half-sides 3 and 4 allow 55 m.
            return new Vector2(t.Ponto.x - p.x, t.Ponto.z - p.z).magnitude <= 50f + Meia(t);
        }

        private static bool PertoDoPonto(Tarefa t, Piece mesa) { return mesa != null && Alcanca(t, mesa.transform.position); }

        // A bancada perto da origem de um mover ou guardar: até 50 m da borda da obra.
        private static bool NaOrigem(Tarefa t, Piece mesa)
        {
            if ((t.Tipo != "mover" && t.Tipo != "guardar") || !t.TemOrigem || mesa == null) return false;
            Vector3 p = mesa.transform.position;
            // The bench offset is turned by -Oang into the footprint's own axes. Distance is then
            // measured to the rectangle's edge, and 0 means the bench is inside it.
            double r = -t.Oang * Math.PI / 180.0, c = Math.Cos(r), s = Math.Sin(r);
            float dx = p.x - t.Ox, dz = p.z - t.Oz;
            // Example with Oang 0, Olx 10 and the bench 35 m east of Ox: 25 m outside, so within
            // 50.
            float xl = Mathf.Max(0f, Mathf.Abs((float)(dx * c + dz * s)) - t.Olx);
            float zl = Mathf.Max(0f, Mathf.Abs((float)(dz * c - dx * s)) - t.Olz);
            return Mathf.Sqrt(xl * xl + zl * zl) <= 50f;
        }

        // A lista da obra escolhida como a atual, mantendo a agenda aberta — o resto atualiza sozinho.
        private static void EscolherNaLista(Tarefa t, Piece mesa)
        {
            Escolher(t, mesa);
            Plugin.Log.LogInfo("Agenda de obra: escolhida " + t.Nome + " " + Onde(t));
            if (t.Situacao == "feita")
            {
                Plugin.Avisar(t.Nome + ": " + T("os passos ficam à direita da tela."));
                return;
            }
            // A escolhida entra na execução automática.
            RotinaObra.Comecar(mesa, new List<Tarefa> { t });
        }

        // Montar uma obra pela agenda: gravou a original mas falta trocar pela nova. avisar: no conserto
        // de mundo esta tarefa nem está marcada na agenda, e o aviso viria sem razão.
        internal static void Montada(string arquivo, float x, float z, bool avisar = true)
        {
            List<Tarefa> l = Ler();
            // Only a pending task with this exact path moves to "montada". Tasks already advanced
            // are left alone.
            Tarefa t = l.FirstOrDefault(a => a.Situacao == "" && a.Arquivo == arquivo);
            if (t == null) return;
            t.Situacao = "montada"; // falta desmontar a original
            Gravar(l);
            // RecolherSobra runs even when avisar is false.
            RotinaObra.RecolherSobra(t);
            if (!avisar) return;
            Plugin.Log.LogInfo("Agenda de obra: " + t.Nome + " montada; falta desmontar a original em ("
                + Mathf.RoundToInt(x) + ", " + Mathf.RoundToInt(z) + ")");
            Plugin.Avisar(t.Nome + ": " + T("montada. Vá até a original para desmontar")
                + " (" + Mathf.RoundToInt(x) + ", " + Mathf.RoundToInt(z) + ").");
        }

        // Quem veio pela agenda vai guardar a original em sequência, sem depender da olhada na obra.
        internal static void TirarAgora(Tarefa t)
        {
            Plugin.Instancia.StartCoroutine(TirarDoLugar(t));
        }

        // Montou a obra no ponto e giro anotados: a tarefa de montar fica feita e passa à próxima.
        internal static void Montou(string arquivo, Vector3 ancora, float giro)
        {
            List<Tarefa> l = Ler();
            // The match allows 5 cm of position and compares turn with DeltaAngle, so 0 and 360
            // count as equal.
            Tarefa t = l.FirstOrDefault(a => a.Situacao == "" && a.Tipo == "montar" && MesmoArquivo(a.Arquivo, arquivo)
                && new Vector2(a.Ponto.x - ancora.x, a.Ponto.z - ancora.z).magnitude < 0.05f
                && Math.Abs(Mathf.DeltaAngle(a.Giro, giro)) < 0.01f);
            if (t == null) return;
            t.Situacao = "feita";
            Gravar(l);
            RotinaObra.RecolherSobra(t);
            Tarefa dep = RotinaObra.ProximaNaFila(l, t);
            // The next task is chosen only if this one was the chosen one. With no next task, the
            // choice is cleared.
            if (Mesma(Escolhida(l), t)) Escolher(dep);
            Plugin.Log.LogInfo("Agenda de obra: " + t.Nome + " montada; tarefa feita" + (dep != null ? "; próxima " + dep.Nome + " " + Onde(dep) : ""));
            Plugin.Avisar(t.Nome + ": " + T("concluída.") + " "
                + (dep != null ? T("Próxima") + ": " + dep.Nome + " " + Onde(dep) + "." : l.Any(a => a.Situacao != "feita") ? "" : T("Agenda de obra concluída.")));
        }

        // Desmontaram a original de uma obra já montada: a tarefa fecha como feita.
        internal static void OriginalSaiu(string arquivo)
        {
            List<Tarefa> l = Ler();
            Tarefa t = l.FirstOrDefault(a => a.Situacao == "montada" && a.Arquivo == arquivo);
            if (t == null) return;
            t.Situacao = "feita";
            Gravar(l);
            Tarefa dep = RotinaObra.ProximaNaFila(l, t);
            // Unlike Montou, this also picks the next task when nothing was chosen.
            if (Mesma(Escolhida(l), t) || Escolhida(l) == null) Escolher(dep);
            Plugin.Log.LogInfo("Agenda de obra: " + t.Nome + " feita" + (dep != null ? "; próxima " + dep.Nome + " " + Onde(dep) : ""));
            Plugin.Avisar(t.Nome + ": " + T("concluída.") + " "
                + (dep != null ? T("Próxima") + ": " + dep.Nome + " " + Onde(dep) + "." : l.Any(a => a.Situacao != "feita") ? "" : T("Agenda de obra concluída.")));
        }

        // Guardar a original pela agenda: tira o que está na planta e volta o terreno ao natural.
        // A tarefa fecha se a obra saiu mesmo.
        private static IEnumerator TirarDoLugar(Tarefa t)
        {
            Plugin.Avisar(t.Nome + ": " + T("tirando a obra e voltando o terreno ao natural."));
            // The removal radius is the half-diagonal plus 2 m, to cover the border around the
            // footprint.
            yield return Plugin.Instancia.StartCoroutine(
                Transit.TakeAndReset(t.Arquivo, Meia(t) + 2f));
            // The task closes only if the original is gone after the coroutine. Otherwise it stays
            // pending for another try.
            if (Transit.StandingOriginal(t.Arquivo))
                Plugin.Avisar(t.Nome + ": " + T("não deu para tirar; chegue mais perto e tente de novo."));
            else
            {
                // The file is read again because it may have changed during the wait. The entry is
                // found by key, since t may be a stale copy.
                List<Tarefa> l = Ler();
                Tarefa feita = l.FirstOrDefault(a => Chave(a) == Chave(t));
                if (feita != null) { feita.Situacao = "feita"; Gravar(l); }
                Tarefa dep = RotinaObra.ProximaNaFila(l, t);
                if (Escolhida(l) == null || Chave(Escolhida(l)) == Chave(t))
                    Escolher(dep);
                Plugin.Log.LogInfo("Agenda de obra: " + t.Nome + " tirada do lugar e guardada; tarefa feita");
                Plugin.Avisar(t.Nome + ": " + T(RotinaObra.Ativa ? "concluída." : "guardada e tirada do lugar.") + " "
                    + (dep != null ? T("Próxima") + ": " + dep.Nome + " " + Onde(dep) + "." : l.Any(a => a.Situacao != "feita") ? "" : T("Agenda de obra concluída.")));
            }
        }

        // A cada segundo refaz os passos; a cada dois, marca se a obra fixada é um mover da agenda
        // e passa os lados da rampa da tarefa ao trânsito enquanto o terreno não está preparado.
        internal static void Update()
        {
            Architect.Phase fase = Build.Phase;
            // Nothing runs outside a world with a local player.
            if (Player.m_localPlayer == null || ZNet.World == null) return;
            // unscaledTime keeps both timers running when the game's time scale changes.
            if (Time.unscaledTime >= proximaPassos)
            {
                proximaPassos = Time.unscaledTime + 1f;
                AtualizarPassos(); EmOrdem();
            }
            if (Time.unscaledTime < proxima) return;
            proxima = Time.unscaledTime + 2f;
            Tarefa ativa = fase == Architect.Phase.Pinned ? DaObraAtual() : null;
            // This flag also moves the step panel in OnGUI.
            MarcadaNaAgenda = ativa != null && ativa.Situacao == "" && ativa.Tipo == "mover" && RotinaObra.Ativa;
            // The ramp sides are handed over only while the work is fixed and its ground is not
            // yet prepared.
            if (fase != Architect.Phase.Pinned || Build.PreparedTerrain) return;
            if (ativa != null && ativa.Situacao == "")
                Transit.RampSides = Lados(ativa);
        }

        private static void Add(string t, bool feito) { passos.Add(new Passo { Texto = t, Feito = feito }); }

        private static void AtualizarPassos()
        {
            passos.Clear(); tituloPassos = null; listaInteira = false;
            // Priority of the panel: the running routine, then the materials shortage list, then
            // the chosen task.
            if (RotinaObra.Ativa) // rota automática: a lista de passos é a da tarefa em execução
            {
                tituloPassos = RotinaObra.Tarefa ?? T("automática");
                if (RotinaObra.Aviso != null) Add(RotinaObra.Aviso, false);
                return;
            }
            if (RotinaObra.Falta.Count > 0) // execução que parou: falta listada para baixo, na ordem
            {
                tituloPassos = T("Falta material para a agenda");
                listaInteira = true;
                foreach (var grupo in RotinaObra.Falta)
                {
                    Add(grupo.Key, true);
                    foreach (string linha in grupo.Value) Add(linha, false);
                }
                return;
            }
            List<Tarefa> l = Ler();
            Tarefa t = Escolhida(l);
            if (t == null) return;
            tituloPassos = (t.Tipo == "mover" ? T("Mover") + " " : t.Tipo == "guardar" ? T("Guardar") + " " : T("Montar") + " ") + t.Nome;
            if (t.Tipo == "guardar") // guardar: ir até a obra e executar
            {
                Add(T("Vá até a obra e escolha a tarefa na bancada"), t.Situacao != "" || File.Exists(t.Arquivo));
                Add(T("Na agenda, escolha Executar para tirar a obra e voltar o terreno"), t.Situacao == "feita");
                return;
            }
            // Quais tarefas e onde o jogador está — amarra os passos a quem está bem na construção e em que ponto.
            bool andou = t.Situacao != "", ok = t.Situacao == "feita";
            Tarefa marcada = Build.CurrentTask();
            bool casa = Mesma(marcada, t);
            Vector3 p = Player.m_localPlayer.transform.position;
            float dist = new Vector2(t.Ponto.x - p.x, t.Ponto.z - p.z).magnitude;
            // No local: a tarefa já andou ou o terreno da obra marcada está preparado.
            bool noLocal = andou || (casa && Build.PreparedTerrain);
            // An existing blueprint file counts as the original already stored.
            bool feita = andou || System.IO.File.Exists(t.Arquivo);

            // Distância até a origem da obra, quando passa de 3 m.
            string mover = "";
            if (t.TemOrigem)
            {
                float doOrigem = new Vector2(t.Ox - p.x, t.Oz - p.z).magnitude;
                if (doOrigem > 3f) mover = " · " + Mathf.RoundToInt(doOrigem) + " m";
            }
            if (t.Tipo == "mover") Add(T("Vá até a obra a ser movida") + (feita ? "" : mover), feita);
            // Done when the marked work is this task, the task has advanced, or the player is
            // within reach. Otherwise the distance is shown.
            bool chegou = casa || andou || dist <= 50f + Meia(t);
            Add(T(t.Tipo == "mover" ? "Vá até o lugar de destino da obra" : "Vá até o local planejado")
                + (chegou ? "" : " · " + Mathf.RoundToInt(dist) + " m"), chegou);
            Add(T(t.Tipo == "mover" ? "Construa a bancada e escolha Mover aqui" : "Construa a bancada e escolha a tarefa"), casa || andou);

            // Stones are computed only on site, while the marked work is this task and its ground
            // is not yet prepared.
            bool aplanar = !noLocal && casa != false && Build.PrepStones(out int fe, out int fn);
            string pedras;
            if (aplanar)
            {
                Build.PrepStones(out int tem, out int precisa);
                pedras = T("Forneça") + " " + precisa + " " + T("pedras para aplanar") + " (" + tem + "/" + precisa + ")";
                // The count computed on site is saved to the list so it can be shown later without
                // recomputing.
                if (precisa != t.Pedras) // o cálculo no local fica na agenda, que abre sem calcular nada
                {
                    t.Pedras = precisa;
                    List<Tarefa> l2 = Ler();
                    Tarefa anotada = l2.FirstOrDefault(a => Chave(a) == Chave(t));
                    if (anotada != null) { anotada.Pedras = precisa; Gravar(l2); }
                }
            }
            else pedras = t.Pedras > 0 ? T("Forneça") + " " + t.Pedras + " " + T("pedras para aplanar")
                : T("Forneça as pedras para aplanar (a conta sai no local)");
            // This step is done when the ground is prepared or the stones supplied reach the
            // number required.
            Add(pedras + " (" + NomeRampa(Lados(t), t.Giro) + ")",
                noLocal || (casa != false && Build.PrepStones(out int ph, out int pn) && !(ph < pn)));
            if (t.Tipo == "mover")
            {
                Add(T("Na bancada, escolha Executar"), andou);
                Add(T("Volte à obra a ser movida") + (ok ? "" : mover), ok);
                return;
            }

            Add(T("Na agenda, escolha Executar para aplainar"), noLocal);
            // Material counts as supplied only after levelling, and only for the marked work.
            Add(T("Forneça o material da obra (lista à direita)"), ok || (casa != false && noLocal && Build.ReadyToBuild()));
            Add(T("Na agenda, escolha Executar para construir"), ok);
        }

        // Para ordenar: as feitas por último.
        private static int OrdemFeita(Tarefa t) { return t.Situacao == "feita" ? 1 : 0; }

        // Um passo só conta feito se todos os anteriores estão feitos.
        private static void EmOrdem()
        {
            // Example: done flags true, false, true become true, false, false.
            bool a = true;
            foreach (Passo p in passos) { a = a && p.Feito; p.Feito = a; }
        }

        // Os passos na tela, à direita, abaixo dos status.
        internal static void OnGUI()
        {
            // The panel stays hidden while any menu, map, dialog or hidden HUD is up.
            if (tituloPassos == null || Player.m_localPlayer == null || Selector.IsOpen || VistaCima.Aberto
                || VanillaConfirmation.Modal || InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen() || Hud.IsUserHidden()) return;
            // O título da lista do canto já traz o mesmo nome.
            string constr = Build.ScreenName;
            // The corner list already shows this name as its own title.
            if (constr != null && (tituloPassos == constr || tituloPassos.EndsWith(" " + constr, StringComparison.Ordinal))) return;
            // Styles are built on the first draw.
            if (estiloTitulo == null)
            {
                estiloTitulo = MaterialListHUD.Style(18, new Color(1f, 0.91f, 0.66f), TextAnchor.MiddleRight);
                estiloFalta = MaterialListHUD.Style(16, new Color(1f, 0.99f, 0.95f), TextAnchor.MiddleRight);
                estiloFeito = MaterialListHUD.Style(16, new Color(1f, 0.98f, 0.89f), TextAnchor.MiddleRight);
                foreach (GUIStyle s in new[] { estiloTitulo, estiloFalta, estiloFeito })
                { s.wordWrap = false; s.clipping = TextClipping.Overflow; }
            }

            // finally restores the matrix, including on the early return inside the try.
            Matrix4x4 original = GUI.matrix;
            // Layout uses a 1080-high virtual canvas. Example: a 720 screen gives 0.667, and a 600
            // screen gives 0.556, which is raised to 0.65.
            float escalaG = Mathf.Max(0.65f, Screen.height / 1080f);
            GUI.matrix = Matrix4x4.Scale(new Vector3(escalaG, escalaG, 1f));
            try
            {
                float l = Screen.width / escalaG, h = Screen.height / escalaG;
                // The panel moves 320 units left to leave room for the build list whenever the
                // work is not queued and not marked on the agenda.
                float direitaX = l - 12f - (Build.Phase != Architect.Phase.Idle && !MarcadaNaAgenda ? 320f : 0f);
                float x = direitaX - 430f;
                // The panel starts at least 30% down the screen and 6 units below the status
                // lines.
                float y = Mathf.Max(h * 0.30f, MaterialListHUD.BelowStatus(escalaG) + 6f);
                MaterialListHUD.Label(new Rect(x, y, 430f, 28f), T("Agenda") + ": " + tituloPassos, estiloTitulo); y += 32f;
                // The shortage list shows every line. Other lists show only the first step not
                // done.
                if (listaInteira)
                {
                    foreach (Passo p in passos)
                    {
                        MaterialListHUD.Label(new Rect(x, y, 430f, 27f), p.Texto, p.Feito ? estiloTitulo : estiloFalta); y += 27f;
                    }
                    return;
                }
                Passo proximo = passos.FirstOrDefault(p => !p.Feito);
                if (proximo != null) MaterialListHUD.Label(new Rect(x, y, 430f, 27f), proximo.Texto, estiloFalta);
                else
                {
                    // The narrower 402 leaves room for the check mark drawn at the right edge.
                    MaterialListHUD.Label(new Rect(x, y, 402f, 27f), T("Concluída"), estiloFeito);
                    GUI.DrawTexture(new Rect(direitaX - 22f, y + 1f, 20f, 20f), MaterialListHUD.Marker());
                }
            }
            finally { GUI.matrix = original; }
        }
    }
}
