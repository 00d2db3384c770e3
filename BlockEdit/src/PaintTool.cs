/*
 * Implements the painting tool, which recolours occupied blocks and never adds or removes them.
 * Three toggle buttons choose Paint, Fill or Color Pick, and PaintMode reads them back on each
 * call. HandleInput applies the mode to the block at the editor cursor when the main action is
 * used. HandleTouch paints along a held stroke and HandleGesture handles taps, while Fill runs a
 * flood fill across face-connected blocks from one start block. Block values hold the palette
 * index plus one, with 0 as an empty cell, so painting and picking both shift by one.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using PixelEngine;

namespace BlockEdit
{
    public class PaintTool : EditTool
    {
        /// <summary>
        /// Unlike DrawTool's mode, this does not check whether the tool is current; Color Pick is
        /// the fallback when neither other button is pressed.
        /// </summary>
        public EPaintMode PaintMode
        {
            get
            {
                if (paintModePaintButton.Pressed)
                    return EPaintMode.Paint;
                else if (paintModeFillButton.Pressed)
                    return EPaintMode.Fill;
                else
                    return EPaintMode.ColorPick;
            }
        }

        public override string DoitImageName
        {
            get
            {
                switch (PaintMode)
                {
                    case EPaintMode.Paint:
                        return "DrawModePaint";
                    case EPaintMode.Fill:
                        return "ToolModeFill";
                    case EPaintMode.ColorPick:
                        return "ToolModeColorPick";
                }
                return null;
            }
        }

        /// <summary>
        /// The cell painted last in the current stroke. An X of -1 means no cell has been painted
        /// yet in this stroke, and HandleTouch resets it on release.
        /// </summary>
        Vector3 lastPaintPos = new Vector3(-1);

        VerticalStack paintModeStack;
        ToolTouchButton paintModePaintButton;
        ToolTouchButton paintModeFillButton;
        ToolTouchButton paintModeColorPickButton;

        public PaintTool()
        {
            paintModeStack = new VerticalStack()
            {
                HorizontalAlignment = EHorizontalAlignment.Right,
                VerticalPadding = PixGame.PixelScale
            };
            ToolUI = paintModeStack;

            HorizontalStack paintModeButtonStack = new HorizontalStack()
            {
                HorizontalAlignment = EHorizontalAlignment.Center
            };
            paintModeStack.Children.Add(paintModeButtonStack);

            paintModeButtonStack.Children.Add(paintModePaintButton = new ToolTouchButton("DrawModePaint")
            {
                IsToggleButton = true,
                ToggleGroup = "PaintMode",
                ToolText = "Paint Blocks"
            });

            paintModeButtonStack.Children.Add(paintModeFillButton = new ToolTouchButton("ToolModeFill")
            {
                IsToggleButton = true,
                ToggleGroup = "PaintMode",
                ToolText = "Fill Area"
            });

            paintModeButtonStack.Children.Add(paintModeColorPickButton = new ToolTouchButton("ToolModeColorPick")
            {
                IsToggleButton = true,
                ToggleGroup = "PaintMode",
                ToolText = "Pick Color From Model"
            });


            HorizontalStack helpStack = new HorizontalStack()
            {
                HorizontalAlignment = EHorizontalAlignment.Center
            };
            paintModeStack.Children.Add(helpStack);

            helpStack.Children.Add(new ImageTouchButton("ShowHelp", "Help"));

            // The tool starts in Paint mode.
            paintModePaintButton.SetPressed(true);
        }

        public override void HandleInput(PixInputManager inputManager)
        {
            if (inputManager.WasClicked("ShowHelp"))
            {
                PixGame.Instance.PlaySound("MenuSelect");
                BlockEditor.Instance.ShowContinuePopup("Paint Mode: Tap or drag to paint blocks the current color.\n\nFill mode: Tap to fill an area of the model with the current color.\n\nColor Pick Mode: Tap a block to select it as the current color.");
            }

            switch (PaintMode)
            {
                case EPaintMode.Paint:
                    // Only occupied cells whose color differs are repainted, and BeginUndo is
                    // called just before each such change. Holding the button over one cell
                    // therefore opens at most one undo step for it.
                    if (inputManager.IsDown("ToolMainAction"))
                    {
                        if (BlockEditor.Instance.Model.Blocks[BlockEditor.Instance.CursorX][BlockEditor.Instance.CursorY][BlockEditor.Instance.CursorZ] > 0)
                        {
                            if (BlockEditor.Instance.Model.Blocks[BlockEditor.Instance.CursorX][BlockEditor.Instance.CursorY][BlockEditor.Instance.CursorZ]
                                != BlockEditor.Instance.PaletteInterface.SelectedColorIndex + 1)
                            {
                                BlockEditor.Instance.BeginUndo();
                                BlockEditor.Instance.ReAddBlock(BlockEditor.Instance.CursorX, BlockEditor.Instance.CursorY, BlockEditor.Instance.CursorZ,
                                    (byte)(BlockEditor.Instance.PaletteInterface.SelectedColorIndex + 1));
                            }
                        }
                    }
                    break;
                case EPaintMode.Fill:
                    // Fill only starts from an occupied cell. The undo step is opened even when
                    // the colors already match and nothing is filled.
                    if (inputManager.WasClicked("ToolMainAction"))
                    {
                        byte oldColor = BlockEditor.Instance.Model.Blocks[BlockEditor.Instance.CursorX][BlockEditor.Instance.CursorY][BlockEditor.Instance.CursorZ];
                        if (oldColor > 0)
                        {
                            PixGame.Instance.PlaySound("MenuSelect");
                            BlockEditor.Instance.BeginUndo();
                            byte newColor = (byte)(BlockEditor.Instance.PaletteInterface.SelectedColorIndex + 1);
                            if (oldColor != newColor)
                            {
                                // The cursor coordinates are cast to byte for VoxelIndex, so each
                                // one has to fit in 0 to 255.
                                Fill((byte)BlockEditor.Instance.CursorX, (byte)BlockEditor.Instance.CursorY, (byte)BlockEditor.Instance.CursorZ, oldColor, newColor);
                            }
                            // Called once after all cells are written, including when nothing
                            // changed.
                            BlockEditor.Instance.UpdateModel();
                        }
                    }
                    break;
                case EPaintMode.ColorPick:
                    if (inputManager.WasClicked("ToolMainAction"))
                    {
                        byte col = BlockEditor.Instance.Model.Blocks[BlockEditor.Instance.CursorX][BlockEditor.Instance.CursorY][BlockEditor.Instance.CursorZ];
                        if (col > 0)
                        {
                            PixGame.Instance.PlaySound("MenuSelect");
                            // Block value 5 selects palette index 4.
                            BlockEditor.Instance.PaletteInterface.SelectColorIndex(col - 1);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Out targets shared by HandleTouch and HandleGesture.
        /// </summary>
        int x, y, z;
        public override bool HandleTouch(PixTouch touch)
        {
            switch (PaintMode)
            {
                case EPaintMode.Paint:
                    switch (touch.TouchState)
                    {
                        case EPixTouchState.Held:
                            // Empty cells under the pointer are skipped, so a stroke across a gap
                            // paints only the blocks on either side of it.
                            if (BlockEditor.Instance.GetModelBlockPosition(touch.Position, out x, out y, out z))
                            {
                                if (BlockEditor.Instance.Model.Blocks[x][y][z] > 0)
                                {
                                    // The first painted cell of a stroke seeds the distance check
                                    // below.
                                    if (lastPaintPos.X == -1)
                                    {
                                        lastPaintPos = new Vector3(x, y, z);
                                    }
                                    // Jumps of 5 or more cells from the last painted cell are
                                    // ignored and do not move lastPaintPos. From (3,3,3), the cell
                                    // (3,3,6) is 3 away and gets painted, while (3,3,9) is 6 away
                                    // and is skipped.
                                    if (Vector3.Distance(new Vector3(x, y, z), lastPaintPos) < 5)
                                    {
                                        if (BlockEditor.Instance.Model.Blocks[x][y][z] != BlockEditor.Instance.PaletteInterface.SelectedColorIndex + 1)
                                        {
                                            BlockEditor.Instance.ReAddBlock(x, y, z, (byte)(BlockEditor.Instance.PaletteInterface.SelectedColorIndex + 1));
                                        }
                                        lastPaintPos = new Vector3(x, y, z);
                                    }
                                }

                            }
                            break;
                        case EPixTouchState.Pressed:
                            // Opens the undo step before any Held event of this stroke repaints
                            // cells.
                            BlockEditor.Instance.BeginUndo();
                            break;
                        case EPixTouchState.Released:
                            // Resets the stroke and moves the cursor to the block under the
                            // release point.
                            lastPaintPos = new Vector3(-1);
                            if (BlockEditor.Instance.GetModelBlockPosition(touch.Position, out x, out y, out z))
                            {
                                PixGame.Instance.PlaySound("MenuSelect");
                                BlockEditor.Instance.CursorX = x;
                                BlockEditor.Instance.CursorY = y;
                                BlockEditor.Instance.CursorZ = z;
                            }
                            break;
                    }
                    break;
            }

            return true;
        }

        public override bool HandleGesture(PixGesture gesture)
        {
            if (gesture.GestureType == EPixGestureType.Click)
            {
                switch (PaintMode)
                {
                    case EPaintMode.Paint:

                        // A tap in Paint mode recolours one occupied block, and it opens an undo
                        // step only when the color changes.
                        if (BlockEditor.Instance.GetModelBlockPosition(gesture.Position, out x, out y, out z))
                        {
                            if (BlockEditor.Instance.Model.Blocks[x][y][z] > 0
                                && BlockEditor.Instance.Model.Blocks[x][y][z] != BlockEditor.Instance.PaletteInterface.SelectedColorIndex + 1)
                            {
                                BlockEditor.Instance.BeginUndo();
                                BlockEditor.Instance.UpdateBlock(x, y, z, (byte)(BlockEditor.Instance.PaletteInterface.SelectedColorIndex + 1));
                            }
                        }

                        break;
                    case EPaintMode.Fill:
                        // Works like the Fill branch of HandleInput, but starts from the tapped
                        // block instead of the cursor.
                        if (BlockEditor.Instance.GetModelBlockPosition(gesture.Position, out x, out y, out z))
                        {
                            byte oldColor = BlockEditor.Instance.Model.Blocks[x][y][z];
                            if (oldColor > 0)
                            {
                                PixGame.Instance.PlaySound("MenuSelect");
                                BlockEditor.Instance.BeginUndo();
                                byte newColor = (byte)(BlockEditor.Instance.PaletteInterface.SelectedColorIndex + 1);
                                if (oldColor != newColor)
                                {
                                    Fill((byte)x, (byte)y, (byte)z, oldColor, newColor);
                                }
                            }
                        }
                        break;
                    case EPaintMode.ColorPick:
                        if (BlockEditor.Instance.GetModelBlockPosition(gesture.Position, out x, out y, out z))
                        {
                            byte col = BlockEditor.Instance.Model.Blocks[x][y][z];
                            if (col > 0)
                            {
                                PixGame.Instance.PlaySound("MenuSelect");
                                BlockEditor.Instance.PaletteInterface.SelectColorIndex(col - 1);
                            }
                        }
                        break;
                }
            }
            return true;
        }

        /// <summary>
        /// Cell coordinates stored as bytes for the flood fill stack, so each axis must fit in 0 to
        /// 255.
        /// </summary>
        struct VoxelIndex
        {
            public byte X, Y, Z;

            public VoxelIndex(byte x, byte y, byte z)
            {
                X = x;
                Y = y;
                Z = z;
            }
        }

        public override void CancelDrag()
        {}



        /// <summary>
        /// An iterative flood fill that uses an explicit stack instead of recursion. Each cell is
        /// recoloured before it is pushed, so it no longer matches oldColor and is never pushed
        /// twice. This relies on oldColor differing from fillColor, which both callers check first.
        /// </summary>
        void Fill(byte x, byte y, byte z, byte oldColor, byte fillColor)
        {
            Stack<VoxelIndex> stack = new Stack<VoxelIndex>();
            BlockEditor.Instance.ReAddBlock(x, y, z, fillColor);

            stack.Push(new VoxelIndex(x, y, z));

            while (stack.Count > 0)
            {
                VoxelIndex index = stack.Pop();
                // Scans the 3x3x3 cube around the popped cell but keeps only its six face
                // neighbours.
                for (int i = index.X - 1; i <= index.X + 1; i++)
                {
                    for (int j = index.Y - 1; j <= index.Y + 1; j++)
                    {
                        for (int k = index.Z - 1; k <= index.Z + 1; k++)
                        {
                            // adj counts how many axes equal the centre: (x+1, y, z) gives 2 and
                            // is kept, (x+1, y+1, z) gives 1 and is skipped as an edge or corner
                            // neighbour, and the centre gives 3 and is skipped below.
                            int adj = 0;
                            if (i == index.X) adj++;
                            if (j == index.Y) adj++;
                            if (k == index.Z) adj++;
                            if (adj < 2)
                                continue;
                            if (i == index.X && j == index.Y && k == index.Z)
                                continue;

                            // i, j and k can lie one outside the model here, for example -1 when
                            // the popped X is 0, and GetBlock is called with them as they are.
                            byte color = BlockEditor.Instance.Model.GetBlock(i, j, k);
                            if (color == oldColor)
                            {
                                BlockEditor.Instance.ReAddBlock(i, j, k, fillColor);
                                // Recoloured first, then pushed, so its own neighbours are scanned
                                // when it is popped.
                                stack.Push(new VoxelIndex((byte)i, (byte)j, (byte)k));
                            }
                        }
                    }
                }
            }

        }
    }
}
