/*
 * Runs one loot round in an arena: items rise on small podiums, players claim a set number of
 * them, and a paid reroll can replace the offer once per round. The state authority spawns the
 * items in InitializeSpawns and stores them in the networked PodestObjects array. RPCs then
 * animate the podiums and the reroll podium on every peer. Each change to the array hooks pickup
 * events on its items, and the first use or grip sends RpcInteracted, which counts the pickup
 * down. At zero, the leftover items wither and the podiums sink. A player leaving also lowers the
 * count.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Fusion;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Serialization;
using Random = UnityEngine.Random;

public partial class PodestGroupArenaMode : ADVRNetworkBehaviourSimple
{
    public GameObject particlesRelicWitherAway;
    public ParticleSystem rumbleParticles;
    public GameObject rerollPodest;
    public GameObject[] tinyPodests;
    
    /// <summary>
    /// Spawned items, indexed by podium slot, up to ten; a null slot means taken or cleared. Every
    /// change reruns OnPodestObjectsChanged on each peer.
    /// </summary>
    [Networked, Capacity(10), OnChangedRender(nameof(OnPodestObjectsChanged))]
    public NetworkArray<NetworkObject> PodestObjects { get; }
    
    /// <summary>
    /// Pickups still allowed this round; only the state authority writes it, and every change
    /// refreshes the shared arena text.
    /// </summary>
    [Networked, OnChangedRender(nameof(OnNetworkedStuffLeftToPickUpChanged))]
    public int networkedStuffLeftToPickUp { get; set; }
    /// <summary>
    /// True when any entry is a curse upgrade; such rounds never raise the reroll podium.
    /// </summary>
    private bool _isCurseWave;
    /// <summary>
    /// Captured in Start before any animation moves it, so RpcSetUpRerollPodest can return the
    /// podium here before each raise or lower.
    /// </summary>
    private Vector3 _rerollPodestInitialPosition;

    private void OnNetworkedStuffLeftToPickUpChanged()
    {
        ArenaManager.INSTANCE.textCollectRelics.text = $"Collect\n{networkedStuffLeftToPickUp}";
    }
    
    private void Start()
    {
        foreach (GameObject tinyPodest in tinyPodests)
        {
            tinyPodest.SetActive(false);
        }
        
        rerollPodest.SetActive(false);
        _rerollPodestInitialPosition = rerollPodest.transform.position;
    }
    
    public override void Spawned()
    {
        base.Spawned();
        GI.PlayerLeft += GIOnPlayerLeft;
    }

    /// <summary>
    /// The guard keeps the count from going negative: at 1 a leaving player makes it 0, and at 0 it
    /// stays 0.
    /// </summary>
    private void GIOnPlayerLeft(PlayerRef pPlayerRef)
    {
        if (!HasStateAuthority) return;
        if (networkedStuffLeftToPickUp > 0)
        {
            networkedStuffLeftToPickUp--;
        }
    }

    public override void Despawned(NetworkRunner runner, bool hasState)
    {
        base.Despawned(runner, hasState);
        GI.PlayerLeft -= GIOnPlayerLeft;
    }
    
    /// <summary>
    /// Because this runs on every change, an item still present can be subscribed again; the
    /// Contains check in RpcInteracted keeps one item from being counted twice.
    /// </summary>
    private void OnPodestObjectsChanged()
    {
        foreach (var baseInteract in PodestObjects.Where(obj => obj != null).Select(obj => obj.GetComponent<BaseInteract>()))
        {
            RegisterPickupEventsPodest(baseInteract);
        }
    }
    
    public void RerollChoices()
    {
        if (!HasStateAuthority) return;
        // A reroll costs 15; without enough cash, only a local refusal sound plays.
        if (GI.playerLiving.SharedCashPool >= 15)
        {
            GI.playerLiving.CurrentCash -= 15; 
            // Current items are despawned and the array is cleared before the delayed respawn, so
            // old and new items never share slots.
            foreach (NetworkObject obj in PodestObjects.Where(obj => obj != null))
            {
                Runner.Despawn(obj);
            }
            PodestObjects.Clear();
            AudioManager.INSTANCE.PlaySoundNetwork("prop_shop_gimmick_working", transform.position);

            IEnumerator RerollAfterDelay()
            {
                yield return new WaitForSeconds(1f);
                var lootWaveEntries = RerollLootWaveEntries();
                // Passes the current remaining count unchanged and isReroll true, so the podiums
                // stay up and the new items spawn one unit higher, above the already raised
                // podiums.
                InitializeSpawns(lootWaveEntries, networkedStuffLeftToPickUp, true);
            }

            StartCoroutine(RerollAfterDelay());
        }
        else
        {
            AudioManager.INSTANCE.PlaySoundLocal("ui_cant_switch", transform.position);
        }
    }
    
    /// <summary>
    /// Rolls one entry per currently active podium, so a reroll offers as many items as were
    /// originally raised. Each roll's seed is a random value from 100 to 99999 plus the index plus
    /// the world seed.
    /// </summary>
    private List<ArenaWaves.LootWaveWeights.LootWaveEntry> RerollLootWaveEntries()
    {
        var lootWaveEntries = new List<ArenaWaves.LootWaveWeights.LootWaveEntry>();
        int i = 0;
        while (i < tinyPodests.Count(x => x.activeSelf))
        {
            lootWaveEntries.Add(ArenaManager.INSTANCE.runtimeValues.lootWaveWeights.GetRandomWeightedLoot(Random.Range(100, 100000) + i + GI.currentWorldGenerator.seed));
            i++;
        }
        return lootWaveEntries;
    }

    [Rpc(sources: RpcSources.StateAuthority, targets: RpcTargets.All)]
    private void RpcSetTinyPodest(Vector3 position, int index, bool isActive, NetworkObject relic)
    {
        // Vector3.zero means keep the podium where it is; the hide pass sends it.
        if (position != Vector3.zero)
        {
            tinyPodests[index].transform.position = position;
        }
        StartCoroutine(isActive ? MovePodestUp(tinyPodests[index], 1f, relic) : MovePodestDown(tinyPodests[index], 1f));
    }
    
    /// <summary>
    /// Drops the podium 1.25 below its spot and lerps it back up over duration seconds, carrying
    /// the relic 1.275 above it. With duration 1, elapsedTime reaches 1 after about one second of
    /// DELTA_TIME steps.
    /// </summary>
    IEnumerator MovePodestUp(GameObject podest, float duration, NetworkObject relic)
    {
        podest.SetActive(true);
        AudioManager.INSTANCE.PlaySoundLocal("arena_podest_emerge_from_ground", podest.transform.position);
        AudioManager.INSTANCE.PlaySoundLocal("arena_podest_move", podest.transform.position);
        rumbleParticles.transform.position = podest.transform.position + Vector3.up * 0.15f;
        rumbleParticles.Emit(35);
        podest.transform.position -= Vector3.up * 1.25f;
        var startPos = podest.transform.position;
        var endPos = startPos + Vector3.up * 1.25f;
        float elapsedTime = 0f;
        while (elapsedTime < 1f)
        {
            elapsedTime += GameHandler.DELTA_TIME / duration;
            podest.transform.position = Vector3.Lerp(startPos, endPos, elapsedTime);
            if (relic != null)
            {
                relic.transform.position = Vector3.Lerp(startPos + Vector3.up * 1.275f, endPos + Vector3.up * 1.275f, elapsedTime);
            }
            yield return null;
        }
        podest.transform.position = endPos;
        // After the rise, food and potions are told they sit 1.25 above ground.
        if (relic != null)
        {
            var component = relic.GetComponent<ItemFood>();
            if (component)
            {
                component.SetDistanceOverGround(1.25f, 0);
            }
            var component2 = relic.GetComponent<ItemPotion>();
            if (component2)
            {
                component2.SetDistanceOverGround(1.25f, 0);
            }
        }
    }
    
    /// <summary>
    /// Lowers the podium by 1.25 over duration seconds, then deactivates it.
    /// </summary>
    IEnumerator MovePodestDown(GameObject podest, float duration)
    {
        AudioManager.INSTANCE.PlaySoundLocal("arena_podest_move", podest.transform.position);
        var startPos = podest.transform.position;
        var endPos = startPos - Vector3.up * 1.25f;
        float elapsedTime = 0f;
        while (elapsedTime < 1f)
        {
            elapsedTime += GameHandler.DELTA_TIME / duration;
            podest.transform.position = Vector3.Lerp(startPos, endPos, elapsedTime);
            yield return null;
        }
        podest.transform.position = endPos;
        podest.SetActive(false);
    }

    /// <summary>
    /// The synchronous part resets round state (used list, curse flag, slots, counter) before the
    /// coroutine spawns anything.
    /// </summary>
    public void InitializeSpawns(List<ArenaWaves.LootWaveWeights.LootWaveEntry> lootWaveEntries, int amountToPickUp, bool isReroll = false)
    {
        IEnumerator SpawnLoot()
        {
            // Items are centred on this object along x, 0.79 apart. With 3 entries the offsets are
            // (0-1)*0.79 = -0.79, 0 and 0.79.
            int currentPodest = Mathf.Min(lootWaveEntries.Count, tinyPodests.Length);
            float space = 0.79f;
            // A reroll calls this with false, so the button disables and the podium sinks,
            // allowing one reroll per round.
            RpcSetUpRerollPodest(!_isCurseWave && !isReroll);
            yield return new WaitForSeconds(0.5f);
            int index = 0;
            foreach (var lootWaveEntry in lootWaveEntries)
            {
                Vector3 randPos = transform.position + Vector3.right * (space * (index - (currentPodest - 1) * 0.5f)) + Vector3.up * 0.25f;
                if (isReroll)
                {
                    randPos += Vector3.up * 1;
                }
                var randomDrop = GI.GetObjectMapping(lootWaveEntry.lootObject);
                // The callback configures each item at spawn. Curse upgrades draw from the
                // arenaCurse pool. Other upgrades get a hash built from the world seed, kill count
                // and position. Non-curse upgrades, food and potions are kept from being pushed
                // off the podium.
                var runtimeStateInfo = GI.QueueInstantiate(randomDrop, randPos, Quaternion.identity, (nr, no) =>
                {
                    DestroyOnHostMigration.OnBeforeSpawned(randomDrop.gameObject).Invoke(nr, no);
                    var upgrade = no.GetComponent<ItemUpgrade>();
                    if (upgrade)
                    {
                        int hash = Util.Hash(GI.currentWorldGenerator.seed + ArenaManager.INSTANCE.networkedCurrentKills + Util.GetHashFromPosition(no.transform.position));
                        if (lootWaveEntry.lootObject == "item_upgrade_curses")
                        {
                            upgrade.spawnPool = "arenaCurse";
                        }
                        else
                        {
                            upgrade.OverrideHash(hash);
                            upgrade.isPushaway = false;
                        }
                    }
                    else
                    {
                        var food = no.GetComponent<ItemFood>();
                        if (food)
                        {
                            food.isPushaway = false;
                        }
                        else
                        {
                            var potion = no.GetComponent<ItemPotion>();
                            if (potion)
                            {
                                potion.isPushaway = false;
                            }
                        }
                    }
                });
                // Slot index follows entry order, matching the podium raised for it.
                PodestObjects.Set(index, runtimeStateInfo.GetComponent<NetworkObject>());
                // The podium is placed 0.35 below the item and raised only on the first spawn of a
                // round.
                if (!isReroll) RpcSetTinyPodest(randPos - Vector3.up * 0.35f, index, true, runtimeStateInfo.GetComponent<NetworkObject>());
                AudioManager.INSTANCE.PlaySoundNetwork("arena_relics_spawn_relic", randPos, 0.7f, 1);
                index++;
                // Items appear half a second apart.
                yield return new WaitForSeconds(0.5f);
            }
        }

        _interactablesUsed.Clear();
        this._isCurseWave = lootWaveEntries.Any(x => x.lootObject == "item_upgrade_curses");
        PodestObjects.Clear();
        networkedStuffLeftToPickUp = amountToPickUp;
        StartCoroutine(SpawnLoot());
    }

    void Update()
    {
        // While B is held, this client moves the first item up by 0.01 each frame.
        if (Keyboard.current != null && Keyboard.current.bKey.isPressed)
        {
            var firstPodestObject = PodestObjects.ElementAt(0);
            if (firstPodestObject != null) firstPodestObject.transform.position += Vector3.up * 0.01f;
        }
    }

    [Rpc(sources: RpcSources.StateAuthority, targets: RpcTargets.All)]
    private void RpcSetUpRerollPodest(bool active)
    {
        rerollPodest.GetComponentInChildren<PropButtonObject>().SetButtonEnabled(active);
        // Resetting first makes each raise or lower start from the recorded spot, whatever an
        // earlier animation left behind.
        rerollPodest.transform.position = _rerollPodestInitialPosition;
        if (active)
        {
            AudioManager.INSTANCE.PlaySoundNetwork("arena_relics_spawn_relic", rerollPodest.transform.position, 0.7f, 1f);
            StartCoroutine(MovePodestUp(rerollPodest, 1f, null));
        }
        else
        {
            StartCoroutine(MovePodestDown(rerollPodest, 1f));
        }
    }

    /// <summary>
    /// Items already counted this round; cleared by InitializeSpawns.
    /// </summary>
    readonly List<BaseInteract> _interactablesUsed = new ();
    /// <summary>
    /// Use and grip both route to one handler. Potions stay invulnerable until claimed, and
    /// RpcInteracted releases that.
    /// </summary>
    void RegisterPickupEventsPodest(BaseInteract baseInteract)
    {
        baseInteract.UseStart += BaseInteractOnUseStart;
        baseInteract.GripStart += BaseInteractOnUseStart;
        if (baseInteract is ItemPotion potion)
        {
            potion.DontRemoveInvincibleAfterInit();
        }
    }

    /// <summary>
    /// Any peer may send this, and it runs on all of them. Each peer unhooks the item, and the used
    /// list stops repeat counting. Only the state authority changes the counter and the slots.
    /// </summary>
    [Rpc(sources: RpcSources.All, targets: RpcTargets.All)]
    private void RpcInteracted(BaseInteract b)
    {
        b.UseStart -= BaseInteractOnUseStart;
        b.GripStart -= BaseInteractOnUseStart;
        if (_interactablesUsed.Contains(b)) return;
        _interactablesUsed.Add(b);
        if (b is ItemPotion potion)
        {
            potion.GetComponent<LivingBase>().UnregisterInvincibility(nameof(ItemPotion));
        }
        if (HasStateAuthority)
        {
            ArenaManager.INSTANCE.SetSaveAndQuitVisibility(false);
            networkedStuffLeftToPickUp--;
            for (int i = 0; i < PodestObjects.Length; i++)
            {
                // Clearing the slot keeps the item from being withered or despawned when the round
                // ends.
                if (PodestObjects[i] == b.gameObject.GetComponent<NetworkObject>())
                {
                    PodestObjects.Set(i, null);
                }
            }
        
            // For example, with two items and a count of 1, the first pickup reaches 0 and the
            // other item withers and is despawned.
            if (networkedStuffLeftToPickUp <= 0)
            {
                  foreach (NetworkObject obj in PodestObjects.Where(obj => obj != null))
                  {
                      RpcRelicWitherAway(obj.transform.position);
                      Runner.Despawn(obj);
                  }
                  RpcSetUpRerollPodest(false);
                  PodestObjects.Clear();

                  // The one-second delay lets the wither effect and reroll podium descent start
                  // before the small podiums sink.
                  RunInSeconds(() =>
                  {
                      void HideTinyPodests()
                      {
                          for (int i = 0; i < tinyPodests.Length; i++)
                          {
                              RpcSetTinyPodest(Vector3.zero, i, false,null);
                          }
                      }

                      HideTinyPodests();
                  }, 1f);
            }
        }
    }

    [Rpc(sources: RpcSources.StateAuthority, targets: RpcTargets.All)]
    private void RpcRelicWitherAway(Vector3 position)
    {
        // A local particle effect, destroyed after 5 seconds.
        Destroy(Instantiate(particlesRelicWitherAway, position, Quaternion.identity), 5);
    }

    /// <summary>
    /// The handler removes itself from both events before sending, so one subscription yields at
    /// most one RPC from this peer.
    /// </summary>
    private void BaseInteractOnUseStart(BaseInteract b)
    {
        b.UseStart -= BaseInteractOnUseStart;
        b.GripStart -= BaseInteractOnUseStart;
        RpcInteracted(b);
    }
}
