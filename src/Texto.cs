/*
 * Converts the mod's pt-BR interface text to English at display time; the pt-BR sentence stays the
 * lookup key everywhere. Portugues caches the game's language behind a timed poll, and Forcar can
 * override it. The first English request makes Preparar split the paired Tabela into three
 * lookups: exact whole strings, anchored regex templates for entries with {n} fields, and one
 * alternation regex of known fragments. T then tries, in order, the exact string, the first
 * template that matches (translating its captured values recursively), line-by-line translation,
 * and fragment replacement. It logs once any result that still looks Portuguese, while Nome uses
 * only the exact table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Architect
{
    // Os textos do mod são escritos em pt-BR; quando o idioma do jogo não é português, a tela
    // recebe a versão em inglês da Tabela abaixo. O idioma é conferido de dois em dois segundos.
    internal static class Texto
    {
        /// <summary>
        /// Starts ten seconds in the past so the very first read of Portugues, even at unscaled
        /// time 0 (0 - (-10) = 10 &gt; 2), already queries the language. After that it holds the
        /// unscaled time of the last query.
        /// </summary>
        static float conferido = -10f; // tempo no mesmo relógio de Time.unscaledTime da pesquisa
        /// <summary>
        /// Any non-null value skips the timed check. Exactly "pt" means Portuguese, and every other
        /// value, including "en" or a misspelling, means English. Setting it back to null returns
        /// control to the game's own language setting.
        /// </summary>
        internal static string Forcar = null; // "pt" ou "en": escolha própria do mod, para testar
        /// <summary>
        /// Cached answer of the last language query. It is false, and so English, until the first
        /// query runs. It is only rewritten inside the timed branch below.
        /// </summary>
        static bool pt;
        /// <summary>
        /// True when text should stay in pt-BR. T, Nome and Numeros read it on every call, so a
        /// language change in the game menu is picked up within about two seconds without a
        /// restart.
        /// </summary>
        internal static bool Portugues
        {
            // Costs only a subtraction on most calls; the game's Localization is asked only when
            // the window has expired.
            get
            {
                // The override is checked before the timer, so while it is set the cached pt flag
                // and conferido are left untouched.
                if (Forcar != null) return Forcar == "pt";
                // Uses unscaled time, which keeps advancing while Time.timeScale is 0. The
                // language is therefore still re-read when the game is paused.
                if (Time.unscaledTime - conferido > 2f)
                {
                    // The timestamp is stored before the query. A query that throws or finds no
                    // Localization instance is then retried only after another two seconds, not on
                    // every call.
                    conferido = Time.unscaledTime;
                    // Stays null when there is no Localization instance yet or the call throws.
                    // The assignment below turns null into English.
                    string lang = null;
                    // Any exception from the game's localization is swallowed, so reading the
                    // language never throws to the code that asked for a translation.
                    try { if (Localization.instance != null) lang = Localization.instance.GetSelectedLanguage(); }
                    catch { }
                    // Any language name that starts with "Portuguese", in any letter case and
                    // whatever follows it, keeps the pt-BR text. Every other language, and an
                    // unknown one, switches to English.
                    pt = lang != null && lang.StartsWith("Portuguese", StringComparison.OrdinalIgnoreCase);
                }
                // Between polls the cached value is returned as it is, so several calls in the
                // same frame always agree.
                return pt;
            }
        }

        // pares: texto em pt-BR seguido da tradução em inglês
        static readonly string[] Tabela =
        {
            "Architect: Montar", "Architect: Build",
            "Architect: Copiar blueprint", "Architect: Copy blueprint",
            "Architect: Desmontar", "Architect: Dismantle",
            "Architect: Planejar upgrade", "Architect: Plan upgrade",
            "Orçamento de materiais. Não desmonta nem constrói.", "Material estimate. Does not dismantle or build anything.",
            "Mire a area da construcao, selecione as pecas e salve uma blueprint com nome.", "Aim at the building, select its pieces and save a named blueprint.",
            "Bancada de obra", "Construction bench",
            "Caixote da obra", "Construction crate",
            "Caixote do Architect: 56 espaços, respeitando as pilhas normais do jogo.", "Architect crate: 56 slots, using the game's normal stack sizes.",
            "Mesa de planejamento", "Planning table",
            "Mesa de desconstrução", "Dismantling table",
            "Posto de planejamento do Architect. Conserva os requisitos e a funcao da bancada de madeira.", "Architect planning post. Keeps the requirements and function of the workbench.",
            "Materiais da obra em pilhas normais; os baus vinculados proximos tambem entram na contagem.", "Build materials in normal stacks; linked chests nearby also count.",
            "Architect: Construção", "Architect: Construction",
            "Architect: Desconstrução", "Architect: Dismantling",
            "Mobiliar", "Furnish",
            "Conferir obra", "Check build",
            "Obra selecionada: ", "Selected build: ",
            "Em preparação", "Being prepared",
            "Atualização selecionada: ", "Selected upgrade: ",
            "] Atualizar obra", "] Upgrade build",
            "Mesa de planejamento\n[<color=yellow><b>$KEY_Use</b></color>] Abrir obra ", "Planning table\n[<color=yellow><b>$KEY_Use</b></color>] Open build ",
            "] Abrir obra ", "] Open build ",
            "] Conferir pedido de desconstrução", "] Review dismantling request",
            "Coloque uma bancada de obra para vincular a seleção.", "Place a construction bench to link the selection.",
            "Bancada de obra permitida somente na ilha de spawn.", "The construction bench is only allowed on the spawn island.",
            "Aguardando confirmação da área pelo servidor.", "Waiting for the server to confirm the area.",
            "Refaça o Planejar upgrade no martelo para marcar a área desta obra.", "Redo Plan upgrade with the hammer to mark this build's area.",
            "selecione uma blueprint e confirme a area em Montar antes de usar a mesa", "select a blueprint and confirm the area in Build before using the table",
            "Obra: ", "Build: ", "Upgrade → ", "Upgrade → ", "Estrutura", "Structure", " (nível {0})", " (level {0})", "Mobília", "Furniture", "Montando", "Building",
            "Desmontando", "Dismantling", "Mobiliando", "Furnishing", " peças", " pieces", "Obra movida ", "Moved build ", "Sim", "Yes", " (a ser movida)", " (to be moved)", "clique para marcar e confirmar", "click to mark and confirm", "Resetar o terreno ao original?", "Reset the terrain to the original?",
            "Agenda\nde obra", "Work\nschedule", "Agenda de obra", "Work schedule", "Com rampa", "With ramp", "Sem rampa", "No ramp", "com rampa", "with ramp", "sem rampa", "no ramp", "rampa só", "ramp only", "frente", "front", "trás", "back", "esquerda", "left", "direita", "right", "norte", "north", "sul", "south", "leste", "east", "oeste", "west",
            "Agenda de obra vazia.", "Work schedule is empty.", "Mover", "Move", "Anotar", "Add", "anotada na agenda de obra", "added to the work schedule", "Marque uma obra pelo martelo para anotar.", "Mark a build with the hammer to add it.", "Limpar agenda", "Clear schedule", "Limpar toda a agenda de obra?", "Clear the whole work schedule?", "Agenda de obra limpa.", "Work schedule cleared.", "Mover com o terreno?", "Move with the terrain?", "Só as peças", "Pieces only", "Com terreno", "With terrain", "Não", "No", "Saia da área", "Leave the area", "Cancelar", "Cancel", "Construções", "Builds", "Próxima blueprint", "Next blueprint", "Nenhuma construção", "No builds", "Nome da blueprint", "Blueprint name",
            "Clique aqui para selecionar", "Click here to select", "Arraste para mover o mapa · roda aproxima · Ctrl+K fecha", "Drag to move the map · wheel zooms · Ctrl+K closes", "Desenhe a área: clique e arraste", "Draw the area: click and drag", "Botão direito move o mapa · roda aproxima · Ctrl+K fecha", "Right button moves the map · wheel zooms · Ctrl+K closes", "O que fazer com a área?", "What to do with this area?", "Upgrade", "Upgrade", "Desmontar", "Dismantle", "Copiar blueprint", "Copy blueprint",
            "Mover obra", "Move build", "Clique onde quer a obra, ou arraste o desenho", "Click where you want the build, or drag the drawing", "Confirmar lugar", "Confirm place",
            "Roda gira 22,5° (Shift: 90°) · botão direito move o mapa · Ctrl+roda aproxima · Ctrl+K fecha", "Wheel turns 22.5° (Shift: 90°) · right button moves the map · Ctrl+wheel zooms · Ctrl+K closes", "Copiar ou mover a obra?", "Copy or move the build?", "{0}: no lugar gravado.", "{0}: at its saved place.", "Mover a obra?", "Move the build?", "Desistir de mover a obra?", "Cancel moving the build?", "A área tem {0} peça(s) que não podem ir junto (de outro jogador ou a bancada de obra). Ajuste a área.", "The area has {0} piece(s) that cannot go along (another player's or the construction bench). Adjust the area.", "Obra guardada para mover: {0}. Monte numa bancada de obra.", "Build stored for moving: {0}. Build it at a construction bench.", "colocadas {0}/{1}; o resto continua guardado para mover", "placed {0}/{1}; the rest is still stored for moving", "Aguarde a operação atual terminar.", "Wait for the current operation to finish.", "Você não pode fazer isso", "You can't do that", "Você não pode fazer isso.", "You can't do that.", "Nenhuma peça sua dentro da área.", "None of your pieces are in the area.", "nenhuma peça sua dentro da área", "none of your pieces are in the area", "Reduza a área de seleção.", "Make the selection smaller.", "a área tem peças demais; reduza o raio", "the area has too many pieces; reduce the radius", "chegue mais perto (até 60 m do centro)", "get closer (within 60 m of the center)", "chegue mais perto (até 60 m)", "get closer (within 60 m)", "Construção concluída", "Construction finished",
            "Construção interrompida; confira a bancada.", "Construction interrupted; check the bench.", "Materiais insuficientes: {0}.", "Not enough materials: {0}.",
            "Não interaja com os baús durante a construção.", "Don't use the chests during construction.", "Não interaja com os baús durante a atualização.", "Don't use the chests during the upgrade.", "Não interaja com os baús durante a desconstrução. Feche-os e confirme novamente.", "Don't use the chests while dismantling. Close them and confirm again.", "material mudou durante autorizacao", "materials changed during authorization",
            "colocadas {0}/{1}; material do resto devolvido", "placed {0}/{1}; the rest of the material was returned",
            "Essa blueprint já está completa.", "This blueprint is already complete.",
            "Não foi possível confirmar um alinhamento único com a obra existente.", "Could not confirm a single alignment with the existing build.",
            "Nenhuma blueprint encontrada.", "No blueprint found.",
            "O servidor não autorizou reaproveitar os baús.", "The server did not authorize reusing the chests.",
            "Use uma bancada de obra sua.", "Use your own construction bench.",
            "A área tem proteção de outro jogador.", "The area is protected by another player.",
            "A seleção mudou; escolha a área novamente.", "The selection changed; choose the area again.",
            "A obra mudou; confira a construção novamente.", "The build changed; check the construction again.",
            "Sem acesso exclusivo às peças que serão substituídas.", "No exclusive access to the pieces being replaced.",
            "Peça sem modelo: {0}", "Piece without a model: {0}",
            "Há peça com escala alterada: {0}", "There is a piece with a changed scale: {0}",
            "Posição inválida.", "Invalid position.",
            "A remoção não foi confirmada.", "The removal was not confirmed.",
            "termine a obra ou o desmonte antes de copiar", "finish the build or the dismantling before copying",
            "entre em um mundo para copiar uma construcao", "enter a world to copy a building",
            "salva: {0} — {1} peças", "saved: {0} — {1} pieces",
            "Dê um nome para a blueprint.", "Give the blueprint a name.",
            "Já existem muitas cópias com esse nome.", "There are already too many copies with that name.",
            "nenhuma .blueprint em {0}", "no .blueprint in {0}",
            "não consegui ler {0}: {1}", "couldn't read {0}: {1}",
            "{0}: nenhuma peça que o jogo conheça", "{0}: no pieces the game knows",
            "cancelado: {0}", "cancelled: {0}",
            "nao consegui acesso exclusivo aos baus", "couldn't get exclusive access to the chests",
            "a obra mudou durante a autorizacao", "the build changed during authorization",
            "baus mudaram durante autorizacao", "chests changed during authorization",
            "a obra mudou; confira novamente a bancada", "the build changed; check the bench again",
            "não achei lugar em 24 m que dê só com enxada e pedra sem enterrar o piso — tente outro ponto ou giro", "found no place within 24 m that works with just hoe and stone without burying the floor — try another spot or rotation",
            "ainda não dá: ", "not yet: ",
            "terreno: faltam ", "terrain: missing ",
            "terreno inviável: ", "terrain not workable: ",
            "terreno: ", "terrain: ",
            "faltam materiais: ", "missing materials: ",
            "ponha um baú ou pilhas de material fora da planta, a até {0:0} m da bancada de obra", "put a chest or material piles outside the plan, within {0} m of the construction bench",
            "materiais disponíveis nos baús e nas pilhas", "materials available in chests and piles",
            "Verificação do suporte ainda não concluída", "Support check not finished yet",
            "Confira o apoio das peças no terreno", "Check the pieces' support on the terrain",
            "Há peças indisponíveis para este personagem ou servidor", "Some pieces are unavailable for this character or server",
            "sem jogador ou sem blueprint", "no player or no blueprint",
            "Um recipiente que encosta na obra está em uso ou sem permissão de deslocamento.", "A container touching the build is in use or can't be moved.",
            "não dá para remover {0} que está na área", "can't remove {0} that is in the area",
            "{0} peça(s) de outros jogadores na área — construção alheia não é demolida", "{0} piece(s) of other players in the area — other players' buildings are not demolished",
            " dependem do chão aplainado", " depend on leveled ground",
            " peças?", " pieces?",
            "Estação necessária para {0}: {1}.", "Station needed to {0}: {1}.",
            "Estações necessárias para {0}: {1}.", "Stations needed to {0}: {1}.",
            "Estação necessária para ", "Station needed to ",
            "Estações necessárias para ", "Stations needed to ",
            "construir", "build", "desconstruir", "dismantle",
            "terreno ainda nao carregado", "terrain not loaded yet",
            "piso abaixo do mar", "floor below sea level",
            "piso abaixo do mar (", "floor below sea level (",
            "passa do limite de 8 m do terreno (", "beyond the terrain's 8 m limit (",
            "só a picareta baixa (", "only the pickaxe can lower it (",
            "terreno não carregado (", "terrain not loaded (",
            " pontos) — chegue mais perto", " points) — get closer",
            "suba até y = {0:0.0} (até {1:0.0} m) em {2} m² na área x {3:0}…{4:0}, z {5:0}…{6:0}{7}", "raise to y = {0} (up to {1} m) over {2} m² in area x {3}…{4}, z {5}…{6}{7}",
            " m² precisam de pedra (elevar)", " m² need stone (raise)",
            "baixe {0} m² com a enxada (até {1:0.0} m)", "lower {0} m² with the hoe (up to {1} m)",
            " m² de terra cobrindo o piso", " m² of soil covering the floor",
            "fique no X vermelho e nivele com a enxada em volta", "stand on the red X and level around with the hoe",
            "INVIÁVEL: ", "NOT WORKABLE: ",
            " peças podem cair (a obra sai assim mesmo): ", " pieces may fall (the build goes ahead anyway): ",
            " peças só ficam apoiadas com o chão aplainado (quadrados coloridos): ", " pieces only stay supported with leveled ground (colored squares): ",
            " peças podem cair mesmo com o chão aplainado: ", " pieces may fall even with leveled ground: ",
            "apoio suficiente pelas regras de suporte", "enough support by the support rules",
            " pecas", " pieces",
            "Materiais do posto mudaram durante a cobrança.", "The post's materials changed while being charged.",
            "Área de desconstrução vinculada.", "Dismantling area linked.",
            "Desmontar as {0} peças selecionadas?", "Dismantle the {0} selected pieces?",
            "Cancelar área de desconstrução", "Cancel dismantling area",
            "Área de desconstrução cancelada.", "Dismantling area cancelled.",
            "servidor não liberou", "the server did not allow it",
            "a área tem proteção (ward) que não é sua", "the area has a ward that isn't yours",
            "nenhuma construção de jogador no círculo", "no player building in the circle",
            "o jogo não tem ", "the game has no ",
            "sem madeira para baú: tudo fica no chão", "no wood for a chest: everything stays on the ground",
            "madeira só para {0} baú(s): o resto fica no chão", "wood for only {0} chest(s): the rest stays on the ground",
            "Pegue madeira suficiente para os baús antes de desconstruir.", "Get enough wood for the chests before dismantling.",
            "raio {0:0} m — {1} peças, {2} itens de baús → {3} baú(s) novos\n", "radius {0} m — {1} pieces, {2} chest items → {3} new chest(s)\n",
            "Não encontrei espaço seco e apoiado suficiente na área carregada. A construção foi preservada.", "Couldn't find enough dry, supported space in the loaded area. The building was kept.",
            "Não foi possível preparar todos os baús; a construção foi preservada.", "Couldn't prepare all the chests; the building was kept.",
            "Não há capacidade suficiente nos baús; a construção foi preservada.", "Not enough chest capacity; the building was kept.",
            "Não há capacidade para os itens dos baús; a construção foi preservada.", "No room for the chests' items; the building was kept.",
            "A seleção mudou; confirme a desmontagem novamente.", "The selection changed; confirm the dismantling again.",
            "Feche os baús antes de desconstruir.", "Close the chests before dismantling.",
            "outro jogador está com um baú do círculo — tente de novo", "another player has a chest in the circle open — try again",
            "Desconstrução concluída: ", "Dismantling finished: ",
            " peças. ", " pieces. ",
            " baús", " chests",
            " pilhas de itens ficaram no chão.", " item stacks were left on the ground.",
            "Falta madeira para guardar a sobra em outro baú.", "Not enough wood to store the leftovers in another chest.",
            "Não encontrei chão seco e apoiado para o baú adicional na área carregada.", "Couldn't find dry, supported ground for the extra chest in the loaded area.",
            "Não foi possível criar o baú adicional.", "Couldn't create the extra chest.",
            "<b>Architect — DESMONTAR</b>\n", "<b>Architect — DISMANTLE</b>\n",
            "área marcada — confirme na janela\n", "area marked — confirm in the window\n",
            "<color=lime>clique para marcar e confirmar</color>\n", "<color=lime>click to mark and confirm</color>\n",
            "roda: raio (Shift: mais rápido)", "wheel: radius (Shift: faster)",
            "Conclua ou cancele a operação atual.", "Finish or cancel the current operation.",
            "Existe uma atualização interrompida. Preserve o registro de recuperação antes de continuar.", "There is an interrupted upgrade. Keep the recovery record before continuing.",
            "Conferindo atualização...", "Checking upgrade...",
            "Atualização interrompida; preserve o registro de recuperação.", "Upgrade interrupted; keep the recovery record.",
            "O servidor não autorizou a atualização.", "The server did not authorize the upgrade.",
            "Área protegida", "Protected area",
            "A nova obra ultrapassa o alcance da bancada.", "The new build goes beyond the bench's reach.",
            "Não deu para conferir o suporte da nova blueprint: ", "Couldn't check the new blueprint's support: ",
            "A obra já corresponde à blueprint.", "The build already matches the blueprint.",
            "Ainda faltam materiais para a atualização.", "Materials are still missing for the upgrade.",
            "Atualizar para ", "Upgrade to ",
            "A seleção mudou ou contém peças sem permissão.", "The selection changed or contains pieces you don't have permission for.",
            "Feche o recipiente antes de continuar, ou preserve-o na blueprint.", "Close the container before continuing, or keep it in the blueprint.",
            "Retire os expositores das peças que serão substituídas para preservar seus itens.", "Remove the item stands from the pieces being replaced to keep their items.",
            "A bancada foi removida.", "The bench was removed.",
            "A obra mudou. Refaça o planejamento.", "The build changed. Redo the plan.",
            "Uma peça mantida foi alterada durante a atualização.", "A kept piece was changed during the upgrade.",
            "Saldo mudou durante a conferência.", "The balance changed during the check.",
            "Atualização não autorizada.", "Upgrade not authorized.",
            "A blueprint mudou. Refaça o planejamento.", "The blueprint changed. Redo the plan.",
            "Feche os baús antes de continuar.", "Close the chests before continuing.",
            "Os baús mudaram durante a reserva.", "The chests changed during the reservation.",
            "Não foi possível validar a atualização: ", "Couldn't validate the upgrade: ",
            "O servidor não autorizou a atualização: ", "The server did not authorize the upgrade: ",
            "Os baús mudaram durante a autorização.", "The chests changed during authorization.",
            "Os baús mudaram antes da desmontagem.", "The chests changed before dismantling.",
            "A construção mudou durante a atualização.", "The building changed during the upgrade.",
            "Atualização interrompida pelo servidor.", "Upgrade interrupted by the server.",
            "Os baús foram alterados.", "The chests were changed.",
            "Sem acesso às peças antigas.", "No access to the old pieces.",
            "A autorização foi interrompida.", "The authorization was interrupted.",
            "; a atualização será revertida.", "; the upgrade will be reverted.",
            "Os baús mudaram antes de guardar as sobras.", "The chests changed before storing the leftovers.",
            "Atualização concluída", "Upgrade finished",
            "Os materiais das sobras foram alterados; recuperação pendente.", "The leftover materials were changed; recovery pending.",
            "Baú original ainda não recuperado.", "Original chest not recovered yet.",
            "Inventário original indisponível.", "Original inventory unavailable.",
            "Material de recuperação indisponível.", "Recovery material unavailable.",
            "Libere espaço nos baús; o saldo permanece no registro de recuperação.", "Free up space in the chests; the balance stays in the recovery record.",
            "Atualização revertida; materiais devolvidos.", "Upgrade reverted; materials returned.",
            "Material desconhecido: ", "Unknown material: ",
            "Baú simples indisponível.", "Plain chest unavailable.",
            "Não foi possível guardar todas as sobras em baús simples.", "Couldn't store all the leftovers in plain chests.",
            "Faltam materiais: {0} {1}.", "Missing materials: {0} {1}.",
            "Faltam materiais: ", "Missing materials: ",
            "Não há terreno seguro carregado para todos os baús das sobras. Nada foi consumido.", "There is no safe loaded ground for all the leftover chests. Nothing was used up.",
            "Falha ao criar baú para as sobras.", "Failed to create a chest for the leftovers.",
            "O espaço reservado para as sobras mudou.", "The space reserved for the leftovers changed.",
            "A obra não está vinculada à bancada.", "The build is not linked to the bench.",
            "Não há permissão para reposicionar um recipiente que encosta na obra.", "No permission to move a container touching the build.",
            "Feche os recipientes antes da construção.", "Close the containers before building.",
            "Não há um local seguro carregado para guardar os itens fora da obra. Nada foi demolido.", "There is no safe loaded place to store the items outside the build. Nothing was demolished.",
            "A obra foi alterada.", "The build was changed.",
            "Um recipiente foi alterado antes da construção.", "A container was changed before building.",
            "O espaço reservado para os itens foi ocupado.", "The space reserved for the items was taken.",
            "Conteúdo do recipiente mudou; a construção foi interrompida.", "The container's contents changed; construction was interrupted.",
            "Não foi possível retirar a pilha autorizada.", "Couldn't take the authorized stack.",
            "Saldo de materiais inválido", "Invalid material balance",
            "Contagem de transferência inválida.", "Invalid transfer count.",
            "RecipeGate precisa estar ativo para autorizar a obra", "RecipeGate must be active to authorize the build",
            "peca ausente ou desativada", "piece missing or disabled",
            "receita de materiais ausente", "material recipe missing",
            "custo de material invalido", "invalid material cost",
            "material desconhecido", "unknown material",
            "RecipeGate nao confirmou permissao: ", "RecipeGate did not confirm permission: ",
            "pecas mudaram", "pieces changed",
            "servidor nao respondeu", "the server did not answer",
            "servidor nao autorizou", "the server did not authorize",
            "resposta invalida do servidor", "invalid answer from the server",
            "Sessão local indisponível", "Local session unavailable",
            "Lista de peças inválida", "Invalid piece list",
            "Peça inválida ou desativada", "Invalid or disabled piece",
            "Lista de remoção inválida", "Invalid removal list",
            "Peça alheia ou não removível", "Piece belongs to someone else or can't be removed",
            "Peça inválida ou protegida", "Invalid or protected piece",
            "Baú com conteúdo ou em uso", "Chest has contents or is in use",
            "Área inválida", "Invalid area",
            "Peça fora da área ou protegida", "Piece outside the area or protected",
            "Peça inválida", "Invalid piece",
            "Baú em uso", "Chest in use",
            "pedido mudou ou autorizacao expirou", "the request changed or the authorization expired",
            "autorizacao ausente", "authorization missing",
            "O terreno mudou; prepare novamente antes de construir.", "The terrain changed; prepare it again before building.",
            "Não deu para tirar a original: ", "Could not remove the original: ",
            "Agenda", "Build schedule",
            "Há {0} peça(s) embaixo da obra ({1}). Desmontar e preparar?", "There are {0} piece(s) under the build ({1}). Dismantle them and prepare?",
            "Planeje o upgrade nesta bancada antes de preparar o terreno.", "Plan the upgrade at this bench before preparing the terrain.", "Não deu para marcar a casa nova do upgrade.", "Could not mark the new house of the upgrade.", "Casa nova do upgrade marcada. Quando a conferência terminar, escolha Preparar terreno.", "New house of the upgrade marked. When the check finishes, choose Prepare terrain.", "Terreno preparado. Use Atualizar obra na bancada.", "Terrain prepared. Use Upgrade build at the bench.", "Prepare o terreno para liberar a atualização.", "Prepare the terrain to unlock the upgrade.", "Prepare o terreno antes de atualizar a obra.", "Prepare the terrain before upgrading the build.", "Marque a área a desmontar com o martelo; depois confirme aqui na bancada.", "Mark the area to dismantle with the hammer, then confirm here at the bench.", "Pegue o martelo para marcar a área a desmontar.", "Take the hammer to mark the area to dismantle.", "Fechar", "Close",
            "Executar", "Run",
            "Montar", "Build",
            "Guardar", "Store",
            "feita", "done", "escolhida", "selected",
            "tirar", "remove", "e voltar o terreno", "and restore the terrain",
            "falta desmontar a original", "original still needs dismantling",
            "Parar a agenda automática", "Stop automatic schedule",
            "Anotar a obra marcada", "Add marked build",
            "Desistir de mover", "Cancel move",
            "a original voltou.", "the original has been restored.",
            "Esconder a lista do que falta", "Hide missing materials",
            "Esconder os passos", "Hide steps",
            "os passos ficam à direita da tela.", "follow the steps on the right.",
            "montada. Vá até a original para desmontar", "built. Go to the original to dismantle it",
            "tirando a obra e voltando o terreno ao natural.", "removing the build and restoring the natural terrain.",
            "não deu para tirar; chegue mais perto e tente de novo.", "could not remove it; get closer and try again.",
            "concluída.", "finished.",
            "guardada e tirada do lugar.", "stored and removed.",
            "Próxima", "Next",
            "Agenda de obra concluída.", "Build schedule finished.",
            "automática", "automatic",
            "Falta material para a agenda", "Missing materials for the build schedule",
            "Vá até a obra e escolha a tarefa na bancada", "Go to the build and select the task at the bench",
            "Na agenda, escolha Executar para tirar a obra e voltar o terreno", "Select Run in the schedule to remove the build and restore the terrain",
            "Vá até a obra a ser movida", "Go to the build to be moved",
            "Vá até o lugar de destino da obra", "Go to the build's destination",
            "Vá até o local planejado", "Go to the planned location",
            "Construa a bancada e escolha Mover aqui", "Build the bench and select Move here",
            "Construa a bancada e escolha a tarefa", "Build the bench and select the task",
            "Mover aqui", "Move here",
            "Forneça", "Supply",
            "pedras para aplanar", "stone for leveling",
            "Forneça as pedras para aplanar (a conta sai no local)", "Supply stone for leveling (calculated on site)",
            "Na bancada, escolha Executar", "Select Run at the bench",
            "Volte à obra a ser movida", "Return to the build to be moved",
            "Na agenda, escolha Executar para aplainar", "Select Run in the schedule to level the ground",
            "Forneça o material da obra (lista à direita)", "Supply build materials (list on the right)",
            "Na agenda, escolha Executar para construir", "Select Run in the schedule to build",
            "Concluída", "Finished",
            "não está na lista do Montar.", "is not in the Build list.",
            "não deu para marcar a obra no ponto da agenda.", "could not mark the build at the scheduled location.",
            "marcada. Ponha as pedras no baú e escolha Executar na agenda.", "marked. Put stone in the chest and select Run in the schedule.",
            "a casa nova fica em cima da original; tirando a original primeiro.", "the new house overlaps the original; removing the original first.",
            "preparando o terreno", "preparing the terrain",
            "falta a conta de pedras do preparo", "terrain preparation needs a stone estimate",
            "A agenda automática já está em andamento.", "The automatic schedule is already running.",
            "Agenda automática começou; o material saiu da base. Siga o aviso à direita.", "Automatic schedule started; materials taken from base. Follow the prompt on the right.", "Agenda automática parada.", "Automatic schedule stopped.", "Falta material para", "Missing materials for", "volte à bancada central", "return to the central bench", "Vá até a casa original para guardar", "Go to the original house to store it", "Tirando do lugar", "Removing build", "Vá até o lugar da obra", "Go to the build site", "Pondo a bancada e o material", "Placing the bench and materials", "Aplainando", "Leveling ground", "Montando a casa", "Building the house", "Construindo", "Building",
            "Não foi possível gravar a agenda de obra.", "Could not save the build schedule.", "Abrir ações da obra", "Open build actions", "Conferir desmontagem", "Review dismantling", "Pronta", "Ready",
            "Terreno\npreparado", "Terrain\nready", "Preparar\nterreno", "Prepare\nterrain", "Atualizar\nobra", "Upgrade\nbuild", "Construir\nobra", "Build", "Reparar\nobra", "Repair\nbuild",
            "Terreno", "Terrain", "Preparar terreno?", "Prepare terrain?", "Não foi possível abrir as ações da bancada.", "Could not open the bench actions.", "Selecione uma blueprint pelo martelo.", "Select a blueprint with the hammer.", "Terreno pronto. Construir obra disponível.", "Terrain ready. Build is available.", "Confira os materiais e as estações.", "Check materials and stations.", "Prepare o terreno para liberar a construção.", "Prepare the terrain to enable building.", "Atualização de obra selecionada.", "Build upgrade selected.", "Selecione uma blueprint pelo martelo ou use a obra registrada nesta bancada.", "Select a blueprint with the hammer or use this bench's saved build.", "Use a bancada de obra para abrir as ações.", "Use the construction bench to open the actions.",
            "bau legado: quantidade preservada; falta espaco para converter pilhas vanilla", "legacy chest: items kept; more room needed for normal stacks", "Esta bancada ainda não tem uma obra registrada para reparar.", "This bench has no saved build to repair yet.", "Reparar as peças existentes de {0}? Peças ausentes não serão reconstruídas.", "Repair the existing pieces of {0}? Missing pieces will not be rebuilt.", "Reparar as peças existentes de ", "Repair the existing pieces of ", "? Peças ausentes não serão reconstruídas.", "? Missing pieces will not be rebuilt.", "Obra reparada: ", "Build repaired: ",
            "madeira só para ", "wood for only ", " baú(s): o resto fica no chão", " chest(s): the rest stays on the ground", "não consegui ler ", "could not read ", "peças que o jogo não conhece (ficam de fora): ", "pieces unknown to the game (skipped): ", "travada (bioma/material/bancada ainda não liberados)", "locked (biome/material/bench not unlocked yet)", "Prepare o terreno pela bancada antes de construir.", "Prepare the terrain at the bench before building.", "não dá para remover ", "cannot remove ", " que está na área", " that is in the area", "A área tem {0} peça(s) que não podem ir junto (de outro jogador ou a bancada de obra).", "The area has {0} piece(s) that cannot go along (another player's or the construction bench).", "A área tem ", "The area has ", " peça(s) que não podem ir junto (de outro jogador ou a bancada de obra).", " piece(s) that cannot go along (another player's or the construction bench).", "Essa obra já está guardada para mover.", "This build is already stored for moving.", "Nenhuma peça sua na área da obra original.", "None of your pieces are in the original build's area.", "Obra guardada para mover: ", "Build stored for moving: ", ". Monte numa bancada de obra.", ". Build it at a construction bench.",
            "a bancada não tem a marca deste preparo", "the bench has no record of this preparation", "as alturas do chão não conferem com o preparo", "the ground heights do not match the preparation", "o chão sob a obra não está na altura da obra", "the ground under the build is at the wrong height",
            "Selecione primeiro a blueprint e o lugar da obra.", "Select the blueprint and build site first.", "Chegue a até 60 m do centro da obra.", "Get within 60 m of the build's center.", "Terreno já preparado.", "Terrain already prepared.", "Aguarde a leitura do terreno.", "Wait for the terrain scan.", "Aguarde a verificação do apoio da obra.", "Wait for the build's support check.", "Faltam pedras para preparar o terreno: ", "Not enough stone to prepare the terrain: ", "O terreno ou a obra mudou; confira a bancada.", "The terrain or build changed; check the bench.", "A obra, o terreno ou os baús mudaram durante a autorização.", "The build, terrain or chests changed during authorization.", "O servidor não autorizou a preparação desta obra.", "The server did not authorize terrain preparation for this build.", "Terreno preparado. Instalando a obra movida.", "Terrain prepared. Placing the moved build.", "Terreno preparado, mas a obra movida não foi instalada: ", "Terrain prepared, but the moved build was not placed: ", "confira a bancada.", "check the bench.", "Terreno preparado. Construir obra liberado quando os demais requisitos estiverem prontos.", "Terrain prepared. Building will be available once all other requirements are met.", "Preparação interrompida; confira o terreno e o material da bancada.", "Preparation interrupted; check the terrain and bench materials.", "Pedras insuficientes.", "Not enough stone.", "O terreno foi alterado, mas a preparação não pôde ser confirmada. Confira a bancada e tente novamente.", "Terrain changed, but preparation could not be confirmed. Check the bench and try again.", "Terreno ainda não carregado.", "Terrain not loaded yet.", "Remova a rocha antes de aplainar.", "Remove the rock before leveling.", "Aguarde a base do terreno carregar.", "Wait for the terrain base to load.", "Terreno ultrapassa o limite de 8 m acima ou abaixo do natural.", "Terrain exceeds the 8 m limit above or below its natural height.",
            "O terreno ultrapassa o limite de 8 m acima ou abaixo do natural.", "Terrain exceeds the 8 m limit above or below its natural height.", "Terreno ultrapassa o limite de 8 m da base efetiva da enxada.", "Terrain exceeds the 8 m limit from the hoe's effective base.", "O terreno ou sua lateral ultrapassa o limite de 8 m da base efetiva da enxada.", "Terrain or its edge exceeds the 8 m limit from the hoe's effective base.", "Aguarde o registro do terreno carregar.", "Wait for the terrain record to load.", "Carregue também o terreno nas laterais da obra.", "Load the terrain around the build too.", "Há construção existente embaixo da obra; tire-a antes de preparar.", "An existing building is under the build; remove it before preparing the terrain.", "Calculando a rampa do terreno.", "Calculating the terrain ramp.", "Não há espaço para a rampa sem alterar o apoio de construções ou exceder o limite do terreno.", "No room for the ramp without affecting building support or exceeding terrain limits.", "O terreno ou sua lateral tem proteção.", "The terrain or its edge is protected.", "Há vegetação ou pedra protegida na planta ou na rampa.", "Protected vegetation or rock is in the plan or ramp area.", "Parâmetros da enxada não suportados.", "Unsupported hoe settings.", "Altura do terreno indisponível ou fora do limite do heightmap.", "Terrain height unavailable or outside heightmap limits.", "Planejamento da enxada excedeu o limite de ações; nenhuma pedra foi cobrada.", "Hoe plan exceeded the action limit; no stone was used.", "Não é possível elevar este terreno com a enxada.", "This terrain cannot be raised with the hoe.", "A sequência da enxada não alcançou a altura da obra.", "The hoe sequence did not reach the build's height.", "A mecânica da enxada foi alterada e não pode ser orçada com segurança.", "Hoe mechanics have changed; a safe estimate is not possible.", "Elevar terreno exige um material adicional não suportado.", "Raising terrain requires an unsupported extra material.", "Aplainar terreno deixou de ser gratuito nesta configuração.", "Leveling terrain is no longer free with these settings.", "Architect: Resetar terreno", "Architect: Reset terrain", "Admin: restaura altura e pintura naturais no círculo selecionado. Somente na ilha de spawn.", "Admin: restores natural terrain height and paint in the selected circle. Spawn island only.", "Reset exclusivo para admin.", "Terrain reset is admin only.", "Área inválida ou distante.", "Area invalid or too far away.", "Carregue a área e sua vizinhança antes de resetar. Modificadores antigos também precisam estar carregados.", "Load the area and its surroundings before resetting. Legacy modifiers must also be loaded.", "Aguarde a operação atual terminar antes de resetar o terreno.", "Wait for the current operation to finish before resetting terrain.", "Carregue a área e sua vizinhança antes de resetar.", "Load the area and its surroundings before resetting.", "Resetar o terreno natural num raio de {0} m? Isso remove elevação, cortes e pintura. Construções podem perder apoio. Um backup será salvo antes do reset.", "Restore natural terrain within a {0} m radius? This removes raised ground, cuts and paint. Buildings may lose support. A backup will be saved first.",
            "Resetar o terreno natural num raio de ", "Restore natural terrain within a ", " m? Isso remove elevação, cortes e pintura. Construções podem perder apoio. Um backup será salvo antes do reset.", " m radius? This removes raised ground, cuts and paint. Buildings may lose support. A backup will be saved first.", "O terreno mudou ou não foi possível obter acesso exclusivo.", "The terrain changed or exclusive access could not be obtained.", "Reset não autorizado. A área inteira precisa estar na ilha de spawn e liberada pelo servidor.", "Reset not authorized. The whole area must be on the spawn island and approved by the server.", "Reset interrompido. Confira a área; o backup é salvo antes de qualquer alteração.", "Reset interrupted. Check the area; a backup is saved before any changes.", "Terreno restaurado ao natural.", "Natural terrain restored.",
            "Área de reset inválida.", "Invalid reset area.", "Um modificador antigo ultrapassa o círculo. Ajuste a seleção para incluí-lo por inteiro.", "A legacy modifier extends beyond the circle. Adjust the selection to include it fully.", "Carregue toda a área antes de resetar.", "Load the whole area before resetting.", "Dados de altura indisponíveis.", "Height data unavailable.", "Pintura indisponível.", "Terrain paint unavailable.", "O terreno mudou durante a autorização.", "The terrain changed during authorization."
        };
        /// <summary>
        /// Exact pt-BR to English map for entries without format fields. It stays null until
        /// Preparar runs, and its being non-null is what marks all tables as built. Keys keep their
        /// exact spacing and trailing newlines. When a pt-BR key appears twice in Tabela, the later
        /// pair overwrites the earlier one.
        /// </summary>
        static Dictionary<string, string> inteiras;
        /// <summary>
        /// Templates for entries with {n} fields, kept in Tabela order, each paired with its
        /// English format string. Traduzir uses only the first template whose regex matches, so the
        /// order of entries in Tabela decides which one wins when two could match.
        /// </summary>
        static List<KeyValuePair<Regex, string>> modelos;
        /// <summary>
        /// Heuristic for leftover Portuguese: a Portuguese accented letter, or one of the listed
        /// words as a whole word, in any case. It only decides whether to log and never changes the
        /// returned text. "Casa nova" passes silently, while "Obra pronta" or anything containing
        /// "ç" is reported.
        /// </summary>
        static readonly Regex resto = new Regex("[ãõçáéíóúâêôàÃÕÇÁÉÍÓÚÂÊÔ]|\\b(?:obra|peças|baús|bancada|você|não|área|falta|faltam|desmontar|montar|chegue|terreno|aguarde|nenhuma|selecione|conferir|mover)\\b", RegexOptions.IgnoreCase);
        /// <summary>
        /// Source strings already reported as untranslated, so each is logged at most once while
        /// the process runs. Nothing is ever removed, so the set grows with each distinct
        /// untranslated text.
        /// </summary>
        static readonly HashSet<string> avisados = new HashSet<string>();
        /// <summary>
        /// Builds every lookup table once, on the first English request. A game that stays in
        /// Portuguese never builds them, because T and Nome return before calling this.
        /// </summary>
        static void Preparar()
        {
            // A single guard on inteiras: the other tables are assigned in the same call, right
            // after it.
            if (inteiras != null) return;
            // All four tables are rebuilt together from Tabela, which is readonly, so their
            // contents do not change after this call.
            inteiras = new Dictionary<string, string>();
            // Filled in the same pass as inteiras; an entry goes to exactly one of the two.
            modelos = new List<KeyValuePair<Regex, string>>();
            // Fragments are a subset of the exact entries, collected in the same loop.
            trechoEn = new Dictionary<string, string>();
            // Steps two at a time over pt/en pairs. The i + 1 bound skips a trailing unpaired
            // entry instead of reading past the end of the array.
            for (int i = 0; i + 1 < Tabela.Length; i += 2)
            {
                // This local pt hides the static language flag of the same name. Here it is only
                // the pt-BR side of the current pair.
                string pt = Tabela[i], en = Tabela[i + 1];
                // textos com campos ({0}, com ou sem :formato) viram modelos; na tradução os campos
                // ficam só com o índice
                if (pt.IndexOf('{') >= 0 && Regex.IsMatch(pt, "\\{\\d+(:[^}]*)?\\}"))
                    modelos.Add(new KeyValuePair<Regex, string>(Modelo(pt), Regex.Replace(en, "\\{(\\d+)(:[^}]*)?\\}", "{$1}")));
                else
                {
                    // Plain entries go to the exact map with their spacing intact. "Obra: " as a
                    // whole string only matches text with that exact trailing space.
                    inteiras[pt] = en;
                    // Only entries at least four characters long after trimming also become
                    // fragments. Short words such as "Sim", "Não" or "sul" are translated only
                    // when they are the whole string. " peças" qualifies, because its trimmed form
                    // "peças" has five letters.
                    if (pt.Trim().Length >= 4) trechoEn[pt] = en;
                }
            }
            // Orders fragments longest first, because .NET alternation takes the first alternative
            // that matches at a position. At the start of "Terreno ainda não carregado.", that
            // whole sentence is tried before "Terreno". A fragment that begins or ends with a
            // letter gets a lookbehind or lookahead forbidding an adjacent letter, so "Mover" is
            // not replaced inside "Moverá". Fragments starting or ending with a space or
            // punctuation get no guard on that side.
            IEnumerable<string> keys0 = trechoEn.Keys.OrderByDescending(delegate(string k) { return k.Length; }).Select(delegate(string k) { return (char.IsLetter(k[0]) ? "(?<!\\p{L})" : "") + Regex.Escape(k) + (char.IsLetter(k[k.Length - 1]) ? "(?!\\p{L})" : ""); });
            // One alternation of every fragment, each escaped so dots, brackets and question marks
            // match literally. It is case-sensitive, so "TERRENO" or "terreno" is not replaced by
            // the "Terreno" entry.
            trechos = new Regex(string.Join("|", keys0.ToArray()));
        }
        // cada campo do texto original vira um grupo que captura o trecho correspondente
        static Regex Modelo(string pt)
        {
            // Anchored at both ends: a template only applies when it covers the whole string,
            // never part of a longer text.
            StringBuilder sb = new StringBuilder("^");
            // Index just past the last field consumed. The text between it and the next field is
            // the literal to copy.
            int ultimo = 0;
            // The same field pattern Preparar uses to choose templates, so each field it detected
            // becomes a group here, with or without a :format part.
            foreach (Match m in Regex.Matches(pt, "\\{\\d+(:[^}]*)?\\}"))
            {
                // Literal pt-BR text is escaped, so characters such as '.', '(' or '?' in the
                // sentence match themselves, and spaces become "\ ".
                sb.Append(Regex.Escape(pt.Substring(ultimo, m.Index - ultimo)));
                // One lazy group per field, in the order the fields appear in the text. The
                // field's own index is not read, so group 1 always feeds {0}, group 2 feeds {1},
                // and so on. "colocadas {0}/{1}; material do resto devolvido" becomes ^colocadas\
                // (.*?)/(.*?);\ material\ do\ resto\ devolvido$, and "colocadas 3/10; material do
                // resto devolvido" captures "3" and "10".
                sb.Append("(.*?)");
                ultimo = m.Index + m.Length;
            }
            // Text after the last field closes the pattern. It may be empty, as in "cancelado:
            // {0}", where the last group then runs to the end.
            sb.Append(Regex.Escape(pt.Substring(ultimo)));
            sb.Append("$");
            // Singleline lets '.' match newlines, so a captured value that contains line breaks
            // still fits its group.
            return new Regex(sb.ToString(), RegexOptions.Singleline);
        }
        // os separadores dos números acompanham o texto do menu, para "3,5 m" não virar "3.5 m" com a tela em português do Brasil
        internal static System.Globalization.CultureInfo Numeros
        {
            // Looks up the culture on every read from the current flag, so it always agrees with
            // Portugues. A number such as 3.5 formats as "3,5" with pt-BR and "3.5" with en-US.
            get { return System.Globalization.CultureInfo.GetCultureInfo(Portugues ? "pt-BR" : "en-US"); }
        }
        /// <summary>
        /// Entry point for interface text. It returns the input untouched when it is null, empty or
        /// the game is in Portuguese. Otherwise it makes sure the tables exist and translates at
        /// depth 0, the only depth that may log.
        /// </summary>
        internal static string T(string s)
        {
            // The language check comes first, so the tables are never built while the game stays
            // in Portuguese.
            if (string.IsNullOrEmpty(s) || Portugues) return s;
            // Cheap after the first call, because Preparar returns at once when the tables exist.
            Preparar();
            // Depth 0 marks a top-level call: recursion into captured values and lines starts from
            // here.
            return Traduzir(s, 0);
        }
        // trechos conhecidos dentro de um texto maior, trocados do mais longo para o mais curto
        static Regex trechos;
        /// <summary>
        /// Maps each fragment key to its English text. The replacement in Traduzir indexes it with
        /// the exact matched value, which is always a key because the regex alternatives are the
        /// escaped keys themselves.
        /// </summary>
        static Dictionary<string, string> trechoEn;
        /// <summary>
        /// Tries the strategies from most to least exact and returns the first that applies. fundo
        /// is the recursion depth: captured values and single lines are translated one level
        /// deeper. From depth 3 on only the exact map and fragment replacement run, which stops
        /// templates and line splitting from nesting further.
        /// </summary>
        static string Traduzir(string s, int fundo)
        {
            // Empty captures, from a field that matched nothing, return here unchanged.
            if (string.IsNullOrEmpty(s)) return s;
            // Filled only when the exact lookup succeeds.
            string en;
            // An exact entry wins over everything else, including a template or fragments that
            // would also match the same string.
            if (inteiras.TryGetValue(s, out en)) return en;
            // Templates are skipped at depth 3 and beyond, so nested captures are unpacked at most
            // three levels deep.
            if (fundo < 3)
                foreach (KeyValuePair<Regex, string> m in modelos)
                {
                    // Templates are anchored, so a match means the whole string has this shape.
                    Match w = m.Key.Match(s);
                    // Non-matching templates are passed over until the first match, and only that
                    // one is used.
                    if (!w.Success) continue;
                    // One argument per captured group. Group 0 is the whole match and is dropped.
                    object[] args = new object[w.Groups.Count - 1];
                    // Each captured value is translated on its own, one level deeper, so a field
                    // holding a known phrase is translated too. "cancelado: Materiais
                    // insuficientes: madeira." first matches "cancelado: {0}". Its capture then
                    // matches "Materiais insuficientes: {0}." at depth 1, and "madeira", matching
                    // nothing, stays as it is. The result is "cancelled: Not enough materials:
                    // madeira.".
                    for (int g = 1; g < w.Groups.Count; g++) args[g - 1] = Traduzir(w.Groups[g].Value, fundo + 1);
                    // The English format string has only bare {n} fields, stripped in Preparar, so
                    // the captured text goes in as it stands.
                    try { return string.Format(m.Value, args); }
                    catch (FormatException) { }
                    // A FormatException, raised for example when the English text names a field
                    // index with no captured argument, ends the template step here. Because of the
                    // break, no later template is tried, and the text falls through to the line
                    // and fragment steps.
                    break;
                }
            // texto com quebras de linha: cada linha volta à tabela sozinha
            if (s.IndexOf('\n') >= 0 && fundo < 3)
                return string.Join("\n", s.Split('\n').Select(delegate(string l) { return Traduzir(l, fundo + 1); }).ToArray());
            // Last resort: every known fragment in the text is replaced in one left-to-right pass,
            // and unknown parts stay as they are. "Obra selecionada: Casa" has no exact entry or
            // template, and the fragment "Obra selecionada: " makes it "Selected build: Casa".
            // Inserted English text is not scanned again.
            string r = trechos.Replace(s, delegate(Match x) { return trechoEn[x.Value]; });
            // Only top-level calls that reach this step log, and they test the result, not the
            // input. Text that still has Portuguese accents or listed words after every step is
            // reported under its original form, with newlines flattened to spaces, once per
            // distinct string. Exact and template hits return earlier and are never logged.
            if (fundo == 0 && resto.IsMatch(r) && avisados.Add(s))
                Plugin.Log.LogInfo("Texto sem tradução: " + s.Replace('\n', ' '));
            // The partly translated text is returned even when it was logged.
            return r;
        }
        // um nome inteiro: só a tabela de textos inteiros, sem modelos nem trechos
        internal static string Nome(string s)
        {
            // Same null, empty and language checks as T, so Portuguese players and empty names
            // pass straight through.
            if (string.IsNullOrEmpty(s) || Portugues) return s;
            // Builds the tables if T has not built them yet; the exact map is the only one read
            // here.
            Preparar();
            // Filled only on an exact hit.
            string en;
            // An unknown name comes back unchanged and is not logged. Fragments are not applied,
            // so a name containing a known word such as "Terreno" keeps its wording.
            return inteiras.TryGetValue(s, out en) ? en : s;
        }
    }
}
