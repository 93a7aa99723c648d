/*
 * Builds, saves, loads and reshapes room templates for a grid-based dungeon generator, where one
 * grid cell spans 4 world units. RoomFile is a JsonUtility-serialized template made of base tiles,
 * extra objects, and alternative groups with subgroups of tiles and objects; its [NonSerialized]
 * fields hold per-run generation state such as global position, predecessor and successors, and
 * the rolled group and spawn option. ReadAllRoomFilesFromDisk turns listed .room files into
 * RoomFile instances and tags each with its path. Initialize replaces the base tiles with one
 * rolled group and fills enemiesToSpawn from objects' customData. RollTilesAndEnemyOption and
 * AddAdditionalEnemySpawns read that list, so they see only spawns Initialize has loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public partial class RoomCreator : MonoBehaviour
{
	/// <summary>
	/// Fills a new room with INIT_SIZE.x by INIT_SIZE.y tiles whose tileId is "empty";
	/// possibleTiles keeps its ["empty"] default. With x as the outer loop, a 3x2 size yields 6
	/// tiles ordered (0,0),(0,1),(1,0),(1,1),(2,0),(2,1). Other fields keep their declared
	/// defaults.
	/// </summary>
	public RoomCreator.RoomFile SetupRoomFile()
	{
		RoomCreator.RoomFile roomFile = new RoomCreator.RoomFile();
		Vector2Int initSize = ModdingHandlerRooms.INIT_SIZE;
		roomFile.baseTiles = new List<RoomCreator.RoomFile.TileInRoom>();
		for (int x = 0; x < initSize.x; x++)
		{
			for (int y = 0; y < initSize.y; y++)
			{
				RoomCreator.RoomFile.TileInRoom tileInRoom = new RoomCreator.RoomFile.TileInRoom();
				tileInRoom.tileId = "empty";
				tileInRoom.pos = new Vector2Int(x, y);
				roomFile.baseTiles.Add(tileInRoom);
			}
		}
		return roomFile;
	}

	public void SaveRoomFile(RoomCreator.RoomFile f)
	{
		string path = SFB.StandaloneFileBrowser.SaveFilePanel("Save Room File", "", "", "room");
		// A cancelled dialog gives an empty path, so nothing is written.
		if (string.IsNullOrEmpty(path))
		{
			return;
		}
		using (StreamWriter streamWriter = new StreamWriter(path))
		{
			// JsonUtility writes only serialized fields. fileName, rotation, globalPos,
			// enemiesToSpawn and the other [NonSerialized] state are not stored in the file.
			streamWriter.Write(JsonUtility.ToJson(f));
			streamWriter.Close();
		}
	}

	/// <summary>
	/// Debug helper that logs the string, then one line per char with its UTF-16 code as four hex
	/// digits, e.g. 'A' gives "0041".
	/// </summary>
	private void PrintStringWithUnicode(string str)
	{
		string text = str + "\n";
		foreach (char c in str)
		{
			text = text + string.Format("Character: '{0}' - Unicode: {1:X4}", c, (int)c) + "\n";
		}
		Debug.Log(text);
	}

	/// <summary>
	/// Room files come from the world's own rooms folder and the shared generic_rooms folder. Only
	/// paths listed in verifiedfiles.txt are kept, and in single player mod room files are added
	/// after that filter. The result is ordinal-sorted and deserialized in that order.
	/// </summary>
	public RoomCreator.RoomFile[] ReadAllRoomFilesFromDisk(string folderName)
	{
		List<string> allFiles = new List<string>();
		string roomFolder = "gamedata/world/" + folderName + "/rooms";
		// A missing world folder is only logged, so generic rooms still load.
		if (!BetterStreamingAssets.DirectoryExists(roomFolder))
		{
			ADVRLogger.LogError("Directory does not exist: " + roomFolder, null);
		}
		else
		{
			allFiles = BetterStreamingAssets.GetFiles(roomFolder, "*.room").ToList<string>();
		}
		allFiles.AddRange(BetterStreamingAssets.GetFiles("gamedata/world/generic_rooms", "*.room"));
		// Ordinal sorting gives the same order on every machine, independent of culture settings.
		allFiles = allFiles.OrderBy((string x) => x, StringComparer.Ordinal).ToList<string>();
		// Strips CR and splits on LF, so the list may use either line ending. Entries must match
		// GetFiles paths exactly, character for character.
		string[] lVerifiedList = BetterStreamingAssets.ReadAllText("gamedata/world/verifiedfiles.txt").Trim().Replace("\r", string.Empty).Split("\n", StringSplitOptions.None);
		List<string> verifiedFiles = (from x in allFiles
		where lVerifiedList.Contains(x)
		select x).ToList<string>();
		// Listed-but-absent files are not reported; only found files missing from the list are
		// logged.
		foreach (string wrongFile in allFiles.Except(verifiedFiles))
		{
			ADVRLogger.LogError("Found Wrong File: " + wrongFile, null);
		}
		// Mod rooms bypass the verified list entirely and are loaded only in single player.
		if (GameHandler.INSTANCE && GameHandler.INSTANCE.IsSinglePlayer())
		{
			string[] modRoomFiles = GameHandler.INSTANCE.modLoader.GetModRoomFiles(folderName);
			verifiedFiles.AddRange(from p in modRoomFiles
			select p.Replace("\\", "/"));
		}
		// Backslashes are normalized and the list is sorted again, so mod paths interleave with
		// built-in ones in a fixed order and later '/' splitting works.
		verifiedFiles = (from p in verifiedFiles
		select p.Replace("\\", "/")).OrderBy((string x) => x, StringComparer.Ordinal).ToList<string>();
		RoomCreator.RoomFile[] roomFiles = new RoomCreator.RoomFile[verifiedFiles.Count];
		int index = 0;
		foreach (string path in verifiedFiles)
		{
			string json = null;
			if (Application.isPlaying)
			{
				// Paths containing "extracted_content" are read from the file system; all others
				// are read through BetterStreamingAssets.
				json = (path.Contains("extracted_content") ? File.ReadAllText(path) : BetterStreamingAssets.ReadAllText(path));
			}
			RoomCreator.RoomFile roomFile = JsonUtility.FromJson(json, typeof(RoomCreator.RoomFile)) as RoomCreator.RoomFile;
			roomFiles[index] = roomFile;
			// fileName is [NonSerialized], so it has to be set after deserialization.
			roomFiles[index].fileName = path;
			index++;
		}
		return roomFiles;
	}

	[Serializable]
	public partial class RoomFile
	{
		public GameHandler GI
		{
			get
			{
				return GameHandler.INSTANCE;
			}
		}

		public static ModdingHandlerRooms MI
		{
			get
			{
				return ModdingHandlerRooms.INSTANCE;
			}
		}

		/// <summary>
		/// MemberwiseClone copies scalars and references, and the three lists are then rebuilt so
		/// edits to the copy's tiles and objects do not reach this room. Tiles are deep-copied and
		/// objects are member-copied. Fields not rebuilt stay shared with the source: roomFlags,
		/// the override arrays, enemiesToSpawn, predecessor and successors. Each copied group is
		/// newly constructed, so its rolledSubgroups starts empty.
		/// </summary>
		public RoomCreator.RoomFile DeepCopy()
		{
			RoomCreator.RoomFile roomFile = (RoomCreator.RoomFile)base.MemberwiseClone();
			roomFile.baseTiles = new List<RoomCreator.RoomFile.TileInRoom>();
			foreach (RoomCreator.RoomFile.TileInRoom tileInRoom in this.baseTiles)
			{
				roomFile.baseTiles.Add(tileInRoom.DeepCopy());
			}
			roomFile.baseExtraObjects = new List<RoomCreator.RoomFile.ExtraObjectsInRoom>();
			foreach (RoomCreator.RoomFile.ExtraObjectsInRoom extraObjectsInRoom in this.baseExtraObjects)
			{
				roomFile.baseExtraObjects.Add(extraObjectsInRoom.ShallowCopy());
			}
			roomFile.groups = new List<RoomCreator.RoomFile.Group>();
			foreach (RoomCreator.RoomFile.Group group in this.groups)
			{
				RoomCreator.RoomFile.Group group2 = new RoomCreator.RoomFile.Group();
				group2.groupExtraObjects = new List<RoomCreator.RoomFile.ExtraObjectsInRoom>();
				group2.groupTiles = new List<RoomCreator.RoomFile.TileInRoom>();
				group2.subgroups = new List<RoomCreator.RoomFile.Group.InnerList<RoomCreator.RoomFile.Subgroup>>();
				using (List<RoomCreator.RoomFile.TileInRoom>.Enumerator enumerator3 = group.groupTiles.GetEnumerator())
				{
					while (enumerator3.MoveNext())
					{
						RoomCreator.RoomFile.TileInRoom tileInRoom2 = enumerator3.Current;
						group2.groupTiles.Add(tileInRoom2.DeepCopy());
					}
				}
				using (List<RoomCreator.RoomFile.ExtraObjectsInRoom>.Enumerator enumerator4 = group.groupExtraObjects.GetEnumerator())
				{
					while (enumerator4.MoveNext())
					{
						RoomCreator.RoomFile.ExtraObjectsInRoom extraObjectsInRoom2 = enumerator4.Current;
						group2.groupExtraObjects.Add(extraObjectsInRoom2.ShallowCopy());
					}
				}
				foreach (RoomCreator.RoomFile.Group.InnerList<RoomCreator.RoomFile.Subgroup> innerList in group.subgroups)
				{
					RoomCreator.RoomFile.Group.InnerList<RoomCreator.RoomFile.Subgroup> innerList2 = new RoomCreator.RoomFile.Group.InnerList<RoomCreator.RoomFile.Subgroup>();
					// The new Subgroup's own initializers supply the empty tile and object lists
					// filled below; its description and probability are copied by value.
					foreach (RoomCreator.RoomFile.Subgroup subgroup in innerList.list)
					{
						RoomCreator.RoomFile.Subgroup subgroup2 = new RoomCreator.RoomFile.Subgroup();
						subgroup2.description = subgroup.description;
						subgroup2.probability = subgroup.probability;
						foreach (RoomCreator.RoomFile.TileInRoom tileInRoom3 in subgroup.subgroupTiles)
						{
							subgroup2.subgroupTiles.Add(tileInRoom3.DeepCopy());
						}
						using (List<RoomCreator.RoomFile.ExtraObjectsInRoom>.Enumerator enumerator7 = subgroup.subgroupExtraObjects.GetEnumerator())
						{
							while (enumerator7.MoveNext())
							{
								RoomCreator.RoomFile.ExtraObjectsInRoom extraObjectsInRoom3 = enumerator7.Current;
								subgroup2.subgroupExtraObjects.Add(extraObjectsInRoom3.ShallowCopy());
							}
						}
						innerList2.list.Add(subgroup2);
					}
					group2.subgroups.Add(innerList2);
				}
				roomFile.groups.Add(group2);
			}
			return roomFile;
		}

		/// <summary>
		/// Returns the last '/'-separated segment, e.g. "gamedata/world/generic_rooms/a.room" gives
		/// "a.room". A path without '/' is returned whole.
		/// </summary>
		public string GetShortenedFileName()
		{
			string[] pathParts = this.fileName.Split('/', StringSplitOptions.None);
			return pathParts[pathParts.Length - 1];
		}

		/// <summary>
		/// Returns the generationStep of the first base tile, in list order, whose step is above 0.
		/// If none qualify it returns -1, which is also the field's default.
		/// </summary>
		public int GetGenerationStep()
		{
			using (IEnumerator<RoomCreator.RoomFile.TileInRoom> enumerator = (from tileInRoom in this.baseTiles
			where tileInRoom.generationStep > 0
			select tileInRoom).GetEnumerator())
			{
				if (enumerator.MoveNext())
				{
					return enumerator.Current.generationStep;
				}
			}
			return -1;
		}

		public Vector2Int[] GetDoorPositions()
		{
			List<Vector2Int> doorPositions = new List<Vector2Int>();
			foreach (RoomCreator.RoomFile.TileInRoom tileInRoom in this.baseTiles)
			{
				if (tileInRoom.isDoor)
				{
					doorPositions.Add(tileInRoom.pos);
				}
			}
			return doorPositions.ToArray();
		}

		/// <summary>
		/// Lowest ground height (groundOffset + yOffset) among door tiles. A room with no doors
		/// yields float.MaxValue.
		/// </summary>
		public float GetRoomYPos()
		{
			float roomYPos = float.MaxValue;
			foreach (RoomCreator.RoomFile.TileInRoom tileInRoom in this.baseTiles)
			{
				if (tileInRoom.isDoor)
				{
					roomYPos = Mathf.Min(roomYPos, tileInRoom.GetGroundOffset());
				}
			}
			return roomYPos;
		}

		/// <summary>
		/// Lowest raw yOffset among door tiles, unlike GetRoomYPos, which also adds groundOffset.
		/// Without doors it falls back to the first tile's ground offset, and First throws
		/// InvalidOperationException if baseTiles is empty.
		/// </summary>
		public float GetRoomYBase()
		{
			float roomYBase = float.MaxValue;
			foreach (RoomCreator.RoomFile.TileInRoom tileInRoom in this.baseTiles)
			{
				if (tileInRoom.isDoor)
				{
					roomYBase = Mathf.Min(roomYBase, tileInRoom.yOffset);
				}
			}
			if (roomYBase == float.MaxValue)
			{
				roomYBase = this.baseTiles.First<RoomCreator.RoomFile.TileInRoom>().GetGroundOffset();
			}
			return roomYBase;
		}

		/// <summary>
		/// Doors are sorted by x, then y, and kept if they sit on the requested border. West is x
		/// == 0, north is y == 0, east is x == width-1 and south is y == height-1. In a 5x3 room a
		/// door at (4,1) is EAST, and a corner door at (0,0) counts for both WEST and NORTH.
		/// </summary>
		public Vector2Int[] GetDoorsAtDirection(RoomCreator.RoomFile.DOORDIRECTION dir)
		{
			Vector2Int roomDims = this.GetRoomDims();
			List<Vector2Int> doorPositions = new List<Vector2Int>();
			foreach (RoomCreator.RoomFile.TileInRoom tileInRoom in (from tile in this.baseTiles
			orderby tile.pos.x
			select tile).ThenBy((RoomCreator.RoomFile.TileInRoom tile) => tile.pos.y).ToArray<RoomCreator.RoomFile.TileInRoom>())
			{
				if (tileInRoom.isDoor)
				{
					if (tileInRoom.pos.x == 0 && dir == RoomCreator.RoomFile.DOORDIRECTION.WEST)
					{
						doorPositions.Add(tileInRoom.pos);
					}
					if (tileInRoom.pos.y == 0 && dir == RoomCreator.RoomFile.DOORDIRECTION.NORTH)
					{
						doorPositions.Add(tileInRoom.pos);
					}
					if (tileInRoom.pos.x == roomDims.x - 1 && dir == RoomCreator.RoomFile.DOORDIRECTION.EAST)
					{
						doorPositions.Add(tileInRoom.pos);
					}
					if (tileInRoom.pos.y == roomDims.y - 1 && dir == RoomCreator.RoomFile.DOORDIRECTION.SOUTH)
					{
						doorPositions.Add(tileInRoom.pos);
					}
				}
			}
			return doorPositions.ToArray();
		}

		/// <summary>
		/// Counts the base tiles' doors, then lowers the count to the smallest door count of any
		/// group. With 2 base doors and groups holding 3 and 1 doors, the result is 1. The result
		/// is cached in _amountDoors, where 0 means not yet computed, so a room with no doors is
		/// recounted on every call.
		/// </summary>
		public int GetAmountOfDoors()
		{
			if (this._amountDoors == 0)
			{
				if (this.baseTiles != null)
				{
					foreach (RoomCreator.RoomFile.TileInRoom tileInRoom in from t in this.baseTiles
					where t.isDoor
					select t)
					{
						this._amountDoors++;
					}
				}
				foreach (RoomCreator.RoomFile.Group group in this.groups)
				{
					int count = (from t in @group.groupTiles
					where t.isDoor
					select t).Count<RoomCreator.RoomFile.TileInRoom>();
					this._amountDoors = Mathf.Min(this._amountDoors, count);
				}
			}
			return this._amountDoors;
		}

		/// <summary>
		/// Recurses up the predecessor chain. The root hashes the world seed, and each later room
		/// hashes its parent's value plus globalPos.x*7919 + globalPos.y*7927. The input therefore
		/// depends only on the seed and the positions along the chain, and recursion depth equals
		/// the chain length.
		/// </summary>
		public int GetConsistentHashCode()
		{
			if (this.predecessor == null)
			{
				return Util.Hash(GameHandler.INSTANCE.currentWorldGenerator.seed);
			}
			return Util.Hash(this.predecessor.GetConsistentHashCode() + this.globalPos.x * 7919 + this.globalPos.y * 7927);
		}

		/// <summary>
		/// Returns (north, south, west, east) using the same border tests as GetDoorsAtDirection.
		/// This order differs from the DOORDIRECTION enum order (NORTH, EAST, SOUTH, WEST).
		/// </summary>
		public ValueTuple<bool, bool, bool, bool> GetDoorDirections()
		{
			ValueTuple<bool, bool, bool, bool> result = new ValueTuple<bool, bool, bool, bool>(false, false, false, false);
			Vector2Int roomDims = this.GetRoomDims();
			using (IEnumerator<RoomCreator.RoomFile.TileInRoom> enumerator = (from tile in this.baseTiles
			where tile.isDoor
			select tile).GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					RoomCreator.RoomFile.TileInRoom tileInRoom = enumerator.Current;
					if (tileInRoom.pos.x == 0)
					{
						result.Item3 = true;
					}
					if (tileInRoom.pos.y == 0)
					{
						result.Item1 = true;
					}
					if (tileInRoom.pos.x == roomDims.x - 1)
					{
						result.Item4 = true;
					}
					if (tileInRoom.pos.y == roomDims.y - 1)
					{
						result.Item2 = true;
					}
				}
			}
			return result;
		}

		public void RollTilesAndEnemyOption(int pParentHash)
		{
			for (int i = 0; i < this.baseTiles.Count; i++)
			{
				// Each tile gets its own hash derived from the parent hash and its index times 23,
				// so one parent hash always produces the same tile choices.
				this.baseTiles[i].RollTile(Util.Hash(pParentHash + i * 23));
			}
			// The distinct spawn options are sorted so the modulo pick below does not depend on
			// the order of enemiesToSpawn. For options {0,2,5} and pParentHash 7, 7 % 3 = 1
			// selects option 2. With no enemies, rolledSpawnOption keeps its previous value.
			IOrderedEnumerable<int> source = from x in (from x in this.enemiesToSpawn
			select x.Item1.spawnOption).Distinct<int>()
			orderby x
			select x;
			if (source.Any<int>())
			{
				this.rolledSpawnOption = source.ElementAt(pParentHash % source.Count<int>());
			}
		}

		/// <summary>
		/// Adds extra spawn points on free ground tiles for the rolled spawn option. Boss, start,
		/// shop and sealed rooms are skipped, as are rooms with preventAdditionalEnemySpawns set.
		/// Each extra point may spawn any enemy type from the existing spawns of that option.
		/// </summary>
		public void AddAdditionalEnemySpawns(WorldGeneratorEvolved lWorldGenerator)
		{
			string type = this.type;
			if (type == "boss" || type == "start" || type == "shop" || type == "sealed")
			{
				return;
			}
			if (this.preventAdditionalEnemySpawns)
			{
				return;
			}
			float lMinDistFromOtherSpawnPosition = 2.5f;
			IEnumerable<ValueTuple<RoomCreator.RoomFile.EnemiesInRoom, RoomCreator.RoomFile.ExtraObjectsInRoom>> source = from x in this.enemiesToSpawn
			where x.Item1.spawnOption == this.rolledSpawnOption
			select x;
			List<string> lPossibleEnemies = new List<string>();
			int lSpawnCount = source.Count<ValueTuple<RoomCreator.RoomFile.EnemiesInRoom, RoomCreator.RoomFile.ExtraObjectsInRoom>>();
			using (IEnumerator<ValueTuple<RoomCreator.RoomFile.EnemiesInRoom, RoomCreator.RoomFile.ExtraObjectsInRoom>> enumerator = source.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					ValueTuple<RoomCreator.RoomFile.EnemiesInRoom, RoomCreator.RoomFile.ExtraObjectsInRoom> valueTuple = enumerator.Current;
					foreach (string item in valueTuple.Item1.possibleEnemies)
					{
						if (!lPossibleEnemies.Contains(item))
						{
							lPossibleEnemies.Add(item);
						}
					}
				}
			}
			float lExtraSpawnBudget = 0f;
			if (this.GI.IsMultiPlayer() && this.GI.currentWorldGenerator.worldGeneratorFloor != DUNGEON_FLOOR.ARENA)
			{
				// Applies outside the arena in multiplayer. For example, 3 players, 4 existing
				// spawns and a multiplier of 0.5 give 3*(4*0.5)+0.25 = 6.25. The duplicate-enemy
				// term below is added in every mode.
				lExtraSpawnBudget = (float)this.GI.GetAllPlayers().Count * ((float)lSpawnCount * lWorldGenerator.generationDetails.additionalMultiplayerEnemiesMultiplier) + 0.25f;
			}
			lExtraSpawnBudget += (float)lSpawnCount * this.GI.playerLiving.duplicateEnemyMultiplier;
			List<RoomCreator.RoomFile.TileInRoom> lShuffledTiles = new List<RoomCreator.RoomFile.TileInRoom>(this.baseTiles);
			// Seeding with the chain hash makes the tile order, and so the chosen extra positions,
			// the same for the same seed and room chain.
			lShuffledTiles.Shuffle(new System.Random(this.GetConsistentHashCode()));
			foreach (RoomCreator.RoomFile.TileInRoom tileInRoom in lShuffledTiles)
			{
				// Each accepted tile costs 1. A budget of 6.25 allows six placements and leaves
				// 0.25, and the next check decides through Util.IsValid whether that fraction ends
				// the method.
				if (lExtraSpawnBudget <= 0f)
				{
					break;
				}
				if (lExtraSpawnBudget < 1f && !Util.IsValid(lExtraSpawnBudget))
				{
					return;
				}
				string[] source2 = new string[]
				{
					"pit",
					"pit_mud",
					"pit_water",
					"pit_water_bridge",
					"pit_water_corner",
					"pit_corner_thick",
					"pit_edge_thick",
					"pit_smart"
				};
				// Eligible tiles are "ground" tiles that are not inset below -0.1, not one of the
				// listed pit grounds and not "step".
				if (tileInRoom.tileId == "ground" && !(tileInRoom.wallInset < -0.1f) && !source2.Contains(tileInRoom.ground) && tileInRoom.ground != "step")
				{
					// Room-local position of the tile in world units: cell times 4 on x and z,
					// with the tile's ground height as y.
					Vector3 lTilePos = new Vector3((float)tileInRoom.pos.x * 4f, tileInRoom.GetGroundOffset(), (float)tileInRoom.pos.y * 4f);
					// Must be at least 2.5 units from every entry in enemiesToSpawn. Extras added
					// earlier in this loop are in that list, so extras also keep their distance
					// from each other.
					if (!(from x in this.enemiesToSpawn
					where Vector3.Distance(x.Item2.pos, lTilePos) < lMinDistFromOtherSpawnPosition
					select x).Any<ValueTuple<RoomCreator.RoomFile.EnemiesInRoom, RoomCreator.RoomFile.ExtraObjectsInRoom>>())
					{
						RoomCreator.RoomFile.EnemiesInRoom lExtraEnemies = new RoomCreator.RoomFile.EnemiesInRoom();
						lExtraEnemies.possibleEnemies = lPossibleEnemies;
						lExtraEnemies.spawnOption = this.rolledSpawnOption;
						RoomCreator.RoomFile.ExtraObjectsInRoom lExtraSpawnPoint = new RoomCreator.RoomFile.ExtraObjectsInRoom();
						lExtraSpawnPoint.pos = lTilePos;
						lExtraSpawnPoint.identifier = "enemy_spawn_mp_extra";
						// The budget is spent before the teleporter test. A tile within 3 units of
						// a teleporter therefore uses up budget without adding a spawn.
						lExtraSpawnBudget -= 1f;
						if (!(from x in this.baseExtraObjects
						where x.identifier == "teleporter"
						select x).Any((RoomCreator.RoomFile.ExtraObjectsInRoom x) => Vector3.Distance(x.pos, lTilePos) < 3f))
						{
							this.enemiesToSpawn.Add(new ValueTuple<RoomCreator.RoomFile.EnemiesInRoom, RoomCreator.RoomFile.ExtraObjectsInRoom>(lExtraEnemies, lExtraSpawnPoint));
						}
					}
				}
			}
		}

		/// <summary>
		/// Each step turns the room by 90 degrees, with dims re-read per step because width and
		/// height swap. A tile at (x,y) moves to (H-1-y, x). In a 3x2 room, (2,0) becomes (1,2),
		/// inside the new 2x3 bounds. Extra objects get the same mapping in world units. Only base
		/// tiles and base objects move; groups are untouched. An amount of 0 or less does nothing.
		/// </summary>
		public void RotateRoom(int amount = 1)
		{
			for (int i = 0; i < amount; i++)
			{
				Vector2Int roomDims = this.GetRoomDims();
				List<RoomCreator.RoomFile.TileInRoom> tiles = new List<RoomCreator.RoomFile.TileInRoom>();
				tiles.AddRange(this.baseTiles);
				foreach (RoomCreator.RoomFile.TileInRoom tileInRoom in tiles)
				{
					int oldX = tileInRoom.pos.x;
					tileInRoom.pos.x = tileInRoom.pos.y;
					tileInRoom.pos.y = oldX;
					tileInRoom.pos.x = roomDims.y - 1 - tileInRoom.pos.x;
					// Tiles turn by -90 while the room's rotation field grows by +90, so the two
					// use opposite signs.
					tileInRoom.rot -= 90;
				}
				List<RoomCreator.RoomFile.ExtraObjectsInRoom> extraObjects = new List<RoomCreator.RoomFile.ExtraObjectsInRoom>();
				extraObjects.AddRange(this.baseExtraObjects);
				foreach (RoomCreator.RoomFile.ExtraObjectsInRoom extraObjectsInRoom in extraObjects)
				{
					float oldPosX = extraObjectsInRoom.pos.x;
					extraObjectsInRoom.pos.x = extraObjectsInRoom.pos.z;
					extraObjectsInRoom.pos.z = oldPosX;
					extraObjectsInRoom.pos.x = (float)(roomDims.y - 1) * 4f - extraObjectsInRoom.pos.x;
					extraObjectsInRoom.rot.y = extraObjectsInRoom.rot.y - 90f;
				}
				this.rotation = (this.rotation + 90) % 360;
			}
		}

		/// <summary>
		/// Returns one more than the largest x and y, which assumes the origin is at (0,0). Tiles
		/// up to (4,2) give (5,3), an empty list gives (1,1), and negative positions never reduce
		/// the result.
		/// </summary>
		public Vector2Int GetRoomDims()
		{
			Vector2Int zero = Vector2Int.zero;
			foreach (RoomCreator.RoomFile.TileInRoom tileInRoom in this.baseTiles)
			{
				zero.x = Mathf.Max(zero.x, tileInRoom.pos.x);
				zero.y = Mathf.Max(zero.y, tileInRoom.pos.y);
			}
			zero.x++;
			zero.y++;
			return zero;
		}

		/// <summary>
		/// Linear search by grid position. If no tile matches, a new empty tile is created and
		/// stored, so this lookup can grow the data. With ModdingHandlerRooms.currentGroupId at 0
		/// the tile goes into this room's baseTiles. Otherwise it goes into group (currentGroupId -
		/// 1) of the handler's loaded room file, which need not be this instance.
		/// </summary>
		public RoomCreator.RoomFile.TileInRoom GetTileAt(int x, int y)
		{
			IEnumerator<RoomCreator.RoomFile.TileInRoom> enumerator = (from _x in this.baseTiles
			where _x.pos.x == x && _x.pos.y == y
			select _x).GetEnumerator();
			if (enumerator.MoveNext())
			{
				return enumerator.Current;
			}
			RoomCreator.RoomFile.TileInRoom tileInRoom = new RoomCreator.RoomFile.TileInRoom();
			tileInRoom.pos = new Vector2Int(x, y);
			tileInRoom.possibleTiles = new List<string>
			{
				"empty"
			};
			tileInRoom.tileId = "empty";
			int currentGroupId = ModdingHandlerRooms.INSTANCE.currentGroupId;
			if (currentGroupId == 0)
			{
				this.baseTiles.Add(tileInRoom);
			}
			else
			{
				ModdingHandlerRooms.INSTANCE._loadedRoomFile.groups[currentGroupId - 1].groupTiles.Add(tileInRoom);
			}
			return tileInRoom;
		}

		/// <summary>
		/// Grid position times 4 on x and z, with GetRoomYBase as the height.
		/// </summary>
		public Vector3 GetWorldPosBase()
		{
			return new Vector3((float)this.globalPos.x * 4f, this.GetRoomYBase(), (float)this.globalPos.y * 4f);
		}

		public void Initialize(int pParentHash = 0, int forceGroup = 0)
		{
			// Same parsing as the base-object loop below, reused for group and subgroup objects.
			void TryLoadEnemy(RoomCreator.RoomFile.ExtraObjectsInRoom pExtra)
			{
				string extraData = pExtra.customData;
				if (extraData != null && extraData.Length > 0 && pExtra.identifier.Contains("enemy_spawn"))
				{
					try
					{
						RoomCreator.RoomFile.EnemiesInRoom loadedEnemies = JsonUtility.FromJson<RoomCreator.RoomFile.EnemiesInRoom>(pExtra.customData);
						if (loadedEnemies != null)
						{
							this.enemiesToSpawn.Add(new ValueTuple<RoomCreator.RoomFile.EnemiesInRoom, RoomCreator.RoomFile.ExtraObjectsInRoom>(loadedEnemies, pExtra));
						}
					}
					catch
					{
						ADVRLogger.LogError("Could not load custom data into enemy", null);
					}
				}
			}

			// Resetting the list means base-object spawns are parsed again on each call instead of
			// piling up.
			this.enemiesToSpawn = new List<ValueTuple<RoomCreator.RoomFile.EnemiesInRoom, RoomCreator.RoomFile.ExtraObjectsInRoom>>();
			// Base objects are parsed before group objects are appended below, so no object is
			// parsed twice in one call.
			foreach (RoomCreator.RoomFile.ExtraObjectsInRoom extraObjectsInRoom in this.baseExtraObjects)
			{
				string customData = extraObjectsInRoom.customData;
				if (customData != null && customData.Length > 0 && extraObjectsInRoom.identifier.Contains("enemy_spawn"))
				{
					try
					{
						RoomCreator.RoomFile.EnemiesInRoom enemiesInRoom = JsonUtility.FromJson(extraObjectsInRoom.customData, typeof(RoomCreator.RoomFile.EnemiesInRoom)) as RoomCreator.RoomFile.EnemiesInRoom;
						if (enemiesInRoom != null)
						{
							this.enemiesToSpawn.Add(new ValueTuple<RoomCreator.RoomFile.EnemiesInRoom, RoomCreator.RoomFile.ExtraObjectsInRoom>(enemiesInRoom, extraObjectsInRoom));
						}
					}
					catch
					{
						ADVRLogger.LogError("Could not load custom data into enemy", null);
					}
				}
			}
			// Rooms without groups keep their base tiles and objects unchanged.
			if (this.groups.Count != 0)
			{
				// Group numbers are 1-based. With 3 groups and a hash of 10, 10 % 3 + 1 = 2, which
				// selects groups[1]. A nonzero forceGroup is also 1-based and replaces the roll.
				int groupNumber = pParentHash % this.groups.Count + 1;
				if (forceGroup != 0)
				{
					groupNumber = forceGroup;
				}
				this.rolledGroup = groupNumber;
				// The base tiles are discarded and replaced by copies of the chosen group's tiles,
				// then of each rolled subgroup's tiles tagged with their subgroup slot.
				this.baseTiles.Clear();
				for (int i = 0; i < this.groups[groupNumber - 1].groupTiles.Count; i++)
				{
					this.baseTiles.Add(this.groups[groupNumber - 1].groupTiles[i].DeepCopy());
				}
				// RollSubgroups uses TryAdd, so if this group was rolled before, the earlier
				// choices stay in place.
				this.groups[groupNumber - 1].RollSubgroups(pParentHash);
				using (Dictionary<int, int>.Enumerator enumerator2 = this.groups[groupNumber - 1].rolledSubgroups.GetEnumerator())
				{
					while (enumerator2.MoveNext())
					{
						KeyValuePair<int, int> rSub = enumerator2.Current;
						for (int j = 0; j < this.groups[groupNumber - 1].subgroups[rSub.Key].list[rSub.Value].subgroupTiles.Count; j++)
						{
							RoomCreator.RoomFile.TileInRoom item = this.groups[groupNumber - 1].subgroups[rSub.Key].list[rSub.Value].subgroupTiles[j].DeepCopy();
							item.belongsToSubgroup = rSub.Key;
							this.baseTiles.Add(item);
						}
					}
				}
				foreach (RoomCreator.RoomFile.ExtraObjectsInRoom extraObjectsInRoom2 in this.groups[groupNumber - 1].groupExtraObjects)
				{
					// Group objects are added by reference and tagged with the group number on the
					// shared object. Subgroup objects below are added without changing groupID.
					extraObjectsInRoom2.groupID = groupNumber;
					this.baseExtraObjects.Add(extraObjectsInRoom2);
				}
				foreach (KeyValuePair<int, int> keyValuePair in this.groups[groupNumber - 1].rolledSubgroups)
				{
					foreach (RoomCreator.RoomFile.ExtraObjectsInRoom subgroupExtraObject in this.groups[groupNumber - 1].subgroups[keyValuePair.Key].list[keyValuePair.Value].subgroupExtraObjects)
					{
						this.baseExtraObjects.Add(subgroupExtraObject);
					}
				}
				foreach (RoomCreator.RoomFile.ExtraObjectsInRoom extraObjectsInRoom3 in this.groups[groupNumber - 1].groupExtraObjects)
				{
					TryLoadEnemy(extraObjectsInRoom3);
				}
				foreach (KeyValuePair<int, int> keyValuePair2 in this.groups[groupNumber - 1].rolledSubgroups)
				{
					foreach (RoomCreator.RoomFile.ExtraObjectsInRoom pExtra in this.groups[groupNumber - 1].subgroups[keyValuePair2.Key].list[keyValuePair2.Value].subgroupExtraObjects)
					{
						TryLoadEnemy(pExtra);
					}
				}
			}
		}

		/// <summary>
		/// Removes tiles whose only possibility is "empty", from the base tiles and from every
		/// group. Iterating backwards keeps RemoveAt from skipping the next element. Subgroup tiles
		/// are not touched.
		/// </summary>
		public void ClearEmptyTiles()
		{
			for (int i = this.baseTiles.Count - 1; i >= 0; i--)
			{
				if (this.baseTiles[i].possibleTiles.Count == 1 && this.baseTiles[i].possibleTiles.Contains("empty"))
				{
					this.baseTiles.RemoveAt(i);
				}
			}
			foreach (RoomCreator.RoomFile.Group group in this.groups)
			{
				for (int j = group.groupTiles.Count - 1; j >= 0; j--)
				{
					if (group.groupTiles[j].possibleTiles.Count == 1 && group.groupTiles[j].possibleTiles.Contains("empty"))
					{
						group.groupTiles.RemoveAt(j);
					}
				}
			}
		}

		/// <summary>
		/// Depth-first list that starts with this room. It contains every successor reachable
		/// without passing a "secret" room or one marked dontCheckOnGeneration, and such rooms drop
		/// out together with their subtrees.
		/// </summary>
		public List<RoomCreator.RoomFile> GetAllSuccessors()
		{
			List<RoomCreator.RoomFile> roomList = new List<RoomCreator.RoomFile>
			{
				this
			};
			return this.NextSuccessors(this, ref roomList);
		}

		private List<RoomCreator.RoomFile> NextSuccessors(RoomCreator.RoomFile room, ref List<RoomCreator.RoomFile> roomList)
		{
			if (room.successors != null)
			{
				foreach (RoomCreator.RoomFile roomFile in room.successors)
				{
					if (roomFile.type != "secret" && !roomFile.dontCheckOnGeneration)
					{
						roomList.Add(roomFile);
						this.NextSuccessors(roomFile, ref roomList);
					}
				}
			}
			return roomList;
		}

		/// <summary>
		/// Shifts the room so the smallest x and y among non-empty tiles become 0, moves objects by
		/// the same offset times 4, and then drops tiles with no possibilities or only "empty". For
		/// example, a minimum of (2,1) moves tile (2,1) to (0,0) and an object at x=10, z=6 to x=2,
		/// z=2. If baseTiles is empty the offset is (0,0).
		/// </summary>
		public void FixOriginAndRotation()
		{
			Vector2Int v = new Vector2Int(int.MaxValue, int.MaxValue);
			foreach (RoomCreator.RoomFile.TileInRoom tileInRoom in this.baseTiles)
			{
				if (tileInRoom.possibleTiles.Count != 1 || !tileInRoom.possibleTiles.Contains("empty"))
				{
					v.x = Mathf.Min(tileInRoom.pos.x, v.x);
					v.y = Mathf.Min(tileInRoom.pos.y, v.y);
				}
			}
			if (this.baseTiles.Count == 0)
			{
				v.x = (v.y = 0);
			}
			foreach (RoomCreator.RoomFile.TileInRoom tileInRoom2 in this.baseTiles)
			{
				tileInRoom2.pos.x -= v.x;
				tileInRoom2.pos.y -= v.y;
			}
			foreach (RoomCreator.RoomFile.ExtraObjectsInRoom extraObjectsInRoom in this.baseExtraObjects)
			{
				extraObjectsInRoom.pos.x -= (float)v.x * 4f;
				extraObjectsInRoom.pos.z -= (float)v.y * 4f;
			}
			for (int i = this.baseTiles.Count - 1; i >= 0; i--)
			{
				if (this.baseTiles[i].possibleTiles.Count == 0)
				{
					this.baseTiles.RemoveAt(i);
				}
				else if (this.baseTiles[i].possibleTiles.Count == 1 && this.baseTiles[i].possibleTiles[0] == "empty")
				{
					this.baseTiles.RemoveAt(i);
				}
			}
		}

		/// <summary>
		/// Counts an object built for this room (e.g. a ceiling wall at its filler tile) in the
		/// given cluster of the generator that holds the room.
		/// </summary>
		public void AssignWorldObject(GameObject obj, int clusterId)
		{
			WorldGeneratorEvolved generator = WorldGeneratorEvolved.GetGeneratorAtRealPos(this.GetWorldPosBase());
			// Without a generator at the room's base world position, the object is left
			// unassigned.
			if (generator != null)
			{
				generator.AddClusterParentTo(obj, clusterId);
			}
		}

		/// <summary>
		/// Compares grid positions only; type and content are ignored.
		/// </summary>
		public bool AtSamePosition(RoomCreator.RoomFile other)
		{
			return this.globalPos == other.globalPos;
		}

		public const string INVARIANT_ROOM = "INVARIANT";

		/// <summary>
		/// Set by ReadAllRoomFilesFromDisk after loading; not part of the saved JSON.
		/// </summary>
		[NonSerialized]
		public string fileName = "";

		public string type = "corridor";

		public string variant = "normal";

		public string theme = "overgrown";

		public string unlockReq = "";

		public float probability = 1f;

		public bool allowDuplicates = true;

		public string[] roomFlags = Array.Empty<string>();

		public RoomCreator.RoomFile.OverrideVegetateInfo[] overrideVegetationInfos = Array.Empty<RoomCreator.RoomFile.OverrideVegetateInfo>();

		public RoomCreator.RoomFile.OverrideWallInfo[] overrideWallInfos = Array.Empty<RoomCreator.RoomFile.OverrideWallInfo>();

		public RoomCreator.RoomFile.OverrideCeilInfo[] overrideCeilingInfo = Array.Empty<RoomCreator.RoomFile.OverrideCeilInfo>();

		/// <summary>
		/// Has no initializer, so it stays null until SetupRoomFile or deserialization fills it.
		/// </summary>
		public List<RoomCreator.RoomFile.TileInRoom> baseTiles;

		public List<RoomCreator.RoomFile.ExtraObjectsInRoom> baseExtraObjects = new List<RoomCreator.RoomFile.ExtraObjectsInRoom>();

		public List<RoomCreator.RoomFile.Group> groups = new List<RoomCreator.RoomFile.Group>();

		public string customData;

		public bool preventAdditionalEnemySpawns;

		public bool preventRotations;

		/// <summary>
		/// Filled by Initialize from enemy_spawn objects and extended by AddAdditionalEnemySpawns.
		/// Each entry pairs the enemy options with the object that marks the spawn position.
		/// </summary>
		[NonSerialized]
		public List<ValueTuple<RoomCreator.RoomFile.EnemiesInRoom, RoomCreator.RoomFile.ExtraObjectsInRoom>> enemiesToSpawn = new List<ValueTuple<RoomCreator.RoomFile.EnemiesInRoom, RoomCreator.RoomFile.ExtraObjectsInRoom>>();

		/// <summary>
		/// Degrees in 90-degree steps, kept in the range 0 to 270 by RotateRoom.
		/// </summary>
		[NonSerialized]
		public int rotation = 0;

		[NonSerialized]
		public Vector2Int globalPos;

		[NonSerialized]
		public RoomCreator.RoomFile predecessor;

		[NonSerialized]
		public List<RoomCreator.RoomFile> successors;

		[NonSerialized]
		public int deepness;

		[NonSerialized]
		public int clusterID;

		[NonSerialized]
		public bool dontCheckOnGeneration;

		[NonSerialized]
		public float currentDifficulty;

		[NonSerialized]
		public bool visited;

		[NonSerialized]
		public int rolledGroup;

		/// <summary>
		/// Set by RollTilesAndEnemyOption and used to filter spawns in AddAdditionalEnemySpawns.
		/// </summary>
		[NonSerialized]
		public int rolledSpawnOption;

		[NonSerialized]
		public int sizeBudget;

		/// <summary>
		/// Cache for GetAmountOfDoors; 0 means not yet computed.
		/// </summary>
		private int _amountDoors;

		[Serializable]
		public class TileInRoom
		{
			public override string ToString()
			{
				return string.Format("ID: {0}, pos: {1}, door: {2}, doorType: {3}, ground: {4}, ceiling {5}, wall {6}, customRule {7}", new object[]
				{
					this.tileId,
					this.pos,
					this.isDoor,
					this.doorType,
					this.ground,
					this.ceiling,
					this.wall,
					this.customRule
				});
			}

			/// <summary>
			/// Caches whether the ground type is solid as -1 (unknown), 0 or 1. Once filled, the
			/// cache is not cleared if ground changes later, and DeepCopy copies it along.
			/// </summary>
			public bool IsGroundSolid()
			{
				if (this._cachedIsGroundSolid == -1)
				{
					this._cachedIsGroundSolid = (GameHandler.INSTANCE.currentWorldGenerator.generationDetails.GetGround(this.ground).isSolid ? 1 : 0);
				}
				return this._cachedIsGroundSolid == 1;
			}

			/// <summary>
			/// Uses the tile's own globalPos, not the room's, times 4, with ground height as y.
			/// </summary>
			public Vector3 GetWorldPos()
			{
				return new Vector3((float)(this.globalPos.x * 4), this.GetGroundOffset(), (float)(this.globalPos.y * 4));
			}

			/// <summary>
			/// MemberwiseClone and then fresh copies of possibleTiles and extraFlags.
			/// overridesSubgroups, corridorWallObj and correspondingRoom stay shared with the
			/// source tile.
			/// </summary>
			public RoomCreator.RoomFile.TileInRoom DeepCopy()
			{
				RoomCreator.RoomFile.TileInRoom tileInRoom = (RoomCreator.RoomFile.TileInRoom)base.MemberwiseClone();
				tileInRoom.possibleTiles = new List<string>();
				foreach (string item in this.possibleTiles)
				{
					tileInRoom.possibleTiles.Add(item);
				}
				if (this.extraFlags != null)
				{
					tileInRoom.extraFlags = new string[this.extraFlags.Length];
					for (int i = 0; i < tileInRoom.extraFlags.Length; i++)
					{
						tileInRoom.extraFlags[i] = this.extraFlags[i];
					}
				}
				return tileInRoom;
			}

			public float GetGroundOffset()
			{
				return this.groundOffset + this.yOffset;
			}

			public float GetCeilOffset()
			{
				return this.ceilOffset + this.yOffset;
			}

			/// <summary>
			/// Picks possibleTiles[pHash % count]. An empty list leaves tileId unchanged.
			/// </summary>
			public void RollTile(int pHash)
			{
				if (this.possibleTiles.Count > 0)
				{
					this.tileId = this.possibleTiles[pHash % this.possibleTiles.Count];
				}
			}

			public List<string> possibleTiles = new List<string>
			{
				"empty"
			};

			/// <summary>
			/// Not saved, so loaded tiles start as "empty" until RollTile picks from possibleTiles.
			/// </summary>
			[NonSerialized]
			public string tileId = "empty";

			public Vector2Int pos;

			public int rot;

			public string[] extraFlags;

			public bool isDoor = false;

			public float ceilOffset = 3f;

			public float wallInset = 0f;

			public bool canSpawnSecret = true;

			public string doorType = "default";

			public string ground = "stone";

			public string ceiling = "stone";

			public string wall = "default";

			public string customRule = "none";

			[NonSerialized]
			public GameObject corridorWallObj;

			[NonSerialized]
			public int deepness;

			[NonSerialized]
			public int generationStep = -1;

			[NonSerialized]
			public bool isFillerTile;

			[NonSerialized]
			public bool isBranch;

			[NonSerialized]
			public bool visited = false;

			[NonSerialized]
			public int belongsToSubgroup = -1;

			[NonSerialized]
			public List<int> overridesSubgroups = new List<int>();

			[NonSerialized]
			public RoomCreator.RoomFile correspondingRoom;

			[NonSerialized]
			public Vector2Int globalPos;

			public float yOffset;

			public float groundOffset = 0f;

			private int _cachedIsGroundSolid = -1;
		}

		[Serializable]
		public partial class ExtraObjectsInRoom
		{
			public RoomCreator.RoomFile.ExtraObjectsInRoom ShallowCopy()
			{
				return (RoomCreator.RoomFile.ExtraObjectsInRoom)base.MemberwiseClone();
			}

			/// <summary>
			/// Compares every field except restrictToFloor. Unity's Vector3 == treats values within
			/// a tiny tolerance as equal.
			/// </summary>
			public bool Equals(RoomCreator.RoomFile.ExtraObjectsInRoom _e)
			{
				return _e.identifier == this.identifier && this.pos == _e.pos && this.rot == _e.rot && !(_e.customData != this.customData) && _e.groupID == this.groupID && _e.subgroupID == this.subgroupID && _e.subgroupIDIndex == this.subgroupIDIndex;
			}

			/// <summary>
			/// The fields are joined with ", " except a doubled ", , " before subgroupID and a ':'
			/// before subgroupIDIndex.
			/// </summary>
			public override string ToString()
			{
				string[] parts = new string[15];
				parts[0] = this.identifier;
				parts[1] = ", ";
				Vector3 vector = this.pos;
				parts[2] = vector.ToString();
				parts[3] = ", ";
				vector = this.rot;
				parts[4] = vector.ToString();
				parts[5] = ", ";
				parts[6] = this.groupID.ToString();
				parts[7] = ", , ";
				parts[8] = this.subgroupID.ToString();
				parts[9] = ":";
				parts[10] = this.subgroupIDIndex.ToString();
				parts[11] = ", ";
				parts[12] = this.restrictToFloor.ToString();
				parts[13] = ", ";
				parts[14] = this.customData;
				return string.Concat(parts);
			}

			public string identifier;

			public Vector3 pos;

			public Vector3 rot;

			public string customData;

			public int groupID;

			public DUNGEON_FLOOR restrictToFloor = DUNGEON_FLOOR.NONE;

			public int subgroupID = -1;

			public int subgroupIDIndex = -1;
		}

		[Serializable]
		public class EnemiesInRoom
		{
			/// <summary>
			/// Also copies possibleEnemies into a new list, so edits to the copy's list do not
			/// reach the original.
			/// </summary>
			public RoomCreator.RoomFile.EnemiesInRoom ShallowCopy()
			{
				RoomCreator.RoomFile.EnemiesInRoom enemiesInRoom = (RoomCreator.RoomFile.EnemiesInRoom)base.MemberwiseClone();
				enemiesInRoom.possibleEnemies = (from x in this.possibleEnemies
				select x).ToList<string>();
				return enemiesInRoom;
			}

			public List<string> possibleEnemies = new List<string>();

			public int spawnOption;
		}

		[Serializable]
		public class Group
		{
			public Group()
			{
			}

			/// <summary>
			/// Advances the hash once per subgroup slot, including empty slots, and stores hash %
			/// options for each slot that has options. A slot's roll therefore depends on its
			/// index, not on how many earlier slots were empty. Existing entries are kept.
			/// </summary>
			public void RollSubgroups(int pHash)
			{
				int hash = pHash;
				for (int i = 0; i < this.subgroups.Count; i++)
				{
					hash = Util.Hash(hash);
					if (this.subgroups[i].list.Count > 0)
					{
						this.rolledSubgroups.TryAdd(i, hash % this.subgroups[i].list.Count);
					}
				}
			}

			public Group(List<RoomCreator.RoomFile.TileInRoom> baseTiles)
			{
				foreach (RoomCreator.RoomFile.TileInRoom tileInRoom in baseTiles)
				{
					this.groupTiles.Add(tileInRoom.DeepCopy());
				}
			}

			/// <summary>
			/// Pads subgroups with empty slots up to index pId, then appends a deep copy of the
			/// tiles as a new option there. pId 2 on an empty list adds three slots and fills slot
			/// 2.
			/// </summary>
			public void AddSubgroup(List<RoomCreator.RoomFile.TileInRoom> pTiles, int pId)
			{
				while (this.subgroups.Count <= pId)
				{
					this.subgroups.Add(new RoomCreator.RoomFile.Group.InnerList<RoomCreator.RoomFile.Subgroup>());
				}
				ADVRLogger.Log(pId.ToString() + " " + this.subgroups.Count.ToString(), null);
				this.subgroups[pId].list.Add(new RoomCreator.RoomFile.Subgroup(pTiles));
			}

			public List<RoomCreator.RoomFile.TileInRoom> groupTiles = new List<RoomCreator.RoomFile.TileInRoom>();

			public List<RoomCreator.RoomFile.ExtraObjectsInRoom> groupExtraObjects = new List<RoomCreator.RoomFile.ExtraObjectsInRoom>();

			public List<RoomCreator.RoomFile.Group.InnerList<RoomCreator.RoomFile.Subgroup>> subgroups = new List<RoomCreator.RoomFile.Group.InnerList<RoomCreator.RoomFile.Subgroup>>();

			/// <summary>
			/// JsonUtility does not serialize Dictionary fields, so rolled choices are not saved
			/// and exist only at runtime.
			/// </summary>
			public Dictionary<int, int> rolledSubgroups = new Dictionary<int, int>();

			/// <summary>
			/// Wrapper class, because JsonUtility cannot serialize a list nested directly inside
			/// another list.
			/// </summary>
			[Serializable]
			public class InnerList<T>
			{
				public List<T> list = new List<T>();
			}
		}

		[Serializable]
		public class Subgroup
		{
			public Subgroup()
			{
			}

			/// <summary>
			/// Deep-copies the given tiles, so later edits to the source list do not affect this
			/// subgroup.
			/// </summary>
			public Subgroup(List<RoomCreator.RoomFile.TileInRoom> pTilesToCopy)
			{
				foreach (RoomCreator.RoomFile.TileInRoom tileInRoom in pTilesToCopy)
				{
					this.subgroupTiles.Add(tileInRoom.DeepCopy());
				}
			}

			public string description;

			public float probability = 1f;

			public List<RoomCreator.RoomFile.TileInRoom> subgroupTiles = new List<RoomCreator.RoomFile.TileInRoom>();

			public List<RoomCreator.RoomFile.ExtraObjectsInRoom> subgroupExtraObjects = new List<RoomCreator.RoomFile.ExtraObjectsInRoom>();
		}

		[Serializable]
		public partial class OverrideCeilInfo
		{
			public OverrideCeilInfo()
			{
				this.questMultiplier = 1f;
				// 1.75 on x and z keeps placements within a 4-unit cell around its center.
				this.maxDistFromCenter = new Vector3(1.75f, 0f, 1.75f);
				this.decorationObjects = new string[0];
			}

			public string identifier;

			public float amountPer4Tile;

			public float questMultiplier;

			public float randomness;

			public string[] decorationObjects;

			public Vector3 minDistFromCenter;

			public Vector3 maxDistFromCenter;

			public Vector3 extraRot;
		}

		[Serializable]
		public partial class OverrideVegetateInfo
		{
			public OverrideVegetateInfo()
			{
				this.identifier = "";
				this.amountPer4Tile = 1f;
				this.questMultiplier = 1f;
				this.maxDistFromCenter = new Vector3(1.75f, 0f, 1.75f);
				this.minDistFromCenter = new Vector3(0f, 0f, 0f);
				this.vegetationObjects = new string[0];
			}

			public string identifier;

			public float amountPer4Tile;

			public float questMultiplier;

			public float randomness;

			public string[] vegetationObjects;

			public bool checkCollisions = false;

			public Vector3 minDistFromCenter;

			public Vector3 maxDistFromCenter;
		}

		[Serializable]
		public partial class OverrideWallInfo
		{
			/// <summary>
			/// Defaults used when an override is built in code: no decorations, and a height limit
			/// of 100 so only minAllowedWallHeight restricts placement.
			/// </summary>
			public OverrideWallInfo()
			{
				this.possibleDecos = new string[0];
				this.maxAllowedWallHeight = 100f;
				this.maxDistancesFromMiddle = Vector3.zero;
				this.offset = Vector3.zero;
			}

			public string identifier;

			public string[] possibleDecos;

			public float minAllowedWallHeight;

			public float maxAllowedWallHeight;

			public float amountPerWall;

			public float randomness;

			public float extraYRotation;

			public bool canBeOverNothingness;

			public bool canOnlyBeOverNothingness;

			public bool checkCollisions = false;

			public Vector3 maxDistancesFromMiddle;

			public Vector3 offset;
		}

		/// <summary>
		/// Order NORTH, EAST, SOUTH, WEST. This differs from the (north, south, west, east) tuple
		/// returned by GetDoorDirections.
		/// </summary>
		public enum DOORDIRECTION
		{
			NORTH,
			EAST,
			SOUTH,
			WEST
		}
	}
}
