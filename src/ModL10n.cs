/*
 * Maps short text keys to nine-language UI strings and keeps the mod's menu button label in step
 * with the game's language setting. A Harmony postfix on `Localizer.SetLanguage` rebuilds that
 * label after every language change. `T` looks up the string for the current locale and falls back
 * to the first column, or to the key itself. `F` formats that string with arguments and returns
 * the raw template if formatting fails. The lookup table is built once, the first time the class
 * is used, and is only read afterwards. `ApplyPatches` must run once at startup for the label
 * refresh to happen; `T` and `F` work without it.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace Caldalin
{
    /// <summary>
    /// Static holder for the translation table and its helpers. The only shared state is `Table`,
    /// which is filled during type initialisation and never changed later, so lookups need no
    /// locking.
    /// </summary>
    internal static class ModL10n
    {
        /// <summary>
        /// Each key maps to an array whose slot i holds the text for the language whose numeric
        /// enum value is i. `Build` runs once through the static field initialiser, before the
        /// first use of any member, so `T` never sees a partly filled table.
        /// </summary>
        private static readonly Dictionary<string, string[]> Table = Build();

        /// <summary>
        /// Hooks the game's language switch so the mod button label is rebuilt after each change.
        /// Calling it twice would add a second postfix through the same Harmony id, and the label
        /// would then be refreshed twice per change.
        /// </summary>
        public static void ApplyPatches()
        {
            // The Harmony id groups this class's patches under one owner name, so they can be told
            // apart from patches made by other Harmony instances.
            Harmony harmony = new Harmony("Caldalin.ModL10n");
            // The explicit parameter-type array picks the `SetLanguage(Localizer.Language)`
            // overload only. `AccessTools.Method` returns null when no method with that exact
            // signature exists, rather than throwing.
            var setLang = AccessTools.Method(typeof(Localizer), nameof(Localizer.SetLanguage), new System.Type[] { typeof(Localizer.Language) });
            // When the lookup finds nothing, patching is skipped and startup goes on. Translations
            // still work, but the button label is no longer refreshed on a language change.
            if (setLang != null)
            {
                // A postfix runs after the original method returns. That means whatever
                // `SetLanguage` has changed is already in place when the label is rebuilt. A
                // prefix would rebuild the label before the switch took effect.
                harmony.Patch(setLang,
                    postfix: new HarmonyMethod(typeof(ModL10n), nameof(SetLanguagePostfix)));
            }
        }

        /// <summary>
        /// Harmony allows a postfix with no parameters, so this one ignores the arguments and
        /// result of `SetLanguage` and only asks the menu patch to redraw its label. The method is
        /// private because Harmony finds it by name through reflection.
        /// </summary>
        private static void SetLanguagePostfix() => MainMenuModButtonPatch.RefreshModButtonLabel();

        /// <summary>
        /// Reads the game's locale field directly, without caching, so every `T` call picks up a
        /// language change the moment the field changes.
        /// </summary>
        public static Localizer.Language Current() => Localizer.m_locale;

        /// <summary>
        /// Resolves a key to display text for the current language, with a fallback chain:
        /// requested language, then column 0, then the key itself. For example, "refresh" with a
        /// locale value of 3 returns slot 3 ("Aktualisieren"). An unknown key such as "foo" returns
        /// "foo", so untranslated entries show up on screen as their raw key instead of throwing.
        /// </summary>
        public static string T(string key)
        {
            // `Dictionary.TryGetValue` throws `ArgumentNullException` on a null key. This guard
            // turns a null key into an empty string instead.
            if (key == null) return "";
            // A missing key, or an entry stored with a null or empty array, returns the key
            // unchanged. This way `arr[0]` below is only reached when at least one slot exists.
            if (!Table.TryGetValue(key, out var arr) || arr == null || arr.Length == 0) return key;
            // The enum is cast to its underlying integer and used as the column index. This
            // mapping only holds if the order of the columns in `A` matches the numbering of
            // `Localizer.Language`.
            int i = (int)Current();
            // Both bounds are checked, so a negative or too-large enum value cannot throw
            // `IndexOutOfRangeException`. An empty or null slot is treated as missing, not shown
            // as blank text.
            if (i >= 0 && i < arr.Length && !string.IsNullOrEmpty(arr[i])) return arr[i];
            // Slot 0 is the first language column of `A`. Example: a locale value of 9, against
            // nine columns numbered 0 to 8, fails the range check above and lands here, returning
            // the first-column text.
            return arr[0];
        }

        /// <summary>
        /// Formats the translated template with `args`. Any exception from formatting is swallowed,
        /// and the unformatted template comes back instead, so a bad argument list shows
        /// placeholders rather than crashing the UI code that called it.
        /// </summary>
        public static string F(string key, params object[] args)
        {
            try
            {
                // `string.Format` without a format provider uses the current culture. So
                // "last_refresh_sec" with 2.5 gives "2.5" or "2,5", depending on the system. Too
                // few arguments for a template throws `FormatException`. For example,
                // "players_fmt" uses {0} to {3} and needs four arguments. A null `args` array
                // throws `ArgumentNullException`; both are caught below.
                return string.Format(T(key), args);
            }
            catch
            {
                // On failure, `T` runs a second time and returns the template with its braces
                // still in place, for example "Room: {0}". This is the same lookup, so it cannot
                // fail the same way.
                return T(key);
            }
        }

        /// <summary>
        /// Builds the full key-to-translations table once. Every entry is written through the local
        /// helper, so each array has exactly nine slots in the fixed order shown in `A`'s
        /// parameters.
        /// </summary>
        private static Dictionary<string, string[]> Build()
        {
            // Local variable captured by `A`, so each call writes into this one dictionary.
            var d = new Dictionary<string, string[]>();
            // Positional helper: the parameter order fixes which array slot, and so which enum
            // value, each string serves. Swapping two arguments in a call gives a language the
            // wrong text without any compile error, since all nine parameters are strings.
            void A(string k,
                string en, string fr, string it, string de, string es, string pt, string ru, string zh, string ja)
            {
                // The indexer assignment overwrites an existing key, unlike `Add`, which would
                // throw. If the same key appeared twice, the later line would silently win.
                d[k] = new[] { en, fr, it, de, es, pt, ru, zh, ja };
            }

            // Label text for the main menu button that `SetLanguagePostfix` asks to refresh on a
            // language change.
            A("mod_button", "Online Mod", "Mod en ligne", "Mod online", "Online-Mod", "Mod en línea", "Mod online", "Онлайн-мод", "联机模组", "オンラインMod");
            A("title_lobby", "Room Lobby", "Salon", "Lobby", "Raum-Lobby", "Sala", "Sala", "Лобби", "房间大厅", "ルームロビー");
            A("title_select_mode", "Select Room Mode", "Choisir le mode", "Scegli modalità", "Raummodus wählen", "Elegir modo", "Escolher modo", "Выбор режима", "选择房间模式", "モード選択");
            A("title_room_list", "Online Mod - Rooms", "Mod en ligne - Salles", "Mod online - Stanze", "Online-Mod - Räume", "Mod en línea - Salas", "Mod online - Salas", "Онлайн-мод — комнаты", "联机模组 - 房间列表", "オンラインMod - ルーム");
            // Column hint for the room list. The three parts in parentheses name the fields shown
            // for each room.
            A("photon_list_hint", "Photon rooms (players / mode / scene started)", "Salles Photon (joueurs / mode / scène)", "Stanze Photon (giocatori / modalità / scena)", "Photon-Räume (Spieler / Modus / Szene)", "Salas Photon (jugadores / modo / escena)", "Salas Photon (jogadores / modo / cena)", "Комнаты Photon (игроки / режим / сцена)", "Photon 房间列表（人数 / 模式 / 场景是否已开启）", "Photonルーム（人数 / モード / シーン）");
            A("refreshing", "Refreshing...", "Actualisation...", "Aggiornamento...", "Aktualisiere...", "Actualizando...", "Atualizando...", "Обновление...", "刷新中...", "更新中...");
            A("refresh", "Refresh", "Actualiser", "Aggiorna", "Aktualisieren", "Actualizar", "Atualizar", "Обновить", "刷新", "更新");
            A("creating", "Creating...", "Création...", "Creazione...", "Erstellen...", "Creando...", "Criando...", "Создание...", "创建中...", "作成中...");
            A("create_room", "Create Room", "Créer une salle", "Crea stanza", "Raum erstellen", "Crear sala", "Criar sala", "Создать комнату", "创建房间", "ルーム作成");
            A("cancel", "Cancel", "Annuler", "Annulla", "Abbrechen", "Cancelar", "Cancelar", "Отмена", "取消", "キャンセル");
            A("close", "Close", "Fermer", "Chiudi", "Schließen", "Cerrar", "Fechar", "Закрыть", "关闭", "閉じる");
            A("creating_wait", "Creating room, please wait...", "Création de la salle, veuillez patienter...", "Creazione stanza, attendere...", "Raum wird erstellt...", "Creando sala, espera...", "Criando sala, aguarde...", "Создание комнаты...", "正在创建房间，请稍候...", "ルームを作成しています...");
            A("join_with_code", "Join with JoinCode:", "Rejoindre avec JoinCode :", "Entra con JoinCode:", "Mit JoinCode beitreten:", "Unirse con JoinCode:", "Entrar com JoinCode:", "Войти по JoinCode:", "用 JoinCode 加入：", "JoinCodeで参加：");
            A("join", "Join", "Rejoindre", "Entra", "Beitreten", "Unirse", "Entrar", "Войти", "加入", "参加");
            // Takes one argument, used as whole seconds. The separate "last_refresh_sec" entry
            // below uses the {0:F1} specifier for one decimal place instead.
            A("last_refresh", "Last refresh {0}s ago", "Dernier rafraîchissement il y a {0} s", "Ultimo aggiornamento {0} s fa", "Letzte Aktualisierung vor {0} s", "Última actualización hace {0} s", "Última atualização há {0} s", "Обновлено {0} с назад", "上次刷新 {0} 秒前", "最終更新 {0} 秒前");
            A("loading", "Loading...", "Chargement...", "Caricamento...", "Laden...", "Cargando...", "Carregando...", "Загрузка...", "正在加载...", "読み込み中...");
            A("no_mod_rooms", "No mod rooms", "Aucune salle du mod", "Nessuna stanza del mod", "Keine Mod-Räume", "No hay salas del mod", "Nenhuma sala do mod", "Нет комнат мода", "当前没有模组房间", "Modルームはありません");
            // Most templates here use only {0}. Callers of `F` must pass at least as many
            // arguments as the highest placeholder index plus one, or the raw template is shown.
            A("mod_room_count", "{0} mod rooms", "{0} salles du mod", "{0} stanze del mod", "{0} Mod-Räume", "{0} salas del mod", "{0} salas do mod", "Комнат мода: {0}", "共 {0} 个模组房间", "Modルーム {0} 件");
            A("scene_started", "Scene started", "Scène lancée", "Scena avviata", "Szene gestartet", "Escena iniciada", "Cena iniciada", "Сцена запущена", "场景已开启", "シーン開始済み");
            A("scene_not_started", "Scene not started", "Scène non lancée", "Scena non avviata", "Szene nicht gestartet", "Escena no iniciada", "Cena não iniciada", "Сцена не запущена", "场景未开启", "シーン未開始");
            A("locked", "Locked", "Verrouillé", "Bloccato", "Gesperrt", "Bloqueado", "Bloqueado", "Закрыта", "已锁定", "ロック中");
            A("unlocked", "Unlocked", "Ouvert", "Aperto", "Offen", "Abierto", "Aberto", "Открыта", "未锁定", "解除");
            A("room_fmt", "Room: {0}", "Salle : {0}", "Stanza: {0}", "Raum: {0}", "Sala: {0}", "Sala: {0}", "Комната: {0}", "房间: {0}", "ルーム: {0}");
            A("host_fmt", "Host: {0}", "Hôte : {0}", "Host: {0}", "Host: {0}", "Anfitrión: {0}", "Host: {0}", "Хост: {0}", "主机: {0}", "ホスト: {0}");
            A("mode_fmt", "Mode: {0}", "Mode : {0}", "Modalità: {0}", "Modus: {0}", "Modo: {0}", "Modo: {0}", "Режим: {0}", "模式: {0}", "モード: {0}");
            // Needs four arguments: current count, maximum, and two further status strings. The
            // fixed runs of spaces separate the parts and are kept the same in every language.
            A("players_fmt", "Players: {0}/{1}    {2}    {3}", "Joueurs : {0}/{1}    {2}    {3}", "Giocatori: {0}/{1}    {2}    {3}", "Spieler: {0}/{1}    {2}    {3}", "Jugadores: {0}/{1}    {2}    {3}", "Jogadores: {0}/{1}    {2}    {3}", "Игроки: {0}/{1}    {2}    {3}", "人数: {0}/{1}    {2}    {3}", "人数: {0}/{1}    {2}    {3}");
            A("select_room_mode", "Select a room mode", "Choisissez un mode de salle", "Scegli una modalità", "Raummodus wählen", "Elige un modo de sala", "Escolha um modo", "Выберите режим комнаты", "请选择房间模式", "ルームモードを選択");
            A("mode_sandbox", "Sandbox", "Bac à sable", "Sandbox", "Sandbox", "Sandbox", "Sandbox", "Песочница", "自由沙盒模式", "サンドボックス");
            A("mode_sandbox_desc", "Free placement, no gold limit: host edits all teams, players edit their own", "Placement libre sans limite d'or : l'hôte gère toutes les équipes, chaque joueur la sienne", "Piazzamento libero senza limite d'oro: l'host gestisce tutte le squadre, i giocatori la propria", "Freies Platzieren ohne Goldlimit: Host bearbeitet alle Teams, Spieler ihr eigenes", "Colocación libre sin límite de oro: el anfitrión edita todos los equipos, cada jugador el suyo", "Colocação livre sem limite de ouro: o host edita todos os times, cada jogador o seu", "Свободная расстановка без лимита золота: хост — все команды, игроки — свою", "自由放置、无金币限制：房主可编辑所有队伍，玩家编辑自己的队伍", "ゴールド無制限の自由配置：ホストは全チーム、プレイヤーは自チームを編集");
            A("select_sandbox", "Select Sandbox", "Choisir bac à sable", "Scegli sandbox", "Sandbox wählen", "Elegir sandbox", "Escolher sandbox", "Выбрать песочницу", "选择自由沙盒模式", "サンドボックスを選ぶ");
            A("mode_classic", "Classic", "Classique", "Classico", "Klassisch", "Clásico", "Clássico", "Классика", "经典模式", "クラシック");
            A("mode_classic_desc", "Vanilla classic placement battle", "Combat classique du jeu", "Battaglia classica originale", "Klassischer Platzierungskampf", "Combate clásico original", "Batalha clássica original", "Классический бой с расстановкой", "原版经典放置对战", "本編クラシック配置戦");
            A("select_classic", "Select Classic", "Choisir classique", "Scegli classico", "Klassisch wählen", "Elegir clásico", "Escolher clássico", "Выбрать классику", "选择经典模式", "クラシックを選ぶ");
            A("mode_plunder", "Collect & Plunder", "Collecte et pillage", "Raccolta e saccheggio", "Sammeln & Plündern", "Recoger y saquear", "Coletar e saquear", "Сбор и грабёж", "收集与掠夺", "収集と略奪");
            A("mode_plunder_desc", "Control strong units and contest supplies", "Contrôlez des unités et disputez les ressources", "Controlla unità e contendi le risorse", "Starke Einheiten steuern und Vorräte sichern", "Controla unidades y disputa recursos", "Controle unidades e dispute suprimentos", "Управляйте юнитами и спорьте за припасы", "操控强兵，争夺物资", "強ユニットを操作し物資を争う");
            A("select_plunder", "Select Collect & Plunder", "Choisir collecte et pillage", "Scegli raccolta e saccheggio", "Sammeln & Plündern wählen", "Elegir recoger y saquear", "Escolher coletar e saquear", "Выбрать сбор и грабёж", "选择收集与掠夺", "収集と略奪を選ぶ");
            A("mode_campaign", "Campaign", "Campagne", "Campagna", "Kampagne", "Campaña", "Campanha", "Кампания", "战役模式", "キャンペーン");
            A("mode_campaign_desc", "Everyone on red, play official campaigns", "Tous en rouge, campagnes officielles", "Tutti in rosso, campagne ufficiali", "Alle rot, offizielle Kampagnen", "Todos en rojo, campañas oficiales", "Todos no vermelho, campanhas oficiais", "Все за красных, официальные кампании", "全员红队，挑战官方战役", "全員赤チームで公式キャンペーン");
            A("select_campaign", "Select Campaign", "Choisir campagne", "Scegli campagna", "Kampagne wählen", "Elegir campaña", "Escolher campanha", "Выбрать кампанию", "选择战役模式", "キャンペーンを選ぶ");
            A("back", "Back", "Retour", "Indietro", "Zurück", "Atrás", "Voltar", "Назад", "返回", "戻る");
            A("creating_or_joining", "Creating/joining room...", "Création/connexion...", "Creazione/ingresso...", "Raum wird erstellt/beitreten...", "Creando/uniéndose...", "Criando/entrando...", "Создание/вход...", "正在创建/加入房间...", "作成/参加中...");
            A("back_to_list", "Back to list", "Retour à la liste", "Torna all'elenco", "Zurück zur Liste", "Volver a la lista", "Voltar à lista", "К списку", "返回列表", "一覧へ戻る");
            A("you_are_host", "You are the host", "Vous êtes l'hôte", "Sei l'host", "Du bist der Host", "Eres el anfitrión", "Você é o host", "Вы хост", "你是房主", "あなたはホストです");
            A("you_are_client", "You are a client", "Vous êtes un client", "Sei un client", "Du bist ein Client", "Eres un cliente", "Você é um cliente", "Вы клиент", "你是客机", "あなたはクライアントです");
            A("room_id_fmt", "Room ID: {0}", "ID de salle : {0}", "ID stanza: {0}", "Raum-ID: {0}", "ID de sala: {0}", "ID da sala: {0}", "ID комнаты: {0}", "房间ID: {0}", "ルームID: {0}");
            A("status_started", "Status: game started", "État : partie lancée", "Stato: partita avviata", "Status: Spiel gestartet", "Estado: partida iniciada", "Status: jogo iniciado", "Статус: игра начата", "状态: 游戏已开启", "状態: ゲーム開始");
            A("status_waiting", "Status: lobby, waiting for host", "État : salon, en attente de l'hôte", "Stato: lobby, in attesa dell'host", "Status: Lobby, warte auf Host", "Estado: sala, esperando al anfitrión", "Status: sala, aguardando o host", "Статус: лобби, ожидание хоста", "状态: 大厅等待房主开启", "状態: ホストの開始待ち");
            A("copy", "Copy", "Copier", "Copia", "Kopieren", "Copiar", "Copiar", "Копировать", "复制", "コピー");
            A("players_in_room", "=== Players in room ===", "=== Joueurs dans la salle ===", "=== Giocatori nella stanza ===", "=== Spieler im Raum ===", "=== Jugadores en la sala ===", "=== Jogadores na sala ===", "=== Игроки в комнате ===", "=== 房间内玩家 ===", "=== ルーム内プレイヤー ===");
            A("open_select_campaign", "Start (select campaign)", "Lancer (choisir campagne)", "Avvia (scegli campagna)", "Starten (Kampagne wählen)", "Iniciar (elegir campaña)", "Iniciar (escolher campanha)", "Старт (выбрать кампанию)", "开启（选择战役）", "開始（キャンペーン選択）");
            A("open_select_scene", "Start (select scene)", "Lancer (choisir scène)", "Avvia (scegli scena)", "Starten (Szene wählen)", "Iniciar (elegir escena)", "Iniciar (escolher cena)", "Старт (выбрать сцену)", "开启（选择场景）", "開始（シーン選択）");
            A("wait_host_open", "Waiting for host to start...", "En attente du lancement par l'hôte...", "In attesa che l'host avvii...", "Warte, bis der Host startet...", "Esperando a que el anfitrión inicie...", "Aguardando o host iniciar...", "Ожидание старта от хоста...", "等待房主开启房间...", "ホストの開始待ち...");
            A("leave_room", "Leave room", "Quitter la salle", "Lascia stanza", "Raum verlassen", "Salir de la sala", "Sair da sala", "Покинуть комнату", "离开房间", "ルーム退出");
            A("close_window", "Close window", "Fermer la fenêtre", "Chiudi finestra", "Fenster schließen", "Cerrar ventana", "Fechar janela", "Закрыть окно", "关闭窗口", "ウィンドウを閉じる");
            // Short team labels. The "team_*_name" keys further down are separate entries with
            // their own Chinese text, so changing one set does not change the other.
            A("team_red", "Red", "Rouge", "Rosso", "Rot", "Rojo", "Vermelho", "Красные", "红队", "赤");
            A("team_blue", "Blue", "Bleu", "Blu", "Blau", "Azul", "Azul", "Синие", "蓝队", "青");
            A("restart_battle_confirm", "Restart the battle?", "Recommencer la bataille ?", "Ricominciare la battaglia?", "Schlacht neu starten?", "¿Reiniciar la batalla?", "Reiniciar a batalha?", "Перезапустить битву?", "是否要重启战斗", "バトルをやり直しますか？");
            A("yes", "Yes", "Oui", "Sì", "Ja", "Sí", "Sim", "Да", "是", "はい");
            A("no", "No", "Non", "No", "Nein", "No", "Não", "Нет", "否", "いいえ");
            A("team_yellow", "Yellow", "Jaune", "Giallo", "Gelb", "Amarillo", "Amarelo", "Жёлтые", "黄队", "黄");
            A("team_purple", "Purple", "Violet", "Viola", "Lila", "Morado", "Roxo", "Фиолетовые", "紫队", "紫");
            A("team_count_fmt", "Teams: {0}", "Équipes : {0}", "Squadre: {0}", "Teams: {0}", "Equipos: {0}", "Times: {0}", "Команды: {0}", "队伍数: {0}", "チーム数: {0}");
            A("teams_use_two", "Use 2 teams", "Utiliser 2 équipes", "Usa 2 squadre", "2 Teams nutzen", "Usar 2 equipos", "Usar 2 times", "2 команды", "使用 2 队", "2チームにする");
            A("teams_use_four", "Use 4 teams", "Utiliser 4 équipes", "Usa 4 squadre", "4 Teams nutzen", "Usar 4 equipos", "Usar 4 times", "4 команды", "使用 4 队", "4チームにする");
            // Shown when four teams are requested and the named mod is not available. The mod name
            // is left untranslated in every column.
            A("teams_four_missing", "4 teams needs the FourTeams mod", "4 équipes nécessitent le mod FourTeams", "4 squadre richiedono la mod FourTeams", "4 Teams brauchen die FourTeams-Mod", "4 equipos requieren el mod FourTeams", "4 times requerem o mod FourTeams", "Для 4 команд нужен мод FourTeams", "4 队需要安装 FourTeams 模组", "4チームには FourTeams MOD が必要です");
            A("empty", "(empty)", "(vide)", "(vuoto)", "(leer)", "(vacío)", "(vazio)", "(пусто)", "（空）", "（空）");
            A("host", "Host", "Hôte", "Host", "Host", "Anfitrión", "Host", "Хост", "主机", "ホスト");
            A("player", "Player", "Joueur", "Giocatore", "Spieler", "Jugador", "Jogador", "Игрок", "玩家", "プレイヤー");
            // The leading double spaces are part of the value, so these suffixes can be appended
            // straight after a name without adding a separator.
            A("host_suffix", "  (host)", "  (hôte)", "  (host)", "  (Host)", "  (anfitrión)", "  (host)", "  (хост)", "  （房主）", "  （ホスト）");
            A("self_suffix", "  (you)", "  (vous)", "  (tu)", "  (du)", "  (tú)", "  (você)", "  (вы)", "  （自己）", "  （自分）");
            // Identical in all nine columns. The entry still goes through `A`, so every slot is
            // filled and the column-0 fallback is never used for it.
            A("player_id_fmt", "ID {0}  {1}{2}", "ID {0}  {1}{2}", "ID {0}  {1}{2}", "ID {0}  {1}{2}", "ID {0}  {1}{2}", "ID {0}  {1}{2}", "ID {0}  {1}{2}", "ID {0}  {1}{2}", "ID {0}  {1}{2}");
            A("f1_room_info", "Room info (F1 to close)", "Infos salle (F1 pour fermer)", "Info stanza (F1 per chiudere)", "Rauminfo (F1 zum Schließen)", "Info de sala (F1 para cerrar)", "Info da sala (F1 para fechar)", "Инфо комнаты (F1 закрыть)", "房间信息 (按F1关闭)", "ルーム情報 (F1で閉じる)");
            A("all_rooms", "All rooms", "Toutes les salles", "Tutte le stanze", "Alle Räume", "Todas las salas", "Todas as salas", "Все комнаты", "所有房间列表", "全ルーム一覧");
            A("room_info_header", "=== Room info ===", "=== Infos salle ===", "=== Info stanza ===", "=== Rauminfo ===", "=== Info de sala ===", "=== Info da sala ===", "=== Инфо комнаты ===", "=== 房间信息 ===", "=== ルーム情報 ===");
            A("unknown", "Unknown", "Inconnu", "Sconosciuto", "Unbekannt", "Desconocido", "Desconhecido", "Неизвестно", "未知", "不明");
            A("room_name_fmt", "Room name: {0}", "Nom de salle : {0}", "Nome stanza: {0}", "Raumname: {0}", "Nombre de sala: {0}", "Nome da sala: {0}", "Имя комнаты: {0}", "房间名称: {0}", "ルーム名: {0}");
            A("player_count_fmt", "Players: {0} / {1}", "Joueurs : {0} / {1}", "Giocatori: {0} / {1}", "Spieler: {0} / {1}", "Jugadores: {0} / {1}", "Jogadores: {0} / {1}", "Игроки: {0} / {1}", "玩家数量: {0} / {1}", "人数: {0} / {1}");
            // "password_fmt" and "password_none" form a pair. Callers choose between them
            // depending on whether a code exists, instead of formatting an empty string into the
            // template.
            A("password_fmt", "Room code: {0}", "Code salle : {0}", "Codice stanza: {0}", "Raumcode: {0}", "Código de sala: {0}", "Código da sala: {0}", "Код комнаты: {0}", "房间暗号: {0}", "ルーム暗号: {0}");
            A("password_none", "Room code: none", "Code salle : aucun", "Codice stanza: nessuno", "Raumcode: keiner", "Código de sala: ninguno", "Código da sala: nenhum", "Код комнаты: нет", "房间暗号: 无", "ルーム暗号: なし");
            A("room_status_fmt", "Room status: {0}", "État de la salle : {0}", "Stato stanza: {0}", "Raumstatus: {0}", "Estado de sala: {0}", "Status da sala: {0}", "Статус комнаты: {0}", "房间状态: {0}", "ルーム状態: {0}");
            A("unlock_room", "Unlock room (allow joins)", "Déverrouiller (autoriser l'entrée)", "Sblocca (consenti ingressi)", "Raum öffnen (Beitritt erlauben)", "Desbloquear (permitir unirse)", "Desbloquear (permitir entrada)", "Открыть (разрешить вход)", "解锁房间 (允许加入)", "ロック解除（参加可）");
            A("lock_room", "Lock room (stop joins)", "Verrouiller (interdire l'entrée)", "Blocca (ferma ingressi)", "Raum sperren (kein Beitritt)", "Bloquear (detener uniones)", "Bloquear (parar entradas)", "Закрыть (запретить вход)", "锁定房间 (停止加入)", "ロック（参加停止）");
            A("room_info_fail", "Failed to get room info", "Impossible d'obtenir les infos", "Impossibile leggere info stanza", "Rauminfo fehlgeschlagen", "No se pudo obtener info", "Falha ao obter info", "Не удалось получить инфо", "获取房间信息失败", "ルーム情報の取得に失敗");
            A("not_in_room", "Not in a room", "Pas dans une salle", "Non in una stanza", "Nicht in einem Raum", "No estás en una sala", "Não está em uma sala", "Не в комнате", "未在房间中", "ルーム外");
            A("player_list_header", "=== Player list ===", "=== Liste des joueurs ===", "=== Elenco giocatori ===", "=== Spielerliste ===", "=== Lista de jugadores ===", "=== Lista de jogadores ===", "=== Список игроков ===", "=== 玩家列表 ===", "=== プレイヤー一覧 ===");
            A("network_not_running", "Network not running", "Réseau inactif", "Rete non attiva", "Netzwerk inaktiv", "Red inactiva", "Rede inativa", "Сеть не запущена", "网络未运行", "ネットワーク未起動");
            A("self", "You", "Vous", "Tu", "Du", "Tú", "Você", "Вы", "自己", "自分");
            A("self_name_fmt", "{0} (you)", "{0} (vous)", "{0} (tu)", "{0} (du)", "{0} (tú)", "{0} (você)", "{0} (вы)", "{0} (自己)", "{0} (自分)");
            A("player_id_only", "Player (ID: {0})", "Joueur (ID : {0})", "Giocatore (ID: {0})", "Spieler (ID: {0})", "Jugador (ID: {0})", "Jogador (ID: {0})", "Игрок (ID: {0})", "玩家 (ID: {0})", "プレイヤー (ID: {0})");
            A("no_other_players", "No other players", "Aucun autre joueur", "Nessun altro giocatore", "Keine anderen Spieler", "No hay más jugadores", "Nenhum outro jogador", "Нет других игроков", "暂无其他玩家", "他のプレイヤーなし");
            A("waiting_player_sync", "Waiting for player list...", "En attente de la liste...", "In attesa dell'elenco...", "Warte auf Spielerliste...", "Esperando lista de jugadores...", "Aguardando lista de jogadores...", "Ожидание списка игроков...", "等待玩家名单同步...", "プレイヤー一覧の同期待ち...");
            A("host_mark", "[Host]", "[Hôte]", "[Host]", "[Host]", "[Anfitrión]", "[Host]", "[Хост]", "[主机]", "[ホスト]");
            // Four placeholders, with {0}, {1} and {2} placed next to each other before the team.
            // This fits short prefixes such as "host_mark" or a suffix, but the template itself
            // sets no meaning for them.
            A("team_fmt", "{0}{1} {2} - Team: {3}", "{0}{1} {2} - Équipe : {3}", "{0}{1} {2} - Squadra: {3}", "{0}{1} {2} - Team: {3}", "{0}{1} {2} - Equipo: {3}", "{0}{1} {2} - Time: {3}", "{0}{1} {2} - Команда: {3}", "{0}{1} {2} - 队伍: {3}", "{0}{1} {2} - チーム: {3}");
            A("switch_team", "Switch team", "Changer d'équipe", "Cambia squadra", "Team wechseln", "Cambiar equipo", "Trocar time", "Сменить команду", "切换队伍", "チーム変更");
            A("kick", "Kick", "Expulser", "Espelli", "Kicken", "Expulsar", "Expulsar", "Кикнуть", "踢出", "キック");
            A("team_unknown", "Unknown", "Inconnue", "Sconosciuta", "Unbekannt", "Desconocido", "Desconhecido", "Неизвестно", "未知", "不明");
            A("team_red_name", "Red", "Rouge", "Rosso", "Rot", "Rojo", "Vermelho", "Красные", "红色", "赤");
            A("team_blue_name", "Blue", "Bleu", "Blu", "Blau", "Azul", "Azul", "Синие", "蓝色", "青");
            A("team_yellow_name", "Yellow", "Jaune", "Giallo", "Gelb", "Amarillo", "Amarelo", "Жёлтые", "黄色", "黄");
            A("team_purple_name", "Purple", "Violet", "Viola", "Lila", "Morado", "Roxo", "Фиолетовые", "紫色", "紫");
            // Generic team label with a number, for team indexes that have no named entry above.
            A("team_n_fmt", "Team {0}", "Équipe {0}", "Squadra {0}", "Team {0}", "Equipo {0}", "Time {0}", "Команда {0}", "队伍{0}", "チーム{0}");
            A("server_room_list", "=== Server room list ===", "=== Salles serveur ===", "=== Stanze server ===", "=== Server-Räume ===", "=== Salas del servidor ===", "=== Salas do servidor ===", "=== Комнаты сервера ===", "=== 服务器房间列表 ===", "=== サーバールーム一覧 ===");
            A("refresh_list", "Refresh list", "Actualiser la liste", "Aggiorna elenco", "Liste aktualisieren", "Actualizar lista", "Atualizar lista", "Обновить список", "刷新列表", "一覧を更新");
            // {0:F1} formats a number with one decimal place. Example: 2.5 becomes "2.5", or "2,5"
            // under a culture that uses a comma. A non-numeric argument ignores F1 and is written
            // as text.
            A("last_refresh_sec", "Last refresh: {0:F1}s ago", "Dernier rafraîchissement : il y a {0:F1} s", "Ultimo aggiornamento: {0:F1} s fa", "Letzte Aktualisierung: vor {0:F1} s", "Última actualización: hace {0:F1} s", "Última atualização: há {0:F1} s", "Обновлено {0:F1} с назад", "上次刷新: {0:F1} 秒前", "最終更新: {0:F1} 秒前");
            A("loading_rooms", "Loading rooms...", "Chargement des salles...", "Caricamento stanze...", "Räume werden geladen...", "Cargando salas...", "Carregando salas...", "Загрузка комнат...", "正在加载房间列表...", "ルーム読み込み中...");
            A("no_rooms", "No rooms available", "Aucune salle disponible", "Nessuna stanza disponibile", "Keine Räume verfügbar", "No hay salas disponibles", "Nenhuma sala disponível", "Нет доступных комнат", "当前没有可用的房间", "利用可能なルームなし");
            A("found_rooms", "Found {0} rooms:", "{0} salles trouvées :", "Trovate {0} stanze:", "{0} Räume gefunden:", "Se encontraron {0} salas:", "Encontradas {0} salas:", "Найдено комнат: {0}", "找到 {0} 个房间:", "{0} 件のルーム:");
            A("players_num_fmt", "Players: {0}/{1}", "Joueurs : {0}/{1}", "Giocatori: {0}/{1}", "Spieler: {0}/{1}", "Jugadores: {0}/{1}", "Jogadores: {0}/{1}", "Игроки: {0}/{1}", "玩家数: {0}/{1}", "人数: {0}/{1}");
            // Two-part status. {0} and {1} are meant to be filled from the "open"/"closed" and
            // "visible"/"hidden" entries that follow.
            A("state_open_vis", "Status: {0} / {1}", "État : {0} / {1}", "Stato: {0} / {1}", "Status: {0} / {1}", "Estado: {0} / {1}", "Status: {0} / {1}", "Статус: {0} / {1}", "状态: {0} / {1}", "状態: {0} / {1}");
            A("open", "Open", "Ouvert", "Aperto", "Offen", "Abierto", "Aberto", "Открыта", "开放", "開放");
            A("closed", "Closed", "Fermé", "Chiuso", "Geschlossen", "Cerrado", "Fechado", "Закрыта", "关闭", "閉鎖");
            A("visible", "Visible", "Visible", "Visibile", "Sichtbar", "Visible", "Visível", "Видима", "可见", "表示");
            A("hidden", "Hidden", "Masqué", "Nascosto", "Versteckt", "Oculto", "Oculto", "Скрыта", "隐藏", "非表示");
            A("lock_fmt", "Lock: {0}", "Verrou : {0}", "Blocco: {0}", "Sperre: {0}", "Bloqueo: {0}", "Bloqueio: {0}", "Замок: {0}", "锁定: {0}", "ロック: {0}");
            A("code_none", "Code: none", "Code : aucun", "Codice: nessuno", "Code: keiner", "Código: ninguno", "Código: nenhum", "Код: нет", "暗号: 无", "暗号: なし");
            A("code_fmt", "Code: {0}", "Code : {0}", "Codice: {0}", "Code: {0}", "Código: {0}", "Código: {0}", "Код: {0}", "暗号: {0}", "暗号: {0}");
            // One argument, shown even when the room details could not be read, so the user still
            // sees which room failed.
            A("room_id_fail", "Room ID: {0} (failed to load)", "ID salle : {0} (échec)", "ID stanza: {0} (errore)", "Raum-ID: {0} (Fehler)", "ID sala: {0} (error)", "ID sala: {0} (falha)", "ID комнаты: {0} (ошибка)", "房间ID: {0} (信息获取失败)", "ルームID: {0} (取得失敗)");
            A("password_settings", "Room code settings", "Réglages du code", "Impostazioni codice", "Raumcode-Einstellungen", "Ajustes de código", "Ajustes de código", "Настройки кода", "房间暗号设置", "ルーム暗号設定");
            A("set_password_header", "=== Set room code ===", "=== Définir le code ===", "=== Imposta codice ===", "=== Raumcode setzen ===", "=== Definir código ===", "=== Definir código ===", "=== Задать код ===", "=== 设置房间暗号 ===", "=== ルーム暗号設定 ===");
            A("current_password_fmt", "Current code: {0}", "Code actuel : {0}", "Codice attuale: {0}", "Aktueller Code: {0}", "Código actual: {0}", "Código atual: {0}", "Текущий код: {0}", "当前暗号: {0}", "現在の暗号: {0}");
            A("none", "none", "aucun", "nessuno", "keiner", "ninguno", "nenhum", "нет", "无", "なし");
            A("new_password", "New code:", "Nouveau code :", "Nuovo codice:", "Neuer Code:", "Nuevo código:", "Novo código:", "Новый код:", "新暗号:", "新しい暗号:");
            A("set_password", "Set code", "Définir le code", "Imposta codice", "Code setzen", "Definir código", "Definir código", "Задать код", "设置暗号", "暗号を設定");
            A("clear_password", "Clear code", "Effacer le code", "Cancella codice", "Code löschen", "Borrar código", "Limpar código", "Очистить код", "清除暗号", "暗号を消去");
            A("joincode_header", "=== JoinCode (recommended) ===", "=== JoinCode (recommandé) ===", "=== JoinCode (consigliato) ===", "=== JoinCode (empfohlen) ===", "=== JoinCode (recomendado) ===", "=== JoinCode (recomendado) ===", "=== JoinCode (рекомендуется) ===", "=== JoinCode（推荐） ===", "=== JoinCode（推奨） ===");
            A("joincode_hint", "JoinCode joins the room directly, no list search", "Le JoinCode rejoint directement, sans liste", "JoinCode entra direttamente, senza elenco", "JoinCode tritt direkt bei, ohne Liste", "JoinCode entra directo, sin buscar lista", "JoinCode entra direto, sem lista", "JoinCode входит напрямую, без списка", "JoinCode可以直接加入房间，无需搜索列表", "JoinCodeは一覧検索なしで直接参加");
            A("copy_joincode", "Copy JoinCode", "Copier JoinCode", "Copia JoinCode", "JoinCode kopieren", "Copiar JoinCode", "Copiar JoinCode", "Копировать JoinCode", "复制JoinCode", "JoinCodeをコピー");
            A("create_password_header", "=== Create room with code ===", "=== Créer une salle avec code ===", "=== Crea stanza con codice ===", "=== Raum mit Code erstellen ===", "=== Crear sala con código ===", "=== Criar sala com código ===", "=== Создать комнату с кодом ===", "=== 创建带暗号的房间 ===", "=== 暗号付きルーム作成 ===");
            A("room_password", "Room code:", "Code salle :", "Codice stanza:", "Raumcode:", "Código de sala:", "Código da sala:", "Код комнаты:", "房间暗号:", "ルーム暗号:");
            A("create_pick_map", "Create room (pick map)", "Créer (choisir carte)", "Crea (scegli mappa)", "Erstellen (Karte wählen)", "Crear (elegir mapa)", "Criar (escolher mapa)", "Создать (выбрать карту)", "创建房间（选择地图）", "ルーム作成（マップ選択）");
            A("join_password_header", "=== Join by code / JoinCode ===", "=== Rejoindre par code / JoinCode ===", "=== Entra con codice / JoinCode ===", "=== Beitreten per Code / JoinCode ===", "=== Unirse por código / JoinCode ===", "=== Entrar por código / JoinCode ===", "=== Войти по коду / JoinCode ===", "=== 通过暗号/JoinCode加入房间 ===", "=== 暗号/JoinCodeで参加 ===");
            // Hint explaining the two accepted input forms for the field labelled by
            // "password_or_joincode".
            A("join_password_hint", "Legacy code (search list) or JoinCode (direct)", "Code classique (liste) ou JoinCode (direct)", "Codice classico (elenco) o JoinCode (diretto)", "Alter Code (Liste) oder JoinCode (direkt)", "Código clásico (lista) o JoinCode (directo)", "Código clássico (lista) ou JoinCode (direto)", "Старый код (список) или JoinCode (напрямую)", "支持传统暗号（搜索列表）或JoinCode（直接加入）", "従来の暗号（一覧検索）またはJoinCode（直接）");
            A("password_or_joincode", "Code/JoinCode:", "Code/JoinCode :", "Codice/JoinCode:", "Code/JoinCode:", "Código/JoinCode:", "Código/JoinCode:", "Код/JoinCode:", "暗号/JoinCode:", "暗号/JoinCode:");
            A("join_room", "Join room", "Rejoindre", "Entra nella stanza", "Raum beitreten", "Unirse a sala", "Entrar na sala", "Войти в комнату", "加入房间", "ルームに参加");
            A("room_locked_popup", "This room is locked", "Cette salle est verrouillée", "Questa stanza è bloccata", "Dieser Raum ist gesperrt", "Esta sala está bloqueada", "Esta sala está bloqueada", "Эта комната закрыта", "该房间已锁定", "このルームはロックされています");
            A("chat_title", "Chat (Enter to send, Esc to close)", "Chat (Entrée envoyer, Échap fermer)", "Chat (Invio invia, Esc chiudi)", "Chat (Enter senden, Esc schließen)", "Chat (Enter enviar, Esc cerrar)", "Chat (Enter enviar, Esc fechar)", "Чат (Enter отправить, Esc закрыть)", "聊天 (按Enter发送, Esc关闭)", "チャット (Enter送信, Esc閉じる)");
            A("chat_hint", "Type a message and press Enter", "Saisissez un message et appuyez sur Entrée", "Scrivi un messaggio e premi Invio", "Nachricht eingeben und Enter drücken", "Escribe un mensaje y pulsa Enter", "Digite uma mensagem e pressione Enter", "Введите сообщение и нажмите Enter", "输入消息后按Enter发送", "メッセージを入力してEnter");
            A("send", "Send", "Envoyer", "Invia", "Senden", "Enviar", "Enviar", "Отправить", "发送", "送信");
            A("unknown_player", "Unknown player", "Joueur inconnu", "Giocatore sconosciuto", "Unbekannter Spieler", "Jugador desconocido", "Jogador desconhecido", "Неизвестный игрок", "未知玩家", "不明なプレイヤー");
            A("player_n", "Player {0}", "Joueur {0}", "Giocatore {0}", "Spieler {0}", "Jugador {0}", "Jogador {0}", "Игрок {0}", "玩家 {0}", "プレイヤー {0}");
            // Unlike "player_n" above, this template has no space before {0}, so the number is
            // joined directly to the word.
            A("player_concat", "Player{0}", "Joueur{0}", "Giocatore{0}", "Spieler{0}", "Jugador{0}", "Jogador{0}", "Игрок{0}", "玩家{0}", "プレイヤー{0}");
            A("select_map", "Select map", "Choisir une carte", "Scegli mappa", "Karte wählen", "Elegir mapa", "Escolher mapa", "Выбрать карту", "选择地图", "マップ選択");
            A("map_type", "Map type:", "Type de carte :", "Tipo mappa:", "Kartentyp:", "Tipo de mapa:", "Tipo de mapa:", "Тип карты:", "地图类型:", "マップ種類:");
            A("map_main", "Main", "Principal", "Principale", "Haupt", "Principal", "Principal", "Основные", "主要", "メイン");
            A("map_sim", "Simulation", "Simulation", "Simulazione", "Simulation", "Simulación", "Simulação", "Симуляция", "模拟", "シミュレーション");
            A("map_fmt", "Map: {0}", "Carte : {0}", "Mappa: {0}", "Karte: {0}", "Mapa: {0}", "Mapa: {0}", "Карта: {0}", "地图: {0}", "マップ: {0}");
            A("type_index_fmt", "Type: {0}, index: {1}", "Type : {0}, index : {1}", "Tipo: {0}, indice: {1}", "Typ: {0}, Index: {1}", "Tipo: {0}, índice: {1}", "Tipo: {0}, índice: {1}", "Тип: {0}, индекс: {1}", "类型: {0}, 索引: {1}", "種類: {0}, インデックス: {1}");
            A("select", "Select", "Choisir", "Scegli", "Wählen", "Elegir", "Escolher", "Выбрать", "选择", "選択");
            A("prev_page", "Previous", "Précédent", "Precedente", "Zurück", "Anterior", "Anterior", "Назад", "上一页", "前へ");
            A("next_page", "Next", "Suivant", "Successivo", "Weiter", "Siguiente", "Próximo", "Далее", "下一页", "次へ");
            // Two arguments, current page then page count. Callers pass the numbers as they should
            // be displayed; the template adds nothing to them.
            A("page_fmt", "Page {0} / {1}", "Page {0} / {1}", "Pagina {0} / {1}", "Seite {0} / {1}", "Página {0} / {1}", "Página {0} / {1}", "Стр. {0} / {1}", "第 {0} / {1} 页", "{0} / {1} ページ");
            A("select_official_campaign", "Select official campaign", "Choisir une campagne officielle", "Scegli campagna ufficiale", "Offizielle Kampagne wählen", "Elegir campaña oficial", "Escolher campanha oficial", "Выбрать официальную кампанию", "选择官方战役", "公式キャンペーン選択");
            A("campaign_from_first", "Starts from the first level", "Commence au premier niveau", "Inizia dal primo livello", "Beginnt beim ersten Level", "Empieza en el primer nivel", "Começa no primeiro nível", "Начинается с первого уровня", "进入后从第一关开始", "最初のステージから開始");
            A("campaign_fallback", "Campaign", "Campagne", "Campagna", "Kampagne", "Campaña", "Campanha", "Кампания", "战役", "キャンペーン");
            A("level_count", "Levels: {0}", "Niveaux : {0}", "Livelli: {0}", "Level: {0}", "Niveles: {0}", "Níveis: {0}", "Уровней: {0}", "关卡数: {0}", "ステージ数: {0}");
            A("no_campaigns", "No official campaigns found", "Aucune campagne officielle", "Nessuna campagna ufficiale", "Keine offiziellen Kampagnen", "No hay campañas oficiales", "Nenhuma campanha oficial", "Официальных кампаний нет", "未找到官方战役", "公式キャンペーンが見つかりません");
            A("level_n", "Level {0}", "Niveau {0}", "Livello {0}", "Level {0}", "Nivel {0}", "Nível {0}", "Уровень {0}", "关卡 {0}", "ステージ {0}");
            A("press_f_respawn", "Press F to respawn", "Appuyez sur F pour réapparaître", "Premi F per respawn", "F zum Respawn", "Pulsa F para reaparecer", "Pressione F para reaparecer", "Нажмите F для возрождения", "按 F 重新生成单位", "Fでリスポーン");
            A("draw", "Draw", "Égalité", "Pareggio", "Unentschieden", "Empate", "Empate", "Ничья", "平局", "引き分け");
            A("most_supplies", "Most supplies", "Plus de ressources", "Più risorse", "Meiste Vorräte", "Más suministros", "Mais suprimentos", "Больше припасов", "物资最多", "物資最多");
            A("gold_carry", "Gold {0}    Carrying {1}", "Or {0}    Transport {1}", "Oro {0}    Trasporto {1}", "Gold {0}    Getragen {1}", "Oro {0}    Llevando {1}", "Ouro {0}    Carregando {1}", "Золото {0}    Несу {1}", "金币 {0}    携带物资 {1}", "ゴールド {0}    所持物資 {1}");
            // Holds rich-text `<color>` tags around each side's score, so the colors are only
            // applied where the displaying text supports rich text. {0} and {2} are the two
            // scores; {1} sits between them, for example the "draw" or "most_supplies" text.
            A("score_hud", "<color=#ff4d4d>Red {0}</color>    {1}    <color=#4d8cff>Blue {2}</color>", "<color=#ff4d4d>Rouge {0}</color>    {1}    <color=#4d8cff>Bleu {2}</color>", "<color=#ff4d4d>Rosso {0}</color>    {1}    <color=#4d8cff>Blu {2}</color>", "<color=#ff4d4d>Rot {0}</color>    {1}    <color=#4d8cff>Blau {2}</color>", "<color=#ff4d4d>Rojo {0}</color>    {1}    <color=#4d8cff>Azul {2}</color>", "<color=#ff4d4d>Vermelho {0}</color>    {1}    <color=#4d8cff>Azul {2}</color>", "<color=#ff4d4d>Красн. {0}</color>    {1}    <color=#4d8cff>Син. {2}</color>", "<color=#ff4d4d>红 {0}</color>    {1}    <color=#4d8cff>蓝 {2}</color>", "<color=#ff4d4d>赤 {0}</color>    {1}    <color=#4d8cff>青 {2}</color>");
            A("summon_unit", "Summon unit", "Invoquer une unité", "Evoca unità", "Einheit beschwören", "Invocar unidad", "Invocar unidade", "Призвать юнит", "召唤单位", "ユニット召喚");
            A("gold_fmt", "Gold: {0}", "Or : {0}", "Oro: {0}", "Gold: {0}", "Oro: {0}", "Ouro: {0}", "Золото: {0}", "金币: {0}", "ゴールド: {0}");
            // Template for a unit's name and price. {0} is meant to be one of the "u_*" unit names
            // below and {1} the gold cost.
            A("unit_cost", "{0}    {1} gold", "{0}    {1} or", "{0}    {1} oro", "{0}    {1} Gold", "{0}    {1} oro", "{0}    {1} ouro", "{0}    {1} золота", "{0}    {1} 金币", "{0}    {1} ゴールド");
            A("confirm_summon", "Confirm summon", "Confirmer l'invocation", "Conferma evocazione", "Beschwörung bestätigen", "Confirmar invocación", "Confirmar invocação", "Подтвердить призыв", "确认召唤", "召喚する");
            A("u_farmer", "Farmer", "Fermier", "Contadino", "Bauer", "Granjero", "Fazendeiro", "Фермер", "农民", "農民");
            A("u_squire", "Squire", "Écuyer", "Scudiero", "Knappe", "Escudero", "Escudeiro", "Оруженосец", "侍从", "従者");
            A("u_archer", "Archer", "Archer", "Arciere", "Bogenschütze", "Arquero", "Arqueiro", "Лучник", "弓箭手", "弓兵");
            A("u_knight", "Knight", "Chevalier", "Cavaliere", "Ritter", "Caballero", "Cavaleiro", "Рыцарь", "骑士", "騎士");
            A("u_jouster", "Jouster", "Jouteur", "Giostriere", "Turnierreiter", "Justador", "Justador", "Рыцарь на коне", "马上骑士", "騎馬騎士");
            A("u_king", "King", "Roi", "Re", "König", "Rey", "Rei", "Король", "国王", "王");
            // Kill-feed templates. "feed_kill" and "feed_accidental_kill" need two names and
            // "feed_accidental_death" needs one, so each template has its own argument count.
            A("feed_accidental_death", "{0} died accidentally", "{0} est mort accidentellement", "{0} è morto accidentalmente", "{0} starb versehentlich", "{0} murió accidentalmente", "{0} morreu acidentalmente", "{0} погиб случайно", "{0}意外死亡了", "{0}が事故死した");
            A("feed_accidental_kill", "{0} accidentally killed {1}", "{0} a tué {1} par accident", "{0} ha ucciso {1} per sbaglio", "{0} tötete {1} versehentlich", "{0} mató a {1} por accidente", "{0} matou {1} por acidente", "{0} случайно убил {1}", "{0}意外击杀了{1}", "{0}が{1}を誤って倒した");
            A("feed_kill", "{0} killed {1}", "{0} a tué {1}", "{0} ha ucciso {1}", "{0} tötete {1}", "{0} mató a {1}", "{0} matou {1}", "{0} убил {1}", "{0}击杀了{1}", "{0}が{1}を倒した");
            // Connection-type labels. "p2p_relay_mark" is the bracketed short form of "p2p_relay",
            // for prefixing a name.
            A("p2p_direct", "P2P direct", "P2P direct", "P2P diretto", "P2P direkt", "P2P directo", "P2P direto", "P2P напрямую", "P2P直连", "P2P直通");
            A("p2p_relay", "Photon relay", "Relais Photon", "Relay Photon", "Photon-Relay", "Relé Photon", "Relay Photon", "Релей Photon", "Photon中继", "Photon中継");
            A("p2p_relay_mark", "[Relay]", "[Relais]", "[Relay]", "[Relay]", "[Relé]", "[Relay]", "[Релей]", "[中继]", "[中継]");

            // The finished dictionary becomes `Table` and is never written again after this point.
            return d;
        }
    }
}
