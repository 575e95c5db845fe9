/*
 * Translates English interface text into Brazilian Portuguese when the game's language, or the
 * Force override, selects Portuguese. Otherwise it hands the text back unchanged. The English
 * string itself is the lookup key. On first use, a flat table of English/Portuguese pairs is split
 * into exact entries, placeholder models turned into anchored regexes, and one alternation regex
 * of fragments. T runs a text through exact match, model match with recursively translated
 * arguments, per-line translation and fragment substitution, while Name allows only the exact
 * match. The language check caches its answer and rereads the game's setting at most once per two
 * seconds of unscaled time, and Numbers picks the matching culture for number formatting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Architect;

/// <summary>
/// Translation layer for the Portuguese (Brazil) surface. The English text is the
/// key of every lookup; the pt-BR value comes from the table below.
/// </summary>
internal static class Text
{
    /// <summary>
    /// Last language answer read from the game, returned as is between refreshes, so a change made
    /// in the game's menu can take a little over two seconds to show here. Only the Portuguese
    /// getter writes it. The locals named pt in Prepare and Translate are separate variables that
    /// hide this field inside those methods.
    /// </summary>
    private static bool pt;
    /// <summary>
    /// Unscaled time of the last read of the game's language. Starting at -10 makes the first call
    /// refresh at once: at time 0 the gap is 0 - (-10) = 10, above the 2 s limit, so the initial
    /// false of the cache is never returned before a real read.
    /// </summary>
    private static float verified = -10f;

    /// <summary>
    /// Override of the language: "pt" forces Portuguese, any other value forces English.
    /// Null means the game's own setting.
    /// </summary>
    internal static string Force;

    /// <summary>Whether the game is set to Brazilian Portuguese (refreshed every 2 s).</summary>
    internal static bool Portuguese
    {
        // The override is checked first and never touches the cache. Otherwise the cached answer
        // is refreshed when it is stale and then returned, so repeated calls within one frame cost
        // only a time comparison.
        get
        {
            // Force is compared exactly and case-sensitively: "pt" gives Portuguese, while "PT",
            // "pt-BR" or an empty string all give English. Setting Force back to null returns to
            // the cached game setting, which may still be up to about 2 s old.
            if (Force != null)
                return Force == "pt";
            // Unscaled time keeps the refresh going while the game is paused or its time scale is
            // 0. The comparison is strict: after a read at 5.0 s, a call at 6.9 s or at exactly
            // 7.0 s returns the cached value, and the first call after 7.0 s, say at 7.01 s, reads
            // again.
            if (Time.unscaledTime - verified > 2f)
            {
                // The timestamp is set before the read is attempted. A read that throws or finds
                // no localization object therefore still counts as a refresh, and the English
                // answer it yields is kept for the next 2 s instead of being retried on every
                // call.
                verified = Time.unscaledTime;
                // Stays null when the localization singleton is absent or the call below throws;
                // the comparison after the try then turns null into English.
                string sel = null;
                // Any exception from the game's localization is swallowed here, so callers of T,
                // Name and Numbers never see it; the language then falls back to English until the
                // next refresh.
                try { sel = Localization.instance == null ? null : Localization.instance.GetSelectedLanguage(); }
                catch { }
                // Any selected language whose name begins with "Portuguese", in any letter case,
                // counts as Portuguese; null or any other name means English. The result
                // overwrites the cache in both directions, so switching the game back to another
                // language turns translation off at the next refresh.
                pt = sel != null && sel.StartsWith("Portuguese", StringComparison.OrdinalIgnoreCase);
            }
            // Between refreshes this returns the value from the last read, without calling into
            // the game.
            return pt;
        }
    }

    /// <summary>
    /// Splits the table into wholes (exact match), models (messages with {0}, kept in
    /// file order) and snippets (fragments substituted inside a sentence that does not
    /// fit any model).
    /// </summary>
    private static Dictionary<string, string> wholes;
    /// <summary>
    /// Each entry pairs an anchored regex built from an English key with its Portuguese format
    /// string, format specifiers removed. It is a list rather than a dictionary because matching is
    /// tried in table order and the first regex that matches wins, so an earlier, more general
    /// model takes priority over a later one that would also fit.
    /// </summary>
    private static List<KeyValuePair<Regex, string>> models;
    /// <summary>
    /// One alternation of every snippet key, longest first. It is built only after snippetPt is
    /// complete, and Translate uses it as its final pass.
    /// </summary>
    private static Regex snippets;
    /// <summary>
    /// Maps each snippet key to its Portuguese for the replacement callback of the snippets regex.
    /// It holds only non-placeholder keys whose trimmed length is at least 4, so its keys are a
    /// subset of those in wholes. When a key repeats, the first value is kept.
    /// </summary>
    private static Dictionary<string, string> snippetPt;

    /// <summary>
    /// Flat list of pairs: each even index holds an English key and the next odd index its
    /// Portuguese. Keys are compared exactly, including letter case and leading or trailing spaces,
    /// so " pieces" and "pieces" are separate entries and the text must carry the same spaces to
    /// match. A key containing {n} or {n:format} becomes a model. Every other key becomes an exact
    /// entry and, when long enough, a snippet. New lines must add both strings together, or every
    /// later pair shifts by one.
    /// </summary>
    private static readonly string[] Table =
    {
        "Native menu unavailable.", "Menu nativo indisponível.",
        "Build schedule: ", "Agenda de obra: ",
        "Could not save the build schedule.", "Não foi possível gravar a agenda de obra.",
        "Build schedule: bench of the chosen task broken; steps ended", "Agenda de obra: bancada da tarefa escolhida quebrada; passos encerrados",
        "original still needs dismantling", "falta desmontar a original",
        "Build", "Montar",
        "Stop the automatic schedule", "Parar a agenda automática",
        "and restore the ground", "e voltar o terreno",
        "Add the marked build", "Anotar a obra marcada",
        "Give up moving", "Desistir de mover",
        "Build schedule: gave up moving ", "Agenda de obra: desistiu de mover ",
        "get closer (within 60 m of the center)", "chegue mais perto (até 60 m do centro)",
        "Hide the missing list", "Esconder a lista do que falta",
        "Build schedule: run marked: ", "Agenda de obra: executar marcadas: ",
        "Build schedule: run ", "Agenda de obra: executar ",
        " built; original still needs dismantling at (", " montada; falta desmontar a original em (",
        "built. Go to the original to dismantle it", "montada. Vá até a original para desmontar",
        "taking the build out and restoring the ground to natural.", "tirando a obra e voltando o terreno ao natural.",
        "could not take it out; get closer and try again.", "não deu para tirar; chegue mais perto e tente de novo.",
        " taken from its place and stored; task done", " tirada do lugar e guardada; tarefa feita",
        "completed.", "concluída.",
        "stored and taken from its place.", "guardada e tirada do lugar.",
        "Next", "Próxima",
        "Build schedule completed.", "Agenda de obra concluída.",
        " built; task done", " montada; tarefa feita",
        "; next ", "; próxima ",
        " done", " feita",
        "automatic", "automática",
        "Missing materials for the schedule", "Falta material para a agenda",
        "Go to the build and choose the task at the bench", "Vá até a obra e escolha a tarefa na bancada",
        "In the schedule, choose Run to take out the build and restore the ground", "Na agenda, escolha Executar para tirar a obra e voltar o terreno",
        "Go to the build to be moved", "Vá até a obra a ser movida",
        "Go to the build's destination", "Vá até o lugar de destino da obra",
        "Go to the planned spot", "Vá até o local planejado",
        "Build the bench and choose Move here", "Construa a bancada e escolha Mover aqui",
        "Build the bench and choose the task", "Construa a bancada e escolha a tarefa",
        "Provide", "Forneça",
        "stones to level", "pedras para aplanar",
        "Provide the stones to level (the count is calculated on site)", "Forneça as pedras para aplanar (a conta sai no local)",
        "At the bench, choose Run", "Na bancada, escolha Executar",
        "Return to the build to be moved", "Volte à obra a ser movida",
        "In the schedule, choose Run to level", "Na agenda, escolha Executar para aplainar",
        "Provide the build materials (list on the right)", "Forneça o material da obra (lista à direita)",
        "In the schedule, choose Run to build", "Na agenda, escolha Executar para construir",
        "Completed", "Concluída",
        "is not in the Build list.", "não está na lista do Montar.",
        "could not mark the build at the schedule spot.", "não deu para marcar a obra no ponto da agenda.",
        " marked at ", " marcada em ",
        "marked. Put the stones in the chest and choose Run in the schedule.", "marcada. Ponha as pedras no baú e escolha Executar na agenda.",
        "Waiting for the current operation.", "Aguardando a operação atual.",
        "the new house sits on top of the original; taking the original out first.", "a casa nova fica em cima da original; tirando a original primeiro.",
        "Wait for the ground to be read.", "Aguarde a leitura do terreno.",
        "preparing the ground", "preparando o terreno",
        "Blueprint ignored during recognition: ", "Blueprint ignorada no reconhecimento: ",
        " of ", " de ",
        " pieces; spot ", " peças; lugar ",
        "Give the blueprint a name.", "Dê um nome para a blueprint.",
        "There are already too many copies with this name.", "Já existem muitas cópias com esse nome.",
        "The selection changed or contains pieces without permission.", "A seleção mudou ou contém peças sem permissão.",
        "Close the container before continuing, or keep it in the blueprint.", "Feche o recipiente antes de continuar, ou preserve-o na blueprint.",
        "Remove the stands from the pieces to be replaced to keep their items.", "Retire os expositores das peças que serão substituídas para preservar seus itens.",
        "Upgrade ground: ", "Terreno do upgrade: ",
        "Plan the upgrade first.", "Falta planejar o upgrade.",
        "Could not mark the new house for the upgrade.", "Não deu para marcar a casa nova do upgrade.",
        "Checking the new house...", "Conferindo a casa nova...",
        "Finish or cancel the current operation.", "Conclua ou cancele a operação atual.",
        "There is an interrupted update. Keep the recovery record before continuing.", "Existe uma atualização interrompida. Preserve o registro de recuperação antes de continuar.",
        "Checking update...", "Conferindo atualização...",
        "Upgrade budget: ", "Orçamento do upgrade: ",
        "Update: ", "Atualização: ",
        "Pending recovery: ", "Recuperação pendente: ",
        "Update interrupted; keep the recovery record.", "Atualização interrompida; preserve o registro de recuperação.",
        "The server did not authorize the update.", "O servidor não autorizou a atualização.",
        "None of your pieces are inside the area.", "Nenhuma peça sua dentro da área.",
        "Reduce the selection area.", "Reduza a área de seleção.",
        "Upgrade: spot by the door ", "Upgrade: lugar pela porta ",
        " pieces match.", " peças coincidem.",
        "Could not confirm a unique alignment with the existing build.", "Não foi possível confirmar um alinhamento único com a obra existente.",
        "Upgrade: spot chosen on the map ", "Upgrade: lugar escolhido no mapa ",
        "Upgrade: fitted to the existing house ", "Upgrade: encaixado na casa existente ",
        " degrees by the player; rotation ", " graus pelo jogador; giro ",
        " at ", " em ",
        "Upgrade: shifted by the player ", "Upgrade: deslocada pelo jogador ",
        " m to ", " m para ",
        "Protected area", "Área protegida",
        "Upgrade: build moved away ", "Upgrade: obra afastada ",
        " m from the protected area to ", " m da área protegida para ",
        "The new build exceeds the bench's range.", "A nova obra ultrapassa o alcance da bancada.",
        "Upgrade: repair ", "Upgrade: consertar ",
        ", only what is missing: ", ", só o que falta: ",
        " piece(s)", " peça(s)",
        "Upgrade: current build ", "Upgrade: obra atual ",
        "no blueprint", "sem blueprint",
        " pieces in the area; keep ", " peças na área; manter ",
        "; additions ", "; acréscimos ",
        "Could not check the support of the new blueprint: ", "Não deu para conferir o suporte da nova blueprint: ",
        "Upgrade cleared with ", "Upgrade liberado com ",
        "The build already matches the blueprint.", "A obra já corresponde à blueprint.",
        "Upgrade: missing ", "Upgrade: faltam ",
        "; chests that pay ", "; baús que pagam ",
        "Update to ", "Atualizar para ",
        " (addition)", " (acréscimo)",
        "reserved chest", "baú reservado",
        "chest", "baú",
        "Chest inside the house at ", "Baú dentro da casa a ",
        "from the bed", "da cama",
        "from the old spot", "do lugar antigo",
        " no roof, ", " sem telhado, ",
        " near fire, ", " perto do fogo, ",
        " no floor; near the bed blocked by: ", " sem piso; perto da cama barrado por: ",
        " comfort pieces now and ", " peças de conforto agora e ",
        "The bench was removed.", "A bancada foi removida.",
        "The build changed. Redo the planning.", "A obra mudou. Refaça o planejamento.",
        "A kept piece was changed during the update.", "Uma peça mantida foi alterada durante a atualização.",
        "Balance changed during the check.", "Saldo mudou durante a conferência.",
        "in use", "em uso",
        "no network", "sem rede",
        "no local owner", "sem dono local",
        "Chest ", "Baú ",
        "Prepare the ground before updating the build.", "Prepare o terreno antes de atualizar a obra.",
        "Update not authorized.", "Atualização não autorizada.",
        "The blueprint changed. Redo the planning.", "A blueprint mudou. Refaça o planejamento.",
        "Do not interact with the chests during the update.", "Não interaja com os baús durante a atualização.",
        "No exclusive access to the pieces to be replaced.", "Sem acesso exclusivo às peças que serão substituídas.",
        "Close the chests before continuing.", "Feche os baús antes de continuar.",
        "The chests changed during the reservation.", "Os baús mudaram durante a reserva.",
        "Could not validate the update: ", "Não foi possível validar a atualização: ",
        "The server did not authorize the update: ", "O servidor não autorizou a atualização: ",
        "The chests changed during authorization.", "Os baús mudaram durante a autorização.",
        "The chests changed before dismantling.", "Os baús mudaram antes da desmontagem.",
        "The build changed during the update.", "A construção mudou durante a atualização.",
        "Update interrupted by the server.", "Atualização interrompida pelo servidor.",
        "The chests were changed.", "Os baús foram alterados.",
        "No access to the old pieces.", "Sem acesso às peças antigas.",
        "The removal was not confirmed.", "A remoção não foi confirmada.",
        "The authorization was interrupted.", "A autorização foi interrompida.",
        "Failed to place ", "Falha ao colocar ",
        "; the update will be reverted.", "; a atualização será revertida.",
        "The chests changed before storing the leftovers.", "Os baús mudaram antes de guardar as sobras.",
        "Update completed", "Atualização concluída",
        "The leftover materials were changed; recovery pending.", "Os materiais das sobras foram alterados; recuperação pendente.",
        "Original chest not yet recovered.", "Baú original ainda não recuperado.",
        "Original inventory unavailable.", "Inventário original indisponível.",
        "Recovery material unavailable.", "Material de recuperação indisponível.",
        "Free up space in the chests; the balance stays in the recovery record.", "Libere espaço nos baús; o saldo permanece no registro de recuperação.",
        "Update reverted; materials returned.", "Atualização revertida; materiais devolvidos.",
        "Update journal: ", "Diário da atualização: ",
        "Construction bench: copy from a previous load removed from the hammer", "Bancada de obra: cópia de carga anterior tirada do martelo",
        "Ready", "Pronta",
        "[<color=yellow><b>$KEY_Use</b></color>] Open build actions", "[<color=yellow><b>$KEY_Use</b></color>] Abrir ações da obra",
        "[<color=yellow><b>$KEY_Use</b></color>] Check dismantling", "[<color=yellow><b>$KEY_Use</b></color>] Conferir desmontagem",
        "legacy migration container created; resource amount unchanged", "recipiente de migracao legado criado; sem alterar quantidade de recursos",
        "legacy chest: amount preserved; not enough space to convert vanilla stacks", "bau legado: quantidade preservada; falta espaco para converter pilhas vanilla",
        "Check build: ", "Conferir obra: ",
        "Check build ", "Conferir obra ",
        " in place; missing ", " no lugar; faltam ",
        " of structure and ", " de estrutura e ",
        " of decoration.", " de decoração.",
        "This blueprint is already complete.", "Essa blueprint já está completa.",
        "Build index: ", "Índice da obra: ",
        "Pending: ", "Pendências: ",
        "Pending: list of ", "Pendências: lista de ",
        " closed with the bench", " encerrada com a bancada",
        "Build list ", "Lista da obra ",
        " piece(s) that were standing returned to the list.", " peça(s) que estavam de pé voltaram para a lista.",
        "pending items of ", "pendências de ",
        " completed", " concluídas",
        "Build completed", "Construção concluída",
        "Build interrupted; check the bench.", "Construção interrompida; confira a bancada.",
        "You can't do that", "Você não pode fazer isso",
        "pending items discarded: structure of ", "pendências descartadas: estrutura de ",
        " is no longer in place", " não está mais no lugar",
        "build refused: ", "obra recusada: ",
        "Do not interact with the chests during the build.", "Não interaja com os baús durante a construção.",
        "; material for the rest returned", "; material do resto devolvido",
        "balance changed while taking out ", "saldo mudou durante retirada de ",
        "Build list: ", "Lista da obra: ",
        "repair: ", "conserto: ",
        "repair at the end of the build: ", "conserto no fim da obra: ",
        "finish the build or dismantling before copying", "termine a obra ou o desmonte antes de copiar",
        "enter a world to copy a build", "entre em um mundo para copiar uma construcao",
        "COPY: aim at the center, adjust the radius with the wheel and click to check and save", "COPIAR: mire o centro, ajuste o raio com a roda e clique para conferir e salvar",
        "none of your pieces inside the area", "nenhuma peça sua dentro da área",
        "the area has too many pieces; reduce the radius", "a área tem peças demais; reduza o raio",
        "You can't do that.", "Você não pode fazer isso.",
        "The area has another player's ward.", "A área tem proteção de outro jogador.",
        "The selection changed; choose the area again.", "A seleção mudou; escolha a área novamente.",
        "Piece without model: ", "Peça sem modelo: ",
        "Piece with changed scale: ", "Há peça com escala alterada: ",
        "Invalid position.", "Posição inválida.",
        "Copy owners: ", "Donos da cópia: ",
        " pieces, ", " peças, ",
        " trees/rocks, ground at ", " árvores/pedras, chão em ",
        "Unsupported hoe parameters.", "Parâmetros da enxada não suportados.",
        "Terrain height unavailable or outside the heightmap limit.", "Altura do terreno indisponível ou fora do limite do heightmap.",
        "Hoe planning exceeded the action limit; no stones were charged.", "Planejamento da enxada excedeu o limite de ações; nenhuma pedra foi cobrada.",
        "Cannot raise this ground with the hoe.", "Não é possível elevar este terreno com a enxada.",
        "The hoe sequence did not reach the build height.", "A sequência da enxada não alcançou a altura da obra.",
        "DISMANTLE: aim at the center, scroll to change the radius, click to mark the area", "DESMONTAR: mire o centro, roda muda o raio, clique marca a área",
        "Dismantle area linked.", "Área de desconstrução vinculada.",
        "Dismantle area canceled.", "Área de desconstrução cancelada.",
        "Dismantle the ", "Desmontar as ",
        " selected pieces?", " peças selecionadas?",
        "Use a construction bench of yours.", "Use uma bancada de obra sua.",
        "server has not released it", "servidor não liberou",
        "get closer (within 60 m)", "chegue mais perto (até 60 m)",
        "the area has a ward that is not yours", "a área tem proteção (ward) que não é sua",
        "no player build in the circle", "nenhuma construção de jogador no círculo",
        "the game does not have ", "o jogo não tem ",
        "no wood for chests: everything stays on the ground", "sem madeira para baú: tudo fica no chão",
        "wood only for ", "madeira só para ",
        " chest(s): the rest stays on the ground", " baú(s): o resto fica no chão",
        "Get enough wood for the chests before dismantling.", "Pegue madeira suficiente para os baús antes de desconstruir.",
        "radius {0:0} m, {1} pieces, {2} chest items → {3} new chest(s)\n", "raio {0:0} m — {1} peças, {2} itens de baús → {3} baú(s) novos\n",
        "Chest search: ", "Busca de baus: ",
        " m from the center.", " m do centro.",
        "Do not interact with the chests during dismantling. Close them and confirm again.", "Não interaja com os baús durante a desconstrução. Feche-os e confirme novamente.",
        "Not enough dry, supported space found in the loaded area. The build was preserved.", "Não encontrei espaço seco e apoiado suficiente na área carregada. A construção foi preservada.",
        "Could not prepare all the chests; the build was preserved.", "Não foi possível preparar todos os baús; a construção foi preservada.",
        "Not enough capacity in the chests; the build was preserved.", "Não há capacidade suficiente nos baús; a construção foi preservada.",
        "Not enough capacity for the chest items; the build was preserved.", "Não há capacidade para os itens dos baús; a construção foi preservada.",
        "The selection changed; confirm the dismantling again.", "A seleção mudou; confirme a desmontagem novamente.",
        "Close the chests before dismantling.", "Feche os baús antes de desconstruir.",
        "another player has a chest from the circle open, try again", "outro jogador está com um baú do círculo — tente de novo",
        " pieces...", " peças...",
        "dismantle stopped at ", "desmonte parado em ",
        " pieces; what already came out is in the chests", " peças; o que já saiu está nos baús",
        "dismantled at ({0:0.0}; {1:0.0}) radius {2:0}: {3} pieces, {4} chests", "desmontado em ({0:0.0}; {1:0.0}) raio {2:0}: {3} peças, {4} baús",
        "Dismantling complete: ", "Desconstrução concluída: ",
        " pieces. ", " peças. ",
        " chests", " baús",
        " stacks of items stayed on the ground.", " pilhas de itens ficaram no chão.",
        "Not enough wood to store the leftovers in another chest.", "Falta madeira para guardar a sobra em outro baú.",
        "Could not find dry, supported ground for the extra chest in the loaded area.", "Não encontrei chão seco e apoiado para o baú adicional na área carregada.",
        "Could not create the extra chest.", "Não foi possível criar o baú adicional.",
        " pieces; 3-second countdown started.", " peças; contagem de 3 segundos iniciada.",
        "<b>Architect: DISMANTLE</b>\n", "<b>Architect — DESMONTAR</b>\n",
        "area marked: confirm in the window\n", "área marcada — confirme na janela\n",
        "<color=lime>click to mark and confirm</color>\n", "<color=lime>clique para marcar e confirmar</color>\n",
        "scroll: radius (Shift: faster)", "roda: raio (Shift: mais rápido)",
        "Owners by place: ", "Donos por lugar: ",
        " pieces with the original owner saved", " peças com o dono original gravado",
        " is not in this world's player history; the authorship stays without it", " não está no histórico de jogadores deste mundo; a autoria fica sem ela",
        "Wait for the game's hoe to load to calculate the stones.", "Aguarde a enxada do jogo carregar para calcular as pedras.",
        "The hoe mechanics were changed and cannot be safely budgeted.", "A mecânica da enxada foi alterada e não pode ser orçada com segurança.",
        "Raising ground requires an unsupported extra material.", "Elevar terreno exige um material adicional não suportado.",
        "Leveling ground is no longer free in this configuration.", "Aplainar terreno deixou de ser gratuito nesta configuração.",
        "Build ", "Obra ",
        " moved to the bench at ", " passou para a bancada em ",
        " (ground prepared together)", " (terreno preparado junto)",
        "Ground preparation: ", "Preparação do terreno: ",
        "no preparation record", "sem registro do preparo",
        "the bench does not have the mark of this preparation", "a bancada não tem a marca deste preparo",
        "the ground heights do not match the preparation", "as alturas do chão não conferem com o preparo",
        "the ground under the build is not at the build height", "o chão sob a obra não está na altura da obra",
        "Terrain unloaded.", "Terreno descarregado.",
        "The build has no loaded terrain.", "A obra não tem terreno carregado.",
        "The game has not confirmed the prepared heights yet. Check the zone borders and try again.", "O jogo ainda não confirmou as alturas preparadas. Confira as divisas de zona e tente novamente.",
        "Bench unavailable.", "Bancada indisponível.",
        "First select the blueprint and the build location.", "Selecione primeiro a blueprint e o lugar da obra.",
        "Get within 60 m of the build center.", "Chegue a até 60 m do centro da obra.",
        "Ground already prepared.", "Terreno já preparado.",
        "Not enough stones to prepare the ground: ", "Faltam pedras para preparar o terreno: ",
        "Upgrade: new house ", "Upgrade: casa nova ",
        " marked for preparation at ", " marcada para o preparo em ",
        "Build: dismantling ", "Montar: desmontando ",
        " (under the build; owner ", " (embaixo da obra; dono ",
        "There are {0} piece(s) under the build ({1}). Dismantle and prepare?", "Há {0} peça(s) embaixo da obra ({1}). Desmontar e preparar?",
        "Prepare ground?", "Preparar terreno?",
        "The ground or the build changed; check the bench.", "O terreno ou a obra mudou; confira a bancada.",
        "Reading the ground again...", "Relendo o terreno...",
        "Prepare ground: ", "Preparar terreno: ",
        "Preparation interrupted; check the ground and the bench material.", "Preparação interrompida; confira o terreno e o material da bancada.",
        "Confirmation of already applied ground: ", "Confirmação do terreno já aplicado: ",
        "The ground was changed, but the preparation could not be confirmed. Check the bench and try again.", "O terreno foi alterado, mas a preparação não pôde ser confirmada. Confira a bancada e tente novamente.",
        "prepare: cleanup done, applying", "preparar: limpeza feita, aplicando",
        "The build, the ground or the chests changed during authorization.", "A obra, o terreno ou os baús mudaram durante a autorização.",
        "The server did not authorize the preparation of this build.", "O servidor não autorizou a preparação desta obra.",
        "Prepare ground: grass removed up to 70 cm from the walls (", "Preparar terreno: grama tirada a até 70 cm das paredes (",
        " points) and returned around (", " pontos) e devolvida em volta (",
        "Upgrade: ground prepared (", "Upgrade: terreno preparado (",
        "Ground ready.", "Terreno pronto.",
        "Ground prepared. Installing the moved build.", "Terreno preparado. Instalando a obra movida.",
        "Moved build not installed after preparation: ", "Obra movida não instalada depois do preparo: ",
        "Ground prepared, but the moved build was not installed: ", "Terreno preparado, mas a obra movida não foi instalada: ",
        "check the bench.", "confira a bancada.",
        "Ground ready, checking the build.", "Terreno pronto, conferindo a obra.",
        "Automatic schedule: breaking ", "Agenda automática: quebrando ",
        " (was in the way of the build; owner ", " (atrapalhava a obra; dono ",
        "piece material: ", "material da peça: ",
        "Choose function: ", "Escolher função: ",
        "Admin: restores natural height and painting in the selected circle. Spawn island only.", "Admin: restaura altura e pintura naturais no círculo selecionado. Somente na ilha de spawn.",
        " pieces; start of list:", " peças; início da lista:",
        " | knows Build: ", " | conhece Montar: ",
        ", Dismantle: ", ", Desmontar: ",
        "rectangle ", "retângulo ",
        "circle radius ", "círculo raio ",
        "RecipeGate unavailable or still loading", "RecipeGate indisponivel ou ainda carregando",
        "RecipeGate must be active to authorize the build", "RecipeGate precisa estar ativo para autorizar a obra",
        "failed to query RecipeGate: ", "falha ao consultar RecipeGate: ",
        "piece missing or disabled", "peca ausente ou desativada",
        "material recipe missing", "receita de materiais ausente",
        "invalid material cost", "custo de material invalido",
        "admin only", "somente admin",
        "server did not respond", "servidor nao respondeu",
        "request changed or authorization expired", "pedido mudou ou autorizacao expirou",
        "server did not authorize", "servidor nao autorizou",
        "invalid server response", "resposta invalida do servidor",
        "Local session unavailable", "Sessão local indisponível",
        "Invalid piece list", "Lista de peças inválida",
        "Invalid or disabled piece", "Peça inválida ou desativada",
        "Invalid removal list", "Lista de remoção inválida",
        "Piece owned by others or not removable", "Peça alheia ou não removível",
        "Invalid or protected piece", "Peça inválida ou protegida",
        "Chest with contents or in use", "Baú com conteúdo ou em uso",
        "Invalid area", "Área inválida",
        "Piece outside the area or protected", "Peça fora da área ou protegida",
        "Invalid piece", "Peça inválida",
        "Chest in use", "Baú em uso",
        "Invalid transfer count.", "Contagem de transferência inválida.",
        "Material list: ", "Lista de materiais: ",
        "Ground", "Terreno",
        "Blueprint location: ", "Lugar da blueprint: ",
        "Build pinned at the saved location of ", "Montar fixado no lugar gravado de ",
        ": at the saved location.", ": no lugar gravado.",
        "Bench menu: ", "Menu da bancada: ",
        "Could not open the bench actions.", "Não foi possível abrir as ações da bancada.",
        "Select a blueprint with the hammer.", "Selecione uma blueprint pelo martelo.",
        "Ground\nprepared", "Terreno\npreparado",
        "Build\nschedule", "Agenda\nde obra",
        "Ground ready. Build available.", "Terreno pronto. Construir obra disponível.",
        "Check the materials and stations.", "Confira os materiais e as estações.",
        "Prepare the ground to unlock the build.", "Prepare o terreno para liberar a construção.",
        "Build upgrade selected.", "Atualização de obra selecionada.",
        "Prepare the ground to unlock the upgrade.", "Prepare o terreno para liberar a atualização.",
        "stopping the build; the material of the missing pieces goes back to the chest", "parando a obra; o material das peças que faltam volta para o baú",
        "Confirm build: ", "Confirmar construção: ",
        "The build was changed.", "A obra foi alterada.",
        "Planning bench\n[<color=yellow><b>$KEY_Use</b></color>] Open build ", "Mesa de planejamento\n[<color=yellow><b>$KEY_Use</b></color>] Abrir obra ",
        " pieces?", " peças?",
        "Build {0} pieces?{1}", "Construir {0} peças?{1}",
        "build released with ", "obra liberada com ",
        " depend on the leveled ground", " dependem do chão aplainado",
        "ground: missing ", "terreno: faltam ",
        "not possible yet: ", "ainda não dá: ",
        "Check the support of the pieces on the ground", "Confira o apoio das peças no terreno",
        "Some pieces are unavailable for this character or server", "Há peças indisponíveis para este personagem ou servidor",
        "no .blueprint in ", "nenhuma .blueprint em ",
        "could not read ", "não consegui ler ",
        ": no piece the game knows", ": nenhuma peça que o jogo conheça",
        "{0}: {1} pieces", "{0}: {1} peças",
        "\npieces the game does not know (left out): ", "\npeças que o jogo não conhece (ficam de fora): ",
        ": height adjusted to the terrain limit, ", ": altura ajustada ao limite do terreno, ",
        "Stone unavailable.", "Pedra indisponível.",
        "not on the hammer", "fora do martelo",
        "locked (biome/material/bench not yet unlocked)", "travada (bioma/material/bancada ainda não liberados)",
        "Move build: ", "Mover obra: ",
        " pieces were already in place; building the ", " peças já estavam no lugar; montando as ",
        " that are missing", " que faltam",
        "no player or no blueprint", "sem jogador ou sem blueprint",
        "Ground needs preparing.", "Falta preparar o terreno.",
        "ground: ", "terreno: ",
        "unfeasible ground: ", "terreno inviável: ",
        "A container touching the build is in use or not allowed to be moved.", "Um recipiente que encosta na obra está em uso ou sem permissão de deslocamento.",
        "The build changed; check the build again.", "A obra mudou; confira a construção novamente.",
        "cannot remove ", "não dá para remover ",
        " that is in the area", " que está na área",
        " piece(s) from other players in the area; other players' builds are not demolished", " peça(s) de outros jogadores na área — construção alheia não é demolida",
        " from other players)", " de outros jogadores)",
        "no material chest within {0:0} m of the bench", "falta baú de material a até {0:0} m da bancada",
        "missing materials: ", "faltam materiais: ",
        "materials available in chests and stacks", "materiais disponíveis nos baús e nas pilhas",
        "Build interrupted: ", "Construção interrompida: ",
        "could not get exclusive access to the chests", "nao consegui acesso exclusivo aos baus",
        "the build changed; check the bench again", "a obra mudou; confira novamente a bancada",
        "the build changed during authorization", "a obra mudou durante a autorizacao",
        "The ground changed; prepare again before building.", "O terreno mudou; prepare novamente antes de construir.",
        ": original owners saved, but only the admin builds under their name", ": donos originais gravados, mas só o admin constrói no nome deles",
        " trees/rocks/plants in the way removed", " árvores/pedras/plantas no caminho retiradas",
        "Move build: weeded under the build over ", "Mover obra: capinado embaixo da obra em ",
        " m², grass restored around it at ", " m², grama devolvida em volta em ",
        "build in stages: ", "obra aos poucos: ",
        "; the rest stays stored to be moved", "; o resto continua guardado para mover",
        "place: ", "lugar: ",
        "Planning without a bench discarded; use the hammer to select again.", "Planejamento sem bancada descartado; use o martelo para selecionar novamente.",
        "saved area of ", "área guardada de ",
        " restored", " de volta",
        "could not find a spot within 24 m that works with just a hoe and stone without burying the floor; try another point or rotation", "não achei lugar em 24 m que dê só com enxada e pedra sem enterrar o piso — tente outro ponto ou giro",
        "flattest spot: ({0:0}; {1:0}), locked; Backspace releases", "lugar mais plano: ({0:0}; {1:0}), travado — Backspace solta",
        "Ground base: first forced capture in zone ", "Base do terreno: primeira captura forçada na zona ",
        "Actions panel: ", "Painel de ações: ",
        "Architect state copied to ", "Estado do Architect copiado para ",
        ". This folder is no longer used.\n", ". Esta pasta não é mais usada.\n",
        "Eyedropper: area ", "Pipeta: área ",
        " with ", " com ",
        " pieces from ", " peças a partir de ",
        " inside the outline: ", " dentro do contorno: ",
        "Eyedropper: build redone, ", "Pipeta: obra refeita, ",
        "Eyedropper: click on ", "Pipeta: clique em ",
        ", build ", ", obra ",
        "Eyedropper: action ", "Pipeta: ação ",
        " pieces, area ", " peças, área ",
        "End budget: ", "Encerrar orçamento: ",
        "Plan upgrade: no bench for the map", "Planejar upgrade: sem bancada para o mapa",
        "Plan upgrade: map area with the bench at ", "Planejar upgrade: área do mapa com a bancada em ",
        "Upgrade plan: ", "Plano de upgrade: ",
        "Discard budget: ", "Descartar orçamento: ",
        "Upgrade budget saved: ", "Orçamento de upgrade salvo: ",
        " pieces in the area (", " peças na área (",
        "No blueprints found.", "Nenhuma blueprint encontrada.",
        "Plan upgrade: blueprint list opened (", "Planejar upgrade: lista de blueprints aberta (",
        " pieces in the area)", " peças na área)",
        "Plan upgrade: area pieces changed; count redone.", "Planejar upgrade: peças da área mudaram; conta refeita.",
        "Materials record: ", "Registro de materiais: ",
        " chests read; ", " baús lidos; ",
        " from another author; ", " de outro autor; ",
        " without access; ", " sem acesso; ",
        " in use; ", " em uso; ",
        " items without identity; ", " itens sem identidade; ",
        "Upgrade planning ended: the bench at ", "Planejamento de upgrade encerrado: a bancada em ",
        " no longer exists.", " não existe mais.",
        "\n[<color=yellow><b>$KEY_Use</b></color>] Update build", "\n[<color=yellow><b>$KEY_Use</b></color>] Atualizar obra",
        "blueprints folder: ", "pasta de blueprints: ",
        "Blueprint owners: ", "Donos da blueprint: ",
        "incomplete piece line", "linha de peca incompleta",
        "unsupported metadata/chest contents", "metadados/conteudo de bau nao suportados",
        "embedded content or altered scale not allowed", "conteudo embutido ou escala alterada nao permitido",
        "invalid piece count", "quantidade de pecas invalida",
        "Architect state copied from profile to ", "Estado do Architect copiado do perfil para ",
        "State copy to the game folder: ", "Cópia do estado para a pasta do jogo: ",
        "blueprints folders: ", "pastas de blueprints: ",
        " loaded; blueprints in ", " carregado; blueprints em ",
        "Deconstruction bench\n[<color=yellow><b>$KEY_Use</b></color>] Check deconstruction request", "Mesa de desconstrução\n[<color=yellow><b>$KEY_Use</b></color>] Conferir pedido de desconstrução",
        "Use the construction bench to open the actions.", "Use a bancada de obra para abrir as ações.",
        "build bench settled on the ground ({0:0.00} m lower)", "bancada da obra assentada no chão ({0:0.00} m abaixo)",
        "Build post materials changed during payment.", "Materiais do posto mudaram durante a cobrança.",
        "Build progress: native window has no text.", "Progresso da obra: janela nativa sem texto.",
        "Simple chest unavailable.", "Baú simples indisponível.",
        "Could not store all leftovers in simple chests.", "Não foi possível guardar todas as sobras em baús simples.",
        "Missing materials: ", "Faltam materiais: ",
        "No safe ground loaded for all leftover chests. Nothing was consumed.", "Não há terreno seguro carregado para todos os baús das sobras. Nada foi consumido.",
        " chests leave; ", " baús saem; ",
        " stacks used; ", " pilhas usadas; ",
        " new chests for leftovers (", " baús novos para as sobras (",
        " inside the house); ", " dentro da casa); ",
        " chests inside the house change place.", " baús de dentro da casa mudam de lugar.",
        "Failed to create chest for leftovers.", "Falha ao criar baú para as sobras.",
        "The space reserved for leftovers changed.", "O espaço reservado para as sobras mudou.",
        "The build is not linked to the bench.", "A obra não está vinculada à bancada.",
        "No permission to reposition a container touching the build.", "Não há permissão para reposicionar um recipiente que encosta na obra.",
        "Close the containers before building.", "Feche os recipientes antes da construção.",
        "No safe loaded place to store the items outside the build. Nothing was demolished.", "Não há um local seguro carregado para guardar os itens fora da obra. Nada foi demolido.",
        "A container was changed before building.", "Um recipiente foi alterado antes da construção.",
        "The space reserved for the items was taken.", "O espaço reservado para os itens foi ocupado.",
        "Container contents changed; the build was interrupted.", "Conteúdo do recipiente mudou; a construção foi interrompida.",
        "Containers repositioned without changing contents: ", "Recipientes reposicionados sem alterar conteúdo: ",
        "Resource recovery: ", "Recuperação de recursos: ",
        "Chest settlement postponed: chest in use.", "Acerto dos baús adiado: baú em uso.",
        "Chest settlement: missing ", "Acerto dos baús: faltou ",
        "The server did not authorize reusing the chests.", "O servidor não autorizou reaproveitar os baús.",
        "Chest settlement: chest did not leave.", "Acerto dos baús: baú não saiu.",
        "Chest settlement: ", "Acerto dos baús: ",
        " paid for the build, ", " pagaram a obra, ",
        "; leftover handed to the player", "; sobra entregue ao jogador",
        "The stack became protected.", "A pilha passou a estar protegida.",
        "Could not remove the authorized stack.", "Não foi possível retirar a pilha autorizada.",
        "ArchitectServer with protocol ", "ArchitectServidor com protocolo ",
        "server state: ", "estado do servidor: ",
        "Station required for ", "Estação necessária para ",
        "Stations required for ", "Estações necessárias para ",
        "Invalid materials balance", "Saldo de materiais inválido",
        "Reset after dismantling: build at ", "Reset depois do desmonte: construção a ",
        " m from the center; no prompt", " m do centro; sem pergunta",
        "Wait for the current operation to finish before resetting the ground.", "Aguarde a operação atual terminar antes de resetar o terreno.",
        "Load the area and its surroundings before resetting.", "Carregue a área e sua vizinhança antes de resetar.",
        "Reset is admin only.", "Reset exclusivo para admin.",
        "Invalid or distant area.", "Área inválida ou distante.",
        "Load the area and its surroundings before resetting. Old modifiers must also be loaded.", "Carregue a área e sua vizinhança antes de resetar. Modificadores antigos também precisam estar carregados.",
        "RESET GROUND (ADMIN): aim at the ground, adjust the radius with the wheel and click to confirm.", "RESETAR TERRENO (ADMIN): mire o chão, ajuste o raio com a roda e clique para confirmar.",
        "Reset natural ground in a radius of ", "Resetar o terreno natural num raio de ",
        " m? This removes elevation, cuts and paint. Constructions may lose support. A backup will be saved before the reset.", " m? Isso remove elevação, cortes e pintura. Construções podem perder apoio. Um backup será salvo antes do reset.",
        "Ground reset: ", "Reset de terreno: ",
        "Reset interrupted. Check the area; the backup is saved before any change.", "Reset interrompido. Confira a área; o backup é salvo antes de qualquer alteração.",
        "The ground changed or exclusive access could not be obtained.", "O terreno mudou ou não foi possível obter acesso exclusivo.",
        "Reset not authorized. The whole area must be on the spawn island and released by the server.", "Reset não autorizado. A área inteira precisa estar na ilha de spawn e liberada pelo servidor.",
        "ground reset by admin: ", "reset de terreno por admin: ",
        " records in radius ", " registros em raio ",
        "Ground restored to natural.", "Terreno restaurado ao natural.",
        "Invalid reset area.", "Área de reset inválida.",
        "An old modifier extends past the circle. Adjust the selection to include it entirely.", "Um modificador antigo ultrapassa o círculo. Ajuste a seleção para incluí-lo por inteiro.",
        "Load the whole area before resetting.", "Carregue toda a área antes de resetar.",
        "Height data unavailable.", "Dados de altura indisponíveis.",
        "Paint unavailable.", "Pintura indisponível.",
        "The ground changed during authorization.", "O terreno mudou durante a autorização.",
        "Reset failed and persisting the restore failed; backup preserved.", "Falha no reset e ao persistir a restauração; backup preservado.",
        "Ground restored, but the grass could not be updated: ", "Terreno restaurado, mas a grama não pôde ser atualizada: ",
        "Automatic schedule: ", "Agenda automática: ",
        " requires a level above 1 of ", " exige nível maior que 1 de ",
        "; the schedule provides only the basic station, without extensions.", "; a agenda fornece somente a estação básica, sem extensões.",
        "missing the stone count for the preparation", "falta a conta de pedras do preparo",
        "The automatic schedule is already in progress.", "A agenda automática já está em andamento.",
        "Automatic schedule: missing material: ", "Agenda automática: falta material: ",
        "Automatic schedule: started with ", "Agenda automática: começou com ",
        " build(s); ", " obra(s); ",
        "the steps are shown on the right side of the screen.", "os passos ficam à direita da tela.",
        "Automatic schedule started; the material left the base. Follow the notice on the right.", "Agenda automática começou; o material saiu da base. Siga o aviso à direita.",
        "Automatic schedule stopped.", "Agenda automática parada.",
        "Automatic schedule: material arrived; starting ", "Agenda automática: o material chegou; começando ",
        "Automatic schedule: material for ", "Agenda automática: material de ",
        " set aside at the central bench", " separado na bancada central",
        "Automatic schedule: the central bench was broken", "Agenda automática: a bancada central foi quebrada",
        "Automatic schedule stopped; leftover reserve: ", "Agenda automática parada; reserva que sobrou: ",
        "Automatic schedule finished; leftover in reserve: ", "Agenda automática concluída; sobra na reserva: ",
        "Missing material for", "Falta material para",
        "return to the central bench", "volte à bancada central",
        "Go to the original house to store it", "Vá até a casa original para guardar",
        "Automatic schedule: store ", "Agenda automática: guardar ",
        "Automatic schedule: storing ", "Agenda automática: guardando ",
        "Removing from place", "Tirando do lugar",
        "Automatic schedule: removing the original of ", "Agenda automática: tirando a original de ",
        " before going to the destination", " antes de ir ao destino",
        "Go to the build site", "Vá até o lugar da obra",
        "There is an existing construction under the build; remove it before preparing.", "Há construção existente embaixo da obra; tire-a antes de preparar.",
        "Placing the bench and the material", "Pondo a bancada e o material",
        "Automatic schedule: prepare ", "Agenda automática: preparar ",
        "Building the house", "Montando a casa",
        "Automatic schedule: resuming the assembly of ", "Agenda automática: retomando a montagem de ",
        "Automatic schedule: building ", "Agenda automática: construindo ",
        "Automatic schedule: using the construction bench already at ", "Agenda automática: usando a bancada de obra que já está em ",
        "Automatic schedule: could not place the bench at ", "Agenda automática: não deu para pôr a bancada em ",
        "Automatic schedule: construction bench placed at ", "Agenda automática: bancada de obra posta em ",
        " chest(s) with the material for ", " baú(s) com o material de ",
        "Schedule leftover: ", "Sobra da agenda: ",
        "Automatic schedule: leftover of ", "Agenda automática: sobra de ",
        " back in the reserve; reserve now ", " de volta à reserva; reserva agora ",
        "Schedule cleanup: ", "Limpeza da agenda: ",
        " chest(s) and ", " baú(s) e ",
        " auxiliary bench(es) dismantled at the build site", " bancada(s) auxiliares desmontados no lugar da obra",
        "Automatic schedule: leftover reserve returned to the base chests: ", "Agenda automática: sobra da reserva de volta aos baús da base: ",
        "; did not fit: ", "; não coube: ",
        "Checking the build's support", "Conferindo o apoio da obra",
        " and another ", " e mais ",
        " pieces are only supported with the ground leveled (colored squares): ", " peças só ficam apoiadas com o chão aplainado (quadrados coloridos): ",
        " pieces may fall even with the ground leveled: ", " peças podem cair mesmo com o chão aplainado: ",
        "material without support rule: ", "material sem regra de suporte: ",
        "support prediction: ", "previsao de suporte: ",
        "support prediction did not converge", "previsao de suporte nao convergiu",
        " (on the ground)", " (no chão)",
        "no support on the current ground: ", "sem apoio no chão atual: ",
        " pieces; with the ground leveled, this many fall: ", " peças; com o chão aplainado caem ",
        " (anchor ", " (âncora ",
        "enough support by the support rules", "apoio suficiente pelas regras de suporte",
        "not enough support in ", "apoio insuficiente em ",
        "Ground not loaded yet.", "Terreno ainda não carregado.",
        "Saved ground limit: ", "Limite do chão gravado: ",
        " ground points differ from the copy", " pontos do chão diferentes da cópia",
        "Remove the rock before leveling.", "Remova a rocha antes de aplainar.",
        " vertex(es) of the rotated build adjusted to the cell they fall in", " vértice(s) da obra girada acertados pela célula onde caem",
        "Wait for the ground base to load.", "Aguarde a base do terreno carregar.",
        "Ground exceeds the 8 m limit above or below natural.", "Terreno ultrapassa o limite de 8 m acima ou abaixo do natural.",
        "Ground exceeds the 8 m limit from the hoe's effective base.", "Terreno ultrapassa o limite de 8 m da base efetiva da enxada.",
        "Also load the ground on the sides of the build.", "Carregue também o terreno nas laterais da obra.",
        " strip points in a warded area stay as they are", " pontos da faixa em área protegida ficam como estão",
        "Saved ground: ", "Chão gravado: ",
        " points next to an existing building stay as they are", " pontos junto de construção existente ficam como estão",
        "No room for the ramp without changing the support of buildings or exceeding the ground limit.", "Não há espaço para a rampa sem alterar o apoio de construções ou exceder o limite do terreno.",
        "The ground exceeds the 8 m limit above or below natural.", "O terreno ultrapassa o limite de 8 m acima ou abaixo do natural.",
        "The ground or its side exceeds the 8 m limit from the hoe's effective base.", "O terreno ou sua lateral ultrapassa o limite de 8 m da base efetiva da enxada.",
        "Wait for the ground record to load.", "Aguarde o registro do terreno carregar.",
        "The ground or its side is warded.", "O terreno ou sua lateral tem proteção.",
        "check: start ", "conferir: inicio ",
        "Ground changed, is unavailable, or exceeds the heightmap limits.", "Terreno mudou, está indisponível ou excede os limites do heightmap.",
        "Natural height unavailable or heightmap limit exceeded.", "Altura natural indisponível ou limite do heightmap excedido.",
        "The ground deltas cannot be saved safely.", "Os deltas de terreno não podem ser gravados com segurança.",
        "Failed to save and to persist the ground restoration.", "Falha ao salvar e ao persistir a restauração do terreno.",
        "Ground prepared, but the grass could not be updated: ", "Terreno preparado, mas não foi possível atualizar a grama: ",
        "ground not loaded yet", "terreno ainda nao carregado",
        "floor below sea level", "piso abaixo do mar",
        "floor below sea level (", "piso abaixo do mar (",
        "exceeds the 8 m ground limit (", "passa do limite de 8 m do terreno (",
        "rock in the way (", "rocha no caminho (",
        "ground not loaded (", "terreno não carregado (",
        " points), move closer", " pontos) — chegue mais perto",
        "raise to y = {0:0.0} (up to {1:0.0} m) in {2} m² in the area x {3:0}…{4:0}, z {5:0}…{6:0}{7}", "suba até y = {0:0.0} (até {1:0.0} m) em {2} m² na área x {3:0}…{4:0}, z {5:0}…{6:0}{7}",
        " m² need stone (raise)", " m² precisam de pedra (elevar)",
        "lower {0} m² with the hoe (up to {1:0.0} m)", "baixe {0} m² com a enxada (até {1:0.0} m)",
        " m² of ground covering the floor", " m² de terra cobrindo o piso",
        "first hit the X ({0} {1:0.00} m), then stay on it and level around it", "acerte primeiro o X ({0} {1:0.00} m), depois fique nele e nivele em volta",
        "stay on the red X and level around with the hoe", "fique no X vermelho e nivele com a enxada em volta",
        "INFEASIBLE: ", "INVIÁVEL: ",
        " pieces may fall (the build is made anyway): ", " peças podem cair (a obra sai assim mesmo): ",
        "Transit: ", "Trânsito: ",
        " piece(s) with an old move mark become normal pieces", " peça(s) com marca de mudança antiga entram como peças normais",
        "Move build: pieces that cannot go along: ", "Mover obra: peças que não podem ir junto: ",
        "The area has ", "A área tem ",
        " piece(s) that cannot go along (from another player or the construction bench). Adjust the area.", " peça(s) que não podem ir junto (de outro jogador ou a bancada de obra). Ajuste a área.",
        "This build is already stored for moving.", "Essa obra já está guardada para mover.",
        "Build schedule (diag): in the area ", "Agenda de obra (diag): na área ",
        " at (", " em (",
        " outside the list=", " fora da lista=",
        "None of your pieces are in the original build area.", "Nenhuma peça sua na área da obra original.",
        " piece(s) that cannot go along (from another player or the construction bench).", " peça(s) que não podem ir junto (de outro jogador ou a bancada de obra).",
        "Move build refused: ", "Mover obra recusado: ",
        "Move with ground: ground in ", "Mover com terreno: chão em ",
        " trees/rocks", " árvores/pedras",
        " pieces stored in ", " peças guardadas em ",
        "; the original stays protected and without chests until the new one is built", "; a original fica protegida e sem os baús até a nova ser montada",
        "Build stored for moving: ", "Obra guardada para mover: ",
        ". Build it at a construction bench.", ". Monte numa bancada de obra.",
        "Move build: given up; the original is back (", "Mover obra: desistência; a original voltou (",
        " fully built; the original had already left", " montada inteira; a original já tinha saído",
        " fully built; the original leaves on the next visit", " montada inteira; a original sai na próxima visita",
        " pieces remain stored in ", " peças continuam guardadas em ",
        " piece(s) of the original without the mark vanished again", " peça(s) da original sem a marca sumiram de novo",
        "Move build: the original of ", "Mover obra: a original de ",
        " is no longer in the world", " já não está no mundo",
        "Move build: removing the original first was refused: ", "Mover obra: tirar a original antes recusado: ",
        "Could not remove the original: ", "Não deu para tirar a original: ",
        "Move build: original of ", "Mover obra: original de ",
        " removed before building (", " tirada antes de montar (",
        " trees/rocks); the record stays stored", " árvores/pedras); o registro continua guardado",
        "Build schedule: ground of ", "Agenda de obra: terreno de ",
        " back to the world's ground within a radius of ", " de volta ao do mundo num raio de ",
        "Move build: erasing the original was refused: ", "Mover obra: apagar a original recusado: ",
        " trees/rocks of the original erased", " árvores/pedras da original apagadas",
        "Move build: ground of the original back to the world's ground within a radius of ", "Mover obra: terreno da original de volta ao do mundo num raio de ",
        " from the new place kept", " do lugar novo mantidos",
        " pieces of the original of ", " peças da original de ",
        " were not loaded)", " não estavam carregadas)",
        "Repair ground: ", "Chão do reparo: ",
        "Move build (admin): same ground in ", "Mover obra (admin): chão igual em ",
        " points, transition in ", " pontos, transição em ",
        ", painting in ", ", pintura em ",
        " without ground loaded)", " sem terreno carregado)",
        " trees/rocks recreated", " árvores/pedras recriadas",
        " support colliders", " colisores de apoio",
        "nature gradually: start area ", "natureza aos poucos: inicio area ",
        "nature gradually: end, ", "natureza aos poucos: fim, ",
        "There is warded vegetation or stone in the blueprint or the ramp.", "Há vegetação ou pedra protegida na planta ou na rampa.",
        "The ramp's nature is now warded.", "A natureza da rampa passou a estar protegida.",
        "Top view map: ", "Mapa de cima: ",
        " does not match the build; drawing opened for positioning", " não casa com a obra; desenho aberto para posicionar",
        "Top view map: no construction bench nearby", "Mapa de cima: sem bancada de obra por perto",
        "Top view map: action ", "Mapa de cima: ação ",
        " in the area ", " na área ",
        "Top view map: place confirmed ", "Mapa de cima: lugar confirmado ",
        "Bench area: island boundary loaded from the server file.", "Área da bancada: delimitação da ilha carregada do arquivo do servidor.",
        "Bench area: spawn island ready on the server (", "Área da bancada: ilha de spawn pronta no servidor (",
        " cells).", " células).",
        "Bench area: could not delimit the island; new benches stay blocked.", "Área da bancada: não foi possível delimitar a ilha; novas bancadas ficam bloqueadas.",
        "Could not save the island boundary: ", "Não foi possível salvar a delimitação da ilha: ",
        "construction bench outside the spawn island unmarked at ", "bancada de obra fora da ilha de spawn desmarcada em ",
        "Invalid request", "Pedido inválido",
        "Unauthorized", "Sem autorização",
        "Position too far", "Posição distante",
        "Invalid mesh", "Malha inválida",
        "player registry: ", "cadastro do jogador: ",
        "Previous configuration migrated to renritix.", "Configuracao anterior migrada para renritix.",
        "configuration migration: ", "migracao de configuracao: ",
        "false turns Architect off for everyone immediately (a build in progress stops and returns the material).", "false desliga o Architect de todo mundo na hora (obra em andamento para e devolve o material).",
        "false turns off only Select/Build (building a blueprint). Dismantle keeps working if enabled.", "false desliga só Selecionar/Montar (construir blueprint). Desmontar continua se estiver ligado.",
        "false turns off only Dismantle.", "false desliga só o Desmontar.",
        "Who can use it, comma separated: character name or Steam id (76561198... or Steam_76561198...). ", "Quem pode usar, separado por vírgula: nome do personagem ou id Steam (76561198... ou Steam_76561198...). ",
        "* = everyone. Empty = nobody. Anyone not on the list is refused and recorded in the server log. ", "* = todos. Vazio = ninguém. Quem não está na lista é recusado e fica no log do servidor. ",
        "Who can modify other people's houses (build, update, furnish, dismantle and copy), comma separated: ", "Quem pode mexer nas casas dos outros (montar, atualizar, mobiliar, desmontar e copiar), separado por vírgula: ",
        "character name or Steam id, as in Habilitados. Must also be in Habilitados. Empty = nobody. ", "nome do personagem ou id Steam, como em Habilitados. Também precisa estar em Habilitados. Vazio = ninguém. ",
        "New pieces are placed under the name of the owner of the construction bench used.", "As peças novas ficam no nome do dono da bancada de obra usada.",
        "Automatic list of nicknames associated with the IDs seen by the server. Lookup only: it does not allow anyone. ", "Lista automatica de nicks associados aos IDs vistos pelo servidor. Apenas consulta: nao libera ninguem. ",
        "To allow someone, copy a nickname or ID from this list into Habilitados (comma separated). ", "Para liberar, copie um nick ou ID desta lista para Habilitados (separados por virgula). ",
        "The ID keeps the permission even if the character changes name.", "O ID mantem a permissao mesmo se o personagem trocar de nome.",
        "Known character names, comma separated, ready to copy into Habilitados. ", "Nomes de personagem conhecidos, separados por virgula, prontos para copiar para Habilitados. ",
        "Automatic lookup list: does not grant permissions.", "Lista automatica de consulta: nao concede permissoes.",
        "Allows new construction benches only on the natural island of the initial altar. Area computed and kept only on the server; no seed or map is sent to the client. Local play is independent.", "Permite novas bancadas de obra apenas na ilha natural do altar inicial. Área calculada e mantida somente no servidor; não envia seed ou mapa ao cliente. O jogo local é independente.",
        "Where building and dismantling are allowed. Empty = anywhere. Each area: Name@x,z,radius, and, optionally, ", "Onde pode montar e desmontar. Vazio = em qualquer lugar. Cada área: Nome@x,z,raio — e, se quiser, ",
        ":player1,player2 so that only they can use it (without this, it applies to all Habilitados). ", ":jogador1,jogador2 para só esses poderem nela (sem isso, vale para todos os Habilitados). ",
        "Separate areas with a semicolon. E.g.: Vila@120,-340,60; Porto@500,200,40:Bjorn,Astrid. ", "Separe as áreas com ponto e vírgula. Ex.: Vila@120,-340,60; Porto@500,200,40:Bjorn,Astrid. ",
        "The whole build (and the dismantle circle) must fit inside an area of the player. ", "A obra inteira (e o círculo do desmonte) precisa caber dentro de uma área do jogador. ",
        "x and z are world coordinates (the ones on the map).", "x e z são as coordenadas do mundo (as do mapa).",
        "How much the ground under the foundation can be above or below the floor (m).", "Quanto o chão sob a fundação pode ficar acima ou abaixo do piso (m).",
        "Above this the place is infeasible (the hoe only raises/lowers up to 8 m from the original ground).", "Acima disso o lugar é inviável (a enxada só sobe/desce até 8 m do terreno original).",
        "Reach for materials in chests and stacks around the construction bench (m).", "Alcance para materiais em baús e pilhas ao redor da bancada de obra (m).",
        "Maximum pieces drawn in the ghost (costs FPS).", "Máximo de peças desenhadas no fantasma (pesa no FPS).",
        "How many pieces the build places per frame.", "Quantas peças a obra coloca por quadro.",
        "How many times faster than the game's hammer the build places and removes pieces (build, dismantle, update and furnish). 1 = game pace.", "Quantas vezes mais rápido que o martelo do jogo a obra coloca e retira peças (montar, desmontar, atualizar e mobiliar). 1 = ritmo do jogo.",
        "no automatic cfg reload: ", "sem recarga automática do cfg: ",
        "turned off on the server", "desligado no servidor",
        "you are not on the server's enabled list", "você não está na lista de habilitados do servidor",
        "refused (not on the Habilitados list): ", "recusado (fora da lista Habilitados): ",
        "Areas with error in the server cfg", "Areas com erro no cfg do servidor",
        "no area allowed for you", "nenhuma área liberada para você",
        "area ", "área ",
        "missing x, z and radius", "faltam x, z e raio",
        "too many numbers (use a dot as decimal: 120.5)", "números demais (use ponto como decimal: 120.5)",
        "radius must be greater than zero", "raio precisa ser maior que zero",
        "invalid coordinate", "coordenada inválida",
        "Areas with error (\"", "Areas com erro (\"",
        ", nobody builds or dismantles until fixed", " — ninguém monta nem desmonta até corrigir",
        ", without Build", ", sem Montar",
        ", without Dismantle", ", sem Desmontar",
        "AREAS WITH ERROR: everything blocked", "ÁREAS COM ERRO: tudo bloqueado",
        "no area limit", "sem limite de área",
        " area(s)", " área(s)",
        "outside the areas allowed by the server", "fora das áreas liberadas pelo servidor",
        "invalid request", "pedido inválido",
        "no enabled admin permission", "sem permissão de admin habilitado",
        "center too far or invalid position", "centro distante ou posição inválida",
        "outside the spawn island or the authorized area", "fora da ilha de spawn ou da área autorizada",
        "terrain reset authorized for admin at ", "reset de terreno autorizado para admin em ",
        "terrain reset refused: ", "reset de terreno recusado: ",
        "recipe catalog not loaded", "catalogo de receitas nao carregado",
        "wait before validating again", "aguarde para validar novamente",
        "Build turned off on the server", "Montar desligado no servidor",
        "invalid number of pieces", "numero de pecas invalido",
        "piece outside the catalog: ", "peca fora do catalogo: ",
        "invalid demolition list", "lista de demolicao invalida",
        "server did not identify the player: demolition refused", "servidor nao identificou o jogador: demolicao recusada",
        "demolition not confirmed by the server", "demolicao nao confirmada pelo servidor",
        "piece from another player in the area: demolition refused", "peca de outro jogador na area: demolicao recusada",
        "chest with contents or in use: demolition refused", "bau com conteudo ou em uso: demolicao recusada",
        "extra content not allowed in the request", "conteudo extra nao permitido no pedido",
        "server authorized all pieces", "servidor autorizou todas as pecas",
        "Dismantle turned off on the server", "Desmontar desligado no servidor",
        "invalid piece list", "lista de pecas invalida",
        "server did not identify the player: dismantle refused", "servidor nao identificou o jogador: desmonte recusado",
        "dismantle not confirmed by the server", "desmonte nao confirmado pelo servidor",
        "piece from another player in the circle: dismantle refused", "peca de outro jogador no circulo: desmonte recusado",
        "server authorized the dismantle", "servidor autorizou o desmonte",
        "Architect: Build", "Architect: Montar",
        "Architect: Copy blueprint", "Architect: Copiar blueprint",
        "Architect: Dismantle", "Architect: Desmontar",
        "Architect: Select build", "Architect: Selecionar obra",
        "Click a build to choose what to do. Q switches to area.", "Clique numa obra para escolher o que fazer. Q troca para área.",
        "Architect: Plan upgrade", "Architect: Planejar upgrade",
        "Material estimate. Does not dismantle or build anything.", "Orçamento de materiais. Não desmonta nem constrói.",
        "Aim at the building, select its pieces and save a named blueprint.", "Mire a area da construcao, selecione as pecas e salve uma blueprint com nome.",
        "Construction bench", "Bancada de obra",
        "Construction crate", "Caixote da obra",
        "Architect crate: 56 slots, using the game's normal stack sizes.", "Caixote do Architect: 56 espaços, respeitando as pilhas normais do jogo.",
        "Planning table", "Mesa de planejamento",
        "Dismantling table", "Mesa de desconstrução",
        "Architect planning post. Keeps the requirements and function of the workbench.", "Posto de planejamento do Architect. Conserva os requisitos e a funcao da bancada de madeira.",
        "Build materials in normal stacks; linked chests nearby also count.", "Materiais da obra em pilhas normais; os baus vinculados proximos tambem entram na contagem.",
        "Architect: Construction", "Architect: Construção",
        "Architect: Dismantling", "Architect: Desconstrução",
        "Furnish", "Mobiliar",
        "Check build", "Conferir obra",
        "Selected build: ", "Obra selecionada: ",
        "Being prepared", "Em preparação",
        "Selected upgrade: ", "Atualização selecionada: ",
        "] Upgrade build", "] Atualizar obra",
        "Planning table\n[<color=yellow><b>$KEY_Use</b></color>] Open build ", "Mesa de planejamento\n[<color=yellow><b>$KEY_Use</b></color>] Abrir obra ",
        "] Open build ", "] Abrir obra ",
        "] Review dismantling request", "] Conferir pedido de desconstrução",
        "Place a construction bench to link the selection.", "Coloque uma bancada de obra para vincular a seleção.",
        "The construction bench is only allowed on the spawn island.", "Bancada de obra permitida somente na ilha de spawn.",
        "Waiting for the server to confirm the area.", "Aguardando confirmação da área pelo servidor.",
        "Redo Plan upgrade with the hammer to mark this build's area.", "Refaça o Planejar upgrade no martelo para marcar a área desta obra.",
        "select a blueprint and confirm the area in Build before using the table", "selecione uma blueprint e confirme a area em Montar antes de usar a mesa",
        "Build: ", "Obra: ",
        "Structure", "Estrutura",
        " (level {0})", " (nível {0})",
        "Furniture", "Mobília",
        "Building", "Montando",
        "Dismantling", "Desmontando",
        "Furnishing", "Mobiliando",
        " pieces", " peças",
        "Moved build ", "Obra movida ",
        "Yes", "Sim",
        " (to be moved)", " (a ser movida)",
        "click to mark and confirm", "clique para marcar e confirmar",
        "Reset the terrain to the original?", "Resetar o terreno ao original?",
        "Work\nschedule", "Agenda\nde obra",
        "Work schedule", "Agenda de obra",
        "With ramp", "Com rampa",
        "No ramp", "Sem rampa",
        "with ramp", "com rampa",
        "no ramp", "sem rampa",
        "ramp only", "rampa só",
        "front", "frente",
        "back", "trás",
        "left", "esquerda",
        "right", "direita",
        "north", "norte",
        "south", "sul",
        "east", "leste",
        "west", "oeste",
        "Work schedule is empty.", "Agenda de obra vazia.",
        "Move", "Mover",
        "Add", "Anotar",
        "added to the work schedule", "anotada na agenda de obra",
        "Mark a build with the hammer to add it.", "Marque uma obra pelo martelo para anotar.",
        "Move with the terrain?", "Mover com o terreno?",
        "Pieces only", "Só as peças",
        "With terrain", "Com terreno",
        "No", "Não",
        "Leave the area", "Saia da área",
        "Cancel", "Cancelar",
        "Builds", "Construções",
        "Next blueprint", "Próxima blueprint",
        "No builds", "Nenhuma construção",
        "Blueprint name", "Nome da blueprint",
        "Click here to select", "Clique aqui para selecionar",
        "Drag to move the map · wheel zooms · Ctrl+K closes", "Arraste para mover o mapa · roda aproxima · Ctrl+K fecha",
        "Draw the area: click and drag", "Desenhe a área: clique e arraste",
        "Right button moves the map · wheel zooms · Ctrl+K closes", "Botão direito move o mapa · roda aproxima · Ctrl+K fecha",
        "What to do with this area?", "O que fazer com a área?",
        "Dismantle", "Desmontar",
        "Copy blueprint", "Copiar blueprint",
        "Move build", "Mover obra",
        "Click where you want the build, or drag the drawing", "Clique onde quer a obra, ou arraste o desenho",
        "Confirm place", "Confirmar lugar",
        "Wheel turns 22.5° (Shift: 90°) · right button moves the map · Ctrl+wheel zooms · Ctrl+K closes", "Roda gira 22,5° (Shift: 90°) · botão direito move o mapa · Ctrl+roda aproxima · Ctrl+K fecha",
        "Copy or move the build?", "Copiar ou mover a obra?",
        "{0}: at its saved place.", "{0}: no lugar gravado.",
        "Build: {0} pieces. Click it to choose.", "Obra: {0} peças. Clique nela para escolher.",
        "Build: {0} pieces", "Obra: {0} peças",
        "Repair or upgrade", "Consertar ou upgrade",
        "Choose", "Escolher",
        "Place the blueprint on the map.", "Posicione a blueprint no mapa.",
        "{0} pieces", "{0} peças",
        "Choose action", "Escolher ação",
        "Selecting: build", "Selecionando: obra",
        "Selecting: circle", "Selecionando: círculo",
        "Selecting: square", "Selecionando: quadrado",
        "Selecting: rectangle", "Selecionando: retângulo",
        "Cancel\nall", "Cancelar\ntudo",
        "Cancel everything at this bench?", "Cancelar tudo nesta bancada?",
        "All cancelled.", "Tudo cancelado.",
        "Dismantling marked at this bench.", "Desmonte marcado nesta bancada.",
        "Copy marked at this bench.", "Cópia marcada nesta bancada.",
        "Select a build with the hammer.", "Selecione uma obra pelo martelo.",
        "Prepare the terrain at the bench.", "Prepare o terreno na bancada.",
        "The build is no longer here.", "A obra não está mais aqui.",
        "Reset the area's terrain ({0} m) too? A backup is saved first.", "Resetar o terreno da área ({0} m) também? Um backup é salvo antes.",
        "Dismantle {0} pieces?", "Desmontar {0} peças?",
        "Choose what to do.", "Escolha o que fazer.",
        "Build: {0} pieces ({1} yours)", "Obra: {0} peças ({1} suas)",
        "No pieces in the area", "Nenhuma peça na área",
        "Update build", "Atualizar obra",
        "Select\nbuild", "Selecionar\nobra",
        "Click a piece of the build.", "Clique numa peça da obra.",
        "Take the hammer to select the build.", "Pegue o martelo para selecionar a obra.",
        "Select the build again with the pipette.", "Refaça a seleção pela pipeta.",
        "Repair {0}? {1} piece(s) go in; nothing comes out.", "Consertar {0}? Entram {1} peça(s); nada sai.",
        "Nothing to repair.", "Nada a consertar.",
        "{0}: repairing.", "{0}: consertando.",
        "Move the build?", "Mover a obra?",
        "Cancel moving the build?", "Desistir de mover a obra?",
        "The area has {0} piece(s) that cannot go along (another player's or the construction bench). Adjust the area.", "A área tem {0} peça(s) que não podem ir junto (de outro jogador ou a bancada de obra). Ajuste a área.",
        "Build stored for moving: {0}. Build it at a construction bench.", "Obra guardada para mover: {0}. Monte numa bancada de obra.",
        "Ground needs preparing", "Falta preparar o terreno",
        "missing materials:", "faltam materiais:",
        "put a chest", "ponha um baú",
        "existing construction under", "construção existente embaixo",
        "existing construction under the build", "construção existente embaixo da obra",
        "no material chest", "falta baú de material",
        "Station required", "Estação necessária",
        "Stations required", "Estações necessárias",
        "Upgrade", "Atualização",
        "Check", "Conferência",
        "Build leftovers", "Sobras da obra",
        "Head", "Cabeça",
        "Blade", "Lâmina",
        "Architect: Reset terrain", "Architect: Resetar terreno",
        "#Description:Copy of the build; no inventories or damage state.", "#Description:Copia da construcao; sem inventarios ou estado de dano.",
        "#Description:Build in transit", "#Description:Obra em trânsito",
        "Close", "Fechar",
        "Store", "Guardar",
        "chosen", "escolhida",
        "Run", "Executar",
        "remove", "tirar",
        "the original came back.", "a original voltou.",
        "Hide the steps", "Esconder os passos",
        "Schedule", "Agenda",
        " rotation ", " giro ",
        "Recognize ", "Reconhecer ",
        "; remove ", "; retirar ",
        "; place ", "; colocar ",
        " stay).", " ficam).",
        "Missing materials.", "Faltando material.",
        " (kept)", " (mantida)",
        "; refused: ", "; recusados: ",
        " collide, ", " colidem, ",
        "Upgrade: structure now; ", "Upgrade: estrutura agora; ",
        " pending.", " pendentes.",
        "gone", "sumiu",
        "inventory differs", "inventario diferente",
        " recycle=", " reciclar=",
        " removed=", " removido=",
        "differential update: pending ", "atualizacao diferencial: pendentes ",
        "; kept ", "; mantidas ",
        ", new ", ", novas ",
        ", removed ", ", retiradas ",
        "folder ", "pasta ",
        "Not enough materials: ", "Materiais insuficientes: ",
        "Material changed during authorization", "material mudou durante autorizacao",
        " placed; remaining ", " colocadas; restam ",
        "placed ", "colocadas ",
        "saved: ", "salva: ",
        "copy blueprint: ", "copiar blueprint: ",
        "Blueprint copied: ", "Blueprint copiada: ",
        " points)", " pontos)",
        "cost: start points ", "custo: inicio pontos ",
        " main ", " principais ",
        "returns: ", "volta: ",
        " reserved; ", " reservados; ",
        " spots, up to ", " locais, ate ",
        "dismantle refused: ", "desmonte recusado: ",
        "dismantling ", "desmontando ",
        "Dismantle confirmed: ", "Desmonte confirmado: ",
        "dismantling...", "desmontando...",
        "Account ", "Conta ",
        "prepare: button", "preparar: botao",
        "Not enough stones.", "Pedras insuficientes.",
        "prepare: applied", "preparar: aplicado",
        "prepare: flow, compilers", "preparar: fluxo, compilers",
        "prepare: compilers ready", "preparar: compilers prontos",
        "prepare: weeded ", "preparar: capinado ",
        " | active ", " | ativa ",
        " | linked ", " | ligada ",
        "hammer: ", "martelo: ",
        "Eyedropper: ", "Pipeta: ",
        " barrier(s)", " barreira(s)",
        " by contact, +", " por contato, +",
        "; seed ", "; semente ",
        ", alive ", ", vivas ",
        "Upgrade stock: ", "Estoque upgrade: ",
        " materials.", " materiais.",
        "Upgrade: shifted ", "Upgrade: deslocada ",
        "Upgrade: extra rotation = ", "Upgrade: giro extra = ",
        "invalid position/rotation: ", "posicao/rotacao invalida: ",
        "unknown piece: ", "peca desconhecida: ",
        "invalid transform", "transformacao invalida",
        " files)", " arquivos)",
        "Unknown material: ", "Material desconhecido: ",
        "Reposition containers: ", "Reposicionar recipientes: ",
        " stayed", " ficaram",
        "; this Architect speaks ", "; este Architect fala o ",
        "Leveling", "Aplainando",
        "; reserve now ", "; reserva agora ",
        "Preview", "Visualizar",
        "Calculate", "Calcular",
        " types", " tipos",
        "warning: ", "aviso: ",
        "support: ", "suporte: ",
        "Repair: ", "Reparo: ",
        "plan: start ", "plano: inicio ",
        "plan: strip ", "plano: faixa ",
        " width ", " largura ",
        "plan: fixed ", "plano: fixos ",
        "plan: islands ", "plano: ilhas ",
        "plan: ", "plano: ",
        "plan: ramp attempt ", "plano: rampa tentativa ",
        " fixed ", " fixos ",
        "plan: protection and cost, points ", "plano: protecao e custo, pontos ",
        "plan: end, stones ", "plano: fim, pedras ",
        " uses ", " usos ",
        "apply: start", "aplicar: inicio",
        "enough support", "apoio suficiente",
        "raise", "suba",
        "lower", "baixe",
        "even leveled, ", "mesmo aplainado, ",
        "): search=", "): busca=",
        " objects=", " objetos=",
        " ghost=", " fantasma=",
        " placed=", " colocadas=",
        " owners=", " donos=",
        " points, ", " pontos, ",
        " deleted", " apagadas",
        "nature: start area ", "natureza: inicio area ",
        "nature: end, ", "natureza: fim, ",
        " objects, ", " objetos, ",
        " objects", " objetos",
        " collider ", " colisor ",
        " by ", " por ",
        " (creator ", " (criador ",
        "Incomplete mesh", "Malha incompleta",
        "The host of the local game can always use it.", "Quem hospeda o jogo local sempre pode.",
        " loaded (", " carregado (",
        "cfg reloaded (", "cfg relido (",
        "OFF", "DESLIGADO",
        "on", "ligado",
        "character missing", "personagem ausente",
        ", radius ", ", raio ",
        "request too large", "pedido grande demais",
        "invalid identifier", "identificador invalido",
        "dismantle", "desmonte",
        "allowed", "permitida",
        "refused", "recusada",
        "catalog exceeded", "catalogo excedido",
        "invalid circle", "circulo invalido",
    };

    /// <summary>
    /// Builds the lookup structures from Table on first use. T and Name call it only after the
    /// language check passes, so nothing is parsed while English is active.
    /// </summary>
    private static void Prepare()
    {
        // wholes acts as the built flag: once it is assigned, every later call returns at once,
        // and the table is parsed a single time for the life of the program.
        if (wholes != null)
            return;
        // Assigned before the loop fills it, together with the two collections below; the guard
        // above checks only this field, so all three are created in the same call.
        wholes = new Dictionary<string, string>();
        models = new List<KeyValuePair<Regex, string>>();
        snippetPt = new Dictionary<string, string>();
        // Steps two at a time. The i + 1 bound stops the loop before a trailing key with no
        // partner instead of reading past the end of the array.
        for (int i = 0; i + 1 < Table.Length; i += 2)
        {
            string en = Table[i];
            // This local hides the static pt field, so the cached language answer is not affected
            // by parsing.
            string pt = Table[i + 1];
            // The cheap IndexOf check keeps the regex off most keys, and only real placeholders
            // count: "{0}" and "{0:0.0}" qualify, a lone brace without digits does not. For a
            // model the Portuguese side has its specifiers removed, so "raio {0:0} m — {1} peças"
            // becomes "raio {0} m — {1} peças". The captured argument is text already rendered by
            // the caller and is inserted as written. Model keys never enter wholes or the
            // snippets.
            if (en.IndexOf('{') >= 0 && Regex.IsMatch(en, @"\{\d+(:[^}]*)?\}"))
                models.Add(new KeyValuePair<Regex, string>(Model(en), Regex.Replace(pt, @"\{(\d+)(:[^}]*)?\}", "{$1}")));
            else
            {
                // The first occurrence of an English key wins in both dictionaries. A later pair
                // with the same key is ignored rather than overwriting the earlier one or throwing
                // on the duplicate.
                if (!wholes.ContainsKey(en))
                    wholes[en] = pt;
                // Short keys stay out of the snippets: they would rewrite
                // pieces of unrelated words.
                if (en.Trim().Length >= 4 && !snippetPt.ContainsKey(en))
                    snippetPt[en] = pt;
            }
        }
        // Longest keys come first because .NET alternation takes the first branch that matches at
        // a position, so "Build schedule: " must be tried before "Build" or the sentence would be
        // cut at the shorter key. OrderByDescending is stable, so keys of equal length keep table
        // order. A key that starts with a letter gets a lookbehind forbidding a letter before it,
        // and one that ends with a letter gets a lookahead forbidding a letter after it. Thus
        // "chest" is not replaced inside "chests", while a key with a space at an edge needs no
        // guard on that side.
        var alts = snippetPt.Keys.OrderByDescending(k => k.Length)
            .Select(k => (Char.IsLetter(k[0]) ? "(?<!\\p{L})" : "") + Regex.Escape(k)
                + (Char.IsLetter(k[k.Length - 1]) ? "(?!\\p{L})" : ""));
        // The lookarounds are zero-width, so the text of each match is exactly one key. Since
        // matching is case-sensitive like the dictionary, the replacement lookup in Translate
        // always finds the matched key in snippetPt.
        snippets = new Regex(string.Join("|", alts.ToArray()));
    }

    /// <summary>
    /// Turns "A library is called {0}." into an anchored regex: each literal part is
    /// escaped and each placeholder becomes a non-greedy capture.
    /// </summary>
    private static Regex Model(string en)
    {
        // Anchoring at both ends means a model matches only a whole string, never a sentence that
        // merely contains it. For example, "Dismantle {0} pieces?" becomes the pattern ^Dismantle\
        // (.*?)\ pieces\?$.
        var sb = new StringBuilder("^");
        // Index just past the previous placeholder; the literal text between placeholders is
        // copied from here.
        int last = 0;
        // Uses the same placeholder pattern as Prepare, so there is one capture group per
        // placeholder, numbered in order of appearance in the English key rather than by the digit
        // inside the braces. Capture one always feeds argument 0 of the Portuguese template.
        foreach (Match m in Regex.Matches(en, @"\{\d+(:[^}]*)?\}"))
        {
            // Regex.Escape makes punctuation such as "?", "(" or "." match literally, and it
            // escapes spaces as well, so the literal parts must match character for character.
            sb.Append(Regex.Escape(en.Substring(last, m.Index - last)));
            // Lazy capture takes the fewest characters that still let the following literal match.
            // In "{0}: {1} pieces" the first group therefore stops at the first ": " in the text,
            // and any later colon falls into the second group.
            sb.Append("(.*?)");
            // Skips the whole placeholder including any format specifier, so text such as ":0.0"
            // never reaches the pattern.
            last = m.Index + m.Length;
        }
        // Literal tail after the last placeholder. When the key ends in a placeholder this tail is
        // empty, so the last lazy group is followed directly by $ and has to stretch to the end of
        // the text. "{0} pieces" gives ^(.*?)\ pieces$, which matches "12 pieces" but not "12
        // pieces?".
        sb.Append(Regex.Escape(en.Substring(last)));
        // Singleline lets . match newlines, so an argument spanning several lines, such as the
        // tail of "Build {0} pieces?{1}", is still captured into one group.
        sb.Append("$");
        return new Regex(sb.ToString(), RegexOptions.Singleline);
    }

    /// <summary>
    /// Unchanged in English mode, the translation in Portuguese mode (Brazil), with {0} model
    /// support. An unknown string comes back untouched.
    ///
    /// Passes: exact match; model, with its arguments translated in turn; line by line,
    /// for multi-line blocks; and finally substitution of the known snippets.
    /// </summary>
    internal static string T(string s)
    {
        // Null or empty input is returned as is. In English mode the text is also returned
        // untouched and the tables are never built; the language check comes first, so the
        // one-time parse happens only in Portuguese sessions.
        if (string.IsNullOrEmpty(s) || !Portuguese)
            return s;
        // Must run before Translate, which reads wholes, models, snippets and snippetPt without
        // checking that they exist.
        Prepare();
        // Depth 0 is the top level; model arguments and split lines each go one level deeper.
        return Translate(s, 0);
    }

    /// <summary>
    /// Tries the passes in a fixed order and returns from the first that applies. The last pass
    /// always yields a string, so unknown text comes back with only its known fragments replaced,
    /// or unchanged when it holds none. depth bounds the recursion: the model and line passes run
    /// only while depth is below 3, so at most three nested levels are explored.
    /// </summary>
    private static string Translate(string s, int depth)
    {
        // Guards the recursive calls. An empty capture, such as an empty argument or a blank line
        // between two newlines, returns "" without going through the passes.
        if (string.IsNullOrEmpty(s))
            return s;
        string pt;
        // Exact match comes first, so a whole known text such as "Ground\nprepared" is translated
        // as one unit before it could be split into separate lines.
        if (wholes.TryGetValue(s, out pt))
            return pt;
        // From depth 3 on, the model pass is skipped and only exact match and snippet substitution
        // remain. This caps the nesting even when a translated argument again matches some model.
        if (depth < 3)
        {
            // Models are tried in table order, and the first whose anchored regex matches decides
            // the result. For "Dismantle 40 pieces?", the earlier "{0} pieces" is tried first but
            // fails on the trailing "?", so the later model for "Dismantle {0} pieces?" is
            // reached.
            foreach (var model in models)
            {
                // Match tests the whole string because every model regex is anchored at ^ and $.
                Match m = model.Key.Match(s);
                if (!m.Success)
                    continue;
                // One argument per capture group; group 0 is the whole match and is left out. In
                // the example above, group 1 is "40", giving a single argument.
                var args = new object[m.Groups.Count - 1];
                // Each argument is itself translated one level deeper. "40" has no exact entry, no
                // model and no known fragment, so it comes back as "40", and the final text is
                // "Desmontar 40 peças?". A captured word that is a known key is translated in the
                // same way.
                for (int i = 1; i < m.Groups.Count; i++)
                    args[i - 1] = Translate(m.Groups[i].Value, depth + 1);
                try
                {
                    // Formats with the Portuguese template, whose placeholders were reduced to
                    // plain {n}, so the Portuguese may place the arguments in a different order
                    // from the English. The arguments are strings, so no number formatting or
                    // culture applies here and numbers appear exactly as captured; "12.5" keeps
                    // its dot.
                    return string.Format(model.Value, args);
                }
                catch (FormatException)
                {
                    // A template that string.Format rejects, for instance one naming an index
                    // beyond the captured arguments, ends the model pass entirely rather than
                    // trying later models. The text then continues to the line and snippet passes.
                    break;
                }
            }
        }
        // Multi-line text that matched no exact entry or model is split on every \n, and each line
        // is translated on its own one level deeper, with the line breaks kept in place.
        // "Ready\nCompleted" becomes "Pronta\nConcluída". A block met at depth 2 is still split,
        // but its lines, at depth 3, get only exact match and snippets.
        if (s.IndexOf('\n') >= 0 && depth < 3)
            return string.Join("\n", s.Split('\n').Select(l => Translate(l, depth + 1)).ToArray());
        // Last pass: every known fragment is replaced in one left-to-right scan, with the longest
        // key winning at each position and replaced text never rescanned. "Missing materials: 3
        // wood" has no exact entry or model, and its only key is "Missing materials: ", so it
        // becomes "Faltam materiais: 3 wood". Parts that are not keys, such as numbers and names,
        // pass through unchanged.
        return snippets.Replace(s, x => snippetPt[x.Value]);
    }

    /// <summary>
    /// A native name (a prefab, a menu item): unchanged in English mode, translated in
    /// Portuguese mode (Brazil) when it is known. Only an exact match in the table, never a fragment.
    /// An unknown string comes back untouched.
    /// </summary>
    internal static string Name(string s)
    {
        // Same guards as T: null, empty or English mode return the input without building the
        // tables.
        if (string.IsNullOrEmpty(s) || !Portuguese)
            return s;
        // Builds the tables on first use, the same way T does.
        Prepare();
        string pt;
        // Only wholes is consulted. Model keys such as "{0} pieces" are never found here, and a
        // name that merely contains a known fragment stays whole: Name("Construction bench") gives
        // "Bancada de obra", but Name("Construction bench 2") returns its input, where T would
        // give "Bancada de obra 2".
        return wholes.TryGetValue(s, out pt) ? pt : s;
    }

    /// <summary>
    /// Culture for number formatting: en-US in English mode, pt-BR (a comma as the
    /// decimal separator) in Portuguese mode (Brazil).
    /// </summary>
    internal static CultureInfo Numbers => CultureInfo.GetCultureInfo(Portuguese ? "pt-BR" : "en-US");
}
