/*
 * Base for reactions when the walking AI cannot reach a player: Start hooks both AIWalkToEnemy
 * events to abstract handlers that subclasses implement.
 */
using UnityEngine;
using Fusion;

[RequireComponent(typeof(AIWalkToEnemy))]
public abstract class AICantReachPlayer : NetworkBehaviour
{
    protected AIWalkToEnemy _aiWalkToEnemy;

    public virtual void Start()
    {
        _aiWalkToEnemy = GetComponent<AIWalkToEnemy>();
        _aiWalkToEnemy.OnIgnorePlayerIfBelow += _aiWalkToEnemy_OnIgnorePlayerIfBelow;
        _aiWalkToEnemy.OnPathCalculated += _aiWalkToEnemy_OnPathCalculated;
    }

    public abstract void _aiWalkToEnemy_OnPathCalculated(bool foundPath);

    public abstract void _aiWalkToEnemy_OnIgnorePlayerIfBelow();
}
