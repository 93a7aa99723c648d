#define ADVR_LOGGING_DEBUG
#define ADVR_LOGGING_ERROR
#define ADVR_LOGGING_WARNING

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Fusion;
using static RoomCreator;
using UnityEngine;
using UnityEngine.SceneManagement;
using Random = UnityEngine.Random;
using static RoomCreator.RoomFile;
using static RoomMapping.RoomMappingEntry;

public partial class WorldGeneratorEvolved : MonoBehaviour {
#if OTHER_VERSION_GENERATION // another version's repeat of WorldGenerationRoutine (named arguments, roomType, player_pos markers): not built
	/// <summary>
	/// Generates one floor from the seed, then runs the post-generation flow: player placement, the
	/// title or tutorial, and the autosave. Placement decisions come from hashes of the seed and
	/// room hashes rather than UnityEngine.Random, so the same seed gives the same layout on every
	/// client.
	/// </summary>
	public IEnumerator StartWorldGenerationRoutine(int forceSeed = 0, Vector3 offset = default) {
		InitWorldGenerationRoutine(forceSeed, offset);
		yield return null;

		typesOfPOIsToSpawn.Clear();

		if (CanPointsOfInterestSpawn() && worldGenConfig.poiAmount > 0) {
			var amount = worldGenConfig.poiAmount;
			ADVRLogger.Log("POI", $"Using amount from config: {amount}");

			var prevFloorPOIDist = GI.poiInterpreter.GetPOIDistributionForSeed(seed, amount);
			if (prevFloorPOIDist.TryGetValue(worldGeneratorFloor, out var thisFloorPOIs)) {
				foreach (var poiIndex in thisFloorPOIs) {
					typesOfPOIsToSpawn.Add(poiIndex);
				}
			}

			typesOfPOIsToSpawn = typesOfPOIsToSpawn.Distinct().OrderBy(x => x, StringComparer.Ordinal).ToList();
		}

		if (!FORCE_SPAWN_MODE && !IngameConsole.DID_DEBUG_ROOM_CREATION) {
			ReadRoomsFromDisk();
		}

		if (IngameConsole.DID_DEBUG_ROOM_CREATION) {
			IngameConsole.DID_DEBUG_ROOM_CREATION = false;
		}

		int cSeedRotation = 0;

		if (worldGeneratorFloor != DUNGEON_FLOOR.OVERGROWN_GATEHOUSE) {
			try {
				bool had = false;
				TileInRoom newTileInRoom = new TileInRoom();
				newTileInRoom.possibleTiles.Add(BLOCKED);
				newTileInRoom.tileId = BLOCKED;

				RoomFile newCoreRoomFile = new RoomFile();
				newCoreRoomFile.type = "filler";
				newCoreRoomFile.visited = true;

				// This copies every tile of the previous floor's grid, except the afterboss
				// transition, as one shared blocked filler tile. New rooms then cannot overlap the
				// area the player came from.
				foreach ((Vector2Int pos, var bossRoomTile) in GLOBAL_TILE_GRID) {
					(TileInRoom tile, RoomFile room, WorldGeneratorEvolved obj) = bossRoomTile;

					if (!room.type.Contains("afterboss_transition")) {
						if (!had) {
							had = true;
							newTileInRoom.groundOffset = tile.groundOffset;
							newTileInRoom.yOffset = tile.yOffset;

							newCoreRoomFile.baseTiles = new List<TileInRoom> { newTileInRoom };
							newCoreRoomFile.clusterID = room.clusterID;
							// Deepness 999 keeps the filler far beyond any real deepness checked
							// during generation.
							newCoreRoomFile.deepness = 999;
						}

						_tileGrid.Add(pos, (newTileInRoom, newCoreRoomFile));
					}
				}
			} catch {
				ADVRLogger.LogError("Could not copy boss room of previous world generator! Ignore this warning when entering dungeon via DebugRunSettings");
			}
		}

		var roomFileCategory = GI.playerLiving.newGamePlusLevel > 0 && worldGeneratorFloor == DUNGEON_FLOOR.OVERGROWN_GATEHOUSE
			? "newgameplus"
			: "normal";

		RoomFile startRoom;
		if (GI.debugSettings.SpawnDebugStartRoomEnemy || GI.debugSettings.SpawnDebugStartRoomProps) {
			switch (worldGeneratorFloor) {
				case DUNGEON_FLOOR.OVERGROWN_GATEHOUSE: {
					var lSearchString = GI.debugSettings.SpawnDebugStartRoomEnemy
						? "da_mitenia_start_test_enemy"
						: "da_mitenia_start_test_props";

					var debugRoom = roomFiles.First(it => it.fileName
						.Contains(categorySeparator + lSearchString))
						.DeepCopy();

					debugRoom.Initialize();
					startRoom = debugRoom;
					break;
				}
				default:
					startRoom = GetRandRoomFileOfType("start", roomFileCategory, random: Util.Hash(seed));
					break;
			}
		} else {
			startRoom = GetRandRoomFileOfType("start", roomFileCategory, random: Util.Hash(seed));
		}

		// this is important for world gen, because we don't want to create a dependency on prefab data for the seed
		seedRotation = Mathf.RoundToInt(_yRotationLastFloor / 90f);

		startRoom.RotateRoom(seedRotation);

		startRoom.clusterID = 1;
		startRoom.RollTilesAndEnemyOption(Util.Hash(seed));

		if (GI.playerLiving.newGamePlusLevel == 0 && worldGeneratorFloor == DUNGEON_FLOOR.OVERGROWN_GATEHOUSE) {
			InsertRoomIntoWorld(
				startRoom,
				Mathf.RoundToInt(offset.x),
				Mathf.RoundToInt(offset.z),
				50f - offset.y,
				cSeedRotation);
		} else {
			// The start room is anchored by one of its doors that faces the rotated direction.
			// That door is closed so the room joins to the previous floor's exit.
			var doorsPointingLeft = startRoom.GetDoorsAtDirection((DOORDIRECTION)(seedRotation % 4));

			var cOffset = new Vector2Int(Mathf.RoundToInt(offset.x), Mathf.RoundToInt(offset.z));

			if (doorsPointingLeft.Length > 0) {
				// The room's own hash picks among several matching doors, so every client picks
				// the same one.
				var doorTileIdx = startRoom.GetConsistentHashCode() % doorsPointingLeft.Length;

				var tileBase = doorsPointingLeft[doorTileIdx];
				startRoom.GetTileAt(tileBase.x, tileBase.y).isDoor = false;

				// This shifts the world offset so that the chosen door tile sits on the offset
				// point. Rotations 0 and 3 also subtract the room's extent minus one, along y and
				// x respectively.
				switch (seedRotation) {
					case 0:
						cOffset.x -= tileBase.x;
						cOffset.y -= tileBase.y + startRoom.GetRoomDims().y - 1;
						break;
					case 1:
						cOffset.y -= tileBase.y;
						break;
					case 2:
						cOffset.x -= tileBase.x;
						break;
					case 3:
						cOffset.x -= tileBase.x + startRoom.GetRoomDims().x - 1;
						cOffset.y -= tileBase.y;
						break;
				}
			}

			InsertRoomIntoWorld(
				startRoom,
				cOffset.x,
				cOffset.y,
				50f - offset.y,
				cSeedRotation);
		}

		// The navmesh is built before world objects are generated. The coroutine below waits until
		// object generation allows it to continue.
		navMesh.BuildNavMesh();
		StartCoroutine(GenerateWorldObjects());

		StartCoroutine(UpdateNavmesh());

		while (!_canGenerateWorldObjects)
			yield return null;

		if (worldGeneratorFloor == GI.playerLiving.startFloor) {
			var allExtraObjectsInStartRoom = startRoom.baseExtraObjects.FindAll(it => it.type == "player_pos")
				.OrderBy(it => it.frostburn).ToList();
			// Spawning by slot needs exactly four player_pos markers, sorted by frostburn. Each
			// player takes the slot matching its rank when sorted by PlayerId, so clients never
			// share a slot.
			if (allExtraObjectsInStartRoom.Count == 4) {
				var index = GI.networkHandler.spawnedPlayers
					.Select(it => it.networkRef)
					.OrderBy(it => it.PlayerId)
					.ToList()
					.IndexOf(GI.networkHandler.GetNetworkRunner().LocalPlayer);

				// This assumes the local player is in spawnedPlayers. If it is not, IndexOf
				// returns -1 and the indexer throws.
				var position = allExtraObjectsInStartRoom[index].pos;
				GI.TeleportTo(position + startRoom.GetWorldPosBase() + Vector3.up * 0.05f);
			} else {
				ADVRLogger.LogWarning("Could not find 4 spawn positions... Teleporting to start room...");
				GI.TeleportTo(startRoom.GetWorldPosBase());
				GI.playerLiving.TeleportToNearestSolidTile();
			}
		}

		HashSet<RoomFile> doneConsidering = new HashSet<RoomFile>();

		int clusterID = 1;
		List<int> takenEndClusters = new List<int>();
		bool clusterDidColumn = false;
		bool clusterDidRow = false;

		List<int> roomCreationLog = new List<int>();

		if (DungeonGenerated != null) {
			DungeonGenerated();
		}

		// Each pass rereads all successors of the start room. Clusters added in one pass get
		// extended in the next, until a pass adds nothing.
		while (!clusterDidRow) {
			int generatedClusters = 0;
			List<RoomFile> successors = startRoom.GetAllSuccessors();

			List<RoomFile> outerEndContentRooms = GetClusterEnds(startRoom);

			for (int j = 0; j < successors.Count; j++) {
				RoomFile lConsiderRoom = successors[j];
				if (takenEndClusters.Contains(lConsiderRoom.clusterID) || doneConsidering.Contains(lConsiderRoom) ||
				    lConsiderRoom.dontCheckOnGeneration) {
					continue;
				}

				// Only clusters that reach the configured end deepness get the end room. The
				// farthest rooms from the origin are tried first, and transition and secret rooms
				// are skipped.
				if (lConsiderRoom.deepness == generationDetails.deepnessForEndRoom) {
					RoomFile endRoomFile = null;
					var firstCluster = GetAllRoomsInCluster(lConsiderRoom);
					var validRooms = firstCluster.OrderByDescending(it => it.globalPos.magnitude)
						.ThenBy(it => it.globalPos.x)
						.ThenBy(it => it.globalPos.y) // Sort deterministically
						.ToArray();

					for (int k = 0; k < validRooms.Length; k++) {
						if (validRooms[k].type == "transition" || validRooms[k].type == "secret") {
							continue;
						}

						string category;
						
						if (!GI.IsSinglePlayer()) {
							category = "multiplayer";
						} else {
							category = "normal";
						}
						
						// We don't want options in the last couple floors, they're too hard to control.
						if (worldGeneratorFloor == DUNGEON_FLOOR.THE_CRADLE || worldGeneratorFloor == DUNGEON_FLOOR.ARENA) {
							category = "normal";
						}
						
						endRoomFile = TryPlaceRoomAt(
							validRooms[k],
							generationDetails.endRoomType,
							category,
							validRooms[k].deepness,
							clusterID: validRooms[k].clusterID);

						yield return null;

						if (endRoomFile != null) {
							break;
						}
					}

					// A cluster is recorded as having its end room only if placement succeeded.
					// The repair pass later retries clusters that are not in takenEndClusters.
					if (endRoomFile != null) {
						takenEndClusters.Add(lConsiderRoom.clusterID);
					} else {
						ADVRLogger.LogWarning("COULD NOT PLACE END ROOM, SAD!");
					}

					doneConsidering.Add(lConsiderRoom);

					// On the ARENA floor, two item rooms are force-placed off the end room's
					// predecessor.
					if (worldGeneratorFloor == DUNGEON_FLOOR.ARENA && endRoomFile != null) {
						var itemRoomFile = TryPlaceRoomAt(endRoomFile.predecessor,
							"item", "normal", endRoomFile.deepness, clusterID: endRoomFile.clusterID, forceAnyway: true);
						var itemRoomFileSecondFloor = TryPlaceRoomAt(endRoomFile.predecessor,
							"item", "normal", endRoomFile.deepness, clusterID: endRoomFile.clusterID, forceAnyway: true);

						ADVRLogger.Log("BOSS ROOM", "Placed item room at " + itemRoomFile);
						ADVRLogger.Log("BOSS ROOM", "Placed item room at " + itemRoomFileSecondFloor);
					}
					
					// The loop yields between door refreshes so that they spread across frames.
					for (int d = 0; d < _placedDoorParents.Count; d++) {
						var doorParent = _placedDoorParents[d];
						if (doorParent != null) {
							StartCoroutine(RefreshDoor(doorParent));
							yield return null;
						}
					}
				}

				var isEndRoom = outerEndContentRooms.Contains(lConsiderRoom);
				// Only outward-facing cluster ends below the end deepness are extended with new
				// clusters.
				if (lConsiderRoom.deepness < generationDetails.deepnessForEndRoom && isEndRoom) {
					var lConsistentHash = lConsiderRoom.GetConsistentHashCode();

					foreach (var tryDirection in Enumerable.Range(0, 4).OrderBy(it => it)) {
						var lProbabilityForMoreThanOneTransitionAtEnd = !GI.IsMultiPlayer()
							? generationDetails.probabilityForMoreThanOneTransitionAtEnd
							: 0f;
						
						// The first direction that works always gets a cluster. Any further
						// direction needs a hash roll against a probability, and that probability
						// is zero in multiplayer.
						if (generatedClusters > 0 && !Util.IsValidWithHash(lProbabilityForMoreThanOneTransitionAtEnd,
							    Util.Hash(lConsistentHash + tryDirection)))
							continue;

						var lDirection = (DOORDIRECTION)tryDirection;
						var lVariant = "normal";
						RoomFile endRoomFile;

						// Off the start room, the code places an enemy room in the same cluster
						// and does not open a new cluster.
						if (lConsiderRoom.type == "start") {
							var enemyRooms = generationDetails.roomMappings.First(it => it.roomType == "enemy");
							var templateVariant = enemyRooms.GetWeightedVariation(this, Util.Hash(lConsistentHash + tryDirection));
							var lWallSpaceForTemplate = Util.IsValidWithHash(generationDetails.probabilityOfRoomHavingWallSpace, Util.Hash(lConsistentHash + tryDirection));
							endRoomFile = PlaceRoomAt(
								lConsiderRoom,
								lDirection,
								"enemy",
								templateVariant.id,
								lConsiderRoom.deepness,
								0,
								lWallSpaceForTemplate,
								clusterID,
								true,
								emptyTile: true);
						} else {
							if (generationDetails.CanGenerateTransitions()) {
								// The cluster ID is bumped before placement, so the transition and
								// everything generated behind it belong to the new cluster.
								clusterID++;
								endRoomFile = PlaceRoomAt(
									lConsiderRoom,
									lDirection,
									"transition", lVariant,
									lConsiderRoom.deepness + 1,
									0,
									false,
									clusterID);

								yield return null;
							} else {
								var lWallSpaceForCorridor = Util.IsValidWithHash(generationDetails.probabilityOfRoomHavingWallSpace, Util.Hash(lConsistentHash + tryDirection));
								endRoomFile = PlaceRoomAt(
									lConsiderRoom,
									lDirection,
									"corridor", lVariant,
									lConsiderRoom.deepness + 1,
									0,
									lWallSpaceForCorridor,
									clusterID, emptyTile: true);
							}
						}

						yield return null;

						if (endRoomFile == null)
							continue;

						var clusterRooms = GenerateCluster(clusterID, endRoomFile, endRoomFile.deepness, generationDetails.GetSpecialRoomsForDeepness(endRoomFile.deepness));

						yield return null;

						// A cluster that failed to grow past one room is rolled back. The
						// connector and its direct successors are removed from both the local and
						// global grids, but the connector itself is kept when it is not a
						// transition.
						if (clusterRooms.Count <= 1 && generationDetails.roomClusterSize > 2) {
							foreach (var (pos, (_, room)) in _tileGrid.ToArray()) {
								if (room == null || (room == endRoomFile && room.type != "transition"))
									continue;

								if (room == endRoomFile || (endRoomFile.successors != null && endRoomFile.successors.Contains(room))) {
									_tileGrid.Remove(pos);
									GLOBAL_TILE_GRID.Remove(pos);
								}
							}

							continue;
						}

						if (lConsiderRoom.type != "start") {
							clusterDidColumn = true;
							generatedClusters++;
						}

						yield return null;

						List<RoomFile> lNewClusterEnds = GetClusterEnds(endRoomFile);
						var deadends = new List<GenerationDetails.SpecialRoomsForDeepness.RoomEntry>();
						var specialRooms = generationDetails.GetSpecialRoomsForDeepness(endRoomFile.deepness);
						if (specialRooms.deadends != null) {
							deadends = specialRooms.deadends.ToList();
						}

						var roomsToExtend = GetAllRoomsInCluster(endRoomFile)
							.Where(it => lNewClusterEnds.Contains(it))
							.OrderBy(it => it.deepness)
							.ThenBy(it => it.globalPos.x)
							.ThenBy(it => it.globalPos.y)
							.ToList();

						foreach (var lRoom in roomsToExtend) {
							yield return null;

							var lVariantToPlace = "deadend";
							string extraData = null;
							GenerationDetails.SpecialRoomsForDeepness.RoomEntry chosenDeadend = null;

							// Deadend candidates are reordered per room by a hash of the room and
							// the entry name length. Each entry is then rolled in turn, and the
							// first that passes is used.
							deadends = deadends.OrderBy(it => Util.Hash(lRoom.GetConsistentHashCode() + it.name.Length)).ToList();
							if (deadends.Count > 0) {
								int entryIndex = 0;
								foreach (var deadendEntry in deadends) {
									entryIndex++;
									if (Util.IsValidWithHash(deadendEntry.probability, Util.Hash(lRoom.GetConsistentHashCode() + entryIndex))) {
										lVariantToPlace = deadendEntry.name;
										chosenDeadend = deadendEntry;
										break;
									}
								}
							}

							var variation = generationDetails.roomMappings.First(it => it.roomType == lVariantToPlace)
								.GetWeightedVariation(this, Util.Hash(lConsistentHash + tryDirection));
							if (variation != null) {
								lVariant = variation.id;
							}

							SpecialEventGraph.SpecialEventEntry specialEvent = null;
							// At most one configured special event is placed per floor. It
							// overrides whichever deadend was chosen.
							if (!_hasSpawnedSpecialEventThisFloor && worldGenConfig.nextEventId != 0) {
								specialEvent = GI.specialEventsGraph.GetEntryById(worldGenConfig.nextEventId);
							}

							if (specialEvent != null) {
								ADVRLogger.LogEditor("Found Special Event from config: " + specialEvent.id);
								if (specialEvent.type == SpecialEventGraph.SpecialEventType.LORE) {
									lVariantToPlace = "lore";
									lVariant = "lore";
									extraData = "lore_page_id:" + specialEvent.id;
								} else {
									lVariantToPlace = "ghost";
									lVariant = specialEvent.UseInvariantRoomType ? "INVARIANT" : "id_" + specialEvent.id;
									extraData = "id_" + specialEvent.id;
								}
							}

							var lOriginalVariantToPlace = lVariantToPlace;
							// A POI replaces a deadend or a secret only when that POI type is
							// still pending for this floor. Once placed, its type is removed so it
							// spawns only once.
							if (CanPointsOfInterestSpawn() && specialEvent == null) {
								POIInterpreter.POIDiskRepresentation poi = null;
								if (lVariantToPlace == "deadend" && typesOfPOIsToSpawn.Contains("deadend")) {
									poi = GI.poiInterpreter.GetRandomPOIForFloor(
										worldGeneratorFloor,
										lRoom.GetConsistentHashCode() + tryDirection,
										cSeedRotation, "deadend");
								} else if (lVariantToPlace == "secret" && typesOfPOIsToSpawn.Contains("secret")) {
									poi = GI.poiInterpreter.GetRandomPOIForFloor(
										worldGeneratorFloor,
										lRoom.GetConsistentHashCode() + tryDirection,
										cSeedRotation, "secret");
								}

								if (poi != null) {
									ADVRLogger.Log("Trying to place " + lVariantToPlace + " POI after room: " + lRoom.GetShortenedFileName());
									lVariantToPlace = "poi";
									lVariant = poi.id;
									extraData = null;

									if (GI.debugSettings.ForcePOI.Length > 0) {
										lVariant = GI.debugSettings.ForcePOI;
									}
								}
							}

							var placedRoom = TryPlaceRoomAt(
								lRoom,
								lVariantToPlace,
								lVariant,
								lRoom.deepness,
								0,
								false,
								lRoom.clusterID,
								false,
								false,
								false,
								extraData);

							if (placedRoom != null) {
								if (chosenDeadend != null) {
									deadends.Remove(chosenDeadend);
								}

								if (placedRoom.type == "poi") {
									if (lOriginalVariantToPlace == "deadend") {
										typesOfPOIsToSpawn.Remove("deadend");
									} else if (lOriginalVariantToPlace == "secret") {
										typesOfPOIsToSpawn.Remove("secret");
									}
								}

								// Rooms with one door or fewer, and secret rooms, are marked as
								// done so later passes do not try to extend them.
								if (placedRoom.GetAmountOfDoors() <= 1 || placedRoom.type == "secret") {
									doneConsidering.Add(placedRoom);
									placedRoom.dontCheckOnGeneration = true;
								}

								if (placedRoom.type == "lore" || placedRoom.type == "ghost") {
									_hasSpawnedSpecialEventThisFloor = true;
									if (placedRoom.type == "ghost") {
										GI.specialEventsGraph.hasFoundGhostEventThisRun = true;
									}
								} else if (placedRoom.type == "unlock") {
									_hasSpawnedWeaponUnlockThisFloor = true;
								}
							}
						}
					}

					// If no cluster grew off this room, the code tries a connector from each room
					// of its cluster. It stops at the first connector whose cluster grows past one
					// room, and rolls back those that fail.
					if (!clusterDidColumn && lConsiderRoom.type != "start") {
						var roomsOfConsideredCluster = GetAllRoomsInCluster(lConsiderRoom)
							.OrderBy(it => it.deepness)
							.ThenBy(it => it.globalPos.x)
							.ThenBy(it => it.globalPos.y)
							.ToList();

						foreach (var clusterRoom in roomsOfConsideredCluster) {
							string lConnectorType = !generationDetails.CanGenerateTransitions() ? "corridor" : "transition";
							var connectorRoom = TryPlaceRoomAt(
								clusterRoom,
								lConnectorType,
								"normal",
								lConsiderRoom.deepness + 1,
								0,
								false,
								clusterID,
								false,
								true);

							if (connectorRoom != null) {
								if (GenerateCluster(clusterID, connectorRoom, connectorRoom.deepness, generationDetails.GetSpecialRoomsForDeepness(connectorRoom.deepness)).Count > 1 ||
								    generationDetails.roomClusterSize <= 2)
									break;

								foreach (var gridEntry in _tileGrid.ToArray()) {
									var gridRoom = gridEntry.Value.Item2;
									if (gridRoom == null || (gridRoom == connectorRoom && gridRoom.type != "transition"))
										continue;

									if (gridRoom == connectorRoom || (connectorRoom.successors != null && connectorRoom.successors.Contains(gridRoom))) {
										_tileGrid.Remove(gridEntry.Key);
										GLOBAL_TILE_GRID.Remove(gridEntry.Key);
									}
								}
							}
						}
					}

					yield return null;
				}

				doneConsidering.Add(lConsiderRoom);
			}

			yield return null;

			roomCreationLog.Add(GetAllRoomsInWorld().Count);
			int finalCreationNumber = roomCreationLog.Count;
			// With fewer than three recorded passes, clusterDidRow stays false, so the outer loop
			// always runs at least three times.
			if (finalCreationNumber >= 3) {
				// Generation stops only when the total room count has been the same for three
				// passes in a row. For example, the counts 40, 52, 52, 52 end it on the fourth
				// pass, while 40, 52, 52 keeps it running.
				clusterDidRow = roomCreationLog[finalCreationNumber - 1] == roomCreationLog[finalCreationNumber - 2] && roomCreationLog[finalCreationNumber - 2] == roomCreationLog[finalCreationNumber - 3];

				// This helps mitigate some cases where we try to generate more rooms on the column, but there isn't room.
				if (clusterDidRow) {
					var lastRoomsOnColumn = GetAllRoomsInWorld()
						.Where(it => !takenEndClusters.Contains(it.clusterID))
						.Select(it => it.clusterID)
						.Distinct()
						.OrderBy(it => it);

					yield return null;

					// Repair pass: every cluster still missing an end room gets three escalating
					// attempts. The first places off any non-transition, non-secret room. The
					// second replaces a leaf room of a few types with the end room off its
					// predecessor. The third does the same with any non-transition leaf room, up
					// to three times.
					foreach (int currentClusterToGetOverwritten in lastRoomsOnColumn) {
						bool success = false;
						var clusterRooms = GetAllRoomsInCluster(currentClusterToGetOverwritten)
							.OrderByDescending(it => it.globalPos.magnitude)
							.ThenBy(it => it.globalPos.x)
							.ThenBy(it => it.globalPos.y)
							.ToList();

						foreach (var clusterRoom in clusterRooms) {
							if (clusterRoom.type == generationDetails.endRoomType)
								success = true;
						}

						String variantID;
						if (!GI.IsSinglePlayer()) {
							variantID = generationDetails.endRoomVariantMultiplayer;
						} else {
							variantID = generationDetails.endRoomVariantSingleplayer;
						}

						RoomFile endRoomFile;

						if (!success) {
							ADVRLogger.LogError($"Boss room does not exist in cluster {currentClusterToGetOverwritten}. Trying to force add...");

							for (int j = 0; j < clusterRooms.Count; j++) {
								if (clusterRooms[j].type == "transition" || clusterRooms[j].type == "secret") {
									continue;
								}

								endRoomFile = TryPlaceRoomAt(
									clusterRooms[j],
									generationDetails.endRoomType,
									variantID,
									clusterRooms[j].deepness,
									clusterID: clusterRooms[j].clusterID);

								yield return null;

								if (endRoomFile == null)
									continue;

								success = true;
								takenEndClusters.Add(clusterRooms[j].clusterID);
								ForceRefreshDoors(); // this is a patch to fix some issues, should be tested
								ADVRLogger.Log("Fixed Boss room and force placed one!");

								break;
							}
						}

						if (!success) {
							ADVRLogger.LogError($"Boss room STILL does not exist in cluster {currentClusterToGetOverwritten}. Aggressively trying to force add...");
							for (int j = 0; j < clusterRooms.Count; j++) {
								if (clusterRooms[j] == null ||
								    (clusterRooms[j].type != "deadend" && clusterRooms[j].type != "corridor" &&
								     clusterRooms[j].type != "enemy" && clusterRooms[j].type != "secret" &&
								     clusterRooms[j].type != "shop") ||
								    (clusterRooms[j].successors != null && clusterRooms[j].successors.Count > 0))
									continue;

								var thisPredecessor = clusterRooms[j].predecessor;
								// The leaf is removed before placing, so the end room can take its
								// space.
								RemoveRoomFromWorld(clusterRooms[j]);

								endRoomFile = TryPlaceRoomAt(
									thisPredecessor,
									generationDetails.endRoomType,
									variantID,
									thisPredecessor.deepness,
									clusterID: thisPredecessor.clusterID);

								yield return null;

								if (endRoomFile == null)
									continue;

								success = true;
								takenEndClusters.Add(thisPredecessor.clusterID);
								ForceRefreshDoors(); // this is a patch to fix some issues, should be tested
								ADVRLogger.Log("Fixed Boss room and force placed one!");

								break;
							}
						}

						if (!success) {
							yield return null;

							ADVRLogger.LogError($"Boss room STILL STILL does not exist in cluster {currentClusterToGetOverwritten}. VERY Aggressively trying to force add...");
							for (int attempt = 0; attempt < 3; attempt++) {
								if (success)
									break;

								for (int k = 0; k < clusterRooms.Count; k++) {
									if (clusterRooms[k] == null || clusterRooms[k].type == "transition" ||
									    (clusterRooms[k].successors != null && clusterRooms[k].successors.Count > 0))
										continue;

									var predecessor = clusterRooms[k].predecessor;
									if (predecessor == null)
										continue;

									RemoveRoomFromWorld(clusterRooms[k]);
									print("trying to place boss room at room " + predecessor.fileName);

									endRoomFile = TryPlaceRoomAt(
										predecessor,
										generationDetails.endRoomType,
										variantID,
										predecessor.deepness,
										clusterID: predecessor.clusterID);

									yield return null;

									if (endRoomFile == null)
										continue;

									success = true;
									takenEndClusters.Add(predecessor.clusterID);
									ADVRLogger.Log("Fixed Boss room and force placed one!");
									ForceRefreshDoors();

									break;
								}
							}
						}

						// The shop roll uses only the seed and the floor, so it is the same for
						// every cluster on the floor. The shop goes on the first one-door room
						// whose mapping allows shops.
						if (Util.IsValidWithHash(generationDetails.probabilityForShop, Util.Hash(seed + (int)worldGeneratorFloor)) && worldGeneratorFloor != DUNGEON_FLOOR.ARENA) {
							var lShopRoomPossibilities = clusterRooms
								.Where(it => it.GetAmountOfDoors() == 1)
								.OrderBy(it => it.deepness)
								.ThenBy(it => it.globalPos.x)
								.ThenBy(it => it.globalPos.y)
								.ToList();

							for (var j = 0; j < lShopRoomPossibilities.Count; j++) {
								var mapping = generationDetails.GetRoomMappingEntry(lShopRoomPossibilities[j].type);
								if (mapping == null || !mapping.spawnShop)
									continue;

								var lShopType = "shop";
								var lVariant = generationDetails.GetRoomMappingEntry("shop").GetWeightedVariation(this, lShopRoomPossibilities[j].GetConsistentHashCode()).id;

								if (CanPointsOfInterestSpawn() && typesOfPOIsToSpawn.Contains("shop")) {
									var poi = GI.poiInterpreter.GetRandomPOIForFloor(
										worldGeneratorFloor,
										lShopRoomPossibilities[j].GetConsistentHashCode(),
										lShopRoomPossibilities[j].deepness, "shop");
									if (poi != null) {
										ADVRLogger.Log("Trying to place shop POI after room: " + lShopRoomPossibilities[j].GetShortenedFileName());
										lShopType = "poi";
										lVariant = poi.id;

										if (GI.debugSettings.ForcePOI.Length > 0) {
											lVariant = GI.debugSettings.ForcePOI;
										}
									}
								}

								endRoomFile = TryPlaceRoomAt(
									lShopRoomPossibilities[j],
									lShopType,
									lVariant,
									lShopRoomPossibilities[j].deepness,
									clusterID: lShopRoomPossibilities[j].clusterID);

								yield return null;

								if (endRoomFile != null) {
									if (lShopType == "poi") {
										typesOfPOIsToSpawn.Remove("shop");
									}
									
									break;
								}
							}
						}

						if (_pendingWallSpaceRequests.Count > 0) {
							foreach (var (room, roomGlobalPos) in _pendingWallSpaceRequests) {
								SpawnWallSpaces(room, roomGlobalPos);
								yield return null;
							}
							_pendingWallSpaceRequests.Clear();
						}
					}

					var worldRooms = GetAllRoomsInWorld()
						.Where(it => !takenEndClusters.Contains(it.clusterID))
						.OrderBy(it => it.globalPos.magnitude)
						.ThenBy(it => it.globalPos.x)
						.ThenBy(it => it.globalPos.y)
						.ToList();

					yield return new WaitForSeconds(1f);

					// This clears the tiles of a custom-rule group whose neighbours include none
					// with rule "none". Only tiles from generation step zero are turned to empty.
					foreach (var room in worldRooms) {
						var vector2Int = room.globalPos;
						foreach (TileInRoom tileInRoom in room.baseTiles.Where(tileInRoom => tileInRoom.customRule != "none")) {
							var neighboringTiles = GetNeighboringTiles(tileInRoom.pos.x + vector2Int.x, tileInRoom.pos.y + vector2Int.y);
							if (!neighboringTiles.Any(it => it.customRule == "none"))
							{
								foreach (var tile in room.baseTiles)
								{
									if (tile.customRule != tileInRoom.customRule)
										continue;

									if (tile.generationStep > 0)
										continue;
										
									var tilePos = tile.pos + vector2Int;
									var tileData = TG(tilePos).tile;
									tileData.tileId = EMPTY;
									tileData.possibleTiles = new List<string> { EMPTY };
									tileData.wallInset = 0f;
									tileData.ground = "none";
									tileData.ceiling = "none";
									tileData.isDoor = false;
								}
							}	
						}
					}
					
					hasFinishedGeneration = true;

					ADVRLogger.Log("Generation has finished! Total number of steps: " + roomCreationLog.Count + " End room amount: " + roomCreationLog[^1] + " Hash: " + GetGeneratedWorldHash());

					var minHeight = GetAllRoomsInWorld().Min(it => it.GetRoomYPos());
					var newY = Mathf.Min(minHeight, 0);
					// The void clearer sits 100 units below the lowest room, and never higher than
					// y = -100.
					GameHandler.INSTANCE.currentWorldGenerator.voidClearer.position = new Vector3(transform.position.x, newY - 100f, transform.position.z);

					StartCoroutine(GenerateWorldObjects());
				}
			}
		}

		GI.InvokeModdingEvent(GI.e_onDungeonGenerated, this);
		GI.TryInvokeRunStart();

		RoomFile currentRoom = GetRoomAtRealPos(GI.playerController.transform.position);
		// This waits until the player stands in a real room and not in filler, regenerating world
		// objects each time.
		while (currentRoom == null || currentRoom.type == "filler") {
			yield return new WaitUntil(() => GetRoomAtRealPos(GI.playerController.transform.position) is RoomFile lRoomAtPlayer && lRoomAtPlayer.type != "filler");
			currentRoom = GetRoomAtRealPos(GI.playerController.transform.position);
			StartCoroutine(GenerateWorldObjects());
		}

		Vector3 playerPosition;
		RoomFile playerRoom;
		while (true) {
			yield return new WaitForSeconds(0.25f);

			playerPosition = GI.playerController.transform.position;
			playerRoom = GetRoomAtRealPos(playerPosition, true);
			if (playerRoom == null || playerRoom.type == "filler")
				continue;

			// In the start room on most floors, the player must be within 2 units of the room's
			// height before it counts as entered. This skips positions while still falling or
			// arriving.
			if (playerRoom.type == "start" &&
			    worldGeneratorFloor != DUNGEON_FLOOR.OVERGROWN_GATEHOUSE &&
			    worldGeneratorFloor != DUNGEON_FLOOR.ARENA &&
			    Mathf.Abs(playerRoom.GetRoomYPos() - playerPosition.y) >= 2f)
				continue;

			break;
		}

		if (playerRoom.type == "start") {
			GI.currentFloor = worldGeneratorFloor;
			print("Player is in the start room of the dungeon now!");
			GI.InvokeModdingEvent(GI.e_onRoomEntered, playerRoom);

			// Only the master client disables the transition helper nearest the start room, and it
			// does so through an RPC.
			if (GI.IsMasterClient() && GI.IsMultiPlayer() && worldGeneratorFloor != DUNGEON_FLOOR.OVERGROWN_GATEHOUSE && worldGeneratorFloor != DUNGEON_FLOOR.ARENA) {
				var transitionHelpers = FindObjectsOfType<CollapsedTransitionMultiplayerHelper>()
					.OrderBy(it => Vector3.Distance(it.transform.position, startRoom.GetWorldPosBase()));
				if (transitionHelpers.Count() > 0) {
					transitionHelpers.ElementAt(0).Rpc_DisableTransition();
				}
			}
		}

		GI.currentWorldGenerator = this;
		foreach (var particleMaterialChanger in FindObjectsOfType<ParticleMaterialOnGenerationChange>()) {
			particleMaterialChanger.UpdateMaterialColor(worldGeneratorFloor);
		}

		GI.playerController.minimap.CreateMinimap();

        var runSaveManager = GI.runSaveManager;
        if (worldGeneratorFloor == DUNGEON_FLOOR.OVERGROWN_GATEHOUSE || runSaveManager.isInLoadRoutine) {
            // Find weapon tutorial 
            var playerWeaponCombo = GI.GetPlayerWeaponCombo();
            // Each weapon combo shows its tutorial once, tracked by an ES3 flag. It is skipped in
            // challenge runs, and the title waits until the tutorial object is destroyed.
            if (playerWeaponCombo != null && !ES3.Load<bool>("has_seen_weapon_tutorial_" + playerWeaponCombo.id, false, GI.e3Settings) && !GI.IN_CHALLENGE_RUN) {
                yield return new WaitForSeconds(3.0f);

                var weaponTutorialUI = Instantiate(GI.weaponTutorialUIPrefab, GI.playerHeadset.position, Quaternion.identity);
                weaponTutorialUI.transform.forward = -GI.playerHeadset.forward;

                var weaponTutorial = weaponTutorialUI.GetComponent<WeaponTutorialsUI>();
                weaponTutorial.InitWeaponTutorial();

                while (weaponTutorialUI != null)
                    yield return new WaitForSeconds(0.1f);
            }

            Invoke(nameof(ShowDungeonTitleAndPlayMusic), 2f);
        } else
			ShowDungeonTitleAndPlayMusic();

		yield return null;

        // Autosave happens on every floor except ARENA. The first floor is also skipped, unless
        // the run is New Game Plus.
        if ((worldGeneratorFloor != DUNGEON_FLOOR.OVERGROWN_GATEHOUSE || GI.playerLiving.newGamePlusLevel > 0) && worldGeneratorFloor != DUNGEON_FLOOR.ARENA && runSaveManager.CanSaveRun() && !runSaveManager.ShouldSkipAutoSave())
            runSaveManager.StoreSavedRunForCurrentMode(true, null);

		yield return null;

		if (GameHandler.INSTANCE.debugSettings.SpawnTestArea) {
			SceneManager.LoadScene("TestArea", LoadSceneMode.Additive);
			
			yield return new WaitForSeconds(3f);

			GI.TeleportTo(GameObject.Find("SPAWN_HERE").transform.position);

			var navmeshSize = (BASE_Y_OFFSET, 12);
			NAVMESH_SIZE_LOW_PERFORMANCE = navmeshSize;
			NAVMESH_SIZE_HIGH_PERFORMANCE = navmeshSize;
			
			// The test area fills a 32 by 32 block of ground tiles around the player, each tile 4
			// units wide. TryAdd leaves existing tiles alone.
			for (int x = -16; x < 16; x++) {
				for (int y = -16; y < 16; y++) {
					Vector2Int pos = new Vector2Int(Mathf.RoundToInt(GI.playerController.transform.position.x / 4) + x, Mathf.RoundToInt(GI.playerController.transform.position.z / 4) + y);
					fillerTileBase.possibleTiles = new List<string> { GROUND };
					fillerTileBase.tileId = GROUND;
					fillerTileBase.ceilOffset = 8;
					fillerTileBase.wall = "default";
					(TileInRoom tile, RoomFile room) d = (fillerTileBase, startRoom);
					if (_tileGrid.TryAdd(pos, d))
					{
						GLOBAL_TILE_GRID.Add(pos, (d.tile, d.room, this));
					}
				}
			}
		}
		
		yield return new WaitForSeconds(0.5f);

		if (_canGenerateWorldObjects) {
			StartCoroutine(GenerateWorldObjects());
		}
	}
#endif
}
