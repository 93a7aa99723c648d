using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[CreateAssetMenu(fileName = "SoundRepository", menuName = "ADVR/Audio/Sound Repository", order = 1)]
public class SoundRepositoryAsset : ScriptableObject
{
    [SerializeField] private List<ADVRSoundEffectSO> _sounds = new List<ADVRSoundEffectSO>();

    public IReadOnlyList<ADVRSoundEffectSO> Sounds => _sounds;

    public void Add(ADVRSoundEffectSO effect)
    {
        if (effect == null) return;
        // This blocks adding the same asset twice, but separate assets can still share an ID.
        if (!_sounds.Contains(effect)) _sounds.Add(effect);
    }

    public void Remove(ADVRSoundEffectSO effect)
    {
        if (effect == null) return;
        _sounds.Remove(effect);
    }

    /// <summary>
    /// Retourne le premier SO dont <c>soundEffectID</c> correspond, ou null.
    /// </summary>
    public ADVRSoundEffectSO GetById(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        // When IDs are duplicated, the first list entry wins. Null slots are skipped.
        return _sounds.FirstOrDefault(s => s != null && s.soundEffectID == id);
    }

    /// <summary>
    /// Validation d'IDs dupliqués : renvoie un dict ID → count des IDs
    /// présents plus d'une fois ; les entrées sans ID sont ignorées.
    /// </summary>
    public Dictionary<string, int> GetDuplicateIdMap()
    {
        var counts = new Dictionary<string, int>();
        foreach (var s in _sounds)
        {
            if (s == null) continue;
            // A null ID is counted under the empty key, so the filter below drops it along with
            // blank IDs.
            string id = s.soundEffectID ?? string.Empty;
            if (!counts.ContainsKey(id)) counts[id] = 0;
            counts[id]++;
        }
        // For example, three assets with ID "hit" yield {"hit": 3}.
        return counts.Where(kv => !string.IsNullOrEmpty(kv.Key) && kv.Value > 1)
                     .ToDictionary(kv => kv.Key, kv => kv.Value);
    }
}
