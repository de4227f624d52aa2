using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Pixelizer.Ai;
using PxImage = Pixelizer.Core.Image;
using Pixelizer.Core.Tilemap;
using Pixelizer.Desktop.Editor.Tilemap;
using Pixelizer.Desktop.Projects;

namespace Pixelizer.Desktop.Editor
{
    public partial class TileMapEditorView : UserControl, IFleckTabView, IUnsavedChangesTab, IProjectDocument
    {
        /// <summary>
        /// One entry per painting tool: the tool value, a display-name resource key, its keyboard
        /// shortcut, and an 8×8 icon of eight strings of eight characters each. In the icons '.' is
        /// left empty while 'O', 'T' and 'F' are three distinct cell kinds; every row must stay
        /// exactly eight characters or the icon grid goes ragged.
        /// </summary>
        private static readonly (Tool t, string name, Key key, string[] art)[] ToolDefs =
        {
            (Tool.Stamp, "TmToolStamp", Key.B, new[]
            {
                "OOOOOOOO",
                "OTTOOFFO",
                "OTTOOFFO",
                "OOOOOOOO",
                "OFFOOTTO",
                "OFFOOTTO",
                "OOOOOOOO",
                "........",
            }),
            (Tool.Fill, "TmToolFill", Key.G, new[]
            {
                ".O....O.",
                ".OFOOFO.",
                ".OFFFFO.",
                "OFFFFFFO",
                ".OFFFFO.",
                "..OFFO..",
                "...OO...",
                "....FF..",
            }),
            (Tool.Erase, "TmToolErase", Key.E, new[]
            {
                "........",
                "....OOO.",
                "...OFFO.",
                "..OFFFO.",
                ".OFFFO..",
                ".OOOO...",
                "........",
                "........",
            }),
            (Tool.Pick, "TmToolPick", Key.I, new[]
            {
                "......OO",
                ".....OFO",
                "....OFO.",
                "...OFO..",
                "..OFO...",
                ".OFO.FF.",
                "OFO.....",
                "OO......",
            }),
        };
        /// <summary>
        /// Fixed (x, y) tile positions visited in array order for the demo; positions repeat no
        /// cell, and (6, 1) does not adjoin the cell before it.
        /// </summary>
        private static readonly (int x, int y)[] DemoPath =
        {
            (1, 1), (2, 1), (3, 1), (1, 2), (3, 2), (1, 3), (2, 3), (3, 3), (4, 3), (5, 3),
            (6, 1),
        };

    }
}
