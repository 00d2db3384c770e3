/*
 * Lets the user tune render settings and the output resolution before starting a render. The
 * constructor builds one value editor per setting and loads them from the scene's render settings
 * and the sun through UpdateValues. It takes the resolution from saved state, or from a default
 * based on screen height. HandleInput then copies the editors back into those settings on every
 * call, so presets and manual edits take effect at once, and it also handles the resolution
 * button. SetResolution is the one place that stores the resolution, persists it and updates its
 * label.
 */
using System;
using System.Collections.Generic;
using PixelEngine;

namespace BlockEdit {
    /// <summary>
    /// Dialog for changing the render options.
    /// </summary>
    public class RenderDialog : InputDialog {
        private LeftRightValueEditor ambientSamples;
        private LeftRightValueEditor shadowSoftness;
        private LeftRightValueEditor aperture;
        private LeftRightValueEditor dofQuality;
        private LeftRightValueEditor aoDistance;
        private GameMenu presetMenu;
        /// <summary>
        /// Chosen output size in pixels, kept in step with the RenderWidth and RenderHeight save
        /// keys by SetResolution.
        /// </summary>
        private int renderWidth;
        private int renderHeight;
        private TextBlock resolutionText;
        private GameMenu resolutionMenu;

        /// <summary>
        /// Creates a new RenderDialog.
        /// </summary>
        public RenderDialog()
            : base(PopupGameState.DefaultPopupNinePatch) {
            // Upper limit for the Ambient Quality and DOF/AA Quality editors: 12 on iOS, 24
            // elsewhere.
            int qualityLevels = (AppStore.StoreType == EAppStore.iOS) ? 12 : 24;

            var vert = new VerticalStack() {
                HorizontalAlignment = EHorizontalAlignment.Center,
                HorizontalPadding = PixGame.PixelScale * 6,
                VerticalPadding = PixGame.PixelScale * 6,
                ChildSpacing = PixGame.PixelScale * 4,
                AbsorbAllInput = true
            };
            SetContents(vert);

            ambientSamples = new LeftRightValueEditor("Ambient Quality") {
                HorizontalAlignment = EHorizontalAlignment.Center,
                IntAlign = true,
                MinValue = 4,
                MaxValue = qualityLevels
            };
            vert.Children.Add(ambientSamples);
            
            // Ambient Distance is written to RenderMaxAODist without truncation, though it steps
            // in whole units.
            aoDistance = new LeftRightValueEditor("Ambient Distance") {
                HorizontalAlignment = EHorizontalAlignment.Center,
                IntAlign = true,
                MinValue = 1,
                MaxValue = 30
            };
            vert.Children.Add(aoDistance);

            // Shadow Softness maps directly onto the sun's size rather than onto RenderSettings.
            shadowSoftness = new LeftRightValueEditor("Shadow Softness") {
                HorizontalAlignment = EHorizontalAlignment.Center,
                IntAlign = true,
                MinValue = 1,
                MaxValue = 100
            };
            vert.Children.Add(shadowSoftness);

            // Aperture is the only non-integer editor here; it shows ten times RenderApertureSize,
            // so its 0 to 1 range covers sizes 0 to 0.1.
            aperture = new LeftRightValueEditor("Aperture") {
                HorizontalAlignment = EHorizontalAlignment.Center,
                MinValue = 0,
                MaxValue = 1
            };
            vert.Children.Add(aperture);

            // DOF/AA Quality feeds RenderCastAA and, like Ambient Quality, is capped by
            // qualityLevels.
            dofQuality = new LeftRightValueEditor("DOF/AA Quality") {
                HorizontalAlignment = EHorizontalAlignment.Center,
                IntAlign = true,
                MinValue = 2,
                MaxValue = qualityLevels
            };
            vert.Children.Add(dofQuality);

            var hor = new HorizontalStack() {
                HorizontalAlignment = EHorizontalAlignment.Center,
                ChildSpacing = PixGame.PixelScale * 5
            };
            vert.Children.Add(hor);

            // Start from the full screen size; the branches below either lower it to a default
            // height or replace it with the saved values.
            renderWidth = PixGame.Instance.GameHost.ScreenWidth;
            renderHeight = PixGame.Instance.GameHost.ScreenHeight;

            // Only the width key is tested; when it is absent, a default of 480 lines on iOS or
            // 720 elsewhere is chosen, which also writes both keys.
            if (!PixSaveState.HasKey("RenderWidth")) {
                if (AppStore.StoreType == EAppStore.iOS) {
                    LowerResolutionHeight(480);
                }
                else {
                    LowerResolutionHeight(720);
                }
            }
            else {
                // Saved values replace the screen size and are not checked against the screen
                // here.
                PixSaveState.TryGetInt("RenderWidth", ref renderWidth);
                PixSaveState.TryGetInt("RenderHeight", ref renderHeight);
            }

            // The fixed resolution list is built only on iOS; HandleInput shows it when
            // BlockEditGame.CanExport is false.
            if (AppStore.StoreType == EAppStore.iOS) {
                resolutionMenu = new GameMenu(new List<GameMenuItem> {
                    new GameMenuItem{
                        Name = "480x270",
                        ExitOnSelect = true,
                        SelectAction = () => SetResolution(480, 270)
                        },
                    new GameMenuItem{
                        Name = "853x480",
                        ExitOnSelect = true,
                        SelectAction = () => SetResolution(853, 480)
                        },
                    new GameMenuItem{
                        Name = "1280x720",
                        ExitOnSelect = true,
                        SelectAction = () => SetResolution(1280, 720)
                        }
                }, BlockEditor.Instance.ClosePopup);

                // 1920x1080 is offered only when the screen height is exactly 1080.
                if (PixGame.Instance.GameHost.ScreenHeight == 1080) {
                    resolutionMenu.MenuItems.Add(new GameMenuItem{
                        Name = "1920x1080",
                        ExitOnSelect = true,
                        SelectAction = () => SetResolution(1920, 1080)
                    });
                }
            }

            // Created after the initial resolution is chosen, so the label starts with the settled
            // size.
            hor.Children.Add(resolutionText = new TextBlock {VerticalAlignment = EVerticalAlignment.Center, Text = "Render Resolution: " + renderWidth + "x" + renderHeight});
            hor.Children.Add(new TextTouchButton("ChangeResolution", "Change") {HorizontalAlignment = EHorizontalAlignment.Left, VerticalAlignment = EVerticalAlignment.Center, Greedy = true});
            AddInput(new DialogInput {
                Text = "Render",
                ButtonName = "Continue",
                Action = BeginRender
            });

            // CloseOnInput false keeps this dialog open beneath the presets menu and the help
            // popup.
            AddInput(new DialogInput {
                Text = "Presets",
                ButtonName = "ShowPresets",
                Action = ShowPresets,
                CloseOnInput = false
            });

            AddInput(new DialogInput {
                Text = "Help",
                ButtonName = "Help",
                Action = ShowHelp,
                CloseOnInput = false
            });

            // Cancel carries no action, so nothing here restores the values HandleInput has
            // already copied into the settings.
            AddInput(new DialogInput {Text = "Cancel", ButtonName = "MenuBack"});

            // Each preset only sets editor values and the resolution; HandleInput copies the
            // editor values into the render settings on its next call, so an aperture of 0.2
            // becomes RenderApertureSize 0.02.
            presetMenu = new GameMenu(new List<GameMenuItem> {
                new GameMenuItem {
                    Name = "Quick Preview",
                    ExitOnSelect = true,
                    SelectAction = () => {
                        ambientSamples.Value = 4;
                        aoDistance.Value = 1;
                        shadowSoftness.Value = 1;
                        aperture.Value = 0;
                        dofQuality.Value = 2;
                        // Quick and medium presets target 480 lines, so on a 1920x1080 screen they
                        // render at 853x480.
                        LowerResolutionHeight(480);
                    }
                },
                new GameMenuItem {
                    Name = "Medium Quality",
                    ExitOnSelect = true,
                    SelectAction = () => {
                        ambientSamples.Value = 6;
                        aoDistance.Value = 2;
                        shadowSoftness.Value = 50;
                        aperture.Value = 0;
                        dofQuality.Value = 2;
                        LowerResolutionHeight(480);
                    }
                },
                new GameMenuItem {
                    Name = "Medium Quality with DOF",
                    ExitOnSelect = true,
                    SelectAction = () => {
                        ambientSamples.Value = 6;
                        aoDistance.Value = 2;
                        shadowSoftness.Value = 50;
                        aperture.Value = .2f;
                        dofQuality.Value = 4;
                        LowerResolutionHeight(480);
                    }
                },
            
                new GameMenuItem {
                    Name = "High Quality",
                    ExitOnSelect = true,
                    SelectAction = () => {
                        // High presets use fewer ambient samples on iOS, in line with its lower
                        // qualityLevels cap.
                        ambientSamples.Value = (AppStore.StoreType == EAppStore.iOS) ? 8 : 12;
                        aoDistance.Value = 6;
                        shadowSoftness.Value = 50;
                        aperture.Value = 0;
                        dofQuality.Value = 4;
                        LowerResolutionHeight(720);     
                    }
                },
            
                new GameMenuItem {
                    Name = "High Quality with DOF",
                    ExitOnSelect = true,
                    SelectAction = () => {
                        ambientSamples.Value = (AppStore.StoreType == EAppStore.iOS) ? 8 : 12;
                        aoDistance.Value = 6;
                        shadowSoftness.Value = 50;
                        aperture.Value = .2f;
                        dofQuality.Value = 6;
                        LowerResolutionHeight(720);     
                    }
                },
            
                new GameMenuItem {
                    Name = "Very High Quality",
                    ExitOnSelect = true,
                    SelectAction = () => {
                        ambientSamples.Value = (AppStore.StoreType == EAppStore.iOS) ? 12 : 16;
                        aoDistance.Value = 10;
                        shadowSoftness.Value = 50;
                        aperture.Value = 0;
                        dofQuality.Value = 4;
                        if (AppStore.StoreType == EAppStore.iOS) {
                            LowerResolutionHeight(720);
                        }
                        else {
                            // Outside iOS the very high presets render at the full screen size.
                            SetResolution(PixGame.Instance.GameHost.ScreenWidth, PixGame.Instance.GameHost.ScreenHeight);
                        }
                    }
                },
            
                new GameMenuItem {
                    Name = "Very High Quality with DOF",
                    ExitOnSelect = true,
                    SelectAction = () => {
                        ambientSamples.Value = (AppStore.StoreType == EAppStore.iOS) ? 12 : 16;
                        aoDistance.Value = 10;
                        shadowSoftness.Value = 50;
                        aperture.Value = .2f;
                        dofQuality.Value = 6;
                        if (AppStore.StoreType == EAppStore.iOS) {
                            LowerResolutionHeight(720);
                        }
                        else {
                            SetResolution(PixGame.Instance.GameHost.ScreenWidth, PixGame.Instance.GameHost.ScreenHeight);
                        }
                    }
                },
            }, BlockEditor.Instance.ClosePopup);

            // Runs last, after every editor exists, so all five are loaded from the current
            // settings.
            UpdateValues();
        }

        /// <summary>
        /// Updates the values for the editors based on the
        /// values in BlockEditor.Instance.BlockScene.RenderSettings
        /// </summary>
        public void UpdateValues() {
            ambientSamples.Value = BlockEditor.Instance.BlockScene.RenderSettings.RenderAA;
            aoDistance.Value = BlockEditor.Instance.BlockScene.RenderSettings.RenderMaxAODist;
            shadowSoftness.Value = BlockEditor.Instance.Sun.Size;
            // The stored aperture is multiplied by ten for display, so 0.02 shows as 0.20;
            // HandleInput divides by ten on the way back.
            aperture.Value = BlockEditor.Instance.BlockScene.RenderSettings.RenderApertureSize*10;
            dofQuality.Value = BlockEditor.Instance.BlockScene.RenderSettings.RenderCastAA;
        }

        /// <summary>
        /// Handles input events for this dialog.
        /// </summary>
        /// <param name="inputManager">The input for this frame.</param>
        public override void HandleInput(PixInputManager inputManager) {
            // Base input handling runs first; the editor values are then written to the scene on
            // every call, whether or not anything changed.
            base.HandleInput(inputManager);

            // Quality values are truncated to int, so 6.9 would become 6.
            BlockEditor.Instance.BlockScene.RenderSettings.RenderAA = (int)ambientSamples.Value;
            BlockEditor.Instance.BlockScene.RenderSettings.RenderCastAA = (int)dofQuality.Value;
            BlockEditor.Instance.Sun.Size = shadowSoftness.Value;
            BlockEditor.Instance.BlockScene.RenderSettings.RenderApertureSize = aperture.Value /
                                                                                10f;
            BlockEditor.Instance.BlockScene.RenderSettings.RenderMaxAODist = aoDistance.Value;
            
            if (inputManager.WasClicked("ChangeResolution")) {
                // When CanExport is set, the user types a size, prefilled with the current one and
                // parsed by ChangeResolution; otherwise the fixed iOS menu is shown.
                if (BlockEditGame.CanExport) {
                    PixGame.Instance.GetKeyboardInput("Render Resolution",
                        "Please enter the desired resolution for rendering",
                        renderWidth + "x" + renderHeight, ChangeResolution, null);
                }
                else {
                    BlockEditor.Instance.ShowPopup(resolutionMenu);
                }
            }
        }

        /// <summary>
        /// Scales the screen size down to the given height, keeping the aspect ratio and rounding
        /// width down. A height at or above the screen's uses the full screen size, so it never
        /// upscales. For a 1920x1080 screen and height 720, the ratio is 0.667 and the width is
        /// 1280.
        /// </summary>
        private void LowerResolutionHeight(int height) {
            if (height < PixGame.Instance.GameHost.ScreenHeight) {
                float ratio = (float)height / PixGame.Instance.GameHost.ScreenHeight;
                SetResolution((int)Math.Floor(PixGame.Instance.GameHost.ScreenWidth * ratio), height);
            }
            else {
                SetResolution(PixGame.Instance.GameHost.ScreenWidth,
                    PixGame.Instance.GameHost.ScreenHeight);
            }

        }

        /// <summary>
        /// Stores the size in the fields and save keys, refreshes the label and requests a layout
        /// update.
        /// </summary>
        private void SetResolution(int width, int height) {
            renderWidth = width;
            renderHeight = height;
            PixSaveState.SetInt("RenderWidth", renderWidth);
            PixSaveState.SetInt("RenderHeight", renderHeight);

            // The constructor calls this through LowerResolutionHeight before resolutionText is
            // created, so the label may still be null.
            if (resolutionText != null) {
                resolutionText.Text = "Render Resolution: " + renderWidth + "x" + renderHeight;
            }

            PixGame.Instance.UserInterface.NeedLayoutUpdate = true;
        }

        /// <summary>
        /// Accepts "WxH" in either case, such as "1280X720". Empty text, a wrong number of parts, a
        /// part that is not a number or a size below 1 leaves the resolution unchanged.
        /// </summary>
        private void ChangeResolution(string text, object userData) {
            if (!string.IsNullOrEmpty(text)) {
                string[] parts = text.ToLower().Split('x');
                if (parts.Length == 2) {
                    int width, height;
                    if (Int32.TryParse(parts[0], out width) && Int32.TryParse(parts[1], out height) && width > 0 && height > 0) {
                        SetResolution(width, height);
                    }
                }
            }
        }

        private void BeginRender() {
            // Calls PixSaveState.Save before BlockEditor.BeginRender, so the resolution keys
            // stored by SetResolution are saved ahead of the render.
            PixSaveState.Save();
            BlockEditor.Instance.BeginRender();
        }

        private void ShowPresets() {
            BlockEditor.Instance.ShowPopup(presetMenu);
        }

        private void ShowHelp() {
            BlockEditor.Instance.ShowContinuePopup(
                "Ambient Quality: the amount of rays cast to determine\n" +
                "  ambient light.\n\n" +   
                "Ambient Distance: how far to cast for ambient occlusion.\n\n" +
                "Shadow Softness: the size of the penumbra (fuzzy part)\n" +
                "  of shadows.\n\n" +
                "Aperture: the camera aperture size - creates depth of field.\n\n" +
                "DOF/AA Quality: the sample quality for depth of field.\n" + 
                "  Also increases anti-aliasing.");
        }
    }
}
