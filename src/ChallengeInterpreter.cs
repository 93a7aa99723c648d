/*
 * Loads challenge scripts from the "challenges" mod folder into ChallengeDiskRepresentation
 * objects. Each one is a script-backed challenge whose onLoad fills its own fields through a
 * "challenge" global. Completion is stored per id with ES3, and the first completion awards the
 * configured augment crystal. RegisterSelectedChallenge stores the chosen challenge and hooks up
 * its events. The ghost-placement coroutine reads currentSelectedChallenge, so a challenge must be
 * selected before it runs.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using static RoomCreator;
using UnityEngine;


public class ChallengeInterpreter : MonoBehaviour 
{
    public ChallengeDiskRepresentation[] challengesOnDisk;

    public ChallengeDiskRepresentation currentSelectedChallenge;

    /// <summary>
    /// The public fields carry defaults that the script's onLoad may overwrite: no insight reward,
    /// no crystal, and no special-event gate (-1).
    /// </summary>
    public class ChallengeDiskRepresentation : GenericRepresentation
    {
        public string id;
        public string name;
        public string desc;

        public int insightReward = 0;

        public string[] allowedWeaponTypes;

        public AugmentCrystalId crystalAward = AugmentCrystalId.None;
        
        public int specialEventRequirement = -1;

        public bool Completed
        {
            get
            {
                // Every get and set goes straight to ES3 storage, and an id that was never saved
                // reads as false.
                return ES3.Load("completed_challenge_" + id, false, GameHandler.INSTANCE.e3Settings);
            }
            set
            {
                ES3.Save("completed_challenge_" + id, value, GameHandler.INSTANCE.e3Settings);
            }
        }

        public ChallengeDiskRepresentation(string code, string fileName, string id, ModLoader.Mod modReference) : base(code, fileName, modReference)
        {
            this.id = id;

            // The global must be set before onLoad runs, because the script writes its settings
            // through this object.
            script.Globals["challenge"] = this;

            Execute("onLoad");

            if (crystalAward == AugmentCrystalId.None)
            {
                ADVRLogger.LogEditor("#FF6464FF", "No crystal award found for " + id);
            }
        }

        public string GetLocalizedName()
        {
            return LocalizationInterpreter.GetTranslation(id + "_name", name);
        }

        public string GetLocalizedDesc()
        {
            return LocalizationInterpreter.GetTranslation(id + "_desc", desc);
        }

        public void CompleteChallenge()
        {
            // The guard makes completion happen once only: the first call saves the flag and
            // awards the crystal, and later calls do nothing.
            if (!Completed)
            {
                Completed = true;
                TryAwardCrystal();
            }
        }

        public void TryAwardCrystal()
        {
            if (crystalAward == AugmentCrystalId.None)
                return;

            GI.specialEventsGraph.CollectCrystal(crystalAward, true);
        }
        
        public bool IsUnlocked()
        {
            // A negative requirement means the challenge is always unlocked; otherwise the special
            // event with that number must already have been found.
            return specialEventRequirement < 0 || GameHandler.INSTANCE.specialEventsGraph.HasFoundSpecialEvent(specialEventRequirement);
        }
    }

    public ChallengeDiskRepresentation FindById(string identifier)
    {
        foreach (ChallengeDiskRepresentation challenge in challengesOnDisk)
        {
            // This is a linear, case-sensitive ordinal comparison that returns the first match, or
            // null when nothing matches.
            if (challenge.id.Equals(identifier))
            {
                return challenge;
            }
        }
        return null;
    }

    public void RegisterSelectedChallenge(ChallengeDiskRepresentation challenge)
    {
        currentSelectedChallenge = challenge;
        challenge.RegisterEvents();
    }
    
    public void PlaceStoryGhostAroundPlayerInDungeon(bool excludeVisited, WorldGeneratorEvolved worldGenerator, string forceRoomType = "")
    {
        StartCoroutine(PlaceGhostCoroutine());

        System.Collections.IEnumerator PlaceGhostCoroutine()
        {
            // The coroutine waits one second before reading the world and the player position.
            yield return new WaitForSeconds(1f);
            Dictionary<Vector2Int, (RoomFile.TileInRoom tile, RoomFile room)> world = worldGenerator.GetWorld();

            float lowestDist = float.MaxValue;
            Vector3 newPos = GameHandler.INSTANCE.playerLiving.transform.position;

            // The ground offset of the player's tile is the ceiling for candidates, so tiles
            // raised more than 0.05 above it are skipped.
            float playerFloorLevel = GameHandler.INSTANCE.currentWorldGenerator.GetTileAtRealPos(GameHandler.INSTANCE.playerLiving.transform.position).GetGroundOffset();
            foreach (KeyValuePair<Vector2Int, (RoomFile.TileInRoom tile, RoomFile room)> pair in world)
            {
                RoomFile.TileInRoom tileInRoom = pair.Value.tile;
                RoomFile room = pair.Value.room;

                if (room.type == "filler")
                    continue;
                
                if (forceRoomType.Length > 0 && room.type != forceRoomType)
                    continue;

                if (tileInRoom.tileId == "empty" || tileInRoom.tileId == "blocked" || tileInRoom.isFillerTile)
                    continue;

                if (tileInRoom.visited && excludeVisited)
                    continue;
                    
                if (tileInRoom.ground == "none" || tileInRoom.ground.Contains("pit"))
                    continue;

                // distance without Y
                float dist = Vector3.Distance(new Vector3(GameHandler.INSTANCE.playerLiving.transform.position.x, 0f, GameHandler.INSTANCE.playerLiving.transform.position.z), new Vector3(pair.Key.x * 4f, 0f, pair.Key.y * 4f));

                if (dist >= lowestDist)
                    continue;

                // Only tiles from 3 up to 40 units away qualify, and the nearest one wins; if none
                // qualifies, the ghost spawns at the player's position.
                if (dist < 3f || dist >= 40f)
                    continue;

                if (tileInRoom.GetGroundOffset() > playerFloorLevel + 0.05f)
                    continue;

                lowestDist = dist;
                newPos = new Vector3(pair.Key.x * 4f, 0.125f + tileInRoom.GetGroundOffset(), pair.Key.y * 4f);
            }
            GameObject obj = Instantiate(GameHandler.INSTANCE.stringToObjectMapper.GetObject("npc_ghost_freed"), newPos, Quaternion.identity);
            // The speech bubble file comes from the selected challenge's special event number, so
            // requirement 4 gives "speechbubble_ghost_id_4".
            obj.GetComponentInChildren<SpeechbubbleNew>().fileName = "speechbubble_ghost_id_" + currentSelectedChallenge.specialEventRequirement.ToString();
            // The ghost is listed to be removed once the current floor is complete.
            GameHandler.INSTANCE.killAfterFloorComplete[GameHandler.INSTANCE.currentFloor].Add(obj);
        }
    }

    public IEnumerator ReadChallengesFromDisk()
    {
        // In EXTREME load mode, disk reading is skipped and the array is left empty, so FindById
        // returns null.
        if (GameHandler.INSTANCE.debugSettings.LoadMode == GameHandler.DebugSettings.LOAD_MODE.EXTREME)
        {
            challengesOnDisk = new ChallengeDiskRepresentation[0];
            yield break;
        }

        DataCoroutine<List<ChallengeDiskRepresentation>> data = new(this, ModLoader.LoadSimpleGenericRepresentation(this, "challenges", (_code, _filePath, _id, _mod) => new ChallengeDiskRepresentation(_code, _filePath, _id, _mod), false));
        yield return data.coroutine;
        // The result is read only after the wrapped loader coroutine has finished.
        challengesOnDisk = data.result.ToArray();
        yield break;
    }
}
