/*
 * On Start, reads this object's "__generator__" custom data as JSON into beastSpawnInformation.
 */
using UnityEngine;

public class BossBeastTeleportToOutsideRoom : MonoBehaviour
{
    public BossBeastSpawnEnemy.BeastSpawnInformation beastSpawnInformation;

    private void Start() {
        beastSpawnInformation = JsonUtility.FromJson((string)GameHandler.INSTANCE.helperMethods.GetCustomData(gameObject, "__generator__"), typeof(BossBeastSpawnEnemy.BeastSpawnInformation)) as BossBeastSpawnEnemy.BeastSpawnInformation;
    }
}
