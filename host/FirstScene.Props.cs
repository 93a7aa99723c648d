// The rooms' props that the generator spawns by id: the traps (spikes, the arrow trap, the library's fire shooter,
// the mud pit, the damaging grass, the floating platform), the breakables (pot, crate, chandelier, minecart), the
// ladders, the teleporter and the start room's fishable water, each a blank placeholder with the game's components.
using UnityEngine;

public static partial class FirstScene
{
    static void CreateProps(Transform prefabs)
    {
        // The moving spikes rise and sink on their own timer, a part that moves under the placed object; their collider
        // hurts while they are up.
        var moving = New("Spikes", Networked(Objects.SPIKES_MOVING, "SpikesMoving", prefabs).transform);
        var spikes = moving.AddComponent<Spikes>();
        spikes.dmgCollider = Trigger(moving, Vector3.one);
        moving.AddComponent<DamageArea>();
        // The permanent spikes jab up when something steps on them.
        var permanent = Map(Objects.SPIKES_PERMANENT, New("SpikesPermanent", prefabs));
        permanent.AddComponent<Animator>();
        permanent.AddComponent<SingleSpikeTrap>();
        Trigger(permanent, Vector3.one);
        permanent.AddComponent<DamageArea>().damageMode = DamageArea.DAMAGE_MODE.ON_ENTER;

        // The arrow trap shoots an arrow along its facing at whoever walks into its trigger in front of it.
        var arrowTrap = Networked(Objects.TRAP_ARROW_TRAP, "ArrowTrap", prefabs);
        Trigger(arrowTrap, new Vector3(1, 2, 8)).center = new Vector3(0, 0, 4);
        var shootTrap = arrowTrap.AddComponent<PropShootTrap>();
        shootTrap.shootPos = New("ShootPos", arrowTrap.transform).transform;
        shootTrap.shootSpeed = 10;
        shootTrap.objToShoot = New("Arrow", prefabs);
        shootTrap.objToShoot.AddComponent<Rigidbody>().useGravity = false;
        shootTrap.objToShoot.AddComponent<SphereCollider>().isTrigger = true;
        shootTrap.objToShoot.AddComponent<Arrow>().damage = 1;

        // The library's shooter breathes fire in bursts; its flame's collider hurts while it fires.
        var shooter = Map(Objects.TRAP_LIBRARY_SHOOTER, New("LibraryShooter", prefabs));
        shooter.AddComponent<AudioSource>();
        var fireTrap = shooter.AddComponent<FireShootingTrap>();
        fireTrap.particles = New("Flame", shooter.transform).AddComponent<ParticleSystem>();
        fireTrap.lights = new[] { New("Light", shooter.transform) };
        fireTrap.damageCollider = Trigger(fireTrap.particles.gameObject, new Vector3(1, 1, 3));
        fireTrap.damageCollider.enabled = false;
        fireTrap.particles.gameObject.AddComponent<DamageArea>();

        // The mud pit's floor puts whoever falls in back on solid ground.
        var pit = Map(Objects.PIT_4_MUD, New("PitMud", prefabs));
        Trigger(pit, new Vector3(4, 1, 4));
        pit.AddComponent<DamageAreaPit>();

        // Damaging grass hurts while it stands higher than its cut-off; cut low, it shrinks away.
        var grass = Map(Objects.PROP_DAMAGING_GRASS, New("DamagingGrass", prefabs));
        grass.AddComponent<MeshRenderer>();
        Trigger(grass, Vector3.one);
        grass.AddComponent<GrassCut>();
        grass.AddComponent<DamagingGrass>();
        var grassDamage = New("DamageArea", grass.transform);
        Trigger(grassDamage, Vector3.one);
        grassDamage.AddComponent<DamageArea>();

        // The floating platform: the player stands on it; stepping on it starts its drop.
        var platform = Networked(Objects.PROP_FLOATING_PLATFORM_SINGLE, "FloatingPlatform", prefabs);
        platform.AddComponent<BoxCollider>().size = new Vector3(2, 0.2f, 2);
        Trigger(platform, new Vector3(2, 1, 2)).center = Vector3.up * 0.5f;
        platform.AddComponent<Animator>().ResetTrigger("drop"); // its animator controller's trigger
        platform.AddComponent<ADVRNetworkAnimator>();
        platform.AddComponent<FloatingPlatform>();

        Breakable(Objects.PROP_POT, "Pot", prefabs, "pot");
        Breakable(Objects.PROP_CRATE, "Crate", prefabs, "crate").AddComponent<ChanceToDestroyOnSpawn>().probabilityToStay = 1;

        // The chandelier's body hangs on its chain, whose top link is held; killed, the chain lets go and the body falls.
        var chandelierObject = Networked(Objects.PROP_CHANDELIER, "Chandelier", prefabs);
        chandelierObject.AddComponent<Rigidbody>();
        chandelierObject.AddComponent<BoxCollider>();
        chandelierObject.tag = "DestroyProp";
        var chandelier = chandelierObject.AddComponent<Chandelier>();
        (chandelier.livingId, chandelier.MaxHealth) = (Objects.PROP_CHANDELIER, 1);
        chandelier.destroyOnDeath = false; // it falls, and goes when it lands
        chandelier.topChain = New("chain_top", chandelierObject.transform).AddComponent<Rigidbody>();
        chandelier.topChain.isKinematic = true;
        chandelierObject.AddComponent<FixedJoint>().connectedBody = chandelier.topChain;
        chandelier.onGroundCollisionParticles = New("ChandelierImpact", prefabs);
        chandelier.chandelierLight = chandelierObject.AddComponent<Light>();
        chandelier.candleParticles = New("Candles", chandelierObject.transform).AddComponent<ParticleSystem>();

        var minecart = Networked(Objects.PROP_MINECART_BROKEN, "Minecart", prefabs);
        minecart.AddComponent<Rigidbody>();
        minecart.AddComponent<BoxCollider>();
        minecart.AddComponent<AudioSource>();
        minecart.AddComponent<ADVRNetworkRigidbody>();
        (minecart.AddComponent<LivingBase>().livingId, minecart.GetComponent<LivingBase>().MaxHealth) = (Objects.PROP_MINECART_BROKEN, 1);
        minecart.AddComponent<Minecart>();

        foreach (var (id, height) in new[] { (Objects.PROP_LADDER, 6f), (Objects.PROP_LADDER_LONG, 12f) })
        {
            var ladder = Map(id, New(id, prefabs));
            ladder.AddComponent<MeshRenderer>();
            Trigger(ladder, new Vector3(1, height, 0.2f)).center = Vector3.up * (height / 2);
            ladder.AddComponent<ClimbableObject>();
            ladder.AddComponent<Ladder>().height = height;
        }

        // A teleporter finds its pair by the ids of its room's custom data.
        var teleporter = Map(Objects.TELEPORTER, New("Teleporter", prefabs));
        teleporter.AddComponent<Animator>();
        teleporter.AddComponent<SphereCollider>().isTrigger = true;
        teleporter.AddComponent<Teleporter>();

        // The water's surface lies a metre above the floor where it is placed, its water under it down to the floor.
        var water = New("Water", Map(Objects.CLEAR_WATER, New("ClearWater", prefabs)).transform);
        water.transform.localPosition = Vector3.up;
        water.tag = "FishableWater";
        Trigger(water, new Vector3(4, 1, 4)).center = Vector3.down * 0.5f;
    }

    static BoxCollider Trigger(GameObject go, Vector3 size)
    {
        var box = go.AddComponent<BoxCollider>();
        (box.isTrigger, box.size) = (true, size);
        return box;
    }

    /// <summary>A pot or crate: a living prop of one health that weapons break (its DestroyProp tag), dropping its table.</summary>
    static GameObject Breakable(string id, string name, Transform prefabs, string dropTable)
    {
        var prop = Networked(id, name, prefabs);
        prop.tag = "DestroyProp";
        prop.AddComponent<Rigidbody>();
        prop.AddComponent<BoxCollider>();
        New("Model", prop.transform).AddComponent<MeshRenderer>();
        var living = prop.AddComponent<LivingBase>();
        (living.livingId, living.MaxHealth) = (id, 1);
        prop.AddComponent<DropOnDeath>().dropTableName = dropTable;
        prop.AddComponent<PotBreakMaterial>();
        return prop;
    }
}
