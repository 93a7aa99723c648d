/*
 * Grows the world's room clusters and links each floor to the next. GenerateCluster grows a
 * cluster outward from a start room. PlaceRoomAt places each room, and TryPlaceRoomAt keeps the
 * first of four door directions that works. Direction order, room types and variations are chosen
 * from Util.Hash of consistent room hash codes, not from a random generator. After a boss,
 * GenerateAfterBossArea places an exit room and one or two transition rooms, blocks the cells
 * ahead of the nearest boss door, and a frame later hands each transition to
 * AttachNextDungeonAndGenerate. _tileGrid maps each grid cell to its tile and owning room; the
 * room queries, the world hash and the pathfinder all read it.
 */
#define ADVR_LOGGING_DEBUG
#define ADVR_LOGGING_ERROR

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class WorldGeneratorEvolved : MonoBehaviour
{
	/// <summary>
	/// Starts the next floor's generator so that its layout meets this transition room's door. The
	/// rotation must come out as exactly 0, 90, 180 or 270, because those are the only keys in the
	/// offset table. For example, a room rotated 90 with its door at global (10,5) gives offsetX 12
	/// and offsetZ 6.
	/// </summary>
	private void AttachNextDungeonAndGenerate(RoomCreator.RoomFile pAttachRoom, DUNGEON_FLOOR pNextDungeon, string encodedGeneratorConfig)
	{
		MonoBehaviour.print("ATTACHING NEXT AND GENERATING");
		// The door's global cell is the room's globalPos plus the tile's local pos. First() throws
		// if the room has no "dont_generate" door tile.
		Vector2Int doorPos = pAttachRoom.globalPos + (from x in pAttachRoom.baseTiles
			where x.isDoor && x.doorType == "dont_generate"
			select x).First().pos;
		int rotation = pAttachRoom.rotation % 360;
		Dictionary<int, Vector2Int> doorOffsets = new Dictionary<int, Vector2Int>
		{
			{ 0, new Vector2Int(1, -2) },
			{ 90, new Vector2Int(2, 1) },
			{ 180, new Vector2Int(-1, 2) },
			{ 270, new Vector2Int(-2, -1) }
		};
		int offsetX = doorPos.x + doorOffsets[rotation].x;
		// Lifts or lowers the next floor by the gap between 50 and this room's height.
		float offsetY = 50f - pAttachRoom.GetRoomYPos();
		int offsetZ = doorPos.y + doorOffsets[rotation].y;
		// Doors already placed on this floor are refreshed before control moves to the next floor.
		foreach (DoorWallParent placedDoorParent in _placedDoorParents)
		{
			StartCoroutine(RefreshDoor(placedDoorParent));
		}
		// Must be set before the lookup below, which selects the generator whose floor equals
		// GI.currentFloor. First() throws if no generator in GI.worldGeneratorList has that floor.
		GI.currentFloor = pNextDungeon;
		WorldGeneratorEvolved world = (from x in GI.worldGeneratorList
			where x.worldGeneratorFloor == GI.currentFloor
			select x).First();
		world.gameObject.SetActive(value: true);
		// The shared config is decoded, its offsets and rotation are overwritten, and it is
		// re-encoded, so each transition gets its own placement.
		WorldGenConfig worldGenConfig = WorldGenConfig.Decode(encodedGeneratorConfig, false);
		worldGenConfig.offsetX = offsetX;
		worldGenConfig.offsetY = offsetY;
		worldGenConfig.offsetZ = offsetZ;
		// Turns degrees into quarter turns in the range 0 to 3; for example, 270 gives 3.
		worldGenConfig.seedRotation = Mathf.RoundToInt(rotation / 90f) & 3;
		string pConfig = worldGenConfig.Encode();
		GI.GenerateNewDungeon(false, world, pConfig);
	}

	private void ForceRefreshDoors()
	{
		StartCoroutine(RefreshPlacedDoors());
	}

	/// <summary>
	/// Builds the area behind a defeated boss: an exit room, a default transition, and an alternate
	/// transition when one exists. It also walls off empty cells ahead of the boss door. The next
	/// floors are attached a frame later, once these rooms exist.
	/// </summary>
	public void GenerateAfterBossArea(RoomCreator.RoomFile pBossRoom, string encodedGeneratorConfig, string encodedAltFloorConfig)
	{
		GI.InvokeModdingEvent(GI.e_onAfterBossAreaGenerated, this);
		GI.playerStatistics.IncreasePlayerStatistic(PlayerStatistics.STATISTIC.FLOORS_COMPLETED, 1);
		// The filler ceiling offset is set to 6 only while the exit room is placed, and is
		// restored right after.
		float ceilOffset = fillerTileBase.ceilOffset;
		fillerTileBase.ceilOffset = 6f;
		// Variant 1 asks for the alternate-path floor. NONE means this floor has no alternate, and
		// a challenge run always forces NONE. For THE_CRADLE this call also raises the
		// new-game-plus level, as NextTier does for any variant.
		DUNGEON_FLOOR lNextAltFloor = NextTier(worldGeneratorFloor, 1);
		if (GI.IN_CHALLENGE_RUN)
		{
			lNextAltFloor = DUNGEON_FLOOR.NONE;
		}
		// With one exit path the "1_path" variant is used; with two, the "2_path" variant.
		string pPathName = ((lNextAltFloor == DUNGEON_FLOOR.NONE) ? "1_path" : "2_path");
		// Faces the exit room away from the boss room's rotation. For example, rotation 90 gives
		// (270 % 360) / 90 = 3.
		RoomCreator.RoomFile afterBossStart = PlaceRoomAt(pBossRoom, (RoomCreator.RoomFile.DOORDIRECTION)((pBossRoom.rotation + 180) % 360 / 90), "afterboss_start", pPathName, pBossRoom.deepness, 0, true, pBossRoom.clusterID, false, false, false, null);
		fillerTileBase.ceilOffset = ceilOffset;
		RoomCreator.RoomFile lTransitionToNextDungeonDefault = TryPlaceRoomAt(afterBossStart, "afterboss_transition", "default_path", pBossRoom.deepness, 0, pSpawnWallSpace: false, pBossRoom.clusterID, pRandRotations: false, pAllowFallbackToEnemyRoom: false, ignoreDontGenerate: false, null);
		RoomCreator.RoomFile lTransitionToNextDungeonAlt = null;
		// An alternate transition is only tried when an alternate floor exists, so
		// lTransitionToNextDungeonAlt stays null otherwise.
		if (lNextAltFloor != DUNGEON_FLOOR.NONE)
		{
			lTransitionToNextDungeonAlt = TryPlaceRoomAt(afterBossStart, "afterboss_transition", "alt_path", pBossRoom.deepness, 0, pSpawnWallSpace: false, pBossRoom.clusterID, pRandRotations: false, pAllowFallbackToEnemyRoom: false, ignoreDontGenerate: false, null);
		}
		try
		{
			// Picks the BossDoor closest to the player. With no BossDoor in the scene, nothing is
			// blocked.
			BossDoor bossDoor = UnityEngine.Object.FindObjectsByType<BossDoor>(FindObjectsSortMode.None).OrderBy((BossDoor x) => Vector3.Distance(GI.playerLiving.transform.position, x.transform.position)).FirstOrDefault();
			if (bossDoor != null)
			{
				// Walks 45 steps of 4 world units along the door's forward axis, 0 to 176 units in
				// all. Each point maps to a grid cell by dividing by 4 and rounding, so every step
				// lands on the next cell.
				for (int i = 0; i < 45; i++)
				{
					Vector3 worldPos = bossDoor.transform.position + bossDoor.transform.forward * (i * 4);
					Vector2Int gridPos = new Vector2Int(Mathf.RoundToInt(worldPos.x / 4f), Mathf.RoundToInt(worldPos.z / 4f));
					RoomCreator.RoomFile.TileInRoom tile = TG(gridPos).Item1;
					// Only empty cells are turned into blocked tiles, and they are credited to the
					// boss room. This keeps the pathfinder and later placements out of the space
					// in front of the door.
					if (tile.tileId == "empty")
					{
						tile.tileId = "blocked";
						tile.possibleTiles = new List<string> { "blocked" };
						// Dictionary.Add throws if gridPos is already a key. Both grids are
						// checked first, because another room or generator may already own that cell.
						if (!_tileGrid.ContainsKey(gridPos))
						{
							_tileGrid.Add(gridPos, (tile, pBossRoom));
						}
						if (!GLOBAL_TILE_GRID.ContainsKey(gridPos))
						{
							GLOBAL_TILE_GRID.Add(gridPos, (tile, pBossRoom, this));
						}
					}
				}
			}
		}
		catch (Exception ex)
		{
			// Logs the exception to the console and rethrows it, so the caller still sees the
			// failure.
			Console.WriteLine(ex);
			throw;
		}
		StartCoroutine(cxn());

		// Once the after-boss rooms stand, each transition gets its next floor attached: the main
		// one with the floor its config names, the alternate one with the alternate floor.
		IEnumerator cxn()
		{
			// Waits one frame, so the rooms placed above exist before the next floors are
			// generated.
			yield return null;
			if (lTransitionToNextDungeonDefault != null)
			{
				AttachNextDungeonAndGenerate(lTransitionToNextDungeonDefault, WorldGenConfig.Decode(encodedGeneratorConfig).floor, encodedGeneratorConfig);
			}
			if (lTransitionToNextDungeonAlt != null && !string.IsNullOrEmpty(encodedAltFloorConfig))
			{
				AttachNextDungeonAndGenerate(lTransitionToNextDungeonAlt, lNextAltFloor, encodedAltFloorConfig);
			}
		}
	}

	/// <summary>
	/// Returns the floor after the given one. Variant 0 is the main route; any other variant is the
	/// alternate route, and NONE means no alternate.
	/// </summary>
	public static DUNGEON_FLOOR NextTier(DUNGEON_FLOOR floor, int variant = 0)
	{
		switch (floor)
		{
		// From the home base, the run continues at the player's chosen start floor.
		case DUNGEON_FLOOR.HOME_BASE:
			return GameHandler.INSTANCE.playerLiving.startFloor;
		case DUNGEON_FLOOR.DUNGEON_APPROACH:
			return DUNGEON_FLOOR.OVERGROWN_GATEHOUSE;
		case DUNGEON_FLOOR.OVERGROWN_GATEHOUSE:
			if (variant == 0)
			{
				return DUNGEON_FLOOR.INFESTED_DUNGEON;
			}
			return DUNGEON_FLOOR.NOXIOUS_SEWERS;
		case DUNGEON_FLOOR.INFESTED_DUNGEON:
			if (variant != 0)
			{
				return DUNGEON_FLOOR.NONE;
			}
			return DUNGEON_FLOOR.FORGOTTEN_LIBRARY;
		case DUNGEON_FLOOR.NOXIOUS_SEWERS:
			if (variant != 0)
			{
				return DUNGEON_FLOOR.NONE;
			}
			return DUNGEON_FLOOR.FORGOTTEN_LIBRARY;
		case DUNGEON_FLOOR.FORGOTTEN_LIBRARY:
			if (variant != 0)
			{
				return DUNGEON_FLOOR.LUMINOUS_DEPTHS;
			}
			return DUNGEON_FLOOR.GLOAMING_MINES;
		case DUNGEON_FLOOR.SEALED_APOCRYPHA:
			if (variant != 0)
			{
				return DUNGEON_FLOOR.NONE;
			}
			return DUNGEON_FLOOR.LUMINOUS_DEPTHS;
		case DUNGEON_FLOOR.WHISPERING_ROOMS:
			if (variant != 0)
			{
				return DUNGEON_FLOOR.NONE;
			}
			return DUNGEON_FLOOR.GLOAMING_MINES;
		case DUNGEON_FLOOR.GLOAMING_MINES:
			if (variant != 0)
			{
				return DUNGEON_FLOOR.NONE;
			}
			return DUNGEON_FLOOR.THE_CRADLE;
		case DUNGEON_FLOOR.LUMINOUS_DEPTHS:
			if (variant != 0)
			{
				return DUNGEON_FLOOR.NONE;
			}
			return DUNGEON_FLOOR.THE_CRADLE;
		// Finishing THE_CRADLE loops back to OVERGROWN_GATEHOUSE and raises the new-game-plus
		// level by one on every call, whatever the variant.
		case DUNGEON_FLOOR.THE_CRADLE:
			GameHandler.INSTANCE.playerLiving.newGamePlusLevel++;
			return DUNGEON_FLOOR.OVERGROWN_GATEHOUSE;
		// Any floor not listed here falls back to OVERGROWN_GATEHOUSE.
		default:
			return DUNGEON_FLOOR.OVERGROWN_GATEHOUSE;
		}
	}

	private void ShowDungeonTitleAndPlayMusic()
	{
		// First() throws if AudioManager has no music entry for this floor.
		AudioManager.DungeonMusicInfo dungeonMusicInfo = AudioManager.INSTANCE.dungeonMusicInfos.First((AudioManager.DungeonMusicInfo x) => x.dFloor == worldGeneratorFloor);
		if (dungeonMusicInfo.intro)
		{
			AudioManager.INSTANCE.CrossFadeMusicToInstant(dungeonMusicInfo.intro, false);
			// The main track is scheduled 0.1 s before the intro clip ends, so the two overlap
			// slightly instead of leaving a gap.
			Invoke("PlayDungeonMusic", dungeonMusicInfo.intro.length - 0.1f);
		}
		else
		{
			PlayDungeonMusic();
		}
		// New-game-plus levels 1 to 3 are shown as plus signs (level 2 gives "New Game++"). Higher
		// levels are shown as a number (level 5 gives "New Game + 5").
		string newGamePlusText = "";
		if (GI.playerLiving.newGamePlusLevel > 0)
		{
			newGamePlusText += "\n\n<size=8><color=#f11>New Game";
			if (GI.playerLiving.newGamePlusLevel <= 3)
			{
				for (int i = 0; i < GI.playerLiving.newGamePlusLevel; i++)
				{
					newGamePlusText += "+";
				}
			}
			else
			{
				newGamePlusText = newGamePlusText + " + " + GI.playerLiving.newGamePlusLevel;
			}
			newGamePlusText += "</color></size>";
		}
		string dungeonTitle = Util.GetDungeonTitle(worldGeneratorFloor);
		dungeonTitle += newGamePlusText;
		// The message is shown only when the title plus any new-game-plus suffix is non-empty.
		if (dungeonTitle.Length > 0)
		{
			GI.ShowMessageInWorld(dungeonTitle, 3.5f, 3f);
		}
	}

	/// <summary>
	/// Returns each room that owns at least one grid cell, once. An unset grid gives an empty set.
	/// </summary>
	public HashSet<RoomCreator.RoomFile> GetAllRoomsInWorld()
	{
		HashSet<RoomCreator.RoomFile> rooms = new HashSet<RoomCreator.RoomFile>();
		if (_tileGrid == null)
		{
			return rooms;
		}
		foreach (KeyValuePair<Vector2Int, (RoomCreator.RoomFile.TileInRoom, RoomCreator.RoomFile)> entry in _tileGrid)
		{
			rooms.Add(entry.Value.Item2);
		}
		return rooms;
	}

	public List<RoomCreator.RoomFile> GetAllRoomsInWorldAsList()
	{
		return GetAllRoomsInWorld().ToList();
	}

	/// <summary>
	/// Builds a layout fingerprint from cell positions and owner names. Each cell adds x*853 +
	/// y*557 plus the hash of its room's short file name; cell (2,3), for example, adds 3377 plus
	/// that name hash. A room covering several cells adds its name hash once per cell.
	/// </summary>
	public int GetGeneratedWorldHash()
	{
		int hash = 0;
		foreach (KeyValuePair<Vector2Int, (RoomCreator.RoomFile.TileInRoom, RoomCreator.RoomFile)> entry in from x in _tileGrid
			orderby x.Key.x * 10000 + x.Key.y
			select x)
		{
			hash += entry.Key.x * 853 + entry.Key.y * 557;
			hash += Util.GetDeterministicStringHash(entry.Value.Item2.GetShortenedFileName());
		}
		return hash;
	}

	/// <summary>
	/// Breadth-first search over grid cells. The paths list is the queue, and each entry holds the
	/// whole route from start. The visited set stops a cell from being queued twice, so the first
	/// route found to end is a shortest one.
	/// </summary>
	public Vector2Int[] PathfindFromTo(Vector2Int start, Vector2Int end, int searchSize = 200)
	{
		HashSet<Vector2Int> visited = new HashSet<Vector2Int>();
		List<List<Vector2Int>> paths = new List<List<Vector2Int>>();
		paths.Add(new List<Vector2Int> { start });
		visited.Add(start);
		int searched = 0;
		for (int i = 0; i < paths.Count; i++)
		{
			IEnumerable<(RoomCreator.RoomFile.TileInRoom, RoomCreator.RoomFile)> neighbors = GetNeighboringTiles(paths[i].Last());
			foreach (var neighbor in neighbors)
			{
				searched++;
				// searchSize limits how many neighbours are inspected, not how many cells are
				// expanded. Once the limit is passed, the search gives up and returns null.
				if (searched > searchSize)
				{
					return null;
				}
				// Empty and blocked cells cannot be entered.
				if (!(neighbor.Item1.tileId == "empty") && !(neighbor.Item1.tileId == "blocked"))
				{
					Vector2Int tilePos = neighbor.Item2.globalPos + neighbor.Item1.pos;
					if (!visited.Contains(tilePos))
					{
						visited.Add(tilePos);
						List<Vector2Int> path = new List<Vector2Int>(paths[i]) { tilePos };
						// end is only matched when it turns up as a neighbour, so start itself is
						// never returned as a one-cell path.
						if (tilePos == end)
						{
							return path.ToArray();
						}
						paths.Add(path);
					}
				}
			}
		}
		// Null also means end could not be reached within the grid the search saw.
		return null;
	}

	/// <summary>
	/// Returns the cluster's rooms that have no successors, sorted by consistent hash code and then
	/// position, so the order is the same across runs.
	/// </summary>
	public List<RoomCreator.RoomFile> GetClusterEnds(RoomCreator.RoomFile _currentRoom)
	{
		return GetAllRoomsInCluster(_currentRoom).Where((RoomCreator.RoomFile roomFile) => roomFile.successors == null || roomFile.successors.Count == 0).OrderBy((RoomCreator.RoomFile x) => x.GetConsistentHashCode())
			.ThenBy((RoomCreator.RoomFile x) => x.globalPos.x)
			.ThenBy((RoomCreator.RoomFile x) => x.globalPos.y)
			.ToList();
	}

	/// <summary>
	/// Collects the cluster by a depth-first walk from its root, following only successors at the
	/// same deepness. Rooms appear in the order they are first reached.
	/// </summary>
	private List<RoomCreator.RoomFile> GetAllRoomsInCluster(RoomCreator.RoomFile room)
	{
		RoomCreator.RoomFile root = GetClusterRoot(room, room.deepness);
		List<RoomCreator.RoomFile> visited = new List<RoomCreator.RoomFile>();
		Visit(root);
		return visited;
		void Visit(RoomCreator.RoomFile _node)
		{
			visited.Add(_node);
			if (_node.successors != null)
			{
				foreach (RoomCreator.RoomFile successor in _node.successors)
				{
					if (successor != null && successor.deepness == room.deepness)
					{
						Visit(successor);
					}
				}
			}
		}
	}

	/// <summary>
	/// Selects rooms by clusterID among all rooms that own grid cells, in the same deterministic
	/// order as GetClusterEnds.
	/// </summary>
	private List<RoomCreator.RoomFile> GetAllRoomsInCluster(int id)
	{
		return (from x in GetAllRoomsInWorld()
			where x.clusterID == id
			orderby x.GetConsistentHashCode(), x.globalPos.x, x.globalPos.y
			select x).ToList();
	}

	/// <summary>
	/// Grows a cluster of up to roomClusterSize iterations outward from pFromRoom and returns the
	/// rooms placed, in placement order.
	/// </summary>
	public List<RoomCreator.RoomFile> GenerateCluster(int pClusterId, RoomCreator.RoomFile pFromRoom, int pDeepness, GenerationDetails.SpecialRoomsForDeepness pSpecialRooms)
	{
		List<RoomCreator.RoomFile> placedRooms = new List<RoomCreator.RoomFile>();
		int branchCount = 0;
		int placedCount = 0;
		List<RoomCreator.RoomFile> openRooms = new List<RoomCreator.RoomFile> { pFromRoom };
		List<(int index, string name)> specialRoomSlots = new List<(int, string)>();
		int lConsistentHashFromRoom = pFromRoom.GetConsistentHashCode();
		if (pSpecialRooms != null)
		{
			// Special rooms are given iteration slots ahead of time. Each entry's hash modulo
			// roomClusterSize picks a slot; with a size of 10 and a hash of 37, for example, the
			// room is wanted at i = 7. An entry is dropped if its slot is already taken or its
			// probability check fails.
			foreach (GenerationDetails.SpecialRoomsForDeepness.RoomEntry roomEntry in (from x in pSpecialRooms.rooms
				orderby Util.Hash(lConsistentHashFromRoom + Util.GetDeterministicStringHash(x.name))
				select x).ToList())
			{
				int entryHash = Util.Hash(lConsistentHashFromRoom + Util.GetDeterministicStringHash(roomEntry.name) + GetAmountOfRoomsHash());
				int lRandomIndex = entryHash % generationDetails.roomClusterSize;
				if (specialRoomSlots.FindIndex((x) => x.index == lRandomIndex) < 0 && Util.IsValidWithHash(roomEntry.probability, entryHash))
				{
					specialRoomSlots.Add((lRandomIndex, roomEntry.name));
				}
			}
		}
		int restartCount = 0;
		for (int i = 0; i < generationDetails.roomClusterSize; i++)
		{
			int minPlacedRooms = Mathf.Min(2, generationDetails.roomClusterSize - 1);
			// If the cluster stalls with no open rooms and at most min(2, size-1) rooms placed, it
			// restarts up to 15 times. Each restart puts pFromRoom and its successors back in the
			// open list, and every later room is forced to branch.
			if (placedCount <= minPlacedRooms && openRooms.Count == 0 && restartCount < 15)
			{
				restartCount++;
				i = 0;
				openRooms.Add(pFromRoom);
				if (pFromRoom.successors != null)
				{
					openRooms.AddRange(pFromRoom.successors);
				}
			}
			if (openRooms.Count <= 0)
			{
				break;
			}
			// The open room farthest from the start is always expanded next, so the cluster grows
			// outward. Ties are broken by x, then y.
			openRooms = (from x in openRooms
				orderby (x.globalPos - pFromRoom.globalPos).sqrMagnitude descending, x.globalPos.x, x.globalPos.y
				select x).ToList();
			RoomCreator.RoomFile currentRoom = openRooms[0];
			openRooms.RemoveAt(0);
			// Branching is only possible in the second half of the iterations and is capped by
			// branchesPerCluster. branchCount grows once per room placed from a branch, not once
			// per branching room.
			bool isBranch = i >= generationDetails.roomClusterSize / 2 && Util.IsValidWithHash(generationDetails.probabilityOfRoomBecomingBranch, Util.Hash(lConsistentHashFromRoom + i)) && branchCount < generationDetails.branchesPerCluster;
			if (restartCount > 0)
			{
				isBranch = true;
			}
			foreach (int direction in from x in Enumerable.Range(0, 4)
				orderby Util.Hash(lConsistentHashFromRoom + x * 27 * i)
				select x)
			{
				List<RoomCreator.RoomFile> successors = currentRoom.successors;
				// A non-branch room stops after its first successor. A branch room keeps trying
				// directions, so it can get several children.
				if (successors != null && successors.Count > 0 && !isBranch)
				{
					break;
				}
				// Once the cluster exceeds its size, the whole growth ends, because the open list
				// is cleared.
				if (GetRoomClusterSize(pFromRoom, pDeepness) > generationDetails.roomClusterSize)
				{
					openRooms.Clear();
					break;
				}
				string lNextRoomTypeToPlace = "corridor";
				// Room types alternate. After a corridor or a transition, item, shop, start or
				// sealed room comes an enemy room. After an enemy room comes a corridor, unless
				// the corridor-skip roll places another enemy room. Any other type is followed by
				// a corridor.
				if (currentRoom.type.Contains("corridor") || currentRoom.type == "transition" || currentRoom.type == "item" || currentRoom.type == "shop" || currentRoom.type == "start" || currentRoom.type == "sealed")
				{
					lNextRoomTypeToPlace = "enemy";
				}
				else if (currentRoom.type == "enemy" && Util.IsValidWithHash(generationDetails.probabilityForCorridorSkip, Util.Hash(lConsistentHashFromRoom + direction * 13 + i)))
				{
					lNextRoomTypeToPlace = "enemy";
				}
				// Branches need at least 3 doors so that they can fork further. A special room
				// overrides this with 2.
				int minDoors = (isBranch ? 3 : 2);
				int slotIndex = specialRoomSlots.FindIndex((x) => x.index == i);
				if (slotIndex >= 0)
				{
					lNextRoomTypeToPlace = specialRoomSlots[slotIndex].name;
					minDoors = 2;
				}
				RoomMapping.RoomMappingEntry roomMappingEntry = generationDetails.roomMappings.First((RoomMapping.RoomMappingEntry x) => x.identifier == lNextRoomTypeToPlace);
				RoomMapping.RoomMappingEntry.Variation pVariation = roomMappingEntry.GetWeightedVariation(this, Util.Hash(currentRoom.GetConsistentHashCode() + i + direction));
				// If the mapping has no variation for this hash, an enemy room is used instead.
				if (pVariation == null)
				{
					ADVRLogger.LogError("No variation found for " + roomMappingEntry.identifier + ". Defaulting to enemy.");
					roomMappingEntry = generationDetails.roomMappings.First((RoomMapping.RoomMappingEntry x) => x.identifier == "enemy");
					pVariation = roomMappingEntry.GetWeightedVariation(this, Util.Hash(currentRoom.GetConsistentHashCode() + i + direction));
				}
				string pRoomVariant = pVariation.id;
				RoomMapping.RoomMappingEntry currentRoomMapping = generationDetails.GetRoomMappingEntry(currentRoom.type);
				bool spawnWallSpace = false;
				if (currentRoomMapping != null)
				{
					spawnWallSpace = currentRoomMapping.spawnWallspace && Util.IsValidWithHash(generationDetails.probabilityOfRoomHavingWallSpace, Util.Hash(lConsistentHashFromRoom + direction * 9 + i));
				}
				string plannedRoomType = lNextRoomTypeToPlace;
				// A planned enemy, corridor or item room can be swapped for a point of interest of
				// the matching kind, with wall space turned off. ForcePOI overrides which POI is
				// used.
				if (CanPointsOfInterestSpawn())
				{
					POIInterpreter.POIDiskRepresentation poi = null;
					if ((lNextRoomTypeToPlace == "enemy" || lNextRoomTypeToPlace == "corridor") && typesOfPOIsToSpawn.Contains("enemy"))
					{
						poi = GI.poiInterpreter.GetRandomPOIForFloor(worldGeneratorFloor, currentRoom.GetConsistentHashCode() + i * direction, pDeepness, "enemy");
					}
					if (lNextRoomTypeToPlace == "item" && typesOfPOIsToSpawn.Contains("item"))
					{
						poi = GI.poiInterpreter.GetRandomPOIForFloor(worldGeneratorFloor, currentRoom.GetConsistentHashCode() + i * direction, pDeepness, "item");
					}
					if (poi != null)
					{
						lNextRoomTypeToPlace = "poi";
						pRoomVariant = poi.id;
						if (GI.debugSettings.ForcePOI.Length > 0)
						{
							ADVRLogger.Log("Forcing POI: " + GI.debugSettings.ForcePOI);
							pRoomVariant = GI.debugSettings.ForcePOI;
						}
						spawnWallSpace = false;
					}
				}
				RoomCreator.RoomFile newRoom = PlaceRoomAt(currentRoom, (RoomCreator.RoomFile.DOORDIRECTION)direction, lNextRoomTypeToPlace, pRoomVariant, pDeepness, minDoors, spawnWallSpace, pClusterId, true, true, false, null);
				if (newRoom == null)
				{
					// A failed placement moves on to the next direction. A pending special room
					// for this slot stays in the list and is tried again there.
					continue;
				}
				if (isBranch)
				{
					branchCount++;
				}
				if (slotIndex >= 0)
				{
					specialRoomSlots.RemoveAt(slotIndex);
				}
				// After a POI is placed, its kind is removed from typesOfPOIsToSpawn. No further
				// POI of that kind is tried while the kind is missing from the set.
				if (newRoom.type == "poi")
				{
					ADVRLogger.LogEditor("Placed POI after room: " + currentRoom.GetShortenedFileName());
					if (plannedRoomType == "enemy" || plannedRoomType == "corridor")
					{
						typesOfPOIsToSpawn.Remove("enemy");
					}
					else if (plannedRoomType == "item")
					{
						typesOfPOIsToSpawn.Remove("item");
					}
				}
				newRoom.clusterID = pClusterId;
				openRooms.Add(newRoom);
				placedCount++;
				placedRooms.Add(newRoom);
			}
		}
		return placedRooms;
	}

	/// <summary>
	/// Tries all four directions in an order hashed from the room and cluster id, and returns the
	/// first room placed, or null if every direction fails.
	/// </summary>
	public RoomCreator.RoomFile TryPlaceRoomAt(RoomCreator.RoomFile pFromRoom, string pRoomType, string pRoomVariant, int pDeepness, int pMinDoors, bool pSpawnWallSpace, int pClusterId, bool pRandRotations = false, bool pAllowFallbackToEnemyRoom = false, bool ignoreDontGenerate = false, string customData = null)
	{
		int lFromRoomHash = pFromRoom.GetConsistentHashCode();
		foreach (int direction in from x in Enumerable.Range(0, 4)
			orderby Util.Hash(lFromRoomHash + x * 44 + pClusterId)
			select x)
		{
			RoomCreator.RoomFile roomFile = PlaceRoomAt(pFromRoom, (RoomCreator.RoomFile.DOORDIRECTION)direction, pRoomType, pRoomVariant, pDeepness, pMinDoors, pSpawnWallSpace, pClusterId, pRandRotations, pAllowFallbackToEnemyRoom, ignoreDontGenerate, customData);
			if (roomFile != null)
			{
				return roomFile;
			}
		}
		return null;
	}
}
