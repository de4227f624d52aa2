/*
 * Reads a GameMaker .yyp project as JSON to list the resources whose paths sit under rooms/ or
 * tilesets/, and adds new rooms to it. CreateRoom loads the chosen tileset and sizes an empty tile
 * grid to cover the requested pixel size. It writes the room's .yy under rooms/<name>/, and only
 * after that reopens the .yyp to add the room to its resources and room order. The project file is
 * parsed again on every call and never cached, so each method works from what is on disk. Paths
 * are stored in the project with forward slashes and returned as full platform paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace Pixelizer.Core.Tiles.GameMaker;

/// <summary>Обнаружение комнат проекта GameMaker, тайлсетов и создание новой комнаты с регистрацией в .yyp.</summary>
public static class GameMakerProject
{
    public static IReadOnlyList<GameMakerRoomRef> ListRooms(string yypPath)
    {
        // Normalizing first makes the directory below a full path, so each returned .yy path is
        // absolute even when the caller passed a relative one.
        yypPath = Path.GetFullPath(yypPath);
        JsonObject p = GameMakerYy.Parse(yypPath);
        string? base_ = Path.GetDirectoryName(yypPath);
        List<GameMakerRoomRef> list = new();
        // A project without a resources array yields an empty list rather than an error.
        if ((p["resources"] as JsonArray) is not { } resources)
        {
            return list;
        }
        foreach (JsonNode? node in resources)
        {
            // Entries are read as { id: { name, path } }; any entry of another shape is skipped.
            if (node is not JsonObject wrapper || wrapper["id"] is not JsonObject id)
            {
                continue;
            }
            string? relPath = (id["path"] as JsonValue)?.GetValue<string>();
            // Backslashes are folded to slashes only for this prefix test, and case is ignored, so
            // both "rooms/a/a.yy" and "Rooms\a\a.yy" match.
            if (relPath == null || !relPath.Replace('\\', '/').StartsWith("rooms/", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // With no name in the entry, the file name is used instead, e.g. "rooms/r1/r1.yy"
            // gives "r1".
            string name = (id["name"] as JsonValue)?.GetValue<string>() ?? Path.GetFileNameWithoutExtension(relPath);
            // The stored path is relative to the folder holding the .yyp.
            string fullYy = Path.GetFullPath(Path.Combine(base_!, relPath.Replace('/', Path.DirectorySeparatorChar)));
            list.Add(new GameMakerRoomRef(name, fullYy));
        }
        return list;
    }

    /// <summary>Ресурсы проекта, чей путь лежит в папке tilesets/.</summary>
    public static IReadOnlyList<GameMakerRoomRef> ListTilesets(string yypPath)
    {
        // Same walk as ListRooms, but it keeps entries under tilesets/; each result still carries
        // a name and a full .yy path in a GameMakerRoomRef.
        yypPath = Path.GetFullPath(yypPath);
        JsonObject p = GameMakerYy.Parse(yypPath);
        string? base_ = Path.GetDirectoryName(yypPath);
        List<GameMakerRoomRef> list = new();
        if ((p["resources"] as JsonArray) is not { } resources)
        {
            return list;
        }
        foreach (JsonNode? node in resources)
        {
            if (node is not JsonObject wrapper || wrapper["id"] is not JsonObject id)
            {
                continue;
            }
            string? relPath = (id["path"] as JsonValue)?.GetValue<string>();
            if (relPath == null || !relPath.Replace('\\', '/').StartsWith("tilesets/", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            string name = (id["name"] as JsonValue)?.GetValue<string>() ?? Path.GetFileNameWithoutExtension(relPath);
            string fullYy = Path.GetFullPath(Path.Combine(base_!, relPath.Replace('/', Path.DirectorySeparatorChar)));
            list.Add(new GameMakerRoomRef(name, fullYy));
        }
        return list;
    }

    /// <summary>
    /// Searches only the folder itself, not subfolders, and returns null if there is no .yyp; with
    /// several, the one returned depends on enumeration order.
    /// </summary>
    public static string? FindProjectFile(string projectDir) => Directory.EnumerateFiles(projectDir, "*.yyp", SearchOption.TopDirectoryOnly).FirstOrDefault();

    /// <summary>Создать комнату GameMaker с тайлкартой из тайлсета, зарегистрировать её в .yyp. Возвращает путь к .yy созданной комнаты.</summary>
    public static string CreateRoom(string yypPath, string roomName, string tilesetYyPath, int width = 1024, int height = 768)
    {
        yypPath = Path.GetFullPath(yypPath);
        string projDir = Path.GetDirectoryName(yypPath)!;
        // Cleaned before any path is built, so the folder, the file and the project entries all
        // use the same name.
        roomName = SanitizeName(roomName);
        // A null result from the loader becomes InvalidDataException before anything is written to
        // disk.
        Tileset tileset = GameMakerTileset.Load(tilesetYyPath, projDir) ?? throw new InvalidDataException($"Не удалось загрузить тайлсет: {tilesetYyPath}");
        string roomDir = Path.Combine(projDir, "rooms", roomName);
        string yy = Path.Combine(roomDir, roomName + ".yy");
        // Refusing an existing .yy keeps a room from being overwritten; the check looks only at
        // the file, not at entries already in the .yyp.
        if (File.Exists(yy))
        {
            throw new IOException($"Комната «{roomName}» уже существует.");
        }

        // Ceiling division makes the grid cover the whole room: a width of 1000 with 32-pixel
        // tiles gives (1000 + 31) / 32 = 32 cells, or 1024 pixels.
        int gw = (width + tileset.TileWidth - 1) / tileset.TileWidth;
        int gh = (height + tileset.TileHeight - 1) / tileset.TileHeight;
        // The tileset reference is stored relative to the project folder with forward slashes, the
        // same form the listing methods read back.
        string tilesetRel = Path.GetRelativePath(projDir, Path.GetFullPath(tilesetYyPath)).Replace('\\', '/');

        JsonObject tilesetId = new() { ["name"] = tileset.Name, ["path"] = tilesetRel };

        JsonObject room = BuildRoomNode(roomName, width, height, gw, gh, tilesetId);
        // The room file is written before the project is touched, so if saving the .yy throws, the
        // .yyp is left unchanged.
        Directory.CreateDirectory(roomDir);
        GameMakerYy.Save(yy, room);
        RegisterRoomInProject(yypPath, roomName);
        return yy;
    }

    private static string SanitizeName(string name)
    {
        // After trimming, every character that is not a letter, digit or underscore becomes an
        // underscore, e.g. " My Room-2 " becomes "My_Room_2"; null or blank input falls back to
        // "room_new".
        string chars = new((name ?? "").Trim().Select(c => char.IsLetterOrDigit(c) || c == '_' ? c : '_').ToArray());
        return string.IsNullOrWhiteSpace(chars) ? "room_new" : chars;
    }

    private static void RegisterRoomInProject(string yypPath, string roomName)
    {
        JsonObject p = GameMakerYy.Parse(yypPath);
        // Built with forward slashes, the form ResourceExists compares against.
        string relYy = $"rooms/{roomName}/{roomName}.yy";
        // The resource is added only when no entry has the same path, so registering twice does
        // not duplicate it; a project without a resources array gets no entry.
        if (p["resources"] is JsonArray resources && !ResourceExists(resources, relYy))
        {
            resources.Add(new JsonObject { ["id"] = new JsonObject { ["name"] = roomName, ["path"] = relYy } });
        }
        // Appended only if the array exists, and with no duplicate check, unlike resources.
        if (p["RoomOrderNodes"] is JsonArray order)
        {
            order.Add(new JsonObject { ["roomId"] = new JsonObject { ["name"] = roomName, ["path"] = relYy } });
        }
        GameMakerYy.Save(yypPath, p);
    }

    private static bool ResourceExists(JsonArray resources, string relPath)
    {
        foreach (JsonNode? n in resources)
        {
            if (n is JsonObject wrapper && wrapper["id"] is JsonObject id)
            {
                // Stored paths are normalized to forward slashes, but the comparison is
                // case-sensitive.
                if ((id["path"] as JsonValue)?.GetValue<string>()?.Replace('\\', '/') == relPath)
                {
                    return true;
                }
            }
        }
        return false;
    }

    private static JsonObject BuildRoomNode(string name, int width, int height, int gw, int gh, JsonObject tilesetId)
    {
        JsonArray views = new();
        // Eight view entries, all hidden and with the same fixed values; they do not follow width
        // or height.
        for (int i = 0; i < 8; i++)
        {
            views.Add(new JsonObject
            {
                ["hborder"] = 32,
                ["hport"] = 768,
                ["hspeed"] = -1,
                ["hview"] = 768,
                ["inherit"] = false,
                ["objectId"] = null,
                ["vborder"] = 32,
                ["visible"] = false,
                ["vspeed"] = -1,
                ["wport"] = 1024,
                ["wview"] = 1024,
                ["xport"] = 0,
                ["xview"] = 0,
                ["yport"] = 0,
                ["yview"] = 0
            });
        }

        JsonObject instanceLayer = new()
        {
            ["$GMRInstanceLayer"] = "",
            ["%Name"] = "Instances",
            ["depth"] = 0,
            ["effectEnabled"] = true,
            ["effectType"] = null,
            ["gridX"] = 32,
            ["gridY"] = 32,
            ["hierarchyFrozen"] = false,
            ["inheritLayerDepth"] = false,
            ["inheritLayerSettings"] = false,
            ["inheritSubLayers"] = true,
            ["inheritVisibility"] = true,
            ["instances"] = new JsonArray(),
            ["layers"] = new JsonArray(),
            ["name"] = "Instances",
            ["properties"] = new JsonArray(),
            ["resourceType"] = "GMRInstanceLayer",
            ["resourceVersion"] = "2.0",
            ["userdefinedDepth"] = false,
            ["visible"] = true
        };

        // The tile layer starts with empty cells over the full gw x gh grid, at depth 100 with the
        // given tileset reference.
        JsonObject tileLayer = GameMakerRoom.BuildTileLayerNode("Tiles_1", 100, tilesetId, GameMakerRoom.EmptyTilesNode(gw, gh));

        // The tile layer is listed before the instance layer; the requested pixel size goes only
        // into roomSettings, and views stay disabled.
        return new JsonObject
        {
            ["$GMRoom"] = "v1",
            ["%Name"] = name,
            ["creationCodeFile"] = "",
            ["inheritCode"] = false,
            ["inheritCreationOrder"] = false,
            ["inheritLayers"] = false,
            ["instanceCreationOrder"] = new JsonArray(),
            ["isDnd"] = false,
            ["layers"] = new JsonArray { tileLayer, instanceLayer },
            ["name"] = name,
            ["parent"] = new JsonObject { ["name"] = "Rooms", ["path"] = "folders/Rooms.yy" },
            ["parentRoom"] = null,
            ["physicsSettings"] = new JsonObject
            {
                ["inheritPhysicsSettings"] = false,
                ["PhysicsWorld"] = false,
                ["PhysicsWorldGravityX"] = 0.0,
                ["PhysicsWorldGravityY"] = 10.0,
                ["PhysicsWorldPixToMetres"] = 0.1
            },
            ["resourceType"] = "GMRoom",
            ["resourceVersion"] = "2.0",
            ["roomSettings"] = new JsonObject
            {
                ["Height"] = height,
                ["inheritRoomSettings"] = false,
                ["persistent"] = false,
                ["Width"] = width
            },
            ["sequenceId"] = null,
            ["views"] = views,
            ["viewSettings"] = new JsonObject
            {
                ["clearDisplayBuffer"] = true,
                ["clearViewBackground"] = false,
                ["enableViews"] = false,
                ["inheritViewSettings"] = false
            },
            ["volume"] = 1.0
        };
    }
}
