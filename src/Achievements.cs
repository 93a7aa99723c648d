/// <summary>
/// Holds one public string constant per achievement identifier, so code can refer to each one by a
/// compile-time name instead of a typed literal. Each value is the constant's name in lower case,
/// with underscores and digits kept, and no two constants share a value. The class has no state and
/// no methods; callers only read these fields.
/// </summary>
public class Achievements
{
        /// <summary>
        /// Because these are const, each value is copied into referencing code at compile time.
        /// Changing a string here takes effect elsewhere only after callers are rebuilt, and any
        /// comparison sees the value, not the name.
        /// </summary>
        public const string ABERRATION_OBLITERATION = "aberration_obliteration";
        public const string ACQUIRING_BLOOD = "acquiring_blood";
        public const string ATTICS_ANONYMOUS = "attics_anonymous";
        /// <summary>
        /// Entries run in ordinal order of the name, where underscore (code 95) sorts after capital
        /// letters. That is why ATTICS_ANONYMOUS comes before A_BATTLE_WON; placing a new entry by
        /// the same rule keeps the list easy to scan.
        /// </summary>
        public const string A_BATTLE_WON = "a_battle_won";
        public const string A_CONTRACT_BREACHED = "a_contract_breached";
        public const string A_CONTRACT_COMPLETED = "a_contract_completed";
        public const string A_DREAD_PACT_FULFILLED = "a_dread_pact_fulfilled";
        public const string A_HARD_BATTLE_WON = "a_hard_battle_won";
        public const string A_HARD_CONTRACT_COMPLETED = "a_hard_contract_completed";
        public const string A_PACT_FULFILLED = "a_pact_fulfilled";
        public const string A_PACT_SUNDERED = "a_pact_sundered";
        public const string A_SACRED_VOW_UPHELD = "a_sacred_vow_upheld";
        public const string A_VOW_FORSWORN = "a_vow_forsworn";
        public const string A_VOW_UPHELD = "a_vow_upheld";
        public const string BIG_SPENDER = "big_spender";
        public const string BLACK_FRIDAY = "black_friday";
        public const string CERAMIC_PANIC = "ceramic_panic";
        public const string CRUSH_CAPITALISM = "crush_capitalism";
        public const string DEEP_CUT = "deep_cut";
        public const string DEEP_POCKETS = "deep_pockets";
        public const string DENTIST_DELIGHT = "dentist_delight";
        public const string ELDRITCH_MAGE = "eldritch_mage";
        public const string EMPTY_BELLY = "empty_belly";
        public const string ERRANT_ENTRANCE = "errant_entrance";
        public const string FEED_THE_FRIEND = "feed_the_friend";
        public const string GOOD_LUCK = "good_luck";
        public const string GRAND_CARTOGRAPHER = "grand_cartographer";
        public const string GRAND_HUNT = "grand_hunt";
        public const string GRAND_SLAMMED = "grand_slammed";
        public const string GRAND_SPAMMED = "grand_spammed";
        public const string HALE_AND_HEARTY = "hale_and_hearty";
        public const string HAMMER_TIME = "hammer_time";
        public const string HASTY_GATEKEEPER = "hasty_gatekeeper";
        public const string HOLY_CHAMPION = "holy_champion";
        public const string INSISTENT_DEMANDS = "insistent_demands";
        public const string ITSY_BITSY = "itsy_bitsy";
        public const string JACKPOT = "jackpot";
        public const string JOURNALS = "journals";
        public const string LAID_TO_REST = "laid_to_rest";
        public const string LOST_SOUL = "lost_soul";
        public const string MASTER_OF_UNLOCKING = "master_of_unlocking";
        public const string MERCHANT_SHOP_BOYCOTT = "merchant_shop_boycott";
        public const string MERCILESS_KILLER = "merciless_killer";
        public const string MIND_IF_WE_POP_IN = "mind_if_we_pop_in";
        public const string MOCK_THE_CRADLE = "mock_the_cradle";
        public const string MODEL_ADVENTURER = "model_adventurer";
        public const string MOSQUITO_BITE = "mosquito_bite";
        public const string ORB_SOME_TRIO = "orb_some_trio";
        public const string OVERSTUFFED = "overstuffed";
        /// <summary>
        /// The eight PROG_ entries carry the same prefix in their values. Matching on the leading
        /// "prog_" text would pick up all eight and none of the other constants.
        /// </summary>
        public const string PROG_DID_5_RUNS = "prog_did_5_runs";
        public const string PROG_ENCOUNTERED_A_MERCHANT_ROOM = "prog_encountered_a_merchant_room";
        public const string PROG_ENCOUNTERED_A_POI = "prog_encountered_a_poi";
        public const string PROG_EXOTIC_DELICACIES_UNLOCKED = "prog_exotic_delicacies_unlocked";
        public const string PROG_FIRST_WEAPON_PART_COLLECTED = "prog_first_weapon_part_collected";
        public const string PROG_JACKPOT_JUNCTION_UNLOCKED = "prog_jackpot_junction_unlocked";
        public const string PROG_ORBS_GALORE_UNLOCKED = "prog_orbs_galore_unlocked";
        public const string PROG_SHINEY_SLIMEY_UNLOCKED = "prog_shiney_slimey_unlocked";
        public const string QUICK_LIKE_A_BUNNY = "quick_like_a_bunny";
        public const string RELIQUARY_CARRY = "reliquary_carry";
        public const string RIDE_THE_WAVES = "ride_the_waves";
        public const string RISKY_BOSSNESS = "risky_bossness";
        public const string SAVAGE_SOLDIER = "savage_soldier";
        public const string SHINEY_SLIMEY = "shiney_slimey";
        public const string SHOW_OFF = "show_off";
        public const string SPOILSPORT = "spoilsport";
        public const string SURPRISE_TEETH = "surprise_teeth";
        /// <summary>
        /// THEY_BELONG_IN_A_MUSEUM sorts before THE_ANOSMIC because Y (code 89) precedes underscore
        /// ordinally, following the ordering described above.
        /// </summary>
        public const string THEY_BELONG_IN_A_MUSEUM = "they_belong_in_a_museum";
        public const string THE_ANOSMIC = "the_anosmic";
        public const string THE_BESTIARY = "the_bestiary";
        public const string THE_BLACKSMITHS_ANVIL = "the_blacksmiths_anvil";
        public const string THE_CARETAKER = "the_caretaker";
        public const string THE_DELVER = "the_delver";
        public const string THE_DOOR = "the_door";
        public const string THE_END = "the_end";
        public const string THE_GATEKEEPER = "the_gatekeeper";
        public const string THE_HUNTER = "the_hunter";
        public const string THE_LIBRARIAN = "the_librarian";
        public const string THE_MINER = "the_miner";
        public const string THE_SPELUNKER = "the_spelunker";
        /// <summary>
        /// TRY_HARD, TRY_HARDER and TRY_HARD_WITH_A_VENGEANCE are distinct values even though the
        /// first is a prefix of the other two. Telling them apart needs whole-string matching, not
        /// prefix matching.
        /// </summary>
        public const string TRY_HARD = "try_hard";
        public const string TRY_HARDER = "try_harder";
        public const string TRY_HARD_WITH_A_VENGEANCE = "try_hard_with_a_vengeance";
        public const string UNERRING_DARING = "unerring_daring";
        public const string UNSEALED_SOULS = "unsealed_souls";
        public const string UNTOUCHABLE_TREK = "untouchable_trek";
        /// <summary>
        /// The value mirrors the name exactly, underscores included, giving "un_parry_leled" rather
        /// than a joined word.
        /// </summary>
        public const string UN_PARRY_LELED = "un_parry_leled";
        /// <summary>
        /// Digits are kept as written, so the value is "ur2op"; it sorts after UN_PARRY_LELED
        /// because R follows N.
        /// </summary>
        public const string UR2OP = "ur2op";
        public const string WANDERLUST = "wanderlust";
        public const string YOU_BREAK_IT_YOU_BUY_IT = "you_break_it_you_buy_it";
        /// <summary>
        /// Last entry in ordinal order. Further constants added after it should still follow the
        /// lower-case-of-name rule that every value here keeps.
        /// </summary>
        public const string YOU_HAVE_A_PROBLEM = "you_have_a_problem";
}
