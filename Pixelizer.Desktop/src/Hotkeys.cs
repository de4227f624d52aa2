/*
 * Keeps the editor's keyboard shortcuts in one static table. Each action has a fixed id, a
 * localisation key and a default gesture, and a dictionary holds the live gesture for each id. The
 * static constructor fills that dictionary with the defaults, then applies any valid overrides
 * from the JSON file. Resolve maps a key event to an action id, and FindConflict uses the same
 * matching to warn during capture. Set and ResetDefaults change bindings, update the file and
 * raise Changed, while Display turns gestures into short labels.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Avalonia.Input;

namespace Pixelizer.Desktop
{
    /// <summary>Raccourcis clavier rebindables (méthode centralisée :
    /// SpriteEditorView.OnEditorKeyDown s'appuie sur Resolve ; la fenêtre Options édite
    /// les gestes). Persistés dans %AppData%\Fleck\hotkeys.json (seuls
    /// les ids modifiés y sont écrits). Conflit = résolution figée
    /// vers la première action d'une table (FindConflict signale).
    /// Note Avalonia : “+” et “-” se tapent sur la touche OemPlus/
    /// OemMinus (Add/Subtract du pavé numérique y sont ramenés).</summary>
    public static class Hotkeys
    {
        /// <summary>
        /// Id is the key used in Bindings and in the JSON file. Default is what ResetDefaults
        /// restores and what Save compares against.
        /// </summary>
        public sealed record HotkeyAction(string Id, string LocKey, KeyGesture Default);

        /// <summary>
        /// Order matters: Resolve and FindConflict scan this array from the top, so an earlier
        /// entry wins when two actions share a gesture. Defaults that share a key stay distinct
        /// through their modifiers: S (ToolBlur), Ctrl+S (Save) and Ctrl+Shift+S (SaveAs).
        /// </summary>
        public static readonly HotkeyAction[] Actions =
        {
            new("ToolPencil", "HkToolPencil", new KeyGesture(Key.B)),
            new("ToolEraser", "HkToolEraser", new KeyGesture(Key.E)),
            new("ToolBucket", "HkToolBucket", new KeyGesture(Key.G)),
            new("ToolDropper", "HkToolDropper", new KeyGesture(Key.I)),
            new("ToolLine", "HkToolLine", new KeyGesture(Key.L)),
            new("ToolRect", "HkToolRect", new KeyGesture(Key.U)),
            new("ToolEllipse", "HkToolEllipse", new KeyGesture(Key.O)),
            new("ToolSelect", "HkToolSelect", new KeyGesture(Key.M)),
            new("ToolMove", "HkToolMove", new KeyGesture(Key.V)),
            new("ToolText", "HkToolText", new KeyGesture(Key.T)),
            new("ToolDither", "HkToolDither", new KeyGesture(Key.D)),
            new("ToolBlur", "HkToolBlur", new KeyGesture(Key.S)),
            new("Undo", "HkUndo", new KeyGesture(Key.Z, KeyModifiers.Control)),
            new("Redo", "HkRedo", new KeyGesture(Key.Y, KeyModifiers.Control)),
            new("Save", "HkSave", new KeyGesture(Key.S, KeyModifiers.Control)),
            new("SaveAs", "HkSaveAs", new KeyGesture(Key.S, KeyModifiers.Control | KeyModifiers.Shift)),
            new("SelectAll", "HkSelectAll", new KeyGesture(Key.A, KeyModifiers.Control)),
            new("Deselect", "HkDeselect", new KeyGesture(Key.Escape)),
            new("DeleteSelection", "HkDeleteSelection", new KeyGesture(Key.Delete)),
            new("RotateCw", "HkRotateCw", new KeyGesture(Key.R)),
            new("RotateCcw", "HkRotateCcw", new KeyGesture(Key.R, KeyModifiers.Shift)),
            new("MirrorX", "HkMirrorX", new KeyGesture(Key.X)),
            new("GridToggle", "HkGridToggle", new KeyGesture(Key.H)),
            new("PixelPerfect", "HkPixelPerfect", new KeyGesture(Key.P)),
            new("PalPrev", "HkPalPrev", new KeyGesture(Key.OemComma)),
            new("PalNext", "HkPalNext", new KeyGesture(Key.OemPeriod)),
            new("SwapColors", "HkSwapColors", new KeyGesture(Key.C)),
            new("BrushBigger", "HkBrushBigger", new KeyGesture(Key.OemCloseBrackets)),
            new("BrushSmaller", "HkBrushSmaller", new KeyGesture(Key.OemOpenBrackets)),
            new("ZoomIn", "HkZoomIn", new KeyGesture(Key.OemPlus)),
            new("ZoomOut", "HkZoomOut", new KeyGesture(Key.OemMinus)),
            new("ZoomFit", "HkZoomFit", new KeyGesture(Key.D0)),
            new("PrevFrame", "HkPrevFrame", new KeyGesture(Key.Left)),
            new("NextFrame", "HkNextFrame", new KeyGesture(Key.Right)),
            new("PlayToggle", "HkPlayToggle", new KeyGesture(Key.Enter)),
            new("FrameAdd", "HkFrameAdd", new KeyGesture(Key.N, KeyModifiers.Alt)),
            new("FrameDuplicate", "HkFrameDuplicate", new KeyGesture(Key.D, KeyModifiers.Alt)),
            new("OnionSkin", "HkOnionSkin", new KeyGesture(Key.F7)),
        };

        private static readonly string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
            "Fleck");
        private static readonly string PathJson = Path.Combine(Dir, "hotkeys.json");
        /// <summary>
        /// Live gesture for each action id. After the static constructor every id from Actions is
        /// present, so a lookup by a valid id never misses.
        /// </summary>
        private static readonly Dictionary<string, KeyGesture> Bindings = new();

        static Hotkeys()
        {
            // Defaults go in first, so a missing, unreadable or partial file still leaves a
            // complete table.
            foreach (var action in Actions) Bindings[action.Id] = action.Default;
            try
            {
                if (File.Exists(PathJson))
                {
                    var serialized = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(PathJson));
                    if (serialized != null)
                        foreach (var (id, text) in serialized)
                            if (Bindings.ContainsKey(id) && TryParse(text, out var gesture))
                                Bindings[id] = gesture;
                }
            }
            catch { }
        }

        /// <summary>Émis après Set/ResetDefaults (les subscribers doivent tolérer l'appel hors fenêtre ouverte).</summary>
        public static event Action? Changed;

        /// <summary>
        /// Throws KeyNotFoundException for an id that is not in Actions, as the dictionary indexer
        /// does.
        /// </summary>
        public static KeyGesture Get(string id) => Bindings[id];

        /// <summary>Action id pour l'<paramref name="e"/> reçue, ou null. En cas
        /// de conflict gesture-local (deux actions partagent le même geste), la
        /// première action de la table gagne.</summary>
        public static string? Resolve(KeyEventArgs e)
        {
            // Both sides go through Normalize. A numpad Add press matches a binding stored as
            // OemPlus, and Backspace matches Delete.
            var key = Normalize(e.Key);
            foreach (var action in Actions)
            {
                var g = Bindings[action.Id];
                // Modifiers must be equal, not merely included, so Ctrl+Shift+Z does not trigger
                // Ctrl+Z.
                if (Normalize(g.Key) == key && g.KeyModifiers == e.KeyModifiers)
                    return action.Id;
            }
            return null;
        }

        /// <summary>L'id déjà lié au geste choisi, sauf <paramref name="exceptId"/>,
        /// pour l'avertissement à la capture d'un raccourci.</summary>
        public static string? FindConflict(KeyGesture gesture, string exceptId)
        {
            // Uses the same matching rule as Resolve but skips the action being edited. Returns
            // the first other action in table order, or null.
            foreach (var action in Actions)
                if (action.Id != exceptId &&
                    Normalize(Bindings[action.Id].Key) == Normalize(gesture.Key) &&
                    Bindings[action.Id].KeyModifiers == gesture.KeyModifiers)
                    return action.Id;
            return null;
        }

        public static void Set(string id, KeyGesture gesture)
        {
            // An unknown id is ignored: nothing is saved and Changed is not raised.
            if (!Bindings.ContainsKey(id)) return;
            Bindings[id] = gesture;
            // The file is rewritten before listeners are notified.
            Save();
            Changed?.Invoke();
        }

        public static void ResetDefaults()
        {
            foreach (var action in Actions) Bindings[action.Id] = action.Default;
            // With every binding back at its default, the file has nothing to hold, so it is
            // removed. A failed delete is ignored, and the in-memory reset still stands.
            try { File.Delete(PathJson); } catch { }
            Changed?.Invoke();
        }

        public static string Display(string id) => Display(Bindings[id]);

        /// <summary>
        /// Prefixes are added in a fixed order (Ctrl, Alt, Shift, Win), so Control|Shift with S
        /// gives "Ctrl+Shift+S". The key is not normalized here, so a gesture holding Add still
        /// shows "+".
        /// </summary>
        public static string Display(KeyGesture gesture)
        {
            string s = "";
            if (gesture.KeyModifiers.HasFlag(KeyModifiers.Control)) s += "Ctrl+";
            if (gesture.KeyModifiers.HasFlag(KeyModifiers.Alt)) s += "Alt+";
            if (gesture.KeyModifiers.HasFlag(KeyModifiers.Shift)) s += "Shift+";
            if (gesture.KeyModifiers.HasFlag(KeyModifiers.Meta)) s += "Win+";
            return s + FriendlyKey(gesture.Key);
        }

        private static string FriendlyKey(Key key)
        {
            // The range test and subtraction treat D0 to D9 as consecutive enum values. Key.D3
            // gives '0' + 3, which is "3", and NumPad7 likewise becomes "Num7".
            if ((int)key >= (int)Key.D0 && (int)key <= (int)Key.D9) return ((char)('0' + (key - Key.D0))).ToString();
            if ((int)key >= (int)Key.NumPad0 && (int)key <= (int)Key.NumPad9) return "Num" + (key - Key.NumPad0);
            return key switch
            {
                Key.OemPlus or Key.Add => "+",
                Key.OemMinus or Key.Subtract => "−",
                Key.OemOpenBrackets => "[",
                Key.OemCloseBrackets => "]",
                Key.OemComma => ",",
                Key.OemPeriod => ".",
                Key.Escape => "Esc",
                Key.Delete => "Del",
                Key.Back => "Backspace",
                Key.Enter => "Enter",
                _ => key.ToString(),
            };
        }

        /// <summary>
        /// Folds keys that count as the same shortcut: Add and Subtract onto OemPlus and OemMinus,
        /// NumPad0 onto D0, and Back onto Delete. Only matching uses this; stored and displayed
        /// gestures keep their own key.
        /// </summary>
        private static Key Normalize(Key key)
        {
            return key switch
            {
                Key.Add => Key.OemPlus,
                Key.Subtract => Key.OemMinus,
                Key.NumPad0 => Key.D0,
                Key.Back => Key.Delete,
                _ => key,
            };
        }

        private static bool TryParse(string text, out KeyGesture gesture)
        {
            try
            {
                // Any parse exception becomes false with a Key.None placeholder, so the caller
                // keeps the default.
                gesture = KeyGesture.Parse(text);
                return true;
            }
            catch
            {
                gesture = new KeyGesture(Key.None);
                return false;
            }
        }

        private static void Save()
        {
            try
            {
                Directory.CreateDirectory(Dir);
                // Only actions whose key or modifiers differ from the default are written, keyed
                // by id. The raw key is compared, so a binding set to Add instead of the default
                // OemPlus still counts as changed.
                var diff = Actions.Where(a => Bindings[a.Id].Key != a.Default.Key || Bindings[a.Id].KeyModifiers != a.Default.KeyModifiers)
                    .ToDictionary(a => a.Id, a => Bindings[a.Id].ToString());
                // Replaces the whole file, and the static constructor parses this text on the next
                // launch. Errors are swallowed, so a failed write loses only persistence, not the
                // in-memory binding.
                File.WriteAllText(PathJson, JsonSerializer.Serialize(diff));
            }
            catch { }
        }
    }
}
