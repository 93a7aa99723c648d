using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Every voxel cosmetic of the game, the shop categories they are listed in and the preset colours
/// of each slot. The loaded asset is reachable as INSTANCE.
/// </summary>
[CreateAssetMenu(fileName = "VoxelCosmeticsDatabase", menuName = "Scriptable Objects/Voxel Cosmetics Database")]
public class VoxelCosmeticsDatabase : ScriptableObject
{
    public static VoxelCosmeticsDatabase INSTANCE;

    [Serializable]
    public class Category
    {
        public string id;
        public string translation;
        public Color color = Color.white;
        /// <summary>None for free categories; otherwise the add-on that unlocks its cosmetics.</summary>
        public PremiumAddonManager.PremiumAddonId premiumCategory;
        public bool IsDlc => premiumCategory != PremiumAddonManager.PremiumAddonId.None;
    }

    [Serializable]
    public class SlotPresets
    {
        public CosmeticSlot slot;
        public Color[] colors;
    }

    public List<VoxelCosmeticData> allCosmetics = new();
    public List<Category> categories = new();
    public List<SlotPresets> presets = new();

    private void OnEnable()
    {
        INSTANCE = this;
    }

    public VoxelCosmeticData GetById(int id) => allCosmetics.Find(c => c != null && c.id == id);

    /// <summary>The slot's default cosmetic, or null when the slot has none (e.g. no hat).</summary>
    public VoxelCosmeticData GetDefault(CosmeticSlot slot) => allCosmetics.Find(c => c != null && c.slot == slot && c.isDefault);

    public Color[] GetPresetsForSlot(CosmeticSlot slot) => presets.Find(p => p.slot == slot)?.colors ?? Array.Empty<Color>();
}
