/*
 * Loads potion definitions from mod scripts, picks one by a seeded weighted draw, and tracks the
 * effects of broken potions. ReadPotionsFromDisk fills potionsOnDisk through the mod loader, and
 * the random and by-name lookups read that array afterwards. When a potion breaks, its
 * PotionDiskRepresentation can create a PotionEffectInstance. That instance captures the targets
 * in range and, for a positive effect time, runs a countdown coroutine on the game handler. When
 * the countdown ends or an untimed effect is force-stopped, the instance reports back through
 * OnPotionRunOut. OnPotionRunOut removes the instance from both lists, turns off the vignette and
 * script events once nothing needs them, and then runs the script hook.
 */
using System.Collections;
using System.Linq;
using UnityEngine;

public class PotionInterpreter : MonoBehaviour
{
    /// <summary>
    /// Replaced as a whole by ReadPotionsFromDisk, so GetRandomPotion and GetPotionByName only see
    /// potions after that coroutine finishes.
    /// </summary>
    public PotionDiskRepresentation[] potionsOnDisk; //read when loading mod

    /// <summary>
    /// Only potions allowed in the current mode and whose script agrees to spawn take part, and
    /// negative weights count as zero. Example: weights 3, 0 and 5 give a total of 8. A draw of 4
    /// skips the first potion (4 ≥ 3, leaving 1), skips the zero-weight one (1 ≥ 0), and picks the
    /// third (1 &lt; 5).
    /// </summary>
    public PotionDiskRepresentation GetRandomPotion(int seed)
    {
        var potionsInCircle = potionsOnDisk
            .Where(x => x.supportedInMultiplayer || GameHandler.INSTANCE.IsSinglePlayer())
            .Where(x => x.CanSpawn())
            .ToArray();

        // Calculate the total weight sum
        var totalWeight = potionsInCircle.Sum(t => Mathf.Max(0, t.weight));
        // Returning here when no potion is eligible or every weight is zero or below also keeps
        // the modulo below from dividing by zero.
        if (totalWeight <= 0)
            return null;

        // The remainder places the draw inside the summed weight, so each potion owns a slice of
        // that range as wide as its weight.
        var randomWeight = Util.Hash(seed) % totalWeight;

        // Select potion based on weighted random value
        foreach (var current in potionsInCircle)
        {
            int currentWeight = Mathf.Max(0, current.weight);
            if (randomWeight < currentWeight)
            {
                return current;
            }
            // Subtracting this potion's slice makes the next comparison start at the next potion's
            // slice.
            randomWeight -= currentWeight;
        }

        return null;
    }

    public PotionDiskRepresentation GetPotionByName(string potionName)
    {
        // The match is by substring, so the earliest loaded potion whose id contains the text
        // wins. First throws when no id contains it.
        return potionsOnDisk.First(x => x.id.Contains(potionName));
    }

    public IEnumerator ReadPotionsFromDisk()
    {
        // In the EXTREME debug load mode no scripts are read, the array is empty, and
        // GetRandomPotion then returns null.
        if (GameHandler.INSTANCE.debugSettings.LoadMode == GameHandler.DebugSettings.LOAD_MODE.EXTREME)
        {
            potionsOnDisk = [];
            yield break;
        }

        // The factory builds one PotionDiskRepresentation per potion script, and each constructor
        // runs that script's onLoad immediately.
        var data = new DataCoroutine<System.Collections.Generic.List<PotionDiskRepresentation>>(this, ModLoader.LoadSimpleGenericRepresentation(
            this,
            "potions",
            (code, fileName, id, mod) => new PotionDiskRepresentation(code, fileName, id, mod)));
        // Waiting for the wrapped coroutine ensures result is filled before it is copied into the
        // array.
        yield return data.coroutine;
        potionsOnDisk = data.result.ToArray();
    }

    /// <summary>
    /// Holds one entry per started effect instance, so a representation appears once for each
    /// running instance. OnPotionRunOut removes one occurrence per ended instance.
    /// </summary>
    public System.Collections.Generic.List<PotionDiskRepresentation> activePotions = [];

    /// <summary>
    /// One broken potion's effect: the targets it caught at break time and whether it is still
    /// running. The constructor starts the countdown itself, so creating an instance is enough to
    /// begin it.
    /// </summary>
    public class PotionEffectInstance
    {
        public bool isActive;
        public EnemyBase[] affectedEnemies;
        public LivingBase[] affectedLivings;
        public PlayerLiving affectedPlayer;

        /// <summary>
        /// Set by ForceStopEffect; the countdown loop reads it each frame and leaves early.
        /// </summary>
        private bool _forceStop;
        private PotionDiskRepresentation _repre;

        public PotionEffectInstance(ItemPotion potion)
        {
            isActive = true;
            var dynamicPotion = potion.potionRepresentation;
            _repre = dynamicPotion;

            //process effected targets
            if (dynamicPotion.affectsLiving)
                affectedLivings = GameHandler.INSTANCE.GetLivingInRadius(dynamicPotion.breakEffectDistance,
                    potion.transform.position);

            // Targets are gathered once, at break time, within breakEffectDistance of the potion,
            // and later arrivals are not added. A target array stays null when its flag is off.
            if (dynamicPotion.affectsEnemies)
                affectedEnemies = GameHandler.INSTANCE.GetEnemiesInRadius(dynamicPotion.breakEffectDistance,
                    potion.transform.position);

            //process player
            var player = GameHandler.INSTANCE.playerLiving;
            // The player counts only when strictly closer than breakEffectDistance to their
            // center. With the default of 2.0, a break exactly 2.0 away misses.
            if (dynamicPotion.affectsPlayer &&
                Vector3.Distance(potion.transform.position, player.GetCenterInWorld()) < dynamicPotion.breakEffectDistance)
            {
                affectedPlayer = player;
                if (dynamicPotion.showActiveVignette)
                {
                    var activeVignetteDuration = dynamicPotion.GetActiveVignetteDuration();
                    player.playerHitEffect.EnableActiveEffect(dynamicPotion.color, 6f, true, activeVignetteDuration);
                }
            }

            // With an effect time of zero or less, no countdown starts and isActive stays true
            // until ForceStopEffect ends it. The coroutine runs on the game handler because this
            // class is not a MonoBehaviour.
            if (dynamicPotion.effectTime > 0)
            {
                GameHandler.INSTANCE.StartCoroutine(PotionRoutine(dynamicPotion.effectTime, dynamicPotion));
            }
        }

        /// <summary>
        /// For timed effects this only raises the flag, and the countdown ends the instance on a
        /// later frame. Untimed effects have no coroutine, so they end here.
        /// </summary>
        public void ForceStopEffect()
        {
            _forceStop = true;
            if (IsEffectTimeInvalid())
            {
                //trigger stop now...
                isActive = false;
                _repre.OnPotionRunOut(this);
            }
        }

        /// <summary>
        /// True when no countdown runs, which decides whether ForceStopEffect or PotionRoutine ends
        /// the instance.
        /// </summary>
        public bool IsEffectTimeInvalid()
        {
            return _repre.effectTime <= 0;
        }

        IEnumerator PotionRoutine(float duration, PotionDiskRepresentation potionRepre)
        {
            // Counts down by the game's delta time, one frame per step. For example, a duration of
            // 1.0 with a delta of 0.25 yields four frames before the loop exits. The duration is
            // captured at start, so later changes to effectTime do not affect a running countdown.
            for (var timer = duration; timer > 0f && !_forceStop; timer -= GameHandler.DELTA_TIME)
            {
                yield return null;
            }
            
            // One extra frame passes after the loop, also after a forced stop, before the instance
            // ends.
            yield return null;
            isActive = false;
            potionRepre.OnPotionRunOut(this);
        }
    }

    /// <summary>
    /// One potion script loaded from a mod. The public fields hold the settings the rest of this
    /// file reads, and the script sees this object as the global potion.
    /// </summary>
    public class PotionDiskRepresentation : GenericRepresentation
    {
        public string id;
        public string name;
        public string desc;
        public int weight;
        public string[] spawnsIn;
        public int price;

        public float effectTime;
        public Color color;
        public bool contactDamage = true;
        public bool affectsLiving;
        public bool affectsPlayer = true;
        public bool affectsEnemies = true;
        public bool supportedInMultiplayer;
        public float breakEffectDistance = 2.0f;
        public bool showActiveVignette = true;
        /// <summary>
        /// Any negative value means the vignette lasts effectTime; zero or positive values are used
        /// as given.
        /// </summary>
        public float activeVignetteDurationOverride = -1;
        /// <summary>
        /// When false, breaking creates no instance, adds nothing to activePotions, registers no
        /// events, and onPotionBreak receives a null instance.
        /// </summary>
        public bool createEffectInstance = true;

        public System.Collections.Generic.List<PotionEffectInstance> potionEffectInstances = [];

        /// <summary>
        /// Lets RegisterEvents run once on the first break and UnregisterEvents run once when the
        /// last instance ends.
        /// </summary>
        private bool _eventsRegistered;

        public PotionDiskRepresentation(string code, string fileName, string id, ModLoader.Mod modReference) : base(code, fileName, modReference)
        {
            this.id = id;
            // Binding the global before onLoad runs lets the script reach this object while it
            // loads.
            script.Globals["potion"] = this;
            Execute("onLoad");
        }

        public float GetActiveVignetteDuration()
        {
            // float.IsNegative also holds for -0.0, so both the default -1 and negative zero fall
            // back to effectTime.
            if (float.IsNegative(activeVignetteDurationOverride))
                return effectTime;

            return activeVignetteDurationOverride;
        }

        public string GetLocalizedName()
        {
            return LocalizationInterpreter.GetTranslation(id + "_name", name);
        }

        public string GetLocalizedDesc()
        {
            return LocalizationInterpreter.GetTranslation(id + "_desc", desc);
        }

        public int GetTimesPlayerAffected()
        {
            // Counts running instances that caught the player, which lets overlapping potions keep
            // the vignette alive.
            return potionEffectInstances.Count(g => g.isActive && g.affectedPlayer);
        }

        public bool CanSpawn()
        {
            // Runs the script hook on every call, so each GetRandomPotion asks every candidate
            // again.
            return Execute("canSpawnPotion").CastToBool();
        }

        public void OnPotionBreak(ItemPotion pPotion, bool pIsStateAuthority)
        {
            // Events are registered lazily on the first break, and only for potions that create
            // instances.
            if (!_eventsRegistered && createEffectInstance)
            {
                RegisterEvents();
                _eventsRegistered = true;
            }

            PotionEffectInstance effectInstance = null;
            if (createEffectInstance)
            {
                // The instance is created and listed before the script hook runs, so onPotionBreak
                // can use it. The started event fires only after the script has run.
                effectInstance = new PotionEffectInstance(pPotion);
                potionEffectInstances.Add(effectInstance);
                GameHandler.INSTANCE.potionInterpreter.activePotions.Add(this);
            }
            Execute("onPotionBreak", pPotion, effectInstance, pIsStateAuthority);
            
            if (effectInstance != null)
                GameHandler.INSTANCE.InvokeModdingEvent(GameHandler.INSTANCE.e_onPotionEffectStarted, this, effectInstance);
        }

        public void ClearEffects()
        {
            // Iterates over a copy because an untimed ForceStopEffect calls OnPotionRunOut, which
            // removes from potionEffectInstances mid-loop.
            foreach (var instance in new System.Collections.Generic.List<PotionEffectInstance>(potionEffectInstances))
            {
                instance.ForceStopEffect();
            }

            // All instances share this representation's effectTime, so this either removes every
            // leftover untimed instance or none. Timed instances leave later through their own
            // countdown.
            potionEffectInstances.RemoveAll(instance => instance.IsEffectTimeInvalid());
        }

        public void OnPotionRunOut(PotionEffectInstance effectInstance)
        {
            GameHandler.INSTANCE.potionInterpreter.activePotions.Remove(this);
            potionEffectInstances.Remove(effectInstance);
            
            // The ending instance is already out of the list here, so the vignette turns off only
            // when no other running instance still covers the player.
            if (GetTimesPlayerAffected() == 0 && showActiveVignette)
            {
                GameHandler.INSTANCE.playerLiving.playerHitEffect.DisableActiveEffect();
            }

            // Events are unregistered only after the last instance of this potion has ended.
            if (_eventsRegistered && potionEffectInstances.Count == 0 && createEffectInstance)
            {
                UnregisterEvents();
                _eventsRegistered = false;
            }

            // The script's onPotionRunOut hook runs last, after all the bookkeeping above.
            Execute("onPotionRunOut", effectInstance);
        }
    }
}
