/*
 * Loads a GameMaker room .yy file as a JSON tree and exposes its tile layers as a TileMap for
 * editing. Load walks the layer tree depth-first, decodes each tile layer's cells and records a
 * Binding that links the editable layer to the JSON objects it came from. Save writes each bound
 * layer's size and cells back into those same objects and writes the whole tree, so everything not
 * bound is kept as read. New layers are built as JSON and inserted into both the tree and the map,
 * then bound the same way.
 */
using System.Text.Json.Nodes;

namespace Pixelizer.Core.Tiles.GameMaker;

/// <summary>Комната GameMaker: карта тайлов, редактируемая напрямую через JSON-модель.</summary>
public sealed class GameMakerRoom
{
    /// <summary>
    /// The whole parsed room; bindings point into this tree, so Save only has to serialize it.
    /// </summary>
    private readonly JsonObject _root;
    /// <summary>
    /// One entry per editable tile layer, in load order, followed by any added layers.
    /// </summary>
    private readonly List<Binding> _bindings;

    public TileMap Map { get; }
    public string RoomPath { get; }
    public string ProjectRoot { get; }
    public IReadOnlyList<string> Warnings { get; }

    private GameMakerRoom(TileMap map, string roomPath, string projectRoot, JsonObject root,
        List<Binding> bindings, List<string> warnings)
    {
        Map = map;
        RoomPath = roomPath;
        ProjectRoot = projectRoot;
        _root = root;
        _bindings = bindings;
        Warnings = warnings;
    }

    /// <summary>Загружает room.yy и все его тайловые слои (рекурсивно, включая вложенные папки).</summary>
    public static GameMakerRoom Load(string roomYyPath)
    {
        // An absolute path keeps RoomPath stable for Save and gives FindProjectRoot a full path to
        // search from.
        roomYyPath = Path.GetFullPath(roomYyPath);
        string projectRoot = GameMakerYy.FindProjectRoot(roomYyPath);
        JsonObject root = GameMakerYy.Parse(roomYyPath);

        List<string> warnings = new();
        JsonObject? roomSettings = root["roomSettings"] as JsonObject;
        // A missing roomSettings object falls back to a 1024×768 room.
        int width = roomSettings != null ? GameMakerYy.GetInt(roomSettings, "Width", 1024) : 1024;
        int height = roomSettings != null ? GameMakerYy.GetInt(roomSettings, "Height", 768) : 768;

        TileMap map = new(width, height)
        {
            Name = GameMakerYy.Name(root) ?? Path.GetFileNameWithoutExtension(roomYyPath)
        };
        List<Binding> bindings = new();

        if (root["layers"] is JsonArray layers)
        {
            CollectTileLayers(layers, projectRoot, map, bindings, warnings);
        }

        // Empty only when no tile layer both loaded its tileset and had a positive grid size.
        if (map.Layers.Count == 0)
        {
            warnings.Add("В комнате не найдено редактируемых тайловых слоёв (или не удалось загрузить их тайлсеты).");
        }

        return new GameMakerRoom(map, roomYyPath, projectRoot, root, bindings, warnings);
    }

    private static void CollectTileLayers(JsonArray layers, string projectRoot, TileMap map,
        List<Binding> bindings, List<string> warnings)
    {
        foreach (JsonNode? node in layers)
        {
            // Non-object entries are ignored rather than failing the load.
            if (node is not JsonObject layerNode)
            {
                continue;
            }

            string? type = GameMakerYy.ResourceType(layerNode);
            string layerName = GameMakerYy.Name(layerNode) ?? "layer";

            // Layers that are not tile layers stay only in the JSON tree, so Save writes them back
            // as read.
            if (type == "GMRTileLayer" && layerNode["tiles"] is JsonObject tiles)
            {
                string? tilesetPath = GameMakerYy.ResolveRef(layerNode["tilesetId"] as JsonObject, projectRoot);
                Tileset? tileset = tilesetPath != null ? GameMakerTileset.Load(tilesetPath, projectRoot) : null;
                if (tileset == null)
                {
                    // A tile layer skipped here gets no Binding, so its JSON is saved back as
                    // read.
                    warnings.Add($"Слой «{layerName}»: не удалось загрузить тайлсет — слой оставлен без изменений.");
                    continue;
                }

                int gw = GameMakerYy.GetInt(tiles, "SerialiseWidth", 0);
                int gh = GameMakerYy.GetInt(tiles, "SerialiseHeight", 0);
                if (gw <= 0 || gh <= 0)
                {
                    warnings.Add($"Слой «{layerName}»: некорректный размер сетки — пропущен.");
                    continue;
                }

                (uint[] cells, bool wasCompressed) = ReadCells(tiles, gw * gh);
                // Map.Layers keeps document order, with a parent folder's tile layers before those
                // nested in it.
                TileLayer layer = new()
                {
                    Name = layerName,
                    Width = gw,
                    Height = gh,
                    Tileset = tileset,
                    Cells = cells,
                    Visible = (layerNode["visible"] as JsonValue)?.GetValue<bool>() ?? true,
                };
                map.Layers.Add(layer);
                // The Binding keeps the original storage format, so Save writes cells in the same
                // form they were read.
                bindings.Add(new Binding(layer, layerNode, tiles, wasCompressed));
            }

            // Рекурсия во вложенные папки слоёв.
            if (layerNode["layers"] is JsonArray nested)
            {
                CollectTileLayers(nested, projectRoot, map, bindings, warnings);
            }
        }
    }

    private static (uint[] cells, bool wasCompressed) ReadCells(JsonObject tilesNode, int count)
    {
        if (tilesNode["TileCompressedData"] is JsonArray compressed)
        {
            // Compressed data is used first, even if a plain serialised array is also present.
            return (NormalizeEmpty(TileDataCodec.Decompress(ReadLongs(compressed), count)), true);
        }

        // TileSerialiseData is used first, then Tiles; a shorter array leaves the remaining cells
        // empty, and extra entries are ignored.
        if ((tilesNode["TileSerialiseData"] ?? tilesNode["Tiles"]) is JsonArray serialized)
        {
            uint[] cells = new uint[count];
            for (int i = 0; i < count && i < serialized.Count; i++)
            {
                // The long-to-uint cast keeps the low 32 bits, so -2147483648 becomes 0x80000000,
                // the value NormalizeEmpty turns into 0; a null entry reads as 0.
                cells[i] = (uint)(serialized[i]?.GetValue<long>() ?? 0);
            }

            return (NormalizeEmpty(cells), false);
        }

        // With no cell data at all, the layer starts fully empty.
        return (new uint[count], false);
    }

    /// <summary>
    /// GameMaker writes an empty cell as -2147483648 (bit 31 only); it is read as the editor's empty
    /// cell 0, so it stays empty for pick, fill and drawing and is saved back as 0.
    /// </summary>
    private static uint[] NormalizeEmpty(uint[] cells)
    {
        for (int i = 0; i < cells.Length; i++)
            if (cells[i] == 0x8000_0000u) cells[i] = 0;
        return cells;
    }

    private static List<long> ReadLongs(JsonArray array)
    {
        List<long> result = new(array.Count);
        foreach (JsonNode? node in array)
        {
            // Null array entries read as 0.
            result.Add(node?.GetValue<long>() ?? 0);
        }

        return result;
    }

    /// <summary>Записывает .yy-файл комнаты на диск.</summary>
    public void Save()
    {
        // Размеры сетки слоёв могли измениться — обновляем JSON, а не только данные.
        foreach ((TileLayer layer, JsonObject layerNode, JsonObject tilesNode, bool wasCompressed) in _bindings)
        {
            // The binding's node objects belong to _root, so writing them here changes the tree
            // that Save writes to disk.
            tilesNode["SerialiseWidth"] = layer.Width;
            tilesNode["SerialiseHeight"] = layer.Height;
            if (wasCompressed)
            {
                // Cells were normalized on load, so empty cells are compressed as 0.
                List<long> packed = TileDataCodec.Compress(layer.Cells);
                JsonArray array = new();
                foreach (long value in packed)
                {
                    array.Add(value);
                }

                tilesNode["TileCompressedData"] = array;
                tilesNode["TileDataFormat"] = 1;
                // Only one cell representation is kept, so the next load cannot read stale data
                // from another key.
                tilesNode.Remove("TileSerialiseData");
                tilesNode.Remove("Tiles");
            }
            else
            {
                // Each uint is widened to long, so cell values are written as non-negative
                // numbers; TileDataFormat is left as it was.
                JsonArray array = new();
                foreach (uint cell in layer.Cells)
                {
                    array.Add((long)cell);
                }

                tilesNode["TileSerialiseData"] = array;
                tilesNode.Remove("TileCompressedData");
                tilesNode.Remove("Tiles");
            }
        }

        GameMakerYy.Save(RoomPath, _root);
    }

    /// <summary>
    /// Matches AddTileLayer(name), which returns null when no tile layer is bound.
    /// </summary>
    public bool CanAddLayerWithExistingTileset => _bindings.Count > 0;

    /// <summary>Добавляет в комнату новый пустой тайл-слой, использующий тайлсет одного из существующих слоёв.</summary>
    public TileLayer? AddTileLayer(string name)
    {
        if (_bindings.Count == 0)
        {
            return null;
        }

        Binding existing = _bindings[0];
        // The reference is deep-cloned because a JsonNode may have only one parent, and the
        // original still belongs to the existing layer's node.
        JsonObject tilesetRef = (JsonObject)existing.LayerNode["tilesetId"]!.DeepClone();
        return AddTileLayerCore(name, existing.Layer.Tileset, tilesetRef);
    }

    /// <summary>
    /// Добавляет в комнату новый пустой тайл-слой с тайлсетом из указанного .yy-файла —
    /// даже если в комнате ещё нет ни одного тайл-слоя.
    /// </summary>
    public TileLayer AddTileLayer(string name, string tilesetYyPath)
    {
        // The tileset is loaded before anything else, so a load failure throws without changing
        // the room.
        Tileset tileset = GameMakerTileset.Load(tilesetYyPath, ProjectRoot)
            ?? throw new InvalidDataException("Не удалось загрузить тайлсет: " + tilesetYyPath);
        // The tileset reference stores a path relative to the project root, with forward slashes
        // on every platform.
        string relativePath = Path.GetRelativePath(ProjectRoot, tilesetYyPath).Replace('\\', '/');
        JsonObject tilesetRef = new()
        {
            ["name"] = tileset.Name,
            ["path"] = relativePath,
        };
        return AddTileLayerCore(name, tileset, tilesetRef);
    }

    private TileLayer AddTileLayerCore(string name, Tileset tileset, JsonObject tilesetId)
    {
        // A blank or whitespace-only name becomes "Tiles" before it is made unique.
        name = EnsureUniqueLayerName(string.IsNullOrWhiteSpace(name) ? "Tiles" : name);
        // Rounds up to whole tiles so the grid covers the room: a 1000-pixel width with 32-pixel
        // tiles gives (1000 + 31) / 32 = 32 columns.
        int gw = (Map.PixelWidth + tileset.TileWidth - 1) / tileset.TileWidth;
        int gh = (Map.PixelHeight + tileset.TileHeight - 1) / tileset.TileHeight;
        TileLayer layer = new()
        {
            Name = name,
            Width = gw,
            Height = gh,
            Tileset = tileset,
            Cells = new uint[gw * gh],
        };

        // The binding below is marked compressed, so Save replaces this starting array with
        // TileDataCodec.Compress of the layer's cells.
        JsonObject tilesNode = EmptyTilesNode(gw, gh);
        JsonObject layerNode = BuildTileLayerNode(name, NextTopDepth(), tilesetId, tilesNode);
        (_root["layers"] as JsonArray)?.Insert(0, layerNode);
        // Index 0 in both the JSON array and Map.Layers puts the new layer first, and it becomes
        // the active layer.
        Map.Layers.Insert(0, layer);
        Map.ActiveLayerIndex = 0;
        _bindings.Add(new Binding(layer, layerNode, tilesNode, true));
        return layer;
    }

    /// <summary>Глубина для нового слоя поверх всего (depth = min - 100; больше depth — задний план).</summary>
    private int NextTopDepth()
    {
        // Only top-level layers with an integer depth are scanned, and min starts at 100: depths 0
        // and 200 give min 0 and a new depth of -100, while a room with no layers gives 0.
        int min = 100;
        if (_root["layers"] is JsonArray layers)
        {
            foreach (JsonNode? node in layers)
            {
                if (node is JsonObject layer && layer["depth"] is JsonValue value
                    && value.TryGetValue(out int depth))
                {
                    min = Math.Min(min, depth);
                }
            }
        }

        return min - 100;
    }

    private string EnsureUniqueLayerName(string baseName)
    {
        // Names are compared case-insensitively among all layers, nested folders included. If
        // "Tiles" and "Tiles_2" exist, the result is "Tiles_3".
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        if (_root["layers"] is JsonArray layers)
        {
            Collect(layers);
        }

        // Recurses into any object that has a "layers" array, so names inside folders also count
        // as taken.
        void Collect(JsonArray level)
        {
            foreach (JsonNode? node in level)
            {
                if (node is JsonObject layer && GameMakerYy.Name(layer) is string n)
                {
                    names.Add(n);
                }

                if (node is JsonObject folder && folder["layers"] is JsonArray nested)
                {
                    Collect(nested);
                }
            }
        }

        if (!names.Contains(baseName))
        {
            return baseName;
        }

        int i = 2;
        while (names.Contains($"{baseName}_{i}"))
        {
            i++;
        }

        return $"{baseName}_{i}";
    }

    /// <summary>
    /// Builds a compressed tiles object sized gw×gh for a brand-new layer, with no cells set.
    /// </summary>
    internal static JsonObject EmptyTilesNode(int gw, int gh) => new()
    {
        ["SerialiseWidth"] = gw,
        ["SerialiseHeight"] = gh,
        ["TileDataFormat"] = 1,
        ["TileCompressedData"] = new JsonArray(-(gw * gh), 0),
    };

    /// <summary>
    /// Builds a new tile layer object with fixed defaults: visible, placed at 0,0, an explicit
    /// depth and no child layers; the name is stored under both "%Name" and "name".
    /// </summary>
    internal static JsonObject BuildTileLayerNode(string name, int depth, JsonObject tilesetId, JsonObject tilesNode) => new()
    {
        ["$GMRTileLayer"] = "",
        ["%Name"] = name,
        ["depth"] = depth,
        ["effectEnabled"] = true,
        ["effectType"] = null,
        ["gridX"] = 32,
        ["gridY"] = 32,
        ["hierarchyFrozen"] = false,
        ["inheritLayerDepth"] = false,
        ["inheritLayerSettings"] = false,
        ["inheritSubLayers"] = true,
        ["inheritVisibility"] = true,
        ["layers"] = new JsonArray(),
        ["name"] = name,
        ["properties"] = new JsonArray(),
        ["resourceType"] = "GMRTileLayer",
        ["resourceVersion"] = "1.1",
        ["tiles"] = tilesNode,
        ["tilesetId"] = tilesetId,
        ["userdefinedDepth"] = false,
        ["visible"] = true,
        ["x"] = 0,
        ["y"] = 0,
    };

    /// <summary>
    /// Links an editable layer to its layer JSON object and tiles JSON object; WasCompressed
    /// decides which cell format Save writes.
    /// </summary>
    private sealed record Binding(TileLayer Layer, JsonObject LayerNode, JsonObject TilesNode, bool WasCompressed);
}
