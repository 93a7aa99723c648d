/*
 * Serializable option records: sets of enemy, relic and curse ids that each carry a relative
 * weight defaulting to 1, a labelled choice, and a keyed output whose integer weight defaults to
 * 100.
 */
using System;

[Serializable]
public class EnemySet
{
    public string[] enemyIds = Array.Empty<string>();
    public float weight = 1.0f;
}

[Serializable]
public class RelicSet
{
    public string[] relicIds = Array.Empty<string>();
    public float weight = 1.0f;
}

[Serializable]
public class CurseSet
{
    public string[] curseIds = Array.Empty<string>();
    public float weight = 1.0f;
}

[Serializable]
public class DecideOption
{
    public string label;
}

[Serializable]
public class NextOutput
{
    public string key;
    public int weight = 100;
}
