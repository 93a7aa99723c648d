/*
 * A networked statue that takes one of four costs from the player (health, cash, a key or max
 * health) and drops items from a table chosen by the statue type and its use count. Spawned turns
 * the statue off unless the "devilish_deals" progress is bought by all players; otherwise, one
 * second later, it picks the type from the room's hash. Entering the trigger hooks both hand
 * triggers. Pressing both triggers, or in mock-controller mode the right mouse button or the
 * on-screen button, calls UseSacrificeStatue. That method charges the cost, may kill the statue,
 * sends an RPC that counts the use and advances the shared hash, and then drops items. The death
 * handler gives a final reward and a luck penalty.
 */
using System.Collections;
using Fusion;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

public class SacrificeStatue : ADVRNetworkBehaviour
{
    public string dropId;
    public GameObject textInfo;
    public ParticleSystem sacrificeParticles;
    public int timesSacrificed;
    public TextMeshPro hintText;
    public Color colorHealth;
    public Color colorKeys;
    public Color colorCash;
    public Color colorHPContainer;
    /// <summary>
    /// Statue type from 0 to 3, which selects the cost, reward table, particle color and hint. It
    /// stays 0 until the delayed setup in Spawned runs.
    /// </summary>
    private int _randomStatue;
    /// <summary>
    /// Set after a sacrifice, so that holding both triggers gives only one use until both are
    /// released.
    /// </summary>
    private bool _hasSacrificed;
    private LivingBase _lb;
    private bool _eventsSubscribed;
    private bool _leftPressed;
    private bool _rightPressed;

    /// <summary>
    /// Seed for the drop table. It starts from the room's hash and each RpcOnStatueUsed rehashes
    /// it, so later uses roll different drops.
    /// </summary>
    private int _currentHash;

    public override void Spawned()
    {
        base.Spawned();
        _lb = GetComponent<LivingBase>();
        var noStatue =
            GameHandler.INSTANCE.progressHandler.GetProgressById("devilish_deals");
        // A missing progress entry counts the same as one not bought by every player: the object
        // is deactivated and its LivingBase unregistered before any events or minimap icon are
        // added.
        if (noStatue == null || !noStatue.IsBoughtByAllPlayers())
        {
            gameObject.SetActive(false);
            GI.UnregisterLiving(_lb);
            return;
        }

        _lb.DeathEventNetwork += _lb_DeathEvent;
        GI.playerController.minimap.AddObjectToShowOnMap(gameObject, Minimap.MinimapIconType.SACRIFICE_STATUE);
        // The type is set one second after spawn. Until then _randomStatue is 0 and dropId keeps
        // its serialized value.
        RunInSeconds(1f, () =>
        {
            var room = WorldGeneratorEvolved.GetGeneratorAtRealPos(transform.position)
                .GetRoomAtRealPos(transform.position, true);
            if (room != null)
            {
                // If no room is found, _currentHash stays 0 and the statue becomes type 0
                // (health).
                _currentHash = room.GetConsistentHashCode();
            }

            // The hash picks the type, e.g. a hash of 10 gives 10 % 4 = 2, a keys statue.
            _randomStatue = _currentHash % 4;
            switch (_randomStatue)
            {
                case 0:
                    dropId = "sacrifice_statue_health";
                    ApplyParticleColor(colorHealth);
                    hintText.text = LocalizationInterpreter.GetTranslation("sacrifice_statue_hint_health", "");
                    break;
                case 1:
                    dropId = "sacrifice_statue_coins";
                    hintText.text = LocalizationInterpreter.GetTranslation("sacrifice_statue_hint_coins", "");
                    ApplyParticleColor(colorCash);
                    break;
                case 2:
                    dropId = "sacrifice_statue_keys";
                    hintText.text = LocalizationInterpreter.GetTranslation("sacrifice_statue_hint_keys", "");
                    ApplyParticleColor(colorKeys);
                    break;
                case 3:
                    dropId = "sacrifice_statue_hpcontainers";
                    hintText.text = LocalizationInterpreter.GetTranslation("sacrifice_statue_hint_hpcontainers", "");
                    ApplyParticleColor(colorHPContainer);
                    break;
            }
        });
    }

    void OnGUI()
    {
        // The debug button shows only in mock-controller mode while the player is inside the
        // trigger.
        if (GI.playerController.playerMockController.enabled)
        {
            if (_eventsSubscribed)
            {
                if (GUI.Button(
                        new Rect(Screen.width / 2 - 100, Screen.height / 2 - 100, 200,
                            200),
                        "Sacrifice"))
                {
                    UseSacrificeStatue();
                }
            }
        }
    }

    private void ApplyParticleColor(Color c)
    {
        // This recolors every particle system under the statue, sacrificeParticles included if it
        // is a child. Writing to MainModule applies to the system even though it is a local copy.
        var statueParticles = GetComponentsInChildren<ParticleSystem>();
        foreach (var particles in statueParticles)
        {
            var main = particles.GetComponent<ParticleSystem>().main;
            main.startColor = c;
        }
    }


    /// <summary>
    /// Every instance releases the player's menu state, removes the minimap icon and hides the
    /// prompt. Only the state authority applies the luck penalty and drops the final reward. Each
    /// call raises the champion chance by 0.08.
    /// </summary>
    private void _lb_DeathEvent(LivingBase l)
    {
        GI.playerLiving.ProbabilityForChampionEnemy += .08f;
        var rpos = transform.position + Vector3.up;


        GameHandler.INSTANCE.playerLiving.inMenu = false;
        GI.playerController.minimap.RemoveObjectToShowOnMap(gameObject);

        var menuWatcher = GameHandler.INSTANCE.playerLiving;
        textInfo.SetActive(false);
        if (HasStateAuthority)
            menuWatcher.Luck.RegisterAddend("sacrifice_statue", -.2f, false);
        if (HasStateAuthority)
            switch (_randomStatue)
            {
                case 0:
                    GameHandler.INSTANCE.DropItem("item_upgrade_all:beloved_keepsake", rpos);
                    break;
                case 1:
                    if (Util.IsValid(.07f))
                        GameHandler.INSTANCE.DropItem("item_upgrade_all:velvet_purse", rpos);
                    else
                        GameHandler.INSTANCE.DropItem("item_upgrade_all:old_pouch", rpos);
                    break;
                case 2:
                    if (Util.IsValid(.1f))
                        GameHandler.INSTANCE.DropItem("item_upgrade_all:estate_keys", rpos);
                    else
                        GameHandler.INSTANCE.DropItem("item_upgrade_all:jail_keys", rpos);
                    break;
                case 3:
                    GameHandler.INSTANCE.DropItem("item_upgrade_all:charm_of_a_first_love", rpos);
                    break;
            }

        GI.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.SACRIFICE_STATUES_DESTROYED, 1);
    }

    void OnTriggerEnter(Collider other)
    {
        if (!Util.IsPlayerTag(other.gameObject))
            return;
        // The flag stops a second overlapping collider from hooking the input handlers twice.
        // OnTriggerExit clears it and unhooks them.
        if (_eventsSubscribed) return;
        _eventsSubscribed = true;
        textInfo.SetActive(true);
        var gameHandler = GameHandler.INSTANCE;
        gameHandler.playerLiving.inMenu = true;
        gameHandler.playerController.InputActions.LeftHand.Trigger.performed += Trigger_performed_left;
        gameHandler.playerController.InputActions.LeftHand.Trigger.canceled += Trigger_canceled_left;

        gameHandler.playerController.InputActions.RightHand.Trigger.performed += Trigger_performed_right;
        gameHandler.playerController.InputActions.RightHand.Trigger.canceled += Trigger_canceled_right;
        if (GI.playerController.playerMockController.enabled)
        {
            // Mock mode has no hand triggers, so a coroutine polls the mouse instead.
            // OnTriggerExit stops it.
            StartCoroutine(MockControllerCheck());
        }
    }

    private IEnumerator MockControllerCheck()
    {
        while (enabled)
        {
            // A right click uses the statue once per click. There is no _hasSacrificed check, but
            // UseSacrificeStatue still applies its own cost and cooldown checks.
            if (Mouse.current.rightButton.wasPressedThisFrame)
            {
                UseSacrificeStatue();
            }

            yield return null;
        }
    }

    private void Trigger_canceled_left(InputAction.CallbackContext obj)
    {
        _leftPressed = false;
        // Only releasing both triggers re-arms the statue. Releasing one while the other is held
        // keeps _hasSacrificed set.
        if (!_leftPressed && !_rightPressed)
        {
            _hasSacrificed = false;
        }
    }

    private void Trigger_performed_left(InputAction.CallbackContext obj)
    {
        _leftPressed = true;
        // A use fires when the second trigger goes down while the first is held. For example, left
        // down does nothing; right down uses the statue; releasing right alone does not re-arm it,
        // so pressing right again does nothing until both are up.
        if (!_leftPressed || !_rightPressed || _hasSacrificed || _lb.isDead) return;
        UseSacrificeStatue();
    }

    private void Trigger_canceled_right(InputAction.CallbackContext obj)
    {
        _rightPressed = false;
        if (!_leftPressed && !_rightPressed)
        {
            _hasSacrificed = false;
        }
    }

    private void Trigger_performed_right(InputAction.CallbackContext obj)
    {
        _rightPressed = true;
        if (!_leftPressed || !_rightPressed || _hasSacrificed || _lb.isDead) return;
        UseSacrificeStatue();
    }

    /// <summary>
    /// This runs on every peer, so the use count, effects and hash stay in step across clients.
    /// </summary>
    [Rpc(RpcSources.StateAuthority | RpcSources.All, RpcTargets.All)]
    private void RpcOnStatueUsed()
    {
        timesSacrificed++;
        if (sacrificeParticles)
            sacrificeParticles.Play();
        AudioManager.INSTANCE.PlaySoundLocal("sacrifice_statue_sacrifice", transform.position);
        _currentHash = Util.Hash(_currentHash);
    }

    private void UseSacrificeStatue()
    {
        // The hit cooldown blocks every statue type. The health statue sets it to 2.05 s, which
        // spaces out repeated health sacrifices.
        if (GI.playerLiving.hitCooldownTimerPrimary > 0)
            return;
        switch (_randomStatue)
        {
            case 0:
                // This deals 1 unscaled damage. Death is triggered explicitly if health reaches
                // zero.
                GI.playerLiving.DoHit((NetworkObject)null, 1, DamageType.DONT_SCALE_NEWGAME_PLUS, Vector3.zero, false);
                GI.playerLiving.hitCooldownTimerPrimary = 2.05f;
                if (GI.playerLiving.RealHealth <= 0)
                    GI.playerLiving.OnDeath();
                break;
            case 1:
                // It needs at least 15 in the shared pool and takes 15 from CurrentCash. If the
                // player cannot pay, it returns before any count, RPC or drop.
                if (GI.playerLiving.SharedCashPool >= 15)
                {
                    GI.playerLiving.CurrentCash -= 15;
                }
                else
                {
                    return;
                }

                break;
            case 2:
                if (GI.playerLiving.SharedKeyPool > 0)
                {
                    GI.playerLiving.CurrentKeys -= 1;
                }
                else
                {
                    return;
                }

                break;
            case 3:
                // Max health must be at least 4. For example, max 6 and health 6 become 4 and 4,
                // and health is clamped so it never exceeds the new max.
                if (GI.playerLiving.MaxHealth >= 4)
                {
                    GI.playerLiving.MaxHealth -= 2;
                    GI.playerLiving.Health = (short)Mathf.Min(GI.playerLiving.Health, GI.playerLiving.MaxHealth);
                }
                else
                {
                    return;
                }

                break;
        }


        // The statue dies once the count, read before this use's RPC, reaches 12 for the first
        // three types or 4 for max health. This use still drops its items below.
        switch (_randomStatue)
        {
            case 0:
                if (timesSacrificed >= 12)
                {
                    _lb.OnDeath();
                }

                break;
            case 1:
                if (timesSacrificed >= 12)
                {
                    _lb.OnDeath();
                }

                break;
            case 2:
                if (timesSacrificed >= 12)
                {
                    _lb.OnDeath();
                }

                break;
            case 3:
                if (timesSacrificed >= 4)
                {
                    _lb.OnDeath();
                }

                break;
        }

        RpcOnStatueUsed();
        GI.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.SACRIFICE_STATUES_USED, 1);
        _hasSacrificed = true;
        // Items spawn half a unit in front of the statue and one unit up.
        var rpos = transform.position + transform.forward * .5f + transform.up;
        // The table id adds the use count to the type, e.g. "sacrifice_statue_keys" with count 3
        // becomes "sacrifice_statue_keys_3". The current hash seeds the roll.
        var drops = GameHandler.INSTANCE.DropItemsFromTable(dropId + "_" + timesSacrificed, rpos,
            Vector3.zero, _currentHash);
        if (drops.Length != 0)
        {
            // The spawn sound plays only if the table produced at least one item.
            AudioManager.INSTANCE.PlaySoundLocal("sacrifice_statue_spawn_item", transform.position);
        }
    }


    void OnTriggerExit(Collider other)
    {
        if (!Util.IsPlayerTag(other.gameObject))
            return;
        if (!_eventsSubscribed) return;
        _eventsSubscribed = false;
        var gameHandler = GameHandler.INSTANCE;
        gameHandler.playerLiving.inMenu = false;
        gameHandler.playerController.InputActions.LeftHand.Trigger.performed -= Trigger_performed_left;
        gameHandler.playerController.InputActions.LeftHand.Trigger.canceled -= Trigger_canceled_left;

        gameHandler.playerController.InputActions.RightHand.Trigger.performed -= Trigger_performed_right;
        gameHandler.playerController.InputActions.RightHand.Trigger.canceled -= Trigger_canceled_right;

        // Coroutines are stopped only in mock mode, the only mode that starts MockControllerCheck.
        if (GI.playerController.playerMockController.enabled)
        {
            StopAllCoroutines();
        }

        // The pressed flags are cleared so a trigger held while leaving cannot count as half of
        // the next press.
        _leftPressed = false;
        _rightPressed = false;
        textInfo.SetActive(false);
    }
}
