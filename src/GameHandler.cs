/*
 * GameHandler is a Unity component that acts as a shared data hub: it holds the game-version
 * tables, save-file name constants, inspector-wired scene references, runtime lists, and the
 * interpreter and helper objects created at runtime. It also holds one list of script callbacks
 * per modding event, plus a hash-keyed registry of callbacks used for remote calls. Other code
 * reaches it through the static INSTANCE field. C# events for network, run and local-player
 * changes are raised only through the small Invoke wrappers here, each of which does nothing when
 * there are no subscribers. The class is partial, and this part declares state, events,
 * registration helpers and one native import.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Fusion;
using UnityEngine;
using UnityEngine.Audio;
using WattleScript.Interpreter;
using EffectInstance = PotionInterpreter.PotionEffectInstance;

#pragma warning disable IDE1006

public partial class GameHandler : MonoBehaviour
{
    private	const 		 string 					  		_uiPointerId = "GameHandler";
    public 				 string 							currentlyCachedSaveFileName;
    private				 string							    psvrSaveVersion;
    private				 string							    psvrsaveVersionString;
    /// <summary>
    /// Filled by RegisterEtherealHeart with at most one entry per distinct representation object.
    /// NonSerialized keeps Unity from saving it, so it starts as the empty list from the
    /// initializer.
    /// </summary>
    [NonSerialized]		 public 	   List<PlayerLiving.EtherealHeartSprite> etherealHeartSprites = new();

    public const string LOCAL_PLAYER_ACCOUNT_ID = "LOCAL";
	public const string CUSTOM_SAVE_FILE_IDENTIFIER = "save_file_";
	public const float  META_XR_AUDIO_SOURCE_SPATIALIZED_VOLUME_GAIN = 8;

	/// <summary>
	/// Maps an integer version key to its display string. Keys run 0–28 and then 100–168 with
	/// nothing in between, so indexing with a key such as 50 throws KeyNotFoundException; use
	/// TryGetValue for keys that come from save data. Readonly only fixes the reference, so entries
	/// can still be added or changed at runtime.
	/// </summary>
	public static readonly Dictionary<int, string> GameVersions = new Dictionary<int, string>
	{
		{  0, "1.0.0" },
		{  1, "1.1.0" },
		{  2, "1.1.8" },
		{  3, "1.2.0" },
		{  4, "1.2.8" },
        {  5, "1.3.0" },
        {  6, "1.3.5" },
        {  7, "1.3.8" },
        {  8, "1.4.0" },
        {  9, "1.4.5" },
		{  10, "1.5.0" },
		{  11, "1.5.5" },
		{  12, "1.5.8" },
		{  13, "1.6.0" },
		{  14, "1.6.3" },
		{  15, "1.6.9" },
		{  16, "1.7.0" },
		{  17, "1.7.5" },
		{  18, "1.7.6" },
		{  19, "1.7.7" },
		{  20, "1.7.8" },
		{  21, "1.7.9" },
        {  22, "1.8.0" },
        {  23, "1.8.5" },
        {  24, "1.8.7" },
        {  25, "1.9.0" },
        {  26, "1.9.5" },
        {  27, "1.9.6" },
        {  28, "1.9.8" },

        { 100, "2.5.1" },
        { 101, "2.5.2" },
        { 102, "2.5.3" },
        { 103, "2.5.4" },
        { 104, "2.6.1" },
        { 105, "2.6.3" },
        { 106, "2.7.0" },
        { 107, "2.7.1" },
        { 108, "2.7.2" },
        { 109, "2.7.3" },
        { 110, "2.7.4" },
        { 111, "2.7.5" },
        { 112, "2.7.6" },
        { 113, "2.7.7" },
        { 114, "2.7.8" },
        { 115, "2.7.9" },
        { 116, "2.8.0" },
        { 117, "2.8.1" },
        { 118, "2.8.2" },
        { 119, "2.8.3" },
        { 120, "2.8.4" },
        { 121, "2.8.5" },
        { 122, "2.8.6" },
        { 123, "2.8.7" },
        { 124, "2.8.8" },
        { 125, "2.8.9" },
        { 126, "3.0.0" },
        { 127, "3.0.1" },
        { 128, "3.0.2" },
        { 129, "3.0.3" },
        { 130, "3.0.4" },
        { 131, "3.0.5" },
        { 132, "3.0.6" },
        { 133, "3.0.7" },
        { 134, "3.0.8" },
        { 135, "3.0.9" },
        { 136, "3.1.0" },
        { 137, "3.1.1" },
        { 138, "3.1.2" },
        { 139, "3.1.3" },
        { 140, "3.1.4" },
        { 141, "3.1.5" },
        { 142, "3.2.0" },
        { 143, "3.2.1" },
        { 144, "3.2.2" },
        { 145, "3.2.3" },
        { 146, "3.2.4" },
        { 147, "3.2.5" },
        { 148, "3.2.6" },
        { 149, "3.2.7" },
        { 150, "3.2.8" },
        { 151, "3.2.9" },
        { 152, "3.3.0" },
        { 153, "3.3.1" },
        { 154, "3.3.2" },
        { 155, "3.3.3" },
        { 156, "3.3.4" },
        { 157, "3.3.5" },
        { 158, "3.3.6" },
        { 159, "3.3.7" },
        { 160, "3.3.8" },
        { 161, "3.3.9" },
        { 162, "4.0.0" },
        { 163, "4.0.1" },
        { 164, "4.0.2" },
        { 165, "4.0.3" },
        { 166, "4.0.4" },
        { 167, "4.0.5" },
        { 168, "4.0.6" },
    };
    /// <summary>
    /// Returns the key of the entry enumerated last, which is 168 ("4.0.6") for the entries as
    /// listed here. New versions therefore go at the end of the initializer with a key larger than
    /// every existing one. Last() walks the whole dictionary, because Dictionary is not an IList.
    /// </summary>
    public static int GetGameVersion() => GameVersions.Last().Key;

    /// <summary>
    /// Holds its own key sequence, 0–22 with no gaps, separate from GameVersions; key 0 here is
    /// "1.2.7", not "1.0.0". Unlike GameVersions it is not readonly, so the whole dictionary can be
    /// replaced as well as edited.
    /// </summary>
    public static Dictionary<int, string> GAME_VERSIONS_PS5 = new()
	{
		{  0, "1.2.7" },
		{  1, "1.2.9" },
        {  2, "1.3.6" },
        {  3, "1.4.0" },
        {  4, "1.5.0" },
        {  5, "1.6.0" },
        {  6, "1.7.0" },
        {  7, "1.7.5" },
        {  8, "1.7.6" },
        {  9, "1.7.8" },
        { 10, "2.0.0" },
		{ 11, "2.0.1" },
        { 12, "2.2.0" },
        { 13, "2.2.1" },
        { 14, "2.2.2" },
        { 15, "2.2.3" },
        { 16, "2.2.5" },
        { 17, "2.4.0" },
        { 18, "3.0.0" },
        { 19, "3.1.0" },
        { 20, "3.2.0" },
        { 21, "3.3.0" },
        { 22, "3.3.4" }
	};

    /// <summary>
    /// Base name of the normal save; EXPERIMENTAL_SAVE_FILE_NAME below is the same text with a
    /// suffix.
    /// </summary>
    public const string REGULAR_SAVE_FILE_NAME 	    = "AncientSave";
    public const string EXPERIMENTAL_SAVE_FILE_NAME = "AncientSave_Experimental"; // NOTE: This has to be exactly 24 characters in length, otherwise it's over the limit as it were for the quota compressed save data limit on PC / MAC / Linux

    public static	 bool								USER_DATA_REGISTERED;
    /// <summary>
    /// A public field of a serializable type, so the values stored on the scene object override
    /// this new() when Unity loads the component.
    /// </summary>
    public 	  		 GameHandler.DebugSettings 			debugSettings = new();
    /// <summary>
    /// WattleScriptHidden keeps this flag out of what WattleScript scripts can see, unlike the
    /// neighbouring run flags; NonSerialized resets it to false on every load.
    /// </summary>
    [NonSerialized][WattleScriptHidden] public bool 	HAS_USED_CHEATS = false;
    [NonSerialized] public bool 						IN_SEEDED_RUN 	= false;
    [NonSerialized] public bool							IN_CHALLENGE_RUN;
    [NonSerialized] public bool							initialized;

    // We're basically just using this instance as a data handler, don't remove it
    public static GameHandler INSTANCE;
    public static float DELTA_TIME;

	/// <summary>
	/// Header only groups fields in the Unity inspector; it has no effect at runtime.
	/// </summary>
	[Header("Configuration")]
    public GameObject networkHandlerPrefab;
    public GameObject hitSplash;
    public GameObject ovrManager;
    public GameObject hintGameDoesNotStartInVR;
    public GameObject exclamationMark;
    public GameObject weaponTutorialUIPrefab;
    public GameObject[] allWorldGenerators;
    public PremiumAddonManager premiumAddonManager;
    /// <summary>
    /// Both hand highlights start null and stay null until assigned, so readers must null-check
    /// them.
    /// </summary>
    [NonSerialized] public ItemHightlightInfo itemHighlightInfoLeft     = null;
    [NonSerialized] public ItemHightlightInfo itemHighlightInfoRight    = null;
    [NonSerialized] public List<WorldGeneratorEvolved> worldGeneratorList;
	/// <summary>
	/// These interpreter and helper references are NonSerialized, so nothing set in the inspector
	/// survives; each is null until runtime code creates or assigns it.
	/// </summary>
	[NonSerialized] public ModLoader modLoader;
    [NonSerialized] public ItemInterpreter itemInterpreter;
    [NonSerialized] public PotionInterpreter potionInterpreter;
    [NonSerialized] public WeaponComboInterpreter weaponComboInterpreter;
    [NonSerialized] public LocalizationInterpreter localizationInterpreter;
    [NonSerialized] public RunModifierInterpreter runModifierInterpreter;
    [NonSerialized] public JournalInterpreter journalInterpreter;
    [NonSerialized] public ChallengeInterpreter challengeInterpreter;
    [NonSerialized] public EffectHelper effectHelper;
    [NonSerialized] public EnemyRegistry enemyRegistry;
    [NonSerialized] public AchievementInterpreter achievementInterpreter;
    [NonSerialized] public POIInterpreter poiInterpreter;

    // Special API types
    [NonSerialized] public BaseScriptInterpreter baseScriptInterpreter;
    [NonSerialized] public RelicColorManager relicColorManager;
    [NonSerialized] public RunSaveManager runSaveManager;
    [NonSerialized] public TeleportLocomotion teleportLocomotion;
    [NonSerialized] public SpecialEventGraph specialEventsGraph;
    [NonSerialized] public HomeBaseStoryHandler homeBaseStoryHandler;
    [NonSerialized] public ADVRObjectInterestHandler advrObjectInterestHandler;
    /// <summary>
    /// Unlike the runtime-created helpers above, this and the fields after it are serialized and
    /// wired in the inspector.
    /// </summary>
    public StringToObjectMapper stringToObjectMapper;
	public GameObject companionWispPrefab;
	public GameObject selectPresetPrompt;
	public ProcObjectHandler procObjectHandler;
	public LayerMask cameraCullingMask;

	[Header("LIV")]
	public GameObject livTabletPrefab;
	public GameObject livServiceHelperPrefab;
    public float tabletDistance;
    public float tabletHeightOffset;

	[Header("World")]
	public ImpactHandler impactHandler;
    [HideInInspector]
    public GameObject homeBaseObject;
    public DropTableHandler dropTableHandler;
    [NonSerialized] public UIMainMenu mainMenu;
    [HideInInspector]
    public HowToPlay howToPlay;
    public List<GrassCut> grassCutUpdateList;

    [Header("Player")]
    public PlayerController playerController;
    public Transform playerHeadset;
    public Transform cameraRig;
    public VelocityEstimator cameraRigVelocity;
    public ActivePickupSlot activePickupSlot;
    public PlayerLiving playerLiving;
    public Inventory inventory;
    public ProgressHandler progressHandler;
    [NonSerialized] public PlayerStatistics playerStatistics;

    [Header("Other Configuration Values")]
    public float defaultItemHoverHeight;

    [Header("Misc")]
    public HelperMethods helperMethods;
    public Material baseWorldMaterial;
    public Material baseGrassMaterial;
    public Material baseColormapMaterial;
    public PauseScreen pauseScreen;
    public GameObject globalVolume;
    public GameObject worldMessagePopup;
    public GameObject worldMessagePopupStat;
    public SeerUI seerUI;

    /// <summary>
    /// These private cached UI references have no initializer and are null until assigned.
    /// </summary>
    private QuestUI _cachedQuestUI;
    private UnlockCompendium _cachedCompendium;
    private ProgressShopInsight _cachedProgressShopInsight;
    private ProgressShopBeastBlood _cachedProgressShopBeastBlood;
    private StatisticsUI _cachedStatisticsUI;
    private UIJournalPages _cachedJournalPages;
    private Coroutine _refreshHomeBaseUICoroutine;

    /// <summary>
    /// The "Runtime Variables" header below attaches to the next field, so this field is shown with
    /// the "Misc" group in the inspector.
    /// </summary>
    public DUNGEON_FLOOR currentFloor;
    [Header("Runtime Variables")]
    public WorldGeneratorEvolved currentWorldGenerator;
    /// <summary>
    /// These are public List fields that Unity serializes, so the loaded component gets an empty
    /// list rather than null even without an initializer.
    /// </summary>
    public List<EnemyBase> globalEnemyList;
    public List<LivingBase> globalLivingList;
    /// <summary>
    /// Unity does not serialize Dictionary fields and this one has no initializer, so it is null
    /// until code assigns it. Guard or create it before the first Add.
    /// </summary>
    public Dictionary<DUNGEON_FLOOR, List<GameObject>> killAfterFloorComplete;
    /// <summary>
    /// A set, so locking the same item id twice stores it once.
    /// </summary>
    public HashSet<string> lockedItems = new();
    /// <summary>
    /// Readonly fixes only the list instance; callers clear and refill the same list.
    /// </summary>
    private readonly List<Exception> _endRunExceptions = new();
    /// <summary>
    /// Origin of the drop being spawned and direction of the shot being fired. The runner calls the
    /// spawn callbacks (CreateDropBeforeSpawned, CreateBulletBeforeSpawned) inside Spawn, so they
    /// read the values set just before.
    /// </summary>
    private Vector3 dropPosition;
    private Vector3 forward;
    /// <summary>
    /// Reads AudioManager.INSTANCE on every access instead of caching it, so it always returns
    /// whatever the singleton currently holds.
    /// </summary>
    private AudioManager audioManager => AudioManager.INSTANCE;

    // This contains a list of every RPC that is registered in the current play session
    // Specifically relevant for our modding API so that it knows which function is which by getting a hash in its FUN
    // This dictionary is only added to, meaning that if PlayerA with event A has the wrong event count (hash for moding functions) 
    // because another player raised event B and PlayerA hasn't bound their functions for event B
    // and then PlayerC joins with event A and B binds his functions on top which results in PlayerC being at the same character state as 
    // if he would have raised the events himself. 
    // This dictionary also keeps track of it so that whenever a new player joins if the player is missing any of the events, we will raise all events there are
    // for the new player to bind anyway.
    public Dictionary<int, GenericRepresentation> globalRPCDictionary = new Dictionary<int, GenericRepresentation>();

    /// <summary>
    /// For the "onPreRunStart" Modding Event, we need to know what archetype the player has chosen in the current save file,
    /// however we need to run some initial save file setup code to properly get that archetype, therefore we use this oculus auth values tuple and keep it in memory until we
    /// might be able to confirm the archetype earlier. This might also be interesting for the run's daily challenge logic. 
    /// </summary>
    public (string userID, string nonce, string signature, bool isUserReleaseChannel) oculusAuthValues;
    /// <summary>
    /// Backs the GameHandlerInitialized event below; it is public and readonly, so code can also
    /// call the manager directly.
    /// </summary>
    public readonly EventManager<bool> GameHandlerInitializedListeners = new();
    public ES3Settings e3Settings;
    public bool consoleUsageDisabledSaving = false;
    public NetworkHandler networkHandler;
	/// <summary>
	/// Readonly list meant to be cleared and reused, which avoids allocating a new list on each
	/// search.
	/// </summary>
	private readonly List<AICompanionWisp> _foundCompanionWispsCache = new();
	/// <summary>
	/// Static, so these references outlive this component instance. After the objects are
	/// destroyed, Unity's overloaded == makes them compare equal to null.
	/// </summary>
	private static GameObject _livTablet;
	private static GameObject _livServiceHelper;

	[Header("General Mixer for PSVR2 fix")]
	public AudioMixerGroup masterGroupPSVRFix;
	/// <summary>
	/// The tuple holds the three values Unity passes to its log-message callbacks. There is no
	/// initializer, so the queue is null until created.
	/// </summary>
	private Queue<(string condition, string stackTrace, LogType type)> _logQueue;

	public event Action OnPreRunEnd;
	/// <summary>
	/// Custom accessors send every += to the listener manager with 0 as the second argument and
	/// every -= to RemoveEventListener. Subscribers therefore live in
	/// GameHandlerInitializedListeners, not in a compiler-generated delegate field.
	/// </summary>
	public event Action<bool> GameHandlerInitialized
    {
		add => GameHandlerInitializedListeners.AddEventListener(value, 0);
        remove => GameHandlerInitializedListeners.RemoveEventListener(value);
	}
    public event Action GameReloaded;
    public event OnPlayerRigRespawned PlayerRigRespawned;
    public event OnObjectsSpawned ObjectSpawned;
    public event OnRunStarted RunStarted;
    public event OnNetworkEventBasic ConnectedToServer;
    public event OnNetworkPlayerStateEvent PlayerJoined;
    public event OnNetworkPlayerStateEvent PlayerLeft;
    public event OnNetworkPlayerStateEvent AfterPlayerJoined;

    /// <summary>
    /// The ?. reads the delegate once, so with no subscribers the call is a no-op. Handlers run in
    /// subscription order, and an exception in one skips the handlers after it. The other Invoke
    /// wrappers below behave the same way.
    /// </summary>
    public void InvokePlayerJoined(PlayerRef pPlayerRef)
    {
        PlayerJoined?.Invoke(pPlayerRef);
    }

    /// <summary>
    /// Expression-bodied form of the same null-safe raise used by the other wrappers.
    /// </summary>
    public void InvokeRunStarted() => RunStarted?.Invoke();

    public void InvokePlayerLeft(PlayerRef pPlayerRef)
    {
        PlayerLeft?.Invoke(pPlayerRef);
    }

    public void InvokeAfterPlayerJoined(PlayerRef pPlayerRef)
    {
        AfterPlayerJoined?.Invoke(pPlayerRef);
    }

    public void InvokeConnectedToServer()
    {
	    ConnectedToServer?.Invoke();
    }

    /// <summary>
    /// Raised only through InvokeOnLocalPlayerSpawned and InvokeOnLocalPlayerDespawned, which pass
    /// along the controller they are given.
    /// </summary>
    public event Action<PlayerController> OnLocalPlayerSpawned;
    public event Action<PlayerController> OnLocalPlayerDespawned;

    public void InvokeOnLocalPlayerSpawned(PlayerController pPlayerController)
    {
        OnLocalPlayerSpawned?.Invoke(pPlayerController);
    }
    public void InvokeOnLocalPlayerDespawned(PlayerController pPlayerController)
    {
        OnLocalPlayerDespawned?.Invoke(pPlayerController);
    }

    /// <summary>
    /// All() returns true on an empty list, so the first call always adds an entry. The check
    /// compares references, not Equals, so a second, distinct representation object gets its own
    /// entry even if it has the same content. Each call scans the list, so the cost grows with its
    /// length.
    /// </summary>
    public void RegisterEtherealHeart(ItemInterpreter.PickupDiskRepresentation type)
    {
        if (this.etherealHeartSprites.All((x) => !ReferenceEquals(x.type, type)))
        {           
            this.etherealHeartSprites.Add(new(type));
        }           
    }

    /// <summary>
    /// Lets any mod developer register an event for the RPC dictionary
    /// Since it's an event dictionary it doesn't matter if registered before or after joining the server, the important thing is that it's after the game has initially set up all generic representations
    /// </summary>
    /// <param name="pRepre"></param>
    public void RegisterForRPCEvents(GenericRepresentation pRepre)
    {
        // TryAdd keeps the first representation registered under a hash. A later one with the same
        // idAsHash is silently dropped (TryAdd returns false), and the earlier entry is not
        // replaced.
        this.globalRPCDictionary.TryAdd(pRepre.idAsHash, pRepre);
    }

    /// <summary>
    /// Serialized enum choosing what happens after a load; timeToLoad below is NonSerialized and
    /// resets on each load.
    /// </summary>
    public LOAD_BEHAVIOR afterLoadBehavior;
    [NonSerialized] public float timeToLoad;
    /// <summary>
    /// Initialized inline and private, so it starts empty for each component instance.
    /// </summary>
    private List<Transform> _spawnedHits = new();
    private const float _hitSplashDedupTime = 0.1f;

    // Dictionary is used so we can optimize this and only go to our dictionary
    private Dictionary<List<GenericRepresentation>, string> _eventNameLookup;

    #region Modding
    /// <summary>
    /// Public list that starts empty; modding coroutines are added and removed by callers.
    /// </summary>
    public List<GenericRepresentation.ModdingCoroutine> activeModdingCoroutines = new();


    // List of events
    [NonSerialized][ModdingEvent("onPrimaryHitEntity", "number", "This event gets called whenever an entity is hit by the player's primary weapon and expects you to return the damage with if applicable any modified damage values.", typeof(ItemInterpreter.HitInfos), "hitInfos", "")] 						public List<GenericRepresentation> e_onPrimaryHitEntity;
    /// <summary>
    /// The ModdingEvent arguments are: the script-facing event name, the expected return type
    /// ("number", "any" or a type name), a description, and then zero or more triples of parameter
    /// type, parameter name and parameter description. Every e_ field is NonSerialized with no
    /// initializer, so it is null until assigned.
    /// </summary>
    [NonSerialized][ModdingEvent("onSecondaryHitEntity", "number", "This event gets called whenever an entity is hit by the player's secondary weapon and expects you to return the damage with if applicable any modified damage values.", typeof(ItemInterpreter.HitInfos), "hitInfos", "")] 					public List<GenericRepresentation> e_onSecondaryHitEntity;
    [NonSerialized][ModdingEvent("onWeaponHitEntity", "number", "This event gets called whenever an entity is hit by either the player's primary or secondary weapon and expects you to return the damage with if applicable any modified damage values.", typeof(ItemInterpreter.HitInfos), "hitInfos", "")] 						public List<GenericRepresentation> e_onWeaponHitEntity;
    [NonSerialized][ModdingEvent("onMeleeHitEntity", "number", "This event gets called whenever an entity is hit by the player's melee weapon", typeof(ItemInterpreter.HitInfos), "hitInfos", "")] 	public List<GenericRepresentation> e_onMeleeHitEntity;
    [NonSerialized][ModdingEvent("onRangedHitEntity", "number", "This event gets called whenever an entity is hit by the player's ranged weapon", typeof(ItemInterpreter.HitInfos), "hitInfos", "")] 					public List<GenericRepresentation> e_onRangedHitEntity;
    [NonSerialized][ModdingEvent("onDungeonGenerated", "any", "This event gets called whenever a dungeon floor is generating, this specific one is called whenever the first room of a dungeon floor has been generated and (if needed) the player has been teleported into the dungeon. (Warning: Runs a second time when an alt floor spawns.)", typeof(WorldGeneratorEvolved), "worldGenerator", "")] 						public List<GenericRepresentation> e_onDungeonGenerated;
    [NonSerialized][ModdingEvent("onAfterBossAreaGenerated", "any", "This event gets called when the beast gets killed and the player gets teleported to the after boss area.", typeof(WorldGeneratorEvolved), "worldGenerator", "")] 													public List<GenericRepresentation> e_onAfterBossAreaGenerated;
    [NonSerialized][ModdingEvent("onPreDungeonGenerated", "any", "This event gets called right before a dungeon floor is about to generate. This may be handy if you want to influence any generation before the starting room has been generated. (Warning: Runs a second time when an alt floor spawns.)", typeof(WorldGeneratorEvolved), "worldGenerator", "")] 					public List<GenericRepresentation> e_onPreDungeonGenerated;
    /// <summary>
    /// Unlike most events, this one is a dictionary of callback lists keyed by string, not a single
    /// list, so handlers are grouped per key.
    /// </summary>
    [NonSerialized][ModdingEvent("onEntityDeath", "any", "This event indicates that an entity has died. Note! For performance reasons and for convenience it's highly recommend to set in the 'onLoad' the 'entityDeathListeners' variable, this will make sure that not all entities that die trigger this callback.", typeof(LivingBase), "livingBase", "a reference to the entity", typeof(PlayerRef), "killer", "the source of what killed the entity", typeof(DamageType), "attackType", "Attack type that killed the entity")] public Dictionary<string, List<GenericRepresentation>> 	 e_onEntityDeath;
    [NonSerialized][ModdingEvent("onPlayerDeath", "any", "This event gets called whenever the player died.", typeof(PlayerLiving), "playerLiving", "player that died")] 															public List<GenericRepresentation> e_onPlayerDeath;
    [NonSerialized][ModdingEvent("onPartyDeath", "any", "This event gets called when the whole party died.")]  																			public List<GenericRepresentation> e_onPartyDeath;
    [NonSerialized][ModdingEvent("onPlayerRevive", "any", "This event gets called whenever the player is being revived by another player (Multiplayer only)")] 																			public List<GenericRepresentation> e_onPlayerRevive;
    [NonSerialized][ModdingEvent("onRangedWeaponCollide", "any", "This event gets called whenever a ranged projectile, shot or thrown by the player, hits an object.", typeof(ADVRNetworkBehaviourSimple), "object", "The object that collides", typeof(Collision), "collision", "The collision that happens between the weapon and the object.")] 				public List<GenericRepresentation> e_onRangedWeaponCollide;
    [NonSerialized][ModdingEvent("onMeleeWeaponCollide", "any", "This event gets called whenever a melee weapon hits an object.", typeof(ADVRNetworkBehaviourSimple), "object", "The object that collides", typeof(Collision), "collision", "The collision that happens between the weapon and the object.")] 				public List<GenericRepresentation> e_onMeleeWeaponCollide;
    /// <summary>
    /// This field, like e_onSwordSwing, e_onPreBossFoodSpawn, e_onItemBought, e_onTomeSweep and
    /// e_onPreObjectSpawn, has no ModdingEvent attribute, so it carries no script name or
    /// description metadata.
    /// </summary>
    [NonSerialized] public List<GenericRepresentation> e_onPlayerHit;
    [NonSerialized][ModdingEvent("onPlayerEvade", "any", "This event gets called whenever the player evades a hit.")] 																								public List<GenericRepresentation> e_onPlayerEvade;
    [NonSerialized][ModdingEvent("onKnifeThrow", "any", "This event gets called whenever the player shoots or throws their ranged weapon.")]																 										public List<GenericRepresentation> e_onKnifeThrow;
    [NonSerialized][ModdingEvent("onObjectGrab", "any", "This event gets called whenever the player grabs an interactable item. (food, climbing rings)", typeof(BaseInteract), "baseInteract", "Object that was grabbed", typeof(PlayerHand), "playerHand", "The hand that grabbed")] 						public List<GenericRepresentation> e_onObjectGrab;
    [NonSerialized][ModdingEvent("onObjectCollide", "any", "This event gets called whenever a object collides with its surroundings. (Note: The object needs the script CollisionModdingHelper as an component)", typeof(CollisionModdingHelper), "collisionHelper", "", typeof(Collision), "collision", "The collision information")] 												public List<GenericRepresentation> e_onObjectCollide;
    [NonSerialized][ModdingEvent("onSaveLoaded", "any", "This event gets called when a player has a previous saved game and decides to load it again, after most of the world, the player stats and similar things have loaded this event will be called.")] 			public List<GenericRepresentation> e_onSaveLoaded;
    [NonSerialized][ModdingEvent("onPickupTaken", "any", "This event gets called whenever a player picks up a relic during a run.", typeof(ItemUpgrade), "itemUpgrade", "The relic that was applied")] 							public List<GenericRepresentation> e_onPickupTaken;
    [NonSerialized] public List<GenericRepresentation> e_onSwordSwing;
    [NonSerialized][ModdingEvent("onPlayerValueChanged", "any", "This event gets called whenever a player related value changes such as their health, max health and more.", typeof(string), "statID", "ID of the stat that was changed")] 												public List<GenericRepresentation> e_onPlayerValueChanged;
    [NonSerialized][ModdingEvent("onRunComplete", "any", "This event gets called whenever the beast has been defeated in it's very last stage, even before the death animation of the beast has fully been completed.")] 									public List<GenericRepresentation> e_onRunComplete;
    [NonSerialized][ModdingEvent("onPlayerDeathOrRunComplete", "any", "This event gets called whenever the player dies or completes a run")] 																											public List<GenericRepresentation> e_onPlayerDeathOrRunComplete;
    [NonSerialized][ModdingEvent("onEnteredNGPlus", "any", "This event gets called whenever the player decides to enter 'New Game+'", typeof(int), "ngPlusLevel", "The level of the new game plus that was entered")] 								public List<GenericRepresentation> e_onEnteredNGPlus;
    [NonSerialized][ModdingEvent("onSpawnInHomeBase", "any", "This event gets called every time the player gets teleported into the home base, whether this is after finishing a run or simply coming back from the main menu.")] 							public List<GenericRepresentation> e_onSpawnInHomeBase;
    [NonSerialized][ModdingEvent("onSlotMachineGamble", "any", "This event gets called whenever the player uses a slot machine.", typeof(string), "gambleType", "Type of gamble (Possiblities: coins_to_key, coins_to_protection, random_reward, key_to_coins)", typeof(bool), "didWin", "whether or not the player has won anything from it")] 																public List<GenericRepresentation> e_onSlotMachineGamble;
    [NonSerialized][ModdingEvent("onProgressBought", "any", "This event gets called whenever the player purchases a progression upgrade from a NPC such as a weapon augment or an insight upgrade.", typeof(string), "npcID", "NPC the upgrade was bought from", typeof(ProgressHandler.ProgressDiskRepresentation), "progress", "progress representation associated with the upgrade item that handles the game logic code")] 						public List<GenericRepresentation> e_onProgressBought;
    /// <summary>
    /// Declares two int parameters, so a handler receives the old key first and the new key second,
    /// in the GameVersions key space.
    /// </summary>
    [NonSerialized][ModdingEvent("onVersionUpgrade", "any", "This event gets called whenever a new version of the game is available for the person playing the game, the game keeps track of the last version the person has played. This data is stored in their save file. The game may perform some backwards compatible upgrades to make sure that everything still works after upgrading, the game has used this for example in milestones. The first parameter is the old version indicated as a number and the second is the current game version to which everything is being upgraded to.", typeof(int), "oldVersion", "Identifier of old game version", typeof(int), "newVersion", "Identifier of new game version")] 			public List<GenericRepresentation> e_onVersionUpgrade;
    [NonSerialized] public List<GenericRepresentation> e_onPreBossFoodSpawn;
    [NonSerialized][ModdingEvent("onVoidClearerDestroyed", "any", "This event gets called whenever the 'void clearer' destroys an object.", typeof(GameObject), "object", "Object that get destroyed")] 									public List<GenericRepresentation> e_onVoidClearerDestroyed;
    [NonSerialized][ModdingEvent("onKnifeInHand", "any", "This event gets called whenever a ranged weapon projectile has returned to the player.")]																				public List<GenericRepresentation> e_onKnifeInHand;
    [NonSerialized] public List<GenericRepresentation> e_onItemBought;
    [NonSerialized][ModdingEvent("onFoodEaten", "any", "This event gets called whenever a player eats some food.", typeof(ItemFood), "food", "Food item that was eaten")] 																				public List<GenericRepresentation> e_onFoodEaten;
    [NonSerialized][ModdingEvent("onGlobalTick", "any", "This event gets called in fixed timesteps. (by default every 0.5 seconds) which allows you to execute time based functions. Change globalTickDelay to adjust timesteps")] 							public List<GenericRepresentation> e_onGlobalTick;
    [NonSerialized][ModdingEvent("onPreGameReload", "any", "This event gets called when the game is about to reload but has yet to make any changes, either after everyone died or the run was won. In both singleplayer and multiplayer.")] 				public List<GenericRepresentation> e_onPreGameReload;
    [NonSerialized][ModdingEvent("onPostGameReload", "any", "This event gets called when the game has reloaded and all changes have applied because the run ended, thus everyone is back in the home base. In both singleplayer and multiplayer.")] 		public List<GenericRepresentation> e_onPostGameReload;
    [NonSerialized][ModdingEvent("onObjectCollect", "any", "This event gets called when either a key or a coin in the world has been picked up by the player.", typeof(string), "objectType", "Whether it's a key or coin.")] 						public List<GenericRepresentation> e_onObjectCollect;
    [NonSerialized][ModdingEvent("onPreObjectCollect", "number", "This event gets called when either a key or a coin has been picked up and is about to change the player's current cash and trigger necessary events. This allows you to change the outcome, you should always return a valid number indicating the amount of coins or keys. If the outcome is zero or less then the sequence will be cancelled.", typeof(string), "objectType", "Whether it's a key or coin.", typeof(int), "amount", "How much of this type is currently added to player inventory")] 						public List<GenericRepresentation> e_onPreObjectCollect;
    [NonSerialized][ModdingEvent("onButtonPress", "any", "This event gets called whenever a button has been pressed on a motion controller.", typeof(string), "buttonID", "ID of the button", typeof(bool), "pressed", "Indicates if the button is pressed or not")] 						public List<GenericRepresentation> e_onButtonPress;
    [NonSerialized][ModdingEvent("onRoomEntered", "any", "This event gets called whenever a player enters a room for the first time during a run. This will still be called for rooms that are the same but spawn more than once.", typeof(RoomCreator.RoomFile), "roomEntered", "The room that was entered")] 					public List<GenericRepresentation> e_onRoomEntered;
    /// <summary>
    /// Keyed by prefab GameObject. UnityEngine.Object equality follows object identity, so only the
    /// exact prefab reference used as a key matches.
    /// </summary>
    [NonSerialized] public Dictionary<GameObject, List<GenericRepresentation>> e_onPreObjectSpawn;
    [NonSerialized][ModdingEvent("onPostObjectSpawn", "any", "This event gets called whenever a prefab has been instantiated (spawned/created). A note on this: You need to pre-define what objects you want to listen for as this would otherwise be very performance intensive.", typeof(GameObject), "prefab", "Object reference", typeof(GameObject), "object", "Object that was spawned")] public Dictionary<GameObject, List<GenericRepresentation>> e_onPostObjectSpawn;
    [NonSerialized][ModdingEvent("onWandCharged", "any", "Gets called whenever the players wand is charged up")] 																																				public List<GenericRepresentation> e_onWandCharged;
    [NonSerialized] public List<GenericRepresentation> e_onTomeSweep;
    [NonSerialized][ModdingEvent("onWandCast", "any", "Gets called whenever the player casts a wand spell.", typeof(PlayerMagicOrbProjectile), "magicOrbProjectile", "The orb projectile casted by the player")] 														public List<GenericRepresentation> e_onWandCast;
    [NonSerialized][ModdingEvent("onBombThrown", "any", "Gets called whenever the player throws a bomb", typeof(FlailBombBase), "bomb", "The bomb thrown by the player")] 																			public List<GenericRepresentation> e_onBombThrown;
    [NonSerialized][ModdingEvent("onBombExploded", "any", "Gets called whenever the players bomb explodes", typeof(FlailBombBase), "bomb", "The bomb that exploded")] 																							public List<GenericRepresentation> e_onBombExploded;
    [NonSerialized][ModdingEvent("onBombReassemble", "any", "Gets called whenever the player bomb reassembles after an explosion", typeof(FlailBombBase), "bomb", "The bomb that was reassembled")] 														public List<GenericRepresentation> e_onBombReassemble;
    [NonSerialized][ModdingEvent("onPreRunStart", "any", "Gets called right before the run starts and before the dungeon generation kicks in", typeof(bool), "loadedRun", "Whether the run was loaded from a save or not")] 											public List<GenericRepresentation> e_onPreRunStart;
    [NonSerialized][ModdingEvent("onRunStart", "any", "Gets called right after the run starts and after the dungeon generation kicks in", typeof(bool), "loadedRun", "Whether the run was loaded from a save or not")] 											public List<GenericRepresentation> e_onRunStart;
    [NonSerialized][ModdingEvent("onManaReturn", "any", "Gets called when a mana orb has returned to the players tome")] 																														public List<GenericRepresentation> e_onManaReturn;
    [NonSerialized][ModdingEvent("onPreMarkTriggered", "any", "Gets called when the player triggers a mark, but before the mark logic runs", typeof(ItemInterpreter.PickupDiskRepresentation), "relic", "The relic that was triggered")] 						public List<GenericRepresentation> e_onPreMarkTriggered;
    [NonSerialized][ModdingEvent("onPostMarkTriggered", "any", "Gets called when the player triggers a mark, but after the mark logic has run", typeof(ItemInterpreter.PickupDiskRepresentation), "relic", "The relic that was triggered")] 					public List<GenericRepresentation> e_onPostMarkTriggered;
    [NonSerialized][ModdingEvent("onGameInitialized", "any", "Gets called when the game is initialized and the player has spawned in the main menu")] 																						public List<GenericRepresentation> e_onGameInitialized;
    [NonSerialized][ModdingEvent("onPlayerServerInfoLoaded", "any", "Gets called when the local player's server info (role, cosmetics, etc.) has been loaded from UGS. This fires after onGameInitialized.")] public List<GenericRepresentation> e_onPlayerServerInfoLoaded;
    /// <summary>
    /// The second argument here is a type name rather than "number" or "any", so the declared
    /// return type of this event and the next is that type.
    /// </summary>
    [NonSerialized][ModdingEvent("onPreScryingGlassDonation", "PropDonationScryingGlass", "This event is called right before a scrying glass donation is made.")] 															public List<GenericRepresentation> e_onPreScryingGlassDonation;
    [NonSerialized][ModdingEvent("onPostScryingGlassDonation", "PropDonationScryingGlass", "This event is called right after a scrying glass donation has been made.")] 													public List<GenericRepresentation> e_onPostScryingGlassDonation;
    [NonSerialized][ModdingEvent("onPotionEffectStarted", "any", "This event gets called whenever a potion (orb) effect instance is created after the potion breaks. Use 'effectInstance.affectedPlayer ~= nil' to check if the effect was applied to the local player.", typeof(PotionInterpreter.PotionDiskRepresentation), "potion", "The potion representation whose effect started", typeof(EffectInstance), "effectInstance", "The created effect instance. May affect the player, enemies and/or living entities depending on the potion configuration.")] public List<GenericRepresentation> e_onPotionEffectStarted;
    #endregion

	private bool _hasPreRunStartInvoked = false;
	private bool _hasRunStartInvoked = false;

	/// <summary>
	/// Readonly list of popups currently shown; the constants below give the per-row limit, the
	/// spacings and the stagger step used when laying out stat popups.
	/// </summary>
	private readonly List<WorldMessagePopupStat> _activeStatPopups = new();
	private const int _maxStatPopupsPerRow = 3;
	private const float _statPopupHorizontalSpacing = 0.5f;
	private const float _statPopupVerticalSpacing = 0.25f;
	private const float _statPopupStartDelayStep = 0.15f;

    #region GAME_VERSIONS_PS5_TO_META_FIXED
    /// <summary>
    /// Has one entry per GAME_VERSIONS_PS5 key (23 entries, keys 0–22), indexed by that key as the
    /// trailing comments show. The first 18 entries are 0 and the rest rise. This is a public
    /// instance array that Unity serializes, so a value saved on the scene object overrides this
    /// initializer; edits here may not take effect until the serialized copy is reset.
    /// </summary>
    public int[ ] GAME_VERSIONS_PS5_TO_META_FIXED = new int[]
    {
        0,  // index 00 = 1.2.7
        0,  // index 01 = 1.2.9
        0,  // index 02 = 1.3.6
        0,  // index 03 = 1.4.0
        0,  // index 04 = 1.5.0
        0,  // index 05 = 1.6.0
        0,  // index 06 = 1.7.0
        0,  // index 07 = 1.7.5
        0,  // index 08 = 1.7.6
        0,  // index 09 = 1.7.8
        0,  // index 10 = 2.0.0
        0,  // index 11 = 2.0.1
        0,  // index 12 = 2.2.0
        0,  // index 13 = 2.2.1
        0,  // index 14 = 2.2.2
        0,  // index 15 = 2.2.3
        0,  // index 16 = 2.2.5
        0,  // index 17 = 2.4.0
        66, // index 18 = 3.0.0
        68, // index 19 = 3.1.0
        78, // index 20 = 3.2.0
        84, // index 21 = 3.3.0
        94  // index 22 = 3.3.4
    };
    #endregion

    /// <summary>
    /// P/Invoke binding to an ntdll.dll export. If the library is missing the call throws
    /// DllNotFoundException, and if the library does not export this entry point it throws
    /// EntryPointNotFoundException. The returned nint is a native pointer to an ANSI string;
    /// Marshal.PtrToStringAnsi reads it.
    /// </summary>
    [DllImport("ntdll.dll", EntryPoint = "wine_get_version", CharSet = CharSet.Ansi)]
    private static extern nint wine_get_version();
}
