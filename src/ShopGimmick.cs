/*
 * Runs a pay-to-use shop machine that takes coins or a key when hit and, 1.3 s later, gives out
 * coins, a key, an ethereal heart or a random prize. A hit only pays out when the shared pools
 * hold enough; the state authority deducts the price, rolls the random prize and broadcasts the
 * outcome by RPC. GiveReward then spawns the reward on the authority only. A per-machine hash
 * seeds each roll and is rehashed after every use. A 1-in-101 random roll triggers RpcJackpot,
 * which boosts stats on every peer and sprays coins, keys and a crystal.
 */
using System.Collections;
using Fusion;
using UnityEngine;

public class ShopGimmick : ADVRNetworkBehaviour
{
    /// <summary>
    /// Base win chance for the random-prize machine. With the default 0.275, the "i_have_a_system"
    /// upgrade raises it to 0.35, so the roll gets bounds 0.10 to 0.40.
    /// </summary>
    public float chanceToWin = 0.275f;
    public enum GIMMICK_TYPE
    {
        KEY_FOR_10_COINS,
        COINS_5_FOR_1_KEY,
        RANDOM_STUFF_FOR_5_COINS,
        HEAL_FOR_25_COINS
    }


    [Header("Base Config")]
    public Transform spitOutPos;
    public TMPro.TextMeshPro txtEntryPrice;
    /// <summary>
    /// Health component of this machine; its network hit event is what triggers a use.
    /// </summary>
    private LivingBase _lb;
    
    [Header("Gambling Config")]
    public GameObject regularInfo;
    public GameObject jackpotInfo;
    public ParticleSystem particlesLoss;
    public ParticleSystem particlesWin;
    public ParticleSystem particlesJackpot;

    /// <summary>
    /// Number of completed uses, which sets the heal price at 25 + 5 per use.
    /// </summary>
    private int _timesUsed = 0;
    /// <summary>
    /// True while a use or the jackpot sequence is running; hits are ignored until it is cleared.
    /// </summary>
    private bool _hasBeenHit = false;
    public GIMMICK_TYPE gimmickType;
    private Animator _animo;
    private ADVRNetworkAnimator _networkAnimator;
    private ParticleSystem _gimmickParticles;

    /// <summary>
    /// Seed for the win roll and the prize pick; it advances after each use.
    /// </summary>
    private int _hash;
    /// <summary>
    /// Outcome of the current use; the fixed trades leave it true.
    /// </summary>
    private bool _willWin;

    void Start()
    {
        _lb = GetComponent<LivingBase>();
        _networkAnimator = GetComponent<ADVRNetworkAnimator>();
        _lb.HitEventNetwork += ShopGimmick_HitEventNetworked;
        _animo = GetComponent<Animator>();
        _gimmickParticles = GetComponentInChildren<ParticleSystem>();
        
        // Seeds from the machine's position plus the local player id, so each machine and player
        // start from their own sequence.
        _hash = Util.Hash(Util.GetHashFromPosition(transform.position) + Runner.LocalPlayer.PlayerId);
        
        // Keeps the machine only when every player has bought "jackpot_junction".
        if (!GI.progressHandler.GetProgressById("jackpot_junction").IsBoughtByAllPlayers())
        {
            gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Lets other code replace the seed, so peers can share one roll sequence.
    /// </summary>
    public void SetHash(int h)
    {
        _hash = h;
    }

    private void ShopGimmick_HitEventNetworked(HitEventInfosNetwork infos)
    {
        // Refills health on every hit, before the busy check, so hits never destroy the machine.
        _lb.Health = _lb.MaxHealth;
        if (_hasBeenHit)
        {
            return;
        }
        
        // Paired with UnlockAuthority at the end of GiveReward, 1.3 s later.
        LockAuthority();
        var playerLiving = GameHandler.INSTANCE.playerLiving;
        bool hasHit = false;
        switch (gimmickType)
        {
            // Only the shared key pool is checked here; the 5 coins are spawned in GiveReward.
            case GIMMICK_TYPE.COINS_5_FOR_1_KEY:
                if (playerLiving.SharedKeyPool > 0)
                {
                    if (HasStateAuthority)
                    {
                        GI.playerLiving.CurrentKeys -= 1;
                    }
                    hasHit = true;
                }
                break;
            case GIMMICK_TYPE.HEAL_FOR_25_COINS:
                // The price grows with use: 25 coins on the first use, 30 on the second, 35 on the
                // third.
                if (playerLiving.SharedCashPool >= (25 + _timesUsed * 5))
                {
                    if (HasStateAuthority)
                    {
                        GI.playerLiving.CurrentCash -= 25 + (_timesUsed * 5);
                    }
                    hasHit = true;
                }
                break;
            case GIMMICK_TYPE.RANDOM_STUFF_FOR_5_COINS:
                if (playerLiving.SharedCashPool >= 5)
                {
                    if (HasStateAuthority)
                    {
                        GI.playerLiving.CurrentCash -= 5;
                    }
                    hasHit = true;
                }
                break;
            case GIMMICK_TYPE.KEY_FOR_10_COINS:
                if (playerLiving.SharedCashPool >= 10)
                {
                    if (HasStateAuthority)
                    {
                        GI.playerLiving.CurrentCash -= 10;
                    }
                    hasHit = true;
                }
                break;
        }

        if (hasHit)
        {
            // The fixed trades always pay out; only the random-prize case below can turn this
            // false.
            _willWin = true;
            
            if (gimmickType == GIMMICK_TYPE.RANDOM_STUFF_FOR_5_COINS)
            {
                if (HasStateAuthority)
                {
                    // Only the authority rolls. Other peers get the result from
                    // RpcTransmitGambleInfo.
                    var chanceToUse = GI.progressHandler.GetProgressById("i_have_a_system").IsBoughtByAllPlayers()
                        ? chanceToWin + 0.075f
                        : chanceToWin;

                    // The 5 coins were already taken above, so this fires when the player has less
                    // than 5 coins left and raises the chance to 0.66.
                    if (GI.playerLiving.CurrentCash < 5)
                    {
                        chanceToUse = 0.66f;
                    }
                    // The bounds sit 0.25 below and 0.05 above the chosen chance. For a chance of
                    // 0.66, that gives 0.41 to 0.71.
                    _willWin = Util.IsValidWithLuckHash(GameHandler.INSTANCE.playerLiving.Luck.GetGroupValueFloat(false), chanceToUse - 0.25f, chanceToUse + 0.05f, chanceToUse, _hash);
                    // Sends the outcome to every peer so all of them play the matching sound and
                    // particles.
                    RpcTransmitGambleInfo(_willWin);
                }
            }
            else
            {
                AudioManager.INSTANCE.PlaySoundLocal("prop_shop_gimmick_working", _lb.GetCenterInWorld(), 1, 1, null);
            }

            if (HasStateAuthority)
            {
                _networkAnimator.SetTrigger("Working");
            }
            _hasBeenHit = true;
            _gimmickParticles.Play();
            _timesUsed++;
            
            // This delay matches the 1.3 s wait in IeTransmit, so the prize appears as the win or
            // loss particles fire.
            Invoke("GiveReward", 1.3f);
        }
    }

    /// <summary>
    /// Runs on every peer, counts a gamble in its statistics and starts the local feedback.
    /// </summary>
    [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
    private void RpcTransmitGambleInfo(bool lWillWin)
    {
        StartCoroutine(IeTransmit(lWillWin));
        GI.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.TOTAL_AMOUNT_OF_GAMBLES, 1);
    }

    private IEnumerator IeTransmit(bool lWillWin)
    {
        // The sound plays at once; the particles wait until the prize is handed out.
        AudioManager.INSTANCE.PlaySoundLocal(lWillWin ? "prop_shop_gimmick_working" : "prop_shop_gimmick_loss", _lb.GetCenterInWorld(), 1f, 1f, null);

        yield return new WaitForSeconds(1.3f);
        
        if (lWillWin)
        {
            particlesWin.Play();
        }
        else
        {
            particlesLoss.Play();
        }
    }

    /// <summary>
    /// Runs on every peer. It switches the info display to the jackpot view, saves the achievement
    /// and registers the bonuses.
    /// </summary>
    [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
    private void RpcJackpot()
    {
        particlesJackpot.Play();
        jackpotInfo.gameObject.SetActive(true);
        regularInfo.gameObject.SetActive(false);

        ES3.Save("ach_hit_jackpot", true, GameHandler.INSTANCE.e3Settings);

        GI.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.TOTAL_AMOUNT_OF_JACKPOTS, 1);

        // These addends register on each peer's own player, so every player gets the damage and
        // crit bonus.
        GI.playerLiving.PrimaryDamage.RegisterAddend("jackpot", 1f);
        GI.playerLiving.SecondaryDamage.RegisterAddend("jackpot", 1f);
        GI.playerLiving.SecondaryCritChance.RegisterAddend("jackpot", 0.1f);
        GI.playerLiving.PrimaryCritChance.RegisterAddend("jackpot", 0.1f);

        // Luck is added only on the authority, the same peer that reads luck for the roll.
        if (HasStateAuthority)
        {
            GI.playerLiving.Luck.RegisterAddend("jackpot", 0.15f);
        }
        
        StartCoroutine(IeEnd());
    }

    /// <summary>
    /// Waits 3 s, then spawns 50 coins 0.15 s apart and 5 keys 0.2 s apart, about 11.5 s in total.
    /// Only then does the machine take hits again.
    /// </summary>
    private IEnumerator IeEnd()
    {
        yield return new WaitForSeconds(3f);
        var spawnPos = spitOutPos.transform.position;
        
        _hasBeenHit = true;
        for (int i = 0; i < 50; i++)
        {
            yield return new WaitForSeconds(0.15f);
            if (HasStateAuthority)
            {
                GI.SpawnObjectNetwork("item_coin", spawnPos);
            }
        }

        for (int i = 0; i < 5; i++)
        {
            yield return new WaitForSeconds(0.2f);
            if (HasStateAuthority)
            {
                GI.SpawnObjectNetwork("item_key", spawnPos);
            }
        }

        if (HasStateAuthority)
        {
            GI.specialEventsGraph.TrySpawnCrystal(AugmentCrystalId.WonJackpot, spawnPos);
        }
        
        _hasBeenHit = false;
        particlesJackpot.Stop();
        jackpotInfo.gameObject.SetActive(false);
        regularInfo.gameObject.SetActive(true);
    }

    void GiveReward()
    {
        _hasBeenHit = false;
        _gimmickParticles.Stop();

        // The seed advances before the prize pick, so the pick does not reuse the number that
        // decided the win.
        _hash = Mathf.Abs(Util.Hash(_hash));
        if (gimmickType == GIMMICK_TYPE.HEAL_FOR_25_COINS)
        {
            // _timesUsed has already grown by one, so after the first heal the price label shows
            // 30.
            txtEntryPrice.text = (25 + _timesUsed * 5).ToString();
        }

        UnlockAuthority();
        // Every peer gets the state reset above, but only the authority spawns rewards.
        if (!HasStateAuthority)
        {
            return;
        }
        
        switch (gimmickType)
        {
            case GIMMICK_TYPE.COINS_5_FOR_1_KEY:
                GI.SpawnObjectsNetwork("item_coin", 5, spitOutPos.transform.position);
                GI.InvokeModdingEvent(GI.e_onSlotMachineGamble, "coins_to_key", true);
                break;
            case GIMMICK_TYPE.HEAL_FOR_25_COINS:
                GI.SpawnObjectNetwork("item_ethereal_heart", spitOutPos.transform.position);
                GI.InvokeModdingEvent(GI.e_onSlotMachineGamble, "coins_to_protection", true);
                break;
            case GIMMICK_TYPE.RANDOM_STUFF_FOR_5_COINS:
                if (_willWin)
                {
                    // For rand from 0 to 100, the weights are: coins 41, potato 5, key 10, orb 15,
                    // upgrade 20, wisp 9 and jackpot 1.
                    int rand = _hash % 101;
                    if (rand <= 40)
                    {
                        // A negative seed gives a negative rand, which lands in this branch and
                        // spawns nothing.
                        if (rand > -1)
                        {
                            // Gives 6 to 11 coins; for example, a seed ending in a remainder of 4
                            // mod 6 gives 10.
                            GI.SpawnObjectsNetwork("item_coin", 6 + _hash % 6, spitOutPos.transform.position);
                        }
                    }
                    else if (rand <= 45)
                    {
                        GI.SpawnObjectNetwork("item_food_potato", spitOutPos.transform.position);
                    }
                    else if (rand <= 55)
                    {
                        GI.SpawnObjectNetwork("item_key", spitOutPos.transform.position);
                    }
                    else if (rand <= 70)
                    {
                        var prefab = GI.stringToObjectMapper.GetObject("item_orb");
                        GI.QueueInstantiate(prefab, spitOutPos.transform.position, Quaternion.identity, (_, objectNw) =>
                        {
                            // The spawned item takes the current seed, so its own random content
                            // follows the same sequence.
                            objectNw.GetComponent<ItemPotion>().OverrideHash(_hash);
                        }, true);
                    }
                    else if (rand <= 90)
                    {
                        var prefab = GI.stringToObjectMapper.GetObject("item_upgrade_all");
                        GI.QueueInstantiate(prefab, spitOutPos.transform.position, Quaternion.identity, (_, objectNw) =>
                        {
                            objectNw.GetComponent<ItemUpgrade>().OverrideHash(_hash);
                        }, true);
                    }
                    else if (rand <= 99)
                    {
                        GI.SpawnCompanionWisp(spitOutPos.transform.position);
                    }
                    else if (rand == 100)
                    {
                        // Broadcast to every peer, so all of them start the jackpot sequence.
                        RpcJackpot();
                    }
                    
                    if (HasStateAuthority)
                    {
                        // Each random win adds 0.0025 luck, so 40 wins add 0.1.
                        GameHandler.INSTANCE.playerLiving.Luck.RegisterAddend("slot_machine", 0.0025f);
                    }

                    GI.InvokeModdingEvent(GI.e_onSlotMachineGamble, "random_reward", true);
                }
                else
                {
                    GI.InvokeModdingEvent(GI.e_onSlotMachineGamble, "random_reward", false);
                }
                break;
            case GIMMICK_TYPE.KEY_FOR_10_COINS:
                GI.SpawnObjectNetwork("item_key", spitOutPos.transform.position);
                GI.InvokeModdingEvent(GI.e_onSlotMachineGamble, "key_to_coins", true);
                break;
        }
    }
}
