/*
 * Runs the block-model editing screen. Each update reads input for tools, camera modes, menus and
 * the cursor, then passes the rest either to paste handling or to the current EditTool. Each draw
 * pass renders the model, any pasted copy, and the translucent cursor and selection boxes. Edits
 * go through UpdateBlock or ReAddBlock, which record the old block in the top undo group so that
 * Undo can put a whole group back. The edited BlockScene holds the model, sun and saved view:
 * SetScene copies the view out of it, and StoreViewInScene copies it back before saving, rendering
 * or exporting. Opening, saving, importing and exporting give a callback to a FileSelector state,
 * and the work happens when that state returns a path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BlockLib;
using Microsoft.Xna.Framework;
using PixelEngine;

namespace BlockEdit
{
    /// <summary>
    /// The editor screen. It holds the scene being edited with its cursor, selection, paste
    /// clipboard and undo groups, the camera, and the tools, palette and menus that work on them.
    /// Block values are palette index plus one; 0 is empty.
    /// </summary>
    public class BlockEditor : PopupGameState
    {
        /// <summary>
        /// Passed to the BlockModel made at start-up.
        /// </summary>
        private const int DefaultModelSize = 16;
        private const float DefaultLeftRightRotation = 0.6f;
        private const float DefaultUpDownRotation = 0.45f;
        /// <summary>
        /// Passed both to AOTextureRenderer and to each textured exporter, so the texture and the
        /// written model use the same sample size.
        /// </summary>
        private const int TextureSampleSize = 4;
        private const int PaletteBoxSize = 12;

        /// <summary>
        /// Only the four modes added in the constructor have tools; HandleInput switches only to
        /// modes found here.
        /// </summary>
        private readonly Dictionary<EToolMode, EditTool> tools = new Dictionary<EToolMode, EditTool>();
        /// <summary>
        /// Built for every EToolMode value, so SetTool can press the button of any mode that has a
        /// tool.
        /// </summary>
        private readonly Dictionary<EToolMode, ToolTouchButton> toolButtons = new Dictionary<EToolMode, ToolTouchButton>();
        /// <summary>
        /// Undo stack. Each group holds one action's changes, oldest entry first. New entries go
        /// into the last group, and Undo takes the last group that has entries.
        /// </summary>
        private readonly List<List<UndoEntry>> undoGroups = new List<List<UndoEntry>>();
        /// <summary>
        /// Rebuilt on every draw pass to hold the cursor box and the selection box.
        /// </summary>
        private readonly VertexColorQuadMeshBuilder cursorMesh = new VertexColorQuadMeshBuilder(true);
        private CameraDragArea cameraDragArea;
        private Panel toolPanel;
        private CursorInterface cursorInterface;
        private TextBlock modeText;
        /// <summary>
        /// Null while the model has no file, after New Model or Import. Save Model then falls back
        /// to Save As.
        /// </summary>
        private string modelPath;

        public static BlockEditor Instance { get; private set; }

        public BlockScene BlockScene { get; private set; }
        public BlockModel Model { get { return BlockScene.Model; } }
        public Sun Sun { get { return BlockScene.Sun; } }

        /// <summary>
        /// Cell coordinates in the model, held between 0 and size minus 1 by MoveInside and
        /// CheckModelBounds.
        /// </summary>
        public int CursorX { get; set; }
        public int CursorY { get; set; }
        public int CursorZ { get; set; }
        /// <summary>
        /// The selection box runs from this corner to the cursor, on each axis in either direction.
        /// </summary>
        public int SelectionStartX { get; set; }
        public int SelectionStartY { get; set; }
        public int SelectionStartZ { get; set; }
        public bool InSelection { get; set; }
        public bool HaveSelection { get { return InSelection; } }

        /// <summary>While set, CopyModel is shown at the cursor to be turned and placed.</summary>
        public bool InPaste { get; private set; }
        /// <summary>
        /// Placed with its low corner at the cursor while InPaste is set. ClearCopyModel frees its
        /// mesh.
        /// </summary>
        public BlockModel CopyModel { get; set; }

        public ECameraMode CameraMode { get; private set; }

        /// <summary>The model's largest axis; zooming goes by it.</summary>
        public int ModelSize { get; set; }

        /// <summary>
        /// Eight screen pixels at the game's pixel scale.
        /// </summary>
        public float PopupHorizontalPadding { get { return 8 * PixGame.PixelScale; } }

        public Pix3DScene Scene { get; private set; }
        public BlockEntityCamera Camera { get; private set; }
        public ColorPicker ColorPicker { get; private set; }
        public PaletteInterface PaletteInterface { get; private set; }
        public EditTool CurrentEditTool { get; private set; }

        public BlockEditor()
        {
            // Instance is set first so that anything created below can reach the editor through
            // it.
            Instance = this;
            Scene = new Pix3DScene();
            Camera = new BlockEntityCamera();
            // The engine draws through this camera; UpdateCamera gives it its direction and
            // viewport size.
            PixGame3D.Instance.Camera = Camera;
            BlockScene = NewScene(new BlockModel(DefaultModelSize));

            ColorPicker = new ColorPicker(64);
            PaletteInterface = new PaletteInterface(4, 8, 8, PaletteBoxSize);
            tools[EToolMode.Draw] = new DrawTool();
            tools[EToolMode.Select] = new SelectTool();
            tools[EToolMode.Paint] = new PaintTool();
            tools[EToolMode.Sun] = new SunTool();

            // BuildScreen must come before SetScene and SetTool, because they use the drag area,
            // tool panel and tool buttons it creates. The tools dictionary must also be filled
            // first, because SetScene looks up the Sun tool.
            BuildScreen();
            SetScene(BlockScene);
            SetTool(EToolMode.Draw);
        }

        private void BuildScreen()
        {
            int scale = PixGame.PixelScale;
            var screen = new Dock();
            Element = screen;

            cameraDragArea = new CameraDragArea
            {
                HorizontalAlignment = EHorizontalAlignment.Stretch,
                VerticalAlignment = EVerticalAlignment.Stretch,
            };
            // Added first and stretched over the whole screen; its rotation gives the camera its
            // direction.
            screen.Children.Add(cameraDragArea);

            // Left: the tools, the camera modes and the current tool's own controls.
            var left = new VerticalStack { HorizontalPadding = 4 * scale, VerticalPadding = 4 * scale, ChildSpacing = 2 * scale };
            screen.Children.Add(left);
            var toolRow = new HorizontalStack();
            left.Children.Add(toolRow);
            foreach (EToolMode mode in Enum.GetValues(typeof(EToolMode)))
            {
                // The first argument is the input name that HandleInput passes to WasClicked, so
                // tool buttons answer to the mode's name, for example "Draw".
                toolButtons[mode] = new ToolTouchButton(mode.ToString(), "ToolMode" + mode)
                {
                    IsToggleButton = true,
                    ToggleGroup = "ToolMode",
                    ToolText = mode + " Tool",
                };
                toolRow.Children.Add(toolButtons[mode]);
            }
            var cameraRow = new HorizontalStack();
            left.Children.Add(cameraRow);
            foreach (ECameraMode mode in Enum.GetValues(typeof(ECameraMode)))
            {
                var button = new ToolTouchButton(mode.ToString(), "CameraMode" + mode)
                {
                    IsToggleButton = true,
                    ToggleGroup = "CameraMode",
                    ToolText = mode + " Camera",
                };
                // Only the button for the current CameraMode starts pressed. Before any click that
                // is the enum's default value.
                button.SetPressed(mode == CameraMode);
                cameraRow.Children.Add(button);
            }
            toolPanel = new Panel();
            left.Children.Add(toolPanel);

            // Top: undo, paste, centre on the cursor and the main menu.
            var top = new HorizontalStack { HorizontalAlignment = EHorizontalAlignment.Center, VerticalPadding = 4 * scale };
            screen.Children.Add(top);
            top.Children.Add(new ImageTouchButton("Undo", "Undo"));
            top.Children.Add(new ImageTouchButton("Paste", "Paste"));
            top.Children.Add(new ImageTouchButton("CenterOnCursor", "CameraCenterCursor"));
            top.Children.Add(new ImageTouchButton("MainMenu", "MainMenu"));

            // Top right: the palette.
            var palettePanel = new Panel
            {
                HorizontalAlignment = EHorizontalAlignment.Right,
                HorizontalPadding = 4 * scale,
                VerticalPadding = 4 * scale,
            };
            palettePanel.Children.Add(PaletteInterface);
            screen.Children.Add(palettePanel);

            // Bottom right: the cursor pad.
            cursorInterface = new CursorInterface(1)
            {
                HorizontalAlignment = EHorizontalAlignment.Right,
                VerticalAlignment = EVerticalAlignment.Bottom,
                HorizontalPadding = 4 * scale,
                VerticalPadding = 4 * scale,
            };
            screen.Children.Add(cursorInterface);

            modeText = new TextBlock
            {
                VerticalAlignment = EVerticalAlignment.Bottom,
                HorizontalPadding = 4 * scale,
                VerticalPadding = 4 * scale,
            };
            screen.Children.Add(modeText);
        }

        /// <summary>A scene for a new model: the cursor on the middle of its floor, the camera looking down at it.</summary>
        private static BlockScene NewScene(BlockModel model)
        {
            // For a 16-wide, 16-deep model the cursor starts at (8, 0, 8), because CursorY is left
            // at its default.
            var scene = new BlockScene
            {
                CursorX = model.XSize / 2,
                CursorZ = model.ZSize / 2,
                CameraLeftRightRotation = DefaultLeftRightRotation,
                CameraUpDownRotation = DefaultUpDownRotation,
            };
            scene.SetModel(model, true);
            return scene;
        }

        /// <summary>Makes the scene the one edited: its cursor, camera and palette, a new mesh, no undo.</summary>
        private void SetScene(BlockScene scene)
        {
            // BlockScene is set first because Model and Sun read through it.
            BlockScene = scene;
            CursorX = scene.CursorX;
            CursorY = scene.CursorY;
            CursorZ = scene.CursorZ;
            // Clamping after the copy keeps a cursor saved in the scene inside this model's
            // bounds.
            CheckModelBounds(Model.XSize, Model.YSize, Model.ZSize);
            InSelection = false;
            InPaste = false;
            // Undo entries hold cell coordinates of the old model, so they are dropped with it.
            undoGroups.Clear();
            // For a 32 x 16 x 8 model ModelSize is 32, which sets the zoom speed in Update.
            ModelSize = Math.Max(Model.XSize, Math.Max(Model.YSize, Model.ZSize));
            cameraDragArea.SetRotation(scene.CameraLeftRightRotation, scene.CameraUpDownRotation);
            Camera.TargetPosition = scene.CameraTargetPosition;
            // Setting Distance as well as DesiredDistance puts the camera straight at the saved
            // zoom instead of moving toward it.
            Camera.Distance = Camera.DesiredDistance = scene.CameraDistance;
            // Zero seconds applies the new rotation and viewport at once.
            UpdateCamera(0);
            PaletteInterface.SetColors(Model.Palette);
            ((SunTool)tools[EToolMode.Sun]).UpdateValues();
            // Builds the new model's mesh with its sun; without this the old mesh would stay on
            // screen.
            UpdateModel();
        }

        /// <summary>Copies the cursor and the camera into the scene, for saving and rendering.</summary>
        private void StoreViewInScene()
        {
            BlockScene.CursorX = CursorX;
            BlockScene.CursorY = CursorY;
            BlockScene.CursorZ = CursorZ;
            BlockScene.CameraTargetPosition = Camera.TargetPosition;
            // The desired distance is stored, not the current one, so a scene saved during a zoom
            // keeps the zoom it was heading for.
            BlockScene.CameraDistance = Camera.DesiredDistance;
            BlockScene.CameraLeftRightRotation = cameraDragArea.LeftRightRotation;
            BlockScene.CameraUpDownRotation = cameraDragArea.UpDownRotation;
        }

        private void SetTool(EToolMode mode)
        {
            CurrentEditTool = tools[mode];
            // Reset runs on every switch, including a switch back to the same tool.
            CurrentEditTool.Reset();
            toolPanel.Children.Clear();
            toolPanel.Children.Add(CurrentEditTool.ToolUI);
            // The buttons share the "ToolMode" toggle group, so pressing this one in code keeps
            // the group in step when the mode changes from input.
            toolButtons[mode].SetPressed(true);
            PixGame.Instance.UserInterface.NeedLayoutUpdate = true;
        }

        public void SetModeText(string text)
        {
            modeText.Text = text;
            PixGame.Instance.UserInterface.NeedLayoutUpdate = true;
        }

        public override void Update(float secondsElapsed)
        {
            base.Update(secondsElapsed);
            // While a popup is open, the editor ignores input, but the camera below still updates.
            if (!HasPopup)
            {
                HandleInput(PixGame.InputManager);
            }
            // Refreshed every frame, so the pad's action button always shows the current tool's
            // image.
            cursorInterface.SetDoitImage(CurrentEditTool.DoitImageName);
            cameraDragArea.Update(secondsElapsed);
            // Zoom speed grows with the model. With ModelSize 16 and the axis at 1, one second
            // takes 48 units off the distance, and the result never goes below 1.
            Camera.DesiredDistance = Math.Max(1, Camera.DesiredDistance -
                PixGame.InputManager.GetAxis("ZoomInOut") * ModelSize * 3 * secondsElapsed);
            UpdateCamera(secondsElapsed);
        }

        /// <summary>The camera follows the drag area's rotation and the screen's shape.</summary>
        private void UpdateCamera(float secondsElapsed)
        {
            Camera.Forward = cameraDragArea.Forward;
            Camera.Up = cameraDragArea.Up;
            Camera.ViewportWidth = PixGame.Instance.ScreenWidth;
            Camera.ViewportHeight = PixGame.Instance.ScreenHeight;
            Camera.Update(secondsElapsed);
        }

        private void HandleInput(PixInputManager input)
        {
            foreach (var mode in tools.Keys)
            {
                // Tool and camera modes are tested by their enum names, the names the buttons were
                // built with.
                if (input.WasClicked(mode.ToString())) SetTool(mode);
            }
            foreach (ECameraMode mode in Enum.GetValues(typeof(ECameraMode)))
            {
                if (input.WasClicked(mode.ToString())) CameraMode = mode;
            }
            if (input.WasClicked("Undo"))
            {
                Undo();
            }
            if (input.WasClicked("CenterOnCursor"))
            {
                PixGame.Instance.PlaySound("MenuSelect");
                // The +0.5 aims the camera at the middle of the cursor's cell, not at its corner.
                Camera.TargetPosition = new Vector3(CursorX + 0.5f, CursorY + 0.5f, CursorZ + 0.5f);
            }
            if (input.WasClicked("ToggleAmbientOcclusion"))
            {
                // Any positive strength switches the effect off; zero switches it back on at 0.5.
                // The mesh is rebuilt to show the change.
                Model.AmbientOcclusionStrength = Model.AmbientOcclusionStrength > 0 ? 0 : 0.5f;
                UpdateModel();
            }
            if (input.WasClicked("RenderModel"))
            {
                ShowPopup(new RenderDialog());
            }
            if (input.WasClicked("MainMenu"))
            {
                ShowMainMenu();
            }
            if (input.WasClicked("Paste"))
            {
                DoPaste();
            }
            // While CameraModifier is held, the direction inputs do not move the cursor.
            if (!input.IsDown("CameraModifier"))
            {
                // X moves with Left and Right, Y with Down and Up, and Z with Out and In.
                CursorX = MoveInside(CursorX, input, "Left", "Right", Model.XSize);
                CursorY = MoveInside(CursorY, input, "Down", "Up", Model.YSize);
                CursorZ = MoveInside(CursorZ, input, "Out", "In", Model.ZSize);
            }

            // While pasting, the current tool gets no input.
            if (InPaste)
            {
                HandlePasteInput(input);
            }
            else
            {
                CurrentEditTool.HandleInput(input);
            }
        }

        private static int MoveInside(int value, PixInputManager input, string less, string more, int size)
        {
            // When both directions are clicked in the same frame they cancel out. From 0, a Left
            // click gives -1, which the clamp turns back into 0.
            if (input.WasClicked(less)) value--;
            if (input.WasClicked(more)) value++;
            return MathHelper.Clamp(value, 0, size - 1);
        }

        private void HandlePasteInput(PixInputManager input)
        {
            if (input.WasClicked("SelectionRotateLeft"))
            {
                CopyModel.RotateLeft();
                // The copy's mesh is rebuilt after each turn so the preview shows its new shape.
                CopyModel.RenderMesh(Scene, Sun);
            }
            if (input.WasClicked("SelectionRotateRight"))
            {
                CopyModel.RotateRight();
                CopyModel.RenderMesh(Scene, Sun);
            }
            if (input.WasClicked("ToolMainAction"))
            {
                PixGame.Instance.PlaySound("MenuSelect");
                // Each placement forms one undo group, so a single Undo removes the whole paste.
                // Paste mode stays on, so the copy can be placed again.
                BeginUndo();
                for (int x = 0; x < CopyModel.XSize; x++)
                    for (int y = 0; y < CopyModel.YSize; y++)
                        for (int z = 0; z < CopyModel.ZSize; z++)
                        {
                            byte block = CopyModel.Blocks[x][y][z];
                            // Empty cells of the copy never overwrite the model, and cells past
                            // the model's edge are dropped. With the cursor at x 14, a copy 4 wide
                            // and a model 16 wide, only the copy's columns 0 and 1 land, at x 14
                            // and 15.
                            if (block > 0 && Model.IsInBounds(CursorX + x, CursorY + y, CursorZ + z))
                            {
                                UpdateBlock(CursorX + x, CursorY + y, CursorZ + z, block);
                            }
                        }
            }
            // Leaving paste mode keeps CopyModel, so Paste can show it again.
            if (input.WasClicked("MenuBack"))
            {
                InPaste = false;
                SetModeText("");
            }
        }

        /// <summary>The draw pass: queued block changes land here, in Model.DrawMesh.</summary>
        public override void DrawImages()
        {
            Model.DrawMesh();
            if (InPaste)
            {
                // Moved to the cursor on every draw, so the preview sits where ToolMainAction
                // would place the copy.
                CopyModel.Position = new Vector3(CursorX, CursorY, CursorZ);
                CopyModel.DrawMesh();
            }
            cursorMesh.BeginRenderMesh();
            // The cursor box is centred on the cell, which is why 0.5 is added on each axis.
            BlockModel.DrawBlock(cursorMesh, new Vector3(CursorX + 0.5f, CursorY + 0.5f, CursorZ + 0.5f),
                0.55f, 0.55f, 0.55f, new PixColor(255, 255, 255, 128), Sun);
            if (InSelection)
            {
                // Draws from the lower corner on each axis over the number of cells between the
                // two corners, inclusive. With a start at x 2 and the cursor at x 5, the box
                // starts at 2 and is 4 wide.
                BlockModel.DrawCornerOffsetBlock(cursorMesh,
                    new Vector3(Math.Min(SelectionStartX, CursorX), Math.Min(SelectionStartY, CursorY), Math.Min(SelectionStartZ, CursorZ)),
                    Math.Abs(SelectionStartX - CursorX) + 1, Math.Abs(SelectionStartY - CursorY) + 1, Math.Abs(SelectionStartZ - CursorZ) + 1,
                    new PixColor(255, 255, 0, 96), Sun);
            }
            // The mesh must be ended before it is drawn.
            cursorMesh.EndRenderMesh();
            cursorMesh.DrawMesh();
        }

        private bool CastRay(Vector2 screenPosition, out BlockModelRayCaster rayCaster)
        {
            // A new caster is made for each call, so it always tests the current Model.
            rayCaster = new BlockModelRayCaster(Model);
            return rayCaster.CastRay(screenPosition);
        }

        /// <summary>The block seen at a screen position, in game units.</summary>
        public bool GetModelBlockPosition(Vector2 screenPosition, out int x, out int y, out int z)
        {
            BlockModelRayCaster rayCaster;
            x = y = z = 0;
            if (!CastRay(screenPosition, out rayCaster)) return false;
            rayCaster.GetPosition(out x, out y, out z);
            return true;
        }

        /// <summary>The cell in front of the face seen at a screen position; it may lie outside the model.</summary>
        public bool GetAdjoiningModelBlockPosition(Vector2 screenPosition, out int x, out int y, out int z)
        {
            BlockModelRayCaster rayCaster;
            x = y = z = 0;
            if (!CastRay(screenPosition, out rayCaster)) return false;
            rayCaster.GetPosition(out x, out y, out z);
            // The face normal is a unit step along one axis, so adding it moves one cell out of
            // the face that was hit.
            var normal = rayCaster.GetNormal();
            // A hit on the top face of (3, 0, 3) gives (3, 1, 3). On the model's top layer the
            // result lies outside the model, so callers must check the bounds.
            x += (int)normal.X;
            y += (int)normal.Y;
            z += (int)normal.Z;
            return true;
        }

        /// <summary>Starts an undo group; an empty one at the top is used again.</summary>
        public void BeginUndo()
        {
            // A new group is added only when the stack is empty or its top group already has
            // entries. Repeated calls with no edits in between therefore leave a single empty
            // group.
            if (undoGroups.Count == 0 || undoGroups[undoGroups.Count - 1].Count > 0)
            {
                undoGroups.Add(new List<UndoEntry>());
            }
        }

        private void RecordUndo(int x, int y, int z)
        {
            // Edits made before any BeginUndo still get a group to go in.
            if (undoGroups.Count == 0) BeginUndo();
            // Stores the block as it is before the change, so callers must record before they
            // write. UpdateBlock and ReAddBlock do this.
            undoGroups[undoGroups.Count - 1].Add(new UndoEntry((byte)x, (byte)y, (byte)z, Model.Blocks[x][y][z]));
        }

        public void UpdateBlock(int x, int y, int z, byte color)
        {
            RecordUndo(x, y, z);
            Model.UpdateBlock(x, y, z, color);
        }

        public void ReAddBlock(int x, int y, int z, byte color)
        {
            RecordUndo(x, y, z);
            Model.ReAddBlock(x, y, z, color);
        }

        /// <summary>
        /// Puts back the blocks of the last group that changed any, newest first; cells a resize
        /// left outside the model are skipped.
        /// </summary>
        public void Undo()
        {
            // Empty groups at the top are dropped, so Undo always takes back an action that
            // changed something.
            while (undoGroups.Count > 0 && undoGroups[undoGroups.Count - 1].Count == 0)
            {
                undoGroups.RemoveAt(undoGroups.Count - 1);
            }
            // With no groups holding entries, Undo does nothing and plays no sound.
            if (undoGroups.Count == 0) return;
            PixGame.Instance.PlaySound("MenuBack");
            var group = undoGroups[undoGroups.Count - 1];
            undoGroups.RemoveAt(undoGroups.Count - 1);
            Model.UpdateDirtyBlocks();
            // Entries are applied newest first, so a cell changed twice ends at its first recorded
            // value. If 0 became 3 and then 3 became 5, the group holds 0 and 3; applying 3 and
            // then 0 leaves 0.
            for (int i = group.Count - 1; i >= 0; i--)
            {
                // Coordinates are stored as unsigned bytes, so only the upper bounds need
                // checking.
                if (group[i].X < Model.XSize && group[i].Y < Model.YSize && group[i].Z < Model.ZSize)
                    Model.UpdateBlock(group[i].X, group[i].Y, group[i].Z, group[i].Color);
            }
        }

        /// <summary>Builds the model's mesh anew with the sun's light.</summary>
        public void UpdateModel()
        {
            // The sun is aimed at the model's centre before the mesh is lit.
            Sun.TargetPosition = Model.Center;
            Model.RenderMesh(Scene, Sun);
        }

        /// <summary>Keeps the cursor and the selection start inside a model of that size.</summary>
        public void CheckModelBounds(int xSize, int ySize, int zSize)
        {
            // Called with the sizes of a model that is about to be used or has just been set, so
            // that the cursor and selection corner are never outside it.
            CursorX = MathHelper.Clamp(CursorX, 0, xSize - 1);
            CursorY = MathHelper.Clamp(CursorY, 0, ySize - 1);
            CursorZ = MathHelper.Clamp(CursorZ, 0, zSize - 1);
            SelectionStartX = MathHelper.Clamp(SelectionStartX, 0, xSize - 1);
            SelectionStartY = MathHelper.Clamp(SelectionStartY, 0, ySize - 1);
            SelectionStartZ = MathHelper.Clamp(SelectionStartZ, 0, zSize - 1);
        }

        public void NewModel(int xSize, int ySize, int zSize, bool useExistingPalette)
        {
            var model = new BlockModel(xSize, ySize, zSize);
            if (useExistingPalette)
            {
                // The palette is cloned, so the new model's colours can be edited without changing
                // the old model's array.
                model.Palette = (PixColor[])Model.Palette.Clone();
            }
            // A new model has no file yet, so Save Model asks for a name.
            modelPath = null;
            SetScene(NewScene(model));
        }

        public void ClearCopyModel()
        {
            // Frees the old copy's mesh before the reference is dropped.
            if (CopyModel != null) CopyModel.FreeMesh();
            CopyModel = null;
            InPaste = false;
        }

        /// <summary>Shows the clipboard at the cursor, to be turned and placed.</summary>
        public void DoPaste()
        {
            // With no copy there is nothing to show; a message tells the user so.
            if (CopyModel == null)
            {
                SetModeText("Clipboard Empty");
                return;
            }
            PixGame.Instance.PlaySound("MenuSelect");
            InPaste = true;
            // Entering paste mode drops the selection box.
            InSelection = false;
            // The copy's mesh is rebuilt with the current sun before it is shown at the cursor.
            CopyModel.RenderMesh(Scene, Sun);
            SetModeText("Paste Mode");
        }

        public void BeginRender()
        {
            // The current view is stored first so the renderer gets the cursor and camera as they
            // are on screen.
            StoreViewInScene();
            BlockRendererInterface.Instance.RenderScene = BlockScene;
            PixGame.Instance.PushGameState("BlockRenderer");
        }

        /// <summary>Sets what the selector's chosen file is for, and shows the selector.</summary>
        private static void SelectFile(FileSelector selector, string stateName, bool save, Action<string> action)
        {
            // The action must be set before the state is pushed; the selector calls it once it has
            // closed.
            selector.SelectFile(save, action);
            PixGame.Instance.PushGameState(stateName);
        }

        private void OpenModel(string path)
        {
            var scene = BlockScene.LoadFromXml(path);
            // On a failed read the current scene and modelPath stay as they were.
            if (scene == null || scene.Model == null)
            {
                ShowContinuePopup("The model could not be read.");
                return;
            }
            // The path is kept only after a successful load, so a later Save Model writes back to
            // it.
            modelPath = path;
            SetScene(scene);
        }

        private void SaveModel(string path)
        {
            // The view is stored first, so the saved file reopens with the same cursor and camera.
            StoreViewInScene();
            BlockScene.SaveXml(path);
            modelPath = path;
            SetModeText("Saved " + Path.GetFileNameWithoutExtension(path));
        }

        private void SaveModelAs()
        {
            SelectFile(ModelSelector.Instance, "ModelSelector", true, SaveModel);
        }

        /// <summary>Palettes are kept as scenes of an empty one-block model with the palette.</summary>
        public void LoadPalette()
        {
            SelectFile(PaletteSelector.Instance, "PaletteSelector", false, path =>
            {
                var scene = BlockScene.LoadFromXml(path);
                if (scene == null || scene.Model == null)
                {
                    ShowContinuePopup("The palette could not be read.");
                    return;
                }
                // A palette at least as long replaces the model's whole; a shorter one replaces the
                // first colours and those past its end stay, so every block keeps a colour.
                var loaded = scene.Model.Palette;
                // With a loaded palette of 8 colours and a model palette of 256, the result is the
                // 8 loaded colours followed by the model's colours 8 to 255.
                Model.Palette = loaded.Length >= Model.Palette.Length ? loaded : loaded.Concat(Model.Palette.Skip(loaded.Length)).ToArray();
                PaletteInterface.SetColors(Model.Palette);
                UpdateModel();
            });
        }

        private void SavePalette()
        {
            SelectFile(PaletteSelector.Instance, "PaletteSelector", true, path =>
            {
                // A one-block scene that shares the model's palette array. Only its palette
                // matters; LoadPalette reads just that.
                var scene = new BlockScene();
                scene.SetModel(new BlockModel(1) { Palette = Model.Palette }, true);
                scene.SaveXml(path);
            });
        }

        private void Import()
        {
            SelectFile(ExportImportSelector.Instance, "ExportImportSelector", false, path =>
            {
                BlockScene scene;
                using (var stream = ExportImportSelector.Instance.StorageManager.OpenSaveFile(path, true, false))
                {
                    // The stream is closed when the read finishes, whether the read succeeds or
                    // not.
                    scene = VoxFileFormat.ReadVoxFile(stream, true);
                }
                if (scene == null || scene.Model == null)
                {
                    ShowContinuePopup("The file is not a .vox model.");
                    return;
                }
                // The model now has no file of its own, so Save Model asks for a name.
                modelPath = null;
                SetScene(scene);
            });
        }

        /// <summary>
        /// Writes the model under the typed name with the extension. A textured format also writes
        /// the ambient occlusion texture Model.png beside it, and the .obj its material model.mtl.
        /// </summary>
        private void Export(string extension, bool textured, Action<Stream, int> write)
        {
            SelectFile(ExportImportSelector.Instance, "ExportImportSelector", true, path =>
            {
                // "car" becomes "car.obj"; a name that already ends in the extension stays as it
                // is.
                if (!path.EndsWith(extension)) path += extension;
                var storage = ExportImportSelector.Instance.StorageManager;
                var folder = Path.GetDirectoryName(path);
                // The view is stored and the mesh rebuilt before the texture is rendered, so the
                // texture and the export match the current model and lighting.
                StoreViewInScene();
                UpdateModel();
                // Stays 0 for untextured formats; their writers ignore the size.
                int textureSize = 0;
                if (textured)
                {
                    var texture = new AOTextureRenderer(BlockScene, TextureSampleSize);
                    texture.Render();
                    textureSize = texture.TextureSize;
                    var png = texture.Image.Texture.EncodeToPNG();
                    // The file name is fixed, and the .mtl file refers to the texture by that
                    // name.
                    WriteFile(storage, Path.Combine(folder, "Model.png"), stream => stream.Write(png, 0, png.Length));
                }
                // Only the .obj format gets a material file, and the export menu only offers it
                // textured.
                if (extension == ".obj")
                {
                    WriteFile(storage, Path.Combine(folder, "model.mtl"), stream =>
                    {
                        using (var writer = new StreamWriter(stream))
                        {
                            writer.WriteLine("newmtl material0");
                            writer.WriteLine("Ka 1.0 1.0 1.0");
                            writer.WriteLine("Kd 1.0 1.0 1.0");
                            writer.WriteLine("map_Kd Model.png");
                        }
                    });
                }
                // The main file is written last, when the texture size it needs is known.
                WriteFile(storage, path, stream => write(stream, textureSize));
                SetModeText("Exported " + Path.GetFileName(path));
            });
        }

        private static void WriteFile(SimpleStorageManager storage, string path, Action<Stream> write)
        {
            // The stream is disposed after the writer returns, which also ends the file.
            using (var stream = storage.OpenSaveFile(path, false, true))
            {
                write(stream);
            }
        }

        private static GameMenuItem MenuItem(string name, Action action)
        {
            // Each item closes the menu, and its action runs after the menu has gone, so the
            // action can open a popup or state of its own.
            return new GameMenuItem { Name = name, ExitOnSelect = true, AfterExitAction = action };
        }

        private void ShowMenu(List<GameMenuItem> items)
        {
            PixGame.Instance.PlaySound("MenuSelect");
            // Every menu ends with a Cancel item that only closes it.
            items.Add(MenuItem("Cancel", null));
            ShowPopup(new GameMenu(items, ClosePopup));
        }

        private void ShowMainMenu()
        {
            var items = new List<GameMenuItem>
            {
                MenuItem("New Model", () => ShowPopup(new NewResizeModelPopup(false))),
                MenuItem("Resize Model", () => ShowPopup(new NewResizeModelPopup(true))),
                MenuItem("Open Model", () => SelectFile(ModelSelector.Instance, "ModelSelector", false, OpenModel)),
                MenuItem("Save Model", () =>
                {
                    // A model without a file goes through Save As; otherwise it is saved to its
                    // last path.
                    if (modelPath == null) SaveModelAs();
                    else SaveModel(modelPath);
                }),
                MenuItem("Save Model As", SaveModelAs),
                MenuItem("Load Palette", LoadPalette),
                MenuItem("Save Palette", SavePalette),
                MenuItem("Import", Import),
            };
            // The Export item is added only when the game allows exporting.
            if (BlockEditGame.CanExport)
            {
                items.Add(MenuItem("Export", ShowExportMenu));
            }
            items.Add(MenuItem("Lighting", () => ShowPopup(new LightingDialog())));
            items.Add(MenuItem("Render", () => ShowPopup(new RenderDialog())));
            ShowMenu(items);
        }

        private void ShowExportMenu()
        {
            ShowMenu(new List<GameMenuItem>
            {
                MenuItem("Export .vox", () => Export(".vox", false, (s, size) => VoxFileFormat.SaveFile(BlockScene, true, s))),
                MenuItem("Export .vox with Fixed Palette", () => Export(".vox", false, (s, size) => VoxFileFormat.ExportMagicaFile(Model, s))),
                MenuItem("Export .ply", () => Export(".ply", false, (s, size) => VoxFileFormat.ExportPLYFile(Model, s))),
                MenuItem("Export Textured .ply", () => Export(".ply", true, (s, size) => VoxFileFormat.ExportTexturedPLYFile(Model, TextureSampleSize, size, s))),
                MenuItem("Export Textured .obj", () => Export(".obj", true, (s, size) => VoxFileFormat.ExportTexturedOBJFile(Model, TextureSampleSize, size, s))),
                MenuItem("Export .fbx", () => Export(".fbx", false, (s, size) => VoxFileFormat.ExportFBXFile(Model, s))),
                MenuItem("Export Textured .fbx", () => Export(".fbx", true, (s, size) => VoxFileFormat.ExportTexturedFBXFile(Model, TextureSampleSize, size, s))),
            });
        }

        /// <summary>Edit the selected colour, page the palette, or load or save it.</summary>
        public void ShowColorMenu()
        {
            ShowMenu(new List<GameMenuItem>
            {
                MenuItem("Edit Color", EditSelectedColor),
                MenuItem("Previous Colors", () => PaletteInterface.SetChunk(PaletteInterface.CurrentChunk - 1)),
                MenuItem("Next Colors", () => PaletteInterface.SetChunk(PaletteInterface.CurrentChunk + 1)),
                MenuItem("Load Palette", LoadPalette),
                MenuItem("Save Palette", SavePalette),
            });
        }

        private void EditSelectedColor()
        {
            // The index is taken when the picker opens, so the finished colour goes to that slot
            // even if the palette selection changes in the meantime.
            int index = PaletteInterface.SelectedColorIndex;
            ColorPicker.SetColor(Model.Palette[index]);
            ColorPicker.FinishAction = color =>
            {
                // The palette array is changed in place and the mesh is rebuilt, so every block of
                // that colour shows the new colour.
                Model.Palette[index] = color;
                PaletteInterface.UpdateColorImage();
                UpdateModel();
            };
            ShowPopup(ColorPicker);
        }
    }
}
