/*
 * Loads point-of-interest definitions (a Lua script, a room layout and an optional sprite per POI)
 * from streaming assets and mods, and picks which ones appear in a run from a seed.
 * ReadPOISFromDisk has to finish first, because every lookup reads the poisOnDisk array it fills.
 * Each POIDiskRepresentation runs its Lua onLoad as it is built, and that script can register
 * texture patches that GetOverrideMaterial later paints over a copy of the dungeon material. The
 * selection methods sort their inputs ordinally and walk a chain of Util.Hash values, so the same
 * seed and the same loaded files give the same choices.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;


public class POIInterpreter : MonoBehaviour
{
    /// <summary>
    /// One loaded POI: its script, room, sprite, persisted found flag and any texture patches for
    /// the dungeon material.
    /// </summary>
    public class POIDiskRepresentation : GenericRepresentation
    {
        public string id;
        public string name;
        public string desc;
        public float probability;
        public int spawnAtDeepness; // -1 = any deepness
        public string replaceType; // "deadend" / "enemy" / "shop" / "item" / "secret"
        public Sprite sprite;

        public DUNGEON_FLOOR correspondingFloor;
        public RoomCreator.RoomFile roomFile;
        
        public Material overrideDungeonMaterial;
        /// <summary>
        /// Persisted per POI through ES3 under "poi_" plus id, and false when nothing is saved yet;
        /// SetFound writes the same key.
        /// </summary>
        public bool HasFound
        {
            get => ES3.Load<bool>("poi_" + id, false, GameHandler.INSTANCE.e3Settings);
            set => ES3.Save<bool>("poi_" + id, value, GameHandler.INSTANCE.e3Settings);
        }

        public int insightOnFind = 7;
        public List<TextureOverride> textureOverrides = new List<TextureOverride>();

        /// <summary>
        /// The "poi" global is set before onLoad runs, so onLoad can read this object and call
        /// CreateTextureOverride on it; id has to be set first because the texture path lookup
        /// depends on it.
        /// </summary>
        public POIDiskRepresentation(string code, string fileName, string id, ModLoader.Mod modReference) : base(code, fileName, modReference)
        {
            this.id = id;

            script.Globals["poi"] = this;
            Execute("onLoad");
        }

        public void CreateTextureOverride(string pId, string fileName, int offsetX, int offsetY)
        {
            // Split(id)[0] keeps the part of this POI's path before its id, which is the folder
            // holding the script, so fileName is resolved next to it. A .png or .psd ending is
            // stripped so that both extensions can be tried.
            string texSplit = GetFilePath().Split(id)[0] + fileName;
            if (texSplit.EndsWith(".png") || texSplit.EndsWith(".psd")) // no file extension, find actually
            {
                texSplit = texSplit.Substring(0, texSplit.Length - 4);
            }
            
            byte[] fileBytes = null;
            if (BetterStreamingAssets.FileExists(texSplit + ".png"))
            {
                fileBytes = BetterStreamingAssets.ReadAllBytes(texSplit + ".png");
            }
            else if(BetterStreamingAssets.FileExists(texSplit + ".psd"))
            {
                fileBytes = BetterStreamingAssets.ReadAllBytes(texSplit + ".psd");
            }
            else // get from mod (don't use ToLuaPath())
            {
                // Falls back to reading the unmodified folder-plus-fileName path.
                fileBytes = BetterStreamingAssets.ReadAllBytes(GetFilePath().Split(id)[0] + fileName);
            }

            Texture2D tex = null;
            // When the decode returns false, no override is added and nothing is reported.
            if (PsdTextureLoader.LoadImageAutoDetect(fileBytes, ref tex)) // load file
            {
                tex.filterMode = FilterMode.Point;

                if (textureOverrides == null)
                {
                    textureOverrides = new List<TextureOverride>();
                }
                
                textureOverrides.Add(new TextureOverride
                {
                    texId = pId,
                    texture = tex,
                    offsetX = offsetX,
                    offsetY = offsetY
                });
            }
        }

        /// <summary>
        /// With no overrides this returns the shared base material. Otherwise it builds one patched
        /// copy on the first call and caches it, so overrides added later, or a different wge
        /// passed later, do not change the result.
        /// </summary>
        public Material GetOverrideMaterial(WorldGeneratorEvolved wge)
        {
            if (textureOverrides.Count == 0)
            {
                return wge.generationDetails.baseMaterial;
            }
            
            // create new material if doesn't exist yet
            if (overrideDungeonMaterial == null)
            {
                ADVRLogger.Log("Creating override material for " + id);
                
                var baseMaterial = new Material(wge.generationDetails.baseMaterial)
                {
                    name = "poi_override_" + id
                };

                // get texture
                Texture2D texture = baseMaterial.GetTexture("_BaseMap") as Texture2D;
                // Pixels are copied into a new uncompressed RGBA32 texture so they can be written;
                // the base map texture itself stays untouched.
                Texture2D newTexture = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Point
                };
                newTexture.SetPixels(texture.GetPixels());

                // Overrides are painted in list order, so where two overlap the later one wins.
                foreach (var textureOverride in textureOverrides)
                {
                    var newTexPixels = textureOverride.texture.GetPixels();
                    for (int y = 0; y < textureOverride.texture.height; y++)
                    {
                        for (int x = 0; x < textureOverride.texture.width; x++)
                        {
                            // The offsets shift the patch inside the base texture: with offsetX 16
                            // and offsetY 32, patch pixel (0,0) lands at (16,32). Pixels that fall
                            // outside are clipped, not wrapped.
                            int newTexX = x + textureOverride.offsetX;
                            int newTexY = y + textureOverride.offsetY;
                            
                            // skip if out of bounds
                            if (newTexX < 0 || newTexX >= newTexture.width || newTexY < 0 || newTexY >= newTexture.height)
                            {
                                continue;
                            }
                            
                            // get pixel
                            var pixel = newTexPixels[y * textureOverride.texture.width + x];

                            // skip if transparent
                            if (pixel.a == 0)
                            {
                                continue;
                            }
                            
                            // set pixel
                            newTexture.SetPixel(newTexX, newTexY, pixel);
                        }
                    }
                }

                // Only fully transparent pixels are skipped; partly transparent ones replace the
                // base pixel rather than blend with it. Apply uploads all the SetPixel writes at
                // once.
                newTexture.Apply();
                    
                baseMaterial.SetTexture("_BaseMap", newTexture);
                
                overrideDungeonMaterial = baseMaterial;
            }

            return overrideDungeonMaterial;
        }

        public string GetLocalizedName()
        {
            return LocalizationInterpreter.GetTranslation(id + "_name", name);
        }
        
        public string GetLocalizedDesc()
        {
            return LocalizationInterpreter.GetTranslation(id + "_desc", desc);
        }

        public void SetFound()
        {
            // Outside vanilla runs nothing happens: no script call and no saved flag.
            if (!GameHandler.INSTANCE.IsVanillaRun())
            {
                return;
            }
            
            // onFound runs on every call and is told whether this is the first find; the sound,
            // message and save below happen only that first time.
            Execute("onFound", !HasFound);
            
            if (!HasFound)
            {
                AudioManager.INSTANCE.PlaySoundLocal("achievement_unlock", GameHandler.INSTANCE.playerHeadset.position);
                GI.ShowMessageInWorld("Found " + name);
                ES3.Save("poi_" + id, true, GameHandler.INSTANCE.e3Settings);
            }
        }

        public class TextureOverride
        {
            public string texId;
            public Texture2D texture;
            public int offsetX;
            public int offsetY;
        }
    }
    /// <summary>
    /// Ordered by the deterministic file sort, so when two POIs share an id, GetPOIById returns the
    /// earlier one.
    /// </summary>
    public POIDiskRepresentation[] poisOnDisk;

    // POI Types (replaceType)
    public const string POI_DEADEND = "deadend";
    public const string POI_ENEMY = "enemy";
    public const string POI_SHOP = "shop";
    public const string POI_SECRET = "secret";
    public const string POI_ITEM = "item";
    
    public static readonly string[] POITypes = { POI_DEADEND, POI_ENEMY, POI_SHOP, POI_ITEM, POI_SECRET };

    public POIDiskRepresentation GetPOIById(string id)
    {
        return poisOnDisk.FirstOrDefault(p => p.id == id);
    }
    
    // distribute pois amongst floors
    public Dictionary<DUNGEON_FLOOR, List<string>> GetPOIDistributionForSeed(int seed, int amountPois)
    {
        // replaceType to POIs
        var poisByReplaceType = poisOnDisk.GroupBy(p => p.correspondingFloor).ToDictionary(p => p.Key, p => p.Select(x => x.replaceType).OrderBy(x => x, StringComparer.Ordinal).ToArray());
        // Each floor maps to its POIs' replaceType strings in ordinal order, one entry per POI, so
        // a common type is picked more often. Sorting the floors keeps index positions stable.
        var floors = poisByReplaceType.Keys.OrderBy(x => x).ToArray();
        
        var floorDistribution = new List<DUNGEON_FLOOR>();
        // One hash chain drives both loops. Each slot advances it once to choose a floor, and each
        // pick below advances it again. With floors [A, B] and amountPois 3, the slots take
        // floors[h0 % 2], floors[h1 % 2] and floors[h2 % 2].
        var floorDistributionHash = Util.Hash(seed);
        for (int i = 0; i < amountPois; i++)
        {
            var floor = floors[floorDistributionHash % floors.Length];
            
            floorDistribution.Add(floor);
            
            floorDistributionHash = Util.Hash(floorDistributionHash);
        }
        
        // pick POIs
        var poiDistribution = new Dictionary<DUNGEON_FLOOR, List<string>>();
        // A floor can appear several times and then collects several entries; floors never chosen
        // get no key. The returned strings are replaceType values, not ids.
        foreach (var floor in floorDistribution)
        {
            var pois = poisByReplaceType[floor];

            // pick
            var poi = pois[Util.Hash(floorDistributionHash) % pois.Length];

            if (!poiDistribution.ContainsKey(floor))
            {
                poiDistribution[floor] = new List<string>();
            }
            
            poiDistribution[floor].Add(poi);

            floorDistributionHash = Util.Hash(floorDistributionHash);
        }

        return poiDistribution;
    }
    
    public POIDiskRepresentation GetRandomPOIForFloor(DUNGEON_FLOOR floor, int pHash, int deepness, string replaceType)
    {
        // Candidates must match the floor, the replaceType, and either the exact deepness or -1.
        // Ordering by id keeps the indices stable regardless of how poisOnDisk is ordered.
        var poisForFloor = poisOnDisk.Where(p => p.correspondingFloor == floor && (p.spawnAtDeepness == -1 || p.spawnAtDeepness == deepness) && p.replaceType == replaceType).OrderBy(p => p.id, StringComparer.Ordinal).ToArray();
        
        // avoid infinite loop if a floor has no pois
        if (poisForFloor.Length == 0)
        {
            return null;
        }
        
        // avoid inf. loop
        if (poisForFloor.All(x => x.probability <= 0))
        {
            return null;
        }
        
        // The index comes from the hashed value, while the probability check uses pHash itself. A
        // rejected pick retries from Hash(pHash), so retries follow a fixed chain and can land on
        // the same candidate again.
        int poiIndex = Util.Hash(pHash) % poisForFloor.Length;
        var poi = poisForFloor[poiIndex];

        // check prob
        if (Util.IsValidWithHash(poi.probability, pHash))
        {
            return poi;
        }
        else
        {
            return GetRandomPOIForFloor(floor, Util.Hash(pHash), deepness, replaceType);
        }
    }
    
    /// <summary>
    /// Runs as a coroutine, and poisOnDisk keeps its previous value until the final assignment.
    /// </summary>
    public IEnumerator ReadPOISFromDisk()
    {
        // Extreme load mode loads no POIs, so every lookup finds nothing.
        if (GameHandler.INSTANCE.debugSettings.LoadMode == GameHandler.DebugSettings.LOAD_MODE.EXTREME)
        {
            poisOnDisk = Array.Empty<POIDiskRepresentation>();
            yield break;
        }
        
        // Each pattern is read from the game's gamedata/world folder and from every mod's world
        // folder, keyed by path; the four sets load one after another.
        var luaFilesRoutine = new DataCoroutine<Dictionary<string, (string, ModLoader.Mod)>>(this, ModLoader.LoadAndReadStreamingAssetAndModFiles(this, $"gamedata/world/", ModLoader.MODS_EXTRACTED_FOLDER_PATH + "/{MOD_ID}/world/", "*_poi_*.lua", FileReadReturnType.String, System.IO.SearchOption.AllDirectories));
        yield return luaFilesRoutine.coroutine;

        var pngFilesRoutine = new DataCoroutine<Dictionary<string, (byte[], ModLoader.Mod)>>(this, ModLoader.LoadAndReadStreamingAssetAndModFiles(this, $"gamedata/world/", ModLoader.MODS_EXTRACTED_FOLDER_PATH + "/{MOD_ID}/world/", "*_poi_*.png", FileReadReturnType.ByteArray, System.IO.SearchOption.AllDirectories));
        yield return pngFilesRoutine.coroutine;
        
        var psdFilesRoutine = new DataCoroutine<Dictionary<string, (byte[], ModLoader.Mod)>>(this, ModLoader.LoadAndReadStreamingAssetAndModFiles(this, $"gamedata/world/", ModLoader.MODS_EXTRACTED_FOLDER_PATH + "/{MOD_ID}/world/", "*_poi_*.psd", FileReadReturnType.ByteArray, System.IO.SearchOption.AllDirectories));
        yield return psdFilesRoutine.coroutine;
        
        var roomFilesRoutine = new DataCoroutine<Dictionary<string, (string, ModLoader.Mod)>>(this, ModLoader.LoadAndReadStreamingAssetAndModFiles(this, $"gamedata/world/", ModLoader.MODS_EXTRACTED_FOLDER_PATH + "/{MOD_ID}/world/", "*_poi_*.room", FileReadReturnType.String, System.IO.SearchOption.AllDirectories));
        yield return roomFilesRoutine.coroutine;
        
        // The sort key includes the owning mod, so the POI order does not depend on the order in
        // which the file system lists files.
        var sortedFiles = luaFilesRoutine.result.Keys.ToList();
        sortedFiles.Sort((a, b) =>
            string.Compare(
                ModLoader.BuildDeterministicSortKey(a, "world", luaFilesRoutine.result[a].Item2),
                ModLoader.BuildDeterministicSortKey(b, "world", luaFilesRoutine.result[b].Item2),
                StringComparison.Ordinal));
        
        var pois = new List<POIDiskRepresentation>();
        foreach (var a in sortedFiles)
        {
            try
            {
                // get content of file via name
                luaFilesRoutine.result.TryGetValue(a, out var luaFile);
        
                // The file name without .lua becomes both the POI id and the room variant.
                var version = a.Split('/').Last().Replace(".lua", string.Empty);
                
                // The script's onLoad runs here, before the room and sprite are attached.
                var poiDiskRep = new POIDiskRepresentation(luaFile.Item1, a, version, luaFile.Item2);
                
                // room file
                RoomCreator.RoomFile roomFile;
                // A .room file with the same base path is taken from the loaded set, or else read
                // straight from streaming assets. If it cannot be read or parsed, the catch below
                // drops this POI.
                if (roomFilesRoutine.result.TryGetValue(a.Replace(".lua", ".room"), out var roomFileStr))
                {
                    roomFile = JsonUtility.FromJson(roomFileStr.Item1, typeof(RoomCreator.RoomFile)) as RoomCreator.RoomFile;
                }
                else
                {
                    roomFile = JsonUtility.FromJson(BetterStreamingAssets.ReadAllText(a.Replace(".lua", ".room")), typeof(RoomCreator.RoomFile)) as RoomCreator.RoomFile;
                }
                roomFile.variant = version;
                roomFile.fileName = a.Replace(".lua", ".room");
                poiDiskRep.roomFile = roomFile;
                
                // sprite
                var pngBase = a.Substring(0, a.Length - 4);

                byte[] spriteBytes = null;
                if (pngFilesRoutine.result.TryGetValue(pngBase + ".png", out var spriteTx))
                {
                    spriteBytes = spriteTx.Item1;
                }
                else if (psdFilesRoutine.result.TryGetValue(pngBase + ".psd", out var spriteTx2))
                {
                    spriteBytes = spriteTx2.Item1;
                }

                // A POI with no image, or with an image that fails to load, is still added with a
                // null sprite.
                if (spriteBytes != null)
                {
                    Texture2D tex = null;
                
                    if (PsdTextureLoader.LoadImageAutoDetect(spriteBytes, ref tex)) // load file
                    {
                        tex.wrapMode = TextureWrapMode.Clamp;
                        tex.filterMode = FilterMode.Point;

                        poiDiskRep.sprite = Sprite.Create(
                            tex,
                            new Rect(0, 0, tex.width, tex.height),
                            new Vector2(0.5f, 0.5f)
                        );
                    }
                }
                
                pois.Add(poiDiskRep);
            }
            catch (Exception e)
            {
                // A failure logs and skips only this file; the remaining files still load.
                UnityEngine.Debug.LogError("Broken POI " + a);
                UnityEngine.Debug.LogError(e.Message);
                UnityEngine.Debug.LogError(e.StackTrace);
            }
        }
        this.poisOnDisk = pois.ToArray();
    }
}
