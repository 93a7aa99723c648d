/*
 * Tracks which paid addons the player owns and maps premium cosmetic ids to the addon that unlocks
 * them. The static constructor builds two lookup tables from fixed data: cosmetic id to addon, and
 * platform to its store ids. InitializeAddons runs one ownership check at a time. That check fills
 * _ownedAddons from the Steam DLC check or from a role grant, and in every case ends by setting
 * LoadedOnce and raising OwnedAddonsRefreshed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Fusion;
using UnityEngine;
using Steamworks;


public class PremiumAddonManager : MonoBehaviour
{
	public enum PremiumAddonId
	{
		None,
		
		SupporterPack
	}
	
	public bool LoadedOnce { get; private set; }
	
	public const string STEAM_PLATFORM_ID = "Steam";
	public const string OCULUS_PLATFORM_ID = "Oculus";
	public const string PS5_PLATFORM_ID = "Playstation 5";
	
	/// <summary>
	/// Cosmetic ids unlocked by each addon. An id listed under two addons would make the static
	/// constructor throw on Dictionary.Add.
	/// </summary>
	private static readonly Dictionary<PremiumAddonId, int[]> _premiumAddonCosmeticIds = new()
	{
		{
			PremiumAddonId.SupporterPack, new[]
			{
				45,
				46,
				47,
				48,
				49,
				50,
				51,
				52,
				57,
				58,
				60,
				61
			}
		}
	};

	/// <summary>
	/// The store id of each addon on each platform; on Steam it is parsed as a uint DLC app id.
	/// </summary>
	private static readonly Dictionary<string, Dictionary<PremiumAddonId, string>> _platformSpecificAddonIdOverride = new()
	{
		{
			STEAM_PLATFORM_ID, new Dictionary<PremiumAddonId, string>
			{
				{ PremiumAddonId.SupporterPack, "YOUR_STEAM_DLC_APP_ID" }
			}
		},
		{
			OCULUS_PLATFORM_ID, new Dictionary<PremiumAddonId, string>
			{
				{ PremiumAddonId.SupporterPack, "supporter-pack" }
			}
		}
	};

	private static readonly Dictionary<int, PremiumAddonId> _premiumCosmeticIdToAddonId = new();
	private static readonly Dictionary<string, List<(string PlatformAddonId, PremiumAddonId AddonId)>> _platformAddonsToAddonId = new();

    public event Action OwnedAddonsRefreshed;
    
	private readonly HashSet<PremiumAddonId> _ownedAddons = new();
	private readonly Dictionary<string, string> _addonToFormattedPrice = new();

	private Coroutine _fetchAddons;

	static PremiumAddonManager()
	{
		ConstructPremiumCosmeticCollections();
	}
	private static void ConstructPremiumCosmeticCollections()
	{
		// premium cosmetic list
		foreach (var addonData in _premiumAddonCosmeticIds)
		{
			foreach (var cosmeticId in addonData.Value)
			{
				_premiumCosmeticIdToAddonId.Add(cosmeticId, addonData.Key);
			}
		}

		// platform addon list form
		foreach (var overridesForPlatform in _platformSpecificAddonIdOverride)
		{
			foreach (var overrideVal in overridesForPlatform.Value)
			{
				if (!_platformAddonsToAddonId.TryGetValue(overridesForPlatform.Key, out var outPlatformList))
				{
					outPlatformList = new List<(string PlatformAddonId, PremiumAddonId AddonId)>();
					_platformAddonsToAddonId.Add(overridesForPlatform.Key, outPlatformList);
				}
				
				// Stored as (store id, addon) pairs so FetchOwnedAddons can check each store id in
				// turn.
				outPlatformList.Add((overrideVal.Value, overrideVal.Key));
			}
		}
	}
	
	public Coroutine InitializeAddons()
	{
		// A second call while a check is running logs an error and returns the running coroutine
		// instead of starting another.
		if (_fetchAddons != null)
		{
			ADVRLogger.LogError("Already fetching owned addons!", null);
			return _fetchAddons;
		}
		
		_fetchAddons = StartCoroutine(FetchOwnedAddons());
		return _fetchAddons;
	}
	private IEnumerator FetchOwnedAddons()
	{
		try
		{
			// This exit comes before the owned set is cleared, so earlier results are kept, and
			// the finally block still marks loading done and raises the event.
			if (!_platformAddonsToAddonId.TryGetValue(GetPlatformIdentifier(), out var addonsForPlatformList) || addonsForPlatformList.Count == 0)
			{
				ADVRLogger.LogEditor("No premium addons for platform.");
				yield break;
			}
			
			_ownedAddons.Clear();
			_addonToFormattedPrice.Clear();

			// A role that grants premium access marks every platform addon as owned without asking
			// Steam.
			bool grantPremiumAddon = GameHandler.INSTANCE.playerController.DoesRoleGrantPremiumAddonAccess(false);

			ADVRLogger.LogEditor($"Is account automatically granted premium addons? {grantPremiumAddon}");

			foreach (var (platformInternalAddonId, addonId) in addonsForPlatformList)
			{
				if (!grantPremiumAddon && !OwnsPlatformAddon(platformInternalAddonId))
				{
					ADVRLogger.LogEditor($"Player does NOT own addon '{addonId}'");
					continue;
				}
				
				ADVRLogger.LogEditor($"Player owns addon '{addonId}'!");
				_ownedAddons.Add(addonId);
			}
		}
		finally
		{
			_fetchAddons = null;
			LoadedOnce = true;
			OwnedAddonsRefreshed?.Invoke();
		}
	}
    
    private bool OwnsPlatformAddon(string addonId)
    {
	    // Checks whether the DLC with this store id is installed; a non-numeric id makes
	    // uint.Parse throw.
	    return SteamApps.BIsDlcInstalled(new AppId_t(uint.Parse(addonId)));
    }

    public void TryCheckoutAddon(PremiumAddonId id, out bool supportsAutomaticRefresh)
    {
	    string platformIdentifier = GetPlatformIdentifier();
	    if (_platformSpecificAddonIdOverride.TryGetValue(platformIdentifier, out var dictForPlatform) && dictForPlatform.TryGetValue(id, out var overrideId))
	    {
		    // Opens the overlay store page with the DLC added to the cart only when the overlay is
		    // enabled; otherwise nothing visible happens.
		    if (SteamUtils.IsOverlayEnabled())
		    {
			    SteamFriends.ActivateGameOverlayToStore(new AppId_t(uint.Parse(overrideId)), EOverlayToStoreFlag.k_EOverlayToStoreFlag_AddToCartAndShow);
		    }
		    
		    // supportsAutomaticRefresh is false on every path, so ownership is not refreshed by
		    // this call.
		    supportsAutomaticRefresh = false;
		    return;
	    }
	    
	    supportsAutomaticRefresh = false;
    }

    public bool TryGetFormattedAddonPrice(PremiumAddonId id, out string formattedPrice)
    {
	    string platformIdentifier = GetPlatformIdentifier();
	    if (_platformSpecificAddonIdOverride.TryGetValue(platformIdentifier, out var dictForPlatform) && dictForPlatform.TryGetValue(id, out var overrideId))
	    {
		    // Prices are keyed by store id, not by PremiumAddonId.
		    return _addonToFormattedPrice.TryGetValue(overrideId, out formattedPrice);
	    }
	    
	    formattedPrice = null;
	    return false;
    }

    public bool OwnsAddon(PremiumAddonId id)
    {
	    if (id == PremiumAddonId.None)
	    {
		    // None is rejected rather than reported as not owned.
		    throw new ArgumentException("PremiumAddonId.None is not supported.");
	    }
	    
	    return _ownedAddons.Contains(id);
    }
    
    private static string GetPlatformIdentifier()
    {
	    // Always returns Steam, so only the Steam entries in the tables are ever looked up.
	    return STEAM_PLATFORM_ID;
    }
    
	public static bool IsPremiumCosmetic(VoxelCosmeticData data, out PremiumAddonId addonId)
	{
		return IsPremiumCosmetic(data.id, out addonId);
	}

	public static bool IsPremiumCosmetic(int id, out PremiumAddonId addonId)
	{
		return _premiumCosmeticIdToAddonId.TryGetValue(id, out addonId);
	}
}
