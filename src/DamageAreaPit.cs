using UnityEngine;

/// <summary>
/// Trigger at the bottom of a pit: the local player who falls in is put back on the nearest
/// visited solid tile (which costs a hit); creatures that fall in die.
/// </summary>
public class DamageAreaPit : MonoBehaviour
{
    private void OnTriggerEnter(Collider other)
    {
        var gameHandler = GameHandler.INSTANCE;
        if (other.gameObject.IsPlayerTag())
        {
            if (!gameHandler.playerLiving.isDead)
                gameHandler.playerLiving.TeleportToNearestSolidTile(true);
            return;
        }

        var living = other.GetComponentInParent<LivingBase>();
        if (living == null || living is PlayerLiving || !living.HasStateAuthority || living.Health <= 0)
            return;
        living.DoHit(null, (short)Mathf.Min(short.MaxValue, living.Health + 1), DamageType.PIT, living.GetCenterInWorld());
    }
}
