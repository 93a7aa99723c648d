// The player weapons that the shipped weapon combos name, and what those weapons spawn: prefabs the game finds in the
// StringToObjectMapper, each a blank placeholder with the weapon's own components and the parts its code looks up.
using System.Linq;
using Fusion;
using UnityEngine;

public static partial class FirstScene
{
    static void CreateWeapons(Transform parent)
    {
        var sword = Weapon<SwordBase>(Objects.WEAPON_PLAYER_SWORD, parent);
        sword.gameObject.AddComponent<BoxCollider>();
        sword.gameObject.tag = "PlayerWeapon"; // what the blade strikes knows it as a player's weapon
        sword.tipVelocity.transform.localPosition = Vector3.forward; // the blade's tip, a metre from the handle

        var knife = Weapon<ThrowingKnifeBase>(Objects.WEAPON_PLAYER_THROWING_KNIFE, parent);
        knife.weaponTier = WeaponGenerator.WeaponTier.SECONDARY;
        Blade(knife.gameObject.AddComponent<BladeCreator>());
        knife.trail.gameObject.AddComponent<TrailRenderer>();

        // The crossbow: the other hand pulls its string back to load it; its bolt explodes where it lands.
        var crossbow = Weapon<CrossbowBase>(Objects.WEAPON_PLAYER_CROSSBOW, parent);
        crossbow.gameObject.AddComponent<Animator>();
        var crossbowString = WeaponPart<CrossbowPullbackMechanism>("String", crossbow.transform);
        crossbowString.weaponCrossbow = crossbow;
        crossbowString.isUsable = true;
        crossbowString.gameObject.AddComponent<BoxCollider>().isTrigger = true; // where a hand touches the string
        Weapon<WeaponCrossbowBolt>(Objects.WEAPON_PLAYER_CROSSBOW_BOLT, parent).gameObject.AddComponent<CapsuleCollider>();
        Effect<CrossbowBoltExplosion>(Objects.EFFECT_EXPLOSION_CROSSBOWBOLT, parent);

        // The flail: its head hangs from the chain, which leaves the handle when spawned; the other hand forms its bomb.
        var flail = Weapon<FlailBase>(Objects.WEAPON_PLAYER_FLAIL, parent);
        flail.handleCollider = flail.gameObject.AddComponent<BoxCollider>();
        var head = WeaponPart<FlailBase_Head>("Head", flail.chainToUnparent.transform);
        head.flail = flail;
        head.rigidb = head.gameObject.AddComponent<Rigidbody>();
        head.joint = head.gameObject.AddComponent<ConfigurableJoint>();
        head.gameObject.AddComponent<SphereCollider>();
        flail.flailHeadActual = head;
        flail.chainAndHeadOrderToRealign = new[] { head.rigidb };
        var bomb = Weapon<FlailBombBase>(Objects.WEAPON_PLAYER_FLAIL_BOMB, parent);
        bomb.weaponTier = WeaponGenerator.WeaponTier.SECONDARY;
        bomb.gameObject.AddComponent<SphereCollider>();

        // The knuckles, one on each hand: a punch flies out their extension.
        var knuckles = Weapon<KnuckleBase>("weapon_player_knuckles", parent);
        var extension = WeaponPart<KnuckleBase_PunchExtension>("PunchExtension", knuckles.transform);
        extension.belongsToWeapon = knuckles;
        knuckles.punchExtension = extension.gameObject.AddComponent<Rigidbody>();
        extension.gameObject.AddComponent<SphereCollider>();

        // The magic orb (a wand) draws the book's charge balls and casts them as projectiles; the book sweeps its arcs.
        var orb = Weapon<MagicOrbBase>(Objects.WEAPON_PLAYER_MAGIC_ORB, parent);
        orb.wandMeshParts = new[] { orb.gameObject.AddComponent<MeshRenderer>() };
        var projectile = Weapon<PlayerMagicOrbProjectile>(Objects.WEAPON_PLAYER_MAGIC_ORB_PROJECTILE, parent);
        projectile.gameObject.AddComponent<SphereCollider>();
        orb.magicBulletPrefab = orb.magicBulletPrefabSpecialDamage = orb.magicBulletPrefabSpecialPoison = projectile.gameObject;
        var book = Weapon<MagicBookBase>(Objects.WEAPON_PLAYER_MAGIC_BOOK, parent);
        book.weaponTier = WeaponGenerator.WeaponTier.SECONDARY;
        book.gameObject.AddComponent<Animator>();
        book.bookChargedAudioSource.clip = new AudioClip();
        book.glowRenderers = new[] { book.bladeMaterial };
        book.magicArcAttack.gameObject.AddComponent<MagicBookBase_ParticleDamage>(); // what the arc's particles touch is hurt
        book.chargeBalls = new[] { WeaponPart<ParticleSystem>("ChargeBall0", book.transform), WeaponPart<ParticleSystem>("ChargeBall1", book.transform), WeaponPart<ParticleSystem>("ChargeBall2", book.transform) };
        book.chargeBallsSpecial = new[] { book.specialChargeBallPoison, book.specialChargeBallFire, book.specialChargeBallLightning }
            .Select(ball => Particles(ball.gameObject.AddComponent<ParticleSystem>())).ToArray();
    }

    /// <summary>A networked weapon prefab held by its joint, with its authored parts, listed in the mapper.</summary>
    static T Weapon<T>(string id, Transform parent) where T : Component
    {
        var go = Map(id, New(id, parent));
        go.AddComponent<NetworkObject>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<ConfigurableJoint>();
        return Parts(go.AddComponent<T>());
    }

    /// <summary>A networked effect prefab (particles only), listed in the mapper.</summary>
    static T Effect<T>(string id, Transform parent) where T : Component
    {
        var go = Map(id, New(id, parent));
        go.AddComponent<NetworkObject>();
        Particles(go.AddComponent<ParticleSystem>());
        return Parts(go.AddComponent<T>());
    }

    /// <summary>A child part of a prefab carrying one of the game's components, with its own authored parts.</summary>
    static T WeaponPart<T>(string name, Transform parent) where T : Component
    {
        var part = New(name, parent).AddComponent<T>();
        if (part is ParticleSystem particles) Particles(particles);
        return Parts(part);
    }

    /// <summary>The component's authored parts; its particles with their renderer, its blades with their shape.</summary>
    static T Parts<T>(T component) where T : Component
    {
        if (component is MonoBehaviour) FillSceneReferences(component, true);
        foreach (var particles in component.GetComponentsInChildren<ParticleSystem>(true))
            if (!particles.GetComponent<ParticleSystemRenderer>()) Particles(particles);
        foreach (var blade in component.GetComponentsInChildren<BladeCreator>(true))
            if (!blade.shape) Blade(blade);
        return component;
    }

    static ParticleSystem Particles(ParticleSystem particles)
    {
        var renderer = particles.gameObject.AddComponent<ParticleSystemRenderer>();
        renderer.material = renderer.trailMaterial = new Material((Shader)null);
        return particles;
    }

    /// <summary>A weapon part whose mesh is built from its shape (a blank one-pixel image).</summary>
    static void Blade(BladeCreator blade)
    {
        blade.shape = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);
        blade.sourceMaterial = blade.sourceMaterialTransparent = new Material((Shader)null);
        blade.generateOnStart = true; // the weapon shows its blade from the start, so a relic's colours can be laid on it
        blade.gameObject.AddComponent<MeshFilter>();
        blade.gameObject.AddComponent<MeshRenderer>();
    }

    /// <summary>A floor of the given width whose top is at the object's origin, for the player to stand on.</summary>
    static GameObject Ground(GameObject go, float width)
    {
        var box = go.AddComponent<BoxCollider>();
        box.size = new Vector3(width, 1, width);
        box.center = Vector3.down * 0.5f;
        return go;
    }
}
