/*
 * Runs a networked item that belongs to one player and flies into its scrying glass when that
 * player uses it. SpawnItems first spawns the glass, then queues each item beside it and sets
 * Owner and ScryingGlass on it. After spawning, only the model chosen by GetModel stays active.
 * The owner sees that model opaque and can use or grip it; every other player sees it transparent
 * and already marked as picked up. A use starts the fly animation locally and, through an RPC, on
 * all peers; when it ends, the owner reports the collection to the glass and the state authority
 * despawns the item.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Fusion;
using UnityEngine;
using UnityEngine.Serialization;

[RequireComponent(typeof(ADVRInitialNetworkPosition))]
public abstract class ScryingGlassItem : ItemBase, IAfterSpawned
{
    #region References
    [Header("References")]
    public ParticleSystem pickupParticles;

    public ParticleSystem idleParticles;
    /// <summary>
    /// The attribute keeps values saved under the old field name. After spawning, every entry
    /// except the one GetModel returns is deactivated, and all of them are deactivated when the
    /// flight ends.
    /// </summary>
    [FormerlySerializedAs("requiredPickups")]
    public GameObject[] models;
    #endregion references

    /// <summary>
    /// Alpha used for the copies seen by players other than the owner; it is not serialized, so it
    /// starts at 0.5 rather than at an inspector value.
    /// </summary>
    [NonSerialized] public float transparency = 0.5f;
    /// <summary>
    /// Compared with the local player in AfterSpawned to decide who may collect the item;
    /// SpawnItems sets it in the spawn callback.
    /// </summary>
    [Networked] public PlayerRef Owner { get; set; }
    [Networked] public PropDungeonItemScryingGlass ScryingGlass { get; set; }

    /// <summary>
    /// Set on collection, or at spawn for non-owners, so OnUseStart ignores any later press.
    /// </summary>
    private bool _pickedUp;
    /// <summary>
    /// Guards the fly coroutine so that a second start returns at once instead of animating twice.
    /// </summary>
    private bool _routineRunning;

    /// <summary>
    /// Shader property IDs are resolved once and shared by both material helpers below.
    /// </summary>
    private static readonly int _colorPropertyId = Shader.PropertyToID("_BaseColor");
    private static readonly int _surfacePropertyId = Shader.PropertyToID("_Surface");
    private static readonly int _srcBlendPropertyId = Shader.PropertyToID("_SrcBlend");
    private static readonly int _dstBlendPropertyId = Shader.PropertyToID("_DstBlend");
    private static readonly int _zWritePropertyId = Shader.PropertyToID("_ZWrite");

    protected abstract GameObject GetModel();

    private Transform ScryingGlassTransform => ScryingGlass.transform;

    /// <summary>
    /// The item reacts to use rather than being held; for the owner, AfterSpawned also routes grip
    /// to the same handler.
    /// </summary>
    public override void Spawned()
    {
        base.Spawned();
        isUsable = true;
        isGrabbable = false;
    }

    public virtual void AfterSpawned()
    {
        // Meshes are built on every peer; only the branch picked by comparing the local player
        // with Owner differs.
        GameObject model = GetModel();
        DisableVisuals(model);
        
        // The ItemCreator components are gathered before the branches so that both branches can
        // set their transparency after the meshes are built.
        ItemCreator[] itemCreators = model.GetComponentsInChildren<ItemCreator>();
        foreach (ItemCreator itemCreator in itemCreators)
        {
            itemCreator.CreateItemMesh();
        }

        bool isLocalPlayer = GI.GetLocalPlayer().Equals(Owner);
        if (isLocalPlayer)
        {
            UseStart += OnUseStart;
            GripStart += OnUseStart;
            
            foreach (ItemCreator itemCreator in itemCreators)
            {
                itemCreator.SetTransparent(false);
            }
            
            // Renderers that carry an ItemCreator are skipped because SetTransparent above already
            // set their look.
            foreach (MeshRenderer meshRenderer in model.GetComponentsInChildren<MeshRenderer>())
            {
                if (!meshRenderer.transform.GetComponent<ItemCreator>())
                {
                    SetMaterialOpaque(meshRenderer.material);
                }
            }
        }
        else
        {
            // Non-owners never subscribe to use events, and this flag plus the hidden highlight
            // leave their copy as a faded, inert view.
            _pickedUp = true;
            DisableVisualEffects();
            
            foreach (ItemCreator itemCreator in itemCreators)
            {
                itemCreator.SetTransparent(true, transparency);
            }
            
            foreach (MeshRenderer meshRenderer in model.GetComponentsInChildren<MeshRenderer>())
            {
                if (!meshRenderer.transform.GetComponent<ItemCreator>())
                {
                    SetMaterialTransparent(meshRenderer.material, transparency);
                }
            }
        }
    }

    public override void Despawned(NetworkRunner runner, bool hasState)
    {
        base.Despawned(runner, hasState);
        // Stops the flight so it cannot keep moving the object or call the glass after despawn.
        StopAllCoroutines();
    }

    /// <summary>
    /// Subclasses can override this to refuse collection, and OnUseStart then shows an alert
    /// instead of flying.
    /// </summary>
    protected virtual bool MayInteractWithItem()
    {
        return true;
    }

    protected virtual void OnPickedUp() {}

    private void DisableVisualEffects()
    {
        if (idleParticles)
        {
            idleParticles.Stop();
        }
        highlightInfoBehaviour = HIGHLIGHT_INFO_BEHAVIOUR.DONT_SHOW;
    }

    /// <summary>
    /// Deactivates every model except toSkip; passing null matches no live model, so all of them
    /// are hidden.
    /// </summary>
    private void DisableVisuals(GameObject toSkip)
    {
        foreach (GameObject model in models)
        {
            if (model.Equals(toSkip))
            {
                continue;
            }
            model.SetActive(false);
        }
    }

    private void OnUseStart(BaseInteract b)
    {
        if (_pickedUp)
        {
            return;
        }

        // On refusal, plays a local alert and spawns a "!" splash 0.5 units above the glass;
        // _pickedUp stays false, so the player can try again.
        if (!MayInteractWithItem())
        {
            AudioManager.INSTANCE.PlaySoundLocal("enemy_alert", ScryingGlassTransform.position, 0.33f);
            HitSplash hitSplash = GameObject.Instantiate(GameHandler.INSTANCE.exclamationMark,
                    ScryingGlassTransform.position + Vector3.up * 0.5f,
                    Quaternion.identity)
                .GetComponent<HitSplash>();
            hitSplash.SetHitSplash("!");
            return;
        }
        // The flag is set before the animation and the RPC so that presses during the 1.4 s flight
        // are ignored.
        _pickedUp = true;
        DisableVisualEffects();
        OnPickedUp();
        
        GI.playerController.RefreshNetworkHelperVariables();
        // The owner starts its own flight with owner=true, and the RPC then starts it on the peers
        // with false. If the RPC also runs on the caller, _routineRunning drops that second start.
        StartCoroutine(FlyTowardsScryingGlassAnimation(true));
        RpcPickedUp();
    }

    [Rpc(RpcSources.All, RpcTargets.All)]
    private void RpcPickedUp()
    {
        StartCoroutine(FlyTowardsScryingGlassAnimation(false));
    }

    private IEnumerator FlyTowardsScryingGlassAnimation(bool owner)
    {
        if (_routineRunning)
        {
            yield break;
        }
        
        _routineRunning = true;
            
        // Turned off for the flight, because the loop below sets the rotation every frame itself.
        RotateWhenIdle rotateWhenIdle = GetComponent<RotateWhenIdle>();
        if (rotateWhenIdle)
        {
            rotateWhenIdle.enabled = false;
        }

        Transform anchor = transform;
        Vector3 basePosition = anchor.position;
        Quaternion initialRotation = anchor.rotation;
        
        Vector3 initialScale = anchor.localScale;

        float elapsedTime = 0f;
        
        // A random axis gives each item its own spin direction.
        Vector3 rotationAxis = UnityEngine.Random.onUnitSphere;
        
        // Compute the local center offset before starting the animation
        Vector3 localCenterOffset = GetLocalCenterOffset();

        // Calculate the initial center position based on the rotated offset
        Vector3 centerStartingPos = basePosition + initialRotation * localCenterOffset;

        // Initialize extra rotation quaternion
        Quaternion extraRotation = Quaternion.identity;

        while (elapsedTime < 1.4f)
        {
            elapsedTime += Time.deltaTime;
            // The flight lasts 1.4 s, and squaring the time makes it start slowly and speed up. At
            // 0.7 s, normalizedTime is 0.5, t is 0.25 and the scale is 0.875. The last frame can
            // overshoot 1.4, but Vector3.Lerp and Mathf.Lerp clamp t to 1, so the item ends
            // exactly on the glass at half scale.
            float normalizedTime = elapsedTime / 1.4f;
            float t = normalizedTime * normalizedTime;

            // Bezier destination is the scrying glass position
            Vector3 destination = ScryingGlassTransform.position;
            // Control point for a smooth curve
            Vector3 controlPoint = (centerStartingPos + destination) / 2f + Vector3.up * 0.5f;

            // Compute the Bezier curve position for the center
            Vector3 a = Vector3.Lerp(centerStartingPos, controlPoint, t);
            // The nested lerps form a quadratic Bezier curve; the destination is read again each
            // frame, so a moving glass is still reached.
            Vector3 b = Vector3.Lerp(controlPoint, destination, t);
            Vector3 centerCurrentPos = Vector3.Lerp(a, b, t);

            // Lerp localScale from initial to half
            float scaleFactor = Mathf.Lerp(1f, 0.5f, t);
            // Scaling is relative to the starting scale, so a pre-scaled item ends at half of its
            // own size.
            anchor.localScale = initialScale * scaleFactor;

            // Update the extra rotation quaternion with frame-rate independent rotation
            extraRotation *= Quaternion.AngleAxis(360f * Time.deltaTime, rotationAxis);

            // Apply the combined rotation
            Quaternion combinedRotation = initialRotation * extraRotation;
            // Extra rotation adds 360 degrees per second about the random axis, about 504 degrees
            // over the flight. The pivot is then placed so that the scaled and rotated mesh
            // center, not the pivot, follows the curve.
            anchor.rotation = combinedRotation;

            // Compute the rotated local center offset
            Vector3 rotatedCenterOffset = combinedRotation * (localCenterOffset * scaleFactor);

            // Update the position: current center position minus the rotated offset
            anchor.position = centerCurrentPos - rotatedCenterOffset;

            yield return null;
        }

        // Play pickup sfx & particles
        AudioManager.INSTANCE.PlaySoundLocal("journal_page_unlock", anchor.transform.position);

        if (pickupParticles)
        {
            pickupParticles.Play(true);
        }
        
        // Disable visuals
        DisableVisuals(null);
        DisableVisualEffects();

        // Only the collecting peer reports to the glass, so the glass receives the collection
        // once.
        if (owner)
        {
            ScryingGlass.RpcOnItemCollected();
        }
        
        // Only the state authority despawns, and it waits 5 s after the effects above start.
        if (HasStateAuthority)
        {
            DespawnAfter(5f);
        }
    }

    /// <summary>
    /// Returns, in this object's local space, the center of the box that encloses the bounds
    /// centers of the active child meshes, not their full extents. For example, meshes centered at
    /// (0,0,0) and (0,1,0) give (0,0.5,0). Returns zero when no active MeshFilter has a mesh.
    /// </summary>
    private Vector3 GetLocalCenterOffset()
    {
        // Get all MeshFilter components in the children
        MeshFilter[] meshFilters = GetComponentsInChildren<MeshFilter>(false);

        if (meshFilters.Length == 0)
        {
            return Vector3.zero;
        }

        Bounds combinedLocalBounds = default;
        bool isInitialized = false;

        foreach (MeshFilter mf in meshFilters)
        {
            if (mf.sharedMesh == null)
            {
                continue;
            }

            Bounds mfBounds = mf.sharedMesh.bounds;
            // Transform the center of the mesh's bounds to world space
            Vector3 boundsCenterWorld = mf.transform.TransformPoint(mfBounds.center);
            // Transform the world space center to local space of the root GameObject
            Vector3 boundsCenterRootLocal = transform.InverseTransformPoint(boundsCenterWorld);

            if (!isInitialized)
            {
                // The first valid center seeds a zero-size box, so the default Bounds at the
                // origin is never enclosed.
                combinedLocalBounds = new Bounds(boundsCenterRootLocal, Vector3.zero);
                isInitialized = true;
            }
            else
            {
                combinedLocalBounds.Encapsulate(boundsCenterRootLocal);
            }
        }

        if (!isInitialized)
        {
            return Vector3.zero;
        }

        return combinedLocalBounds.center;
    }

    /// <summary>
    /// Throws ArgumentException on a null or empty list. The glass is spawned first so that each
    /// item's spawn callback can reference it.
    /// </summary>
    protected static void SpawnItems(List<(GameObject, NetworkHandler.SpawnedPlayerInfo)> items,
            string scryingGlassObjectMapping,
            Vector3 position,
            Transform parent,
            Action<NetworkRunner, NetworkObject, NetworkHandler.SpawnedPlayerInfo> beforeSpawnedCallback = null)
    {
        if (items == null || items.Count == 0)
        {
            throw new ArgumentException("Items cannot be null or empty");
        }

        PropDungeonItemScryingGlass scryingGlass = PropDungeonItemScryingGlass.SpawnScryingGlass(
            scryingGlassObjectMapping,
            position,
            parent,
            items);

        // A single item goes exactly at position; more items are paired by index with points that
        // GetPointsOnCircle places at radius 0.3 around position.
        if (items.Count == 1)
        {
            SpawnItem(items[0].Item1, position, items[0].Item2);
            return;
        }

        List<Vector3> itemPositions = new List<Vector3>(items.Count);
        Util.GetPointsOnCircle(itemPositions, position, 0.3f, items.Count);

        for (int i = 0; i < itemPositions.Count; i++)
        {
            Vector3 itemPosition = itemPositions[i];
            GameObject prefab = items[i].Item1;
            NetworkHandler.SpawnedPlayerInfo owner = items[i].Item2;
            SpawnItem(prefab, itemPosition, owner);
        }
        
        return;

        // Captures scryingGlass, parent and beforeSpawnedCallback. The spawn callback sets Owner
        // from spawnedPlayerId and sets ScryingGlass, then passes the runner, object and owner
        // info to beforeSpawnedCallback if one was given.
        void SpawnItem(GameObject prefab, Vector3 itemPosition, NetworkHandler.SpawnedPlayerInfo owner)
        {
            GameHandler.INSTANCE.QueueInstantiate(prefab,
                    itemPosition,
                    Quaternion.identity,
                    parent,
                    (networkRunner, networkObject) =>
                    {
                        // Each prefab must carry a ScryingGlassItem subclass for these assignments
                        // to work.
                        ScryingGlassItem scryingGlassItem = networkObject.GetComponent<ScryingGlassItem>();
                        scryingGlassItem.Owner = owner.spawnedPlayerId;
                        scryingGlassItem.ScryingGlass = scryingGlass;
                        beforeSpawnedCallback?.Invoke(networkRunner, networkObject, owner);
                    });
        }
    }

    /// <summary>
    /// Switches a material to opaque: full alpha, blend One/Zero, depth write on, transparency
    /// keywords off and the Geometry queue. Blend properties the material lacks are skipped, but
    /// _BaseColor is read and written unconditionally.
    /// </summary>
    private static void SetMaterialOpaque(Material material)
    {
        Color color = material.GetColor(_colorPropertyId);
        color.a = 1f;
        material.SetColor(_colorPropertyId, color);
        if (material.HasProperty(_surfacePropertyId))
        {
            material.SetFloat(_surfacePropertyId, 0f);
        }
        if (material.HasProperty(_srcBlendPropertyId))
        {
            material.SetFloat(_srcBlendPropertyId, (float)UnityEngine.Rendering.BlendMode.One);
        }
        if (material.HasProperty(_dstBlendPropertyId))
        {
            material.SetFloat(_dstBlendPropertyId, (float)UnityEngine.Rendering.BlendMode.Zero);
        }
        if (material.HasProperty(_zWritePropertyId))
        {
            material.SetFloat(_zWritePropertyId, 1f);
        }
        material.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
        material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        material.DisableKeyword("_ALPHAMODULATE_ON");
        // Emission is re-enabled only on materials that expose an emission color.
        if (material.HasProperty("_EmissionColor"))
        {
            material.EnableKeyword("_EMISSION");
            material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
        }
        material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Geometry;
    }

    /// <summary>
    /// Switches a material to alpha blending with the given alpha, SrcAlpha/OneMinusSrcAlpha, no
    /// depth write and the Transparent queue. It does not touch the premultiply or emission
    /// keywords that SetMaterialOpaque changes.
    /// </summary>
    private static void SetMaterialTransparent(Material material, float alpha)
    {
        Color color = material.GetColor(_colorPropertyId);
        color.a = alpha;
        material.SetColor(_colorPropertyId, color);
        if (material.HasProperty(_surfacePropertyId))
        {
            material.SetFloat(_surfacePropertyId, 1f);
        }
        if (material.HasProperty(_srcBlendPropertyId))
        {
            material.SetFloat(_srcBlendPropertyId, (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
        }
        if (material.HasProperty(_dstBlendPropertyId))
        {
            material.SetFloat(_dstBlendPropertyId, (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        }
        if (material.HasProperty(_zWritePropertyId))
        {
            material.SetFloat(_zWritePropertyId, 0f);
        }
        material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
    }
}
