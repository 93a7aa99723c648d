/*
 * Sets up a potion item on the network, gives it its look and stats, and handles what happens when
 * it breaks. On spawn, the state authority picks a potion definition and publishes its index in
 * potionsOnDisk as index + 1 through _networkedRolledPotion. Every peer then applies that
 * definition in OnNetworkRolledPotionChanged: name, timer text, price, contact damage, color, and
 * special per-id behaviour. The potion is briefly invincible after spawning. When it dies, it
 * leaves a colored cloud and calls the definition's break handler.
 */
using Fusion;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using static ItemBase;

public class ItemPotion : ItemBase
{
    public const string INVINCIBILITY_ID = nameof(ItemPotion);

    [Header("Potion Specific")]
    public PotionInterpreter.PotionDiskRepresentation potionRepresentation;

    [Header("HighlightInfo Stuff")]
    public Sprite potionIcon;
    public string potionValue;

    [Header("Object References")]
    public ParticleSystem.EmissionModule emissionModule;
    public ParticleSystem particles;

    public MeshRenderer fillerRenderer;
    public GameObject potionCloudParticles;


    /// <summary>
    /// When not null or empty, RollPotion looks the potion up by this name instead of rolling it
    /// from a hash.
    /// </summary>
    public string forcePotion;

    private float _maxFill = 0.45f;

    [HideInInspector]
    public bool opened;

    private CollisionEnhancer _collisionEnhancer;
    private MeshCollider _meshCollider;

    private ParticleSystem.MinMaxGradient _particleColors;
    /// <summary>
    /// Zero means "not set", so RollPotion falls back to the hash of the spawn position.
    /// OverrideHash has to run before Spawned, because that is where the roll happens.
    /// </summary>
    private int _overrideHash;

    [Networked, OnChangedRender(nameof(OnNetworkRolledPotionChanged))]
    private byte _networkedRolledPotion { get; set; } = 255;

    private static readonly int _fillAmount = Shader.PropertyToID("_FillAmount");
    private static readonly int _color = Shader.PropertyToID("_Color");

    /// <summary>
    /// Applies the definition chosen by the networked index to this item and refreshes both hands'
    /// highlight labels. It runs on each change and, on non-authority peers, once from Spawned.
    /// </summary>
    private void OnNetworkRolledPotionChanged()
    {
        potionRepresentation =
            GameHandler.INSTANCE.potionInterpreter.potionsOnDisk[
                _networkedRolledPotion - 1]; //Serverside value is always 1 bigger for null fallback
        displayId = potionRepresentation.id;
        potionValue = potionRepresentation.effectTime.ToString() + "s";
        PriceInShop = potionRepresentation.price;

        // A potion with contact damage hurts for 3 on hit, and one without deals 0.
        _collisionEnhancer.damageOnHit = potionRepresentation.contactDamage ? (short)3 : (short)0;


        GameHandler.INSTANCE.itemHighlightInfoRight.UpdateItemName(this);
        GameHandler.INSTANCE.itemHighlightInfoLeft.UpdateItemName(this);

        ColorPotion(potionRepresentation.color);
        HandleSpecialPotionCase();
    }

    public override void Spawned()
    {
        base.Spawned();

        //Potion initial state while empty
        fillerRenderer.material.SetFloat(_fillAmount, 0.505f);

        //Potion after being "loaded"
        fillerRenderer.material.SetFloat(_fillAmount, _maxFill);

        livingBase.DeathEventNetwork += PotionDeathEvent;

        _collisionEnhancer = GetComponent<CollisionEnhancer>();
        _meshCollider = GetComponent<MeshCollider>();

        if (HasStateAuthority) 
        {
            RollPotion();//Rolls it on the server

            // Scans every definition for the rolled id. If several entries share the id, the index
            // of the last match is the one kept.
            for (var index = 0; index < GI.potionInterpreter.potionsOnDisk.Length; index++)
            {
                var p = GI.potionInterpreter.potionsOnDisk[index];
                if (p.id == potionRepresentation.id)
                    //Server side value is always bigger by 1 to have a null fallback value for uninitialized potions
                    _networkedRolledPotion = (byte)(index + 1);
            }
        }
        else
        {
             OnNetworkRolledPotionChanged();//Rolls it locally
        }


        livingBase.RegisterInvincibility(INVINCIBILITY_ID);
        Invoke(nameof(RemoveInvincible), /*0.25f does not work on state auth*/ 0.75f);
    }

    private void HandleSpecialPotionCase()
    {
        // The coroutine runs on every peer, but only the state authority despawns the object.
        if (potionRepresentation.id == "merchants_recall_orb") StartCoroutine(DespawnWhenInWrongRoomType());//Despawn this potion once it is in a boss room
    }
    IEnumerator DespawnWhenInWrongRoomType()
    {
        while (true)
        {
            yield return new WaitForSeconds(1);
            // Stops polling for good once there is no current world generator. Otherwise it checks
            // the room under the potion once per second.
            if (GI.currentWorldGenerator == null) yield break;
            var r = GI.currentWorldGenerator.GetRoomAtRealPos(transform.position);
            if (r != null && r.type == "boss")
            {
                if (HasStateAuthority) Runner.Despawn(networkObject);
                yield break;
            }
        }
    }

    private void RollPotion()
    {
        if (string.IsNullOrEmpty(forcePotion))
        {
            potionRepresentation =
                GI.potionInterpreter.GetRandomPotion(_overrideHash == 0
                    ? Util.GetHashFromPosition(transform.position)
                    : _overrideHash);
        }
        else
        {
            potionRepresentation = GI.potionInterpreter.GetPotionByName(forcePotion);
        }
    }

    /// <summary>
    /// Only has an effect if called before Spawned rolls the potion. Zero restores the
    /// position-based hash.
    /// </summary>
    public void OverrideHash(int hash)
    {
        _overrideHash = hash;
    }

    /// <summary>
    /// Must be called before the 0.75 s Invoke from Spawned fires, or the invincibility is already
    /// gone.
    /// </summary>
    public void DontRemoveInvincibleAfterInit()
    {
        _removeInvincibleAfterInit = false;
    }

    private bool _removeInvincibleAfterInit = true;
    private void RemoveInvincible()
    {
        if (!_removeInvincibleAfterInit) return;

        livingBase.UnregisterInvincibility(INVINCIBILITY_ID);
    }

    public void ColorPotion(Color c)
    {
        fillerRenderer.material.SetColor(_color, c);

        var main = particles.GetComponent<ParticleSystem>().main;
        // The start color varies from 90 % to 110 % of c on all four channels, alpha included. For
        // c = (0.5, 0.2, 1, 1), that range is (0.45, 0.18, 0.9, 0.9) to (0.55, 0.22, 1.1, 1.1).
        _particleColors = new ParticleSystem.MinMaxGradient(c * 0.9f, c * 1.1f);
        main.startColor = _particleColors;
    }

    /// <summary>
    /// Turns off both colliders while the potion sits in a slot, so it doesn't hit anything.
    /// OnTakeFromSlot turns them back on after the base logic runs.
    /// </summary>
    public override void OnPutInSlot(Slot slot)
    {
        _meshCollider.enabled = false;
        _collisionEnhancer.enabled = false;
        base.OnPutInSlot(slot);
    }

    public override void OnTakeFromSlot()
    {
        base.OnTakeFromSlot();
        _collisionEnhancer.enabled = true;
        _meshCollider.enabled = true;
    }

    private void PotionDeathEvent(LivingBase l)
    {
        var spawnedCloud = Instantiate(potionCloudParticles, transform.position, Quaternion.identity).GetComponent<ParticleSystem>();
        var main = spawnedCloud.GetComponent<ParticleSystem>().main;
        // Reuses the gradient stored by ColorPotion, so the cloud matches the liquid color.
        main.startColor = _particleColors;

        Destroy(spawnedCloud.gameObject, 10f);

        // Passes whether this peer has state authority, which lets the break effect tell the
        // authority apart from other peers.
        potionRepresentation.OnPotionBreak(this, HasStateAuthority);
    }
}
