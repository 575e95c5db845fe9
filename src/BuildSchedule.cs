/*
 * Keeps a per-world work schedule of build tasks in a pipe-separated text file, plus a second file
 * holding the task chosen for on-screen steps and the bench it was chosen at. Most changes read
 * the file fresh, edit one task and write the whole list back. Build and transit code report
 * progress through Assembled, DidAssemble, OriginalLeft and the take-out coroutine, which move a
 * task from pending to "montada" or "feita" and hand the choice to the next queued task. Update
 * rebuilds the step list on a one-second timer, and OnGUI draws the title and the first unfinished
 * step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Architect
{
    internal static class BuildSchedule
    {
        /// <summary>
        /// Invariant culture for every number written or parsed, so the files use '.' decimals
        /// whatever the player's locale; floats are written with "R" so they read back to the same
        /// value.
        /// </summary>
        private static readonly CultureInfo C = CultureInfo.InvariantCulture;

        /// <summary>
        /// One schedule record. Read takes columns by position, in the same order Save writes them,
        /// so a new field only loads from older files if it is appended after the existing columns.
        /// </summary>
        internal sealed class Task
        {
            /// <summary>
            /// The type values tested in this code are "mover", "guardar" and "montar"; Line and
            /// the HUD title treat any value other than the first two as a plain build.
            /// </summary>
            internal string Type;
            /// <summary>
            /// File is the blueprint path. For "mover" and "guardar" records saved without one,
            /// Read rebuilds it from Transit.Folder and Name.
            /// </summary>
            internal string Name, File;
            /// <summary>
            /// Only x and z take part in Same, Key, Where and the distance checks; y is stored but
            /// never compared.
            /// </summary>
            internal Vector3 Point;
            internal float Rotation;
            internal string Note = "";
            /// <summary>
            /// Sides turns this value into the RampName argument: null or "com" gives "", "sem"
            /// gives "-", and anything else passes through as the side letters.
            /// </summary>
            internal string Ramp;          // null ou "com" com rampa, "sem" sem, senao os lados
            internal string Situation = ""; // "" a fazer, "montada", "feita"
            internal float Reset;           // altura do chao natural depois de mover
            /// <summary>
            /// Stones needed to level. 0 means not yet known and is saved as an empty column.
            /// UpdateSteps overwrites it with the count measured at the pinned spot.
            /// </summary>
            internal int Stones;
            // Retangulo onde o build original ocupa o terreno.
            internal bool HasOrigin;
            /// <summary>
            /// Center (Ox, Oz), half sizes (Olx, Olz) and angle in degrees (Oang) of the original's
            /// rectangle. They are saved as one ';' column, and the angle is optional on read.
            /// </summary>
            internal float Ox, Oz, Olx, Olz, Oang;
            internal bool WithTerrain;   // "1" no registro; vazio/ausente para agendas antigas
            /// <summary>
            /// Builds a new rectangle from the stored values on each read. It does not check
            /// HasOrigin, so a task with no origin yields a zero rectangle.
            /// </summary>
            internal SelectionShape Origin =>
                SelectionShape.NewItem(SelectionShape.Rectangle, Ox, Oz, Olx, Olz, Oang);
        }

        /// <summary>
        /// "" gives "with ramp" and "-" gives "no ramp". Otherwise the letters are tested in the
        /// fixed order F, T, D, E, so the output order does not follow the input order. Unknown
        /// letters are ignored, and if none match, the text ends with no side named.
        /// </summary>
        internal static string RampName(string l, float rotation = 0f)
        {
            if (string.IsNullOrEmpty(l)) return Text.T("with ramp");
            if (l == "-") return Text.T("no ramp");
            var rot = Quaternion.Euler(0f, rotation, 0f);
            var lados = new List<string>();
            foreach (var c in new[] { 'F', 'T', 'D', 'E' })
            {
                if (l.IndexOf(c) < 0) continue;
                // Each letter is a local direction turned by the task's yaw, then named by its
                // larger horizontal axis, with +z named north and +x east. With rotation 90, "T"
                // turns back (0,0,-1) into (-1,0,0), giving "west". At exactly 45° the >= sends
                // the tie to north or south.
                var p = rot * (c == 'T' ? Vector3.back : c == 'F' ? Vector3.forward
                                    : c == 'D' ? Vector3.right : Vector3.left);
                lados.Add(Text.T(Mathf.Abs(p.z) >= Mathf.Abs(p.x)
                    ? (p.z > 0 ? "north" : "south") : (p.x > 0 ? "east" : "west")));
            }
            return Text.T("ramp only") + " " + string.Join(", ", lados.ToArray());
        }

        /// <summary>
        /// An empty result means RampName reports "with ramp".
        /// </summary>
        internal static string Sides(Task t)
        {
            return t.Ramp == null || t.Ramp == "com" ? "" : t.Ramp == "sem" ? "-" : t.Ramp;
        }

        /// <summary>
        /// One schedule file per world id, in the shared state folder; the chosen-task file below
        /// follows the same naming.
        /// </summary>
        private static string File() { return Path.Combine(BlueprintData.StateFolder, "agenda-" + Net.WorldId() + ".txt"); }
        private static string ChosenFile() { return Path.Combine(BlueprintData.StateFolder, "agenda-escolhida-" + Net.WorldId() + ".txt"); }

        // Lists whose file could not be read: Save does not write them over the file.
        private static readonly ConditionalWeakTable<List<Task>, object> partial = new ConditionalWeakTable<List<Task>, object>();

        /// <summary>
        /// A missing file gives an empty list that is not marked partial, so the first Save creates
        /// the file. Each bad line is skipped on its own. If reading the file itself fails, the
        /// lines already parsed are returned and the list is marked partial so Save will not
        /// overwrite the file.
        /// </summary>
        internal static List<Task> Read()
        {
            var list = new List<Task>();
            try
            {
                string f = File();
                if (!System.IO.File.Exists(f)) return list;
                foreach (var line in System.IO.File.ReadAllLines(f))
                {
                    // The count before this line lets the catch remove a Task that was already
                    // added when a later column failed to parse.
                    int before = list.Count;
                    try
                    {
                    var p = line.Split('|');
                    // A record needs the "v1" tag and at least 8 fields. Fields 8 to 14 are
                    // optional, so shorter lines from older schedules still load with defaults.
                    // A line with a bad number is skipped, and the lines after it still load.
                    if (p.Length < 8 || p[0] != "v1") continue;
                    list.Add(new Task
                    {
                        Type = p[1], Name = p[2], File = p[3],
                        Point = new Vector3(float.Parse(p[4], C), float.Parse(p[5], C), float.Parse(p[6], C)),
                        Rotation = float.Parse(p[7], C), Note = p.Length > 8 ? p[8] : "",
                        Ramp = p.Length > 9 && p[9] != "" ? p[9] : null,
                        Situation = p.Length > 10 ? p[10] : "",
                        Reset = p.Length > 11 && p[11] != "" ? float.Parse(p[11], C) : 0f,
                        Stones = p.Length > 12 && p[12] != "" ? int.Parse(p[12], C) : 0
                    });
                    // The origin column is "x;z;lx;lz" with an optional fifth angle. Fewer than
                    // four parts throws, and the catch then drops the whole line.
                    if (p.Length > 13 && p[13] != "")
                    {
                        var o = p[13].Split(';');
                        var last = list[list.Count - 1];
                        last.HasOrigin = true;
                        last.Ox = float.Parse(o[0], C); last.Oz = float.Parse(o[1], C);
                        last.Olx = float.Parse(o[2], C); last.Olz = float.Parse(o[3], C);
                        last.Oang = o.Length > 4 ? float.Parse(o[4], C) : 0f;
                    }
                    if (p.Length > 14 && p[14] == "1") list[list.Count - 1].WithTerrain = true;

                    // Entradas sem arquivo: o caminho e reconstruido a partir do nome.
                    var last2 = list[list.Count - 1];
                    // Only an empty File is replaced, with Name plus " (a ser movida).blueprint"
                    // in Transit.Folder. Records of other types keep an empty path.
                    if (string.IsNullOrEmpty(last2.File) && (last2.Type == "mover" || last2.Type == "guardar"))
                        last2.File = Path.Combine(Transit.Folder, last2.Name + " (a ser movida).blueprint");
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("Build schedule: " + e.Message);
                        // Removes only the entry this line added; earlier tasks stay.
                        if (list.Count > before) list.RemoveAt(before);
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Build schedule: " + e.Message); partial.Add(list, null); }
            return list;
        }

        /// <summary>
        /// Rewrites the whole file in column order. Null Note, Ramp and Situation become empty, and
        /// Reset and Stones are written empty when not positive, matching Read's defaults. A Ramp
        /// of "" and a Ramp of null both read back as null. nextSteps is zeroed even after a failed
        /// write, so the HUD refreshes on the next Update.
        /// </summary>
        private static void Save(List<Task> list)
        {
            // A partly read list lacks the lines that failed to load, so writing it would drop
            // them. The save is refused and the player is told.
            if (partial.TryGetValue(list, out object _))
            { Plugin.Log.LogWarning("Build schedule: list only partly read; not saved"); Plugin.Notify("Could not save the build schedule."); return; }
            try
            {
                Directory.CreateDirectory(BlueprintData.StateFolder);
                System.IO.File.WriteAllLines(File(), list.Select(t =>
                    string.Join("|", new[] { "v1", t.Type, t.Name, t.File,
                        t.Point.x.ToString("R", C), t.Point.y.ToString("R", C), t.Point.z.ToString("R", C),
                        t.Rotation.ToString("R", C), t.Note ?? "", t.Ramp ?? "", t.Situation ?? "",
                        t.Reset > 0 ? t.Reset.ToString("R", C) : "",
                        t.Stones > 0 ? t.Stones.ToString(C) : "",
                        !t.HasOrigin ? ""
                            : string.Join(";", new[] { t.Ox, t.Oz, t.Olx, t.Olz, t.Oang }
                                .Select(f => f.ToString("R", C)).ToArray()),
                        t.WithTerrain ? "1" : "" }))
                    .ToArray());
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Build schedule: " + e.Message);
                Plugin.Notify("Could not save the build schedule.");
            }
            nextSteps = 0f;
        }


        /// <summary>
        /// Rounded x and z for messages, for example a point (12.6, 3, -4.4) gives "(13, -4)".
        /// </summary>
        private static string Where(Task t)
        {
            return "(" + Mathf.RoundToInt(t.Point.x) + ", " + Mathf.RoundToInt(t.Point.z) + ")";
        }

        /// <summary>
        /// Equal strings match, including two nulls. Otherwise both must be non-empty and resolve
        /// to the same full path, ignoring case. A path that GetFullPath rejects counts as
        /// different.
        /// </summary>
        private static bool SameFile(string a, string b)
        {
            if (a == b) return true;
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        // Mesmo arquivo, mesmo ponto e mesma rotacao: e o que diferencia duas tarefas
        // do mesmo build na mesma agenda.
        private static bool Same(Task a, Task b)
        {
            // Points must lie within 0.01 on the XZ plane, and rotations are compared as raw
            // numbers within 0.01, so 0 and 360 count as different here, unlike the DeltaAngle
            // check in DidAssemble.
            return a != null && b != null && SameFile(a.File, b.File)
                && new Vector2(a.Point.x - b.Point.x, a.Point.z - b.Point.z).magnitude < 0.01f
                && Math.Abs(a.Rotation - b.Rotation) < 0.01f;
        }

        /// <summary>
        /// Used for the saved choice and for finding a task again in a fresh read. It leaves out y
        /// and rotation and compares the file text exactly. Tasks with the same file and spot but
        /// different rotations therefore share a key.
        /// </summary>
        internal static string Key(Task t) { return t.File + "|" + t.Point.x.ToString("R", C) + "|" + t.Point.z.ToString("R", C); }

        /// <summary>
        /// Reads the file on every call and returns the stored task that Same matches to the build
        /// currently marked, or null if nothing is marked or the build is not in the schedule.
        /// </summary>
        internal static Task CurrentBuild()
        {
            Task current = Build.CurrentTask();
            return current == null ? null : Read().FirstOrDefault(t => Same(t, current));
        }

        // Tarefa escolhida, guardada em arquivo junto com a posicao da bancada.
        private static string chosen;
        private static bool chosenRead;
        private static Vector3? benchChoice;
        /// <summary>
        /// The file is loaded only the first time; after that Choose keeps the fields in step. A
        /// parse failure clears the key. The bench stays null unless all three numbers parse. A
        /// blank first line counts as no choice.
        /// </summary>
        private static string ChosenKey
        {
            get
            {
                if (!chosenRead)
                {
                    chosenRead = true;
                    chosen = null;
                    benchChoice = null;
                    try
                    {
                        if (System.IO.File.Exists(ChosenFile()))
                        {
                            var l = System.IO.File.ReadAllLines(ChosenFile());
                            chosen = l.Length > 0 ? l[0].Trim() : null;
                            if (l.Length > 1)
                            {
                                var p = l[1].Split('|');
                                benchChoice = new Vector3(float.Parse(p[0], C), float.Parse(p[1], C), float.Parse(p[2], C));
                            }
                        }
                    }
                    catch { chosen = null; }
                }
                return string.IsNullOrEmpty(chosen) ? null : chosen;
            }
        }
        /// <summary>
        /// Memory is updated before the file, so a failed write still changes the choice for this
        /// session. A bench position is stored only when both a task and a bench are given. Null
        /// deletes the file. Zeroing nextSteps makes the next Update redraw the steps.
        /// </summary>
        private static void Choose(Task t, Piece workbench = null)
        {
            chosen = t == null ? null : Key(t);
            benchChoice = t == null || workbench == null ? null : workbench.transform.position;
            chosenRead = true;
            nextSteps = 0f;
            try
            {
                Directory.CreateDirectory(BlueprintData.StateFolder);
                if (chosen == null) System.IO.File.Delete(ChosenFile());
                else System.IO.File.WriteAllLines(ChosenFile(),
                        benchChoice == null ? new[] { chosen } : new[] { chosen,
                            benchChoice.Value.x.ToString("R", C) + "|" + benchChoice.Value.y.ToString("R", C) + "|" + benchChoice.Value.z.ToString("R", C) });
            }
            catch (Exception e) { Plugin.Log.LogWarning("Build schedule: " + e.Message); }
        }

        // Se a bancada da tarefa escolhida some, os passos acabam.
        internal static void BenchLeft(Vector3 pos)
        {
            // Ignored when there is no choice or no bench was recorded. The 1.5 m tolerance
            // matches a bench removed at the recorded spot.
            if (ChosenKey == null || benchChoice == null) return;
            if (Vector3.Distance(benchChoice.Value, pos) > 1.5f) return;
            Plugin.Log.LogInfo("Build schedule: bench of the chosen task broken; steps ended");
            Choose(null);
        }

        // Tarefa escolhida na agenda, preferindo a ainda nao feita.
        private static Task Chosen(List<Task> l)
        {
            string key = ChosenKey;
            // Several tasks can share a key. OrderBy puts those not "feita" first, and because the
            // sort is stable, file order is kept within each group.
            return key == null ? null : l.Where(t => Key(t) == key).OrderBy(t => t.Situation == "feita" ? 1 : 0).FirstOrDefault();
        }

        // Uma linha do menu: situacao entre parenteses, marca "[chosen]" na dos passos.
        private static string Line(Task t, bool marked)
        {
            // An empty Situation adds nothing. "montada" is shown as still needing the original
            // dismantled.
            string s = t.Situation == "feita" ? " (" + Text.T("feita") + ")"
                : t.Situation == "montada" ? " (" + Text.T("original still needs dismantling") + ")" : "";
            return (t.Type == "mover" ? Text.T("Move") + " " : t.Type == "guardar" ? Text.T("Store") + " " : Text.T("Build") + " ") + t.Name + " " + Where(t) + s + (marked ? "  [" + Text.T("chosen") + "]" : "");
        }

        /// <summary>
        /// The menu lists pending tasks with checkboxes first, then finished tasks greyed out, then
        /// action entries: stop, store runs, add the marked build, give up moving, hide the missing
        /// list, hide the steps. Run passes the ticked tasks to BuildRoutine.Kickoff.
        /// </summary>
        internal static void Open(Piece workbench)
        {
            var all = Read();
            var current = Build.CurrentTask();
            var items = new List<ScheduleList.Item>();
            // Cada linha com caixinha representa uma tarefa: mapa do Item de volta para a tarefa.
            var taskOf = new Dictionary<ScheduleList.Item, Task>();
            // While the automatic routine runs, the boxes are inactive and no Run callback is
            // passed, so the menu can only show progress or stop the routine.
            bool auto = BuildRoutine.Active;
            foreach (var t in all.Where(x => x.Situation != "feita"))
            {
                var item = new ScheduleList.Item { Text = Line(t, false), Box = true, IsActive = !auto };
                items.Add(item);
                taskOf[item] = t;
            }
            foreach (var t in all.Where(x => x.Situation == "feita"))
                items.Add(new ScheduleList.Item { Text = Line(t, false), IsActive = false });   // concluidas: so para ver
            Action<string, Action> entry = (txt, f) => items.Add(new ScheduleList.Item { Text = txt, Action = f });
            if (auto) entry.Invoke(Text.T("Stop the automatic schedule"), () => BuildRoutine.Stop());
            // Offered only for a pending "guardar" whose blueprint file exists and whose original
            // rectangle is within 50 m of this bench.
            bool bringBack(Task x) =>
                x.Type == "guardar" && x.Situation == ""
                && System.IO.File.Exists(x.File) && AtOrigin(x, workbench);
            foreach (var t in all.Where(bringBack))   // guardar: retira o build e restaura o chao
            {
                var lt = t;
                entry.Invoke(Text.T("Run") + ": " + Text.T("remove") + " " + lt.Name + " " + Text.T("and restore the ground"),
                    () => Plugin.Instance.StartCoroutine(TakeFromPlace(lt)));
            }
            // Shown only when Same finds no schedule task for the marked build. The click saves
            // the list read when the menu opened, so the file is rewritten from that snapshot.
            if (current != null && !all.Any(t => Same(t, current)))   // a marcada, se ainda nao esta na agenda
                entry.Invoke(Text.T("Add the marked build") + ": " + current.Name, () =>
                {
                    all.Add(current);
                    Save(all);
                    Choose(current, workbench);   // ja escolhida: os passos falam dela
                    Plugin.Notify(current.Name + ": " + Text.T("added to the work schedule") + " (" + all.Count + ").");
                });
            // Applies to pending "mover" or "guardar" tasks (AtOrigin rejects other types) whose
            // file exists and whose original has not yet been taken.
            bool giveUp(Task a) =>
                a.Situation == "" && System.IO.File.Exists(a.File)
                && !Transit.OriginalTaken(a.File) && AtOrigin(a, workbench);
            foreach (var t in all.Where(giveUp))          // move: desfaz a retirada do original
            {
                var lt = t;
                entry.Invoke(Text.T("Give up moving") + ": " + t.Name, () => VanillaConfirmation.Open(
                    Text.T("Give up moving") + " " + lt.Name + "?",
                    () =>
                    {
                        // On false the player is asked to get closer, as the message says, within
                        // 60 m of the center.
                        if (Transit.GiveUpOn(lt.File))
                        {
                            Plugin.Log.LogInfo("Build schedule: gave up moving " + lt.Name);
                            Plugin.Notify(lt.Name + ": " + Text.T("the original came back."));
                        }
                        else Plugin.Notify(Text.T("get closer (within 60 m of the center)"));
                    },
                    () => { }));
            }

            if (BuildRoutine.Missing.Count > 0) entry.Invoke(Text.T("Hide the missing list"), BuildRoutine.HideMissing);
            if (Chosen(all) != null && !auto) entry.Invoke(Text.T("Hide the steps"), () => Choose(null));
            // The count is zero only when there are no tasks and no action entries.
            if (items.Count == 0)
            {
                VanillaConfirmation.Choose(Text.T("Work schedule is empty.") + "\n" + Text.T("Mark a build with the hammer to add it."), "Close", null, "Close", null);
                return;
            }
            Piece m = workbench;
            // The callback is null when the routine runs or there is no bench. Only checkbox items
            // that map back to a task count, so action entries never reach Kickoff.
            ScheduleList.Open(workbench, items, "Run", auto || m == null ? null : end =>
                    {
                        var marks = end.Where(x => x.Box && x.Marked && taskOf.ContainsKey(x))
                            .Select(x => taskOf[x]).ToList();
                        if (marks.Count == 0) return;   // fechar sem marcar nada nao roda nada
                        Plugin.Log.LogInfo("Build schedule: run marked: " + string.Join(", ", marks.Select(x => x.Name).ToArray()));
                        BuildRoutine.Kickoff(m, marks);
                    });
        }

        private static void Execute(Task t)
        {
            string note = Build.ExecuteBySchedule(t);
            if (note != null) Plugin.Notify(note);
            else Plugin.Log.LogInfo("Build schedule: run " + t.Name + " (" + RampName(Sides(t), t.Rotation) + ")");
        }

        // Metade da diagonal do original.
        internal static float Half(Task t)
        {
            // Root of the two half sizes squared. For example, Olx 3 and Olz 4 give 5. Without an
            // origin it returns 0, so range checks fall back to the bare 50 m.
            return t.HasOrigin ? Mathf.Sqrt(t.Olx * t.Olx + t.Olz * t.Olz) : 0f;
        }

        // Alcance do original mais os 50 m da bancada.
        private static bool Reaches(Task t, Vector3 p)
        {
            return new Vector2(t.Point.x - p.x, t.Point.z - p.z).magnitude <= 50f + Half(t);
        }

        // Bancada a ate 50 m do retangulo do original.
        private static bool AtOrigin(Task t, Piece workbench)
        {
            // The bench offset is turned by -Oang into the rectangle's frame, and each half size
            // is subtracted, clamped at 0, to get the distance to the rectangle's edge. With the
            // center at 0,0, half sizes 5 by 5 and angle 0, a bench at (50,0,3) gives rx 45 and rz
            // 0, so true; at (60,0,0) rx is 55, so false.
            if (t.Type != "mover" && t.Type != "guardar" || !t.HasOrigin || workbench == null) return false;
            var p = workbench.transform.position;
            double ang = -t.Oang * Math.PI / 180;
            double co = Math.Cos(ang), si = Math.Sin(ang);
            var dx = p.x - t.Ox; var dz = p.z - t.Oz;
            var rx = Mathf.Max(0f, Mathf.Abs((float)(dx * co + dz * si)) - t.Olx);
            var rz = Mathf.Max(0f, Mathf.Abs((float)(dz * co - dx * si)) - t.Olz);
            return Mathf.Sqrt(rx * rx + rz * rz) <= 50f;
        }

        /// <summary>
        /// Takes the first pending task of any type whose File equals the given string exactly.
        /// "montada" means built at the destination while the original still stands. With notify
        /// false, the state is still saved and leftovers are still collected, but nothing is logged
        /// or shown.
        /// </summary>
        internal static void Assembled(string file, float x, float z, bool notify = true)
        {
            var all = Read();
            var mover = all.FirstOrDefault(t => t.Situation == "" && t.File == file);
            if (mover == null) return;
            mover.Situation = "montada";
            Save(all);
            BuildRoutine.CollectLeftover(mover);   // se for a ultima tarefa, recolhe a sobra
            if (!notify) return;
            Plugin.Log.LogInfo("Build schedule: " + mover.Name + " built; original still needs dismantling at (" + Mathf.RoundToInt(x) + ", " + Mathf.RoundToInt(z) + ")");
            Plugin.Notify(mover.Name + ": " + Text.T("built. Go to the original to dismantle it") + " (" + Mathf.RoundToInt(x) + ", " + Mathf.RoundToInt(z) + ").");
        }

        // Execucao direta da retirada.
        internal static void TakeNow(Task t)
        {
            Plugin.Instance.StartCoroutine(TakeFromPlace(t));
        }

        // Build montado no ponto planejado: a tarefa fica feita.
        internal static void DidAssemble(string file, Vector3 anchor, float rotation)
        {
            var all = Read();
            // Matches a pending "montar" whose file resolves to the same path, whose anchor lies
            // within 0.05 on the XZ plane, and whose rotation lies within 0.01 degrees, with
            // DeltaAngle wrapping 360.
            var mover = all.FirstOrDefault(t => t.Situation == "" && t.Type == "montar"
                && SameFile(t.File, file) && new Vector2(t.Point.x - anchor.x, t.Point.z - anchor.z).magnitude < 0.05f && Math.Abs(Mathf.DeltaAngle(t.Rotation, rotation)) < 0.01f);
            if (mover == null) return;
            mover.Situation = "feita";
            Save(all);
            BuildRoutine.CollectLeftover(mover);
            var next = BuildRoutine.NextInQueue(all, mover);
            // The choice moves to the next task only if this task was the chosen one. Otherwise
            // the player's current choice is kept.
            if (Same(Chosen(all), mover)) Choose(next);
            Plugin.Log.LogInfo("Build schedule: " + mover.Name + " built; task done" + (next != null ? "; next " + next.Name + " " + Where(next) : ""));
            Plugin.Notify(mover.Name + ": " + Text.T("completed.") + " " + (next != null ? Text.T("Next") + ": " + next.Name + " " + Where(next) + "." : (all.Any(a => a.Situation != "feita") ? "" : Text.T("Build schedule completed."))));
        }

        internal static void OriginalLeft(string file)
        {
            var all = Read();
            var mover = all.FirstOrDefault(t => t.Situation == "montada" && t.File == file);
            if (mover == null) return;
            mover.Situation = "feita";
            Save(all);
            var next = BuildRoutine.NextInQueue(all, mover);
            // Unlike DidAssemble, this also picks the next task when nothing is chosen.
            if (Same(Chosen(all), mover) || Chosen(all) == null) Choose(next);
            Plugin.Log.LogInfo("Build schedule: " + mover.Name + " done" + (next != null ? "; next " + next.Name + " " + Where(next) : ""));
            Plugin.Notify(mover.Name + ": " + Text.T("completed.") + " " + (next != null ? Text.T("Next") + ": " + next.Name + " " + Where(next) + "." : (all.Any(a => a.Situation != "feita") ? "" : Text.T("Build schedule completed."))));
        }

        /// <summary>
        /// One HUD line. Done is first set per condition and then cut by InOrder.
        /// </summary>
        private sealed class Step
        {
            internal string Text;
            internal bool Done;
        }

        // Proxima atualizacao do build marcado.
        private static float next;
        internal static bool MarkedInSchedule;   // a marcada e um mover da agenda com a rotina automatica ativa

        // Atualiza os passos do HUD e os lados da rampa do build marcado.
        internal static void Update()
        {
            // Nothing runs before a local player and a world exist.
            if (Player.m_localPlayer == null || ZNet.World == null) return;
            // Steps refresh at most once a second on unscaled time. Save and Choose zero the timer
            // to force an immediate refresh. InOrder must run after UpdateSteps, because it
            // rewrites the flags UpdateSteps just set.
            if (Time.unscaledTime >= nextSteps) { nextSteps = Time.unscaledTime + 1f; UpdateSteps(); InOrder(); }
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 2f;
            // The marked task is looked up from the file every 2 s, and only while a build is
            // pinned.
            var m = Build.Phase == Phase.Pinned ? CurrentBuild() : null;
            MarkedInSchedule = m != null && m.Situation == "" && m.Type == "mover" && BuildRoutine.Active;
            if (Build.Phase != Phase.Pinned || Build.PreparedTerrain) return;
            // Ramp sides are pushed only for a pending schedule task, and only until the terrain
            // is prepared.
            if (m != null && m.Situation == "") Transit.RampSides = Sides(m);
        }

        // HUD do lado direito: os passos da tarefa escolhida.
        private static float nextSteps;
        private static void Add(string t, bool done) { steps.Add(new Step { Text = t, Done = done }); }
        private static void UpdateSteps()
        {
            // All three outputs reset first. A null title hides the HUD in OnGUI.
            steps.Clear();
            stepsTitle = null;
            wholeList = false;

            // Enquanto a rotina automatica roda, o chip de materiais e o proprio guia.
            if (BuildRoutine.Active)
            {
                stepsTitle = BuildRoutine.Task ?? Text.T("automatic");
                if (BuildRoutine.Notice != null) Add(BuildRoutine.Notice, false);
                return;
            }

            // Faltas em curso: a agenda mostra a lista inteira.
            if (BuildRoutine.Missing.Count > 0)
            {
                stepsTitle = Text.T("Missing materials for the schedule");
                wholeList = true;
                foreach (var kv in BuildRoutine.Missing)
                {
                    Add(kv.Key, true);
                    foreach (var line in kv.Value) Add(line, false);
                }
                return;
            }

            var list = Read();
            var t = Chosen(list);
            if (t == null) return;   // nada escolhido: a agenda nao mostra nada
            stepsTitle = (t.Type == "mover" ? Text.T("Move") + " " : t.Type == "guardar" ? Text.T("Store") + " " : Text.T("Build") + " ") + t.Name;

            if (t.Type == "guardar")
            {
                // The first step counts as done once the task has moved on or its blueprint file
                // exists.
                Add(Text.T("Go to the build and choose the task at the bench"), t.Situation != "" || System.IO.File.Exists(t.File));
                Add(Text.T("In the schedule, choose Run to take out the build and restore the ground"), t.Situation == "feita");
                return;
            }

            bool mover = t.Type == "mover";
            bool concluded = t.Situation != "";
            bool done = t.Situation == "feita";
            var marked = Build.CurrentTask();
            bool atPin = Same(marked, t);
            var pos = Player.m_localPlayer.transform.position;
            float dist = new Vector2(t.Point.x - pos.x, t.Point.z - pos.z).magnitude;
            // Leveling counts as done when the task has moved on, or when this is the pinned build
            // and its terrain is prepared.
            bool atDest = concluded || (atPin && Build.PreparedTerrain);
            bool atOrig = concluded || System.IO.File.Exists(t.File);
            // Distancia do original quando longe: a agenda manda ir ate ele, nao so ate o destino.
            string origTail = "";
            if (mover && t.HasOrigin)
            {
                float dOrig = new Vector2(t.Ox - pos.x, t.Oz - pos.z).magnitude;
                // The distance to the original is added only when the player is more than 3 m from
                // its center.
                if (dOrig > 3f) origTail = " · " + Mathf.RoundToInt(dOrig) + " m";
            }
            Step moverStep = null;
            if (mover)
            {
                moverStep = new Step { Text = Text.T("Go to the build to be moved") + (atOrig ? "" : origTail), Done = atOrig };
                steps.Add(moverStep);
            }

            // Done when pinned, concluded, or within 50 m plus Half of the planned point. With
            // Half 5, a distance of 54 is done, while 56 shows " · 56 m".
            bool task = atPin || concluded || dist <= 50f + Half(t);
            Add(Text.T(mover ? "Go to the build's destination" : "Go to the planned spot") + (task ? "" : " · " + Mathf.RoundToInt(dist) + " m"), task);
            Add(Text.T(mover ? "Build the bench and choose Move here" : "Build the bench and choose the task"), atPin || concluded);

            int have; int need;
            bool showPrep = !atDest && atPin && Build.PrepStones(out have, out need);
            string prep = showPrep ? Text.T("Provide") + " " + need + " " + Text.T("stones to level") + " (" + have + "/" + need + ")"
                : (t.Stones > 0 ? Text.T("Provide") + " " + t.Stones + " " + Text.T("stones to level") : Text.T("Provide the stones to level (the count is calculated on site)"));
            // The measured count is written to a fresh read found by Key. Save zeroes nextSteps,
            // so the steps rebuild on the next Update, and since need then equals Stones, it is
            // not written again.
            if (showPrep && need != t.Stones)
            {
                // Guarda na agenda a contagem calculada no local.
                t.Stones = need;
                var fresh = Read();
                var target = fresh.FirstOrDefault(a => Key(a) == Key(t));
                if (target != null) { target.Stones = need; Save(fresh); }
            }
            // PrepStones is called again for the done test, using the current have and need.
            Add(prep + " (" + RampName(Sides(t), t.Rotation) + ")", atDest || (atPin && Build.PrepStones(out have, out need) && have >= need));

            if (mover) { Add(Text.T("At the bench, choose Run"), concluded); Add(Text.T("Return to the build to be moved") + (done ? "" : origTail), done); }
            else
            {
            Add(Text.T("In the schedule, choose Run to level"), atDest);
            Add(Text.T("Provide the build materials (list on the right)"), done || (atPin && atDest && Build.ReadyToBuild()));
            Add(Text.T("In the schedule, choose Run to build"), done);
            }
        }

        // Passo so vale depois dos anteriores.
        private static void InOrder()
        {
            // A step stays done only if every earlier one is done. For example, [true, false,
            // true] becomes [true, false, false].
            bool prevDone = true;
            foreach (var s in steps) { prevDone = prevDone && s.Done; s.Done = prevDone; }
        }
        private static readonly List<Step> steps = new List<Step>();
        private static string stepsTitle;
        private static bool wholeList;   // faltas em curso: a lista inteira um a um
        private static GUIStyle titleStyle, doneStyle, missingStyle;
        internal static void OnGUI()
        {
            // The HUD hides while menus, maps, inventory, top view or a confirmation dialog are
            // open, or when the player hides the HUD.
            if (stepsTitle == null || Player.m_localPlayer == null || Selector.IsOpen || TopView.IsOpen
                || VanillaConfirmation.Modal || InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen()
                || Hud.IsUserHidden()) return;
            var build = Build.ScreenName;   // cabecalho do HUD ja diz o nome do build escolhido
            // Skipped when the header already names the build, either as an exact match or as a
            // title ending in a space and the name, such as "Move Tower" for "Tower".
            if (build != null && (stepsTitle == build || stepsTitle.EndsWith(" " + build, StringComparison.Ordinal))) return;
            if (titleStyle == null)
            {
                // Primeiro plano claro contra o marrom escuro usado pelos menus.
                titleStyle = MaterialListHUD.Style(18, new Color(1f, 0.91f, 0.66f), TextAnchor.MiddleRight);
                missingStyle = MaterialListHUD.Style(16, new Color(1f, 0.99f, 0.95f), TextAnchor.MiddleRight); // falta: claro, legivel
                doneStyle = MaterialListHUD.Style(16, new Color(1f, 0.98f, 0.89f), TextAnchor.MiddleRight);    // feito: quase branco
                foreach (var style in new[] { titleStyle, missingStyle, doneStyle }) { style.wordWrap = false; style.clipping = TextClipping.Overflow; }
            }
            var save = GUI.matrix;
            // Draws in a 1080-tall reference space. A 1440 screen gives s 1.33 and a 720 screen
            // gives 0.67, while a 600 screen is held at 0.65.
            float s = Mathf.Max(0.65f, Screen.height / 1080f);
            GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
            try
            {
                // Com o painel do build aberto, o HUD se afasta 320 px dele.
                float width = Screen.width / s;
                float height = Screen.height / s;
                // Moves 320 px left while a build panel is open, except when the marked build is
                // an automatic scheduled move.
                float xr = width - 12f - ((Build.Phase != Phase.Idle && !MarkedInSchedule) ? 320f : 0f);
                const float w = 430f;
                float x = xr - w;
                // Abaixo do aviso de estado, a partir de 30% da altura.
                float y = Mathf.Max(height * 0.30f, MaterialListHUD.BelowStatus(s) + 6f);
                MaterialListHUD.Label(new Rect(x, y, w, 28f), Text.T("Schedule") + ": " + stepsTitle, titleStyle);
                y += 32f;
                if (wholeList)
                {
                    // Keys, marked done, use the title style. Each missing item uses the lighter
                    // style, one per line.
                    foreach (var st in steps) { MaterialListHUD.Label(new Rect(x, y, w, 27f), st.Text, st.Done ? titleStyle : missingStyle); y += 27f; }
                    return;
                }
                // Only the first unfinished step is shown. When all are done, "Completed" is drawn
                // with the marker.
                var pend = steps.FirstOrDefault(p => !p.Done);
                if (pend != null) MaterialListHUD.Label(new Rect(x, y, w, 27f), pend.Text, missingStyle);
                else
                {
                    MaterialListHUD.Label(new Rect(x, y, w - 28f, 27f), Text.T("Completed"), doneStyle);
                    GUI.DrawTexture(new Rect(xr - 22f, y + 1f, 20f, 20f), MaterialListHUD.Marker());
                }
            }
            finally { GUI.matrix = save; }
        }

        // Retira o build do lugar e restaura o chao natural.
        private static IEnumerator TakeFromPlace(Task t)
        {
            Plugin.Notify(t.Name + ": " + Text.T("taking the build out and restoring the ground to natural."));
            // Waits for the take-out over a radius of Half plus 2 m.
            yield return Plugin.Instance.StartCoroutine(Transit.TakeAndReset(t.File, Half(t) + 2f));
            // If the original still stands, the task stays pending, so the menu offers the run
            // again.
            if (Transit.StandingOriginal(t.File))
            {
                Plugin.Notify(t.Name + ": " + Text.T("could not take it out; get closer and try again."));
                yield break;
            }
            var all = Read();
            // Matched by Key, since t may come from an older read than this one.
            var mine = all.FirstOrDefault(a => Key(a) == Key(t));
            if (mine != null) { mine.Situation = "feita"; Save(all); }
            var next = BuildRoutine.NextInQueue(all, t);
            // Moves the choice on when nothing is chosen or when this task was the chosen one.
            if (Chosen(all) == null || Key(Chosen(all)) == Key(t)) Choose(next);
            Plugin.Log.LogInfo("Build schedule: " + t.Name + " taken from its place and stored; task done");
            Plugin.Notify(t.Name + ": " + Text.T(BuildRoutine.Active ? "completed." : "stored and taken from its place.") + " " + (next != null ? Text.T("Next") + ": " + next.Name + " " + Where(next) + "." : (all.Any(a => a.Situation != "feita") ? "" : Text.T("Build schedule completed."))));
        }
    }
}
