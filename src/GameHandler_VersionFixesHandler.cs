/*
 * Upgrades a save written by an older game version to the current layout whenever its stored
 * version number is below the current one. HandleSaveVersionUpgrade first copies the cached save
 * to a version-stamped file and points the shared e3Settings at it. It then runs a chain of
 * version-gated blocks that all read and write through that same e3Settings. The helpers below
 * rename unlock flags, fold key-per-item flags into collections, clamp or grant weapon-part counts
 * and edit stat dictionaries. Last, it loads found special events, runs scripted onVersionUpgrade
 * hooks, stamps the new version and saves everything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class GameHandler : MonoBehaviour
{
	/// <summary>
	/// specialEventsLoaded comes back true only when the upgrade path ran
	/// specialEventsGraph.LoadFoundEvents; it stays false on an early return and when the save is
	/// already current.
	/// </summary>
	private void HandleSaveVersionUpgrade(int lastSavedVersion, int saveSlotIndex, out bool specialEventsLoaded)
	{
		specialEventsLoaded = false;
		// Any save simulation mode skips every migration and leaves the save file untouched.
		if (debugSettings.SaveSimulation != DebugSettings.SAVE_SIMULATION.NO_SIMULATION)
		{
			return;
		}
		// Each block below runs when the old version is under its threshold, so a save from
		// version 70 runs the 71, 78, 80, 83 and 85 blocks plus the ungated relic renames, but not
		// the 4, 13, 15, 16 or 65 blocks.
		if (lastSavedVersion < GetGameVersion())
		{
			saveWasUpgradedThisSession = true;
			ADVRLogger.Log("Upgrading save game to newest version");

			// Copy old save game file to new one
			string savefilename = "Slot_" + saveSlotIndex + "/" + REGULAR_SAVE_FILE_NAME + "_" + GetGameVersionString() + ".es3";
			// The copy target for slot 2 is "Slot_2/" + REGULAR_SAVE_FILE_NAME + "_" + the version
			// string + ".es3". If neither the cached file nor AncientSave.es3 exists, e3Settings
			// and currentlyCachedSaveFileName keep their old values and the migrations write
			// there.
			if (ES3.FileExists(currentlyCachedSaveFileName))
			{
				ADVRLogger.Log("Copying save game " + currentlyCachedSaveFileName + " -> " + savefilename);
				ES3.CopyFile(currentlyCachedSaveFileName, savefilename);
				// Caching the copy and rebuilding e3Settings on ES3.Location.Cache sends every
				// later load and save to the new file, so the source file keeps its pre-upgrade
				// contents.
				ES3.CacheFile(savefilename);
				currentlyCachedSaveFileName = savefilename;
				e3Settings = new ES3Settings(ES3.Location.Cache)
				{
					path = currentlyCachedSaveFileName,
				};
			}
			else if (ES3.FileExists("AncientSave.es3"))
			{
				// Fall back to the ancient save file
				ES3.CopyFile("AncientSave.es3", savefilename);
				ADVRLogger.Log("Copying save game AncientSave.es3 -> " + savefilename);
				ES3.CacheFile(savefilename);
				currentlyCachedSaveFileName = savefilename;
				e3Settings = new ES3Settings(ES3.Location.Cache)
				{
					path = currentlyCachedSaveFileName,
				};
			}

			// Relic Migration
			CheckUnlock("found_mitenia_tallemex_yoke_of_forced_service", "found_mitenia_tallemex_heavy_yoke", e3Settings);
			// These renames run on every upgrade whatever the old version. CheckUnlock only ever
			// writes true for a set old flag, so running them again gives the same result.
			CheckUnlock("found_mitenia_tallemex_ravenous_totem", "found_mitenia_tallemex_slobbering_totem", e3Settings);
			CheckUnlock("found_mitenia_tallemex_smiling_totem", "found_mitenia_tallemex_grinning_totem", e3Settings);
			CheckUnlock("found_mitenia_tallemex_greedy_totem", "found_mitenia_tallemex_gaping_totem", e3Settings);
			CheckUnlock("found_mitenia_tallemex_four_leaf_clover", "found_mitenia_tallemex_three_leaf_clover", e3Settings);

			// v4
			if (lastSavedVersion <= 4)
			{
				// This gate is <= 4 rather than <. The flags are written as false, so the keys
				// exist afterwards, and the version-78 refactor deletes every progress_ key.
				ES3.Save("progress_business_senseless", false, e3Settings);
				ES3.Save("progress_devilish_deals", false, e3Settings);
				ES3.Save("progress_dilemmatic_pedestals", false, e3Settings);
				ES3.Save("progress_hidden_passages", false, e3Settings);
				ES3.Save("progress_honeypot", false, e3Settings);
				ES3.Save("progress_i_have_a_system", false, e3Settings);
				ES3.Save("progress_shiney_slimey", false, e3Settings);
				ES3.Save("progress_the_boss_stash", false, e3Settings);
			}
			// v13
			if (lastSavedVersion < 13)
			{
				// Each Cartographer journal page that was unlocked records one special event, ids
				// 3000 to 3004 in page order, with no floor.
				if (ES3.Load("unlockedJournalPage_The Cartographer_overgrown_gatehouse", false, e3Settings))
					specialEventsGraph.CollectedSpecialEvent(3000, DUNGEON_FLOOR.NONE);
				if (ES3.Load("unlockedJournalPage_The Cartographer_infested_dungeon", false, e3Settings))
					specialEventsGraph.CollectedSpecialEvent(3001, DUNGEON_FLOOR.NONE);
				if (ES3.Load("unlockedJournalPage_The Cartographer_forgotten_library", false, e3Settings))
					specialEventsGraph.CollectedSpecialEvent(3002, DUNGEON_FLOOR.NONE);
				if (ES3.Load("unlockedJournalPage_The Cartographer_luminous_mines", false, e3Settings))
					specialEventsGraph.CollectedSpecialEvent(3003, DUNGEON_FLOOR.NONE);
				if (ES3.Load("unlockedJournalPage_The Cartographer_beasts_cradle", false, e3Settings))
					specialEventsGraph.CollectedSpecialEvent(3004, DUNGEON_FLOOR.NONE);
			}
			// 15
			if (lastSavedVersion < 15)
			{
				// Order matters: valued_customer_card is mapped to customer_card before
				// most_valued_customer_card is mapped to valued_customer_card. A save holding only
				// the most-valued flag ends with valued_customer_card set but not customer_card.
				CheckUnlock("found_mitenia_tallemex_aberrant_blade", "found_mitenia_tallemex_holy_underwear", e3Settings);
				CheckUnlock("found_mitenia_tallemex_blood_tinged_tears", "found_mitenia_tallemex_bitter_tears", e3Settings);
				CheckUnlock("found_mitenia_tallemex_blood_pudding", "found_mitenia_tallemex_blood_sausage", e3Settings);
				CheckUnlock("found_mitenia_tallemex_shard_of_a_broken_shield", "found_mitenia_tallemex_broken_shield", e3Settings);
				CheckUnlock("found_mitenia_tallemex_stolen_clock_key", "found_mitenia_tallemex_clock_key", e3Settings);
				CheckUnlock("found_mitenia_tallemex_valued_customer_card", "found_mitenia_tallemex_customer_card", e3Settings);
				CheckUnlock("found_mitenia_tallemex_discarded_door_chime", "found_mitenia_tallemex_door_chime", e3Settings);
				CheckUnlock("found_mitenia_tallemex_swollen_dragon_lung", "found_mitenia_tallemex_dragon_lung", e3Settings);
				CheckUnlock("found_mitenia_tallemex_estate_key", "found_mitenia_tallemex_estate_keys", e3Settings);
				CheckUnlock("found_mitenia_tallemex_glowing_orange_spot", "found_mitenia_tallemex_glowing_spot", e3Settings);
				CheckUnlock("found_mitenia_tallemex_dented_gold_chime", "found_mitenia_tallemex_gold_chime", e3Settings);
				CheckUnlock("found_mitenia_tallemex_gold_capped_tooth", "found_mitenia_tallemex_gold_tooth", e3Settings);
				CheckUnlock("found_mitenia_tallemex_old_hat_buckle", "found_mitenia_tallemex_hat_buckle", e3Settings);
				CheckUnlock("found_mitenia_tallemex_jail_key", "found_mitenia_tallemex_jail_keys", e3Settings);
				CheckUnlock("found_mitenia_tallemex_tattered_coin_pouch", "found_mitenia_tallemex_old_pouch", e3Settings);
				CheckUnlock("found_mitenia_tallemex_struck_mirror", "found_mitenia_tallemex_shattered_mirror", e3Settings);
				CheckUnlock("found_mitenia_tallemex_chain_of_spider_silk", "found_mitenia_tallemex_silk_chain", e3Settings);
				CheckUnlock("found_mitenia_tallemex_tarnished_silver_chime", "found_mitenia_tallemex_silver_chime", e3Settings);
				CheckUnlock("found_mitenia_tallemex_five_point_palm_leaf", "found_mitenia_tallemex_swollen_tick", e3Settings);
				CheckUnlock("found_mitenia_tallemex_crude_treasure_map", "found_mitenia_tallemex_treasure_map", e3Settings);
				CheckUnlock("found_mitenia_tallemex_most_valued_customer_card", "found_mitenia_tallemex_valued_customer_card", e3Settings);
				CheckUnlock("found_mitenia_tallemex_heavy_purse", "found_mitenia_tallemex_velvet_purse", e3Settings);
				CheckUnlock("found_mitenia_tallemex_fang_of_a_trapped_beast", "found_mitenia_tallemex_wolf_fang", e3Settings);
			}
			//16
			if (lastSavedVersion < 16)
			{
				CheckUnlock("found_mitenia_tallemex_ruptured_dog_eye", "found_mitenia_tallemex_bloodshot_eye", e3Settings);
			}
			// 65
			if (lastSavedVersion < 65)
			{
				// Statistics are re-initialised with InitStatistics(true) and written at once
				// through SaveStatistics.
				INSTANCE.playerStatistics.InitStatistics(true);
				INSTANCE.playerStatistics.SaveStatistics();
			}
			// 71
			if (lastSavedVersion < 71)
			{
				// The crossbow dialogue and tutorial flags are set only when story_crossbow was
				// true. The swordknife tutorial is marked seen for every save below 71.
				if (ES3.Load("story_crossbow", false, e3Settings))
				{
					ES3.Save("story_crossbow_dialogue", true, e3Settings);
					ES3.Save("has_seen_weapon_tutorial_crossbowdagger", true, e3Settings);
				}
				ES3.Save("has_seen_weapon_tutorial_swordknife", true, e3Settings);
			}
			if (lastSavedVersion < 78)
			{
				// MIGRATE UNLOCKS
				RefactorUnlocks(e3Settings);
				specialEventsGraph.MigrateFoundEventsToNewDataType();
				specialEventsGraph.AddBestiaryGhostKills();
				SpecialEventGraph.UnlockCrystalsForPreviousVersion();

				//INSIGHT
				if (LoadInt("player_amount_wins", 0) > 0)
					achievementInterpreter.GetAchievementById("the_blacksmiths_anvil").Unlock();

				// Sets each weapon-part count to its maximum when the matching old pickup flag is
				// set, and unlocks the tied achievements.
				GiveMissingWeaponParts();
				ProgressShopInsight.INSIGHT_UPDATE_HAPPENED = true;
			}

			if (lastSavedVersion < 80)
			{
				// INSIGHT
				var killRecords = ArenaManager.GetArenaKillRecords();
				// When killRecords is null the lifted comparison yields false and nothing unlocks.
				// Otherwise a best record of 750 or more unlocks ride_the_waves.
				if (killRecords?.Max(x => x.Value) >= 750)
					achievementInterpreter.GetAchievementById("ride_the_waves").Unlock();

				// Caps each count at its part maximum, so a stored flail count of 9 becomes 6.
				// These limits match the maxParts column in _weaponPartsVersionUpgrade.
				ClampWeaponPart("story_flail_pickup_count", 6);
				ClampWeaponPart("story_tome_pickup_count", 4);
				ClampWeaponPart("story_crossbow_pickup_count", 3);
			}
			if (lastSavedVersion < 85)
			{
				// Although gated on 85, this runs before the 83 block below. A save older than 83
				// therefore has its saved run and arena players converted before the mortality and
				// foam_bat edits.
				UpgradePreFlailSavedPlayer("saved_run_player", "saved_run_pickup_list");
				UpgradePreFlailSavedPlayer("saved_arena_player", "saved_arena_pickup_list");
			}
			if (lastSavedVersion < 83)
			{
				// Each prefix gets "mortality_addends" appended inside the helper, giving
				// saved_arena_mortality_addends and saved_run_mortality_addends.
				AddDefaultMortalityAddend("saved_arena_", e3Settings);
				AddDefaultMortalityAddend("saved_run_", e3Settings);

				ES3.DeleteKey("kills_to_go_foam_bat", e3Settings);
				// These stats are cleared, as the weapon foam_bat doesn't exist anymore
				ClearFoamBatStat("saved_arena_swordDamage_multipliers", e3Settings);
				ClearFoamBatStat("saved_arena_knifeDamage_multipliers", e3Settings);
				ClearFoamBatStat("saved_arena_swordDamage_addends", e3Settings);
				ClearFoamBatStat("saved_arena_knifeDamage_addends", e3Settings);
				ClearFoamBatStat("saved_run_swordDamage_multipliers", e3Settings);
				ClearFoamBatStat("saved_run_knifeDamage_multipliers", e3Settings);
				ClearFoamBatStat("saved_run_swordDamage_addends", e3Settings);
				ClearFoamBatStat("saved_run_knifeDamage_addends", e3Settings);
			}
			if (lastSavedVersion < 85)
			{
				// A second 85-gated block, placed after the 83 block, so it sees the mortality and
				// foam_bat edits.
				RunSaveManager.UpgradeForMultiplayerSavedRuns();
			}

			// Found events are loaded only after every built-in migration, so they reflect the
			// migrated data, including the events recorded for saves below 13.
			specialEventsGraph.LoadFoundEvents();
			specialEventsLoaded = true;

			// Scripted representations that define onVersionUpgrade get the old and current
			// version numbers. They run after all built-in migrations.
			foreach (var genericRepresentation in GetAllGenericRepresentations())
			{
				if (genericRepresentation.HasEventFunction("onVersionUpgrade"))
				{
					genericRepresentation.Execute("onVersionUpgrade", lastSavedVersion, GetGameVersion());
				}
			}
			// Stamping the current version makes the next load's version comparison equal, so the
			// upgrade does not run twice.
			ES3.Save("version_id_of_save", GetGameVersion(), e3Settings);
			SaveAllValuesToFile(false, 0);
		}
	}

	/// <summary>
	/// Reads the player under the old PreFlailUpdateSavedPlayerInformation type through a clone of
	/// e3Settings with type checking off, so the shared settings keep checking types. It converts
	/// the player with ToSavedPlayerInformation and rewrites the list. Any throw lands in the catch
	/// and skips the remaining steps; a player saved before the throw stays converted.
	/// </summary>
	private void UpgradePreFlailSavedPlayer(string playerKey, string runPickupList)
	{
		try
		{
			var preSettingsWithoutTypeCheck = (ES3Settings)e3Settings.Clone();
			preSettingsWithoutTypeCheck.typeChecking = false;
			var existingPlayer = ES3.Load<RunSaveManager.PreFlailUpdateSavedPlayerInformation>(playerKey, preSettingsWithoutTypeCheck);
			ADVRLogger.Log("Successfully loaded a pre-flail saved run! Changing for new version.");
			existingPlayer.AttemptToFixEtherealHeartIds();
			ES3.Save(playerKey, existingPlayer.ToSavedPlayerInformation(), e3Settings);

			// A missing list loads as empty and is saved back as an empty list. Replace removes
			// the prefixes anywhere in an entry, so "mitenia_tallemex_wolf_fang" becomes
			// "wolf_fang".
			var existingPickupList = ES3.Load(runPickupList, new List<string>(), e3Settings);
			for (int i = 0; i < existingPickupList.Count; i++)
			{
				var entry = existingPickupList[i];
				entry = entry.Replace("priterio_", "");
				entry = entry.Replace("mitenia_tallemex_", "");
				existingPickupList[i] = entry;
			}
			ES3.Save(runPickupList, existingPickupList, e3Settings);
		}
		catch (Exception e)
		{
			ADVRLogger.LogWarning($"Unable to load saved run data from pre-flail update, this is most likely a new saved run version. No action is required.\n{e}");
		}
	}

	/// <summary>
	/// The lower bound 0 is already the byte minimum, so only the upper bound acts. A missing key
	/// loads as 0 and is written back as 0, which creates it.
	/// </summary>
	private static void ClampWeaponPart(string saveKey, byte maximumParts)
	{
		SaveByte(saveKey, Math.Clamp(LoadByte(saveKey, 0), (byte)0, maximumParts));
	}

	/// <summary>
	/// Each row names the boolean pickup flag to test (saveKey), the count key to set (loadKey),
	/// the count to write and the achievement to unlock.
	/// </summary>
	private static (string saveKey, string loadKey, int maxParts, string achievementName)[] _weaponPartsVersionUpgrade =
	new[]
	{
			("upg_hammer_head_pickup", "story_flail_pickup_count", 6, "maniacal_engineer"),
			("upg_tome_pickup", "story_tome_pickup_count", 4, "the_blazing_archive"),
			("upg_crossbow_pickup", "story_crossbow_pickup_count", 3, "ballista_class_bow"),
	};

	/// <summary>
	/// Rows whose flag is false or missing are left alone. Each row with its flag set writes its
	/// count and unlocks both its own achievement and prog_first_weapon_part_collected.
	/// </summary>
	private static void GiveMissingWeaponParts()
	{
		foreach (var (saveKey, loadKey, maxParts, achievementName) in _weaponPartsVersionUpgrade)
		{
			if (LoadBool(saveKey, false))
			{
				SaveInt(loadKey, maxParts);
				INSTANCE.achievementInterpreter.GetAchievementById(achievementName).Unlock();
				INSTANCE.achievementInterpreter.GetAchievementById("prog_first_weapon_part_collected").Unlock();
			}
		}
	}
	/// <summary>
	/// A missing dictionary is left missing. An existing one has its "defaultValue" entry set to a
	/// single 1.0, replacing any list already stored under that entry.
	/// </summary>
	private static void AddDefaultMortalityAddend(string saveKey, ES3Settings settings)
	{
		saveKey += "mortality_addends";
		if (!ES3.KeyExists(saveKey, settings)) return;
		Dictionary<string, List<float>> mortalityValues = ES3.Load<Dictionary<string, List<float>>>(saveKey, settings);
		mortalityValues["defaultValue"] = new List<float>() { 1.0f };
		ES3.Save<Dictionary<string, List<float>>>(saveKey, mortalityValues, settings);
	}

	private static void ClearFoamBatStat(string saveKey, ES3Settings settings)
	{
		if (!ES3.KeyExists(saveKey, settings)) return;
		Dictionary<string, List<float>> statValues = ES3.Load<Dictionary<string, List<float>>>(saveKey, settings);
		// The dictionary is written back only when a foam_bat entry was actually removed.
		if (!statValues.Remove("foam_bat")) return;
		ES3.Save<Dictionary<string, List<float>>>(saveKey, statValues, settings);
	}

	/// <summary>
	/// Each of the three passes collects keys by prefix, saves a collection built from them, and
	/// only then deletes the old keys. Finally, bestiary counts are copied from old enemy ids to
	/// new ones.
	/// </summary>
	public static void RefactorUnlocks(ES3Settings e3Settings)
	{
		List<string> foundKeys = GetKeysStartWith("found_", e3Settings);
		HashSet<string> encounteredRelics = new(StringComparer.Ordinal);
		foreach (string key in foundKeys)
		{
			string cutKey = key;
			// Prefixes are stripped in a fixed order: found_, then mitenia_tallemex_, then
			// obnetix_. Both "found_mitenia_tallemex_wolf_fang" and "found_wolf_fang" become
			// "wolf_fang", and the set keeps one copy. Every found_ key counts, whatever value it
			// holds.
			if (cutKey.StartsWith("found_", StringComparison.Ordinal))
			{
				cutKey = cutKey[("found_".Length)..];
			}
			if (cutKey.StartsWith("mitenia_tallemex_", StringComparison.Ordinal))
			{
				cutKey = cutKey[("mitenia_tallemex_".Length)..];
			}
			if (cutKey.StartsWith("obnetix_", StringComparison.Ordinal))
			{
				cutKey = cutKey[("obnetix_".Length)..];
			}
			encounteredRelics.Add(cutKey);
		}
		ES3.Save("encounteredRelics", encounteredRelics, e3Settings);

		foreach (string key in foundKeys)
		{
			ES3.DeleteKey(key, e3Settings);
		}

		// Achievements
		List<string> achievements = GetKeysStartWith("achievement_ach_", e3Settings);
		Dictionary<string, AchievementInterpreter.AchievementDiskRepresentation.CompletionStatusEnum> statuses = new();
		foreach (string key in achievements)
		{
			string cutKey = key;
			if (cutKey.StartsWith("achievement_ach_", StringComparison.Ordinal))
			{
				cutKey = cutKey["achievement_ach_".Length..];
			}
			// Every achievement_ach_ key becomes CompletedAndClaimed under its name without the
			// prefix, whatever value it held.
			statuses[cutKey] = AchievementInterpreter.AchievementDiskRepresentation.CompletionStatusEnum.CompletedAndClaimed;
		}
		ES3.Save("achievement_completion_status", statuses, e3Settings);

		foreach (string key in achievements)
		{
			ES3.DeleteKey(key, e3Settings);
		}

		// Progress
		List<string> progress = GetKeysStartWith("progress_", e3Settings);
		HashSet<string> achievedProgress = new(StringComparer.Ordinal);
		// Membership depends on the key being present; the stored value is not read. Several old
		// names map to different new ones, such as progress_caustic_alloy to viscous_coating.
		if (progress.Contains("progress_perfect_balance"))
		{
			achievedProgress.Add("perfect_balance");
		}
		if (progress.Contains("progress_double_edged"))
		{
			achievedProgress.Add("double_edged");
		}
		if (progress.Contains("progress_weighted_pommel"))
		{
			achievedProgress.Add("weighted_pommel");
		}
		if (progress.Contains("progress_tethered_bolt"))
		{
			achievedProgress.Add("tethered_bolt");
		}
		if (progress.Contains("progress_pressurized_capsule"))
		{
			achievedProgress.Add("pressurized_capsule");
		}
		if (progress.Contains("progress_caustic_alloy"))
		{
			achievedProgress.Add("viscous_coating");
		}
		if (progress.Contains("progress_mana_mastery"))
		{
			achievedProgress.Add("mana_surge");
		}

		if (progress.Contains("progress_forceful_flourish"))
		{
			achievedProgress.Add("forceful_flourish");
		}
		if (progress.Contains("progress_ritual_of_blood"))
		{
			achievedProgress.Add("cutting_winds");
		}
		if (progress.Contains("progress_flawless_enunciation"))
		{
			achievedProgress.Add("flawless_enunciation");
		}
		if (progress.Contains("progress_lethal_precision"))
		{
			achievedProgress.Add("enchanted_ruby");
		}
		if (progress.Contains("progress_phantom_step"))
		{
			achievedProgress.Add("imbued_sapphire");
		}
		if (progress.Contains("progress_swift_stride"))
		{
			achievedProgress.Add("enchanted_sapphire");
		}
		if (progress.Contains("progress_cascading_power"))
		{
			achievedProgress.Add("imbued_topaz");
		}
		ES3.Save("achievedProgress", achievedProgress, e3Settings);

		// All progress_ keys are deleted, including those with no mapping above, such as the flags
		// written for saves at version 4 or below.
		foreach (string key in progress)
		{
			ES3.DeleteKey(key, e3Settings);
		}

		// Bestiary
		Bestiary.SetKillCount("abberrant_og_bat", Bestiary.GetKillCount("enemy_og_bat_abberrant"));
		Bestiary.SetKillCount("enemy_ns_poison_spitter", Bestiary.GetKillCount("enemy_bg_poison_spitter"));
		Bestiary.SetKillCount("boss_elder_skeleton", Bestiary.GetKillCount("boss_stone_skeleton"));
		Bestiary.SetKillCount("abberrant_og_plant_4x", Bestiary.GetKillCount("enemy_og_plant_4x_abberrant"));
		Bestiary.SetKillCount("abberrant_og_slime_bullet", Bestiary.GetKillCount("enemy_og_slime_bullet_abberrant"));
		Bestiary.SetKillCount("abberrant_fg_book", Bestiary.GetKillCount("enemy_fg_book_abberrant"));
		Bestiary.SetKillCount("abberrant_fg_slime_phase", Bestiary.GetKillCount("enemy_fg_slime_phase_abberrant"));
		Bestiary.SetKillCount("abberrant_fg_wisp", Bestiary.GetKillCount("enemy_fg_wisp_abberrant"));
		Bestiary.SetKillCount("abberrant_id_exploding_maggot", Bestiary.GetKillCount("enemy_id_maggot_abberrant"));
		Bestiary.SetKillCount("abberrant_id_slime_big", Bestiary.GetKillCount("enemy_id_slime_big_abberrant"));
		Bestiary.SetKillCount("boss_the_beast_stage3", Bestiary.GetKillCount("bc_beast_3"));
	}

	/// <summary>
	/// Writes only true and never clears the old flag. A missing old key reads as false and changes
	/// nothing.
	/// </summary>
	public static void CheckUnlock(string oldName, string newName, ES3Settings e3Settings)
	{
		if (ES3.Load(oldName, false, e3Settings))
		{
			ES3.Save(newName, true, e3Settings);
		}
	}

	/// <summary>
	/// Matches by ordinal prefix and skips null or empty keys. When ES3.GetKeys throws, the error
	/// is logged and an empty list is returned.
	/// </summary>
	public static List<string> GetKeysStartWith(string pattern, ES3Settings e3Settings)
	{
		List<string> result = new List<string>();
		try
		{
			String[] keys = ES3.GetKeys(e3Settings);
			if (keys != null)
			{
				// Filter and add matching keys using LINQ
				result.AddRange(keys.Where(key => !string.IsNullOrEmpty(key) &&
		key.StartsWith(pattern, StringComparison.Ordinal)));
			}
		}
		catch (Exception e)
		{
			ADVRLogger.LogError("GetFoundKeys failed: " + e.Message);
		}
		return result;
	}
}
