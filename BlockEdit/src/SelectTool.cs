/*
 * Lets the user mark a box of blocks between a stored selection start and the editor cursor,
 * either with the main action button or by dragging on the model, and then fill, cut, copy or swap
 * the corners of that box, or paste typed text as blocks. All selection state lives on
 * BlockEditor.Instance (InSelection, SelectionStart*, Cursor*); this tool keeps only drag
 * bookkeeping so that a cancelled drag can put the earlier cursor and selection back. HandleTouch
 * records the block a press lands on and starts a timer. HandleGesture turns a later drag into a
 * selection, and HandleInput acts on button clicks; every editing action calls BeginUndo before
 * its UpdateBlock calls.
 */
using System;
using System.Diagnostics;
using System.Linq;
using PixelEngine;
using BlockLib;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;

using Utility = PixelEngine.PixUtil;

namespace BlockEdit {
  public class SelectTool: EditTool {
    #region Object

    public SelectTool() {
      // The stack is the tool's UI. In each ImageTouchButton below, the first argument is the name
      // that HandleInput tests with WasClicked.
      selectionModeStack = new VerticalStack{HorizontalAlignment = EHorizontalAlignment.Right, VerticalPadding = PixGame.PixelScale};
      ToolUI = selectionModeStack;
      
      var selectionRow1 = new HorizontalStack{HorizontalAlignment = EHorizontalAlignment.Left};
      selectionModeStack.Children.Add(selectionRow1);
      selectionRow1.Children.Add(new ImageTouchButton("SelectionCut", "SelectionCut"));
      selectionRow1.Children.Add(new ImageTouchButton("SelectionCopy", "SelectionCopy"));
      selectionRow1.Children.Add(new ImageTouchButton("Paste", "Paste"));
      selectionRow1.Children.Add(new ImageTouchButton("SelectionSwitchCorner", "SelectionSwitchCorner"));

      var selectionRow2 = new HorizontalStack{HorizontalAlignment = EHorizontalAlignment.Left};
      selectionModeStack.Children.Add(selectionRow2);
      selectionRow2.Children.Add(new ImageTouchButton("SelectionFill", "SelectionFill"));
      selectionRow2.Children.Add(new ImageTouchButton("SelectionFillEdges", "SelectionFillEdges"));
      selectionRow2.Children.Add(new ImageTouchButton("SelectionFillOutline", "SelectionFillOutline"));
      selectionRow2.Children.Add(new ImageTouchButton("InsertText", "Text"));

      var selectionRow3 = new HorizontalStack{HorizontalAlignment = EHorizontalAlignment.Left};
      selectionModeStack.Children.Add(selectionRow3);
      selectionRow3.Children.Add(new ImageTouchButton("ShowHelp", "Help"));
    }
    #endregion

    private VerticalStack selectionModeStack;

    /// <summary>
    /// Paste mode is checked before selection, so while pasting the main button shows the paste
    /// icon even if a selection is also active.
    /// </summary>
    public override string DoitImageName {
      get {
        return BlockEditor.Instance.InPaste ? "CameraCenterCursor" :
               (BlockEditor.Instance.InSelection ? "DrawModeDelete" : "ToolModeSelection");
      }
    }

    /// <summary>
    /// Only the selection flag is cleared; the cursor and the stored selection start keep their
    /// values.
    /// </summary>
    public override void Reset() {
      BlockEditor.Instance.InSelection = false;
    }

    /// <summary>
    /// Callback for the keyboard prompt opened in HandleInput. Nothing happens if the text is null
    /// or becomes empty after sanitizing. Otherwise the text is cut to 32 characters, rendered into
    /// a new clipboard model in the selected color with the main model's palette, meshed and
    /// pasted.
    /// </summary>
    private void InsertText(string text, object userData) {
      if (text != null) {
        text = FileSelector.SanitizeFilename(text);
        if (!string.IsNullOrEmpty(text)) {
          if (text.Length > 32) {
            text = text.Substring(0, 32);
          }
          BlockEditor.Instance.ClearCopyModel();
          BlockEditor.Instance.CopyModel = BlockModel.FromText(PixGame.Instance.GetFont("UnscaledFont"), text, 2, (byte)BlockEditor.Instance.PaletteInterface.SelectedColorIndex);
          BlockEditor.Instance.CopyModel.Palette = BlockEditor.Instance.Model.Palette;
          BlockEditor.Instance.CopyModel.ShrinkToUsedArea();
          BlockEditor.Instance.CopyModel.RenderMesh(BlockEditor.Instance.Scene, BlockEditor.Instance.Sun);
          BlockEditor.Instance.DoPaste();
        }
      }
    }

    public override void HandleInput(PixInputManager inputManager) {
      if (inputManager.WasClicked("ShowHelp")) {
        PixGame.Instance.PlaySound("MenuSelect");
        BlockEditor.Instance.ShowContinuePopup("Drag or use the select button and cursor controls to highlight\nan area.\n\nThe selection can be cut or copied to the paste clipboard,\n  and any existing content in the paste clipboard can be\n  inserted into the model.\n\nUse the \"Corner Swap\" button to swap the cursor from one end\nof the selection to the other\n\nThe selection can be filled solid, faces only, or edges only.");
      }
      if (inputManager.WasClicked("InsertText")) {
        PixGame.Instance.PlaySound("MenuSelect");
        PixGame.Instance.GetKeyboardInput("Text to insert:", "Please enter the text to insert", "", InsertText, null);
      }
      
      // With no selection, every selection command only shows "No Selection" and leaves the model
      // unchanged.
      if (!BlockEditor.Instance.HaveSelection) {
        if (inputManager.WasClicked("SelectionFill") || inputManager.WasClicked("SelectionFillEdges") ||
            inputManager.WasClicked("SelectionFillOutline") || 
            inputManager.WasClicked("SelectionCut") || PixGame.InputManager.WasClicked("SelectionCopy") ||
            PixGame.InputManager.WasClicked("SelectionSwitchCorner")) {
          BlockEditor.Instance.SetModeText("No Selection");
        }
      }
      else {
        // The box runs from the smaller coordinate of anchor and cursor on each axis and includes
        // both ends. For example, start X 5 and cursor X 2 give x = 2 and width = 4, which covers
        // 2..5.
        var x = Math.Min(BlockEditor.Instance.SelectionStartX, BlockEditor.Instance.CursorX);
        var y = Math.Min(BlockEditor.Instance.SelectionStartY, BlockEditor.Instance.CursorY);
        var z = Math.Min(BlockEditor.Instance.SelectionStartZ, BlockEditor.Instance.CursorZ);
        var width = Math.Abs(BlockEditor.Instance.SelectionStartX - BlockEditor.Instance.CursorX) + 1;
        var height = Math.Abs(BlockEditor.Instance.SelectionStartY - BlockEditor.Instance.CursorY) + 1;
        var depth = Math.Abs(BlockEditor.Instance.SelectionStartZ - BlockEditor.Instance.CursorZ) + 1;

        if (inputManager.WasClicked("SelectionFill")) {
          PixGame.Instance.PlaySound("MenuSelect");
          BlockEditor.Instance.BeginUndo();
          for (int dx = x; dx < x + width; dx++) {
            for (int dy = y; dy < y + height; dy++) {
              for (int dz = z; dz < z + depth; dz++) {
                // The stored value is the palette index plus one, since cut writes 0 to clear a
                // cell.
                BlockEditor.Instance.UpdateBlock(dx, dy, dz, (byte)(BlockEditor.Instance.PaletteInterface.SelectedColorIndex + 1));
              }
            }
          }
          // Each fill ends the selection, so the next main action starts a new one.
          BlockEditor.Instance.InSelection = false;
        }
        if (inputManager.WasClicked("SelectionFillEdges")) {
          PixGame.Instance.PlaySound("MenuSelect");
          BlockEditor.Instance.BeginUndo();
          for (int dx = x; dx < x + width; dx++) {
            for (int dy = y; dy < y + height; dy++) {
              for (int dz = z; dz < z + depth; dz++) {
                // Fills a cell that lies on any of the six faces of the box. A 3x3x3 box gets 26
                // of its 27 cells, with only the centre left. A box that is one cell thick on any
                // axis is filled completely.
                if (dx == x || dx == x + width -1 || dy == y || dy == y + height - 1 || dz == z || dz == z + depth - 1) {
                  BlockEditor.Instance.UpdateBlock(dx, dy, dz, (byte)(BlockEditor.Instance.PaletteInterface.SelectedColorIndex + 1));
                }
              }
            }
          }
          BlockEditor.Instance.InSelection = false;
        }
        if (inputManager.WasClicked("SelectionFillOutline")) {
          PixGame.Instance.PlaySound("MenuSelect");
          BlockEditor.Instance.BeginUndo();
          for (int dx = x; dx < x + width; dx++) {
            for (int dy = y; dy < y + height; dy++) {
              for (int dz = z; dz < z + depth; dz++) {
                // Counts the axes on which the cell sits at the box boundary. Two or more means it
                // lies on an edge or at a corner, so only the wireframe is filled. A 3x3x3 box
                // gets 8 corners plus 12 edge middles, 20 cells, and face centres and the core are
                // skipped.
                int edgeTouches = 0;
                if (dx == x || dx == x + width -1) {
                  edgeTouches++;
                }
                if (dy == y || dy == y + height - 1) {
                  edgeTouches++;
                }
                if (dz == z || dz == z + depth - 1) {
                  edgeTouches++;
                }
                if (edgeTouches > 1) {
                  BlockEditor.Instance.UpdateBlock(dx, dy, dz, (byte)(BlockEditor.Instance.PaletteInterface.SelectedColorIndex + 1));
                }
              }
            }
          }
          BlockEditor.Instance.InSelection = false;
        }
        // Cut and copy share one path; the cut flag only adds clearing of the source cells and an
        // undo point.
        if (inputManager.WasClicked("SelectionCut") || PixGame.InputManager.WasClicked("SelectionCopy")) {
          PixGame.Instance.PlaySound("MenuSelect");
          var cut = PixGame.InputManager.WasClicked("SelectionCut");
          if (cut) {
            BlockEditor.Instance.SetModeText("Selection Cut to Clipboard");
          }
          else {
            BlockEditor.Instance.SetModeText("Selection Copied to Clipboard");
          }
          // Copy leaves the model unchanged, so only cut opens an undo step.
          if (cut) {
            BlockEditor.Instance.BeginUndo();
          }
          // The clipboard model is exactly the box size and shares the main palette. Cells are
          // written at offsets from the box's minimum corner, so main cell (x, y, z) becomes
          // clipboard cell (0, 0, 0).
          BlockEditor.Instance.CopyModel = new BlockModel(width, height, depth);
          BlockEditor.Instance.CopyModel.Palette = BlockEditor.Instance.Model.Palette;
          for (int dx = x; dx < x + width; dx++) {
            for (int dy = y; dy < y + height; dy++) {
              for (int dz = z; dz < z + depth; dz++) {
                BlockEditor.Instance.CopyModel.Blocks[dx - x][dy - y][dz - z] = BlockEditor.Instance.Model.Blocks[dx][dy][dz];
                if (cut) {
                  BlockEditor.Instance.UpdateBlock(dx, dy, dz, 0);
                }
              }
            }
          }
          BlockEditor.Instance.CopyModel.RenderMesh(BlockEditor.Instance.Scene, BlockEditor.Instance.Sun);
          // The cursor moves to the minimum corner that the clipboard data was taken from, and the
          // selection ends.
          BlockEditor.Instance.CursorX = x;
          BlockEditor.Instance.CursorY = y;
          BlockEditor.Instance.CursorZ = z;
          BlockEditor.Instance.InSelection = false;
        }
        // Swapping anchor and cursor keeps the same box, but cursor moves then resize it from the
        // opposite corner.
        if (inputManager.WasClicked("SelectionSwitchCorner")) {
          PixGame.Instance.PlaySound("MenuSelect");
          BlockEditor.Instance.SetModeText("Selection Corners Swapped");
          var tempX = BlockEditor.Instance.CursorX;
          var tempY = BlockEditor.Instance.CursorY;
          var tempZ = BlockEditor.Instance.CursorZ;
          BlockEditor.Instance.CursorX = BlockEditor.Instance.SelectionStartX;
          BlockEditor.Instance.CursorY = BlockEditor.Instance.SelectionStartY;
          BlockEditor.Instance.CursorZ = BlockEditor.Instance.SelectionStartZ;
          BlockEditor.Instance.SelectionStartX = tempX;
          BlockEditor.Instance.SelectionStartY = tempY;
          BlockEditor.Instance.SelectionStartZ = tempZ;
        }
      }
      // The main action toggles selection. Starting one anchors it at the cursor, so the first box
      // is 1x1x1 until the cursor moves.
      if (inputManager.WasClicked("ToolMainAction")) {
        PixGame.Instance.PlaySound("MenuSelect");
        if (BlockEditor.Instance.InSelection) {
          BlockEditor.Instance.InSelection = false;
        }
        else {
          BlockEditor.Instance.InSelection = true;
          BlockEditor.Instance.SelectionStartX = BlockEditor.Instance.CursorX;
          BlockEditor.Instance.SelectionStartY = BlockEditor.Instance.CursorY;
          BlockEditor.Instance.SelectionStartZ = BlockEditor.Instance.CursorZ;
        }
      }
    }

    /// <summary>
    /// True only while a selection made by a drag is active; HandleGesture then updates the cursor
    /// end, and CancelDrag reverts it.
    /// </summary>
    private bool inDragSelection;
    /// <summary>
    /// Block hit by the last press that landed in bounds; it becomes the selection anchor when a
    /// drag starts.
    /// </summary>
    private int dragStartX;
    private int dragStartY;
    private int dragStartZ;
    /// <summary>
    /// Touch that started the drag selection. A gesture from any other touch ends the selection.
    /// </summary>
    private int dragTouchID;
    /// <summary>
    /// Time since the last in-bounds press. Drags within the first 100 ms do not start a selection.
    /// </summary>
    private Stopwatch dragTimer = new Stopwatch();
    /// <summary>
    /// State saved when a drag selection starts, so that CancelDrag can restore the cursor and, if
    /// one existed, the previous selection anchor.
    /// </summary>
    private bool wasInSelection;
    private int cursorBakX;
    private int cursorBakY;
    private int cursorBakZ;
    private int selectBackX;
    private int selectBackY;
    private int selectBackZ;

    /// <summary>
    /// A press always clears the drag flag. The anchor and timer are reset only when the press hits
    /// an in-bounds block; otherwise the previous values stay. The touch is then passed on to the
    /// base handling.
    /// </summary>
    public override bool HandleTouch(PixTouch touch) {
      if (touch.TouchState == EPixTouchState.Pressed) {
        inDragSelection = false;
        int posX, posY, posZ;
        if (BlockEditor.Instance.GetAdjoiningModelBlockPosition(touch.Position, out posX, out posY, out posZ)) {
          if (BlockEditor.Instance.Model.IsInBounds(posX, posY, posZ)) {
            dragStartX = posX;
            dragStartY = posY;
            dragStartZ = posZ;
            dragTimer.Reset();
            dragTimer.Start();
          }
        }
      }
      return base.HandleTouch(touch);
    }

    public override bool HandleGesture(PixGesture gesture) {
      // A second touch during a drag selection drops the selection and consumes the gesture.
      if (BlockEditor.Instance.InSelection && inDragSelection) {
        if (gesture.TouchID != dragTouchID) {
          inDragSelection = false;
          BlockEditor.Instance.InSelection = false;
          return true;         
        }
      }
      int posX, posY, posZ;
      if (BlockEditor.Instance.GetAdjoiningModelBlockPosition(gesture.Position, out posX, out posY, out posZ)) {
        if (BlockEditor.Instance.Model.IsInBounds(posX, posY, posZ)) {
          switch (gesture.GestureType) {
            case EPixGestureType.Drag:
              if (!BlockEditor.Instance.InSelection || !inDragSelection) {
                // A drag becomes a selection only after it reaches a block other than the pressed
                // one and more than 100 ms have passed since the press. The current cursor and
                // selection are saved before they are overwritten.
                if ((posX != dragStartX || posY != dragStartY || posZ != dragStartZ) && dragTimer.ElapsedMilliseconds > 100) {
                  cursorBakX = BlockEditor.Instance.CursorX;
                  cursorBakY = BlockEditor.Instance.CursorY;
                  cursorBakZ = BlockEditor.Instance.CursorZ;
                  wasInSelection = BlockEditor.Instance.InSelection;
                  if (wasInSelection) {
                    selectBackX = BlockEditor.Instance.SelectionStartX;
                    selectBackY = BlockEditor.Instance.SelectionStartY;
                    selectBackZ = BlockEditor.Instance.SelectionStartZ;
                  }
                  BlockEditor.Instance.CursorX = posX;
                  BlockEditor.Instance.CursorY = posY;
                  BlockEditor.Instance.CursorZ = posZ;
                  BlockEditor.Instance.InSelection = true;
                  inDragSelection = true;
                  dragTouchID = gesture.TouchID;
                  BlockEditor.Instance.SelectionStartX = dragStartX;
                  BlockEditor.Instance.SelectionStartY = dragStartY;
                  BlockEditor.Instance.SelectionStartZ = dragStartZ;
                }
              }
              else {
                // Once drag selecting, each further drag moves only the cursor end of the box.
                BlockEditor.Instance.CursorX = posX;
                BlockEditor.Instance.CursorY = posY;
                BlockEditor.Instance.CursorZ = posZ;
              }
              break;
            // A tap moves the cursor but does not change the selection state.
            case EPixGestureType.Tap:            
              BlockEditor.Instance.CursorX = posX;
              BlockEditor.Instance.CursorY = posY;
              BlockEditor.Instance.CursorZ = posZ;
              break;
          }
        }
      }
      // Every gesture is reported as handled, including those that miss the model.
      return true;
    }

    /// <summary>
    /// Restores the cursor, the selection flag and the earlier anchor saved when the drag started.
    /// This does nothing unless a drag selection is active.
    /// </summary>
    public override void CancelDrag() {
      if (inDragSelection) {
        inDragSelection = false;
        BlockEditor.Instance.InSelection = wasInSelection;
        BlockEditor.Instance.CursorX = cursorBakX;
        BlockEditor.Instance.CursorY = cursorBakY;
        BlockEditor.Instance.CursorZ = cursorBakZ;
        if (wasInSelection) {
          BlockEditor.Instance.SelectionStartX = selectBackX;
          BlockEditor.Instance.SelectionStartY = selectBackY;
          BlockEditor.Instance.SelectionStartZ = selectBackZ;
        }
      }
    }
  }
}
