/*
 * Implements the block drawing tool, with three modes: Add, Delete and Toggle/Move. Three toggle
 * buttons choose the mode, and DrawMode reads them back on every call. HandleInput applies the
 * main action button to the single block at the editor cursor, while touches and gestures drive
 * the pointer. A tap edits one block. A drag records a start cell when the touch is pressed,
 * HandleGesture grows a box into the editor's selection from the drag cells, and the touch release
 * fills or clears the whole box. The fields x, y, z, the start cell and inDraw carry this state
 * between HandleTouch and HandleGesture calls, and CancelDrag drops it.
 */
using System;
using Microsoft.Xna.Framework;
using PixelEngine;

namespace BlockEdit
{
    public class DrawTool : EditTool
    {
        /// <summary>
        /// Right-aligned column with the mode button row above the help button row; the constructor
        /// makes it this tool's ToolUI.
        /// </summary>
        VerticalStack drawModeStack;
        ToolTouchButton drawModeSelectButton;
        ToolTouchButton drawModeAddButton;
        ToolTouchButton drawModeDeleteButton;

        /// <summary>
        /// Set by the constructor to the most recently constructed DrawTool.
        /// </summary>
        public static DrawTool Instance
        { get; private set; }
  
        /// <summary>
        /// Image for the current mode. When this tool is not the editor's current tool, DrawMode is
        /// None, no case matches and null is returned.
        /// </summary>
        public override string DoitImageName
        {
            get
            {
                switch (DrawMode)
                {
                    case EDrawMode.Select:
                        return "BlockToggle";
                    case EDrawMode.Add:
                        return "DrawModeAdd";
                    case EDrawMode.Delete:
                        return "DrawModeDelete";
                }
                return null;
            }
        }

        /// <summary>
        /// Derived on each read from the toggle buttons rather than stored. Select is tested before
        /// Add, and Delete is the fallback when neither is pressed, so Delete is also reported if
        /// no button of the group is pressed.
        /// </summary>
        public EDrawMode DrawMode
        {
            get
            {
                // Returning None here makes every switch on DrawMode in this class do nothing
                // while another tool is active.
                if (BlockEditor.Instance.CurrentEditTool != this)
                    return EDrawMode.None;
                else if (drawModeSelectButton.Pressed)
                {
                    return EDrawMode.Select;
                }
                else if (drawModeAddButton.Pressed)
                {
                    return EDrawMode.Add;
                }
                return EDrawMode.Delete;
            }
        }

        public DrawTool()
        {
            Instance = this;

            drawModeStack = new VerticalStack()
            {
                HorizontalAlignment = EHorizontalAlignment.Right,
                VerticalPadding = PixGame.PixelScale
            };
            ToolUI = drawModeStack;

            HorizontalStack modeButtonStack = new HorizontalStack()
            {
                HorizontalAlignment = EHorizontalAlignment.Center
            };
            drawModeStack.Children.Add(modeButtonStack);

            // All three buttons share the ToggleGroup "DrawMode", and DrawMode reads their Pressed
            // state in the order Select, Add, Delete.
            modeButtonStack.Children.Add(drawModeAddButton = new ToolTouchButton("DrawModeAdd")
            {
                IsToggleButton = true,
                ToggleGroup = "DrawMode",
                ToolText = "Add Mode"
            });

            modeButtonStack.Children.Add(drawModeDeleteButton = new ToolTouchButton("DrawModeDelete")
            {
                IsToggleButton = true,
                ToggleGroup = "DrawMode",
                ToolText = "Delete Mode"
            });

            modeButtonStack.Children.Add(drawModeSelectButton = new ToolTouchButton("DrawModeSelect")
            {
                IsToggleButton = true,
                ToggleGroup = "DrawMode",
                ToolText = "Toggle/Move Mode"
            });

            HorizontalStack helpStack = new HorizontalStack()
            {
                HorizontalAlignment = EHorizontalAlignment.Center
            };
            drawModeStack.Children.Add(helpStack);

            // The help button is found by its name in HandleInput through WasClicked("ShowHelp").
            helpStack.Children.Add(new ImageTouchButton("ShowHelp", "Help"));

            // The tool starts in Add mode, so DrawMode reports Add until the user picks another
            // button.
            drawModeAddButton.SetPressed(true);
        }

        public override void HandleInput(PixInputManager inputManager)
        {
            if (inputManager.WasClicked("ShowHelp"))
            {
                PixGame.Instance.PlaySound("MenuSelect");
                BlockEditor.Instance.ShowContinuePopup("Add mode: Tap to add a block against the touched face\n  or drag to add a volume.\n\nDelete mode: Tap to delete a block or drag to remove a volume.\n\nToggle/Move Mode: Tap to move the cursor. Use the +/- button\n  to toggle the block at the cursor.");
            }

            switch (DrawMode)
            {
                case EDrawMode.Select:
                    if (inputManager.WasClicked("ToolMainAction"))
                    {
                        // Blocks store the palette index plus one because 0 means an empty cell,
                        // so palette index 3 is written as block value 4.
                        byte color = (byte)(BlockEditor.Instance.PaletteInterface.SelectedColorIndex + 1);
                        // Each toggle is its own undo step, opened before the block changes.
                        BlockEditor.Instance.BeginUndo();
                        // Blocks is indexed directly with the cursor, so the cursor is expected to
                        // lie inside the model.
                        if (BlockEditor.Instance.Model.Blocks[BlockEditor.Instance.CursorX][BlockEditor.Instance.CursorY][BlockEditor.Instance.CursorZ] > 0)
                        {
                            BlockEditor.Instance.UpdateBlock(BlockEditor.Instance.CursorX, BlockEditor.Instance.CursorY, BlockEditor.Instance.CursorZ, 0);
                        }
                        else
                        {
                            BlockEditor.Instance.UpdateBlock(BlockEditor.Instance.CursorX, BlockEditor.Instance.CursorY, BlockEditor.Instance.CursorZ, color);
                        }
                        PixGame.Instance.PlaySound("MenuSelect");
                    }
                    break;
                case EDrawMode.Add:
                    // When we get a new action, start a new undo
                    if (inputManager.WasPressed("ToolMainAction"))
                    {
                        PixGame.Instance.PlaySound("MenuSelect");
                        BlockEditor.Instance.BeginUndo();
                    }
                    // While the button stays down, the cursor cell is rewritten only when its
                    // value differs from the selected color. Holding it over an already painted
                    // cell therefore changes nothing more, and every write of one press falls in
                    // the undo step opened on the press.
                    if (inputManager.IsDown("ToolMainAction"))
                    {
                        if (BlockEditor.Instance.Model.GetBlock(BlockEditor.Instance.CursorX, BlockEditor.Instance.CursorY, BlockEditor.Instance.CursorZ)
                            != BlockEditor.Instance.PaletteInterface.SelectedColorIndex + 1)
                        {
                            BlockEditor.Instance.UpdateBlock(BlockEditor.Instance.CursorX, BlockEditor.Instance.CursorY, BlockEditor.Instance.CursorZ, (byte)(BlockEditor.Instance.PaletteInterface.SelectedColorIndex + 1));
                        }
                    }
                    break;
                case EDrawMode.Delete:
                    if (inputManager.WasPressed("ToolMainAction"))
                    {
                        PixGame.Instance.PlaySound("MenuSelect");
                        BlockEditor.Instance.BeginUndo();
                    }
                    // Clears the cursor cell on every call while the button is held, skipping
                    // cells that are already empty.
                    if (inputManager.IsDown("ToolMainAction"))
                    {
                        if (BlockEditor.Instance.Model.GetBlock(BlockEditor.Instance.CursorX, BlockEditor.Instance.CursorY, BlockEditor.Instance.CursorZ) > 0)
                        {
                            BlockEditor.Instance.UpdateBlock(BlockEditor.Instance.CursorX, BlockEditor.Instance.CursorY, BlockEditor.Instance.CursorZ, 0);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Block coordinates used as out targets by both HandleTouch and HandleGesture; they hold
        /// the last position looked up from a pointer, not the cursor.
        /// </summary>
        int x, y, z;
        /// <summary>
        /// The cell under the pointer when the touch was pressed; HandleGesture moves the cursor
        /// here on the first drag event. It keeps its old value if the press found no in-bounds
        /// cell.
        /// </summary>
        int startX, startY, startZ;
        /// <summary>
        /// True from the first drag event of a stroke until the next press or CancelDrag. It gates
        /// the box commit on release, and the Add and Delete click branches of HandleGesture are
        /// skipped while it is set.
        /// </summary>
        bool inDraw = false;
        /// <summary>
        /// Only Add and Delete react to touches: a press resets the stroke and records its start
        /// cell, and a release after a drag applies the box. It always returns true.
        /// </summary>
        public override bool HandleTouch(PixTouch touch)
        {
            switch (DrawMode)
            {
                case EDrawMode.Add:
                    if (touch.TouchState == EPixTouchState.Pressed)
                    {
                        inDraw = false;

                        // Add mode looks up the empty cell next to the touched face, so new blocks
                        // sit against the surface rather than replacing it.
                        if (BlockEditor.Instance.GetAdjoiningModelBlockPosition(touch.Position, out x, out y, out z))
                        {
                            if (BlockEditor.Instance.Model.IsInBounds(x, y, z))
                            {
                                startX = x;
                                startY = y;
                                startZ = z;
                            }
                        }
                    }
                    else if (touch.TouchState == EPixTouchState.Released && inDraw)
                    {
                        // The box spans SelectionStart to the cursor, inclusive, on each axis.
                        // With SelectionStartX 5 and CursorX 2, x1 is 2 and width is |5-2|+1 = 4,
                        // covering columns 2 to 5; the corners may come in either order.
                        int x1 = Math.Min(BlockEditor.Instance.SelectionStartX, BlockEditor.Instance.CursorX);
                        int y1 = Math.Min(BlockEditor.Instance.SelectionStartY, BlockEditor.Instance.CursorY);
                        int z1 = Math.Min(BlockEditor.Instance.SelectionStartZ, BlockEditor.Instance.CursorZ);

                        int width = Math.Abs(BlockEditor.Instance.SelectionStartX - BlockEditor.Instance.CursorX) + 1;
                        int height = Math.Abs(BlockEditor.Instance.SelectionStartY - BlockEditor.Instance.CursorY) + 1;
                        int length = Math.Abs(BlockEditor.Instance.SelectionStartZ - BlockEditor.Instance.CursorZ) + 1;

                        // The whole box becomes one undo step.
                        BlockEditor.Instance.BeginUndo();
                        // Every cell is written whatever it holds, so blocks already inside the
                        // box take the selected color too.
                        for (int x = x1; x < x1 + width; x++)
                        {
                            for (int y = y1; y < y1 + height; y++)
                            {
                                for (int z = z1; z < z1 + length; z++)
                                {
                                    BlockEditor.Instance.UpdateBlock(x, y, z, (byte)(BlockEditor.Instance.PaletteInterface.SelectedColorIndex + 1));
                                }
                            }
                        }
                        PixGame.Instance.PlaySound("MenuSelect");
                        // Ends the editor selection. inDraw stays true until the next press, so
                        // Add and Delete clicks handled before then are skipped.
                        BlockEditor.Instance.InSelection = false;
                    }
                    break;
                case EDrawMode.Delete:
                    if (touch.TouchState == EPixTouchState.Pressed)
                    {
                        inDraw = false;
                        // Delete mode looks up the touched block itself, not the adjoining empty
                        // cell that Add uses.
                        if (BlockEditor.Instance.GetModelBlockPosition(touch.Position, out x, out y, out z))
                        {
                            if (BlockEditor.Instance.Model.IsInBounds(x, y, z))
                            {
                                startX = x;
                                startY = y;
                                startZ = z;
                            }
                        }
                    }
                    else if (touch.TouchState == EPixTouchState.Released && inDraw)
                    {
                        // The same inclusive box as in Add mode, here cleared to 0.
                        int x1 = Math.Min(BlockEditor.Instance.SelectionStartX, BlockEditor.Instance.CursorX);
                        int y1 = Math.Min(BlockEditor.Instance.SelectionStartY, BlockEditor.Instance.CursorY);
                        int z1 = Math.Min(BlockEditor.Instance.SelectionStartZ, BlockEditor.Instance.CursorZ);

                        int width = Math.Abs(BlockEditor.Instance.SelectionStartX - BlockEditor.Instance.CursorX) + 1;
                        int height = Math.Abs(BlockEditor.Instance.SelectionStartY - BlockEditor.Instance.CursorY) + 1;
                        int length = Math.Abs(BlockEditor.Instance.SelectionStartZ - BlockEditor.Instance.CursorZ) + 1;

                        BlockEditor.Instance.BeginUndo();
                        for (int x = x1; x < x1 + width; x++)
                        {
                            for (int y = y1; y < y1 + height; y++)
                            {
                                for (int z = z1; z < z1 + length; z++)
                                {
                                    BlockEditor.Instance.UpdateBlock(x, y, z, 0);
                                }
                            }
                        }
                        PixGame.Instance.PlaySound("MenuSelect");
                        BlockEditor.Instance.InSelection = false;
                    }
                    break;
            }

            return true;
        }


        /// <summary>
        /// DragMove builds the box in Add and Delete modes, and Click edits one cell or moves the
        /// cursor. It always returns true.
        /// </summary>
        public override bool HandleGesture(PixGesture gesture)
        {
            if (gesture.GestureType == EPixGestureType.DragMove)
            {
                switch (DrawMode)
                {
                    case EDrawMode.Add:
                        // Drag positions that resolve outside the model are ignored, so the cursor
                        // stays at the last in-bounds cell.
                        if (BlockEditor.Instance.GetAdjoiningModelBlockPosition(gesture.Position, out x, out y, out z))
                        {
                            if (BlockEditor.Instance.Model.IsInBounds(x, y, z))
                            {
                                switch (gesture.GestureType)
                                {
                                    case EPixGestureType.DragMove:
                                        // On the first drag event of a stroke, the cursor jumps to
                                        // the cell recorded at press and the selection anchor is
                                        // set to the current drag cell; after only one drag event,
                                        // the box spans those two cells. Later events only move
                                        // the cursor, the box's other corner.
                                        if (!BlockEditor.Instance.InSelection || !inDraw)
                                        {
                                            BlockEditor.Instance.CursorX = startX;
                                            BlockEditor.Instance.CursorY = startY;
                                            BlockEditor.Instance.CursorZ = startZ;
                                            BlockEditor.Instance.InSelection = true;
                                            inDraw = true;
                                            BlockEditor.Instance.SelectionStartX = x;
                                            BlockEditor.Instance.SelectionStartY = y;
                                            BlockEditor.Instance.SelectionStartZ = z;
                                        }
                                        else
                                        {
                                            BlockEditor.Instance.CursorX = x;
                                            BlockEditor.Instance.CursorY = y;
                                            BlockEditor.Instance.CursorZ = z;
                                        }
                                        break;
                                }

                            }
                        }
                        break;
                    case EDrawMode.Delete:
                        // Delete drags track the touched blocks themselves, matching the press
                        // lookup in HandleTouch.
                        if (BlockEditor.Instance.GetModelBlockPosition(gesture.Position, out x, out y, out z))
                        {
                            if (BlockEditor.Instance.Model.IsInBounds(x, y, z))
                            {
                                switch (gesture.GestureType)
                                {
                                    case EPixGestureType.DragMove:
                                        if (!BlockEditor.Instance.InSelection || !inDraw)
                                        {
                                            BlockEditor.Instance.CursorX = startX;
                                            BlockEditor.Instance.CursorY = startY;
                                            BlockEditor.Instance.CursorZ = startZ;
                                            BlockEditor.Instance.InSelection = true;
                                            inDraw = true;
                                            BlockEditor.Instance.SelectionStartX = x;
                                            BlockEditor.Instance.SelectionStartY = y;
                                            BlockEditor.Instance.SelectionStartZ = z;
                                        }
                                        else
                                        {
                                            BlockEditor.Instance.CursorX = x;
                                            BlockEditor.Instance.CursorY = y;
                                            BlockEditor.Instance.CursorZ = z;
                                        }
                                        break;
                                }

                            }
                        }
                        break;
                }
            }

            if (gesture.GestureType == EPixGestureType.Click)
            {
                switch (DrawMode)
                {
                    case EDrawMode.Select:
                        // Select mode only moves the cursor here; the toggle itself happens
                        // through the main action in HandleInput.
                        if (BlockEditor.Instance.GetModelBlockPosition(gesture.Position, out x, out y, out z))
                        {
                            PixGame.Instance.PlaySound("MenuSelect");
                            BlockEditor.Instance.CursorX = x;
                            BlockEditor.Instance.CursorY = y;
                            BlockEditor.Instance.CursorZ = z;
                        }
                        break;
                    case EDrawMode.Add:
                        // Skipped while inDraw is true, that is, after a drag until the next
                        // press.
                        if (!inDraw && BlockEditor.Instance.GetAdjoiningModelBlockPosition(gesture.Position, out x, out y, out z))
                        {
                            if (BlockEditor.Instance.Model.IsInBounds(x, y, z))
                            {
                                PixGame.Instance.PlaySound("MenuSelect");
                                BlockEditor.Instance.BeginUndo();
                                // A tap is a one-block undo step, and the cursor follows the new
                                // block, so the main action in HandleInput then works on it.
                                BlockEditor.Instance.UpdateBlock(x, y, z, (byte)(BlockEditor.Instance.PaletteInterface.SelectedColorIndex + 1));
                                BlockEditor.Instance.CursorX = x;
                                BlockEditor.Instance.CursorY = y;
                                BlockEditor.Instance.CursorZ = z;
                            }
                        }
                        break;
                    case EDrawMode.Delete:
                        // Clears the tapped block as one undo step and moves the cursor onto it.
                        if (!inDraw && BlockEditor.Instance.GetModelBlockPosition(gesture.Position, out x, out y, out z))
                        {
                            PixGame.Instance.PlaySound("MenuSelect");
                            BlockEditor.Instance.BeginUndo();
                            BlockEditor.Instance.UpdateBlock(x, y, z, 0);
                            BlockEditor.Instance.CursorX = x;
                            BlockEditor.Instance.CursorY = y;
                            BlockEditor.Instance.CursorZ = z;
                        }
                        break;
                }
            }

            return true;
        }

        /// <summary>
        /// Drops the stroke state so that a later release applies no box, and ends the editor
        /// selection.
        /// </summary>
        public override void CancelDrag()
        {
            inDraw = false;
            BlockEditor.Instance.InSelection = false;
        }
    }
}
