/*
 * Sets up the voxel editor on top of the pixel engine. Storage setup makes sure the Models and
 * Palettes folders exist and seeds sample models into Models/SampleModels. Content loading then
 * restores saved state, loads images and fonts, and registers keyboard and gamepad mappings, axes
 * and aliases. It also registers the editor's game states and points each selector at its root
 * folder. Before entering the BlockEditor state, it converts any .vox files under Models to .vmk.
 * The saved state loaded there is written back in Exit, and UndoEntry packs one voxel's
 * coordinates and color into four bytes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using PixelEngine;
using Microsoft.Xna.Framework;
using System.IO;
using System.Diagnostics;
using BlockLib;

namespace BlockEdit
{
    public class BlockEditGame : PixGame3D
    {
        /// <summary>
        /// Static, so it is read without an instance; the constructor sets it from the store type,
        /// and the public setter lets other code change it afterward.
        /// </summary>
        private static bool m_canExport;

        public static bool CanExport
        {
            get { return m_canExport; }
            set { m_canExport = value; }
        }

        /// <summary>
        /// Pixel scale is fixed at 1 here, which the image button padding in LoadContent
        /// multiplies. Export is turned off for exactly one store type and on for every other.
        /// </summary>
        public BlockEditGame(int screenWidth, int screenHeight) :
            base(screenWidth, screenHeight)
        {
            PixGame.PixelScale = 1;
            CanExport = (AppStore.StoreType != EAppStore.Ouya);
        }

        /// <summary>
        /// Calls the base setup before using StorageManager. Each folder is created only when
        /// missing, so later starts leave existing content in place, and sample copying comes last,
        /// after Models exists.
        /// </summary>
        protected override void  InitializeStorageManager()
        {
            base.InitializeStorageManager();

            if (!base.StorageManager.DirectoryExists("Models"))
            {
                base.StorageManager.CreateDirectory("Models");
            }

            if (!base.StorageManager.DirectoryExists("Palettes"))
            {
                base.StorageManager.CreateDirectory("Palettes");
            }

            this.CopySampleModels();
        }

        public override void LoadContent()
        {
            base.LoadContent();

            // Saved state is restored before anything else is set up; Exit writes it back.
            PixSaveState.Load();

            AboutDialog.GameNameAndVersion = "VoxelMaker v1.3 Copyright 2015 Brarafen Software, LLC";

            PixGame.Instance.PushScene(new PixPixelScene());

            // The as cast yields null if the deserialized object is not an ImageManifest; every
            // GetImage call below depends on the images this manifest loads.
            ImageManifest imageManifest = DeserializeXml(Path.Combine(DefaultImagePath, "ImageManifest.xml"),
                typeof(ImageManifest)) as ImageManifest;
            LoadImageManifest(imageManifest);

            // MainFont is a scaled font at factor 1 and becomes the default, while UnscaledFont is
            // built from the same 04b25 image.
            AddScaledFont("MainFont", "04b25", 1f);
            DefaultFont = GetFont("MainFont");
            AddFont("UnscaledFont", GetImage("04b25"));

            float height, charSpacing;
            // Only the measured character spacing is used: half of it pads text buttons
            // horizontally and a third vertically, so a spacing of 6 gives 3 and 2.
            DefaultFont.MeasureString(new StringBuilder("Yy"), out height, out charSpacing);

            TextTouchButton.DefaultTextHorizontalPadding = charSpacing / 2;
            TextTouchButton.DefaultTextVerticalPadding = charSpacing / 3;

            // With PixelScale set to 1 in the constructor, image buttons get 4 units of padding on
            // each axis.
            ImageTouchButton.DefaultImageHorizontalPadding = PixGame.PixelScale * 4;
            ImageTouchButton.DefaultImageVerticalPadding = PixGame.PixelScale * 4;

            PixUI.DefaultPressedNinePatch = GetImage("ButtonPressed");
            PixUI.DefaultUnpressedNinePatch = GetImage("ButtonUnpressed");

            PopupGameState.DefaultPopupNinePatch = GetImage("PopupOutline");

            // The default mappings go in first; several names added below are registered again
            // later for gamepad buttons, so one action name is given both a key and a button.
            PixGame.InputManager.AddDefaultMappings();

            // Arrow Up and Down drive In and Out, while PageUp and PageDown drive Up and Down;
            // each of these six repeats while held.
            PixGame.InputManager.AddMapping("Left", new KeyMapping(PixInputKey.Left) { DoRepeat = true });
            PixGame.InputManager.AddMapping("Right", new KeyMapping(PixInputKey.Right) { DoRepeat = true });
            PixGame.InputManager.AddMapping("Up", new KeyMapping(PixInputKey.PageUp) { DoRepeat = true });
            PixGame.InputManager.AddMapping("Down", new KeyMapping(PixInputKey.PageDown) { DoRepeat = true });
            PixGame.InputManager.AddMapping("In", new KeyMapping(PixInputKey.Up) { DoRepeat = true });
            PixGame.InputManager.AddMapping("Out", new KeyMapping(PixInputKey.Down) { DoRepeat = true });

            PixGame.InputManager.AddMapping("CameraModifier", new KeyMapping(PixInputKey.Shift, PixInputKey.RightShift));
            // Each axis is built from two action names plus CameraModifier; for example,
            // ModelRotateUpDown takes Down first and Up second.
            PixGame.InputManager.AddAxis("ModelRotateLeftRight", new InputAxis("Left", "Right", "CameraModifier"));
            PixGame.InputManager.AddAxis("ModelRotateUpDown", new InputAxis("Down", "Up", "CameraModifier"));
            PixGame.InputManager.AddAxis("ZoomInOut", new InputAxis("Out", "In", "CameraModifier"));

            PixGame.InputManager.AddMapping("DrawModifier", new KeyMapping(PixInputKey.Ctrl, PixInputKey.CtrlRight));

            PixGame.InputManager.AddMapping("ToggleAmbientOcclusion", new KeyMapping(PixInputKey.O) {});
            PixGame.InputManager.AddMapping("CenterOnCursor", new KeyMapping(PixInputKey.C) {});
            PixGame.InputManager.AddMapping("ToolMainAction", new KeyMapping(PixInputKey.Space));
            PixGame.InputManager.AddMapping("SelectionFillEdges", new KeyMapping(PixInputKey.F));
            PixGame.InputManager.AddMapping("SelectionFillOutline", new KeyMapping(PixInputKey.O));
            PixGame.InputManager.AddMapping("SelectionEdge", new KeyMapping(PixInputKey.E));
            // Ctrl-modified mappings share keys with plain ones: C alone is CenterOnCursor while
            // Ctrl+C is SelectionCopy, and Ctrl with Right or Left rotates the selection instead
            // of moving.
            PixGame.InputManager.AddMapping("SelectionCut", new KeyMapping(PixInputKey.X) { Modifier = PixInputKey.Ctrl });
            PixGame.InputManager.AddMapping("SelectionCopy", new KeyMapping(PixInputKey.C) { Modifier = PixInputKey.Ctrl });
            PixGame.InputManager.AddMapping("SelectionAnchor", new KeyMapping(PixInputKey.H) { Modifier = PixInputKey.Ctrl });
            PixGame.InputManager.AddMapping("SelectionRotateRight", new KeyMapping(PixInputKey.Right) { Modifier = PixInputKey.Ctrl });
            PixGame.InputManager.AddMapping("SelectionRotateLeft", new KeyMapping(PixInputKey.Left) { Modifier = PixInputKey.Ctrl });
            PixGame.InputManager.AddMapping("Undo", new KeyMapping(PixInputKey.Z) { Modifier = PixInputKey.Ctrl });
            PixGame.InputManager.AddMapping("RenderModel", new KeyMapping(PixInputKey.R) { Modifier = PixInputKey.Ctrl });

            // Gamepad section: the D-pad and face buttons reuse the action names above, and ZoomIn
            // and ZoomOut each accept either a trigger or a shoulder button.
            PixGame.InputManager.AddMapping("MainMenu", new ButtonMapping(Buttons.Start));
            PixGame.InputManager.AddMapping("Left", new ButtonMapping(Buttons.DPadLeft) { DoRepeat = true });
            PixGame.InputManager.AddMapping("Right", new ButtonMapping(Buttons.DPadRight) { DoRepeat = true });
            PixGame.InputManager.AddMapping("Up", new ButtonMapping(Buttons.DPadUp) { DoRepeat = true });
            PixGame.InputManager.AddMapping("Down", new ButtonMapping(Buttons.DPadDown) { DoRepeat = true });
            PixGame.InputManager.AddMapping("In", new ButtonMapping(Buttons.O) { DoRepeat = true });
            PixGame.InputManager.AddMapping("Out", new ButtonMapping(Buttons.X) { DoRepeat = true });
            PixGame.InputManager.AddMapping("ZoomIn", new ButtonMapping(Buttons.LeftTrigger, Buttons.LeftShoulder));
            PixGame.InputManager.AddMapping("ZoomOut", new ButtonMapping(Buttons.RightTrigger, Buttons.RightShoulder));
            PixGame.InputManager.AddMapping("ToolMainAction", new ButtonMapping(Buttons.A));
            PixGame.InputManager.AddMapping("Undo", new ButtonMapping(Buttons.Y));

            // ModelRotate and the two Sun axes all read the left stick of pad Two, while the
            // ModelMove axes read the left stick of pad One.
            PixGame.InputManager.AddAxis("ModelRotateLeftRight", new GamePadAxis(EGamePad.Two, EGamePadAxis.LeftStickX, false));
            PixGame.InputManager.AddAxis("ModelRotateUpDown", new GamePadAxis(EGamePad.Two, EGamePadAxis.LeftStickY, false));
            PixGame.InputManager.AddAxis("ModelMoveLeftRight", new GamePadAxis(EGamePad.One, EGamePadAxis.LeftStickX, false));
            PixGame.InputManager.AddAxis("ModelMoveUpDown", new GamePadAxis(EGamePad.One, EGamePadAxis.LeftStickY, false));
            // ZoomInOut is added a second time, now built from the gamepad ZoomOut and ZoomIn
            // actions and without the modifier.
            PixGame.InputManager.AddAxis("ZoomInOut", new InputAxis("ZoomOut", "ZoomIn"));
            PixGame.InputManager.AddAxis("SunRotation", new GamePadAxis(EGamePad.Two, EGamePadAxis.LeftStickX, false));
            PixGame.InputManager.AddAxis("SunInclination", new GamePadAxis(EGamePad.Two, EGamePadAxis.LeftStickY, false));

            // Each call links the first name to the second; NewFolder, DontShowPopupAgain,
            // ShowPresets, LoadNewPalette and UseDefaultPalette all link to MainButtonTop, and
            // SelectionSwitchCorner links to the Ctrl+H anchor mapping.
            PixGame.InputManager.AddMappingAlias("NewFolder", "MainButtonTop");
            PixGame.InputManager.AddMappingAlias("SaveAs", "Continue");
            PixGame.InputManager.AddMappingAlias("DontShowPopupAgain", "MainButtonTop");
            PixGame.InputManager.AddMappingAlias("ShowPresets", "MainButtonTop");
            PixGame.InputManager.AddMappingAlias("Help", "MainButtonLeft");
            PixGame.InputManager.AddMappingAlias("UseDefaultPalette", "MainButtonTop");
            PixGame.InputManager.AddMappingAlias("UseDefaultPalette", "MainButtonLeft");
            PixGame.InputManager.AddMappingAlias("LoadNewPalette", "MainButtonTop");
            PixGame.InputManager.AddMappingAlias("SelectionSwitchCorner", "SelectionAnchor");

            base.AddSound("MenuSelect");
            base.AddSound("MenuBack");
            base.AddSound("MenuBack");

            PushScene(new PixPixelScene());

            // States are registered by name; the Instance calls below run only after these objects
            // are created here.
            base.AddGameState("BlockRenderer", new BlockRendererInterface());
            base.AddGameState("BlockEditor", new BlockEditor());
            base.AddGameState("ModelSelector", new ModelSelector());
            base.AddGameState("PaletteSelector", new PaletteSelector());
            base.AddGameState("ExportImportSelector", new ExportImportSelector());

            ModelSelector.Instance.SetRootPath("Models");
            PaletteSelector.Instance.SetRootPath("Palettes");

            // The export and import root depends on where the app runs: a relative ExportImport
            // folder in the Unity Windows editor, the storage root with folders hidden on one
            // store type, and otherwise a storage manager rooted at "/" with sdcard as its root.
            if (UnityEngine.Application.platform == UnityEngine.RuntimePlatform.WindowsEditor)
            {
                ExportImportSelector.Instance.SetRootPath("ExportImport");
            }
            else
            {
                if(AppStore.StoreType == EAppStore.GameStick) {
                    ExportImportSelector.Instance.SetRootPath("");
                    ExportImportSelector.Instance.ShowFolders = false;
                } else {
                    ExportImportSelector.Instance.StorageManager = new SimpleStorageManager("/");
                    ExportImportSelector.Instance.SetRootPath("sdcard");
                }
            }

            // Conversion runs after the selectors are set up and before the first state is
            // entered.
            this.UpdateVoxModels("Models");

            // BlockEditor is the state shown first.
            base.SetGameState("BlockEditor");
        }

        /// <summary>
        /// Walks the folder tree depth first, converting each subfolder before the files of the
        /// current folder. Errors are caught per file (and logged) and per folder, so one bad file
        /// never stops the rest, and startup is never interrupted by conversion.
        /// </summary>
        private void UpdateVoxModels(string basePath)
        {
            try
            {
                foreach (string directoryName in base.StorageManager.GetDirectoryNames(basePath))
                {
                    this.UpdateVoxModels(Path.Combine(basePath, directoryName));
                }

                foreach (string fileName in base.StorageManager.GetFileNames(basePath, "*.vox"))
                {
                    try
                    {
                        string fullPath = Path.Combine(basePath, fileName);
                        BlockScene blockScene = null;
                        // The using block closes the input before the save and delete below, so
                        // the source is no longer open when it is removed.
                        using (Stream inStream = base.OpenSaveFile(fullPath, true, false))
                            blockScene = VoxFileFormat.ReadVoxFile(inStream, true);

                        // A .vmk is written only when a scene came back, and the source file is
                        // removed only once it is written, so a .vox that reads as null or fails
                        // to save stays where it was.
                        if(blockScene != null) {
                            // Only the extension changes, so Models/a/house.vox is saved as
                            // Models/a/house.vmk beside it.
                            blockScene.SaveXml(Path.ChangeExtension(fullPath, ".vmk"));
                            base.StorageManager.DeleteFile(fullPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        UnityEngine.Debug.Log(ex.ToString());
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Each group's directory is created before its files. One exception anywhere ends the run
        /// and is logged, skipping the rest for this start. Because each model is copied only when
        /// missing, the next start resumes the rest.
        /// </summary>
        private void CopySampleModels()
        {
            try
            {
                this.CopySampleDir("Scenes");
                this.CopySampleModel("Scenes/Apartment.vmk");
                this.CopySampleModel("Scenes/Dots.vmk");
                this.CopySampleModel("Scenes/HouseInterior.vmk");
                this.CopySampleModel("Scenes/IceCreamStand.vmk");
                this.CopySampleModel("Scenes/Street.vmk");
                this.CopySampleModel("Scenes/SmallCastle.vmk");

                this.CopySampleDir("Characters");
                this.CopySampleModel("Characters/Dog.vmk");
                this.CopySampleModel("Characters/Girl1.vmk");
                this.CopySampleModel("Characters/Girl2.vmk");
                this.CopySampleModel("Characters/IceCream.vmk");
                this.CopySampleModel("Characters/KidHeadphones.vmk");

                // This group holds only subfolders, so its own folder is created before the three
                // beneath it.
                this.CopySampleDir("MikesMetroMinis");

                this.CopySampleDir("MikesMetroMinis/Scenes");
                this.CopySampleModel("MikesMetroMinis/Scenes/scenecoffee.vmk");
                this.CopySampleModel("MikesMetroMinis/Scenes/scenefall.vmk");
                this.CopySampleModel("MikesMetroMinis/Scenes/scenehouse5.vmk");
                this.CopySampleModel("MikesMetroMinis/Scenes/sceneparade.vmk");

                this.CopySampleDir("MikesMetroMinis/Characters");
                this.CopySampleModel("MikesMetroMinis/Characters/chrarmy1.vmk");
                this.CopySampleModel("MikesMetroMinis/Characters/chrbutcher.vmk");
                this.CopySampleModel("MikesMetroMinis/Characters/chrchef.vmk");
                this.CopySampleModel("MikesMetroMinis/Characters/chrcop1.vmk");
                this.CopySampleModel("MikesMetroMinis/Characters/chrlady1.vmk");
                this.CopySampleModel("MikesMetroMinis/Characters/chrpunk.vmk");

                this.CopySampleDir("MikesMetroMinis/Vehicles");
                this.CopySampleModel("MikesMetroMinis/Vehicles/vehcab1.vmk");
                this.CopySampleModel("MikesMetroMinis/Vehicles/vehfire.vmk");
                this.CopySampleModel("MikesMetroMinis/Vehicles/vehmini1.vmk");
                this.CopySampleModel("MikesMetroMinis/Vehicles/vehpolice1.vmk");
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.Log(ex.ToString());
            }
        }

        /// <summary>
        /// Creates only the folder for one group under Models/SampleModels (and that folder first
        /// when missing); files are copied separately.
        /// </summary>
        private void CopySampleDir(string subDir)
        {
            string destPath = Path.Combine("Models", "SampleModels");
            if (!base.StorageManager.DirectoryExists(destPath))
            {
                base.StorageManager.CreateDirectory(destPath);
            }

            if (!base.StorageManager.DirectoryExists(Path.Combine(destPath, subDir)))
            {
                base.StorageManager.CreateDirectory(Path.Combine(destPath, subDir));
            }
        }

        /// <summary>
        /// Copies one bundled file from the content path SampleModels/&lt;name&gt; to
        /// Models/SampleModels/&lt;name&gt;. An existing destination is never overwritten, so a
        /// user's edits to a sample survive later starts.
        /// </summary>
        private void CopySampleModel(string modelName)
        {
            string destPath = Path.Combine("Models", "SampleModels");
            if (!base.StorageManager.DirectoryExists(destPath))
            {
                base.StorageManager.CreateDirectory(destPath);
            }

            destPath = Path.Combine(destPath, modelName);
            if (!PixGame.Instance.StorageManager.FileExists(destPath))
            {
                // A reservation of 1024 × 1024 = 1,048,576 bytes is requested before writing. If
                // it comes back null, nothing is copied and the file stays missing, so a later
                // start tries again.
                SaveDataHandle saveHandle = PixGame.Instance.ReserveSaveData(1024 * 1024);
                if (saveHandle != null)
                {
                    using (Stream inStream = base.OpenContentStream(Path.Combine("SampleModels", modelName)))
                    {
                        using (Stream outStream = base.StorageManager.OpenSaveFile(destPath, false, true))
                        {
                            // One store type reads the whole input into a buffer sized by the
                            // stream's Length and writes it in one call; the others use
                            // StreamHelper.CopyTo. The buffer path needs a stream whose Length is
                            // known.
                            if (AppStore.StoreType == EAppStore.Ouya)
                            {
                                byte[] buffer = new byte[inStream.Length];
                                // Read may return fewer bytes than asked, so it is called until
                                // the buffer is full or the stream ends.
                                int read = 0, count;
                                while (read < buffer.Length && (count = inStream.Read(buffer, read, buffer.Length - read)) > 0)
                                    read += count;
                                outStream.Write(buffer, 0, (int)inStream.Length);
                            }
                            else
                            {
                                StreamHelper.CopyTo(inStream, outStream);
                            }
                        }
                    }
                    // The reservation is released only after both streams have closed.
                    saveHandle.Release();
                UnityEngine.Debug.Log("Copied");
                }
            }
        }

        /// <summary>
        /// State is saved before the base exit runs.
        /// </summary>
        public override void Exit()
        {
            PixSaveState.Save();

            base.Exit();
        }
    }

    /// <summary>
    /// Each coordinate and the color fit in one byte, so positions run 0 to 255 on each axis and an
    /// entry takes four bytes.
    /// </summary>
    public struct UndoEntry
    {
        public byte X, Y, Z, Color;

        public UndoEntry(byte x, byte y, byte z, byte color)
        {
            X = x;
            Y = y;
            Z = z;
            Color = color;
        }
    }
}
