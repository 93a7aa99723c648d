/*
 * A melee humanoid that walks to its target through the base class and attacks once stopping
 * distance is reached and no attack is running. Each attack is a random entry from attackInfos; it
 * triggers that entry's animation and is timed with _attackTimeCounter. A sword clash inside that
 * window counts as a parry: it plays the parried animation, may start bullet time, disables the
 * sword collider and opens a one-second damage window. With onlyDamageWhenParried, an
 * invincibility entry is held at all other times. LateUpdate blends the AimIK axis toward the
 * current swing direction.
 */
using RootMotion.FinalIK;
using UnityEngine;

public partial class AIHumanoidAttack : AIWalkToEnemyExtended {
    /// <summary>
    /// Key for this class's entry in the LivingBase invincibility registry, so registering and
    /// unregistering only touch this source.
    /// </summary>
    const string _invincibilityId = "AIHumanoidAttack";
    [Header("Attack Configuration")]
    public AttackInfos[] attackInfos;
    public EnemySword enemySword;
    public bool parryDoesBulletTime = true;
    public bool onlyDamageWhenParried = false;
    [Sound]
    public string stepSound;
    [Sound]
    public string attackSound;

    public GameObject parryHint;

    [System.Serializable]
    public partial class AttackInfos {
        public string animationId;
        public float attackTime;
        public Vector3 animSwingDir;
        /// <summary>
        /// Default swing direction is local forward, (0, 0, 1).
        /// </summary>
        public AttackInfos() {
            animSwingDir = new Vector3(0, 0, 1f);
        }
    }

    public AimIK ik;

    private int _currentAttack = 0;
    /// <summary>
    /// Positive while an attack is in progress; it is set from attackTime when an attack starts and
    /// to 1.5 after a parry, and it counts down each Update.
    /// </summary>
    private float _attackTimeCounter;
    Collider _enemySwordCollider;
    LivingBase _livingBase;

    /// <summary>
    /// Time left in the post-parry damage window; it is set to 1 on a parry and counts down, so
    /// invincibility returns about one second after the parry.
    /// </summary>
    float _canDamageCounter;
    Vector3 _currentAimDir;
    Vector3 animatedSwingDirection;

    public override void Spawned() {
        base.Spawned();
        enemySword.SwordClashEvent += EnemySword_SwordClashEvent;
        _enemySwordCollider = enemySword.GetComponent<Collider>();
        _livingBase = GetComponent<LivingBase>();
        _livingBase.DeathEventNetwork += _livingBase_DeathEvent;
        ik.solver.target = GameHandler.INSTANCE.playerHeadset;
        DisableSword();

        if (parryHint != null) {
            // The hint shows until a parry has saved the flag to the ES3 settings; when no value
            // is stored it defaults to shown.
            parryHint.SetActive(!ES3.Load<bool>("tutorial_parry_hint", false, GameHandler.INSTANCE.e3Settings));
        }
        
        if (onlyDamageWhenParried) {
            _livingBase.RegisterInvincibility(_invincibilityId);
        }
    }

    private void _livingBase_DeathEvent(LivingBase l) {
        enemySword.enabled = false;
        _enemySwordCollider.enabled = true;
        Destroy(enemySword.GetComponent<EnemySword>());
        Destroy(GetComponentInChildren<FixedJoint>());
    }
    
    public void PlayStepSound() {
        AudioManager.INSTANCE.PlaySoundLocal(stepSound,transform.position + Vector3.up * 0.05f);
    }
    public void PlayAttackSound() {
        AudioManager.INSTANCE.PlaySoundLocal(attackSound, transform.position);
    }

    void EnemySword_SwordClashEvent() {
        // Only a clash during an attack counts as a parry; the counter is raised to 1.5 so
        // OnReachedStopDistance starts no new attack during that time.
        if (_attackTimeCounter > 0) {
            _attackTimeCounter = 1.5f;
            // All attack triggers are reset so a queued attack animation cannot play after the
            // parried one.
            foreach (var info in attackInfos) {
                animo.ResetTrigger(info.animationId);
            }
            animo.SetTrigger("parried");

            if (parryDoesBulletTime) {
                GameHandler.INSTANCE.playerLiving.ActivateBulletTime(1.5f, 0.75f);
            }
            _canDamageCounter = 1;

            if (_livingBase.HasInvincibilityRegistered(_invincibilityId)) {
                _livingBase.UnregisterInvincibility(_invincibilityId);
            }

            DisableSword();

            if (parryHint) {
                parryHint.SetActive(false);
                ES3.Save<bool>("tutorial_parry_hint", true, GameHandler.INSTANCE.e3Settings);
            }
        }
    }

    public void EnableSword() {
        _enemySwordCollider.enabled = true;
    }
    public void DisableSword() {
        _enemySwordCollider.enabled = false;
    }
    /// <summary>
    /// Sets the trigger named attack followed by the id, e.g. id 2 sets "attack2".
    /// </summary>
    public void SetCurrentAttack(int id) {
        animo.SetTrigger("attack" + id);
    }

    public override void Update() {

        _canDamageCounter -= GameHandler.DELTA_TIME;

        _attackTimeCounter -= GameHandler.DELTA_TIME;

        // Puts the invincibility back once the parry window has run out; the registration check
        // keeps it from being added twice.
        if (onlyDamageWhenParried && _canDamageCounter < 0 && !_livingBase.HasInvincibilityRegistered(_invincibilityId)) {
            _livingBase.RegisterInvincibility(_invincibilityId);
        }

        animo.SetBool("inReachDistance", InReachDistance());

        base.Update();

    }

    void LateUpdate() {
        // Moves a fraction DELTA_TIME * 2 of the remaining gap each frame, e.g. 4% at 0.02 s per
        // frame. The direction is then mapped from the IK object's rotation into the solver
        // transform's local space to serve as the aim axis.
        _currentAimDir = Vector3.Lerp(_currentAimDir, animatedSwingDirection, GameHandler.DELTA_TIME * 2);
        ik.solver.axis = ik.solver.transform.InverseTransformVector(ik.transform.rotation * _currentAimDir);
    }

    protected override void OnReachedStopDistance() {
        base.OnReachedStopDistance();

        // A new attack starts only after the previous attack time or the parry lockout has run
        // out; the integer Random.Range excludes the upper bound, so every entry can be picked.
        if (_attackTimeCounter <= 0) {
            var attackInfo = attackInfos[Random.Range(0, attackInfos.Length)];
            animo.SetTrigger(attackInfo.animationId);
            _attackTimeCounter = attackInfo.attackTime;
            animatedSwingDirection = attackInfo.animSwingDir;
        }
        
    }



}
