/*
 * Tracks the local player's health, stats, currency, room progress and death in a networked game,
 * and exposes them to modding scripts. Incoming damage goes through the DoHit overloads in order:
 * an evasion check, then the Mortality stat sets the damage, then onPlayerHit script listeners may
 * rewrite it, then ethereal hearts absorb what they can and networked health loses the rest.
 * Update runs on every peer and compares RealHealth with the last value it saw, which is how
 * health-change, hit and death events fire even when another peer wrote the health. Spawned must
 * run before any stat is used, because it creates the PlayerStat objects; Luck, ShopDiscount and
 * MoveSpeed exist only with state authority or without a runner. A 0.75-second poll of
 * CheckEnterRoom drives room music, first-visit events and the sealed-room enemy waves, and
 * ResetPlayerStats, the saved-run stat methods and the death routine frame each run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Bhaptics.SDK2;
using Fusion;
using Newtonsoft.Json;
using RootMotion;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using WattleScript.Interpreter;

/// <summary>
/// State marked [Networked] is replicated to every peer, while plain fields such as the stat
/// objects, room tracking and per-run statistics live only on the instance that sets them.
/// </summary>
public class PlayerLiving : LivingBase
{
	/// <summary>
	/// Loads the full and half heart sprites for one ethereal heart pickup type. The image path is
	/// the pickup's script path with ".lua" removed plus "_hp_full" or "_hp_half", so "items/x.lua"
	/// becomes "items/x_hp_full".
	/// </summary>
	[Serializable]
	public class EtherealHeartSprite
	{
		public ItemInterpreter.PickupDiskRepresentation type;

		public Sprite full;

		public Sprite half;

		public EtherealHeartSprite(ItemInterpreter.PickupDiskRepresentation type)
		{
			this.type = type;
			string text = type.GetFilePath().Replace(".lua", "");
			// The catch only covers exceptions. A missing image file returns null from
			// LoadSpriteIcon without throwing, so the sprite field is left null and only the
			// missing-file error is logged.
			try
			{
				full = LoadSpriteIcon(text + "_hp_full");
				half = LoadSpriteIcon(text + "_hp_half");
			}
			catch
			{
				Debug.LogError("Failed to load Ethereal Heart sprites for " + type.id);
			}
		}

		/// <summary>
		/// A .png is preferred over a .psd with the same base path. The result is null when neither
		/// file exists or when PsdTextureLoader cannot decode the bytes.
		/// </summary>
		private Sprite LoadSpriteIcon(string baseFilePath)
		{
			byte[] fileBytes = null;
			if (BetterStreamingAssets.FileExists(baseFilePath + ".png"))
			{
				fileBytes = BetterStreamingAssets.ReadAllBytes(baseFilePath + ".png");
			}
			else if (BetterStreamingAssets.FileExists(baseFilePath + ".psd"))
			{
				fileBytes = BetterStreamingAssets.ReadAllBytes(baseFilePath + ".psd");
			}
			if (fileBytes == null)
			{
				Debug.LogError("Could not find image file: " + baseFilePath + ".png or .psd");
				return null;
			}
			Texture2D tex = null;
			if (PsdTextureLoader.LoadImageAutoDetect(fileBytes, ref tex))
			{
				// Point filtering keeps neighbouring pixels from blending, and clamping stops the
				// edges from sampling the opposite side. The sprite pivot is the texture centre.
				tex.filterMode = FilterMode.Point;
				tex.wrapMode = TextureWrapMode.Clamp;
				return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
			}
			return null;
		}
	}

	/// <summary>
	/// Update only corrects the camera rig height while the state is WALKING.
	/// </summary>
	public enum PLAYER_STATE
	{
		WALKING,
		CLIMBING
	}

	public delegate void OnRevive(LivingBase l);

	public delegate void OnRoomEntered(RoomCreator.RoomFile _r);

	public delegate void OnRunEnded();

	/// <summary>
	/// One replicated heart slot, 264 bytes with an explicit layout: the pickup id starts at offset
	/// 0 and hp sits at offset 260. An empty pickupId marks a free slot, and hp counts halves, from
	/// 0 to 2.
	/// </summary>
	[StructLayout(LayoutKind.Explicit, Size = 264)]
	public struct EtherealHeart : INetworkStruct
	{
		[FieldOffset(0)]
		public NetworkString<_64> pickupId;

		[FieldOffset(260)]
		public short hp;

		/// <summary>
		/// Changes only this struct copy, so callers must write it back into the NetworkArray with
		/// Set. A loss floors hp at 0 and queues the heart type's onEtherealHeartHit script; a gain
		/// caps hp at 2. For example, hp 1 with difference -2 gives -1, which becomes 0, and the
		/// script receives (0, -2).
		/// </summary>
		public void OnHeartChanged(short difference, bool notifyModding = true)
		{
			hp += difference;
			if (difference < 0)
			{
				if (hp < 0)
				{
					hp = 0;
				}
				// A struct cannot run coroutines, so the script call is hosted on the local
				// player's living component.
				GameHandler.INSTANCE.playerLiving.StartCoroutine(UpdateParticleHearts(GetHeartType(), hp, difference));
			}
			else if (difference > 0 && hp > 2)
			{
				hp = 2;
			}
			if (notifyModding)
			{
				GameHandler.INSTANCE.InvokeModdingEvent(GameHandler.INSTANCE.e_onPlayerValueChanged, "etherealHealth");
			}
		}

		/// <summary>
		/// An empty id means the slot is free and gives null. Otherwise the pickup is looked up by
		/// id through the item interpreter.
		/// </summary>
		public ItemInterpreter.PickupDiskRepresentation GetHeartType()
		{
			if (pickupId.Value.Length == 0)
			{
				return null;
			}
			return GameHandler.INSTANCE.itemInterpreter.GetItemById(pickupId.Value);
		}

		/// <summary>
		/// Waiting one frame means the script runs after the caller has written the changed slot
		/// back with Set, so it sees the updated heart array.
		/// </summary>
		internal static IEnumerator UpdateParticleHearts(ItemInterpreter.PickupDiskRepresentation pHeart, short pHp, short pDiff)
		{
			yield return null;
			pHeart.Execute("onEtherealHeartHit", pHp, pDiff);
		}
	}

	/// <summary>
	/// A stat built from named groups of values. Its value is the sum of every addend in every
	/// group, multiplied by the product of each group's multipliers, then clamped to [minValue,
	/// maxValue]. Grouping by key lets one source add several entries and remove them all at once.
	/// Every change raises the modding value-changed event with statId, and then ValueChanged.
	/// </summary>
	public class PlayerStat
	{
		/// <summary>
		/// This is the key the constructor uses for the base value. ClearStatDictionary keeps only
		/// this key, matching it by the literal "defaultValue".
		/// </summary>
		public const string DEFAULT_VALUE_ID = "defaultValue";

		public const string ADDENDS_ID = "_addends";

		public const string MULTIPLIERS_ID = "_multipliers";

		public delegate void OnValueChanged(PlayerStat _stat);

		public string statId;

		public string statNameIngame;
		/// <summary>
		/// Resolved lazily when a stat popup is shown, so they can follow the current weapon combo.
		/// Either one may be null or may return null.
		/// </summary>
		public Func<Sprite> StatIconProvider;
		public Func<string> StatNameProvider;

		/// <summary>
		/// When true, NormalizeForPercentageStat multiplies by 100 if the caller asks for it.
		/// ShouldDisplayPercentage is only stored here.
		/// </summary>
		public bool IsPercentageStat { get; }
		public bool ShouldDisplayPercentage { get; }

		public event OnValueChanged ValueChanged;

		/// <summary>
		/// Chains to the other constructor first, so the default addend is registered before the
		/// bounds are set. This does not affect results, because clamping happens only when the
		/// value is read.
		/// </summary>
		public PlayerStat(string id, float defaultValue, float min, float max, bool isPercentageStat, bool displayPercentage = false)
			: this(id, defaultValue, isPercentageStat, displayPercentage)
		{
			maxValue = max;
			minValue = min;
		}

		public float maxValue = float.MaxValue;

		public float minValue = float.MinValue;

		public Dictionary<string, List<float>> statAddends = new Dictionary<string, List<float>>();

		public Dictionary<string, List<float>> statMultipliers = new Dictionary<string, List<float>>();

		/// <summary>
		/// A negative default registers no base entry, so the stat starts from nothing. A default
		/// of 0 still registers a "defaultValue" entry. Registering raises CallValueChangedEvents,
		/// so GameHandler.INSTANCE must already exist when a stat is built.
		/// </summary>
		public PlayerStat(string id, float defaultValue, bool isPercentageStat, bool displayPercentage = false)
		{
			IsPercentageStat = isPercentageStat;
			ShouldDisplayPercentage = displayPercentage;
			statId = id;
			if (defaultValue >= 0f)
			{
				RegisterAddend("defaultValue", defaultValue);
			}
		}

		/// <summary>
		/// Stores the live dictionaries by reference under statId, so later changes to the stat
		/// also show in the saved information until it is written out. An empty dictionary is not
		/// written.
		/// </summary>
		public void SavePlayerStatForSavedRun(RunSaveManager.SavedPlayerInformation savedPlayerInformation)
		{
			SaveStats(savedPlayerInformation.StatAddends, statAddends);
			SaveStats(savedPlayerInformation.StatMultipliers, statMultipliers);
		}

		private void SaveStats(Dictionary<string, Dictionary<string, List<float>>> savedStats, Dictionary<string, List<float>> stat)
		{
			if (stat.Count != 0)
			{
				savedStats[statId] = stat;
			}
		}

		/// <summary>
		/// Replaces both dictionaries with the saved ones, or with empty ones when none were saved.
		/// No change events are raised, so derived values such as luckNetworked keep their old
		/// value until RefreshLuckAndDiscountNetworkVars runs or a later change fires.
		/// </summary>
		public void LoadPlayerStatsFromSavedRun(RunSaveManager.SavedPlayerInformation savedPlayerInformation)
		{
			statAddends = savedPlayerInformation.StatAddends.GetValueOrDefault(statId, new Dictionary<string, List<float>>());
			statMultipliers = savedPlayerInformation.StatMultipliers.GetValueOrDefault(statId, new Dictionary<string, List<float>>());
		}

		public int GetRegisteredAddendCount(string id)
		{
			// A missing key gives 0.
			return statAddends.GetValueOrDefault(id)?.Count ?? 0;
		}

		public int GetRegisteredMultiplierCount(string id)
		{
			return statMultipliers.GetValueOrDefault(id)?.Count ?? 0;
		}

		/// <summary>
		/// Returns the earliest entry registered under the key. It falls back to defaultValue when
		/// the key is missing or its list was emptied by RemoveMultiplierAt or RemoveMultiplier.
		/// </summary>
		public float GetFirstMultiplierOrDefault(string id, float defaultValue)
		{
			if (!statMultipliers.TryGetValue(id, out var value) || value.Count == 0)
			{
				return defaultValue;
			}
			return value[0];
		}

		public float GetFirstAddendOrDefault(string id, float defaultValue)
		{
			if (!statAddends.TryGetValue(id, out var value) || value.Count == 0)
			{
				return defaultValue;
			}
			return value[0];
		}

		/// <summary>
		/// The modding event goes out before the C# event, and both fire even when the stored value
		/// did not change.
		/// </summary>
		private void CallValueChangedEvents()
		{
			GameHandler.INSTANCE.InvokeModdingEvent(GameHandler.INSTANCE.e_onPlayerValueChanged, statId);
			this.ValueChanged?.Invoke(this);
		}

		/// <summary>
		/// Removes every group except "defaultValue" from both dictionaries, including NG+ and
		/// scale entries, then raises one change event. Any multiplier stored under "defaultValue"
		/// survives as well.
		/// </summary>
		public virtual void ClearAllCustomAddendsAndMultipliers()
		{
			ClearStatDictionary(statAddends);
			ClearStatDictionary(statMultipliers);
			CallValueChangedEvents();
		}

		protected void ClearStatDictionary(Dictionary<string, List<float>> statDictionary)
		{
			// The keys are copied with ToList first, because removing from a dictionary while
			// enumerating its Keys would throw.
			foreach (string item in statDictionary.Keys.Where((string key) => key != "defaultValue").ToList())
			{
				statDictionary.Remove(item);
			}
		}

		/// <summary>
		/// In the base class this is an ordinary local addend. It is virtual so subclasses can
		/// change how group addends are applied.
		/// </summary>
		public virtual void RegisterGroupAddend(string key, float addend)
		{
			RegisterAddend(key, addend);
		}

		/// <summary>
		/// Appends to the key's list, so entries under one key stack. Registering "food_beet" 0.1
		/// twice gives 0.2 until ClearAddend removes both. The popup, if requested, comes after the
		/// change events.
		/// </summary>
		public void RegisterAddend(string key, float addend, bool showPopup = false)
		{
			if (statAddends.ContainsKey(key))
			{
				statAddends[key].Add(addend);
			}
			else
			{
				statAddends.Add(key, new List<float> { addend });
			}
			CallValueChangedEvents();
			if (showPopup)
			{
				TryShowPopup(addend, isMultiplier: false);
			}
		}

		/// <summary>
		/// A missing key or an index past the end of the list is ignored, and then no event fires.
		/// </summary>
		public virtual void RemoveAddendAt(string key, int index)
		{
			if (statAddends.ContainsKey(key) && statAddends[key].Count > index)
			{
				statAddends[key].RemoveAt(index);
				CallValueChangedEvents();
			}
		}

		public virtual void RemoveMultiplierAt(string key, int index)
		{
			if (statMultipliers.ContainsKey(key) && statMultipliers[key].Count > index)
			{
				statMultipliers[key].RemoveAt(index);
				CallValueChangedEvents();
			}
		}

		/// <summary>
		/// Removes only the first entry that exactly equals the float. A value that differs in the
		/// last bits is not found, and nothing happens.
		/// </summary>
		public virtual void RemoveAddend(string key, float addend)
		{
			if (statAddends.ContainsKey(key) && statAddends[key].Contains(addend))
			{
				statAddends[key].Remove(addend);
				CallValueChangedEvents();
			}
		}

		public virtual void RemoveMultiplier(string key, float multiplier)
		{
			if (statMultipliers.ContainsKey(key) && statMultipliers[key].Contains(multiplier))
			{
				statMultipliers[key].Remove(multiplier);
				CallValueChangedEvents();
			}
		}

		/// <summary>
		/// Replaces every entry under the key with a single value, unlike RegisterAddend, which
		/// appends. This suits values that are set rather than stacked, such as the NG+ level.
		/// </summary>
		public virtual void ChangeAddend(string key, float addend)
		{
			if (statAddends.ContainsKey(key))
			{
				statAddends[key] = new List<float> { addend };
			}
			else
			{
				statAddends.Add(key, new List<float> { addend });
			}
			CallValueChangedEvents();
		}

		/// <summary>
		/// Replaces every multiplier under the key with a single value, so repeated calls do not
		/// compound. ScaleTo uses this for "scale".
		/// </summary>
		public virtual void ChangeMultiplier(string key, float multiplier)
		{
			if (statMultipliers.ContainsKey(key))
			{
				statMultipliers[key] = new List<float> { multiplier };
			}
			else
			{
				statMultipliers.Add(key, new List<float> { multiplier });
			}
			CallValueChangedEvents();
		}

		/// <summary>
		/// Drops the whole key and raises the change events even when the key was absent.
		/// </summary>
		public virtual void ClearAddend(string key)
		{
			statAddends.Remove(key);
			CallValueChangedEvents();
		}

		public virtual void ClearMultiplier(string key)
		{
			statMultipliers.Remove(key);
			CallValueChangedEvents();
		}

		/// <summary>
		/// Entries under one key multiply together. For example, 1.5 and 2 under "x" give a factor
		/// of 3 in GetValueFloat.
		/// </summary>
		public virtual void RegisterMultiplier(string key, float multiplier, bool showPopup = false)
		{
			if (statMultipliers.ContainsKey(key))
			{
				statMultipliers[key].Add(multiplier);
			}
			else
			{
				statMultipliers.Add(key, new List<float> { multiplier });
			}
			CallValueChangedEvents();
			if (showPopup)
			{
				TryShowPopup(multiplier, isMultiplier: true);
			}
		}

		/// <summary>
		/// UI errors are logged as a warning and not rethrown, so a popup failure cannot escape
		/// from a register call after the stat has already changed.
		/// </summary>
		private void TryShowPopup(float amount, bool isMultiplier)
		{
			try
			{
				GameHandler gameHandler = GameHandler.INSTANCE;
				if (gameHandler == null)
				{
					return;
				}
				gameHandler.ShowStatPopupForPlayerStat(this, amount, isMultiplier);
			}
			catch (Exception exception)
			{
				Debug.LogWarning($"Suppressed exception while showing popup for stat '{statId}': {exception}");
			}
		}

		/// <summary>
		/// Uses the same key in both dictionaries, so ClearAddend and ClearMultiplier with that key
		/// undo each half separately. This raises two sets of events and up to two popups.
		/// </summary>
		public virtual void RegisterAddMult(string key, float value, float multiplier, bool showPopup = false)
		{
			RegisterAddend(key, value, showPopup);
			RegisterMultiplier(key, multiplier, showPopup);
		}

		/// <summary>
		/// Sums the networked values of every player, but only for the ids "luck" and
		/// "shopDiscount"; any other id sums to 0 before clamping. For example, luck of 0.6 and 0.7
		/// gives 1.3, which Luck's range clamps to 1.
		/// </summary>
		public virtual float GetGroupValueFloat(bool normalizeForPercentageStat = false)
		{
			float groupSum = 0f;
			foreach (NetworkHandler.SpawnedPlayerInfo allPlayer in GameHandler.INSTANCE.GetAllPlayers())
			{
				switch (statId)
				{
				case "luck":
					groupSum += allPlayer.playerLiving.luckNetworked;
					break;
				case "shopDiscount":
					groupSum += allPlayer.playerLiving.shopDiscountNetworked;
					break;
				}
			}
			float result = Mathf.Clamp(groupSum, minValue, maxValue);
			return NormalizeForPercentageStat(normalizeForPercentageStat, result);
		}

		/// <summary>
		/// All addends are summed first, then each multiplier group's product scales the whole
		/// total, so the order of the groups does not matter. For example, a default of 6,
		/// "food_pear" of +1 and a "scale" of 0.5 give (6+1)×0.5 = 3.5, then the result is clamped.
		/// Keys in ignoredIdentifiers are skipped in both passes.
		/// </summary>
		public virtual float GetValueFloat(bool normalizeForPercentageStat = false, params string[] ignoredIdentifiers)
		{
			float total = 0f;
			foreach (KeyValuePair<string, List<float>> statAddend in statAddends)
			{
				string key = statAddend.Key;
				List<float> value = statAddend.Value;
				if (!ignoredIdentifiers.Contains(key))
				{
					foreach (float item in value)
					{
						total += item;
					}
				}
			}
			foreach (KeyValuePair<string, List<float>> statMultiplier in statMultipliers)
			{
				string key2 = statMultiplier.Key;
				List<float> value2 = statMultiplier.Value;
				if (ignoredIdentifiers.Contains(key2))
				{
					continue;
				}
				float keyMultiplier = 1f;
				foreach (float factor in value2)
				{
					keyMultiplier *= factor;
				}
				total *= keyMultiplier;
			}
			total = ClampValue(total);
			return NormalizeForPercentageStat(normalizeForPercentageStat, total);
		}

		/// <summary>
		/// For example, 0.05 becomes 5 when both flags are true. Otherwise the value passes through
		/// unchanged.
		/// </summary>
		protected float NormalizeForPercentageStat(bool normalizeForPercentageStat, float result)
		{
			if (normalizeForPercentageStat && IsPercentageStat)
			{
				result *= 100f;
			}
			return result;
		}

		public short GetValueShort()
		{
			return ValueToShort(GetValueFloat());
		}

		public float ClampValue(float value)
		{
			return Mathf.Clamp(value, minValue, maxValue);
		}

		/// <summary>
		/// Mathf.RoundToInt rounds halves to the even integer, so 2.5 becomes 2 and 3.5 becomes 4,
		/// before the value is narrowed to short.
		/// </summary>
		public static short ValueToShort(float value)
		{
			return (short)Mathf.RoundToInt(value);
		}
	}

	/// <summary>
	/// Evasion with diminishing returns: each addend group is fed through IncreaseEvasionByRule in
	/// turn, and multipliers are ignored completely.
	/// </summary>
	public class PlayerStatEvasion : PlayerStat
	{
		public const float MAXIMUM_EVASION_VALUE = 0.95f;

		public PlayerStatEvasion(string id, float defaultValue, float minValue, float maxValue)
			: base(id, defaultValue, minValue, maxValue, isPercentageStat: true, displayPercentage: true)
		{
		}

		/// <summary>
		/// Walks the size of the increase in 0.01 steps, and scales each step by the band the
		/// running total is in. Below 0.6 a step counts in full, from 0.6 it counts 75%, from 0.7
		/// 30%, from 0.8 10%, from 0.9 5%, and at 0.95 or above it adds nothing. From 0.55, +0.1
		/// gives about 0.55 + 0.05 + 0.05×0.75 ≈ 0.6375. Negative increases walk down with the same
		/// band factors.
		/// </summary>
		private static float IncreaseEvasionByRule(float currentEvasion, float increase)
		{
			float totalChange = 0f;
			float sign = (float.IsNegative(increase) ? (-1f) : 1f);
			// The 0.001 tolerance absorbs float drift, so +0.1 takes exactly ten steps and not
			// eleven. Amounts that are not whole steps round up, so +0.015 takes two steps and
			// gives 0.02, and amounts under 0.001 take no steps at all.
			for (float walked = 0f; walked < Mathf.Abs(increase) - 0.001f; walked += 0.01f)
			{
				float runningTotal = currentEvasion + totalChange;
				float step = 0.01f * sign;
				if (runningTotal < 0.9f)
				{
					if (runningTotal < 0.7f)
					{
						if (runningTotal < 0.6f)
						{
							totalChange += step;
						}
						else
						{
							totalChange += step * 0.75f;
						}
					}
					else if (runningTotal < 0.8f)
					{
						totalChange += step * 0.3f;
					}
					else
					{
						totalChange += step * 0.1f;
					}
				}
				else if (runningTotal < MAXIMUM_EVASION_VALUE)
				{
					totalChange += step * 0.05f;
				}
			}
			return currentEvasion + totalChange;
		}

		/// <summary>
		/// Starts from 0 and applies each group's sum one after another, in the dictionary's
		/// enumeration order. Because the bands depend on the running total, the order of the
		/// groups can change the result, and the base default counts as one group like any other.
		/// </summary>
		public override float GetValueFloat(bool normalizeForPercentageStat = false, params string[] ignoredIdentifiers)
		{
			float evasion = 0f;
			foreach (KeyValuePair<string, List<float>> statAddend in statAddends)
			{
				string key = statAddend.Key;
				List<float> value = statAddend.Value;
				if (!ignoredIdentifiers.Contains(key))
				{
					float keySum = 0f;
					foreach (float item in value)
					{
						keySum += item;
					}
					evasion = IncreaseEvasionByRule(evasion, keySum);
				}
			}
			evasion = ClampValue(evasion);
			return NormalizeForPercentageStat(normalizeForPercentageStat, evasion);
		}
	}

	/// <summary>
	/// How much damage the player takes per hit. DoHit replaces the incoming amount with this
	/// stat's value, which starts at 1 and is clamped to the range given in Spawned.
	/// </summary>
	public class PlayerStatMortality : PlayerStat
	{
		public const short ASSUMED_DAMAGE = 1;

		public PlayerStatMortality(string id, float min, float max)
			: base(id, 1f, min, max, isPercentageStat: false)
		{
		}
	}

	/// <summary>
	/// Passed as ignoredIdentifiers for DONT_SCALE_NEWGAME_PLUS hits, so the addend that
	/// newGamePlusLevel writes under the same key is left out.
	/// </summary>
	private static readonly string[] _ignoreNewGamePlusStat = new string[] { "new_game_plus_level" };

	public const string NEW_GAME_PLUS_STAT_IDENTIFIER = "new_game_plus_level";

	/// <summary>
	/// ResetPlayerStats sets this back to 0.05 for every run.
	/// </summary>
	private float _probabilityForChampionEnemy = 0.05f;

	/// <summary>
	/// The shader property id is looked up once and reused by the proxy hit flash.
	/// </summary>
	private static readonly int _emissionColor = Shader.PropertyToID("_EmissionColor");

	/// <summary>
	/// Save keys whose stored counts each give 4 insight in GetWeaponPartsInsight.
	/// </summary>
	private static readonly string[] _insightRelevantWeaponParts = new string[3] { "story_crossbow_pickup_count", "story_tome_pickup_count", "story_flail_pickup_count" };

	[Header("Player Config")]
	public PlayerHitEffect playerHitEffect;

	public GameObject gameOverUI;

	[NonSerialized]
	public PlayerController playerController;

	public DUNGEON_FLOOR startFloor = DUNGEON_FLOOR.OVERGROWN_GATEHOUSE;

	[Header("Player Infos")]
	public ClimbingWallHelper climbWallHelper;

	public ClimbingFadeHelper fadeHelper;

	[NonSerialized]
	public PLAYER_STATE playerState;

	/// <summary>
	/// When the networked value changes, the modding value-changed event fires with "currentCash".
	/// </summary>
	[Networked, OnChangedRender(nameof(OnCurrentCashChanged))]
	public int CurrentCash { get; set; }

	/// <summary>
	/// When the networked value changes, the modding value-changed event fires with "currentKeys".
	/// </summary>
	[Networked, OnChangedRender(nameof(OnCurrentKeysChanged))]
	public int CurrentKeys { get; set; }

	public string CauseOfDeath { get; set; } = "unknown";

	/// <summary>
	/// These per-run statistics are emptied in ResetPlayerStats.
	/// </summary>
	[NonSerialized]
	[Header("Runtime Stats")]
	public HashSet<ItemInterpreter.PickupDiskRepresentation> statsNewRelicsFoundThisRun = new HashSet<ItemInterpreter.PickupDiskRepresentation>();

	[NonSerialized]
	public HashSet<AchievementInterpreter.AchievementDiskRepresentation> statsMilestonesUnlockedThisRun = new HashSet<AchievementInterpreter.AchievementDiskRepresentation>();

	[NonSerialized]
	public HashSet<JournalInterpreter.JournalPage> statsJournalPagesCollectedThisRun = new HashSet<JournalInterpreter.JournalPage>();

	[NonSerialized]
	public HashSet<string> statsNewBestiaryEntriesThisRun = new HashSet<string>();

	[NonSerialized]
	public HashSet<string> statsNewPOIsFoundThisRun = new HashSet<string>();

	[NonSerialized]
	public Dictionary<string, int> statsEnemiesKilledThisRun = new Dictionary<string, int>();

	[NonSerialized]
	public List<string> statsNewWeaponPartsFoundThisRun = new List<string>();

	[NonSerialized]
	public Dictionary<int, int> statsBeastBloodCollectedThisRun = new Dictionary<int, int>();

	public int currentKills = 0;

	public PlayerStat PrimaryDamage;

	public PlayerStat PrimaryCritChance;

	public PlayerStat SecondaryDamage;

	public PlayerStat SecondaryCritChance;

	public PlayerStat CritDamage;

	public PlayerStatEvasion EvasionChance;

	public PlayerStat ShopDiscount;

	public PlayerStatMortality Mortality;

	public PlayerStat MoveSpeed;

	public PlayerStat Luck;

	/// <summary>
	/// Must match the number of entries built into NetworkedStats in Spawned.
	/// </summary>
	public const int NETWORKED_STATS_LENGTH = 7;

	[NonSerialized]
	public bool inMenu;

	public float duplicateEnemyMultiplier;

	public float runPlayTime;

	/// <summary>
	/// Arbitrary values keyed by string for the current run. They are read and written through the
	/// typed Store and Load helpers and cleared at run reset.
	/// </summary>
	private Dictionary<string, object> _savedRunValues = new Dictionary<string, object>();

	private bool _noclip;

	/// <summary>
	/// Luck_ValueChanged and ShopDiscount_ValueChanged copy the authority's local stat values here,
	/// so GetGroupValueFloat can read every player's value.
	/// </summary>
	[Networked]
	public float shopDiscountNetworked { get; set; }

	[Networked]
	public float luckNetworked { get; set; }

	[HideInInspector]
	public bool isFlying = false;

	public CharacterController characterController;

	public CapsuleCollider livingTrigger;

	public CapsuleCollider livingParticleCollide;

	[Networked]
	public byte FoundCrystalsThisRun { get; set; }

	/// <summary>
	/// Summed over living players only, in GetSumOfAllPlayersFreeStoreItems.
	/// </summary>
	[Networked]
	public int networkedFreeStoreItems { get; set; }

	/// <summary>
	/// Twenty fixed heart slots. New health fills free or matching slots from index 0, and damage
	/// drains slots from the last index backward.
	/// </summary>
	[Networked, Capacity(20)]
	private NetworkArray<EtherealHeart> _etherealHearts { get; }

	[Header("Sound Settings")]
	[Sound]
	public string soundHeartbeat;

	[Sound]
	public string soundStoneStep;

	[Sound]
	public string soundWoodStep;

	[Sound]
	public string soundGrassStep;

	public PhysicsMaterial stepStoneMaterial;

	public PhysicsMaterial stepWoodMaterial;

	public PhysicsMaterial stepGrassMaterial;

	public PhysicsMaterial stepSnowMaterial;

	[Range(0f, 1f)]
	public float stepVolume;

	public float stepSoundDistance;

	/// <summary>
	/// Captured in Spawned so ResetPlayerStats can restore hitCooldown after effects change it.
	/// </summary>
	private float _defaultHitCooldown;

	private int _newGamePlusLevel;

	[NonSerialized]
	public int statsNewGrandLibraryCoinsDonatedThisRun;

	[NonSerialized]
	public int deathsThisRun;

	public bool inHardMode;

	public float timeOfRunStart;

	[NonSerialized]
	public PlayerRPCHelper playerRPCHelper;

	private bool _hasThrowingKnife;

	private bool _currentlyPressingTrigger;

	/// <summary>
	/// Counts down while health is low and plays a heartbeat each time it drops below zero.
	/// </summary>
	private float _heartbeatCounter = 0f;
	/// <summary>
	/// Positions with the height removed, so step sounds depend on horizontal distance only.
	/// </summary>
	private Vector3 _currentStepSoundPos;
	private Vector3 _lastStepSoundPos;

	private bool _daggerInLeftHand = false;

	/// <summary>
	/// The number of sealed-room spawns requested but not yet alive. The spawn callback lowers it,
	/// and together with _enemiesLeftInRoom it decides when the event is finished.
	/// </summary>
	private int _expectedSpawnedEnemiesInRoom;

	private readonly List<LivingBase> _enemiesLeftInRoom = new List<LivingBase>();

	private EnemySpawnPosition[] _trackedSpawnPositions;

	[NonSerialized]
	public RoomCreator.RoomFile roomWherePlayerIs;

	/// <summary>
	/// While true, CheckEnterRoom does nothing. The master client clears it when the last tracked
	/// enemy dies or the 60-second fallback fires.
	/// </summary>
	[Networked]
	public NetworkBool SealedRoomStarted { get; set; }

	private bool _inShop;

	private bool _inBoss;

	public event OnRevive Revived;

	/// <summary>
	/// Base health plus every ethereal slot. Death checks and the low-health heartbeat use this
	/// sum.
	/// </summary>
	public short RealHealth => (short)(Health + EtherealHealth);

	private void OnCurrentCashChanged()
	{
		GI.InvokeModdingEvent(GI.e_onPlayerValueChanged, "currentCash");
	}

	/// <summary>
	/// Adds CurrentCash across all players, dead or alive.
	/// </summary>
	public int SharedCashPool => GI.GetAllPlayers().Sum((NetworkHandler.SpawnedPlayerInfo x) => x.playerLiving.CurrentCash);

	private void OnCurrentKeysChanged()
	{
		GI.InvokeModdingEvent(GI.e_onPlayerValueChanged, "currentKeys");
	}

	public int SharedKeyPool => GI.GetAllPlayers().Sum((NetworkHandler.SpawnedPlayerInfo x) => x.playerLiving.CurrentKeys);

	public PlayerStat[] NetworkedStats { get; private set; }

	/// <summary>
	/// Counts only living players, unlike the cash and key pools.
	/// </summary>
	public int GetSumOfAllPlayersFreeStoreItems()
	{
		return GI.GetAllAlivePlayers().Sum((NetworkHandler.SpawnedPlayerInfo x) => x.playerLiving.networkedFreeStoreItems);
	}

	/// <summary>
	/// Also writes the Mortality addend under the NG+ key. Levels 0 to 2 add the level itself, so
	/// level 2 gives 1+2 = 3 damage per hit; level 3 and above add 999, which Mortality clamps to
	/// its 999 maximum. Mortality must already exist, so Spawned must have run.
	/// </summary>
	public int newGamePlusLevel
	{
		get
		{
			return _newGamePlusLevel;
		}
		set
		{
			_newGamePlusLevel = value;
			int value2 = value;
			if (value >= 3)
			{
				value2 = 999;
			}
			Mortality.ChangeAddend("new_game_plus_level", value2);
		}
	}

	public event OnRoomEntered RoomEntered;

	public event OnRunEnded RunEnded;

	/// <summary>
	/// Reads and writes the persistent save file on every access, so this value lasts across runs
	/// and is not reset per run.
	/// </summary>
	public int BeastBlood
	{
		get
		{
			return ES3.Load("player_beast_blood", 0, GameHandler.INSTANCE.e3Settings);
		}
		set
		{
			ES3.Save("player_beast_blood", value, GameHandler.INSTANCE.e3Settings);
		}
	}

	public int AugmentCrystals
	{
		get
		{
			// A player with no saved value starts with 2 augment crystals.
			return ES3.Load("augment_crystals", 2, GameHandler.INSTANCE.e3Settings);
		}
		set
		{
			ES3.Save("augment_crystals", value, GameHandler.INSTANCE.e3Settings);
		}
	}

	public int GrandLibraryCoins
	{
		get
		{
			return ES3.Load("grand_library_coins", 0, GameHandler.INSTANCE.e3Settings);
		}
		set
		{
			ES3.Save("grand_library_coins", value, GameHandler.INSTANCE.e3Settings);
		}
	}

	/// <summary>
	/// Recomputed from save data on every read. Unlocked journal pages give 4 each, found items
	/// give their tier, killed enemies give insightOnFind, found POIs give 7 each, plus weapon
	/// parts, insight achievements and completed challenges, minus the price of every bought
	/// "acolyte" progress. For example, 3 pages and 1 POI alone give 12+7 = 19.
	/// </summary>
	public int Insight
	{
		get
		{
			int insightPerPage = 4;
			int insightPerPoi = 7;
			int pageInsight = GI.journalInterpreter.journalPagesOnDisk.Count((JournalInterpreter.JournalPage x) => x.Unlocked) * insightPerPage;
			int itemInsight = GI.itemInterpreter.pickupsOnDisk.Where((ItemInterpreter.PickupDiskRepresentation x) => x.HasFoundItem()).Sum((ItemInterpreter.PickupDiskRepresentation x) => x.tier);
			int enemyInsight = GI.enemyRegistry.enemyRegistryEntries.Where((EnemyRegistry.EnemyRegistryEntry x) => Bestiary.GetKillCount(x.registryId) > 0).Sum((EnemyRegistry.EnemyRegistryEntry x) => x.insightOnFind);
			int poiInsight = GI.poiInterpreter.poisOnDisk.Count((POIInterpreter.POIDiskRepresentation x) => x.HasFound) * insightPerPoi;
			int weaponPartsInsight = GetWeaponPartsInsight();
			int achievementInsight = GI.achievementInterpreter.achievementsOnDisk.Where((AchievementInterpreter.AchievementDiskRepresentation x) => x.GetRewardType() == AchievementInterpreter.AchievementDiskRepresentation.RewardType.Insight && x.IsCompleted()).Sum((AchievementInterpreter.AchievementDiskRepresentation x) => x.GetRewardAmount());
			int challengeInsight = GI.challengeInterpreter.challengesOnDisk.Where((ChallengeInterpreter.ChallengeDiskRepresentation x) => x.Completed).Sum((ChallengeInterpreter.ChallengeDiskRepresentation x) => x.insightReward);
			int spentInsight = GI.progressHandler.GetProgressesByNpc("acolyte").Where((ProgressHandler.ProgressDiskRepresentation x) => x.IsBought()).Sum((ProgressHandler.ProgressDiskRepresentation x) => x.price);
			return pageInsight + itemInsight + enemyInsight + poiInsight + weaponPartsInsight + achievementInsight + challengeInsight - spentInsight;
		}
	}

	/// <summary>
	/// Each stored count is worth 4, so counts of 1, 2 and 0 give 12.
	/// </summary>
	private static int GetWeaponPartsInsight()
	{
		int insight = 0;
		string[] weaponPartKeys = _insightRelevantWeaponParts;
		foreach (string key in weaponPartKeys)
		{
			insight += ES3.Load(key, 0, GameHandler.INSTANCE.e3Settings) * 4;
		}
		return insight;
	}

	public int TotalDeaths => ES3.Load("player_amount_deaths", 0, GameHandler.INSTANCE.e3Settings);

	/// <summary>
	/// There is no separate run counter; the total is derived from saved deaths plus saved wins.
	/// </summary>
	public int TotalRuns => TotalDeaths + TotalWins;

	public int TotalWins => ES3.Load("player_amount_wins", 0, GameHandler.INSTANCE.e3Settings);

	public int GetMeleeDamageWithPickupModifiers()
	{
		return GetDamageWithPickupModifiersFor(WeaponBase.WEAPON_TYPE.MELEE);
	}

	public int GetRangedDamageWithPickupModifiers()
	{
		return GetDamageWithPickupModifiersFor(WeaponBase.WEAPON_TYPE.RANGED);
	}

	/// <summary>
	/// The primary weapon is checked first, so when both weapons have the requested type the
	/// primary damage is returned. It returns 0 when neither weapon matches.
	/// </summary>
	private int GetDamageWithPickupModifiersFor(WeaponBase.WEAPON_TYPE type)
	{
		Inventory inventory = GameHandler.INSTANCE.inventory;
		if ((bool)inventory.currentPrimaryWeapon && inventory.currentPrimaryWeapon.weaponType == type)
		{
			return GetPrimaryDamageWithPickupModifiers();
		}
		if ((bool)inventory.currentSecondaryWeapon && inventory.currentSecondaryWeapon.weaponType == type)
		{
			return GetSecondaryDamageWithPickupModifiers();
		}
		return 0;
	}

	/// <summary>
	/// Previews weapon damage by running the same script chain as a hit, with no target entity and
	/// a zero position. The chain starts from the stat value, then the slot-specific listeners run,
	/// then onWeaponHitEntity, then the melee or ranged listeners. Each listener receives the
	/// current damage in args and must return a number, which replaces it, before the final result
	/// is rounded to short.
	/// </summary>
	private short GetWeaponDamageWithPickupModifiers(PlayerStat weaponStat, WeaponBase relevantWeapon, string weaponEvent, List<GenericRepresentation> weaponEventListeners)
	{
		float baseDamage = weaponStat.GetValueFloat();
		ItemInterpreter.HitInfos args = new ItemInterpreter.HitInfos
		{
			entity = null,
			hitPosition = Vector3.zero,
			damage = baseDamage,
			usedWeapon = relevantWeapon
		};
		int count = weaponEventListeners.Count;
		// The loop stops at the smaller of the count at the start and the current count. Listeners
		// added during the chain do not run this time, and removals cannot push the index past the
		// end.
		for (int i = 0; i < count && i < weaponEventListeners.Count; i++)
		{
			args.damage = (float)weaponEventListeners[i].Execute(weaponEvent, args).CastToNumber().Value;
		}
		int count2 = GI.e_onWeaponHitEntity.Count;
		for (int j = 0; j < count2 && j < GI.e_onWeaponHitEntity.Count; j++)
		{
			args.damage = (float)GI.e_onWeaponHitEntity[j].Execute("onWeaponHitEntity", args).CastToNumber().Value;
		}
		if (relevantWeapon != null)
		{
			string funcName;
			List<GenericRepresentation> typeEventListeners;
			if (relevantWeapon.weaponType == WeaponBase.WEAPON_TYPE.MELEE)
			{
				funcName = "onMeleeHitEntity";
				typeEventListeners = GI.e_onMeleeHitEntity;
			}
			else
			{
				funcName = "onRangedHitEntity";
				typeEventListeners = GI.e_onRangedHitEntity;
			}
			int count3 = typeEventListeners.Count;
			for (int k = 0; k < count3 && k < typeEventListeners.Count; k++)
			{
				args.damage = (float)typeEventListeners[k].Execute(funcName, args).CastToNumber().Value;
			}
		}
		return PlayerStat.ValueToShort(args.damage);
	}

	public short GetPrimaryDamageWithPickupModifiers()
	{
		// Pairs the primary stat with the primary weapon slot and its event listeners.
		return GetWeaponDamageWithPickupModifiers(PrimaryDamage, GI.inventory.currentPrimaryWeapon, "onPrimaryHitEntity", GI.e_onPrimaryHitEntity);
	}

	public short GetSecondaryDamageWithPickupModifiers()
	{
		return GetWeaponDamageWithPickupModifiers(SecondaryDamage, GI.inventory.currentSecondaryWeapon, "onSecondaryHitEntity", GI.e_onSecondaryHitEntity);
	}

	/// <summary>
	/// Breaks Mortality down by source. Each onPlayerHit listener runs on the running value, with a
	/// null source, BASE_DEFAULT, a zero position and a final flag of true, and its change is
	/// recorded. Casting to short truncates, so a listener returning 2.9 counts as 2. For example,
	/// a base of 1 and a listener returning 2 gives the entry (id, 1).
	/// </summary>
	public List<(string, float)> GetMortalityWithPickupModifiersAsList()
	{
		short mortality = Mortality.GetValueShort();
		short previousMortality = mortality;
		List<(string, float)> returnList = new List<(string, float)>();
		// Pickups, potions and progress entries are listed by their id. Any other script source is
		// listed by its file path.
		void AddToList(GenericRepresentation lGenRep, float value)
		{
			if (lGenRep is ItemInterpreter.PickupDiskRepresentation pickupDiskRepresentation)
			{
				returnList.Add((pickupDiskRepresentation.id, value));
			}
			else if (lGenRep is PotionInterpreter.PotionDiskRepresentation potionDiskRepresentation)
			{
				returnList.Add((potionDiskRepresentation.id, value));
			}
			else if (lGenRep is ProgressHandler.ProgressDiskRepresentation progressDiskRepresentation)
			{
				returnList.Add((progressDiskRepresentation.id, value));
			}
			else
			{
				returnList.Add((lGenRep.GetFilePath(), value));
			}
		}
		int count = GI.e_onPlayerHit.Count;
		for (int i = 0; i < count && i < GI.e_onPlayerHit.Count; i++)
		{
			GenericRepresentation genericRepresentation = GI.e_onPlayerHit[i];
			mortality = (short)genericRepresentation.Execute("onPlayerHit", mortality, null, DamageType.BASE_DEFAULT, Vector3.zero, true).CastToNumber().Value;
			short value2 = (short)(mortality - previousMortality);
			previousMortality = mortality;
			AddToList(genericRepresentation, value2);
		}
		return returnList;
	}

	/// <summary>
	/// Follows the same listener order as GetSecondaryDamageWithPickupModifiers but records each
	/// listener's change. The changes add up to the unrounded final damage minus the base. For
	/// example, a base of 3, a listener adding 2, then a generic listener doubling gives the
	/// entries +2 and +5.
	/// </summary>
	public List<(string, float)> GetSecondaryDamageWithPickupModifiersAsList()
	{
		float baseDamage = SecondaryDamage.GetValueFloat();
		ItemInterpreter.HitInfos hitInfos = new ItemInterpreter.HitInfos
		{
			entity = null,
			hitPosition = Vector3.zero,
			damage = baseDamage,
			usedWeapon = GameHandler.INSTANCE.inventory.currentSecondaryWeapon
		};
		float previousDamage = baseDamage;
		List<(string, float)> returnList = new List<(string, float)>();
		void AddToList(GenericRepresentation lGenRep, float lValue)
		{
			if (lGenRep is ItemInterpreter.PickupDiskRepresentation pickupDiskRepresentation)
			{
				returnList.Add((pickupDiskRepresentation.id, lValue));
			}
			else if (lGenRep is PotionInterpreter.PotionDiskRepresentation potionDiskRepresentation)
			{
				returnList.Add((potionDiskRepresentation.id, lValue));
			}
			else if (lGenRep is ProgressHandler.ProgressDiskRepresentation progressDiskRepresentation)
			{
				returnList.Add((progressDiskRepresentation.id, lValue));
			}
			else
			{
				returnList.Add((lGenRep.GetFilePath(), lValue));
			}
		}
		int count = GameHandler.INSTANCE.e_onSecondaryHitEntity.Count;
		for (int i = 0; i < count && i < GameHandler.INSTANCE.e_onSecondaryHitEntity.Count; i++)
		{
			GenericRepresentation genericRepresentation = GameHandler.INSTANCE.e_onSecondaryHitEntity[i];
			hitInfos.damage = (float)genericRepresentation.Execute("onSecondaryHitEntity", hitInfos).CastToNumber().Value;
			float damageChange = hitInfos.damage - previousDamage;
			previousDamage = hitInfos.damage;
			AddToList(genericRepresentation, damageChange);
		}
		int count2 = GI.e_onWeaponHitEntity.Count;
		for (int j = 0; j < count2 && j < GI.e_onWeaponHitEntity.Count; j++)
		{
			GenericRepresentation genericRepresentation2 = GI.e_onWeaponHitEntity[j];
			hitInfos.damage = (float)genericRepresentation2.Execute("onWeaponHitEntity", hitInfos).CastToNumber().Value;
			float damageChange = hitInfos.damage - previousDamage;
			previousDamage = hitInfos.damage;
			AddToList(genericRepresentation2, damageChange);
		}
		if (GI.inventory.currentSecondaryWeapon != null)
		{
			if (GI.inventory.currentSecondaryWeapon.weaponType == WeaponBase.WEAPON_TYPE.MELEE)
			{
				int count3 = GI.e_onMeleeHitEntity.Count;
				for (int k = 0; k < count3 && k < GI.e_onMeleeHitEntity.Count; k++)
				{
					GenericRepresentation genericRepresentation3 = GI.e_onMeleeHitEntity[k];
					hitInfos.damage = (float)genericRepresentation3.Execute("onMeleeHitEntity", hitInfos).CastToNumber().Value;
					float damageChange = hitInfos.damage - previousDamage;
					previousDamage = hitInfos.damage;
					AddToList(genericRepresentation3, damageChange);
				}
			}
			else
			{
				int count4 = GI.e_onRangedHitEntity.Count;
				for (int l = 0; l < count4 && l < GI.e_onRangedHitEntity.Count; l++)
				{
					GenericRepresentation genericRepresentation4 = GI.e_onRangedHitEntity[l];
					hitInfos.damage = (float)genericRepresentation4.Execute("onRangedHitEntity", hitInfos).CastToNumber().Value;
					float damageChange = hitInfos.damage - previousDamage;
					previousDamage = hitInfos.damage;
					AddToList(genericRepresentation4, damageChange);
				}
			}
		}
		return returnList;
	}

	/// <summary>
	/// The primary-weapon version of the breakdown above, with the same order: primary listeners,
	/// then generic, then melee or ranged by the primary weapon's type.
	/// </summary>
	public List<(string, float)> GetPrimaryDamageWithPickupModifiersAsList()
	{
		float baseDamage = PrimaryDamage.GetValueFloat();
		ItemInterpreter.HitInfos hitInfos = new ItemInterpreter.HitInfos
		{
			entity = null,
			hitPosition = Vector3.zero,
			damage = baseDamage,
			usedWeapon = GI.inventory.currentPrimaryWeapon
		};
		float previousDamage = baseDamage;
		List<(string, float)> lReturnList = new List<(string, float)>();
		void AddToList(GenericRepresentation lGenRep, float lValue)
		{
			if (lGenRep is ItemInterpreter.PickupDiskRepresentation pickupDiskRepresentation)
			{
				lReturnList.Add((pickupDiskRepresentation.id, lValue));
			}
			else if (lGenRep is PotionInterpreter.PotionDiskRepresentation potionDiskRepresentation)
			{
				lReturnList.Add((potionDiskRepresentation.id, lValue));
			}
			else if (lGenRep is ProgressHandler.ProgressDiskRepresentation progressDiskRepresentation)
			{
				lReturnList.Add((progressDiskRepresentation.id, lValue));
			}
			else
			{
				lReturnList.Add((lGenRep.GetFilePath(), lValue));
			}
		}
		int count = GI.e_onPrimaryHitEntity.Count;
		for (int i = 0; i < count && i < GI.e_onPrimaryHitEntity.Count; i++)
		{
			GenericRepresentation genericRepresentation = GI.e_onPrimaryHitEntity[i];
			hitInfos.damage = (float)genericRepresentation.Execute("onPrimaryHitEntity", hitInfos).CastToNumber().Value;
			float damageChange = hitInfos.damage - previousDamage;
			previousDamage = hitInfos.damage;
			AddToList(genericRepresentation, damageChange);
		}
		int count2 = GI.e_onWeaponHitEntity.Count;
		for (int j = 0; j < count2 && j < GI.e_onWeaponHitEntity.Count; j++)
		{
			GenericRepresentation genericRepresentation2 = GI.e_onWeaponHitEntity[j];
			hitInfos.damage = (float)genericRepresentation2.Execute("onWeaponHitEntity", hitInfos).CastToNumber().Value;
			float damageChange = hitInfos.damage - previousDamage;
			previousDamage = hitInfos.damage;
			AddToList(genericRepresentation2, damageChange);
		}
		if (GI.inventory.currentPrimaryWeapon != null)
		{
			if (GI.inventory.currentPrimaryWeapon.weaponType == WeaponBase.WEAPON_TYPE.MELEE)
			{
				int count3 = GI.e_onMeleeHitEntity.Count;
				for (int k = 0; k < count3 && k < GI.e_onMeleeHitEntity.Count; k++)
				{
					GenericRepresentation genericRepresentation3 = GI.e_onMeleeHitEntity[k];
					hitInfos.damage = (float)genericRepresentation3.Execute("onMeleeHitEntity", hitInfos).CastToNumber().Value;
					float damageChange = hitInfos.damage - previousDamage;
					previousDamage = hitInfos.damage;
					AddToList(genericRepresentation3, damageChange);
				}
			}
			else
			{
				int count4 = GI.e_onRangedHitEntity.Count;
				for (int l = 0; l < count4 && l < GI.e_onRangedHitEntity.Count; l++)
				{
					GenericRepresentation genericRepresentation4 = GI.e_onRangedHitEntity[l];
					hitInfos.damage = (float)genericRepresentation4.Execute("onRangedHitEntity", hitInfos).CastToNumber().Value;
					float damageChange = hitInfos.damage - previousDamage;
					previousDamage = hitInfos.damage;
					AddToList(genericRepresentation4, damageChange);
				}
			}
		}
		return lReturnList;
	}

	/// <summary>
	/// Values approximately equal to the current one are ignored. Negative values are stored as 0,
	/// so setting -0.5 when the value is 0.05 stores 0.
	/// </summary>
	public float ProbabilityForChampionEnemy
	{
		get
		{
			return _probabilityForChampionEnemy;
		}
		set
		{
			if (!Mathf.Approximately(value, _probabilityForChampionEnemy))
			{
				GI.InvokeModdingEvent(GI.e_onPlayerValueChanged, "probabilityForChampionEnemy");
				_probabilityForChampionEnemy = Mathf.Max(0f, value);
			}
		}
	}

	/// <summary>
	/// Turning noclip on disables gravity and marks the player as flying. Turning it off re-enables
	/// gravity, both directly and again inside SetFlying(false).
	/// </summary>
	public bool Noclip
	{
		get
		{
			return _noclip;
		}
		set
		{
			_noclip = value;
			GameHandler.INSTANCE.playerController.useGravity = !value;
			SetFlying(value);
		}
	}

	/// <summary>
	/// Hidden from scripts, which must use the typed Store and Load methods, so their keys get
	/// checked.
	/// </summary>
	[WattleScriptHidden]
	public Dictionary<string, object> SavedRunValues
	{
		get
		{
			return _savedRunValues;
		}
		set
		{
			_savedRunValues = value;
		}
	}

	private void MoveSpeed_ValueChanged(PlayerStat _stat)
	{
		GameHandler.INSTANCE.ChangePlayerMoveSpeed(_stat.GetValueFloat());
	}

	/// <summary>
	/// Reads the networked value but compares against the local maxHealth field. A lower maximum
	/// also lowers Health, so Health 5 with a new maximum of 4 becomes 4; raising the maximum does
	/// not heal.
	/// </summary>
	public override short MaxHealth
	{
		get
		{
			return networkedMaxHealth;
		}
		set
		{
			if (maxHealth != value)
			{
				maxHealth = (networkedMaxHealth = value);
				Health = (short)Mathf.Min(Health, value);
				GI.InvokeModdingEvent(GI.e_onPlayerValueChanged, "maxHealth");
			}
		}
	}

	/// <summary>
	/// Writes and notifies only on a real change, so setting the same value twice raises one event.
	/// </summary>
	public override short Health
	{
		get
		{
			return base.NetworkLivingInfoRef.networkHealth;
		}
		set
		{
			if (base.NetworkLivingInfoRef.networkHealth != value)
			{
				base.NetworkLivingInfoRef.networkHealth = value;
				GI.InvokeModdingEvent(GI.e_onPlayerValueChanged, "health");
			}
		}
	}

	/// <summary>
	/// Free slots hold 0 hp, so summing every slot gives the ethereal total.
	/// </summary>
	public short EtherealHealth
	{
		get
		{
			short totalHealth = 0;
			for (int i = 0; i < _etherealHearts.Length; i++)
			{
				totalHealth += _etherealHearts[i].hp;
			}
			return totalHealth;
		}
	}

	/// <summary>
	/// Empties every slot without running heart scripts or raising the modding event, unlike
	/// RemoveEtherealHealth.
	/// </summary>
	public void ClearEtherealHearts()
	{
		_etherealHearts.Clear();
	}

	public short GetEtherealHealthByType(ItemInterpreter.PickupDiskRepresentation type)
	{
		// Matches slots by comparing the resolved heart type with ==, then adds their hp.
		return _etherealHearts.Where((EtherealHeart lHeath) => lHeath.GetHeartType() == type).Aggregate((short)0, (short current, EtherealHeart lHeath) => (short)(current + lHeath.hp));
	}

	/// <summary>
	/// Each matching slot runs OnHeartChanged with its full negative hp, so the type's
	/// onEtherealHeartHit script and the modding event fire, and then the slot is reset to the
	/// default, empty state.
	/// </summary>
	public void ClearEtherealHeartsByType(ItemInterpreter.PickupDiskRepresentation typeToRemove)
	{
		for (int i = 0; i < _etherealHearts.Length; i++)
		{
			EtherealHeart value = _etherealHearts[i];
			ItemInterpreter.PickupDiskRepresentation heartType = value.GetHeartType();
			if (heartType != null && heartType == typeToRemove)
			{
				value.OnHeartChanged((short)(-value.hp));
				_etherealHearts.Set(i, default(EtherealHeart));
			}
		}
	}

	/// <summary>
	/// Each food registers addends under a "food_&lt;name&gt;" key plus a handler that clears that
	/// key and unsubscribes itself on the next networked hit. Eating the same food twice stacks
	/// both entries, and the first hit removes them all. The orange instead heals over room
	/// entries. Cheese applies to whichever stat the helper method reports as melee damage, both
	/// when eating and when clearing.
	/// </summary>
	public void RegisterFoodEatEvents(ItemFood.FOOD_TYPE foodType)
	{
		if (foodType == ItemFood.FOOD_TYPE.BEET)
		{
			PrimaryCritChance.RegisterAddend("food_beet", 0.1f);
			SecondaryCritChance.RegisterAddend("food_beet", 0.1f);
			// The handler is declared as null first, so the lambda can refer to itself when it
			// unsubscribes.
			LivingBase.OnHitNetworked lEventHandler = null;
			lEventHandler = delegate
			{
				PrimaryCritChance.ClearAddend("food_beet");
				SecondaryCritChance.ClearAddend("food_beet");
				base.HitEventNetwork -= lEventHandler;
			};
			base.HitEventNetwork += lEventHandler;
		}
		if (foodType == ItemFood.FOOD_TYPE.PLUM)
		{
			LivingBase.OnHitNetworked lEventHandler2 = null;
			EvasionChance.RegisterAddend("food_plum", 0.1f);
			lEventHandler2 = delegate
			{
				EvasionChance.ClearAddend("food_plum");
				base.HitEventNetwork -= lEventHandler2;
			};
			base.HitEventNetwork += lEventHandler2;
		}
		if (foodType == ItemFood.FOOD_TYPE.PEAR)
		{
			LivingBase.OnHitNetworked lEventHandler3 = null;
			PrimaryDamage.RegisterAddend("food_pear", 1f);
			SecondaryDamage.RegisterAddend("food_pear", 1f);
			lEventHandler3 = delegate
			{
				PrimaryDamage.ClearAddend("food_pear");
				SecondaryDamage.ClearAddend("food_pear");
				base.HitEventNetwork -= lEventHandler3;
			};
			base.HitEventNetwork += lEventHandler3;
		}
		if (foodType == ItemFood.FOOD_TYPE.CHICKEN)
		{
			LivingBase.OnHitNetworked lEventHandler4 = null;
			PrimaryDamage.RegisterAddend("food_chicken", 1f);
			SecondaryDamage.RegisterAddend("food_chicken", 1f);
			PrimaryCritChance.RegisterAddend("food_chicken", 0.1f);
			SecondaryCritChance.RegisterAddend("food_chicken", 0.1f);
			EvasionChance.RegisterAddend("food_chicken", 0.1f);
			Luck.RegisterAddend("food_chicken", 0.1f);
			ShopDiscount.RegisterAddend("food_chicken", 0.1f);
			lEventHandler4 = delegate
			{
				PrimaryDamage.ClearAddend("food_chicken");
				SecondaryDamage.ClearAddend("food_chicken");
				PrimaryCritChance.ClearAddend("food_chicken");
				SecondaryCritChance.ClearAddend("food_chicken");
				EvasionChance.ClearAddend("food_chicken");
				Luck.ClearAddend("food_chicken");
				ShopDiscount.ClearAddend("food_chicken");
				base.HitEventNetwork -= lEventHandler4;
			};
			base.HitEventNetwork += lEventHandler4;
		}
		if (foodType == ItemFood.FOOD_TYPE.ORANGE)
		{
			int lAmountEntered = 0;
			OnRoomEntered lRoomEnteredHandler = null;
			// RoomEntered fires only on a room's first visit, so revisits do not count. This heals
			// 1 on the fourth new room and 1 more on the eighth, then unsubscribes.
			lRoomEnteredHandler = delegate
			{
				if (++lAmountEntered == 4)
				{
					Heal(1);
				}
				if (lAmountEntered >= 8)
				{
					Heal(1);
					RoomEntered -= lRoomEnteredHandler;
				}
			};
			RoomEntered += lRoomEnteredHandler;
		}
		if (foodType == ItemFood.FOOD_TYPE.CHEESE)
		{
			GI.helperMethods.GetMeleeDamageStat().RegisterAddend("food_cheese", 2f);
			EvasionChance.RegisterAddend("food_cheese", 0.25f);
			LivingBase.OnHitNetworked lEventHandler5 = null;
			lEventHandler5 = delegate
			{
				GI.helperMethods.GetMeleeDamageStat().ClearAddend("food_cheese");
				EvasionChance.ClearAddend("food_cheese");
				base.HitEventNetwork -= lEventHandler5;
			};
			base.HitEventNetwork += lEventHandler5;
		}
	}

	/// <summary>
	/// A food with a heartTypeOverride heals into ethereal hearts of that pickup. An unknown
	/// override is logged and heals nothing, but the food's stat effects are still registered.
	/// </summary>
	public IEnumerator HandleFoodEat(ItemFood food)
	{
		GI.InvokeModdingEvent(GI.e_onFoodEaten, food);
		if (!string.IsNullOrEmpty(food.heartTypeOverride))
		{
			ItemInterpreter.PickupDiskRepresentation pickupById = GI.itemInterpreter.GetPickupById(food.heartTypeOverride);
			if (pickupById != null)
			{
				Heal(food.healAmount, pickupById);
			}
			else
			{
				ADVRLogger.LogError("heartTypeOverride of '" + food.heartTypeOverride + "' was specified for food type '" + food.livingBase.livingId + "' but no pickup was able to be found, this shouldn't happen! No healing will be applied.");
			}
		}
		else
		{
			Heal(food.healAmount);
		}
		RegisterFoodEatEvents(food.type);
		yield return null;
	}

	public NetworkArray<EtherealHeart> GetEtherealHeartContainers()
	{
		return _etherealHearts;
	}

	/// <summary>
	/// Scans the slots in index order. A free slot takes up to 2 of the new type, and a partly
	/// filled slot of the same type is topped up to 2. Slots [A1, B2, free] plus 3 of A become [A2,
	/// B2, A2]. Health left over after the twentieth slot is lost.
	/// </summary>
	public void AddEtherealHealth(short health, ItemInterpreter.PickupDiskRepresentation type)
	{
		for (int i = 0; i < _etherealHearts.Length; i++)
		{
			if (health <= 0)
			{
				break;
			}
			if (_etherealHearts.Get(i).GetHeartType() == null)
			{
				// A new slot is written directly, without OnHeartChanged, so it raises no per-slot
				// event; a single event is raised after the loop.
				_etherealHearts.Set(i, new EtherealHeart
				{
					hp = (short)Mathf.Min(health, 2),
					pickupId = type.id
				});
				health -= (short)Mathf.Min(health, 2);
				continue;
			}
			if (_etherealHearts.Get(i).GetHeartType() == type && _etherealHearts.Get(i).hp < 2)
			{
				short fillAmount = (short)Mathf.Min(health, 2 - _etherealHearts.Get(i).hp);
				if (fillAmount > 0)
				{
					health -= fillAmount;
					EtherealHeart value = _etherealHearts.Get(i);
					value.OnHeartChanged(fillAmount);
					_etherealHearts.Set(i, value);
				}
			}
		}
		GI.InvokeModdingEvent(GI.e_onPlayerValueChanged, "etherealHealth");
	}

	/// <summary>
	/// Drains from the last slot toward the first, taking up to each slot's hp, and resets emptied
	/// slots to free. Slots [A2, B1] minus 2 become [A1, free]. Once the amount is used up, the
	/// remaining slots are skipped. With notifyModding false, both the per-slot events and the
	/// final event are suppressed, but the heart scripts still run.
	/// </summary>
	public void RemoveEtherealHealth(short health, bool notifyModding = true)
	{
		for (int i = _etherealHearts.Length - 1; i >= 0; i--)
		{
			if (health <= 0)
			{
				continue;
			}
			if (_etherealHearts.Get(i).GetHeartType() != null)
			{
				EtherealHeart value = _etherealHearts.Get(i);
				short drained = Math.Min(health, value.hp);
				health -= drained;
				value.OnHeartChanged((short)(-drained), notifyModding);
				_etherealHearts.Set(i, value);
				if (value.hp <= 0)
				{
					_etherealHearts.Set(i, new EtherealHeart
					{
						hp = 0,
						pickupId = ""
					});
				}
			}
		}
		if (notifyModding)
		{
			GI.InvokeModdingEvent(GI.e_onPlayerValueChanged, "etherealHealth");
		}
	}

	/// <summary>
	/// The fallback heart type is looked up by pickup id each time.
	/// </summary>
	public ItemInterpreter.PickupDiskRepresentation GetBaseEtherealHeartType()
	{
		return GI.itemInterpreter.GetPickupById("beloved_keepsake");
	}

	/// <summary>
	/// The plain heal always goes to base health.
	/// </summary>
	public override void Heal(short amount)
	{
		Heal(amount, null);
	}

	/// <summary>
	/// A dead player is not healed. With a heart type, the amount becomes ethereal health, which
	/// MaxHealth does not cap. Otherwise health is raised and then clamped, so Health 5, MaxHealth
	/// 6 and a heal of 3 gives 8 and then 6, which can raise two change events.
	/// </summary>
	public void Heal(short amount, ItemInterpreter.PickupDiskRepresentation etherealHeartType)
	{
		if (!isDead)
		{
			if (etherealHeartType != null)
			{
				AddEtherealHealth(amount, etherealHeartType);
				return;
			}
			Health += (short)(amount * 1);
			Health = (short)Mathf.Min(Health, MaxHealth);
		}
	}

	/// <summary>
	/// Skips evasion, cooldown and listeners. Ethereal health absorbs first, and the amount is
	/// reduced by the whole previous ethereal total. With ethereal 1 and a removal of 3, ethereal
	/// drops to 0 and base health loses 2. With ethereal 4 and a removal of 2, the amount goes
	/// negative and base health is untouched.
	/// </summary>
	public void RemoveHealth(short _val)
	{
		if (EtherealHealth > 0)
		{
			short etherealHealth = EtherealHealth;
			RemoveEtherealHealth(_val);
			_val -= etherealHealth;
		}
		if (_val > 0)
		{
			Health -= (short)(_val * 1);
		}
	}

	/// <summary>
	/// The "vive" and "wmr" presets bind usable activation to the right grip; every other preset,
	/// including the default "none", uses the primary button. Each call adds one more subscription.
	/// </summary>
	public void InitializeControllerBindings()
	{
		string text = ES3.Load("settings_controller_preset", "none", GameHandler.INSTANCE.e3Settings);
		PlayerInputAction inputActions = GameHandler.INSTANCE.playerController.InputActions;
		if (text == "vive" || text == "wmr")
		{
			inputActions.RightHand.Grip.performed += OnPickupActivate;
		}
		else
		{
			inputActions.RightHand.PrimaryButton.performed += OnPickupActivate;
		}
	}

	/// <summary>
	/// Ignored in the main menu, under heavy slow motion, while dead or with no health left, and on
	/// the death screen. The usable fires only once its charge reaches amountUses.
	/// </summary>
	public void OnPickupActivate(InputAction.CallbackContext context)
	{
		if (!GI.mainMenu || !GI.mainMenu.inMainMenu)
		{
			if (!(Time.timeScale < 0.1f) && RealHealth > 0 && !isDead && playerController.networkedPlayerCurrentScreen != PlayerController.PLAYER_CURRENT_SCREEN.IN_DEATH_SCREEN)
			{
				ItemInterpreter itemInterpreter = GameHandler.INSTANCE.itemInterpreter;
				if (itemInterpreter.currentUsable != null && itemInterpreter.currentUsable.currentCharge >= itemInterpreter.currentUsable.amountUses)
				{
					itemInterpreter.currentUsable.ActivateUsable(base.transform.position);
					GI.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.TOTAL_MARKS_TRIGGERED);
				}
			}
		}
	}

	/// <summary>
	/// Polled every 0.75 s on the authority. It resolves the current tile and room, stops during a
	/// sealed event, marks the tile visited, and ignores filler tiles. Shop music switches for a
	/// living player. The rest runs only on a room's first visit: POI discovery, the visited flag,
	/// the secret statistic, RoomEntered, the modding event (skipped for the start room) and the
	/// sealed-room check.
	/// </summary>
	public void CheckEnterRoom()
	{
		if (!GI.initialized || GI.currentFloor == DUNGEON_FLOOR.HOME_BASE)
		{
			return;
		}
		WorldGeneratorEvolved generatorAtRealPos = WorldGeneratorEvolved.GetGeneratorAtRealPos(base.transform.position);
		if (generatorAtRealPos == null)
		{
			return;
		}
		var (tileInRoom, roomWherePlayerIs) = generatorAtRealPos.GetTGAtRealPos(base.transform.position);
		this.roomWherePlayerIs = roomWherePlayerIs;
		if (this.roomWherePlayerIs == null)
		{
			return;
		}
		if ((bool)SealedRoomStarted)
		{
			return;
		}
		tileInRoom.visited = true;
		if (tileInRoom.isFillerTile)
		{
			return;
		}
		if (!isDead)
		{
			if (this.roomWherePlayerIs.type == "shop" && !_inShop)
			{
				_inShop = true;
				AudioManager.INSTANCE.CrossFadeMusicTo(AudioManager.INSTANCE.shopMusic);
			}
			else if (this.roomWherePlayerIs.type != "shop" && _inShop)
			{
				_inShop = false;
				AudioManager.INSTANCE.CrossFadeMusicTo(AudioManager.INSTANCE.GetCurrentFloorMusic(), 0.75f);
			}
		}
		if (this.roomWherePlayerIs.visited)
		{
			return;
		}
		if (this.roomWherePlayerIs.type == "poi")
		{
			POIInterpreter.POIDiskRepresentation pOIDiskRepresentation = GI.poiInterpreter.poisOnDisk.FirstOrDefault((POIInterpreter.POIDiskRepresentation x) => x.id == this.roomWherePlayerIs.variant);
			if (pOIDiskRepresentation != null)
			{
				pOIDiskRepresentation.SetFound();
			}
		}
		// Set before the events and the sealed-room coroutine, so handlers see the room as visited
		// and the next poll cannot start the same event a second time.
		this.roomWherePlayerIs.visited = true;
		if (this.roomWherePlayerIs.type == "secret")
		{
			GI.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.HIDDEN_PASSAGES_FOUND);
		}
		this.RoomEntered?.Invoke(this.roomWherePlayerIs);
		if (!isDead && this.roomWherePlayerIs.type != "start")
		{
			GI.InvokeModdingEvent(GI.e_onRoomEntered, this.roomWherePlayerIs);
		}
		if (this.roomWherePlayerIs.type == "sealed" && this.roomWherePlayerIs.customData != "sealed_room_complete")
		{
			StartCoroutine(CheckForSealedRoomEvent(this.roomWherePlayerIs));
		}
	}

	/// <summary>
	/// The base setup must come first. Every heart slot starts free with an empty id, so
	/// GetHeartType returns null for it. Helpers, time scale and room polling are set only on the
	/// authority or when there is no runner. Luck, ShopDiscount and MoveSpeed are built only there
	/// too, so on remote proxies they stay null, and code that touches them, such as
	/// ResetPlayerStats or SavePlayerStatsForRun, must run on the authority.
	/// </summary>
	public override void Spawned()
	{
		base.Spawned();
		_defaultHitCooldown = hitCooldown;
		GI.UnregisterLiving(this);
		networkObject = GetComponentInParent<NetworkObject>();
		playerRPCHelper = GetComponent<PlayerRPCHelper>();
		_defaultDespawnAfterTime = 0f;
		for (int i = 0; i < _etherealHearts.Length; i++)
		{
			_etherealHearts.Set(i, new EtherealHeart
			{
				hp = 0,
				pickupId = ""
			});
		}
		NetworkRunner runner = Runner;
		if (runner == null || HasStateAuthority)
		{
			climbWallHelper.gameObject.SetActive(false);
			fadeHelper.gameObject.SetActive(false);
			Time.timeScale = 1f;
			InvokeRepeating("CheckEnterRoom", 0f, 0.75f);
		}
		// Starting values: primary damage 6 in [1, 32767], secondary damage 3, crit chances 5% in
		// [0, 1], crit damage 1 in [0.5, 10], evasion 0 capped at 0.95, mortality 1 in [0, 999].
		PrimaryDamage = new PlayerStat("swordDamage", 6f, 1f, short.MaxValue, isPercentageStat: false);
		PrimaryCritChance = new PlayerStat("swordCritChance", 0.05f, 0f, 1f, isPercentageStat: true, displayPercentage: true);
		SecondaryDamage = new PlayerStat("knifeDamage", 3f, 1f, short.MaxValue, isPercentageStat: false);
		SecondaryCritChance = new PlayerStat("knifeCritChance", 0.05f, 0f, 1f, isPercentageStat: true, displayPercentage: true);
		CritDamage = new PlayerStat("critDamage", 1f, 0.5f, 10f, isPercentageStat: false);
		EvasionChance = new PlayerStatEvasion("evasionChance", 0f, 0f, PlayerStatEvasion.MAXIMUM_EVASION_VALUE);
		Mortality = new PlayerStatMortality("mortality", 0f, 999f);
		if (runner == null || HasStateAuthority)
		{
			Luck = new PlayerStat("luck", 0f, -1f, 1f, isPercentageStat: true);
			Luck.ValueChanged += Luck_ValueChanged;
			ShopDiscount = new PlayerStat("shopDiscount", 0f, float.MinValue, 1f, isPercentageStat: true, displayPercentage: true);
			ShopDiscount.ValueChanged += ShopDiscount_ValueChanged;
			MoveSpeed = new PlayerStat("moveSpeed", 3.33f, isPercentageStat: false);
			MoveSpeed.ValueChanged += MoveSpeed_ValueChanged;
		}
		// The array order fixes the indices used by GetNetworkedStatByIndex, so reordering it
		// changes what each index means.
		NetworkedStats = new PlayerStat[NETWORKED_STATS_LENGTH] { PrimaryDamage, PrimaryCritChance, SecondaryDamage, SecondaryCritChance, EvasionChance, Mortality, CritDamage };
		WireStatPopupProviders();
	}

	/// <summary>
	/// Each provider is a lambda that is evaluated when the popup is shown, so icons and names
	/// follow the weapon combo selected at that moment. Luck and ShopDiscount are wired only when
	/// they were created.
	/// </summary>
	private void WireStatPopupProviders()
	{
		PrimaryDamage.StatIconProvider = () => GetSelectedWeaponCombo()?.uiStatIconPrimary;
		PrimaryDamage.StatNameProvider = () => GetWeaponStatName("_primary_damage_stat_name");
		SecondaryDamage.StatIconProvider = () => GetSelectedWeaponCombo()?.uiStatIconSecondary;
		SecondaryDamage.StatNameProvider = () => GetWeaponStatName("_secondary_damage_stat_name");
		PrimaryCritChance.StatIconProvider = () => GetInventoryOverlaySprite(GameHandler.INSTANCE?.inventory?.statSwordCrit);
		PrimaryCritChance.StatNameProvider = () => GetWeaponStatName("_primary_crit_stat_name");
		SecondaryCritChance.StatIconProvider = () => GetInventoryOverlaySprite(GameHandler.INSTANCE?.inventory?.statKnifeCrit);
		SecondaryCritChance.StatNameProvider = () => GetWeaponStatName("_secondary_crit_stat_name");
		EvasionChance.StatIconProvider = () => GetInventoryOverlaySprite(GameHandler.INSTANCE?.inventory?.statEvasion);
		EvasionChance.StatNameProvider = () => LocalizationInterpreter.GetTranslation("stat_screen_evasion");
		if (Luck != null)
		{
			Luck.StatIconProvider = () => GetInventoryOverlaySprite(GameHandler.INSTANCE?.inventory?.statLuck);
			Luck.StatNameProvider = () => LocalizationInterpreter.GetTranslation("stat_screen_luck");
		}
		if (ShopDiscount != null)
		{
			ShopDiscount.StatIconProvider = () => GetInventoryOverlaySprite(GameHandler.INSTANCE?.inventory?.statShopDiscount);
			ShopDiscount.StatNameProvider = () => LocalizationInterpreter.GetTranslation("stat_screen_discount");
		}
	}

	private static WeaponComboInterpreter.WeaponComboDiskRepresentation GetSelectedWeaponCombo()
	{
		return GameHandler.INSTANCE?.weaponComboInterpreter?.currentSelectedWeaponCombo;
	}

	/// <summary>
	/// The localization key is the combo id plus the suffix, so combo "x" with
	/// "_primary_damage_stat_name" looks up "x_primary_damage_stat_name". It returns null when no
	/// combo is selected or its id is empty.
	/// </summary>
	private static string GetWeaponStatName(string suffix)
	{
		WeaponComboInterpreter.WeaponComboDiskRepresentation selectedWeaponCombo = GetSelectedWeaponCombo();
		if (selectedWeaponCombo == null || string.IsNullOrEmpty(selectedWeaponCombo.id))
		{
			return null;
		}
		return LocalizationInterpreter.GetTranslation(selectedWeaponCombo.id + suffix);
	}

	/// <summary>
	/// The != checks use Unity's object comparison, so destroyed components also give null.
	/// </summary>
	private static Sprite GetInventoryOverlaySprite(OverlayStat overlayStat)
	{
		if (!(overlayStat != null))
		{
			return null;
		}
		Image component = overlayStat.GetComponent<Image>();
		if (!(component != null))
		{
			return null;
		}
		return component.sprite;
	}

	public PlayerStat GetNetworkedStatByIndex(int index)
	{
		// There is no bounds check; valid indices run from 0 to NETWORKED_STATS_LENGTH - 1.
		return NetworkedStats[index];
	}

	/// <summary>
	/// Runs on every peer. It marks every sealed room in the generator at this player's position as
	/// complete, so CheckEnterRoom will not start an event for the ones not yet visited, and it
	/// opens every MagicBarrier in the scene.
	/// </summary>
	[Rpc(RpcSources.All, RpcTargets.All)]
	public void RpcMarkSealedRoomsInCurrentFloorFinished()
	{
		WorldGeneratorEvolved generatorAtRealPos = WorldGeneratorEvolved.GetGeneratorAtRealPos(base.transform.position);
		if (generatorAtRealPos == null)
		{
			return;
		}
		foreach (RoomCreator.RoomFile allRoomsInWorld in generatorAtRealPos.GetAllRoomsInWorld())
		{
			if (!(allRoomsInWorld.type != "sealed"))
			{
				allRoomsInWorld.customData = "sealed_room_complete";
			}
		}
		MagicBarrier[] barriers = UnityEngine.Object.FindObjectsByType<MagicBarrier>(FindObjectsSortMode.None);
		foreach (MagicBarrier obj in barriers)
		{
			obj.EnsureOpenBarrier();
		}
	}

	/// <summary>
	/// Adds up MergedWispCount over this player's wisps.
	/// </summary>
	public int GetTotalStackedCompanionWispsHealth(bool includeEtherealWisp)
	{
		int stackedHealth = 0;
		AICompanionWisp[] allCompanionWisps = GetAllCompanionWisps(includeEtherealWisp);
		foreach (AICompanionWisp aICompanionWisp in allCompanionWisps)
		{
			stackedHealth += aICompanionWisp.MergedWispCount;
		}
		return stackedHealth;
	}

	public AICompanionWisp[] GetAllCompanionWisps(bool includeEtherealWisp)
	{
		List<AICompanionWisp> ownWisps = new List<AICompanionWisp>();
		AICompanionWisp[] allWisps = UnityEngine.Object.FindObjectsByType<AICompanionWisp>(FindObjectsSortMode.None);
		foreach (AICompanionWisp aICompanionWisp in allWisps)
		{
			// A wisp belongs to this player when both network objects share the same
			// StateAuthority. With includeEtherealWisp false, only wisps with killOnCollide set
			// are kept.
			if (aICompanionWisp.networkObject.StateAuthority.Equals(networkObject.StateAuthority) && (includeEtherealWisp || aICompanionWisp.killOnCollide))
			{
				ownWisps.Add(aICompanionWisp);
			}
		}
		return ownWisps.ToArray();
	}

	/// <summary>
	/// True only inside a room whose type is not "start", "transition" or "filler". Positions
	/// outside any room give false.
	/// </summary>
	public bool IsOutsideDungeonStart(WorldGeneratorEvolved generator)
	{
		RoomCreator.RoomFile roomAtRealPos = generator.GetRoomAtRealPos(base.transform.position);
		if (roomAtRealPos != null)
		{
			string type = roomAtRealPos.type;
			if (!(type == "start") && !(type == "transition"))
			{
				return type != "filler";
			}
			return false;
		}
		return false;
	}

	public void StoreSavedRunInt(string key, int value)
	{
		StoreSavedRunValueInternal(key, value);
	}

	public int LoadSavedRunInt(string key, int defaultValue)
	{
		return LoadSavedRunValueInternal(key, defaultValue);
	}

	public void StoreSavedRunBool(string key, bool value)
	{
		StoreSavedRunValueInternal(key, value);
	}

	public bool LoadSavedRunBool(string key, bool defaultValue)
	{
		return LoadSavedRunValueInternal(key, defaultValue);
	}

	public void StoreSavedRunValue(string key, object value)
	{
		StoreSavedRunValueInternal(key, value);
	}

	public object LoadSavedRunValue(string key, object defaultValue)
	{
		return LoadSavedRunValueInternal(key, defaultValue);
	}

	/// <summary>
	/// The stored value must pass an `is TObject` check. An int stored and then loaded as bool
	/// throws ArgumentException, and so does a stored null, because null never matches. A missing
	/// key returns the default without storing it.
	/// </summary>
	private TObject LoadSavedRunValueInternal<TObject>(string key, TObject defaultValue)
	{
		AssertValidSavedRunKey(key);
		if (!_savedRunValues.TryGetValue(key, out object storedValue))
		{
			return defaultValue;
		}
		if (storedValue is TObject result)
		{
			return result;
		}
		throw new ArgumentException("The stored value for '" + key + "' doesn't match the expected type! Are you using the right 'load value' and 'store value' functions?");
	}

	private void StoreSavedRunValueInternal<TObject>(string key, TObject value)
	{
		AssertValidSavedRunKey(key);
		_savedRunValues[key] = value;
	}

	/// <summary>
	/// Guards both the store and load paths, so a null or empty key always throws.
	/// </summary>
	private static void AssertValidSavedRunKey(string key)
	{
		if (string.IsNullOrEmpty(key))
		{
			throw new ArgumentNullException("Parameter 'key' is null or empty!");
		}
	}

	/// <summary>
	/// Copies the current local stat values into the networked properties. This is needed after
	/// changes that raised no events, such as loading a save. It only works where Luck and
	/// ShopDiscount exist.
	/// </summary>
	public void RefreshLuckAndDiscountNetworkVars()
	{
		Luck_ValueChanged(Luck);
		ShopDiscount_ValueChanged(ShopDiscount);
	}

	private void Luck_ValueChanged(PlayerStat lStat)
	{
		luckNetworked = lStat.GetValueFloat();
	}

	private void ShopDiscount_ValueChanged(PlayerStat lStat)
	{
		shopDiscountNetworked = lStat.GetValueFloat();
	}

	/// <summary>
	/// Waits in 0.25 s polls until every spawned player stands on a non-filler tile of a room of
	/// type "sealed", then switches to trap music on every peer. The master client starts the
	/// event: it sets the flag, resets tracking and gathers this room's spawn positions. Other
	/// peers wait 2.5 s and then until no player's flag is set, and then restore floor music.
	/// </summary>
	private IEnumerator CheckForSealedRoomEvent(RoomCreator.RoomFile pRoom)
	{
		if (pRoom.enemiesToSpawn.Count == 0)
		{
			Debug.LogError("Sealed room has no enemies to spawn");
			yield break;
		}
		bool lGoodState = false;
		while (!lGoodState)
		{
			lGoodState = true;
			yield return new WaitForSeconds(0.25f);
			foreach (NetworkHandler.SpawnedPlayerInfo x in GI.GetAllPlayers())
			{
				if (x != null && x.spawnedPlayer != null)
				{
					WorldGeneratorEvolved lGen = WorldGeneratorEvolved.GetGeneratorAtRealPos(base.transform.position);
					RoomCreator.RoomFile lRoomWherePlayerIs2 = lGen.GetRoomAtRealPos(x.spawnedPlayer.transform.position);
					RoomCreator.RoomFile.TileInRoom tileAtRealPos = lGen.GetTileAtRealPos(x.spawnedPlayer.transform.position);
					if (lRoomWherePlayerIs2 == null || lRoomWherePlayerIs2.type != "sealed" || tileAtRealPos == null || tileAtRealPos.isFillerTile)
					{
						lGoodState = false;
						break;
					}
				}
			}
		}
		AudioManager.INSTANCE.CrossFadeMusicTo(AudioManager.INSTANCE.GetDungeonMusicInfoForFloor(GameHandler.INSTANCE.currentFloor).trapRoom);
		if (GI.IsMasterClient())
		{
			SealedRoomStarted = true;
			ClearEnemiesLeftInRoom();
			_trackedSpawnPositions = (from x in UnityEngine.Object.FindObjectsByType<EnemySpawnPosition>(FindObjectsSortMode.None)
				where x.correspondingRoom == pRoom
				select x).ToArray();
			// The "normal" variant spawns one enemy per spawn position every 0.5 s. Other variants
			// want floor(4 × players × 0.77) enemies at 2 s intervals, so 2 players give
			// floor(6.16) = 6, always capped by the number of positions.
			if (pRoom.variant == "normal")
			{
				StartCoroutine(TrySpawnEnemies(_trackedSpawnPositions.Length, 0.5f));
				yield break;
			}
			int desiredEnemySpawnCount = Mathf.FloorToInt(4 * GI.GetAllPlayers().Count * 0.77f);
			StartCoroutine(TrySpawnEnemies(desiredEnemySpawnCount, 2f));
			yield break;
		}
		yield return new WaitForSeconds(2.5f);
		yield return new WaitUntil(() => GI.GetAllPlayers().All((NetworkHandler.SpawnedPlayerInfo x) => !(bool)x.playerLiving.SealedRoomStarted));
		AudioManager.INSTANCE.CrossFadeMusicTo(AudioManager.INSTANCE.GetCurrentFloorMusic());
		// The expected count is set before any spawn, so a death during the spawn waits cannot end
		// the event early. Positions are drawn at random without repeats. A failed spawn is logged
		// and the loop carries on. If the counters never reach zero, the check 60 s after the last
		// spawn clears the flag, the tracking and the music.
		IEnumerator TrySpawnEnemies(int desiredEnemySpawnCount, float spawnInterval)
		{
			List<EnemySpawnPosition> lList = _trackedSpawnPositions.ToList();
			int amountOfSpawnPositions = Mathf.Min(desiredEnemySpawnCount, lList.Count);
			_expectedSpawnedEnemiesInRoom = amountOfSpawnPositions;
			for (int i = 0; i < amountOfSpawnPositions; i++)
			{
				yield return new WaitForSeconds(spawnInterval);
				try
				{
					int spawnIndex = UnityEngine.Random.Range(0, lList.Count);
					EnemySpawnPosition randomSpawnPos = lList[spawnIndex];
					SpawnEnemy(randomSpawnPos);
					lList.RemoveAt(spawnIndex);
				}
				catch (Exception ex)
				{
					Debug.LogError($"Error spawning enemy in challenge room!\n{ex}");
				}
			}
			float timeStarted = Time.time;
			yield return new WaitUntil(() => !SealedRoomStarted || Time.time - timeStarted > 60f);
			if ((bool)SealedRoomStarted)
			{
				ADVRLogger.LogError("Challenge room event is still going, fail safe activated.");
				SealedRoomStarted = false;
				ClearEnemiesLeftInRoom();
				AudioManager.INSTANCE.CrossFadeMusicTo(AudioManager.INSTANCE.GetCurrentFloorMusic());
			}
		}
		// Picks an enemy from the spawn position's entry list, using the current champion
		// probability and a value from Util.GetHashFromPosition on the spawn position. The spawn
		// callback lowers the pending count and starts tracking the new living.
		void SpawnEnemy(EnemySpawnPosition enemySpawn)
		{
			EnemyRegistry.EnemyRegistryEntry.EnemyPossibility lEnemyPossibility = GameHandler.INSTANCE.enemyRegistry.GetRandomEnemyFromList(enemySpawn.enemyEntries, GameHandler.INSTANCE.enemyRegistry.GetCurrentChampionProbability(), Util.GetHashFromPosition(enemySpawn.transform.position));
			enemySpawn.SpawnEnemyWithAnimation(lEnemyPossibility.objToSpawn, delegate(GameObject enemy)
			{
				_expectedSpawnedEnemiesInRoom--;
				LivingBase componentInChildren = enemy.GetComponentInChildren<LivingBase>();
				AddToEnemiesLeftInRoom(componentInChildren);
			});
		}
	}

	/// <summary>
	/// Writes all ten stats into the save information, so Luck, ShopDiscount and MoveSpeed must
	/// exist.
	/// </summary>
	public void SavePlayerStatsForRun(RunSaveManager.SavedPlayerInformation savedPlayerInformation)
	{
		Luck.SavePlayerStatForSavedRun(savedPlayerInformation);
		PrimaryDamage.SavePlayerStatForSavedRun(savedPlayerInformation);
		SecondaryDamage.SavePlayerStatForSavedRun(savedPlayerInformation);
		PrimaryCritChance.SavePlayerStatForSavedRun(savedPlayerInformation);
		SecondaryCritChance.SavePlayerStatForSavedRun(savedPlayerInformation);
		ShopDiscount.SavePlayerStatForSavedRun(savedPlayerInformation);
		EvasionChance.SavePlayerStatForSavedRun(savedPlayerInformation);
		MoveSpeed.SavePlayerStatForSavedRun(savedPlayerInformation);
		Mortality.SavePlayerStatForSavedRun(savedPlayerInformation);
		CritDamage.SavePlayerStatForSavedRun(savedPlayerInformation);
	}

	/// <summary>
	/// Restores every stat, then removes any addend or multiplier key that contains "food_",
	/// because food buffs would otherwise come back from the save. The clear calls raise change
	/// events, which also refresh Luck and ShopDiscount's networked values for the stats that had
	/// food keys.
	/// </summary>
	public void LoadPlayerStatsFromSavedRun(RunSaveManager.SavedPlayerInformation savedPlayerInformation)
	{
		void ClearStatsFrom(PlayerStat pStat)
		{
			List<string> addendKeys = pStat.statAddends.Keys.Where((string x) => x.Contains("food_")).ToList();
			List<string> multiplierKeys = pStat.statMultipliers.Keys.Where((string x) => x.Contains("food_")).ToList();
			foreach (string key in addendKeys.Concat(multiplierKeys).Distinct().ToList())
			{
				pStat.ClearAddend(key);
				pStat.ClearMultiplier(key);
			}
		}
		Luck.LoadPlayerStatsFromSavedRun(savedPlayerInformation);
		PrimaryDamage.LoadPlayerStatsFromSavedRun(savedPlayerInformation);
		SecondaryDamage.LoadPlayerStatsFromSavedRun(savedPlayerInformation);
		PrimaryCritChance.LoadPlayerStatsFromSavedRun(savedPlayerInformation);
		SecondaryCritChance.LoadPlayerStatsFromSavedRun(savedPlayerInformation);
		ShopDiscount.LoadPlayerStatsFromSavedRun(savedPlayerInformation);
		EvasionChance.LoadPlayerStatsFromSavedRun(savedPlayerInformation);
		MoveSpeed.LoadPlayerStatsFromSavedRun(savedPlayerInformation);
		Mortality.LoadPlayerStatsFromSavedRun(savedPlayerInformation);
		CritDamage.LoadPlayerStatsFromSavedRun(savedPlayerInformation);
		ClearStatsFrom(Luck);
		ClearStatsFrom(PrimaryDamage);
		ClearStatsFrom(SecondaryDamage);
		ClearStatsFrom(PrimaryCritChance);
		ClearStatsFrom(SecondaryCritChance);
		ClearStatsFrom(ShopDiscount);
		ClearStatsFrom(EvasionChance);
		ClearStatsFrom(MoveSpeed);
		ClearStatsFrom(Mortality);
		ClearStatsFrom(CritDamage);
	}

	public PlayerRef LocalPlayerRef => Runner.LocalPlayer;

	/// <summary>
	/// An enemy that turns into another living is swapped in the tracking list, so the sealed event
	/// waits for the new form.
	/// </summary>
	private void SpawnedEnemyTransformed(LivingBase old, LivingBase newLiving)
	{
		RemoveFromEnemiesLeftInRoom(old);
		AddToEnemiesLeftInRoom(newLiving);
	}

	/// <summary>
	/// The event ends only when no tracked enemy remains and no spawn is still pending. With 3
	/// expected, 1 spawned and then killed, 2 are still pending, so the room stays sealed.
	/// </summary>
	private void RoomEnemiesDeathEvent(LivingBase livingBase)
	{
		RemoveFromEnemiesLeftInRoom(livingBase);
		if (_enemiesLeftInRoom.Count == 0 && _expectedSpawnedEnemiesInRoom <= 0)
		{
			SealedRoomStarted = false;
			AudioManager.INSTANCE.CrossFadeMusicTo(AudioManager.INSTANCE.GetCurrentFloorMusic());
		}
	}

	/// <summary>
	/// Both subscriptions are paired with ClearLivingBaseDeathEvents.
	/// </summary>
	private void AddToEnemiesLeftInRoom(LivingBase livingBase)
	{
		livingBase.DeathEventNetwork += RoomEnemiesDeathEvent;
		livingBase.LivingBaseTransformed += SpawnedEnemyTransformed;
		_enemiesLeftInRoom.Add(livingBase);
	}

	private void RemoveFromEnemiesLeftInRoom(LivingBase livingBase)
	{
		ClearLivingBaseDeathEvents(livingBase);
		_enemiesLeftInRoom.Remove(livingBase);
	}

	private void ClearLivingBaseDeathEvents(LivingBase livingBase)
	{
		livingBase.DeathEventNetwork -= RoomEnemiesDeathEvent;
		livingBase.LivingBaseTransformed -= SpawnedEnemyTransformed;
	}

	/// <summary>
	/// Unsubscribes from every tracked enemy, so leftovers from an ended event cannot affect a
	/// later one.
	/// </summary>
	private void ClearEnemiesLeftInRoom()
	{
		_expectedSpawnedEnemiesInRoom = 0;
		foreach (LivingBase item in _enemiesLeftInRoom)
		{
			ClearLivingBaseDeathEvents(item);
		}
		_enemiesLeftInRoom.Clear();
	}

	/// <summary>
	/// Moves a fallen player to the nearest solid tile, measured by horizontal distance, with a
	/// tile key (x, y) at world (4x, ·, 4y). Empty, blocked, filler, groundless and non-solid tiles
	/// are skipped, as are unvisited tiles when onlyVisited is set. Inside a boss room, only
	/// boss-room tiles count. The target height is 0.125 plus the ground offset plus the step
	/// height. Without a generator the player goes to the startup spawn object, and arenas use
	/// ArenaManager.
	/// </summary>
	public void TeleportToNearestSolidTile(bool onlyVisited = false, bool dealHitDamage = true)
	{
		WorldGeneratorEvolved generatorAtRealPos = WorldGeneratorEvolved.GetGeneratorAtRealPos(base.transform.position);
		if (generatorAtRealPos == null)
		{
			GameHandler.INSTANCE.TeleportTo(GameObject.Find("SpawnOnStartup").transform.position + Vector3.up * 0.01f, true);
			return;
		}
		if (generatorAtRealPos.worldGeneratorFloor == DUNGEON_FLOOR.ARENA)
		{
			ArenaManager.INSTANCE.TeleportPlayerToNearestSolidTile(base.transform.position, false);
			return;
		}
		RoomCreator.RoomFile roomAtRealPos = generatorAtRealPos.GetRoomAtRealPos(base.transform.position);
		Dictionary<Vector2Int, (RoomCreator.RoomFile.TileInRoom, RoomCreator.RoomFile)> world = generatorAtRealPos.GetWorld();
		float nearestDistance = float.MaxValue;
		Vector3 pPosition = base.transform.position;
		bool foundTile = false;
		float stepHeight = 0f;
		if (world != null)
		{
			foreach (KeyValuePair<Vector2Int, (RoomCreator.RoomFile.TileInRoom, RoomCreator.RoomFile)> item in world)
			{
				item.Deconstruct(out var key, out var value);
				var value2 = value;
				Vector2Int lPos = key;
				RoomCreator.RoomFile.TileInRoom tile = value2.Item1;
				RoomCreator.RoomFile tileRoom = value2.Item2;
				if ((tileRoom != null && roomAtRealPos != null && roomAtRealPos.type == "boss" && tileRoom.type != "boss") || tile.tileId == "empty" || tile.tileId == "blocked" || tile.isFillerTile || (onlyVisited && !tile.visited) || tile.ground == "none" || !generatorAtRealPos.generationDetails.GetGround(tile.ground).isSolid)
				{
					continue;
				}
				if (tile.ground == "step")
				{
					stepHeight = 1f;
				}
				float distance = Vector3.Distance(new Vector3(base.transform.position.x, 0f, base.transform.position.z), new Vector3((float)lPos.x * 4f, 0f, (float)lPos.y * 4f));
				if (distance < nearestDistance)
				{
					nearestDistance = distance;
					pPosition = new Vector3((float)lPos.x * 4f, 0.125f + tile.GetGroundOffset() + stepHeight, (float)lPos.y * 4f);
					foundTile = true;
				}
			}
			// If a visited-only search found nothing, the search reruns over every tile with the
			// default arguments. An all-tiles search that finds nothing keeps the current position
			// as its target.
			if (foundTile || !onlyVisited)
			{
				if (dealHitDamage)
				{
					// The pit hit goes through DoHit, so evasion, cooldown and Mortality all
					// apply.
					DoHit(null, 1, DamageType.PIT, Vector3.zero);
					GI.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.DAMAGE_FROM_FALLING_PITS);
				}
				GameHandler.INSTANCE.TeleportTo(pPosition, true);
			}
			else
			{
				TeleportToNearestSolidTile();
			}
		}
	}

	/// <summary>
	/// Half the trigger height above the transform. It returns Vector3.zero when either one is
	/// missing.
	/// </summary>
	public override Vector3 GetCenterInWorld()
	{
		if (base.transform != null && livingTrigger != null)
		{
			return base.transform.position + new Vector3(0f, livingTrigger.height * 0.5f, 0f);
		}
		return Vector3.zero;
	}

	/// <summary>
	/// Turning flying on leaves gravity as it is; only turning it off forces gravity on.
	/// </summary>
	public void SetFlying(bool _flying)
	{
		if (!_flying)
		{
			GameHandler.INSTANCE.playerController.useGravity = true;
		}
		isFlying = _flying;
	}

	/// <summary>
	/// On the authority, the trigger capsule copies the character controller, and the particle
	/// capsule is 0.1 shorter (at least 0.2) and 0.05 lower. A height of 1.8 gives a 1.7 particle
	/// capsule. The rigidbody's yaw follows the player controller.
	/// </summary>
	private void FixedUpdate()
	{
		if (HasStateAuthority)
		{
			if ((bool)characterController)
			{
				livingTrigger.height = characterController.height;
				livingTrigger.center = characterController.center;
				livingParticleCollide.height = Mathf.Max(0.2f, livingTrigger.height - 0.1f);
				livingParticleCollide.center = livingTrigger.center - Vector3.up * 0.05f;
			}
			if (GI.initialized && GI.playerController != null && rigidb != null)
			{
				rigidb.MoveRotation(Quaternion.Euler(0f, GI.playerController.transform.eulerAngles.y, 0f));
			}
		}
	}

	/// <summary>
	/// The scaled path calls the two-argument DoHit. The other path passes DONT_SCALE_NEWGAME_PLUS,
	/// so Mortality leaves out the NG+ addend.
	/// </summary>
	public void DamagePlayer(short damage, bool scaleWithNGPlus = true)
	{
		if (scaleWithNGPlus)
		{
			DoHit(networkObject, damage);
		}
		else
		{
			DoHit(networkObject, damage, DamageType.DONT_SCALE_NEWGAME_PLUS, Vector3.zero);
		}
	}

	/// <summary>
	/// Ignores the amount passed in `a`: damage is Mortality's rounded value, with the NG+ addend
	/// skipped for DONT_SCALE_NEWGAME_PLUS hits. At NG+ level 2 a scaled hit deals 3 and an
	/// unscaled one deals 1. An invincible player, or one still in the primary cooldown, takes
	/// nothing.
	/// </summary>
	public override float DoHit(NetworkObject source, short a, DamageType damageType, Vector3 hitPosition, bool isCritical = false)
	{
		if (IsInvincible || hitCooldownTimerPrimary > 0f)
		{
			return 0f;
		}
		string[] ignoredIdentifiers = new string[0];
		if (damageType.Equals(DamageType.DONT_SCALE_NEWGAME_PLUS))
		{
			ignoredIdentifiers = _ignoreNewGamePlusStat;
		}
		short damage = PlayerStat.ValueToShort(Mortality.GetValueFloat(normalizeForPercentageStat: false, ignoredIdentifiers));
		float dealtDamage = DoHit(source, damage, damageType, hitPosition, false, ImpactHandler.NONE_IMPACT_ID, 0, 0f, default(ImpactHandler.IMPACT_TYPE));
		if (dealtDamage > 0f)
		{
			hitCooldownTimerPrimary = hitCooldown;
			// The haptic angle is the direction of the hit relative to where the player faces.
			float signedHapticAngle = Util.GetSignedHapticAngle(base.transform.forward, hitPosition - base.transform.position);
			BhapticsLibrary.PlayAngle("impactstrong_body", signedHapticAngle);
		}
		return dealtDamage;
	}

	/// <summary>
	/// Rejected hits (including evasion) return 0. Each onPlayerHit listener may replace the
	/// damage, and nil or non-numeric returns keep the current value. A negative result cancels the
	/// hit, while 0 still starts the cooldown and records the hit info. Ethereal health absorbs
	/// first: damage 3 with ethereal 1 removes that 1 and 2 networked health, and returns 2. Hit
	/// and death events come later, from Update.
	/// </summary>
	public override float DoHit(NetworkObject source, short damage, DamageType damageType, Vector3 hitPosition, bool isCritical, byte pImpactMaterialId, byte pImpactAmountParticles, float pImpactVolume, ImpactHandler.IMPACT_TYPE pImpactType)
	{
		if (!IsDoHitValid(damageType))
		{
			return 0f;
		}
		int count = GameHandler.INSTANCE.e_onPlayerHit.Count;
		for (int i = 0; i < count && i < GameHandler.INSTANCE.e_onPlayerHit.Count; i++)
		{
			DynValue dynValue = GameHandler.INSTANCE.e_onPlayerHit[i].Execute("onPlayerHit", damage, (source != null) ? source.gameObject : null, damageType, hitPosition, false);
			if (!dynValue.IsNil() && dynValue.CastToNumber().HasValue)
			{
				damage = (short)dynValue.CastToNumber().Value;
			}
		}
		if (damage < 0)
		{
			return 0f;
		}
		hitCooldownTimerPrimary = hitCooldown;
		if (showHitSplashs)
		{
			NetworkLivingInfoRef.lastHitDamage = damage;
			NetworkLivingInfoRef.lastHitCritical = isCritical;
		}
		NetworkLivingInfoRef.lastHitDamageType = damageType.id;
		short etherealDamage = Math.Min(EtherealHealth, damage);
		if (etherealDamage > 0)
		{
			RemoveEtherealHealth(etherealDamage);
		}
		damage -= etherealDamage;
		NetworkLivingInfoRef.networkHealth -= damage;
		NetworkLivingInfoRef.lastHitPosition = hitPosition;
		NetworkLivingInfoRef.impactAmountParticles = pImpactAmountParticles;
		NetworkLivingInfoRef.impactType = pImpactType;
		NetworkLivingInfoRef.impactMaterialId = pImpactMaterialId;
		NetworkLivingInfoRef.impactVolume = pImpactVolume;
		return damage;
	}

	public void PlayBulletTimeSoundEffect()
	{
		AudioManager.INSTANCE.PlaySoundLocal("effect_slowmotion", base.transform.position);
	}

	/// <summary>
	/// Only in single player and only at normal speed, so overlapping requests are ignored. The
	/// scale is restored after real-time seconds, so the slowdown cannot stretch its own length.
	/// </summary>
	public void ActivateBulletTime(float _time, float _scale = 0.5f)
	{
		if (GI.IsMultiPlayer() || Time.timeScale != 1f)
		{
			return;
		}
		AudioManager.INSTANCE.PlaySoundLocal("effect_slowmotion", base.transform.position);
		StartCoroutine(BulletTimeRoutine(_time, _scale));
	}

	private IEnumerator BulletTimeRoutine(float _time, float _scale)
	{
		Time.timeScale = _scale;
		yield return new WaitForSecondsRealtime(_time);
		Time.timeScale = 1f;
	}

	/// <summary>
	/// Skipped until the game is initialized, a headset exists and no save is loading. On every
	/// peer, a change in RealHealth from the last seen value raises health-change events, a drop
	/// also raises hit events built from the last replicated hit info (proxies flash red), and
	/// reaching 0 or below raises death once, latched by _networkedDeathCalled.
	/// </summary>
	public override void Update()
	{
		if (!GI.initialized || GI.playerHeadset == null || GI.runSaveManager.isInLoadRoutine)
		{
			return;
		}
		hitCooldownTimerPrimary -= GameHandler.DELTA_TIME;
		hitCooldownTimerSecondary -= GameHandler.DELTA_TIME;
		hitCooldownTimerTertiary -= GameHandler.DELTA_TIME;
		if (networkObject != null && networkObject.IsValid && _lastNetworkedHealth != RealHealth)
		{
			short healthDifference = (short)(RealHealth - _lastNetworkedHealth);
			_lastNetworkedHealth = RealHealth;
			if (healthDifference != 0)
			{
				OnNetworkHealthChanged(healthDifference);
				InvokeHealthChangedNetwork(healthDifference);
			}
			if (healthDifference < 0 && Health > short.MinValue)
			{
				LivingBase.NetworkLivingInfo livingInfo = NetworkLivingInfoRef;
				Vector3 lastHitPosition = NetworkLivingInfoRef.lastHitPosition;
				HitEventInfosNetwork hitInfos = new HitEventInfosNetwork(DamageType.GetDamageTypeById(livingInfo.lastHitDamageType), lastHitPosition, livingInfo.lastHitDamage, (bool)livingInfo.lastHitCritical);
				OnHitNetwork(hitInfos);
				InvokeHitEventNetwork(hitInfos);
				if (!HasStateAuthority)
				{
					StartCoroutine(HandleHitFlashOfProxyPlayer());
				}
			}
			if (RealHealth <= 0 && !_networkedDeathCalled)
			{
				LockAuthority();
				_networkedDeathCalled = true;
				OnDeathNetwork();
				InvokeDeathEventNetwork();
			}
		}
		// Everything below runs only on the authority: body yaw follows the headset, climbing
		// helpers show while climbing, and run time counts outside the main menu.
		if (!HasStateAuthority)
		{
			return;
		}
		Vector3 headsetAngles = GameHandler.INSTANCE.playerHeadset.eulerAngles;
		base.transform.eulerAngles = new Vector3(0f, headsetAngles.y, 0f);
		if (!_networkedDeathCalled)
		{
			bool isClimbing = GameHandler.INSTANCE.playerController.CurrentMovementType == PlayerController.MovementType.CLIMBING;
			fadeHelper.gameObject.SetActive(isClimbing);
			climbWallHelper.gameObject.SetActive(isClimbing);
		}
		if (GameHandler.INSTANCE.mainMenu != null && !GameHandler.INSTANCE.mainMenu.inMainMenu)
		{
			runPlayTime += GameHandler.DELTA_TIME;
		}
		// At 2 or less real health, a heartbeat plays every 1.2 s at exactly 2, or every 0.9 s
		// below that, if the setting allows it.
		if (RealHealth <= 2)
		{
			_heartbeatCounter -= GameHandler.DELTA_TIME;
			if (_heartbeatCounter < 0f)
			{
				_heartbeatCounter = ((RealHealth == 2) ? 1.2f : 0.9f);
				if ((bool)GI.mainMenu && GI.mainMenu.settingsObject.IsHeartbeatEnabled())
				{
					AudioManager.INSTANCE.PlaySoundLocal(soundHeartbeat, base.transform.position);
				}
			}
		}
		_currentStepSoundPos = new Vector3(base.transform.position.x, 0f, base.transform.position.z);
		// After each stepSoundDistance of horizontal travel, a 2.5 unit ray cast down from 1 above
		// finds the ground. The camera rig is lifted back to the tile's ground offset plus the
		// seated offset when it has sunk more than 0.025 below it while walking without noclip.
		// Stone, wood and grass materials choose a sound; any other material plays nothing.
		if (!_networkedDeathCalled && Vector3.Distance(_currentStepSoundPos, _lastStepSoundPos) > stepSoundDistance)
		{
			if (Physics.Raycast(base.transform.position + Vector3.up, Vector3.down, out RaycastHit groundHit, 2.5f, LayerMask.GetMask("Ground")))
			{
				WorldGeneratorEvolved generatorAtRealPos = WorldGeneratorEvolved.GetGeneratorAtRealPos(base.transform.position);
				if ((bool)generatorAtRealPos && generatorAtRealPos.GetWorld() != null && !playerController.aprilFoolsGTMovement)
				{
					RoomCreator.RoomFile.TileInRoom tileAtRealPos = generatorAtRealPos.GetTileAtRealPos(base.transform.position);
					if (tileAtRealPos != null && tileAtRealPos.tileId != "empty" && tileAtRealPos.tileId != "blocked")
					{
						Transform cameraRig = GameHandler.INSTANCE.cameraRig;
						if ((bool)cameraRig && cameraRig.position.y < -0.025f + tileAtRealPos.GetGroundOffset() && !Noclip && playerState == PLAYER_STATE.WALKING)
						{
							cameraRig.position = new Vector3(cameraRig.position.x, tileAtRealPos.GetGroundOffset() + GameHandler.INSTANCE.mainMenu.settingsObject.GetSeatedOffset(), cameraRig.position.z);
						}
					}
				}
				PhysicsMaterial groundMaterial = groundHit.collider.transform.GetComponent<Collider>().sharedMaterial;
				string stepSound = null;
				if (groundMaterial == stepStoneMaterial)
				{
					stepSound = soundStoneStep;
				}
				else if (groundMaterial == stepWoodMaterial)
				{
					stepSound = soundWoodStep;
				}
				else if (groundMaterial == stepGrassMaterial)
				{
					stepSound = soundGrassStep;
				}
				if (stepSound != null)
				{
					AudioManager.INSTANCE.PlaySoundLocal(stepSound, base.transform.position);
				}
			}
			_lastStepSoundPos = _currentStepSoundPos;
		}
	}

	/// <summary>
	/// Every peer shows the dead model and saves statistics. Only the authority, outside save
	/// loading, runs the death routine.
	/// </summary>
	protected override void OnDeathNetwork()
	{
		base.OnDeathNetwork();
		playerController.SetMultiplayerModelState(PlayerController.MULTIPLAYER_MODEL_STATE.DEAD);
		GI.playerStatistics.SaveStatistics();
		if (!HasStateAuthority || GI.runSaveManager.isInLoadRoutine)
		{
			return;
		}
		StartCoroutine(OnDeathRoutine());
		// Stops climbing, counts the death for vanilla non-arena runs, marks the player dead,
		// unequips both weapons and raises the death events. In single player it removes the run
		// save, slows time to 0.1, and after 3 real seconds ends the run, either by restarting a
		// challenge run or by showing game over. In multiplayer it polls every 0.1 s while dead.
		// Host migration or a revive ends the routine, and a party wipe ends the run for everyone,
		// with the master client spawning the game-over UI.
		IEnumerator OnDeathRoutine()
		{
			if (GI.playerController.CurrentMovementType == PlayerController.MovementType.CLIMBING)
			{
				GI.playerController.StopClimbing(PlayerHand.HandType.Left);
				GI.playerController.StopClimbing(PlayerHand.HandType.Right);
			}
			if (GI.IsVanillaRun() && !GI.IsInArenaMode())
			{
				ES3.Save("player_amount_deaths", ES3.Load("player_amount_deaths", 0, GI.e3Settings) + 1, GI.e3Settings);
				deathsThisRun++;
			}
			GI.specialEventsGraph.SaveEventGraph();
			if (GI.inventory.IsInventoryOpen())
			{
				GI.inventory.OpenStatScreen();
			}
			isDead = true;
			WeaponBase currentPrimaryWeapon = GI.inventory.currentPrimaryWeapon;
			if ((bool)currentPrimaryWeapon && currentPrimaryWeapon.IsEquipped)
			{
				currentPrimaryWeapon.UnequipWeapon();
			}
			WeaponBase currentSecondaryWeapon = GI.inventory.currentSecondaryWeapon;
			if ((bool)currentSecondaryWeapon && currentSecondaryWeapon.IsEquipped)
			{
				currentSecondaryWeapon.UnequipWeapon();
			}
			GI.InvokeModdingEvent(GI.e_onPlayerDeath, this);
			GI.InvokeModdingEvent(GI.e_onPlayerDeathOrRunComplete, this);
			if (GI.IsSinglePlayer())
			{
				GI.runSaveManager.RemoveSaveForCurrentMode();
				yield return null;
				// The frame wait comes first, so the save is removed before slow motion starts.
				Time.timeScale = 0.1f;
				inMenu = true;
			}
			playerHitEffect.SetRed(true, true);
			AudioManager.INSTANCE.CrossFadeMusicTo(null);
			AudioManager.INSTANCE.PlaySoundLocal("game_over", base.transform.position);
			GI.playerController.useGravity = false;
			GI.playerController.leftHandPhysicsCollider.enabled = (GI.playerController.rightHandPhysicsCollider.enabled = false);
			if (GI.IsMultiPlayer())
			{
				StartCoroutine(ShowDeathEffectAfterDelay());
			}
			while (GI.IsMultiPlayer() && isDead)
			{
				if (GI.networkHandler.IsHostMigration)
				{
					yield break;
				}
				if (GI.GetAllPlayers().All((NetworkHandler.SpawnedPlayerInfo x) => x.playerLiving.isDead) && !GI.debugSettings.DontGoToDeathScreenAfterDeathInMP)
				{
					inMenu = true;
					GI.InvokeModdingEvent(GI.e_onPartyDeath);
					this.RunEnded?.Invoke();
					if (!GI.debugSettings.SpeedUpAnimationsAndTransitions)
					{
						yield return new WaitForSeconds(3f);
					}
					playerHitEffect.SetRed(false, true);
					GI.ChangePlayerMoveSpeed(0f);
					GI.playerController.SetSecondaryVelocity(Vector3.zero);
					GI.inventory.ClearInventory();
					if (GI.IsMasterClient())
					{
						// Players are sent to a far-off point so nothing in the level reaches them
						// before the game-over UI spawns a second later.
						GI.TeleportAllPlayersTo(Vector3.one * 1000f);
						yield return new WaitForSeconds(1f);
						SpawnGameOverUi();
					}
					yield break;
				}
				yield return new WaitForSeconds(0.1f);
			}
			if (!GI.IsSinglePlayer())
			{
				yield break;
			}
			yield return new WaitForSecondsRealtime(3f);
			playerHitEffect.SetRed(false, true);
			Time.timeScale = 1f;
			yield return null;
			this.RunEnded?.Invoke();
			GameHandler.INSTANCE.TeleportTo(Vector3.one * 1000f, false);
			GameHandler.INSTANCE.ChangePlayerMoveSpeed(0f);
			GameHandler.INSTANCE.playerController.useGravity = false;
			GameHandler.INSTANCE.playerController.SetSecondaryVelocity(Vector3.zero);
			GameHandler.INSTANCE.inventory.ClearInventory();
			if (GameHandler.INSTANCE.IN_CHALLENGE_RUN)
			{
				GI.StartCoroutine(ADVRAnalyticsSender.SendChallengeAnalytics("DEATH"));
				GI.afterLoadBehavior = GameHandler.LOAD_BEHAVIOR.SPAWN_CHALLENGE_RUN;
				GameHandler.INSTANCE.EndRun(true, false, false);
			}
			else
			{
				SpawnGameOverUi();
			}
			yield return null;
		}
	}

	/// <summary>
	/// After 2.5 s, the red death overlay is swapped for a faint tinted effect that lasts 2 s.
	/// </summary>
	private IEnumerator ShowDeathEffectAfterDelay()
	{
		yield return new WaitForSeconds(2.5f);
		playerHitEffect.SetRed(false, true);
		playerHitEffect.EnableActiveEffect(new Color(0.56078434f, 0.91764706f, 0.9490196f, 0.033f), 2f, false);
	}

	/// <summary>
	/// Revive runs only once replicated health is positive. Otherwise the reset death latch would
	/// let Update fire death again straight away.
	/// </summary>
	private IEnumerator CheckAfterPlayerHealthIsCorrect()
	{
		yield return new WaitUntil(() => RealHealth > 0);
		Revive();
	}

	/// <summary>
	/// Spawns the game-over prefab at the player's position through the network runner, with a hook
	/// from DestroyOnHostMigration.
	/// </summary>
	private void SpawnGameOverUi()
	{
		NetworkRunner.OnBeforeSpawned onBeforeSpawned = DestroyOnHostMigration.OnBeforeSpawned(gameOverUI, true);
		Runner.Spawn(gameOverUI, base.transform.position, Quaternion.identity, null, onBeforeSpawned);
	}

	public bool IsHardModeUnlocked()
	{
		// Hard mode needs at least 3 saved wins, read through GI.playerLiving.
		return GI.playerLiving.TotalWins >= 3;
	}

	/// <summary>
	/// Returns 1 outside hard mode, except on the home base floor. Otherwise it returns 1 plus each
	/// modifier's level × difficultyPerLevel, plus 0.001. Modifiers at level 2 × 0.1 and level 1 ×
	/// 0.25 give 1.451.
	/// </summary>
	public float GetDifficultyMultiplier()
	{
		if (!inHardMode && GI.currentFloor != DUNGEON_FLOOR.HOME_BASE)
		{
			return 1f;
		}
		float multiplier = 1f;
		foreach (RunModifierInterpreter.RunModifierDiskRepresentation item in GameHandler.INSTANCE.runModifierInterpreter.runModifiersOnDisk)
		{
			multiplier += (float)item.CurrentLevel * item.difficultyPerLevel;
		}
		return multiplier + 0.001f;
	}

	/// <summary>
	/// Clears the death latch and sets the last seen health to short.MaxValue, so the next Update
	/// treats the current health as a change.
	/// </summary>
	public void Revive()
	{
		UnlockAuthority();
		this.Revived?.Invoke(this);
		_lastNetworkedHealth = short.MaxValue;
		_networkedDeathCalled = false;
		base.enabled = true;
		isDead = false;
		CauseOfDeath = "unknown";
	}

	/// <summary>
	/// Runs on every peer: it restores the model and plays the pickup sound, and non-authority
	/// peers refresh mismatched name tags once. The authority restores Health before MaxHealth, and
	/// the MaxHealth setter then clamps it, so health 6 with 4 containers ends at 4. Every peer
	/// reapplies cosmetics and waits for positive health before calling Revive.
	/// </summary>
	[Rpc(RpcSources.All, RpcTargets.All)]
	public void RpcRevivePlayer(short pHealthAmount, short pHeartContainersAmount, bool disableFade)
	{
		playerController.SetMultiplayerModelState(PlayerController.MULTIPLAYER_MODEL_STATE.DEFAULT);
		AudioManager.INSTANCE.PlaySoundLocal("item_etherealheart_pickup", base.transform.position);
		if (!HasStateAuthority && !ES3.Load("has_seen_multiplayer_revive_hint", false, GI.e3Settings))
		{
			foreach (PlayerMPTag tag in playerController.nameTags)
			{
				if (tag.textPlayerName.text != playerController.GetPlayerDisplayName())
				{
					tag.UpdatePlayerNameTag();
				}
			}
			ES3.Save("has_seen_multiplayer_revive_hint", true, GI.e3Settings);
		}
		if (HasStateAuthority)
		{
			inMenu = false;
			Health = pHealthAmount;
			MaxHealth = pHeartContainersAmount;
			playerHitEffect.SetRed(false, disableFade);
			if (disableFade)
			{
				playerHitEffect.DisableActiveEffect();
			}
			GI.playerController.useGravity = true;
			GI.playerController.leftHandPhysicsCollider.enabled = (GI.playerController.rightHandPhysicsCollider.enabled = true);
			// MoveSpeed exists only on the authority, which is the only place this branch runs.
			GI.playerController.SetSlidingMovementSpeed(MoveSpeed.GetValueFloat());
			if (GI.currentFloor != DUNGEON_FLOOR.HOME_BASE)
			{
				AudioManager.INSTANCE.CrossFadeMusicTo(AudioManager.INSTANCE.GetCurrentFloorMusic());
			}
			GI.InvokeModdingEvent(GI.e_onPlayerRevive);
		}
		playerController.playerNetworkModel.ApplyModel(playerController.GetPlayerCosmetics());
		StartCoroutine(CheckAfterPlayerHealthIsCorrect());
	}

	/// <summary>
	/// Authority only. The "scale" multiplier on MoveSpeed is replaced by the goal, so a scale of
	/// 0.5 halves move speed. The transform then eases toward the goal with SmoothDamp until within
	/// 0.075 and snaps to it. The velocity variable is captured by the local coroutine, so its
	/// value carries from frame to frame.
	/// </summary>
	public override void ScaleTo(float goalScale, float time = 1f)
	{
		if (HasStateAuthority)
		{
			float x = GameHandler.INSTANCE.playerController.transform.localScale.x;
			MoveSpeed.ChangeMultiplier("scale", goalScale);
			if (!Mathf.Approximately(x, goalScale))
			{
				GI.InvokeModdingEvent(GI.e_onPlayerValueChanged, "playerScale");
			}
			float velocity = 0f;
			this.StartCoroutine(ScaleOverTime());
			IEnumerator ScaleOverTime()
			{
				Transform playerTra = GameHandler.INSTANCE.playerController.transform;
				while (Mathf.Abs(playerTra.localScale.x - goalScale) > 0.075f)
				{
					playerTra.localScale = Vector3.one * Mathf.SmoothDamp(playerTra.localScale.x, goalScale, ref velocity, time);
					yield return null;
				}
				playerTra.localScale = Vector3.one * goalScale;
			}
		}
	}

	public float GetPlayerScale()
	{
		return GameHandler.INSTANCE.playerController.transform.localScale.x;
	}

	public override float DoHit(NetworkObject source, short damage)
	{
		return base.DoHit(source, damage);
	}

	/// <summary>
	/// The hit effect is skipped once the player is dead. OnEnable and OnDisable keep this
	/// subscription paired.
	/// </summary>
	private void PlayerLiving_HitEventNetwork(HitEventInfosNetwork infos)
	{
		if ((bool)playerHitEffect && !isDead)
		{
			playerHitEffect.DoHitEffect();
		}
	}

	/// <summary>
	/// Ignores the damage and type it is given and deals 1 through DoHit, which then uses Mortality
	/// anyway.
	/// </summary>
	public override void DoEffectHit(short damage, DamageType damageType)
	{
		DoHit(networkObject, 1);
	}

	/// <summary>
	/// Sets a red emission of 0.9 on the proxy head renderers, holds it for 0.35 s, then fades it
	/// at 1.75 per second, roughly 0.5 s. Reading material gives each renderer its own material
	/// instance, and the filter skips renderers destroyed in the meantime.
	/// </summary>
	private IEnumerator HandleHitFlashOfProxyPlayer()
	{
		List<MeshRenderer> lMeshRends = playerController.headMPReference.GetComponentsInChildren<MeshRenderer>().ToList();
		float col = 0.9f;
		foreach (MeshRenderer item in lMeshRends.Where((MeshRenderer meshRenderer) => meshRenderer))
		{
			item.material.EnableKeyword("_EMISSION");
			item.material.SetColor(_emissionColor, new Color(col, 0f, 0f));
		}
		yield return new WaitForSeconds(0.35f);
		while (col > 0f)
		{
			col -= GameHandler.DELTA_TIME * 1.75f;
			foreach (MeshRenderer meshRend in lMeshRends.Where((MeshRenderer meshRenderer) => meshRenderer))
			{
				meshRend.material.SetColor(_emissionColor, new Color(Mathf.Max(0f, col), 0f, 0f));
			}
			yield return null;
		}
	}

	/// <summary>
	/// Before Spawned creates the stats, every hit is rejected. When Util.IsValid accepts the
	/// evasion value, the hit counts as evaded: the evade event, a cooldown and a sound, with no
	/// damage.
	/// </summary>
	public override bool IsDoHitValid(DamageType damageType)
	{
		if (EvasionChance == null)
		{
			return false;
		}
		if (Util.IsValid(EvasionChance.GetValueFloat()))
		{
			GI.InvokeModdingEvent(GI.e_onPlayerEvade);
			hitCooldownTimerPrimary = hitCooldown;
			AudioManager.INSTANCE.PlaySoundLocal("player_evade", base.transform.position);
			return false;
		}
		return base.IsDoHitValid(damageType);
	}

	private void OnEnable()
	{
		HitEventNetwork += PlayerLiving_HitEventNetwork;
	}

	private void OnDisable()
	{
		HitEventNetwork -= PlayerLiving_HitEventNetwork;
	}

	/// <summary>
	/// Prepares a new run on the authority, which needs Luck, ShopDiscount and MoveSpeed. MaxHealth
	/// is set before Health so health fills to 6, or to 1 with the debug flag. Draining with
	/// short.MaxValue empties every heart slot. Clearing the stats removes the NG+ addend, which
	/// newGamePlusLevel adds back further down, so that assignment must stay after the clears. The
	/// April-fools multiplier is also applied after clearing for the same reason.
	/// </summary>
	public void ResetPlayerStats()
	{
		timeOfRunStart = Time.time;
		isDead = false;
		CauseOfDeath = "unknown";
		inHardMode = false;
		GI.itemInterpreter.activePickupsInOrder = new List<ItemInterpreter.PickupDiskRepresentation>();
		GI.itemInterpreter.activePickupsFromPlayers = new Dictionary<PlayerRef, Dictionary<ItemInterpreter.PickupDiskRepresentation, int>>();
		GI.itemInterpreter.currentUsable = null;
		GI.activePickupSlot.UpdateActivePickupSlot(null);
		MaxHealth = 6;
		Health = (short)((!GI.debugSettings.StartRunAsNearlyDeadPerson) ? MaxHealth : 1);
		RemoveEtherealHealth(short.MaxValue);
		PrimaryDamage.ClearAllCustomAddendsAndMultipliers();
		SecondaryDamage.ClearAllCustomAddendsAndMultipliers();
		PrimaryCritChance.ClearAllCustomAddendsAndMultipliers();
		SecondaryCritChance.ClearAllCustomAddendsAndMultipliers();
		ShopDiscount.ClearAllCustomAddendsAndMultipliers();
		Luck.ClearAllCustomAddendsAndMultipliers();
		EvasionChance.ClearAllCustomAddendsAndMultipliers();
		MoveSpeed.ClearAllCustomAddendsAndMultipliers();
		Mortality.ClearAllCustomAddendsAndMultipliers();
		CritDamage.ClearAllCustomAddendsAndMultipliers();
		hitCooldown = _defaultHitCooldown;
		_probabilityForChampionEnemy = 0.05f;
		runPlayTime = 0f;
		networkedFreeStoreItems = 0;
		FoundCrystalsThisRun = 0;
		GI.runSaveManager.wasRunLoaded = false;
		roomWherePlayerIs = null;
		_inShop = (_inBoss = false);
		UnregisterAllInvincibility();
		// Iterates a copy of the active potions before the list itself is cleared.
		foreach (PotionInterpreter.PotionDiskRepresentation item in GI.potionInterpreter.activePotions.ToList())
		{
			item.ClearEffects();
		}
		GI.potionInterpreter.activePotions.Clear();
		if (playerController.aprilFoolsGTMovement)
		{
			MoveSpeed.ChangeMultiplier("april_fools_gt_movement", 0.2f);
		}
		CurrentCash = (GI.debugSettings.StartRunAsRichPerson ? 500 : 0);
		CurrentKeys = (GI.debugSettings.StartRunAsRichPerson ? 50 : 0);
		if (GI.debugSettings.StartRunAsInvinciblePerson)
		{
			GI.playerLiving.RegisterInvincibility("StartRunAsInvinciblePerson");
		}
		statsNewRelicsFoundThisRun.Clear();
		statsJournalPagesCollectedThisRun.Clear();
		statsNewBestiaryEntriesThisRun.Clear();
		statsMilestonesUnlockedThisRun.Clear();
		statsNewPOIsFoundThisRun.Clear();
		statsEnemiesKilledThisRun.Clear();
		statsNewWeaponPartsFoundThisRun.Clear();
		statsNewGrandLibraryCoinsDonatedThisRun = 0;
		statsBeastBloodCollectedThisRun.Clear();
		deathsThisRun = 0;
		duplicateEnemyMultiplier = 0f;
		_savedRunValues.Clear();
		ClearEnemiesLeftInRoom();
		playerController.playerStatsUI.playerHP.gameObject.SetActive(true);
		playerController.CurrentRunLoadStage = default(PlayerController.RunLoadStage);
		currentKills = 0;
		newGamePlusLevel = GameHandler.INSTANCE.debugSettings.NewGamePlusLevel;
		SealedRoomStarted = false;
		if (GameHandler.INSTANCE.inventory != null)
		{
			GameHandler.INSTANCE.inventory.ClearInventory();
		}
		// Progresses whose npcId contains "blacksmith" have their events unregistered for the new
		// run.
		foreach (ProgressHandler.ProgressDiskRepresentation progress in GameHandler.INSTANCE.progressHandler.progressesOnDisk)
		{
			if (progress.npcId.Contains("blacksmith"))
			{
				progress.UnregisterEvents();
			}
		}
	}
}
