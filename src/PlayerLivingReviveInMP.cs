/*
 * Turns a dead remote player into a usable item that the local player can use to revive them.
 * Network death and revive events switch usability, highlight and layer. Only copies without state
 * authority react to those events. The revived player's health is paid from the reviver's own
 * health.
 */
using UnityEngine;

public class PlayerLivingReviveInMP : ItemBase
{
    PlayerLiving _playerLiving;

    public override void Spawned()
    {
        base.Spawned();
        _playerLiving = GetComponent<PlayerLiving>();
        _playerLiving.DeathEventNetwork += _playerLiving_DeathEventNetwork;
        _playerLiving.Revived += _playerLiving_Revived;

        // Starts as an item that cannot be used or grabbed and shows no highlight.
        isUsable = false;
        isGrabbable = false;
        highlightInfoBehaviour = HIGHLIGHT_INFO_BEHAVIOUR.DONT_SHOW;
    }

    private void _playerLiving_Revived(LivingBase l)
    {
        // Only other clients' copies react, so a player never becomes usable on their own screen.
        if (!HasStateAuthority)
        {
            ADVRLogger.Log("REVIVED EVENT RECEIVED");
            isUsable = false;
            highlightInfoBehaviour = HIGHLIGHT_INFO_BEHAVIOUR.DONT_SHOW;
            _playerLiving.gameObject.layer = LayerMask.NameToLayer("IgnoreGround");
        }
    }

    private void _playerLiving_DeathEventNetwork(LivingBase l)
    {
        if (!HasStateAuthority)
        {
            ADVRLogger.Log("DEATH EVENT RECEIVED!");
            isUsable = true;
            highlightInfoBehaviour = HIGHLIGHT_INFO_BEHAVIOUR.SHOW_ALWAYS;
            // The Item layer lets the dead body be found for interaction.
            _playerLiving.gameObject.layer = LayerMask.NameToLayer("Item");
        }
    }

    public override void OnUseStart()
    {
        base.OnUseStart();

        // A dead local player cannot revive anyone.
        if (GI.playerLiving.isDead)
            return;

        if (_playerLiving.isDead)
        {
            // Half the reviver's health, capped at the target's maximum. For example, with
            // RealHealth 50 and MaxHealth 100, the reviver loses 25 and the target returns with 25
            // of 100.
            short reviveHealth = (short)Mathf.Min(_playerLiving.MaxHealth, GameHandler.INSTANCE.playerLiving.RealHealth / 2);
            short maxHealth = _playerLiving.MaxHealth;

            // With a maximum of 0, the target gets 2 of 2. The reviver pays at most 2 and always
            // keeps at least 1, so with RealHealth 1 nothing is removed.
            if (_playerLiving.MaxHealth == 0)
            {
                reviveHealth = 2;
                maxHealth = 2;
                GI.playerLiving.RemoveHealth((short)Mathf.Min((GI.playerLiving.RealHealth - 1), 2));
            }
            else
            {
                GI.playerLiving.RemoveHealth(reviveHealth);
            }

            // Reached when the reviver has 1 health, since 1 / 2 gives 0. No revive is sent, and
            // the layer and highlight are left unchanged.
            if (reviveHealth <= 0)
                return;

            _playerLiving.RpcRevivePlayer(reviveHealth, maxHealth, true);
        }

        // Runs whether or not the target was dead, and hides the interaction prompt on both hands.
        _playerLiving.gameObject.layer = LayerMask.NameToLayer("IgnoreGround");

        highlightInfoBehaviour = HIGHLIGHT_INFO_BEHAVIOUR.DONT_SHOW;
        isUsable = false;

        GI.itemHighlightInfoLeft.UnregisterItemName(this);
        GI.itemHighlightInfoRight.UnregisterItemName(this);
        GI.itemHighlightInfoLeft.Hide(false);
        GI.itemHighlightInfoRight.Hide(false);
    }
}
