/// <summary>
/// Collects string constants whose values serve as save-data keys. The groups are progress
/// counters, story and hint flags, achievements, and the saved state of a run and of the arena.
/// Three integer part limits sit among them. Code refers to a key through its constant, so every
/// use shares one literal.
/// </summary>
public class SaveKeys
{
  /// <summary>
  /// The value, not the constant's name, is the key. Changing a value points every user at a
  /// different key string.
  /// </summary>
  public const string TALKED_TO_SCRYING_GLASS = "talked_to_scrying_glass";
  public const string TALKED_TO_SCRYING_GLASS_JAMMED = "talked_to_scrying_glass_jammed";
  public const string PLAYER_AMOUNT_WINS = "player_amount_wins";
  public const string PLAYER_AMOUNT_DEATHS = "player_amount_deaths";
  public const string PLAYER_BEAST_BLOOD = "player_beast_blood";
  public const string GRAND_LIBRARY_COINS = "grand_library_coins";
  public const string AUGMENT_CRYSTALS = "augment_crystals";
  public const string STATISTICS = "statistics";
  public const string SETTINGS = "settings";
  public const string SETTINGS_CONTROLLER_PRESET = "settings_controller_preset";
  public const string SETTINGS_POINTER_HAND = "settings_pointer_hand";
  /// <summary>
  /// The crossbow, tome and flail each have a story key and a separate dialogue key. Their order in
  /// the list differs for the flail.
  /// </summary>
  public const string STORY_INTRODUCTION = "story_introduction";
  public const string STORY_INSIGHTSHOP = "story_insightshop";
  public const string STORY_CROSSBOW = "story_crossbow";
  public const string STORY_CROSSBOW_DIALOGUE = "story_crossbow_dialogue";
  public const string STORY_WEAPONPART_DIALOGUE = "story_weaponpart_dialogue";
  public const string STORY_TOME = "story_tome";
  public const string STORY_TOME_DIALOGUE = "story_tome_dialogue";
  public const string STORY_FLAIL_DIALOGUE = "story_flail_dialogue";
  public const string STORY_FLAIL = "story_flail";
  public const string STORY_ARENA = "story_arena";
  public const string STORY_AUGMENTSHOP = "story_augmentshop";
  public const string STORY_HARDMODE = "story_hardmode";
  public const string STORY_SEER_INTRODUCTION = "story_seer_introduction";
  public const string STORY_BLACKSMITH_AUGMENT_CRYSTAL_INTRODUCTION = "story_blacksmith_augment_crystal_introduction";
  /// <summary>
  /// Unlike their neighbours these are integer counts, not keys: 3 crossbow parts, 4 tome parts and
  /// 6 flail parts.
  /// </summary>
  public const int MAXIMUM_CROSSBOW_PARTS = 3;
  public const int MAXIMUM_TOME_PARTS = 4;
  public const int MAXIMUM_FLAIL_PARTS = 6;
  public const string PROGRESS_BUSINESS_SENSELESS = "progress_business_senseless";
  public const string PROGRESS_DEVILISH_DEALS = "progress_devilish_deals";
  public const string PROGRESS_DILEMMATIC_PEDESTALS = "progress_dilemmatic_pedestals";
  public const string PROGRESS_HIDDEN_PASSAGES = "progress_hidden_passages";
  public const string PROGRESS_HONEYPOT = "progress_honeypot";
  public const string PROGRESS_I_HAVE_A_SYSTEM = "progress_i_have_a_system";
  public const string PROGRESS_SHINEY_SLIMEY = "progress_shiney_slimey";
  public const string PROGRESS_THE_BOSS_STASH = "progress_the_boss_stash";
  /// <summary>
  /// The value is camelCase, unlike the snake_case of most keys, and must be matched exactly.
  /// ENCOUNTERED_RELICS is the same.
  /// </summary>
  public const string ACHIEVED_PROGRESS = "achievedProgress";
  public const string DONE_FIRST_TIME_CONTROL_HINTS = "done_first_time_control_hints";
  public const string DONE_FIRST_TIME_ACTIVATABLE_HINTS = "done_first_time_activatable_hints";
  public const string DONE_FIRST_TIME_WRIST_SLOTS = "done_first_time_wrist_slots";
  public const string HAS_SEEN_WEAPON_TUTORIAL_CROSSBOWDAGGER = "has_seen_weapon_tutorial_crossbowdagger";
  public const string HAS_SEEN_WEAPON_TUTORIAL_SWORDKNIFE = "has_seen_weapon_tutorial_swordknife";
  public const string HAS_SEEN_INTRO_SEQUENCE = "has_seen_intro_sequence";
  public const string HAS_SEEN_HARD_MODE_HINT = "has_seen_hard_mode_hint";
  public const string HAS_SEEN_MULTIPLAYER_REVIVE_HINT = "has_seen_multiplayer_revive_hint";
  public const string HAS_PRESSED_RATE_US_BUTTON = "has_pressed_rate_us_button";
  public const string TUTORIAL_PARRY_HINT = "tutorial_parry_hint";
  public const string FIRST_TIME_SETUP_DONE = "first_time_setup_done";
  /// <summary>
  /// The values drop the scrying_glass wording that the names carry.
  /// </summary>
  public const string SCRYING_GLASS_FIRST_WEAPON_PART_STORY = "first_weapon_part_story";
  public const string SCRYING_GLASS_FIRST_AUGMENT_CRYSTAL_STORY = "first_augment_crystal_story";
  public const string ENCOUNTERED_RELICS = "encounteredRelics";
  public const string COMPENDIUM_RELICS_SELECTED = "compendium_relics_selected";
  public const string ACHIEVEMENT_COMPLETION_STATUS = "achievement_completion_status";
  public const string ACH_HIT_JACKPOT = "ach_hit_jackpot";
  public const string VERSION_ID_OF_SAVE = "version_id_of_save";
  public const string MP_BETA_SAVE_UPGRADE_CHECK = "mp_beta_save_upgrade_check";
  public const string PREVIOUS_COMMANDS = "previous_commands";
  public const string HUD_TOGGLED_ONCE = "hud_toggled_once";
  public const string HUD_ENABLED = "hud_enabled";
  public const string BESTIARY = "bestiary";
  public const string ARENA_KILL_RECORDS = "arena_kill_records";
  /// <summary>
  /// The value starts with enemy_ and does not follow the constant's name.
  /// </summary>
  public const string CHALLENGE_GHOST_LIVING_ID = "enemy_challenge_ghost";
  /// <summary>
  /// The values carry a story_ prefix that the names lack.
  /// </summary>
  public const string CROSSBOW_PARTS_PICKUP_COUNT = "story_crossbow_pickup_count";
  public const string TOME_PARTS_PICKUP_COUNT = "story_tome_pickup_count";
  public const string FLAIL_PARTS_PICKUP_COUNT = "story_flail_pickup_count";
  public const string SPECIAL_EVENTS_FOUND = "special_events_found";
  public const string SAVED_RUN_SPECIAL_EVENT_FOUND = "saved_run_special_event_found";
  public const string SPECIAL_EVENT_GRAPH_JOURNAL_PAGES_FOUND_THIS_RUN = "special_event_graph_journal_pages_found_this_run";
  public const string CRYSTAL_AUGMENTS_FOUND = "crystal_augments_found";
  public const string PURCHASED_COSMETICS = "purchased_cosmetics";
  /// <summary>
  /// One completion key per area. The cradle key is cradle_completes, while its journal-page key
  /// below uses beasts_cradle.
  /// </summary>
  public const string DUNGEON_APPROACH_COMPLETES = "dungeon_approach_completes";
  public const string OVERGROWN_GATEHOUSE_COMPLETES = "overgrown_gatehouse_completes";
  public const string INFESTED_DUNGEON_COMPLETES = "infested_dungeon_completes";
  public const string FORGOTTEN_LIBRARY_COMPLETES = "forgotten_library_completes";
  public const string LUMINOUS_MINES_COMPLETES = "luminous_mines_completes";
  public const string CRADLE_COMPLETES = "cradle_completes";
  /// <summary>
  /// These values contain a space and mixed case, so they must be reproduced character for
  /// character.
  /// </summary>
  public const string UNLOCKED_JOURNAL_PAGE_CARTOGRAPHER_OVERGROWN_GATEHOUSE = "unlockedJournalPage_The Cartographer_overgrown_gatehouse";
  public const string UNLOCKED_JOURNAL_PAGE_CARTOGRAPHER_INFESTED_DUNGEON = "unlockedJournalPage_The Cartographer_infested_dungeon";
  public const string UNLOCKED_JOURNAL_PAGE_CARTOGRAPHER_FORGOTTEN_LIBRARY = "unlockedJournalPage_The Cartographer_forgotten_library";
  public const string UNLOCKED_JOURNAL_PAGE_CARTOGRAPHER_LUMINOUS_MINES = "unlockedJournalPage_The Cartographer_luminous_mines";
  public const string UNLOCKED_JOURNAL_PAGE_CARTOGRAPHER_BEASTS_CRADLE = "unlockedJournalPage_The Cartographer_beasts_cradle";
  /// <summary>
  /// The run and arena groups mirror each other for floor, pickup list, weapon combo, player and
  /// encoded config. Only the run has a current-floor key. The arena adds wave, kills, wave guid,
  /// runtime values, upgrades, chests and locked-door state.
  /// </summary>
  public const string SAVED_RUN_CURRENT_FLOOR = "saved_run_current_floor";
  /// <summary>
  /// The value keeps DUNGEON_FLOOR in upper case.
  /// </summary>
  public const string SAVED_RUN_DUNGEON_FLOOR = "saved_run_DUNGEON_FLOOR";
  public const string SAVED_RUN_PICKUP_LIST = "saved_run_pickup_list";
  public const string SAVED_RUN_WEAPON_COMBO = "saved_run_weapon_combo";
  public const string SAVED_RUN_PLAYER = "saved_run_player";
  public const string SAVED_RUN_ENCODED_CONFIG = "saved_run_encoded_config";
  public const string SAVED_ARENA_DUNGEON_FLOOR = "saved_arena_DUNGEON_FLOOR";
  public const string SAVED_ARENA_PICKUP_LIST = "saved_arena_pickup_list";
  public const string SAVED_ARENA_WEAPON_COMBO = "saved_arena_weapon_combo";
  public const string SAVED_ARENA_PLAYER = "saved_arena_player";
  public const string SAVED_ARENA_WAVE = "saved_arena_wave";
  public const string SAVED_ARENA_CURRENT_KILLS = "saved_arena_current_kills";
  public const string SAVED_ARENA_WAVE_GUID = "saved_arena_wave_guid";
  public const string SAVED_ARENA_RUNTIME_VALUES = "saved_arena_runtime_values";
  public const string SAVED_ARENA_UPGRADES_STATE = "saved_arena_upgrades_state";
  public const string SAVED_ARENA_CHESTS_STATE = "saved_arena_chests_state";
  public const string SAVED_ARENA_LOCKED_DOORS_STATE = "saved_arena_locked_doors_state";
  public const string SAVED_ARENA_ENCODED_CONFIG = "saved_arena_encoded_config";
}
