/*
 * Shows a scene render in progress as a full-screen popup state, lets the user abort it, and once
 * it is done offers to export or share it as a PNG. Start reads the render size, starts a
 * BlockRenderer and wraps its ColorData in a texture. Each frame, Update polls the renderer for
 * progress and completion, and DrawImages copies fresh pixels into the texture whenever the
 * renderer flags a new image. After the render, Continue opens the background-choice menu, which
 * leads through DoExport to ExportRender, and Stop releases the texture. Start must run before
 * Update or DrawImages, since both use the renderer and image it creates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BlockLib;
using Microsoft.Xna.Framework;
using PixelEngine;
using UnityEngine;

namespace BlockEdit
{
	public class BlockRendererInterface : PopupGameState
	{
		/// <summary>
		/// Set by the constructor, so it holds the most recently constructed interface.
		/// </summary>
		static BlockRendererInterface instance;
		public static BlockRendererInterface Instance
		{
			get { return instance; }
			private set { instance = value; }
		}

		/// <summary>
		/// Must be assigned before Start runs; Start, Update and ExportRender read its render
		/// settings and background color.
		/// </summary>
		public BlockScene RenderScene { get; set; }

		/// <summary>
		/// Texture shown on screen; Start creates it from the renderer's buffer and Stop destroys
		/// it, so each Start gets a new one.
		/// </summary>
		private PixImage renderImage;

		private Dock mainDock;

		private ImageElement renderDisplay;
		private DialogButton abortButton;
		private TextBlock progressText;
		private VerticalStack buttonStack;

		private TouchButton tapOverlay;

		private GameMenu exportMenu, alphaMenu;

		/// <summary>
		/// Chosen in the background menu; true keeps per-pixel alpha in the PNG, while false blends
		/// each pixel over the scene background and writes it fully opaque.
		/// </summary>
		private bool exportWithAlpha = false;
		/// <summary>
		/// When true, ExportRender hands the written file to the platform share call instead of
		/// showing the exported message; the export menu items or DoExport set it, and it keeps its
		/// value between exports.
		/// </summary>
		private bool doShare = false;

		/// <summary>
		/// Created on the first Start and reused by later ones.
		/// </summary>
		private BlockRenderer renderer;
		/// <summary>
		/// True from StartRender until Update sees the renderer finish; while true, Continue is
		/// ignored and back aborts instead of leaving.
		/// </summary>
		private bool inRender;
		
		public BlockRendererInterface()
		{
			instance = this;

			mainDock = new Dock();
			Element = mainDock;

			renderDisplay = new ImageElement()
			{
				Width = PixGame.Instance.ScreenWidth,
				Height = PixGame.Instance.ScreenHeight
			};
			mainDock.Children.Add(renderDisplay);

			// Visible only while rendering; it sends the same MenuBack input that Update uses to
			// abort or exit.
			abortButton = new DialogButton("MenuBack",
				AppStore.StoreType == EAppStore.Amazon ? "Hold to Abort" : "Abort Render")
			{
				HorizontalAlignment = EHorizontalAlignment.Right,
				VerticalAlignment = EVerticalAlignment.Top,
				HorizontalPadding = 4 * PixGame.PixelScale,
				VerticalPadding = 4 * PixGame.PixelScale
			};
			mainDock.Children.Add(abortButton);

			buttonStack = new VerticalStack()
			{
				ChildSpacing = 4 * PixGame.PixelScale,
				HorizontalAlignment = EHorizontalAlignment.Right,
				VerticalAlignment = EVerticalAlignment.Top,
				HorizontalPadding = 4 * PixGame.PixelScale,
				VerticalPadding = 4 * PixGame.PixelScale
			};
			mainDock.Children.Add(buttonStack);

			// Hidden until the share hint is shown on one store type, so the user can tap it to
			// bring the buttons back.
			tapOverlay = new TouchButton("Continue")
			{
				HorizontalAlignment = EHorizontalAlignment.Center,
				VerticalAlignment = EVerticalAlignment.Center,
				Visible = false
			};
			mainDock.Children.Add(tapOverlay);

			// The first button sends Continue on every store type; only its label differs, and
			// Update decides what Continue does.
			if(AppStore.StoreType == EAppStore.Nintendo)
			{
				buttonStack.Children.Add(new DialogButton("Continue", "Share Render")
				{
					HorizontalAlignment = EHorizontalAlignment.Center
				});
			}
			else
			{
				buttonStack.Children.Add(new DialogButton("Continue", "Export Render")
				{
					HorizontalAlignment = EHorizontalAlignment.Center
				});
			}
			buttonStack.Children.Add(new DialogButton("MenuBack", "Exit Render")
			{
				HorizontalAlignment = EHorizontalAlignment.Center
			});

			progressText = new TextBlock()
			{
				HorizontalAlignment = EHorizontalAlignment.Left,
				VerticalAlignment = EVerticalAlignment.Bottom,
				HorizontalPadding = 4 * PixGame.PixelScale,
				VerticalPadding = 4 * PixGame.PixelScale
			};
			mainDock.Children.Add(progressText);

			// Export targets differ by store type; on other types only Cancel is added, and
			// DoExport never shows this menu there.
			var exportOptions = new List<GameMenuItem>();

			if(AppStore.StoreType == EAppStore.Amazon)
			{
				exportOptions.Add(new GameMenuItem {
					Name = "Export to Dropbox",
					AfterExitAction = () => { ExportRender(true); },
					ExitOnSelect = true,
				});

				exportOptions.Add(new GameMenuItem {
					Name = "Export to Photo Gallery",
					AfterExitAction = () => { ExportRender(false); },
					ExitOnSelect = true,
				});
			}
			else if(AppStore.StoreType == EAppStore.Android)
			{
				// Sets doShare before exporting because the flag keeps its value from earlier
				// exports.
				exportOptions.Add(new GameMenuItem {
					Name = "Share Screenshot",
					AfterExitAction = () => { doShare = true; ExportRender(true); },
					ExitOnSelect = true,
				});
				exportOptions.Add(new GameMenuItem {
					Name = "Export Screenshot",
					AfterExitAction = () => { doShare = false; ExportRender(true); },
					ExitOnSelect = true,
				});
			}
			
			exportOptions.Add(new GameMenuItem {
				Name = "Cancel",
				ExitOnSelect = true,
			});

			exportMenu = new GameMenu(exportOptions, ClosePopup);

			var alphaOptions = new List<GameMenuItem>();

			// Reached from Continue after the render; each choice fixes exportWithAlpha and then
			// moves on to DoExport.
			alphaOptions.Add(new GameMenuItem {
				Name = "Include Background Color",
				AfterExitAction = () => { exportWithAlpha = false; DoExport(); },
				ExitOnSelect = true,
			});
			alphaOptions.Add(new GameMenuItem {
				Name = "Transparent Background",
				AfterExitAction = () => { exportWithAlpha = true; DoExport(); },
				ExitOnSelect = true,
			});

			alphaMenu = new GameMenu(alphaOptions, ClosePopup);
		}

		/// <summary>
		/// Render size in pixels; Start fills these, and ExportRender reuses them to walk the
		/// renderer's buffer.
		/// </summary>
		int renderWidth, renderHeight;

		public override void Start()
		{
			base.Start();
			
			renderWidth = PixGame.Instance.GameHost.ScreenWidth;
			renderHeight = PixGame.Instance.GameHost.ScreenHeight;

			tapOverlay.Visible = false;
			buttonStack.Visible = true;

			// A saved render size, when present, replaces the screen size read just above.
			PixSaveState.TryGetInt("RenderWidth", ref renderWidth);
			PixSaveState.TryGetInt("RenderHeight", ref renderHeight);

			// The sample total is RenderAA squared, e.g. RenderAA 3 gives "Sample 1 of 9".
			progressText.Text = "Sample 1 of " +
				(RenderScene.RenderSettings.RenderAA * RenderScene.RenderSettings.RenderAA);
			progressText.Visible = true;
			abortButton.Visible = true;

			buttonStack.Visible = false;
			
			if(renderer == null)
			{
				renderer = new BlockRenderer();
			}
			// The size must be set before StartRender, and the display image below is built with
			// the same width and height.
			renderer.RenderWidth = renderWidth;
			renderer.RenderHeight = renderHeight;
			renderer.StartRender(RenderScene);

			inRender = true;
			
			renderImage = PixImage.FromColorData(renderer.ColorData, renderWidth, renderHeight);

			// Displayed flipped vertically; ExportRender applies the same flip by reading rows
			// bottom-up.
			renderDisplay.SpriteEffects = SpriteEffects.FlipVertically;
			renderDisplay.Image = renderImage;
			// Fits the whole render on screen while keeping its aspect: a 1280x720 screen and a
			// 1000x1000 render give min(1.28, 0.72) = 0.72.
			renderDisplay.Scale = Math.Min(
				PixGame.Instance.ScreenWidth / (float)renderWidth,
				PixGame.Instance.ScreenHeight / (float)renderHeight);
		}

		public override void Stop()
		{
			base.Stop();
			// Destroys the Unity texture explicitly and drops both references before forcing a
			// collection, so the render's image memory is given back when the state closes.
			UnityEngine.Object.Destroy(renderImage.Texture);
			renderImage.Texture = null;
			renderImage = null;
			System.GC.Collect();
			System.GC.WaitForPendingFinalizers();
		}

		private void DoExport()
		{
			// On two store types the export menu chooses the target and whether to share; on all
			// others the image is always shared and the menu is skipped.
			if(AppStore.StoreType == EAppStore.Android || AppStore.StoreType == EAppStore.Amazon)
			{
				ShowPopup(exportMenu);
			}
			else
			{
				doShare = true;
				ExportRender(false);
			}
		}

		private void ExportRender(bool saveToDropbox) {
			// Collects first, so memory freed earlier is reclaimed before a second full-size color
			// buffer is allocated.
			System.GC.Collect();
			System.GC.WaitForPendingFinalizers();
			Color32[] colorData = new Color32[renderWidth * renderHeight];
			int index = 0;
			var bgColor = exportWithAlpha ? PixColor.Transparent : RenderScene.BackgroundColor;
			// Rows are read bottom-up so the PNG comes out upright: with renderHeight 4, output
			// row 0 reads source row 3.
			for(int y = 0; y < renderHeight; y++)
			{
				for(int x = 0; x < renderWidth; x++)
				{
					var col = renderer.ColorData[x + (renderHeight - y - 1) * renderWidth];
					if(exportWithAlpha)
					{
						colorData[index++] = col;
					}
					else
					{
						// Blends over the background and forces opacity; e.g. red 200 with alpha
						// 128 over a background red of 0 gives 200 × 0.502 ≈ 100.
						float alpha = col.a / 255f;
						colorData[index++] = new Color32(
							(byte)(col.r * alpha + bgColor.R * (1 - alpha)),
							(byte)(col.g * alpha + bgColor.G * (1 - alpha)),
							(byte)(col.b * alpha + bgColor.B * (1 - alpha)),
							255);
					}
				}
			}

			// This temporary texture exists only to encode the PNG and is destroyed right after.
			var tex = PixImage.FromColorData(colorData, renderWidth, renderHeight);
			
			var png = tex.Texture.EncodeToPNG();
			UnityEngine.Object.Destroy(tex.Texture);
			// Every export uses the same file name, which the share call below rebuilds as a path.
			using(var s = PixGame.Instance.StorageManager.OpenSaveFile("Screenshot.png", false, true))
			{
				s.Write(png, 0, png.Length);
			}

			if(doShare)
			{
				// Shares by a path made from the app's persistent data folder and that same file
				// name.
				PixGame.Instance.ShareImage(
					Path.Combine(Application.persistentDataPath, "Screenshot.png"),
					"image/png", "Rendered in #VoxelMaker");
			}
			else
			{
				ShowContinuePopup("Screenshot has been exported to the application\ndocuments folder.\n\nUse iTunes File Sharing to access it.");
			}
		}

		public override void Update(float secondsElapsed)
		{
			base.Update(secondsElapsed);

			// Continue acts only after rendering has ended.
			if(!inRender)
			{
				if(PixGame.InputManager.WasClicked("Continue"))
				{
					PixGame.Instance.PlaySound("MenuSelect");

					if(AppStore.StoreType == EAppStore.Nintendo)
					{
						// On one store type, Continue toggles between the button stack and a
						// hidden-UI view with a hint popup; tapping the overlay also sends
						// Continue, which brings the buttons back.
						if(tapOverlay.Visible)
						{
							tapOverlay.Visible = false;
							buttonStack.Visible = true;
							PixGame.Instance.UserInterface.NeedLayoutUpdate = true;
						}
						else
						{
							buttonStack.Visible = false;
							tapOverlay.Visible = true;
							ShowContinuePopup("After you close this popup, you can use the HOME Button\nto go to Miiverse and share your image.\n\nTap the screen when you are finished to bring back the\nuser interface.");
						}
					}
					else
					{
						ShowPopup(alphaMenu);
					}
				}
			}

			if(PixGame.InputManager.WasClicked("MenuBack"))
			{
				PixGame.Instance.PlaySound("MenuSelect");
				
				// The first back press during a render requests an abort; once the renderer is
				// aborting, or after the render ends, back leaves this state.
				if(inRender && !renderer.Aborting)
				{
					renderer.AbortRender();
					ShowPopup("Aborting Render");
				}
				else
				{
					PixGame.Instance.PopGameState();
				}
				PixGame.InputManager.ClearPressed();
			}

			if(inRender)
			{
				// On completion the final pixels are copied in, and the abort controls give way to
				// the export buttons; the layout is flagged because element visibility changed.
				if(renderer.IsFinished())
				{
					CloseAllPopups();
					inRender = false;
					renderImage.SetData(renderer.ColorData);
					abortButton.Visible = false;
					buttonStack.Visible = true;
					progressText.Visible = false;
					PixGame.Instance.UserInterface.NeedLayoutUpdate = true;
				}
				
				progressText.Text = "Sample " + renderer.SamplesSoFar + " of " +
					(RenderScene.RenderSettings.RenderAA * RenderScene.RenderSettings.RenderAA);
			}
		}
		
		/// <summary>
		/// Runs in the draw pass and pushes the renderer's latest pixels into the texture only when
		/// the renderer has flagged new data, then clears that flag.
		/// </summary>
		public override void DrawImages()
		{
			if(renderer.HaveNewImage)
			{
				renderImage.SetData(renderer.ColorData);
				renderer.HaveNewImage = false;
			}
		}
	}
}
