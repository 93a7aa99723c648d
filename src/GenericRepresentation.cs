/*
 * Wraps one Lua script in a WattleScript interpreter and connects it to the running game.
 * RegisterUserData must run first: it registers CLR types for Lua and fills the shared UD_ statics
 * that RefreshGlobals copies into every script. The constructor sets the file name and the network
 * hash, then OverwriteCode rewrites and runs the source, installs the globals and keeps a
 * comment-stripped copy in _code. RegisterEvents and UnregisterEvents search the text of _code to
 * decide which GameHandler event lists this instance joins, and Execute calls a named Lua global
 * with error logging. Delayed, repeating and Lua coroutines run on GameHandler and are stopped
 * through ModdingCoroutine handles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Fusion;
using UnityEngine;
using WattleScript.Interpreter;

/// <summary>
/// Each instance owns exactly one Script plus the listener arrays and priority that decide where it
/// sits in GameHandler's dispatch lists; everything Lua can reach through the global "base" is a
/// public member of this class.
/// </summary>
public class GenericRepresentation
{
    /// <summary>
    /// Holds the path as passed in, or, for mod scripts, only the part after "extracted_content".
    /// It appears in every error log, seeds idAsHash and is returned by both GetFileName and
    /// GetFilePath.
    /// </summary>
    private string _fileName;

    /// <summary>
    /// Each UD_ value is assigned exactly once, in RegisterUserData, and each is published under a
    /// Lua global name by RefreshGlobals. They stay null until RegisterUserData has run, so every
    /// script built before that would receive null globals.
    /// </summary>
    public static DynValue UD_PHYSICS;
    public static DynValue UD_TIME;
    public static DynValue UD_DUNGEON_FLOOR;
    public static DynValue UD_DAMAGE_TYPE;
    public static DynValue UD_STATISTIC;
    public static DynValue UD_DAMAGE_MODE;
    public static DynValue UD_RPCTYPE;
    public static DynValue UD_LAYER_MASK;
    public static DynValue UD_VECTOR3;
    public static DynValue UD_VECTOR2;
    public static DynValue UD_HIT_FLASH_TYPE;
    public static DynValue UD_IMPACT_TYPE;
    public static DynValue UD_GAME_OBJECT;
    public static DynValue UD_ADVR_LOGGER;
    public static DynValue UD_BESTIARY;
    public static DynValue UD_DEBUG;
    public static DynValue UD_WALL_DECORATOR_WALL_INFO;
    public static DynValue UD_MATHF;
    public static DynValue UD_OBJECT;
    public static DynValue UD_QUATERNION;
    public static DynValue UD_SOUNDS;
    public static DynValue UD_OBJECTS;
    public static DynValue UD_ROOM_TYPES;
    public static DynValue UD_RELICS;
    public static DynValue UD_RELIC_POOL;
    public static DynValue UD_ACHIEVEMENTS;
    public static DynValue UD_COMPLETION_STATUS_ENUM;
    public static DynValue UD_CHALLENGES;
    public static DynValue UD_PROGRESSES;
    public static DynValue UD_JOURNAL_PAGES;
    public static DynValue UD_POTIONS;
    public static DynValue UD_RUN_MODIFIERS;
    public static DynValue UD_DROPTABLES;
    public static DynValue UD_PLAYER_VALUES;
    public static DynValue UD_COLORS;
    public static DynValue UD_KNOCKBACK_TYPE;
    public static DynValue UD_TYPE;
    public static DynValue UD_LAYERS;
    public static DynValue UD_SAVE_KEYS;
    public static DynValue UD_SPECIAL_EVENT_GRAPH;
    public static DynValue UD_AUGMENT_CRYSTAL_ID;
    public static DynValue UD_WORLD_GEN_CONFIG;

    /// <summary>
    /// Replaced by a fresh interpreter on every OverwriteCode, so Lua global state never survives a
    /// reload; the attribute keeps the interpreter itself out of the members Lua can see through
    /// "base".
    /// </summary>
    [WattleScriptHidden]
    public Script script;
    public float globalTickDelay = .5f;
    public float lastGlobalTick;
    
    /// <summary>
    /// Prefabs whose pre-spawn event this instance listens to; every entry is also a key in
    /// GameHandler.e_onPreObjectSpawn with this instance in its list. RegisterEvents rebuilds those
    /// dictionary entries from this array, and null means no listeners.
    /// </summary>
    public GameObject[] preObjectSpawnListeners;
    public GameObject[] postObjectSpawnListeners;

    /// <summary>
    /// Entity ids whose death this script listens to; when null, RegisterEvents files the script
    /// under the "__all__" key instead, so it hears every death.
    /// </summary>
    public string[] entityDeathListeners;

    /// <summary>
    /// Higher values are dispatched earlier: every list this instance is added to is kept in
    /// descending priority order.
    /// </summary>
    public int priority;

    /// <summary>
    /// Null for scripts that do not come from a mod. When set, it decides the file-name trim, the
    /// mod id in error logs, entry into brokenMods on failed calls, and whether mod settings can be
    /// read.
    /// </summary>
    public ModLoader.Mod modFileReference;
    /// <summary>
    /// Guards RegisterEvents against adding the instance twice and lets UnregisterEvents return
    /// early when nothing is registered; ClearModdingEvents resets it to false.
    /// </summary>
    public bool eventsRegistered;

    public int rpcIndex;

    /// <summary>
    /// At most one bundle per instance; LoadAssetBundle unloads the previous one before loading the
    /// next.
    /// </summary>
    protected AssetBundle _loadedAssetBundle;

    /// <summary>
    /// Passed as the first argument of every RpcSendModEvent call, so the receiving side can tell
    /// which script sent the event. It is computed from the trimmed file name, so two scripts with
    /// the same trimmed name get the same id.
    /// </summary>
    public int idAsHash;

    /// <summary>
    /// The comment-stripped source as it was handed to OverwriteCode, before ConvertCodeToValidLua;
    /// event registration and listener validation search this text instead of asking the
    /// interpreter.
    /// </summary>
    protected string _code;

    /// <summary>
    /// Lazily built cache of the GameHandler list fields marked as modding events; see
    /// ModdingEvents.
    /// </summary>
    private static (string Callback, Func<GameHandler, List<GenericRepresentation>> GetList)[] _moddingEvents;

    /// <summary>
    /// Every type Lua should see as userdata has to be registered before a script touches an
    /// instance of it. The static values are created only after all registrations, and
    /// RefreshGlobals reads them, so call this once before constructing any instance.
    /// </summary>
    public static void RegisterUserData()
    {
        RegisterModType<PlayerRef>();
        RegisterModType<NetworkId>();
        RegisterModType<NetworkObject>();
        RegisterModType<NetworkBehaviour>();
        RegisterModType<ADVRNetworkBehaviour>();
        RegisterModType<ADVRNetworkRigidbody>();
        RegisterModType<ADVRNetworkAnimator>();
        RegisterModType<ADVRNetworkTransformSpecial>();
        RegisterModType<ADVRNetworkTransformSimpleHumanoid>();
        RegisterModType<ADVRNetworkBehaviourSimple>();
        RegisterModType<ADVRDynamicNetworkTransform>();
        RegisterModType<SimulationBehaviour>();
        RegisterModType<Fusion.Behaviour>();
        RegisterModType<UnityEngine.Behaviour>();
        RegisterModType<ADVRLogger>();
        RegisterModType<PlayerFog>();
        RegisterModType<UIBestiaryImage>();
        RegisterModType<GameHandler>();
        RegisterModType<AudioManager>();
        RegisterModType<AudioManager.DungeonMusicInfo>();
        RegisterModType<WorldGeneratorEvolved>();

        RegisterModType<WorldGenConfig>();

        RegisterModType<RunModifierInterpreter.SavedRunModifier>();
        RegisterModType<GenericRepresentation>();
        RegisterModType<ArenaWaves.LootWaveWeights>();
        RegisterModType<ArenaWaves.LootWaveWeights.LootWaveEntry>();
        RegisterModType<UnityEngine.Object>();
        RegisterModType<UnityEngine.GameObject>();
        RegisterModType<PlayerLiving>();
        RegisterModType<PlayerController>();
        RegisterModType<HandBase>();
        RegisterModType<LivingBase>();
        RegisterModType<ItemUpgrade>();
        RegisterModType<ItemHightlightInfo>();
        RegisterModType<EnemyBase>();
        RegisterModType<EnemyBaseReference>();
        RegisterModType<StartHoverWhenLowVelocity>();
        RegisterModType<JournalPageItem>();
        RegisterModType<JournalPageUI>();
        RegisterModType<JournalInterpreter>();
        RegisterModType<JournalInterpreter.JournalPage>();
        RegisterModType<HumanBase>();
        RegisterModType<StringToObjectMapper>();
        RegisterModType<StringToObjectMapper.StringToObjectMapping>();
        RegisterModType<StringToObjectMapper.StringToMaterialMapping>();
        RegisterModType<ItemInterpreter>();
        RegisterModType<ItemInterpreter.PickupDiskRepresentation>();
        RegisterModType<PlayerLiving.PlayerStat>();
        RegisterModType<PlayerLiving.PlayerStatEvasion>();
        RegisterModType<PlayerLiving.PlayerStatMortality>();
        RegisterModType<DropTableHandler>();
        RegisterModType<DropTable>();
        RegisterModType<DropTable.DropEntry>();
        RegisterModType<DropOnDeath>();
        RegisterModType<SacrificeStatue>();
        RegisterModType<Minimap>();
        RegisterModType<PlayerStatsUI>();
        RegisterModType<CustomData>();
        RegisterModType<CrossbowBase>();
        RegisterModType<CrossbowPullbackMechanism>();
        RegisterModType<CrossbowBoltExplosion>();
        RegisterModType<WeaponCrossbowBolt>();
        RegisterModType<NetworkHandler.SpawnedPlayerInfo>();
        RegisterModType<NetworkHandler>();
        RegisterModType<ArenaManager>();
        RegisterModType<ArenaManager.RegionChange>();
        RegisterModType<ArenaManager.ArenaRuntimeValues>();
        RegisterModType<AIBossBook>();
        RegisterModType<BossInfo>();
        RegisterModType<UnityEngine.ParticleSystem>();
        RegisterModType<ParticleMaterialOnGenerationChange>();
        RegisterModType<ParticleMaterialOnGenerationChange.ChangeEntry>();
        RegisterModType<UnityEngine.ParticleSystemRenderer>();
        RegisterModType<ParticleDamage>();
        RegisterModType<UI_HP>();
        RegisterModType<SpikeAttack>();
        RegisterModType<MeshRenderer>();
        RegisterModType<Canvas>();
        RegisterModType<UnityEngine.UI.CanvasScaler>();
        RegisterModType<UnityEngine.UI.Image>();
        RegisterModType<TMPro.TMP_Text>();
        RegisterModType<PlayerMockController>();
        RegisterModType<UnityEngine.Renderer>();
        RegisterModType<Table>();
        RegisterModType<ImpactHandler>();
        RegisterModType<ImpactHandler.ImpactInfo>();
        RegisterModType<MeshFilter>();
        RegisterModType<ProgressShopBeastBlood>();
        RegisterModType<ProgressHandler>();
        RegisterModType<ProgressHandler.ProgressDiskRepresentation>();
        RegisterModType<Collision>();
        RegisterModType<ItemFood>();
        RegisterModType<Inventory>();
        RegisterModType<CollisionEnhancer>();
        RegisterModType<ItemInterpreter.HitInfos>();
        RegisterModType<ThrowingKnifeBase>();
        RegisterModType<Transform>();
        RegisterModType<Rigidbody>();
        RegisterModType<VelocityEstimator>();
        RegisterModType<Teleporter>();
        RegisterModType<Podest>();
        RegisterModType<PropShootTrap>();
        RegisterModType<GetSuckedInByPlayer>();
        RegisterModType<AttackBeam>();
        RegisterModType<UnityEngine.UI.Button>();
        RegisterModType<UnityEngine.Sprite>();
        RegisterModType<RectTransform>();
        RegisterModType<CharacterController>();
        RegisterModType<AttachObjectToAuthority>();
        RegisterModType<Chest>();
        RegisterModType<Lock>();
        RegisterModType<CollapsedWallStartOfDungeon>();
        RegisterModType<UtilBehavior>();
        RegisterModType<PlayerHitEffect>();
        RegisterModType<PlayerHand>();
        RegisterModType<BuyItem>();
        RegisterModType<UnityEngine.Collider>();
        RegisterModType<MeshCollider>();
        RegisterModType<BoxCollider>();
        RegisterModType<SphereCollider>();
        RegisterModType<CapsuleCollider>();
        RegisterModType<LayerMask>();
        RegisterModType<AI>();
        RegisterModType<AI4WayShroom>();
        RegisterModType<AIChargeFlyToPlayer>();
        RegisterModType<AICompanionWisp>();
        RegisterModType<AICorruptedShopkeeper>();
        RegisterModType<AIDashAttack>();
        RegisterModType<AIFlyingBook>();
        RegisterModType<AIFlyToPlayer>();
        RegisterModType<AIGhost>();
        RegisterModType<AIHumanoidAttack>();
        RegisterModType<AIJumpToEnemy>();
        RegisterModType<AIMagicStone>();
        RegisterModType<AIMimic>();
        RegisterModType<AINotifyNearbyEnemies>();
        RegisterModType<AIPhaseJumpToEnemy>();
        RegisterModType<AIPossessedArmor>();
        RegisterModType<AIPossessedAxe>();
        RegisterModType<AIRandDirectionBud>();
        RegisterModType<AIRunAwayFromPlayer>();
        RegisterModType<RunSaveManager>();
        RegisterModType<AIShootingSlime>();
        RegisterModType<AISkeletonDefault>();
        RegisterModType<AISkeletonTheMine>();

        RegisterModType<SpecialEventGraph>();
        RegisterModType<SpecialEventGraph.SpecialEventEntry>();
        RegisterModType<AugmentCrystalId>();
        RegisterModType<ChallengeInterpreter>();
        RegisterModType<ChallengeInterpreter.ChallengeDiskRepresentation>();
        RegisterModType<AITargetBeam>();
        RegisterModType<AIWalkToEnemy>();
        RegisterModType<AIWalkToEnemyExtended>();

        RegisterModType<AIBossMushroom>();
        RegisterModType<AICantReachPlayer>();
        RegisterModType<AICantReachPlayerThrowObject>();
        RegisterModType<AICantReachPlayerWalkAway>();

        RegisterModType<AIChallengeGhost>();
        RegisterModType<AIClarence>();
        RegisterModType<AICompanionBeastArm>();
        RegisterModType<AICrystalSlime>();
        RegisterModType<AIDerangedAdventurer>();

        RegisterModType<AIDrownedWightClimbOutOfWater>();
        RegisterModType<AIFlyHive>();

        RegisterModType<AIPOIArcaneRift>();
        RegisterModType<AIPoisonSpitter>();
        RegisterModType<AIPossessedPlant>();
        RegisterModType<AIRotatingBeam>();
        RegisterModType<AIRottenSlime>();
        RegisterModType<AISkeletonBoss>();
        RegisterModType<AIStoneBook>();
        RegisterModType<AITeleportAwayBeforeHit>();
        RegisterModType<LivingBaseParticles>();
        RegisterModType<ModLoader>();
        RegisterModType<LuaModSettings>();
        RegisterModType<Settings>();
        RegisterModType<ModdingCoroutine>();
        RegisterModType<UnityEngine.AudioSource>();
        RegisterModType<UnityEngine.AudioClip>();
        RegisterModType<PropDonationScryingGlass>();
        RegisterModType<BaseInteract>();
        RegisterModType<UnityEngine.Camera>();
        RegisterModType<BladeCreator>();
        RegisterModType<Explosion>();
        RegisterModType<DamageArea>();
        RegisterModType<DamageAreaPit>();
        RegisterModType<Animator>();
        RegisterModType<POIInterpreter>();
        RegisterModType<POIInterpreter.POIDiskRepresentation>();
        RegisterModType<ButtonPOI>();
        RegisterModType<AchievementInterpreter>();
        RegisterModType<AchievementUI>();
        RegisterModType<AchievementInterpreter.AchievementDiskRepresentation>();
        RegisterModType<ItemCreator>();
        RegisterModType<ItemBase>();
        RegisterModType<SwordBase>();
        RegisterModType<FlailBase>();
        RegisterModType<FlailBase_Head>();
        RegisterModType<FlailBombBase>();
        RegisterModType<FlailBladePart>();
        RegisterModType<MagicOrbBase>();
        RegisterModType<MagicBookBase>();
        RegisterModType<PlayerMagicOrbProjectile>();
        RegisterModType<WeaponBase>();
        RegisterModType<KnuckleBase>();
        RegisterModType<ContactPoint>();
        RegisterModType<ItemPotion>();
        RegisterModType<Quaternion>();
        RegisterModType<EffectHelper>();
        RegisterModType<EffectHandler>();
        RegisterModType<LocalizationInterpreter>();
        RegisterModType<LocalizationInterpreter.Language>();
        RegisterModType<ActivePickupSlot>();
        RegisterModType<Slot>();
        RegisterModType<Component>();
        RegisterModType<MonoBehaviour>();
        RegisterModType<RotateWhenIdle>();
        RegisterModType<Time>();
        RegisterModType<BulletBase>();
        RegisterModType<Material>();
        RegisterModType<Mathf>();
        RegisterModType<AssetBundle>();
        RegisterModType<PotionInterpreter.PotionDiskRepresentation>();
        RegisterModType<PotionInterpreter>();
        RegisterModType<PotionInterpreter.PotionEffectInstance>();
        RegisterModType<RunModifierInterpreter>();
        RegisterModType<RunModifierInterpreter.RunModifierDiskRepresentation>();
        RegisterModType<SpeechbubbleNew>();
        RegisterModType<SpeechbubbleNew.Page>();
        RegisterModType<SpeechbubbleNew.PageChoice>();
        RegisterModType<SpeechbubbleNew.PageDialog>();
        RegisterModType<SpeechbubbleButton>();
        RegisterModType<Physics>();
        RegisterModType<Array>();
        RegisterModType<UIMainMenu>();
        RegisterModType<GameOverUI>();
        RegisterModType<HomeBaseStoryHandler>();
        RegisterModType<PlayerStatistics>();
        RegisterModType<DiggingAdventurer>();
        RegisterModType<WorldGeneratorEvolved.GenerationDetails>();
        RegisterModType<WorldGeneratorEvolved.OverrideRule>();
        RegisterModType<WorldGeneratorEvolved.GenerationDetails.SpecialRoomsForDeepness>();
        RegisterModType<WorldGeneratorEvolved.GenerationDetails.SpecialRoomsForDeepness.RoomEntry>();
        RegisterModType<WorldGeneratorEvolved.GenerationDetails.CeilingMapping>();
        RegisterModType<WorldGeneratorEvolved.GenerationDetails.DoorMapping>();
        RegisterModType<WorldGeneratorEvolved.GenerationDetails.GroundMapping>();
        RegisterModType<WorldGeneratorEvolved.GenerationDetails.WallMapping>();
        RegisterModType<WorldGeneratorEvolved.BuildingBlock>();
        RegisterModType<WallDecorator>();
        RegisterModType<WallDecorator.WallInfo>();
        RegisterModType<WallPlacer>();
        RegisterModType<WallPlacer.PlaceEntry>();
        RegisterModType<Vegetater>();
        RegisterModType<Vegetater.VegetateInfo>();
        RegisterModType<CeilingDecorator>();
        RegisterModType<CeilingDecorator.DecorateInfo>();
        RegisterModType<Debug>();
        RegisterModType<MonolithDoor>();
        RegisterModType<BossRoom>();
        RegisterModType<BossRoom.BossSpawnInfo>();
        RegisterModType<WeaponComboInterpreter>();
        RegisterModType<WeaponComboInterpreter.WeaponComboDiskRepresentation>();
        RegisterModType<RoomCreator>();
        RegisterModType<RoomCreator.RoomFile>();
        RegisterModType<RoomCreator.RoomFile.TileInRoom>();
        RegisterModType<RoomCreator.RoomFile.ExtraObjectsInRoom>();
        RegisterModType<RoomCreator.RoomFile.EnemiesInRoom>();
        RegisterModType<TrailRenderer>();
        RegisterModType<LineRenderer>();
        RegisterModType<RoomMapping>();
        RegisterModType<RoomMapping.RoomMappingEntry>();
        RegisterModType<WorldMapUI>();
        RegisterModType<ButtonWorldmapFloor>();
        RegisterModType<BulletHoming>();
        RegisterModType<BulletHomingCrystalPlant>();
        RegisterModType<CollisionModdingHelper>();
        RegisterModType<ModdingHandlerRooms>();
        RegisterModType<ModdingHandlerRooms.WorldGenEntry>();
        RegisterModType<Light>();
        RegisterModType<SeerUI>();
        RegisterModType<RaycastHit>();
        RegisterModType<HelperMethods>();
        RegisterModType<EnemyRegistry.EnemyRegistryEntry.EnemyPossibility>();
        RegisterModType<EnemyRegistry.EnemyRegistryEntry>();
        RegisterModType<EnemyRegistry>();
        RegisterModType<LuaEventHandler>();
        RegisterModType<KNOCKBACK_TYPE>();
        RegisterModType<DamageType>();
        RegisterModType<DamageArea.DAMAGE_MODE>();
        RegisterModType<RPC_TYPE>();
        RegisterModType<DUNGEON_FLOOR>();
        RegisterModType<PlayerLiving.EtherealHeartSprite>();
        RegisterModType<PlayerStatistics.STATISTIC>();
        RegisterModType<EnemyBase.HIT_FLASH_TYPE>();
        RegisterModType<ImpactHandler.IMPACT_TYPE>();
        RegisterModType<Vector2Int>();
        RegisterModType<Vector3>();
        RegisterModType<Vector2>();
        RegisterModType<UnityEngine.Color>();
        RegisterModType<NetworkBool>();
        RegisterModType<Objects>();
        RegisterModType<Sounds>();
        RegisterModType<RoomTypes>();
        RegisterModType<Relics>();
        RegisterModType<RelicPool>();
        RegisterModType<Achievements>();
        RegisterModType<AchievementInterpreter.AchievementDiskRepresentation.CompletionStatusEnum>();
        RegisterModType<Challenges>();
        RegisterModType<Progresses>();
        RegisterModType<JournalPages>();
        RegisterModType<Potions>();
        RegisterModType<RunModifiers>();
        RegisterModType<DropTables>();
        RegisterModType<PlayerValues>();
        RegisterModType<Colors>();
        RegisterModType<Type>();
        RegisterModType<Layers>();
        RegisterModType<MoveToTargetPosition>();
        RegisterModType<Bestiary>();
        RegisterModType<SaveKeys>();
        RegisterModType<SpawnAugmentCrystal>();
        RegisterModType<DestroyOnHostMigration>();
        RegisterModType<GrassCut>();
        RegisterModType<ToggleObjectsOnHover>();
        
        // Every type passed to CreateStatic here also appears in the RegisterModType list above;
        // keep the two in step when adding a new static. The resulting userdata exposes the type's
        // static members and enum values to Lua, for example vector3.zero.
        RegisterStaticModType<Physics>(out UD_PHYSICS);
        RegisterStaticModType<Time>(out UD_TIME);
        RegisterStaticModType<DUNGEON_FLOOR>(out UD_DUNGEON_FLOOR);
        RegisterStaticModType<DamageType>(out UD_DAMAGE_TYPE);
        RegisterStaticModType<PlayerStatistics.STATISTIC>(out UD_STATISTIC);
        RegisterStaticModType<DamageArea.DAMAGE_MODE>(out UD_DAMAGE_MODE);
        RegisterStaticModType<RPC_TYPE>(out UD_RPCTYPE);
        RegisterStaticModType<LayerMask>(out UD_LAYER_MASK);
        RegisterStaticModType<Vector3>(out UD_VECTOR3);
        RegisterStaticModType<GameObject>(out UD_GAME_OBJECT);
        RegisterStaticModType<UnityEngine.Object>(out UD_OBJECT);
        RegisterStaticModType<WallDecorator.WallInfo>(out UD_WALL_DECORATOR_WALL_INFO);
        RegisterStaticModType<Mathf>(out UD_MATHF);
        RegisterStaticModType<Quaternion>(out UD_QUATERNION);
        RegisterStaticModType<Vector2>(out UD_VECTOR2);
        RegisterStaticModType<EnemyBase.HIT_FLASH_TYPE>(out UD_HIT_FLASH_TYPE);
        RegisterStaticModType<ImpactHandler.IMPACT_TYPE>(out UD_IMPACT_TYPE);
        RegisterStaticModType<Objects>(out UD_OBJECTS);
        RegisterStaticModType<Sounds>(out UD_SOUNDS);
        RegisterStaticModType<RoomTypes>(out UD_ROOM_TYPES);
        RegisterStaticModType<Relics>(out UD_RELICS);
        RegisterStaticModType<RelicPool>(out UD_RELIC_POOL);
        RegisterStaticModType<Achievements>(out UD_ACHIEVEMENTS);
        RegisterStaticModType<AchievementInterpreter.AchievementDiskRepresentation.CompletionStatusEnum>(out UD_COMPLETION_STATUS_ENUM);
        RegisterStaticModType<Challenges>(out UD_CHALLENGES);
        RegisterStaticModType<Progresses>(out UD_PROGRESSES);
        RegisterStaticModType<JournalPages>(out UD_JOURNAL_PAGES);
        RegisterStaticModType<Potions>(out UD_POTIONS);
        RegisterStaticModType<RunModifiers>(out UD_RUN_MODIFIERS);
        RegisterStaticModType<DropTables>(out UD_DROPTABLES);
        RegisterStaticModType<PlayerValues>(out UD_PLAYER_VALUES);
        RegisterStaticModType<Colors>(out UD_COLORS);
        RegisterStaticModType<KNOCKBACK_TYPE>(out UD_KNOCKBACK_TYPE);
        RegisterStaticModType<Type>(out UD_TYPE);
        RegisterStaticModType<Layers>(out UD_LAYERS);
        RegisterStaticModType<ADVRLogger>(out UD_ADVR_LOGGER);
        RegisterStaticModType<Debug>(out UD_DEBUG);
        RegisterStaticModType<Bestiary>(out UD_BESTIARY);
        RegisterStaticModType<SaveKeys>(out UD_SAVE_KEYS);
        RegisterStaticModType<SpecialEventGraph>(out UD_SPECIAL_EVENT_GRAPH);
        RegisterStaticModType<AugmentCrystalId>(out UD_AUGMENT_CRYSTAL_ID);
        RegisterStaticModType<WorldGenConfig>(out UD_WORLD_GEN_CONFIG);
    }
    
    /// <summary>
    /// Registers with the interpreter's default access mode; the generic parameter is the only
    /// input.
    /// </summary>
    private static void RegisterModType<T>()
    {
        UserData.RegisterType<T>(InteropAccessMode.Default);
    }
    
    /// <summary>
    /// The out parameter writes straight into the named static field, so one line both creates and
    /// stores each static value.
    /// </summary>
    private static void RegisterStaticModType<T>(out DynValue _staticVariable)
    {
        _staticVariable = UserData.CreateStatic<T>();
    }
    
    /// <summary>
    /// Precondition for mod scripts: the path must contain "extracted_content", or index 1 of the
    /// split does not exist and construction throws. Example:
    /// ".../extracted_content/myMod/main.lua" becomes "/myMod/main.lua".
    /// </summary>
    public GenericRepresentation(string code, string fileName, ModLoader.Mod modReference)
    {
        _fileName = fileName;

        if (modReference != null)
            _fileName = _fileName.Split("extracted_content")[1];

        modFileReference = modReference;
        // The name and mod reference are set before OverwriteCode because its error logging reads
        // both.
        idAsHash = Util.GetDeterministicStringHash(_fileName);

        OverwriteCode(code);
    }
    
    /// <summary>
    /// The stripped text is only searched, never executed; the interpreter runs the unstripped,
    /// converted code. Null or empty input and code without any "--" come back unchanged.
    /// </summary>
    private static string StripLuaComments(string code)
    {
        if (string.IsNullOrEmpty(code))
            return code;

        if (!code.Contains("--"))
            return code;
        
        // Pre step: Remove multiline comments (block comments) outside strings
        // Pattern: --[==[ ... ]==] or --[[ ... ]]
        string multilineCommentPattern = @"--\[=*\[[\s\S]*?\]=*\]";
        // Splitting on '\n' and joining with '\n' keeps the number of lines the same; a '\r'
        // before each newline stays attached to its line.
        string[] lines = Regex.Replace(code, multilineCommentPattern, string.Empty).Split('\n');
        List<string> result = new List<string>();

        foreach (string line in lines)
        {
            // Remove single-line comments outside strings
            string processedLine = RemoveSingleLineComment(line);
            result.Add(processedLine);
        }

        return string.Join("\n", result);
    }

    /// <summary>
    /// Walks the line once, tracking whether it is inside a quoted string, and cuts at the first
    /// "--" found outside one. Example: print("a--b") -- note gives print("a--b") with its trailing
    /// space kept, because the dashes at index 8 are inside the string and the cut happens at index
    /// 14.
    /// </summary>
    private static string RemoveSingleLineComment(string line)
    {
        // A string closes only on the same quote character that opened it, so "it's" inside double
        // quotes does not end the string.
        bool inString = false;
        char stringChar = '\0';
        int i = 0;

        while (i < line.Length)
        {
            char c = line[i];

            // Track string boundaries
            if (!inString)
            {
                if (c == '"' || c == '\'')
                {
                    inString = true;
                    stringChar = c;
                    i++;
                    continue;
                }
            }
            else
            {
                // Check for escape sequences
                if (c == '\\' && i + 1 < line.Length)
                {
                    i += 2; // Skip escaped character
                    continue;
                }
                if (c == stringChar)
                {
                    inString = false;
                }
                i++;
                continue;
            }

            // Check for comments only outside strings
            if (!inString)
            {
                // Single-line comment
                if (c == '-' && i + 1 < line.Length && line[i + 1] == '-')
                {
                    // Check if it's a block comment start outside the line loop
                    // (block comments inside lines are already handled)
                    if (i + 2 < line.Length && line[i + 2] == '[')
                    {
                        // Skip to next character (block comments handled in preprocessing)
                        i++;
                        continue;
                    }

                    // Remove everything from here to end of line
                    return line.Substring(0, i);
                }
            }

            i++;
        }

        // Reached when no comment was found or the line ends inside an unterminated string; in
        // both cases the whole line is kept.
        return line;
    }

    /// <summary>
    /// Runs the script's onLoad function through Execute, so any failure is logged instead of
    /// thrown; virtual so subclasses can add their own reload steps.
    /// </summary>
    public virtual void ReloadRepresentation()
    {
        Execute("onLoad");
    }

    /// <summary>
    /// Points at the current interpreter's table, so after OverwriteCode it returns the new
    /// script's globals.
    /// </summary>
    public Table Globals => script.Globals;

    /// <summary>
    /// Every SendRPCEvent overload follows the same pattern: read the PlayerRPCHelper of the local
    /// player, pick the helper method by target type, and pass idAsHash first and the local
    /// PlayerRef last. A value outside the three handled cases sends nothing.
    /// GameHandler.INSTANCE.playerLiving must already exist.
    /// </summary>
    [ModdingMethod("Sends an RPC event.", ["The type of RPC to send."])]
    public void SendRPCEvent(RPC_TYPE pType)
    {
        PlayerRPCHelper playerRPCHelper = GameHandler.INSTANCE.playerLiving.playerRPCHelper;
        switch (pType)
        {
            case RPC_TYPE.TO_ALL:
                playerRPCHelper.RpcSendModEvent_ToAll_Simple(idAsHash, playerRPCHelper.Runner.LocalPlayer);
                break;
            case RPC_TYPE.TO_AUTHORITY:
                playerRPCHelper.RpcSendModEvent_ToAuthority_Simple(idAsHash, playerRPCHelper.Runner.LocalPlayer);
                break;
            case RPC_TYPE.TO_PROXIES:
                playerRPCHelper.RpcSendModEvent_ToProxies_Simple(idAsHash, playerRPCHelper.Runner.LocalPlayer);
                break;
        }
    }

    /// <summary>
    /// The byte event id lets one script tell apart several kinds of its own RPCs; Lua numbers are
    /// converted to the 0-255 range of byte.
    /// </summary>
    [ModdingMethod("Sends an RPC event.", ["Unique event id (0-255)", "The type of RPC to send."])]
    public void SendRPCEvent(byte eventId, RPC_TYPE type)
    {
        PlayerRPCHelper playerRPCHelper = GameHandler.INSTANCE.playerLiving.playerRPCHelper;
        switch (type)
        {
            case RPC_TYPE.TO_ALL:
                playerRPCHelper.RpcSendModEvent_ToAll_WithId(idAsHash, eventId, playerRPCHelper.Runner.LocalPlayer);
                break;
            case RPC_TYPE.TO_AUTHORITY:
                playerRPCHelper.RpcSendModEvent_ToAuthority_WithId(idAsHash, eventId, playerRPCHelper.Runner.LocalPlayer);
                break;
            case RPC_TYPE.TO_PROXIES:
                playerRPCHelper.RpcSendModEvent_ToProxies_WithId(idAsHash, eventId, playerRPCHelper.Runner.LocalPlayer);
                break;
        }
    }

    /// <summary>
    /// Adds a world position to the id; the target choice matches the other overloads.
    /// </summary>
    [ModdingMethod("Sends an RPC event.", ["Unique event id (0-255)",
        "The position to send the RPC to.", "The type of RPC to send."])]
    public void SendRPCEvent(byte eventId, Vector3 position, RPC_TYPE type)
    {
        PlayerRPCHelper playerRPCHelper = GameHandler.INSTANCE.playerLiving.playerRPCHelper;
        switch (type)
        {
            case RPC_TYPE.TO_ALL:
                playerRPCHelper.RpcSendModEvent_ToAll_WithIdAndPos(idAsHash, eventId, position, playerRPCHelper.Runner.LocalPlayer);
                break;
            case RPC_TYPE.TO_AUTHORITY:
                playerRPCHelper.RpcSendModEvent_ToAuthority_WithIdAndPos(idAsHash, eventId, position, playerRPCHelper.Runner.LocalPlayer);
                break;
            case RPC_TYPE.TO_PROXIES:
                playerRPCHelper.RpcSendModEvent_ToProxies_WithIdAndPos(idAsHash, eventId, position, playerRPCHelper.Runner.LocalPlayer);
                break;
        }
    }

    /// <summary>
    /// Attaches a NetworkObject next to the id, routed through the NetObj helper variants.
    /// </summary>
    [ModdingMethod("Sends an RPC event.", ["Unique event id (0-255)",
        "A custom network object that you want to attach.",
        "The type of RPC to send."])]
    public void SendRPCEvent(byte eventId, NetworkObject networkObject, RPC_TYPE type)
    {
        PlayerRPCHelper playerRPCHelper = GameHandler.INSTANCE.playerLiving.playerRPCHelper;
        switch (type)
        {
            case RPC_TYPE.TO_ALL:
                playerRPCHelper.RpcSendModEvent_ToAll_WithIdAndNetObj(idAsHash, eventId, networkObject, playerRPCHelper.Runner.LocalPlayer);
                break;
            case RPC_TYPE.TO_AUTHORITY:
                playerRPCHelper.RpcSendModEvent_ToAuthority_WithIdAndNetObj(idAsHash, eventId, networkObject, playerRPCHelper.Runner.LocalPlayer);
                break;
            case RPC_TYPE.TO_PROXIES:
                playerRPCHelper.RpcSendModEvent_ToProxies_WithIdAndNetObj(idAsHash, eventId, networkObject, playerRPCHelper.Runner.LocalPlayer);
                break;
        }
    }

    /// <summary>
    /// Combines the position and network object payloads in one call.
    /// </summary>
    [ModdingMethod("Sends an RPC event.", ["Unique event id (0-255)",
        "The position to send the RPC to.", "A custom network object that you want to attach.",
        "The type of RPC to send."])]
    public void SendRPCEvent(byte eventId, Vector3 position, NetworkObject networkObject, RPC_TYPE type)
    {
        PlayerRPCHelper playerRPCHelper = GameHandler.INSTANCE.playerLiving.playerRPCHelper;
        switch (type)
        {
            case RPC_TYPE.TO_ALL:
                playerRPCHelper.RpcSendModEvent_ToAll_WithIdPosAndNetObj(idAsHash, eventId, position, networkObject, playerRPCHelper.Runner.LocalPlayer);
                break;
            case RPC_TYPE.TO_AUTHORITY:
                playerRPCHelper.RpcSendModEvent_ToAuthority_WithIdPosAndNetObj(idAsHash, eventId, position, networkObject, playerRPCHelper.Runner.LocalPlayer);
                break;
            case RPC_TYPE.TO_PROXIES:
                playerRPCHelper.RpcSendModEvent_ToProxies_WithIdPosAndNetObj(idAsHash, eventId, position, networkObject, playerRPCHelper.Runner.LocalPlayer);
                break;
        }
    }

    /// <summary>
    /// Carries an arbitrary string next to the id.
    /// </summary>
    [ModdingMethod("Sends an RPC event.", ["Unique event id (0-255)",
        "The string to send with the RPC.", "The type of RPC to send."])]
    public void SendRPCEvent(byte eventId, string stringVal, RPC_TYPE type)
    {
        PlayerRPCHelper playerRPCHelper = GameHandler.INSTANCE.playerLiving.playerRPCHelper;
        switch (type)
        {
            case RPC_TYPE.TO_ALL:
                playerRPCHelper.RpcSendModEvent_ToAll_WithIdAndString(idAsHash, eventId, stringVal, playerRPCHelper.Runner.LocalPlayer);
                break;
            case RPC_TYPE.TO_AUTHORITY:
                playerRPCHelper.RpcSendModEvent_ToAuthority_WithIdAndString(idAsHash, eventId, stringVal, playerRPCHelper.Runner.LocalPlayer);
                break;
            case RPC_TYPE.TO_PROXIES:
                playerRPCHelper.RpcSendModEvent_ToProxies_WithIdAndString(idAsHash, eventId, stringVal, playerRPCHelper.Runner.LocalPlayer);
                break;
        }
    }
 
    /// <summary>
    /// Turns the mod-facing shorthand into code the interpreter accepts. Example:
    /// obj.GetComponent_Rigidbody_() becomes obj.GetComponent("Rigidbody"). The Contains test only
    /// skips the regex when no GetComponent appears at all.
    /// </summary>
    private static string ConvertCodeToValidLua(string code)
    {
        if (code.Contains(".GetComponent"))
        {
            code = Regex.Replace(
                code,
                @"\.GetComponent_([A-Za-z0-9_]+)_\(\)",
                match =>
                {
                    string componentName = match.Groups[1].Value;
                    return $".GetComponent(\"{componentName}\")";
                }
            );
        }
        
        code = Regex.Replace(code, @"ADVR\.ProgressEvents\.(\w+)", "$1");
        code = Regex.Replace(code, @"ADVR\.PotionEvents\.(\w+)", "$1");
        code = Regex.Replace(code, @"ADVR\.SpeechbubbleEvents\.(\w+)", "$1");
        code = Regex.Replace(code, @"ADVR\.ModifierEvents\.(\w+)", "$1");
        code = Regex.Replace(code, @"ADVR\.WeaponComboEvents\.(\w+)", "$1");
        code = Regex.Replace(code, @"ADVR\.JournalEvents\.(\w+)", "$1");
        code = Regex.Replace(code, @"ADVR\.POIEvents\.(\w+)", "$1");
        code = Regex.Replace(code, @"ADVR\.RelicEvents\.(\w+)", "$1");
        // Any remaining "ADVR." prefix is dropped, for example "ADVR.objects" becomes "objects",
        // matching the bare global names set in RefreshGlobals. The regex also applies inside
        // string literals and comments.
        code = Regex.Replace(code, "ADVR\\.(\\w+)", "$1");

        return code;
    }

    /// <summary>
    /// Builds a new sandboxed interpreter and runs the whole chunk, so top-level function
    /// definitions become globals. Failures are logged and swallowed: the script keeps whatever it
    /// defined before the error. Globals are installed only after DoString, so top-level code
    /// cannot use player, game or vec while loading, and a script global with one of those names is
    /// overwritten.
    /// </summary>
    public virtual void OverwriteCode(string code)
    {
        script = new Script(CoreModules.Preset_SoftSandbox);
        try
        {
            script.DoString(ConvertCodeToValidLua(code));
        }
        catch (SyntaxErrorException err)
        {
            ADVRLogger.LogError($"[ADVR Modding] Syntax Error! Can not parse the script code!\nIn: {_fileName}\n{err.DecoratedMessage}");
            if (modFileReference != null)
            {
                ADVRLogger.LogError($"[ADVR Modding] Associated mod is: \"{modFileReference.modId}\"");
            }
        }
        catch (ScriptRuntimeException err)
        {
            ADVRLogger.LogError($"[ADVR Modding] Script Runtime Error!\nIn: {_fileName}\n{err.DecoratedMessage}");
            if (modFileReference != null)
            {
                ADVRLogger.LogError($"[ADVR Modding] Associated mod is: \"{modFileReference.modId}\"");
            }
        }
        catch (InterpreterException err)
        {
            ADVRLogger.LogError($"[ADVR Modding] Interpreter Error!\nIn: {_fileName}\n{err.DecoratedMessage}");
            if (modFileReference != null)
            {
                ADVRLogger.LogError($"[ADVR Modding] Associated mod is: \"{modFileReference.modId}\"");
            }
        }
        catch (Exception err)
        {
            ADVRLogger.LogError($"[ADVR Modding] General exception occured!\nIn: {_fileName}\n{err.Message}");
            if (modFileReference != null)
            {
                ADVRLogger.LogError($"[ADVR Modding] Associated mod is: \"{modFileReference.modId}\"");
            }
        }

        // Reinstalls all globals on the new interpreter, since the previous script's table was
        // discarded with it.
        RefreshGlobals();
        // Strips the original code, not the converted text, so _code still contains any ADVR
        // prefixes.
        _code = StripLuaComments(code);
    }

    public bool IsModdedObject => modFileReference != null;
    
    /// <summary>
    /// Script globals hold the object references that were current when they were assigned, so
    /// after GameHandler swaps its player or helpers these three entries must be reassigned; this
    /// does so without rebuilding the other globals.
    /// </summary>
    public void RefreshInstanceGlobals()
    {
        script.Globals["player"] = GameHandler.INSTANCE.playerLiving;
        script.Globals["game"] = GameHandler.INSTANCE;
        script.Globals["helperMethods"] = GameHandler.INSTANCE.helperMethods;
    }
    
    /// <summary>
    /// Installs the Lua-visible API. The static userdata come from RegisterUserData and the helpers
    /// are delegates bound to this instance. "base" exposes this object itself, for example
    /// base.CallFunctionIn. Assigning "type" replaces Lua's built-in type function inside these
    /// scripts.
    /// </summary>
    public virtual void RefreshGlobals()
    {
        script.Globals["player"] = GameHandler.INSTANCE.playerLiving;
        script.Globals["game"] = GameHandler.INSTANCE;
        script.Globals["helperMethods"] = GameHandler.INSTANCE.helperMethods;
        script.Globals["audio"] = AudioManager.INSTANCE;
        
        script.Globals["physics"] = UD_PHYSICS;
        script.Globals["bestiary"] = UD_BESTIARY;
        script.Globals["mathf"] = UD_MATHF;
        
        // Wraps the instance helpers as delegates so Lua can call them as plain functions, for
        // example vec(1, 2, 3) or dist(a, b).
        script.Globals["vec"] = new Func<float, float, float, Vector3>(Vec);
        script.Globals["vec2"] = new Func<float, float, Vector2>(Vec2);
        script.Globals["vec2i"] = new Func<int, int, Vector2Int>(Vec2I);
        script.Globals["col"] = new Func<float, float, float, float, UnityEngine.Color>(Col);
        script.Globals["dist"] = new Func<Vector3, Vector3, float>(Dist);

        // Lua calls this as removeComponent(go, "Rigidbody"); the first argument arrives as a
        // DynValue and is converted to a GameObject inside RemoveComponent.
        script.Globals["removeComponent"] = new Action<DynValue, string>(RemoveComponent);
        
        script.Globals["base"] = this;

        script.Globals["time"] = UD_TIME;
        
        script.Globals["dungeonFloor"] = UD_DUNGEON_FLOOR;
        script.Globals["statistic"] = UD_STATISTIC;
        script.Globals["damageType"] = UD_DAMAGE_TYPE;
        script.Globals["damageMode"] = UD_DAMAGE_MODE;
        script.Globals["rpcType"] = UD_RPCTYPE;
        script.Globals["layerMask"] = UD_LAYER_MASK;
        script.Globals["hitFlashType"] = UD_HIT_FLASH_TYPE;
        script.Globals["impactType"] = UD_IMPACT_TYPE;
        
        script.Globals["completionStatus"] = UD_COMPLETION_STATUS_ENUM;
        
        script.Globals["quaternion"] = UD_QUATERNION;
        script.Globals["vector3"] = UD_VECTOR3;
        script.Globals["vector2"] = UD_VECTOR2;
        script.Globals["gameObject"] = UD_GAME_OBJECT;
        script.Globals["logging"] = UD_ADVR_LOGGER;
        script.Globals["debug"] = UD_DEBUG;
        script.Globals["object"] = UD_OBJECT;
        script.Globals["wallDecoratorWallInfo"] = UD_WALL_DECORATOR_WALL_INFO;

        script.Globals["sounds"] = UD_SOUNDS;
        script.Globals["objects"] = UD_OBJECTS;
        script.Globals["roomTypes"] = UD_ROOM_TYPES;
        
        script.Globals["relics"] = UD_RELICS;
        script.Globals["relicPool"] = UD_RELIC_POOL;
        script.Globals["achievements"] = UD_ACHIEVEMENTS;
        script.Globals["challenges"] = UD_CHALLENGES;
        script.Globals["progresses"] = UD_PROGRESSES;
        script.Globals["journals"] = UD_JOURNAL_PAGES;
        script.Globals["potions"] = UD_POTIONS;
        script.Globals["runModifiers"] = UD_RUN_MODIFIERS;
        script.Globals["dropTables"] = UD_DROPTABLES;
        script.Globals["playerValues"] = UD_PLAYER_VALUES;
        script.Globals["colors"] = UD_COLORS;
        
        script.Globals["knockbackType"] = UD_KNOCKBACK_TYPE;
        script.Globals["type"] = UD_TYPE;
        script.Globals["layers"] = UD_LAYERS;
        script.Globals["saveKeys"] = UD_SAVE_KEYS;
        
        script.Globals["specialEventGraph"] = UD_SPECIAL_EVENT_GRAPH;
        script.Globals["augmentCrystalId"] = UD_AUGMENT_CRYSTAL_ID;
        
        script.Globals["worldGenConfig"] = UD_WORLD_GEN_CONFIG;
    }

    /// <summary>
    /// Shorthand for GameHandler.INSTANCE, used by the listener and event methods.
    /// </summary>
    public GameHandler GI => GameHandler.INSTANCE;

    /// <summary>
    /// Returns the comment-stripped text used for event detection, not the executed source.
    /// </summary>
    public string GetCode()
    {
        return _code;
    }

    /// <summary>
    /// Relies on the implicit bool-to-NetworkBool conversion so Lua can produce a NetworkBool
    /// value.
    /// </summary>
    public NetworkBool ToNetworkBool(bool pIn)
    {
        return pIn;
    }
    
    /// <summary>
    /// Returns the handle at once and schedules a single Execute after the delay. Cancellation is
    /// checked only once the wait is over, so Cancel anywhere before then prevents the call.
    /// Example: CallFunctionIn("spawn", 2) runs spawn roughly two seconds later on GameHandler's
    /// coroutine.
    /// </summary>
    [WattleScriptHidden]
    public ModdingCoroutine CallFunctionInInternal(string method, float time, params object[] objs)
    {
        ModdingCoroutine lRoutine = new ModdingCoroutine();
        IEnumerator CallCoroutine(float time, ModdingCoroutine lRoutine, string method, object[] objs)
        {
            yield return new WaitForSeconds(time);
            if (lRoutine.shouldCancel)
            {
                Debug.Log("CANCELED THE COROUTINE");
                yield break;
            }
            Execute(method, objs);
        }
        GameHandler.INSTANCE.StartCoroutine(CallCoroutine(time, lRoutine, method, objs));
        
        return lRoutine;
    }

    /// <summary>
    /// The fixed-arity overloads up to five arguments forward to the params version, which is
    /// hidden from Lua by its attribute.
    /// </summary>
    public ModdingCoroutine CallFunctionIn(string method, float time)
    {
        return CallFunctionInInternal(method, time);
    }
    
    public ModdingCoroutine CallFunctionIn(string method, float time, object methodParam1)
    {
        return CallFunctionInInternal(method, time, methodParam1);
    }
    
    public ModdingCoroutine CallFunctionIn(string method, float time, object methodParam1, object methodParam2)
    {
        return CallFunctionInInternal(method, time, methodParam1, methodParam2);
    }
    
    public ModdingCoroutine CallFunctionIn(string method, float time, object methodParam1, object methodParam2, object methodParam3)
    {
        return CallFunctionInInternal(method, time, methodParam1, methodParam2, methodParam3);
    }
    
    public ModdingCoroutine CallFunctionIn(string method, float time, object methodParam1, object methodParam2, object methodParam3, object methodParam4)
    {
        return CallFunctionInInternal(method, time, methodParam1, methodParam2, methodParam3, methodParam4);
    }
    
    public ModdingCoroutine CallFunctionIn(string method, float time, object methodParam1, object methodParam2, object methodParam3, object methodParam4, object methodParam5)
    {
        return CallFunctionInInternal(method, time, methodParam1, methodParam2, methodParam3, methodParam4, methodParam5);
    }

    /// <summary>
    /// The time window is checked before each wait, so the last call can land after the window.
    /// Example: time 1, interval 0.3 gives calls near 0.3, 0.6, 0.9 and 1.2, then stops because 1.2
    /// is past 1. A time of zero or less gives no calls.
    /// </summary>
    [WattleScriptHidden]
    public ModdingCoroutine CallFunctionOnRepeatInternal(string method, float time, float interval, params object[] objs)
    {
        ModdingCoroutine lRoutine = new ModdingCoroutine();
        IEnumerator CallCoroutine(float time, float interval, ModdingCoroutine lRoutine, string method, object[] objs)
        {
            // Uses scaled game time, so pausing time scale also stretches the window.
            float initialTime = Time.time;
            while (Time.time < initialTime + time)
            {
                yield return new WaitForSeconds(interval);
                if (lRoutine.shouldCancel)
                {
                    ADVRLogger.LogEditor($"The coroutine {method} was canceled.");
                    yield break;
                }
                Execute(method, objs);
            }
        }
        GameHandler.INSTANCE.StartCoroutine(CallCoroutine(time, interval, lRoutine, method, objs));

        return lRoutine;
    }
    
    /// <summary>
    /// The fixed-arity overloads up to five arguments forward to the params version for Lua.
    /// </summary>
    public ModdingCoroutine CallFunctionOnRepeat(string method, float time, float interval)
    {
        return CallFunctionOnRepeatInternal(method, time, interval);
    }
    
    public ModdingCoroutine CallFunctionOnRepeat(string method, float time, float interval, object methodParam1)
    {
        return CallFunctionOnRepeatInternal(method, time, interval, methodParam1);
    }
    
    public ModdingCoroutine CallFunctionOnRepeat(string method, float time, float interval, object methodParam1, object methodParam2)
    {
        return CallFunctionOnRepeatInternal(method, time, interval, methodParam1, methodParam2);
    }
    
    public ModdingCoroutine CallFunctionOnRepeat(string method, float time, float interval, object methodParam1, object methodParam2, object methodParam3)
    {
        return CallFunctionOnRepeatInternal(method, time, interval, methodParam1, methodParam2, methodParam3);
    }
    
    public ModdingCoroutine CallFunctionOnRepeat(string method, float time, float interval, object methodParam1, object methodParam2, object methodParam3, object methodParam4)
    {
        return CallFunctionOnRepeatInternal(method, time, interval, methodParam1, methodParam2, methodParam3, methodParam4);
    }
    
    public ModdingCoroutine CallFunctionOnRepeat(string method, float time, float interval, object methodParam1, object methodParam2, object methodParam3, object methodParam4, object methodParam5)
    {
        return CallFunctionOnRepeatInternal(method, time, interval, methodParam1, methodParam2, methodParam3, methodParam4, methodParam5);
    }

    /// <summary>
    /// A non-function argument is logged and answered with a handle that never runs; it is still
    /// added to activeModdingCoroutines by the ModdingCoroutine constructor.
    /// </summary>
    [WattleScriptHidden]
    public ModdingCoroutine StartLuaCoroutineInternal(DynValue luaFunction, params object[] args)
    {
        ModdingCoroutine handle = new ModdingCoroutine();

        // Validate the function is actually a function
        if (luaFunction.Type != DataType.Function && luaFunction.Type != DataType.ClrFunction)
        {
            ADVRLogger.LogError("[ADVR Modding] StartLuaCoroutine requires a function argument!");
            return handle;
        }

        // CreateCoroutine on the function - this creates isolated execution state
        DynValue luaCoroutine = this.script.CreateCoroutine(luaFunction);

        // The Lua coroutine is driven one resume per step by a Unity coroutine on GameHandler, so
        // it lives as long as that component.
        GameHandler.INSTANCE.StartCoroutine(RunLuaCoroutineInternal(luaCoroutine, handle, args));

        return handle;
    }

    [WattleScriptHidden]
    private IEnumerator RunLuaCoroutineInternal(DynValue luaCoroutine, ModdingCoroutine handle, object[] args)
    {
        DynValue result;

        // Start the coroutine - pass any arguments the function needs
        try
        {
            result = (args != null && args.Length > 0) ?
                luaCoroutine.Coroutine.Resume(args) :
                luaCoroutine.Coroutine.Resume();
        }
        catch (Exception err)
        {
            ADVRLogger.LogError($"[ADVR Modding] Lua Coroutine Error on start!\nIn: {_fileName}\n{err.Message}");
            yield break;
        }

        // A function that returns without yielding is already Dead after the first resume, so the
        // loop body never runs.
        while (luaCoroutine.Coroutine.State != CoroutineState.Dead && !handle.shouldCancel)
        {
            // Check if yield returned a time value
            float waitTime = 0f;
            // Multiple yielded values arrive as a tuple; only the first counts, so
            // coroutine.yield(1, "x") waits one second.
            if (result.Type == DataType.Tuple && result.Tuple != null && result.Tuple.Length > 0 && result.Tuple[0].Type == DataType.Number)
            {
                waitTime = (float)result.Tuple[0].Number;
            }
            else if (result.Type == DataType.Number)
            {
                waitTime = (float)result.Number;
            }

            if (waitTime > 0)
            {
                yield return new WaitForSeconds(waitTime);
            }
            else
            {
                yield return null;
            }

            // Checked again after the wait so a cancel issued during the wait stops the coroutine
            // before its next resume.
            if (handle.shouldCancel)
                yield break;

            // Resume the coroutine
            try
            {
                result = luaCoroutine.Coroutine.Resume();
            }
            catch (Exception err)
            {
                ADVRLogger.LogError($"[ADVR Modding] Lua Coroutine Error!\nIn: {_fileName}\n{err.Message}");
                yield break;
            }
        }
    }

    [ModdingMethod("Starts a Lua coroutine that can yield and resume across frames. Each call creates an independent coroutine with its own local state. Use coroutine.yield() to pause for one frame, or coroutine.yield(seconds) to wait for a specific time.", ["The Lua function to run as a coroutine"], parameterLuaTypes = ["function"])]
    public ModdingCoroutine StartLuaCoroutine(DynValue luaFunction)
    {
        return StartLuaCoroutineInternal(luaFunction);
    }

    [ModdingMethod("Starts a Lua coroutine that can yield and resume across frames. Each call creates an independent coroutine with its own local state. Use coroutine.yield() to pause for one frame, or coroutine.yield(seconds) to wait for a specific time.", ["The Lua function to run as a coroutine", "First argument to pass to the function"], parameterLuaTypes = ["function", "any"])]
    public ModdingCoroutine StartLuaCoroutine(DynValue luaFunction, object arg1)
    {
        return StartLuaCoroutineInternal(luaFunction, arg1);
    }

    [ModdingMethod("Starts a Lua coroutine that can yield and resume across frames. Each call creates an independent coroutine with its own local state. Use coroutine.yield() to pause for one frame, or coroutine.yield(seconds) to wait for a specific time.", ["The Lua function to run as a coroutine", "First argument to pass to the function", "Second argument to pass to the function"], parameterLuaTypes = ["function", "any", "any"])]
    public ModdingCoroutine StartLuaCoroutine(DynValue luaFunction, object arg1, object arg2)
    {
        return StartLuaCoroutineInternal(luaFunction, arg1, arg2);
    }

    [ModdingMethod("Starts a Lua coroutine that can yield and resume across frames. Each call creates an independent coroutine with its own local state. Use coroutine.yield() to pause for one frame, or coroutine.yield(seconds) to wait for a specific time.", ["The Lua function to run as a coroutine", "First argument to pass to the function", "Second argument to pass to the function", "Third argument to pass to the function"], parameterLuaTypes = ["function", "any", "any", "any"])]
    public ModdingCoroutine StartLuaCoroutine(DynValue luaFunction, object arg1, object arg2, object arg3)
    {
        return StartLuaCoroutineInternal(luaFunction, arg1, arg2, arg3);
    }

    [ModdingMethod("Starts a Lua coroutine that can yield and resume across frames. Each call creates an independent coroutine with its own local state. Use coroutine.yield() to pause for one frame, or coroutine.yield(seconds) to wait for a specific time.", ["The Lua function to run as a coroutine", "First argument to pass to the function", "Second argument to pass to the function", "Third argument to pass to the function", "Fourth argument to pass to the function"], parameterLuaTypes = ["function", "any", "any", "any", "any"])]
    public ModdingCoroutine StartLuaCoroutine(DynValue luaFunction, object arg1, object arg2, object arg3, object arg4)
    {
        return StartLuaCoroutineInternal(luaFunction, arg1, arg2, arg3, arg4);
    }

    [ModdingMethod("Starts a Lua coroutine that can yield and resume across frames. Each call creates an independent coroutine with its own local state. Use coroutine.yield() to pause for one frame, or coroutine.yield(seconds) to wait for a specific time.", ["The Lua function to run as a coroutine", "First argument to pass to the function", "Second argument to pass to the function", "Third argument to pass to the function", "Fourth argument to pass to the function", "Fifth argument to pass to the function"], parameterLuaTypes = ["function", "any", "any", "any", "any", "any"])]
    public ModdingCoroutine StartLuaCoroutine(DynValue luaFunction, object arg1, object arg2, object arg3, object arg4, object arg5)
    {
        return StartLuaCoroutineInternal(luaFunction, arg1, arg2, arg3, arg4, arg5);
    }
    
    /// <summary>
    /// Looks the component up by type name on the GameObject and destroys it; the DynValue must
    /// hold a GameObject for ToObject to succeed.
    /// </summary>
    public void RemoveComponent(DynValue self, string component)
    {
        GameObject.Destroy(self.ToObject<GameObject>().GetComponent(component));
    }

    /// <summary>
    /// Example of the path rewrite: "mods/myMod/bundle" becomes "myMod/bundle_win" and is then
    /// combined with MODS_EXTRACTED_FOLDER_PATH. Replace removes every occurrence of those folder
    /// names, not only a leading one.
    /// </summary>
    public void LoadAssetBundle(string bundleNameWithPath)
    {
        // Unity's object truth test is false for null or destroyed bundles. Unload(true) also
        // unloads assets already loaded from the old bundle.
        if (_loadedAssetBundle)
        {
            _loadedAssetBundle.Unload(true);
        }
        
        bundleNameWithPath = bundleNameWithPath.Replace("mods/", string.Empty);
        bundleNameWithPath = bundleNameWithPath.Replace("ADVR_Mods/", string.Empty);
        bundleNameWithPath += "_win";
        
        bundleNameWithPath = Path.Combine(ModLoader.MODS_EXTRACTED_FOLDER_PATH, bundleNameWithPath);

        // Any exception from the first loader falls back to loading the same path with
        // AssetBundle.LoadFromFile.
        try
        {
            _loadedAssetBundle = BetterStreamingAssets.LoadAssetBundle(bundleNameWithPath);
        }
        catch
        {
            // fallback
            _loadedAssetBundle = AssetBundle.LoadFromFile(bundleNameWithPath);
        }
    }

    /// <summary>
    /// Requires a prior LoadAssetBundle, since it dereferences the current bundle directly.
    /// </summary>
    public GameObject InstantiateFromAssetBundle(string name)
    {
        return GameObject.Instantiate(_loadedAssetBundle.LoadAsset<GameObject>(name));
    }

    /// <summary>
    /// Resolves the asset type by assembly-qualified name; for example type "UnityEngine.Material"
    /// with the default assembly looks up "UnityEngine.Material, UnityEngine".
    /// </summary>
    public UnityEngine.Object GetObjectFromAssetBundle(string name, string type, string assembly = "UnityEngine")
    {
        return _loadedAssetBundle.LoadAsset(name, System.Type.GetType($"{type}, {assembly}"));
    }

    /// <summary>
    /// Reads a global from the live interpreter, so the value reflects any changes the script has
    /// made since loading.
    /// </summary>
    public DynValue GetFieldFromScript(string fieldName)
    {
        return script.Globals.Get(fieldName);
    }

    public void AddPreObjectSpawnListenersRuntimeByStrings(string[] _objectIds)
    {
        AddObjectSpawnListenersRuntimeByStrings(_objectIds, true);
    }

    public void AddPostObjectSpawnListenersRuntimeByStrings(string[] _objectIds)
    {
        AddObjectSpawnListenersRuntimeByStrings(_objectIds, false);
    }

    /// <summary>
    /// The dictionary and array are passed by ref so the shared helper can both register in
    /// GameHandler's map and replace this instance's array field.
    /// </summary>
    public void AddPreObjectSpawnListenersRuntimeByObjects(GameObject[] _mappings)
    {
        AddObjectSpawnListenersRuntimeByObjects(_mappings, 
            "onPreObjectSpawn" ,
            ref GameHandler.INSTANCE.e_onPreObjectSpawn, 
            ref preObjectSpawnListeners);
    }

    public void AddPostObjectSpawnListenersRuntimeByObjects(GameObject[] _mappings)
    {
        AddObjectSpawnListenersRuntimeByObjects(_mappings, 
            "onPostObjectSpawn" , 
            ref GameHandler.INSTANCE.e_onPostObjectSpawn,
            ref postObjectSpawnListeners);
    }

    /// <summary>
    /// Removes this instance from each listened prefab's list and drops keys left with no
    /// listeners, then nulls the array so a later RegisterEvents does not restore them.
    /// </summary>
    public void ClearPreObjectSpawnListenersRuntime()
    {
        if (preObjectSpawnListeners == null || preObjectSpawnListeners.Length == 0)
            return;

        foreach (var _obj in preObjectSpawnListeners)
        {
            if (GI.e_onPreObjectSpawn.TryGetValue(_obj, out var _list))
            {
                _list.Remove(this);

                // remove the prefab key completely if empty
                if (_list.Count == 0)
                    GI.e_onPreObjectSpawn.Remove(_obj);
            }
        }

        preObjectSpawnListeners = null;
    }
    
    public void ClearPostObjectSpawnListenersRuntime()
    {
        if (postObjectSpawnListeners == null || postObjectSpawnListeners.Length == 0)
            return;

        foreach (GameObject _obj in postObjectSpawnListeners)
        {
            if (GI.e_onPostObjectSpawn.TryGetValue(_obj, out List<GenericRepresentation> _list))
            {
                _list.Remove(this);

                // remove the prefab key completely if empty
                if (_list.Count == 0)
                    GI.e_onPostObjectSpawn.Remove(_obj);
            }
        }

        postObjectSpawnListeners = null;
    }

    /// <summary>
    /// Null entries, for example from failed string lookups, are filtered out before registering.
    /// Each remaining prefab gets this instance appended and its list re-sorted; OrderByDescending
    /// is stable, so equal priorities keep insertion order. A prefab listed twice gets the instance
    /// twice.
    /// </summary>
    private void AddObjectSpawnListenersRuntimeByObjects(
        GameObject[] _mappings,
        string _functionName,
        ref Dictionary<GameObject, List<GenericRepresentation>> _eventMap,
        ref GameObject[] _objectSpawnArrayToUse)
    {
        if (_mappings == null || !IsAddingListenerValid(_mappings.Length, _functionName))
            return;

        List<GameObject> fullMappings = new List<GameObject>(_mappings.Length + (_objectSpawnArrayToUse?.Length ?? 0));
        fullMappings.AddRange(_mappings.Where(gameObject => gameObject != null));

        foreach (GameObject gameObject in fullMappings)
        {
            if (_eventMap.TryGetValue(gameObject, out _))
            {
                _eventMap[gameObject].Add(this);
            }
            else
            {
                _eventMap.Add(gameObject, new List<GenericRepresentation> { this });
            }

            // The sorted copy replaces the list stored in the map, so code holding the previous
            // list object does not see later additions.
            _eventMap[gameObject] = _eventMap[gameObject]
                .OrderByDescending(x => x.priority)
                .ToList();
        }

        // Old entries are appended only after the loop, so they are kept in the array without
        // being registered again. Example: old [A] plus new [B, null] registers B and stores [B,
        // A].
        if (_objectSpawnArrayToUse != null)
            fullMappings.AddRange(_objectSpawnArrayToUse);

        _objectSpawnArrayToUse = fullMappings.ToArray();
    }

    /// <summary>
    /// Resolves each id through the string-to-object mapper. Unknown ids are logged and stay as
    /// null slots, which the object-based path filters out, so the lengths of ids and mappings
    /// always match.
    /// </summary>
    private void AddObjectSpawnListenersRuntimeByStrings(string[] _objectIds, bool _isPreEvent)
    {
        if (_objectIds == null || !IsAddingListenerValid(_objectIds.Length, _isPreEvent ? "onPreObjectSpawn" : "onPostObjectSpawn"))
            return;

        GameObject[] mappings = new GameObject[_objectIds.Length];
        for (int i = 0; i < _objectIds.Length; i++)
        {
            string _objectId = _objectIds[i];
            GameObject _mapping = GI.stringToObjectMapper.GetObject(_objectId);
            if (_mapping == null)
                ADVRLogger.LogError($"[ADVR Modding] Unable to find object mapping for requested string: \"{_objectId}\"! The mapping will be ignored..");
            
            mappings[i] = _mapping;
        }

        if (_isPreEvent)
        {
            AddPreObjectSpawnListenersRuntimeByObjects(mappings);
        }
        else
        {
            AddPostObjectSpawnListenersRuntimeByObjects(mappings);
        }
    }

    /// <summary>
    /// Rejects an empty request and any request whose callback name does not occur in _code. The
    /// name test is a plain substring search, so any occurrence of the name in the stripped code
    /// passes.
    /// </summary>
    private bool IsAddingListenerValid(int _listenersLength, string _listenerName)
    {
        if (_listenersLength == 0)
        {
            ADVRLogger.LogError("[ADVR Modding] The requested objects to listen for are empty, please make sure to add something!");
            return false;
        }

        if (!_code.Contains(_listenerName))
        {
            ADVRLogger.LogError($"[ADVR Modding] No '{_listenerName}' function is defined but a request to add listeners to it has been made!");
            return false;
        }

        return true;
    }
    
    public string GetFileName()
    {
        return _fileName;
    }

    /// <summary>
    /// Built once by reflection over the public instance fields of GameHandler: every
    /// List&lt;GenericRepresentation&gt; field carrying ModdingEventAttribute is paired with its
    /// callback name and a getter. Dictionary-typed event maps such as e_onEntityDeath do not match
    /// the field type and are handled by hand elsewhere.
    /// </summary>
    public static (string Callback, Func<GameHandler, List<GenericRepresentation>> GetList)[] ModdingEvents
    {
        get
        {
            if (_moddingEvents is not null)
                return _moddingEvents;

            return _moddingEvents = typeof(GameHandler)
                .GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .Where(f => 
                    f.FieldType == typeof(List<GenericRepresentation>) && 
                    f.GetCustomAttribute<ModdingEventAttribute>() != null)
                .Select(f => 
                    (f.GetCustomAttribute<ModdingEventAttribute>().Callback, 
                        (Func<GameHandler, List<GenericRepresentation>>)(g => (List<GenericRepresentation>)f.GetValue(g))))
                .ToArray();
        }
    }
    
    /// <summary>
    /// Resets every registration for all instances, so each must call RegisterEvents again
    /// afterwards. Coroutine cancellation is cooperative: running ones stop at their next
    /// shouldCancel check.
    /// </summary>
    public static void ClearModdingEvents()
    {
        GameHandler instance = GameHandler.INSTANCE;
        //clear all events that just contain GenericRepresentation
        foreach ((string _, Func<GameHandler, List<GenericRepresentation>> getList) in ModdingEvents)
            getList(instance).Clear();
        
        //manual e_onEntityDeath clearing
        instance.e_onEntityDeath.Clear();

        instance.e_onPreObjectSpawn.Clear();
        instance.e_onPostObjectSpawn.Clear();
        
        // RegisterEvents indexes "__all__" directly, so the key is recreated here after clearing.
        instance.e_onEntityDeath.Add("__all__", new List<GenericRepresentation>());

        // Clearing the flag lets RegisterEvents pass its double-registration guard; the listener
        // arrays are dropped too, so spawn listeners must be added again through the Add methods.
        foreach (GenericRepresentation genericRepresentation in instance.GetAllGenericRepresentations())
        {
            genericRepresentation.eventsRegistered = false;
            genericRepresentation.preObjectSpawnListeners = null;
            genericRepresentation.postObjectSpawnListeners = null;
        }

        // Every run modifier on disk goes back to level zero as part of the reset.
        foreach (RunModifierInterpreter.RunModifierDiskRepresentation modifier in instance.runModifierInterpreter.runModifiersOnDisk)
        {
            modifier.CurrentLevel = 0;
        }

        foreach (ModdingCoroutine moddingCoroutine in instance.activeModdingCoroutines.Where(moddingCoroutine => moddingCoroutine != null))
        {
            moddingCoroutine.Cancel();
        }
        
        instance.activeModdingCoroutines.Clear();
    }
    
    /// <summary>
    /// AddTo keeps each list in descending priority order. It inserts after the last entry with a
    /// strictly higher priority, so a newcomer goes ahead of existing equal ones. Example: [5, 3]
    /// plus priority 3 gives index 0, insert at 1: [5, new, 3]. Priority 9 finds nothing (-1) and
    /// goes to the front.
    /// </summary>
    public void RegisterEvents()
    {
        void AddTo(List<GenericRepresentation> list)
        {
            var currentPriorityInsertInd = list.FindLastIndex(x => x.priority > priority);
            if (currentPriorityInsertInd < 0)
            {
                list.Insert(0, this);
            }
            else
            {
                list.Insert(currentPriorityInsertInd + 1, this);
            }
        }
        
        if (eventsRegistered)
        {
            ADVRLogger.LogError("Tried to register events twice for " + _fileName);
            return;
        }
        eventsRegistered = true;
        
        foreach ((string callback, Func<GameHandler, List<GenericRepresentation>> getList) in ModdingEvents)
        {
            // The callback must appear as a name followed by "(", as in "function onTick(dt)".
            if (HasEventFunction(callback))
                AddTo(getList(GI));
        }
        
        // Unlike the list events, this only needs the name to occur anywhere in _code.
        if (_code.Contains("onEntityDeath"))
        {
            if (entityDeathListeners == null)
            {
                // Relies on the "__all__" key created in ClearModdingEvents; without it this
                // indexing throws.
                GI.e_onEntityDeath["__all__"].Add(this);
            }
            else
            {
                foreach (string entityDeath in entityDeathListeners)
                {
                    if (!GI.e_onEntityDeath.ContainsKey(entityDeath))
                    {
                        GI.e_onEntityDeath.Add(entityDeath, new List<GenericRepresentation>());
                    }

                    GI.e_onEntityDeath[entityDeath].Add(this);
                }
            }
        }

        // Rebuilds the pre-spawn map from the array saved on this instance, re-sorting each list
        // by priority after the add.
        if (_code.Contains("onPreObjectSpawn") && preObjectSpawnListeners != null)
        {
            foreach (GameObject _obj in preObjectSpawnListeners)
            {
                if (!GI.e_onPreObjectSpawn.ContainsKey(_obj))
                {
                    GI.e_onPreObjectSpawn.Add(_obj, new List<GenericRepresentation>());
                }
                GI.e_onPreObjectSpawn[_obj].Add(this);
                GI.e_onPreObjectSpawn[_obj] = GI.e_onPreObjectSpawn[_obj].OrderByDescending(x => x.priority).ToList();
            }
        }
        
        if (_code.Contains("onPostObjectSpawn") && postObjectSpawnListeners != null)
        {
            foreach (GameObject _obj in postObjectSpawnListeners)
            {
                if (!GI.e_onPostObjectSpawn.ContainsKey(_obj))
                {
                    GI.e_onPostObjectSpawn.Add(_obj, new List<GenericRepresentation>());
                }
                GI.e_onPostObjectSpawn[_obj].Add(this);
                GI.e_onPostObjectSpawn[_obj] = GI.e_onPostObjectSpawn[_obj].OrderByDescending(x => x.priority).ToList();
            }
        }
    }

    /// <summary>
    /// Plain text test: "function onTick (dt)", with a space before the parenthesis, is not
    /// detected, while any call such as "onTick(" counts.
    /// </summary>
    public bool HasEventFunction(string eventName)
    {
        return _code.Contains(eventName + "(");
    }

    /// <summary>
    /// Uses the same text tests as RegisterEvents, so _code must not change between registering and
    /// unregistering. Lists and dictionary keys left empty are kept, and the listener arrays are
    /// preserved so a later RegisterEvents restores them.
    /// </summary>
    public void UnregisterEvents()
    {
        if(!eventsRegistered)
            return;
        eventsRegistered = false;

        foreach ((string callback, Func<GameHandler, List<GenericRepresentation>> getList) in ModdingEvents)
        {
            if (_code.Contains(callback + "("))
                getList(GI).Remove(this);
        }

        if (_code.Contains("onEntityDeath"))
        {
            if (entityDeathListeners == null)
            {
                if (GI.e_onEntityDeath.ContainsKey("__all__"))
                {
                    GI.e_onEntityDeath["__all__"].Remove(this);
                }
            }
            else
            {
                foreach (string entityDeath in entityDeathListeners)
                {
                    if (GI.e_onEntityDeath.ContainsKey(entityDeath))
                    {
                        GI.e_onEntityDeath[entityDeath].Remove(this);
                    }
                } 
            }
        }

        if (_code.Contains("onPreObjectSpawn") && preObjectSpawnListeners != null)
        {
            foreach (GameObject gameObject in preObjectSpawnListeners)
            {
                if (GI.e_onPreObjectSpawn.ContainsKey(gameObject))
                {
                    // List.Remove drops only the first matching entry, so a prefab registered
                    // twice keeps one copy.
                    GI.e_onPreObjectSpawn[gameObject].Remove(this);
                }
            }
        }

        if (_code.Contains("onPostObjectSpawn") && postObjectSpawnListeners != null)
        {
            foreach (GameObject gameObject in postObjectSpawnListeners)
            {
                if (GI.e_onPostObjectSpawn.ContainsKey(gameObject))
                {
                    GI.e_onPostObjectSpawn[gameObject].Remove(this);
                }
            }
        }
    }
    
    public string GetFilePath()
    {
        return _fileName;
    }

    /// <summary>
    /// Calls a Lua global by name, passing the arguments only when there are any. Every failure is
    /// logged with the file and method name and, for mod scripts, marks the mod broken. Failures
    /// return Nil, which callers cannot tell apart from a Lua function returning nil.
    /// </summary>
    public DynValue Execute(string methodName, params object[] customData)
    {
        try
        {
            if (customData == null || customData.Length == 0)
                return script.Call(script.Globals[methodName]);

            return script.Call(script.Globals[methodName], customData);
        }
        catch (SyntaxErrorException err)
        {
            ADVRLogger.LogError($"[ADVR Modding] Syntax Error! Can not parse the script code!\nIn: {_fileName}\n{err.DecoratedMessage}");
            ADVRLogger.LogError($"[ADVR Modding] Method call is: \"{methodName}\"");
            if (modFileReference != null)
            {
                ADVRLogger.LogError($"[ADVR Modding] Associated mod is: \"{modFileReference.modId}\"");
                GameHandler.INSTANCE.modLoader.brokenMods.Add(modFileReference);
            }
        }
        catch (ScriptRuntimeException err)
        {
            ADVRLogger.LogError($"[ADVR Modding] Script Runtime Error!\nIn: {_fileName}\n{err.DecoratedMessage}");
            ADVRLogger.LogError($"[ADVR Modding] Method call is: \"{methodName}\"");
            if (modFileReference != null)
            {
                ADVRLogger.LogError($"[ADVR Modding] Associated mod is: \"{modFileReference.modId}\"");
                GameHandler.INSTANCE.modLoader.brokenMods.Add(modFileReference);
            }
        }
        catch (InterpreterException err)
        {
            ADVRLogger.LogError($"[ADVR Modding] Interpreter Error!\nIn: {_fileName}\n{err.DecoratedMessage}");
            ADVRLogger.LogError($"[ADVR Modding] Method call is: \"{methodName}\"");
            if (modFileReference != null)
            {
                ADVRLogger.LogError($"[ADVR Modding] Associated mod is: \"{modFileReference.modId}\"");
                GameHandler.INSTANCE.modLoader.brokenMods.Add(modFileReference);
            }
        }
        catch (Exception err)
        {
            // Only this general case also writes the raw exception message and stack trace to the
            // Unity console.
            Debug.LogError(err.Message);
            Debug.LogError(err.StackTrace);
            ADVRLogger.LogError($"[ADVR Modding] General exception occured!\nIn: {_fileName}\n{err.Message}");
            ADVRLogger.LogError($"[ADVR Modding] Method call is: \"{methodName}\"");
            if (modFileReference != null)
            {
                ADVRLogger.LogError($"[ADVR Modding] Associated mod is: \"{modFileReference.modId}\"");
                GameHandler.INSTANCE.modLoader.brokenMods.Add(modFileReference);
            }
        }
        
        return DynValue.Nil;
    }
    
    /// <summary>
    /// Each typed getter returns the caller's default, after logging, when the script has no mod;
    /// otherwise it defers to the mod's own typed lookup with that default.
    /// </summary>
    public int GetModSettingValueAsInt(string identifier, int defaultValue)
    {
        if (!AreModSettingsValid())
            return defaultValue;
        
        return modFileReference.GetModSettingValue<int>(identifier, defaultValue);
    }
    
    public float GetModSettingValueAsFloat(string identifier, float defaultValue)
    {
        if (!AreModSettingsValid())
            return defaultValue;
        
        return modFileReference.GetModSettingValue<float>(identifier, defaultValue);
    }
    
    public string GetModSettingValueAsString(string identifier, string defaultValue)
    {
        if (!AreModSettingsValid())
            return defaultValue;
        
        return modFileReference.GetModSettingValue<string>(identifier, defaultValue);
    }
    
    private bool AreModSettingsValid()
    {
        if (modFileReference == null)
        {
            ADVRLogger.LogError("[ADVR Modding] Mod setting is requested but there's no associated mod file!");
            return false;
        }
            
        return true;
    }

    /// <summary>
    /// These small constructors and helpers are handed to Lua as the globals dist, col, vec, vec2
    /// and vec2i in RefreshGlobals.
    /// </summary>
    public float Dist(Vector3 a, Vector3 b)
    {
        return Vector3.Distance(a, b);
    }

    public Color Col(float r, float g, float b, float a)
    {
        return new Color(r, g, b, a);
    }

    public Vector3 Vec(float x, float y, float z)
    {
        return new Vector3(x, y, z);
    }

    public Vector2 Vec2(float x, float y)
    {
        return new Vector2(x, y);
    }

    public Vector2Int Vec2I(int x, int y)
    {
        return new Vector2Int(x, y);
    }

    /// <summary>
    /// The handle self-registers in GameHandler.activeModdingCoroutines, so GameHandler.INSTANCE
    /// must exist when any timed call or Lua coroutine is started. ClearModdingEvents cancels and
    /// forgets all handles at once.
    /// </summary>
    public class ModdingCoroutine
    {
        public bool shouldCancel;

        public ModdingCoroutine()
        {
            GameHandler.INSTANCE.activeModdingCoroutines.Add(this);
        }
        
        /// <summary>
        /// Cancel only sets a flag; the running coroutine notices it at its next check, so a call
        /// already executing still finishes.
        /// </summary>
        public void Cancel()
        {
            shouldCancel = true;
        }
    }
}
