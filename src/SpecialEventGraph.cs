/*
 * Keeps the catalogue of special events (lore pages, ghost fights and main-story entries), records
 * which ones have been found, saves them with ES3, and picks which event, if any, a floor may
 * offer. Initialize fills specialEventEntries. LoadFoundEvents then fills specialEventsFound from
 * debug settings or the save; when migrating the older integer-set format it looks unmapped ids up
 * among the entries, so Initialize has to run first. GetPotentialSpecialEvent and
 * GetAvailableEvent walk the entries in list order and filter them by type, floor, per-player
 * progress, predecessor, custom requirement and a seeded roll. Found augment crystals are also
 * tracked here: InitializeAugmentCrystals loads them and, on the master client, hooks entity
 * deaths so that pots, crates and mimics can spawn a crystal through TrySpawnCrystal.
 */
#define ADVR_LOGGING_DEBUG
#define ADVR_LOGGING_ERROR

using System;
using Fusion;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Reached from other code through GameHandler.INSTANCE.specialEventsGraph, which is how
/// SpecialEventEntry.Complete and IsCompleted find it.
/// </summary>
public class SpecialEventGraph : MonoBehaviour
{
	// ------------------------------- Ghosts -------------------------------
	private const float _chanceToEncounterEndlessGhostFight = 0.2f;
	/// <summary>
	/// Id of the endless ghost entry that Initialize adds with predecessor 1031. It can only be
	/// offered once every player has found the last chained ghost, and then only when a RollChance
	/// roll passes.
	/// </summary>
	public const ushort ENDLESS_GHOST_FIGHT_ID = 1100;

	// ------------------------------- Progress storage -------------------------------
	public const string SAVE_LORE_EVENTS = "specialEventsFound";

	// ------------------------------- Lore --------------------------------
	public static readonly DUNGEON_FLOOR[] RelevantLorePageFloors = new[]
	{
		DUNGEON_FLOOR.OVERGROWN_GATEHOUSE,
		DUNGEON_FLOOR.INFESTED_DUNGEON,
		DUNGEON_FLOOR.NOXIOUS_SEWERS,
		DUNGEON_FLOOR.FORGOTTEN_LIBRARY,
		DUNGEON_FLOOR.LUMINOUS_DEPTHS,
		DUNGEON_FLOOR.GLOAMING_MINES
	};

    // To upgrade special event data from version 3
    private static readonly Dictionary<int, DUNGEON_FLOOR> _versionUpgradeMappings =
	    new Dictionary<int, DUNGEON_FLOOR>
	    {
		    { 1,  DUNGEON_FLOOR.OVERGROWN_GATEHOUSE },
		    { 2,  DUNGEON_FLOOR.INFESTED_DUNGEON },
		    { 3,  DUNGEON_FLOOR.OVERGROWN_GATEHOUSE },

		    { 10, DUNGEON_FLOOR.INFESTED_DUNGEON },
		    { 11, DUNGEON_FLOOR.FORGOTTEN_LIBRARY },
		    { 12, DUNGEON_FLOOR.INFESTED_DUNGEON },
		    { 13, DUNGEON_FLOOR.OVERGROWN_GATEHOUSE },

		    { 20, DUNGEON_FLOOR.FORGOTTEN_LIBRARY },
		    { 21, DUNGEON_FLOOR.GLOAMING_MINES },
		    { 22, DUNGEON_FLOOR.INFESTED_DUNGEON },
		    { 23, DUNGEON_FLOOR.FORGOTTEN_LIBRARY },
		    { 24, DUNGEON_FLOOR.GLOAMING_MINES },

		    { 30, DUNGEON_FLOOR.GLOAMING_MINES },
		    { 31, DUNGEON_FLOOR.FORGOTTEN_LIBRARY },
		    { 32, DUNGEON_FLOOR.GLOAMING_MINES },
		    { 33, DUNGEON_FLOOR.FORGOTTEN_LIBRARY },
		    { 34, DUNGEON_FLOOR.GLOAMING_MINES },
		    { 35, DUNGEON_FLOOR.INFESTED_DUNGEON },
		    { 36, DUNGEON_FLOOR.GLOAMING_MINES },
		    { 37, DUNGEON_FLOOR.FORGOTTEN_LIBRARY },
		    { 38, DUNGEON_FLOOR.INFESTED_DUNGEON },
		    { 39, DUNGEON_FLOOR.OVERGROWN_GATEHOUSE },
		    { 40, DUNGEON_FLOOR.FORGOTTEN_LIBRARY },
		    { 41, DUNGEON_FLOOR.GLOAMING_MINES }
	    };

    // ------------------------------- Weapon mechanics -------------------------------
    class WeaponPartSpawnData
    {
	    /// <summary>
	    /// Floors on which the part may be offered. GetPotentialWeaponUnlock scans this array
	    /// linearly.
	    /// </summary>
	    public DUNGEON_FLOOR[] AllowedFloors { get; set; }
	    /// <summary>
	    /// Key returned to the caller when the part is allowed; this class never resolves it.
	    /// </summary>
	    public string ObjectMapperEntry { get; set; }

	    public WeaponPartSpawnData(DUNGEON_FLOOR[] allowedFloors, string objectMapperEntry)
	    {
		    this.AllowedFloors = allowedFloors;
		    this.ObjectMapperEntry = objectMapperEntry;
	    }
    }

    /// <summary>
    /// Keyed by the weapon id, which GetPotentialWeaponUnlock casts to int before the lookup. A
    /// weapon without an entry here never gets a part offered.
    /// </summary>
    private static readonly Dictionary<int, WeaponPartSpawnData> _weaponPartsSpawnData = new()
    {
	    {
		    1,
		    new WeaponPartSpawnData(new[]
                                    {
	                                    DUNGEON_FLOOR.INFESTED_DUNGEON,
	                                    DUNGEON_FLOOR.OVERGROWN_GATEHOUSE,
	                                    DUNGEON_FLOOR.NOXIOUS_SEWERS,
	                                    DUNGEON_FLOOR.FORGOTTEN_LIBRARY
                                    }, "crossbow_in_poi")
	    },
	    {
		    2,
		    new WeaponPartSpawnData(new[]
                                    {
	                                    DUNGEON_FLOOR.FORGOTTEN_LIBRARY,
	                                    DUNGEON_FLOOR.INFESTED_DUNGEON,
	                                    DUNGEON_FLOOR.NOXIOUS_SEWERS
                                    }, "tome_in_poi")
	    },
	    {
		    3,
		    new WeaponPartSpawnData(new[]
                                    {
	                                    DUNGEON_FLOOR.INFESTED_DUNGEON,
	                                    DUNGEON_FLOOR.NOXIOUS_SEWERS,
	                                    DUNGEON_FLOOR.GLOAMING_MINES,
	                                    DUNGEON_FLOOR.LUMINOUS_DEPTHS
                                    }, "flail_in_poi")
	    }
    };

    // ------------------------------- Hard Mode -------------------------------
    [NonSerialized] public bool hasFoundGhostEventThisRun = false;

	// ------------------------------- Monster Crystals -------------------------------
    //Event Augment Crystal Spawn Chances
    public const float PODEST_CRYSTAL_SPAWN_CHANCE = 0.33f;
    /// <summary>
    /// Of these chances, only the golden pot, mimic, crate and pot values are used here;
    /// OnEntityDeath hands them to Util.IsValid before a spawn is attempted.
    /// </summary>
    public const float GOLDEN_POT_CRYSTAL_SPAWN_CHANCE = 0.05f;
    public const float CHEST_MIMIC_CRYSTAL_SPAWN_CHANCE = 0.2f;
    public const float PIT_FRIEND_CRYSTAL_SPAWN_CHANCE = 0.2f;
    public const float RODENT_CACHE_CRYSTAL_SPAWN_CHANCE = 0.2f;
    public const float CRATE_DESTROYED_CRYSTAL_SPAWN_CHANCE = 0.03f;
    public const float POTS_DESTROYED_CRYSTAL_SPAWN_CHANCE = 0.03f;

    /// <summary>
    /// Compared per player by CanUnlockCratesCrystal against the networked TOTAL_CRATES_DESTROYED
    /// statistic.
    /// </summary>
    public const int CRYSTAL_DESTROYED_CRATES_REQUIRED = 1000;
    /// <summary>
    /// Compared per player by CanUnlockPotsCrystal against the networked POTS_DESTROYED statistic.
    /// </summary>
    public const int CRYSTAL_DESTROYED_POTS_REQUIRED = 1000;

    //Dungeon Floor Augment Crystal Kill Requirements
    private const int _firstCrystalFloorKillCount = 300;
    /// <summary>
    /// Each floor in FloorToCrystalMappings gets two crystals: the first paired with the 300-kill
    /// count and the second with this 750-kill count.
    /// </summary>
    private const int _secondCrystalFloorKillCount = 750;

    public const int MAXIMUM_CRYSTALS_PER_RUN = 3;

    public static readonly HashSet<AugmentCrystalId> AlwaysSpawnCrystals = new()
                                                                         {
                                                                             AugmentCrystalId.HardModeArena1,
                                                                             AugmentCrystalId.HardModeArena2,
                                                                             AugmentCrystalId.HardModeArena3,
                                                                             AugmentCrystalId.Thorne1
                                                                         };

	/// <summary>
	/// Maps each of the six lore floors to its two crystals. Each crystal is paired with a kill
	/// threshold and that floor's kill statistic.
	/// </summary>
	public static readonly Dictionary<DUNGEON_FLOOR, AugmentCrystalFloorData[]> FloorToCrystalMappings = new()
    {
        {
            DUNGEON_FLOOR.OVERGROWN_GATEHOUSE,
            new[]
            {
                new AugmentCrystalFloorData(AugmentCrystalId.OvergrownGatehouse1,
                                            _firstCrystalFloorKillCount,
                                            PlayerStatistics.STATISTIC.ENEMIES_OF_OVERGROWN_GATEHOUSE_KILLED),
                new AugmentCrystalFloorData(AugmentCrystalId.OvergrownGatehouse2,
                                            _secondCrystalFloorKillCount,
                                            PlayerStatistics.STATISTIC.ENEMIES_OF_OVERGROWN_GATEHOUSE_KILLED)

            }
        },
        {
            DUNGEON_FLOOR.INFESTED_DUNGEON,
            new[]
            {
                new AugmentCrystalFloorData(AugmentCrystalId.InfestedDungeon1,
                                            _firstCrystalFloorKillCount,
                                            PlayerStatistics.STATISTIC.ENEMIES_OF_INFESTED_DUNGEON_KILLED),
                new AugmentCrystalFloorData(AugmentCrystalId.InfestedDungeon2,
                                            _secondCrystalFloorKillCount,
                                            PlayerStatistics.STATISTIC.ENEMIES_OF_INFESTED_DUNGEON_KILLED)

            }
        },
        {
            DUNGEON_FLOOR.NOXIOUS_SEWERS,
            new[]
            {
                new AugmentCrystalFloorData(AugmentCrystalId.NoxiousSewers1,
                                            _firstCrystalFloorKillCount,
                                            PlayerStatistics.STATISTIC.ENEMIES_OF_NOXIOUS_SEWER_KILLED),
                new AugmentCrystalFloorData(AugmentCrystalId.NoxiousSewers2,
                                            _secondCrystalFloorKillCount,
                                            PlayerStatistics.STATISTIC.ENEMIES_OF_NOXIOUS_SEWER_KILLED)

            }
        },
        {
            DUNGEON_FLOOR.FORGOTTEN_LIBRARY,
            new[]
            {
                new AugmentCrystalFloorData(AugmentCrystalId.ForgottenLibrary1,
                                            _firstCrystalFloorKillCount,
                                            PlayerStatistics.STATISTIC.ENEMIES_OF_FORGOTTEN_LIBRARY_KILLED),
                new AugmentCrystalFloorData(AugmentCrystalId.ForgottenLibrary2,
                                            _secondCrystalFloorKillCount,
                                            PlayerStatistics.STATISTIC.ENEMIES_OF_FORGOTTEN_LIBRARY_KILLED)

            }
        },
        {
            DUNGEON_FLOOR.LUMINOUS_DEPTHS,
            new[]
            {
                new AugmentCrystalFloorData(AugmentCrystalId.LuminousDepths1,
                                            _firstCrystalFloorKillCount,
                                            PlayerStatistics.STATISTIC.ENEMIES_OF_LUMINOUS_DEPTHS_KILLED),
                new AugmentCrystalFloorData(AugmentCrystalId.LuminousDepths2,
                                            _secondCrystalFloorKillCount,
                                            PlayerStatistics.STATISTIC.ENEMIES_OF_LUMINOUS_DEPTHS_KILLED)

            }
        },
        {
            DUNGEON_FLOOR.GLOAMING_MINES,
            new[]
            {
                new AugmentCrystalFloorData(AugmentCrystalId.GloamingMines1,
                                            _firstCrystalFloorKillCount,
                                            PlayerStatistics.STATISTIC.ENEMIES_OF_GLOAMING_MINES_KILLED),
                new AugmentCrystalFloorData(AugmentCrystalId.GloamingMines2,
                                            _secondCrystalFloorKillCount,
                                            PlayerStatistics.STATISTIC.ENEMIES_OF_GLOAMING_MINES_KILLED)

            }
        }
    };

	/// <summary>
	/// Shorthand for the GameHandler singleton; every static and instance method here reads game
	/// state through it.
	/// </summary>
	private static GameHandler GI => GameHandler.INSTANCE;

	/// <summary>
	/// Filled from the "Ground" layer in InitializeAugmentCrystals. Until then it is an empty mask,
	/// so the ground raycast in TrySpawnCrystal finds nothing and the position is left as given.
	/// </summary>
	private LayerMask _groundMask;

	/// <summary>
	/// Null until LoadFoundCrystals runs. CollectCrystal and SaveFoundCrystals use it directly, so
	/// InitializeAugmentCrystals must come first.
	/// </summary>
	private HashSet<AugmentCrystalId> _foundCrystals;

	/// <summary>
	/// Achievement looked up by id in InitializeAugmentCrystals; TrySpawnCrystal refuses every
	/// spawn until it is completed.
	/// </summary>
	private AchievementInterpreter.AchievementDiskRepresentation _augmentCrystalCondition;

	/// <summary>
	/// Passed as foundThisRun to lore rolls, so each page found this run cuts the distribution
	/// chance by 0.25. It is saved, restored and reset with the run state.
	/// </summary>
	public ushort JournalPagesFoundThisRun { get; set; } = 0;

	/// <summary>
	/// Keyed by event id. Entries are added with Dictionary.Add, so recording an id that is already
	/// present throws.
	/// </summary>
	public readonly Dictionary<int, FoundSpecialEventData> specialEventsFound = new();
	/// <summary>
	/// Order matters: GetAvailableEvent and GetNextMainStoryEvent return the first eligible entry,
	/// so earlier entries take priority.
	/// </summary>
	public readonly List<SpecialEventEntry> specialEventEntries = new();

	/// <summary>
	/// Chooses which roll, if any, GetAvailableEvent applies once the other checks pass.
	/// </summary>
	public enum SpecialEventRandomMode
	{
		/// <summary>
		/// No roll; the entry is returned as soon as it passes the other filters.
		/// </summary>
		None,
		/// <summary>
		/// Caps the pages found on a floor and rolls a chance that shrinks as pages are found this
		/// run.
		/// </summary>
		DistributeAcrossFloors,
		/// <summary>
		/// Rolls the entry's fixed ChanceToRoll.
		/// </summary>
		RollChance
	}

	/// <summary>
	/// Static description of one event. Its helper methods go through the singleton's graph, not
	/// through individual players.
	/// </summary>
	public class SpecialEventEntry
	{
		public ushort id;
		/// <summary>
		/// Id that must be found by every player first; 0 means no predecessor and skips that
		/// check.
		/// </summary>
		public int predecessor;
		public float ChanceToRoll { get; set; }
		/// <summary>
		/// Only consulted when IsDungeonFloorRelevant is true.
		/// </summary>
		public DUNGEON_FLOOR floorToSpawn;
		public SpecialEventRandomMode RandomMode { get; set; }
		public EVENT_TYPE type;
		/// <summary>
		/// GetAvailableEvent reads this for every type: when false, floorToSpawn is ignored and the
		/// entry may appear on any floor. For lore, CalculateEventData counts only entries where it
		/// is false.
		/// </summary>
		public bool IsDungeonFloorRelevant { get; set; } = true; // lore only
		public bool UseInvariantRoomType { get; set; }
		/// <summary>
		/// Null skips the check entirely. Any string that IsCustomRequirementSatisfied does not
		/// recognise, including the empty default from AddLore, passes.
		/// </summary>
		public string customRequirement;

		/// <summary>
		/// Records the event on the singleton graph, which saves it. Throws if the id was already
		/// recorded.
		/// </summary>
		public void Complete(DUNGEON_FLOOR foundFloor)
		{
			GameHandler.INSTANCE.specialEventsGraph.CollectedSpecialEvent(id, foundFloor);
		}

		public void Complete()
		{
			// Uses the floor the game is currently on as the found floor.
			Complete(GameHandler.INSTANCE.currentFloor);
		}

		public bool IsCompleted()
		{
			// Checks only this machine's graph. GetAvailableEvent instead asks each player's
			// controller.
			return GameHandler.INSTANCE.specialEventsGraph.HasFoundSpecialEvent(id);
		}
	}

	/// <summary>
	/// ES3 stores these as an array under SAVE_LORE_EVENTS.
	/// </summary>
	[Serializable]
	public class FoundSpecialEventData : IEquatable<FoundSpecialEventData>
	{
		public int id;
		public DUNGEON_FLOOR foundFloor;

		public FoundSpecialEventData(int id, DUNGEON_FLOOR foundFloor)
		{
			this.id = id;
			this.foundFloor = foundFloor;
		}

		/// <summary>
		/// Equality and hash use only id, so two records of the same event on different floors
		/// count as equal.
		/// </summary>
		public bool Equals(FoundSpecialEventData other)
		{
			if (other == null)
				return false;
			if (ReferenceEquals(this, other))
				return true;
			return id == other.id;
		}

		public override int GetHashCode()
		{
			return id;
		}
	}

	public enum EVENT_TYPE : byte
	{
		LORE = 0,
		GHOST = 1,
		MAIN_STORY = 2,
		WEAPON_UNLOCK = 3,
	}

	/// <summary>
	/// Appends to specialEventEntries without clearing it, so a second call would duplicate every
	/// entry. The order of the calls below is the priority order used when picking events.
	/// </summary>
	public void Initialize()
	{
		#region Lore

		// Floor-independent lore pages form a single chain, each needing the previous one: 1, 2,
		// 3, 10 to 13, 20 to 24 and 30 to 41, for 24 pages in all. Page 34 also needs the
		// ngPlusUnlocked requirement.
		AddFloorIrrelevantLore(1, 0);
		AddFloorIrrelevantLore(2, 1);
		AddFloorIrrelevantLore(3, 2);

		AddFloorIrrelevantLore(10, 3);
		AddFloorIrrelevantLore(11, 10);
		AddFloorIrrelevantLore(12, 11);
		AddFloorIrrelevantLore(13, 12);

		AddFloorIrrelevantLore(20, 13);
		AddFloorIrrelevantLore(21, 20);
		AddFloorIrrelevantLore(22, 21);
		AddFloorIrrelevantLore(23, 22);
		AddFloorIrrelevantLore(24, 23);

		AddFloorIrrelevantLore(30, 24);
		AddFloorIrrelevantLore(31, 30);
		AddFloorIrrelevantLore(32, 31);
		AddFloorIrrelevantLore(33, 32);
		AddFloorIrrelevantLore(34, 33, customRequirement: "ngPlusUnlocked");
		AddFloorIrrelevantLore(35, 34);
		AddFloorIrrelevantLore(36, 35);
		AddFloorIrrelevantLore(37, 36);
		AddFloorIrrelevantLore(38, 37);
		AddFloorIrrelevantLore(39, 38);
		AddFloorIrrelevantLore(40, 39);
		AddFloorIrrelevantLore(41, 40);

		#endregion
		#region Ghosts

		// First ghost
		AddGhost(1000, 0, DUNGEON_FLOOR.OVERGROWN_GATEHOUSE, customReq: "gambler");
		// Ghosts form their own chain, 1000, 1020, 1010, 1021, 1011, 1001, 1030, 1031, and each
		// also needs a lore page: for example "berserker" needs page 21 and "ascetic" needs page
		// 41.
		AddGhost(1020, 1000, DUNGEON_FLOOR.FORGOTTEN_LIBRARY, customReq: "berserker");
		AddGhost(1010, 1020, DUNGEON_FLOOR.INFESTED_DUNGEON, customReq: "biologist");
		AddGhost(1021, 1010, DUNGEON_FLOOR.FORGOTTEN_LIBRARY, customReq: "alchemist");
		AddGhost(1011, 1021, DUNGEON_FLOOR.INFESTED_DUNGEON, customReq: "hunter");
		AddGhost(1001, 1011, DUNGEON_FLOOR.OVERGROWN_GATEHOUSE, customReq: "cartographer");
        AddGhost(1030, 1001, DUNGEON_FLOOR.GLOAMING_MINES, customReq: "penitent");
		AddGhost(1031, 1030, DUNGEON_FLOOR.GLOAMING_MINES, customReq: "ascetic");

		// Endless ghost (random encounter)
		specialEventEntries.Add(
		                        new SpecialEventEntry
		                        {
			                        IsDungeonFloorRelevant = false,
			                        predecessor = 1031,
			                        id = ENDLESS_GHOST_FIGHT_ID,
			                        type = EVENT_TYPE.GHOST,
			                        RandomMode = SpecialEventRandomMode.RollChance,
			                        ChanceToRoll = _chanceToEncounterEndlessGhostFight,
			                        UseInvariantRoomType = true
		                        });

		#endregion

		#region Main story

		// These pages are floor-relevant with floorToSpawn NONE and no roll, so they are only
		// offered when the current floor is NONE, and they are left out of lore distribution
		// counts. The loop after them adds main-story ids 2001 to 2017.
		AddLore(3000, 0);
		AddLore(3001, 0);
		AddLore(3002, 0);
		AddLore(3003, 0);
		AddLore(3004, 0);
		AddLore(3005, 0);
		AddLore(3006, 0);

		// Not done in graph until collected in the pedestal
		for (int i = 1; i <= 17; ++i)
			AddMainStory((ushort)(2000 + i));

		#endregion
	}

	/// <summary>
	/// The debug array, when set, replaces the save entirely. Add throws on duplicate ids, so this
	/// is meant to run once on an empty dictionary.
	/// </summary>
	public void LoadFoundEvents()
	{
		foreach (var eventData in GI.debugSettings.DebugSpecialEventGraph ?? LoadFoundEventsFromSave())
			specialEventsFound.Add(eventData.id, eventData);
	}

	/// <summary>
	/// The current format is an array of FoundSpecialEventData; a FormatException is taken to mean
	/// the older integer set.
	/// </summary>
	private FoundSpecialEventData[] LoadFoundEventsFromSave()
	{
		try
		{
			// A missing key yields an empty array.
			return ES3.Load(SAVE_LORE_EVENTS, Array.Empty<FoundSpecialEventData>(), GI.e3Settings);
		}
		catch (FormatException _) // v3 save format
		{
			// Migration rewrites the key, after which the same load succeeds. Without the key,
			// nothing was found yet.
			if (ES3.KeyExists(SAVE_LORE_EVENTS, GI.e3Settings))
			{
				MigrateFoundEventsToNewDataType();
				return ES3.Load(SAVE_LORE_EVENTS, Array.Empty<FoundSpecialEventData>(), GI.e3Settings);
			}

			return Array.Empty<FoundSpecialEventData>();
		}
	}

	/// <summary>
	/// Converts the stored set of ids into FoundSpecialEventData records and overwrites the key.
	/// Unmapped ids use their entry's floor, so specialEventEntries must already be filled.
	/// </summary>
	public void MigrateFoundEventsToNewDataType()
	{
		ADVRLogger.LogEditor("Upgrading special event graph save data");
		// Reads the key as the older format: a set of integer event ids.
		HashSet<int> savedEvents = ES3.Load(SAVE_LORE_EVENTS, new HashSet<int>(), GI.e3Settings);
		var foundSpecialEvents = new FoundSpecialEventData[savedEvents.Count];
		int index = 0;

		foreach (int eventId in savedEvents)
		{
			// Known lore ids get the floor from the table; other ids fall back to their entry in
			// specialEventEntries.
			if (!_versionUpgradeMappings.TryGetValue(eventId, out DUNGEON_FLOOR floor))
			{
				// In some cases Endless Ghost Encounter will be added to save data meaning we get a null in the lookup
				if (!TryGetEntryById(eventId, out SpecialEventEntry entry))
				{
					ADVRLogger.LogError($"Special event entry present in save file with no known entry. Skipping entry! Id: \"{eventId}\"");

					// We don't get a complete array of events when we encounter an invalid event so we need to forcibly reduce the array size by one
					int newSize = foundSpecialEvents.Length - 1;
					// Shrinks the array by one for each unknown id. Only unfilled tail slots are
					// lost, because index is always below the new length. Example: saved {1, 1100,
					// 999} ends as [1 on OVERGROWN_GATEHOUSE, 1100 on NONE].
					var array = new FoundSpecialEventData[newSize];
					Array.Copy(foundSpecialEvents, array, newSize);
					foundSpecialEvents = array;
					continue;
				}

				// Floor-independent entries such as the endless ghost are stored with NONE; ghosts
				// and main-story entries keep their spawn floor.
				floor = entry.IsDungeonFloorRelevant
					? entry.floorToSpawn 
					: DUNGEON_FLOOR.NONE;
			}

			foundSpecialEvents[index] = new FoundSpecialEventData(eventId, floor);
			index++;
		}

		// Overwrites the old set with the new array format, so the next load succeeds.
		ES3.Save(SAVE_LORE_EVENTS, foundSpecialEvents, GI.e3Settings);
	}

	/// <summary>
	/// Counts ghost events in the saved data, not in memory, so it reflects the last save. Each
	/// ghost id counts once, the endless ghost included, and ids without an entry are ignored.
	/// </summary>
	public void AddBestiaryGhostKills()
	{
		int count = 0;
		foreach (FoundSpecialEventData data in LoadFoundEventsFromSave())
		{
			if (TryGetEntryById(data.id, out SpecialEventEntry entry))
			{
				if (entry.type == EVENT_TYPE.GHOST)
				{
					count++;
				}
			}
		}

		Bestiary.SetKillCount("enemy_challenge_ghost", count);
		Bestiary.SaveKillCounts();
	}

	/// <summary>
	/// Throws if the id is already recorded. The save that follows is skipped in non-vanilla or
	/// debug-graph runs, but the event still stays in memory.
	/// </summary>
	public void CollectedSpecialEvent(int id, DUNGEON_FLOOR foundFloor)
	{
		specialEventsFound.Add(id, new FoundSpecialEventData(id, foundFloor));
		SaveEventGraph();
	}

	/// <summary>
	/// Returns null when the id has not been found. CalculateEventData relies on that when this
	/// method is used as its lookup.
	/// </summary>
	public FoundSpecialEventData GetFoundSpecialEvent(int id)
	{
		return specialEventsFound.GetValueOrDefault(id);
	}

	public bool HasFoundSpecialEvent(int id)
	{
		return specialEventsFound.ContainsKey(id);
	}

	/// <summary>
	/// Throws InvalidOperationException when no entry has the id; TryGetEntryById is the
	/// non-throwing form.
	/// </summary>
	public SpecialEventEntry GetEntryById(int id)
	{
		return specialEventEntries.First(x => x.id == id);
	}

	public bool TryGetEntryById(int id, out SpecialEventEntry entry)
	{
		foreach (var specialEventEntry in specialEventEntries)
		{
			if (specialEventEntry.id != id)
				continue;

			entry = specialEventEntry;
			return true;
		}

		entry = null;
		return false;
	}

	/// <summary>
	/// Skipped for non-vanilla runs and while a debug graph is active, so debug data never
	/// overwrites the player's save. Found crystals are saved alongside.
	/// </summary>
	public void SaveEventGraph()
	{
		if (!GI.IsVanillaRun() || GI.debugSettings.DebugSpecialEventGraph != null)
			return;

		ES3.Save(SAVE_LORE_EVENTS, specialEventsFound.Values.ToArray(), GI.e3Settings);
		SaveFoundCrystals(GI);
	}

	#region Setup helper methods

	/// <summary>
	/// Floor-relevant lore with no roll; floorToSpawn stays NONE.
	/// </summary>
	private void AddLore(ushort id, int predecessor, string customRequirement = "")
	{
		AddLore(id, predecessor, customRequirement, true, SpecialEventRandomMode.None);
	}

	/// <summary>
	/// Lore that may appear on any floor and is spread with DistributeAcrossFloors rolls.
	/// </summary>
	private void AddFloorIrrelevantLore(ushort id, int predecessor, string customRequirement = "")
	{
		AddLore(id, predecessor, customRequirement, false, SpecialEventRandomMode.DistributeAcrossFloors);
	}

	private void AddLore(ushort id, int predecessor, string customRequirement, bool isDungeonFloorRelevant, SpecialEventRandomMode randomMode)
	{
		specialEventEntries.Add(
		                        new SpecialEventEntry
		                        {
			                        floorToSpawn = DUNGEON_FLOOR.NONE,
			                        IsDungeonFloorRelevant = isDungeonFloorRelevant,
			                        RandomMode = randomMode,
			                        predecessor = predecessor,
			                        id = id,
			                        type = EVENT_TYPE.LORE,
			                        customRequirement = customRequirement
		                        });
	}

	/// <summary>
	/// RandomMode keeps its default None and IsDungeonFloorRelevant stays true, so a ghost is
	/// offered without a roll, but only on its floor.
	/// </summary>
	private void AddGhost(ushort id, int predecessor, DUNGEON_FLOOR floor, string customReq)
	{
		specialEventEntries.Add(
		                        new SpecialEventEntry
		                        {
			                        floorToSpawn = floor,
			                        predecessor = predecessor,
			                        id = id,
			                        type = EVENT_TYPE.GHOST,
			                        customRequirement = customReq
		                        });
	}

	/// <summary>
	/// Main-story entries are tied to THE_CRADLE, with no predecessor, a null requirement and no
	/// roll.
	/// </summary>
	private void AddMainStory(ushort id)
	{
		specialEventEntries.Add(
		                        new SpecialEventEntry
		                        {
			                        floorToSpawn = DUNGEON_FLOOR.THE_CRADLE,
			                        predecessor = 0,
			                        id = id,
			                        type = EVENT_TYPE.MAIN_STORY
		                        });
	}

	#endregion

	#region Run state

	/// <summary>
	/// Copies the per-run ghost flag and page count into the run save; LoadRunState restores them
	/// and ResetRunState clears them for a new run.
	/// </summary>
	public void SaveRunState(RunSaveManager.SavedRun.RegularRunData runData)
	{
		runData.HasFoundGhostEvent = hasFoundGhostEventThisRun;
		runData.FoundJournalPages = JournalPagesFoundThisRun;
	}

	public void LoadRunState(RunSaveManager.SavedRun.RegularRunData runData)
	{
		hasFoundGhostEventThisRun = runData.HasFoundGhostEvent;
		JournalPagesFoundThisRun = runData.FoundJournalPages;
	}

	public void ResetRunState()
	{
		JournalPagesFoundThisRun = 0;
		hasFoundGhostEventThisRun = false;
	}

	#endregion

	/// <summary>
	/// Returns the first main-story entry, in list order, that at least one player still lacks,
	/// regardless of floor. Returns null when all are found, in modded runs and in new-game-plus.
	/// </summary>
	public SpecialEventEntry GetNextMainStoryEvent()
	{
		// Don't spawn the next main-story entry if we're playing a modded run or if we're in new-game-+
		if (!GI.IsVanillaRun() || GI.playerLiving.newGamePlusLevel > 0)
			return null;

		foreach (var lEvent in specialEventEntries.Where(x => x.type == EVENT_TYPE.MAIN_STORY))
		{
			if (GI.GetAllPlayers().All(x => x.playerController.HasFoundSpecialEvent(lEvent.id)))
				continue;

			return lEvent;
		}

		return null;
	}

	/// <summary>
	/// Returns the part key only when the weapon has spawn data, the part count is still below
	/// MaximumAllowedParts, and the floor is allowed. Example: weapon id 2 with 1 of 3 parts gives
	/// "tome_in_poi" on NOXIOUS_SEWERS but null on GLOAMING_MINES.
	/// </summary>
	public static string GetPotentialWeaponUnlock(DUNGEON_FLOOR floor, PlayerController playerController)
	{
		PlayerController.NetworkedWeaponPartData weaponPartData = playerController.NetworkWeaponPartData;

		if (!_weaponPartsSpawnData.TryGetValue((int)weaponPartData.WeaponId, out WeaponPartSpawnData weaponPart))
			return null;

		if (weaponPartData.FoundParts >= weaponPartData.MaximumAllowedParts)
			return null;

		bool isAllowedFloor = false;

		foreach (DUNGEON_FLOOR allowedFloor in weaponPart.AllowedFloors)
		{
			if (allowedFloor == floor)
			{
				isAllowedFloor = true;
				break;
			}
		}

		if (!isAllowedFloor)
			return null;

		return weaponPart.ObjectMapperEntry;
	}

    /// <summary>
    /// Ghosts are tried first, only in single player and only while no ghost was found this run.
    /// The flag is not set here. If no ghost qualifies, lore is tried. The seed feeds every roll.
    /// </summary>
    public SpecialEventEntry GetPotentialSpecialEvent(DUNGEON_FLOOR currentFloor, int seed)
	{
        if (!GI.IsVanillaRun()) // Don't allow any events if we're not in a vanilla run; that includes modded, challenge or daily challenge runs
			return null;

        // Ghosts
	    if (!hasFoundGhostEventThisRun && GI.IsSinglePlayer())
	    {
		    (int totalGhostEvents, Dictionary<DUNGEON_FLOOR, int> amountOnEachFloor)
			    = CalculateEventData(EVENT_TYPE.GHOST, GetFoundSpecialEvent);

		    // Ghost counts come from the local graph. Chained ghosts have no roll, and the endless
		    // ghost's fixed chance ignores these counts.
		    int currentFloorAmount = amountOnEachFloor.GetValueOrDefault(currentFloor);

		    SpecialEventEntry ghostEvent =
			    GetAvailableEvent(
			                      specialEventEntries,
			                      EVENT_TYPE.GHOST,
			                      currentFloorAmount,
			                      0,
			                      totalGhostEvents,
			                      currentFloor,
			                      seed);

		    if (ghostEvent != null)
			    return ghostEvent;
	    }

	    // Lore
		int minimumForFloor = 0;
	    // Tracks the smallest number of distinct floors any player has found pages on; the floor
	    // count of that player is used.
	    int mostForASinglePlayer = int.MaxValue;
	    int totalForThisEventType = 0;

	    foreach (NetworkHandler.SpawnedPlayerInfo player in GI.GetAllPlayers())
	    {
		    (int totalForThisPlayer, Dictionary<DUNGEON_FLOOR, int> amountOnEachFloor)
			    = CalculateEventData(EVENT_TYPE.LORE, player.playerController.GetFoundSpecialEvent);

		    // Each player yields the same total, since it counts entries rather than finds, so
		    // keeping the last value is enough.
		    totalForThisEventType = totalForThisPlayer;
        
		    // calculate event with the least amount of found pieces of lore
		    if (amountOnEachFloor.Count < mostForASinglePlayer)
		    {
			    mostForASinglePlayer = amountOnEachFloor.Count;
		        // The first player with the fewest distinct floors wins ties, because the
		        // comparison is strict.
		        minimumForFloor = amountOnEachFloor.GetValueOrDefault(currentFloor);
		    }
	    }

        return GetAvailableEvent(specialEventEntries, EVENT_TYPE.LORE, minimumForFloor, JournalPagesFoundThisRun, totalForThisEventType, currentFloor, seed);
	}

	/// <summary>
	/// Returns the first entry in list order that passes every filter, or null. A failed roll moves
	/// on to the next entry with the same seed.
	/// </summary>
	private SpecialEventEntry GetAvailableEvent(List<SpecialEventEntry> _toCheck, EVENT_TYPE type, int amountOnFloor, int foundThisRun, int totalEntries, DUNGEON_FLOOR currentFloor, int seed)
	{
		foreach (SpecialEventEntry lEvent in _toCheck)
		{
			if (lEvent.type != type)
				continue;

			// Check if event spawns in this particular floor
			if (lEvent.floorToSpawn != currentFloor && lEvent.IsDungeonFloorRelevant)
				continue;

			// Check if all players have found this entry
			if (GI.GetAllPlayers().All(x => x.playerController.HasFoundSpecialEvent(lEvent.id)))
				continue;

			// Check if all players have found this entry's predecessor
			if (lEvent.predecessor != 0)
			{
                // Every player must already have the predecessor; one player without it blocks the
                // entry for all.
                if (GI.GetAllPlayers().Any(x => !x.playerController.HasFoundSpecialEvent(lEvent.predecessor)))
					continue;
            }

            if (lEvent.customRequirement != null)
            {
				// The requirement is judged against this machine's graph only, not each player's.
				if (!IsCustomRequirementSatisfied(lEvent.customRequirement))
				{
					continue;
                }
            }

            // Each roll draws the first number of a fresh System.Random(seed), so entries with the
            // same mode and inputs all pass or all fail within one call.
            if (lEvent.RandomMode != SpecialEventRandomMode.None && !RollSpecialEventChance(lEvent, seed, amountOnFloor, foundThisRun, totalEntries))
            {
	            continue;
            }

            return lEvent;
		}

		return null;
	}

	// This is not pretty but I don't know how to get round this
	private bool IsCustomRequirementSatisfied(string customRequirement)
	{
		// Ghost names map to lore page ids, for example "gambler" needs page 12 and "cartographer"
		// needs page 38. "ngPlusUnlocked" always passes in multiplayer and otherwise needs at
		// least two wins.
		switch (customRequirement)
		{
			case "ngPlusUnlocked":
				if (GI.IsMultiPlayer())
					return true;

				return GI.playerLiving.TotalWins >= 2;
            case "gambler": return HasFoundSpecialEvent(12);
			case "berserker": return HasFoundSpecialEvent(21);
			case "biologist": return HasFoundSpecialEvent(24);
			case "penitent": return HasFoundSpecialEvent(39);
			case "cartographer": return HasFoundSpecialEvent(38);
			case "hunter": return HasFoundSpecialEvent(36);
			case "ascetic": return HasFoundSpecialEvent(41);
			case "alchemist": return HasFoundSpecialEvent(33);
			default: return true;
		}
	}

	/// <summary>
	/// Returns how many entries of the type exist, found or not, plus per-floor counts of the found
	/// ones keyed by the floor stored when found. For lore this is 24 floor-independent pages;
	/// found pages on floors outside RelevantLorePageFloors add to the total but not to any floor.
	/// </summary>
	private (int totalEntriesForTheEventType, Dictionary<DUNGEON_FLOOR, int> amountOnEachFloor) CalculateEventData(EVENT_TYPE type, Func<int, FoundSpecialEventData> getEventData)
	{
		int totalEntriesForTheEventType = 0;
		Dictionary<DUNGEON_FLOOR, int> amountOnEachFloor = new Dictionary<DUNGEON_FLOOR, int>();

		foreach (SpecialEventEntry lEvent in specialEventEntries)
		{
			if (lEvent.type != type)
				continue;

			// Only lore events with IsDungeonFloorRelevant set to false are distributed across floors
			if (type == EVENT_TYPE.LORE && lEvent.IsDungeonFloorRelevant)
				continue;

			totalEntriesForTheEventType++; // This variable is counting all valid entries; so if we found 5/5 entries on overgrowth gatehouse we still need to know the total amount of valid entries

			// The lookup returns null for an event not yet found, and the pattern skips it.
			if (getEventData.Invoke(lEvent.id) is not { } data)
				continue; // Event not found yet

			// Lore should count entries per floor the page is relevant for
			if (type == EVENT_TYPE.LORE && !RelevantLorePageFloors.Contains(data.foundFloor))
				continue; // Only count lore events on the floor they were actually found

			int newAmount = amountOnEachFloor.GetValueOrDefault(data.foundFloor) + 1;
			amountOnEachFloor[data.foundFloor] = newAmount;
		}
	
		return (totalEntriesForTheEventType, amountOnEachFloor);
	}

    /// <summary>
    /// Only called for entries whose mode is not None; None throws here.
    /// </summary>
    private static bool RollSpecialEventChance(SpecialEventEntry entry, int randomSeed, int amountOnFloor, int foundThisRun, int totalValidEntries)
	{
		switch (entry.RandomMode)
		{
            case SpecialEventRandomMode.DistributeAcrossFloors:
	            return DistributeAcrossFloors(randomSeed, amountOnFloor, foundThisRun, totalValidEntries);
            case SpecialEventRandomMode.RollChance:
                return RollForRandomChance(randomSeed, entry.ChanceToRoll);
            case SpecialEventRandomMode.None:
            default:
                throw new ArgumentOutOfRangeException(nameof(entry));
        }
	}

    /// <summary>
    /// A given seed always gives the same result. Example: with chance 0.2 the roll passes only if
    /// the first NextDouble is at most 0.2.
    /// </summary>
    private static bool RollForRandomChance(int randomSeed, float chance)
	{
		return new System.Random(randomSeed).NextDouble() <= chance;
	}

	/// <summary>
	/// With 24 pages over 6 floors, at most ceil(4.0) = 4 pages per floor. After that the chance is
	/// 0.6 minus 0.25 per page found this run: 0.6, then 0.35, then 0.1. From three pages on it is
	/// 0, which passes only on a draw of exactly 0.0.
	/// </summary>
	private static bool DistributeAcrossFloors(int randomSeed, int amountOnFloor, int foundThisRun, int totalValidEntries)
	{
		int maximumForFloor = Mathf.CeilToInt(totalValidEntries / (float)RelevantLorePageFloors.Length);
		if (amountOnFloor >= maximumForFloor)
			return false;

		float chanceToRoll = 0.6f;
		chanceToRoll -= Mathf.Min(foundThisRun * 0.25f, 0.6f);

		return new System.Random(randomSeed).NextDouble() <= chanceToRoll;
	}
	#region Backstage Augment Crystals

	/// <summary>
	/// Read-only view of the found set; null until InitializeAugmentCrystals has run.
	/// </summary>
	public IReadOnlyCollection<AugmentCrystalId> FoundCrystals => _foundCrystals;

	/// <summary>
	/// Each call adds the run-start and reload handlers again, so it is meant to run once.
	/// </summary>
	public void InitializeAugmentCrystals(GameHandler gameHandler)
	{
		LoadFoundCrystals(gameHandler);
		_augmentCrystalCondition = gameHandler.achievementInterpreter.GetAchievementById("the_blacksmiths_anvil");
		_groundMask = LayerMask.GetMask("Ground");

		GI.RunStarted += RegisterEvents;
		GI.GameReloaded += UnregisterEvents;
	}

	/// <summary>
	/// Only the master client listens for deaths, so crystal spawns from kills are decided on a
	/// single peer.
	/// </summary>
	private static bool ShouldHandleEvents()
	{
		return GI.IsMasterClient();
	}

	/// <summary>
	/// Runs on each run start. It relies on GameReloaded to remove the handler before the next run
	/// adds it again.
	/// </summary>
	private void RegisterEvents()
	{
		if (!ShouldHandleEvents())
			return;

		GI.EventEntityDeath += OnEntityDeath;
	}

	private void UnregisterEvents()
	{
		if (!ShouldHandleEvents())
			return;

		GI.EventEntityDeath -= OnEntityDeath;
	}

	/// <summary>
	/// Shares the "crystal_augments_found" key with SaveFoundCrystals; a missing key gives an empty
	/// set.
	/// </summary>
	private void LoadFoundCrystals(GameHandler gameHandler)
	{
		_foundCrystals = ES3.Load("crystal_augments_found", new HashSet<AugmentCrystalId>(), gameHandler.e3Settings);
	}

	private void SaveFoundCrystals(GameHandler gameHandler)
	{
		ES3.Save("crystal_augments_found", _foundCrystals, gameHandler.e3Settings);
	}

	/// <summary>
	/// Throws for None before any check. Otherwise returns false when the achievement is
	/// incomplete, the run is not vanilla, or any crystal item already exists in the scene; else it
	/// returns SpawnCrystals' result.
	/// </summary>
	public bool TrySpawnCrystal(AugmentCrystalId id, Vector3 position, bool adjustForGround = true, Func<NetworkHandler.SpawnedPlayerInfo, bool> perPlayerCondition = null)
	{
		AssertValidCrystalId(id);

		if (!_augmentCrystalCondition.IsCompleted())
			return false;

		// Don't spawn crystal in a modded or daily run
		if (!GI.IsVanillaRun())
			return false;

		// Don't spawn more than one crystal at a time.
		if (FindAnyObjectByType<AugmentCrystalItem>() != null)
		{
			return false;
		}

		// The generator is found from the original position, before ground adjustment, and the
		// crystal is parented under it.
		WorldGeneratorEvolved generator = WorldGeneratorEvolved.GetGeneratorAtRealPos(position);

		// Looks up to 10 units straight down for ground, ignoring triggers, and lifts the spawn 1
		// unit above the hit. Example: a death at y 5, spawning at 5.2 with ground at 3, gives 4.
		// With no ground in range the position is kept.
		if (adjustForGround && Physics.Raycast(position, Vector3.down, out var hit, 10f, _groundMask, QueryTriggerInteraction.Ignore))
		{
			position = hit.point + Vector3.up;
		}

		return AugmentCrystalItem.SpawnCrystals(id, position, generator.transform, perPlayerCondition);
	}

	/// <summary>
	/// A duplicate leaves counters and save untouched and logs an error unless duplicates are
	/// allowed.
	/// </summary>
	public void CollectCrystal(AugmentCrystalId id, bool duplicateAllowed = false)
	{
		AssertValidCrystalId(id);

		bool newCrystal = _foundCrystals.Add(id);
		if (!newCrystal)
		{
			if (!duplicateAllowed)
				ADVRLogger.LogError($"Crystal with ID '{id}' has already been found but was collected again.");

			return;
		}

		ADVRLogger.LogEditor($"Found new crystal '{id}'");

		PlayerLiving playerLiving = GameHandler.INSTANCE.playerLiving;
		// A new crystal raises both the lifetime count and the per-run count on the local
		// PlayerLiving, then saves immediately, without the vanilla-run check of SaveEventGraph.
		playerLiving.AugmentCrystals++;
		playerLiving.FoundCrystalsThisRun++;

		SaveFoundCrystals(GI);
	}

	/// <summary>
	/// Asks every completed challenge on disk to try awarding its crystal.
	/// </summary>
	public static void UnlockCrystalsForPreviousVersion()
	{
		foreach (ChallengeInterpreter.ChallengeDiskRepresentation challenge in GI.challengeInterpreter.challengesOnDisk)
		{
			if (!challenge.Completed)
				continue;

			challenge.TryAwardCrystal();
		}
	}

	/// <summary>
	/// None is rejected, so it can never reach the found set or a spawn.
	/// </summary>
	private static void AssertValidCrystalId(AugmentCrystalId id)
	{
		if (id == AugmentCrystalId.None)
			throw new ArgumentException("Crystal id can't be invalid!");
	}

	#endregion
	#region Trigger events

	/// <summary>
	/// Picks a crystal by the dead entity's livingId, spawning 0.2 units above it; ids not listed
	/// do nothing. Crates of both sizes share one crystal, and the pot and crate crystals pass a
	/// per-player statistics condition.
	/// </summary>
	private void OnEntityDeath(LivingBase livingBase, PlayerRef _, DamageType __)
	{
		Vector3 spawnPosition = livingBase.transform.position + (Vector3.up * 0.2f);

		switch (livingBase.livingId)
		{
			case "prop_pot_golden":
				TrySpawnAugmentCrystalFromTriggerEvent(GOLDEN_POT_CRYSTAL_SPAWN_CHANCE, AugmentCrystalId.DestroyedGoldenPot);
				break;
			case "enemy_chest_mimic":
				TrySpawnAugmentCrystalFromTriggerEvent(CHEST_MIMIC_CRYSTAL_SPAWN_CHANCE, AugmentCrystalId.KilledChestMimic);
				break;
			case "prop_crate":
			case "prop_crate_small":
				TrySpawnAugmentCrystalFromTriggerEvent(CRATE_DESTROYED_CRYSTAL_SPAWN_CHANCE, AugmentCrystalId.DestroyedCrate, CanUnlockCratesCrystal);
				break;
			case "prop_pot":
				TrySpawnAugmentCrystalFromTriggerEvent(POTS_DESTROYED_CRYSTAL_SPAWN_CHANCE, AugmentCrystalId.DestroyedPot, CanUnlockPotsCrystal);
				break;
		}

		return;

		// Captures spawnPosition. The chance is passed to Util.IsValid before TrySpawnCrystal is
		// tried.
		void TrySpawnAugmentCrystalFromTriggerEvent(float chance, AugmentCrystalId id, Func<NetworkHandler.SpawnedPlayerInfo, bool> perPlayerCondition = null)
		{
			if (!Util.IsValid(chance))
				return;

			TrySpawnCrystal(id, spawnPosition, adjustForGround: true, perPlayerCondition);
		}
	}

	/// <summary>
	/// Handed to SpawnCrystals as the per-player condition; true once this player's networked
	/// POTS_DESTROYED reaches 1000.
	/// </summary>
	private static bool CanUnlockPotsCrystal(NetworkHandler.SpawnedPlayerInfo playerInfo)
	{
		return playerInfo.playerController.NetworkedStatistics.Get(PlayerStatistics.STATISTIC.POTS_DESTROYED) >=
		       CRYSTAL_DESTROYED_POTS_REQUIRED;
	}

	/// <summary>
	/// Same test for crates, against TOTAL_CRATES_DESTROYED and the 1000 threshold.
	/// </summary>
	private static bool CanUnlockCratesCrystal(NetworkHandler.SpawnedPlayerInfo playerInfo)
	{
		return playerInfo.playerController.NetworkedStatistics.Get(PlayerStatistics.STATISTIC.TOTAL_CRATES_DESTROYED) >=
		       CRYSTAL_DESTROYED_CRATES_REQUIRED;
	}

	#endregion
}
