/*
 * Builds a popup color picker made of a square saturation/brightness field, a vertical hue strip,
 * a preview swatch and Select/Cancel buttons. The field is layered from a white base, a white
 * column tinted with the current hue whose alpha falls off, and a black row whose alpha falls off
 * across, all stretched to size by size. SaturationValuePicker and HuePicker turn touches into 0–1
 * positions and call SetBrightness, SetSaturation and SetHue. Those store the HSV value, move the
 * cursors through wrapper padding, recolor the preview and request a layout update. Select passes
 * the preview color to FinishAction, and both buttons close the popup.
 */
using PixelEngine;
using System;

namespace BlockEdit
{
	public class ColorPicker : NinePatch
	{
		private ImageElement colorRamp;

		/// <summary>
		/// Hue is on a 0–359 scale, while saturation and brightness run from 0 to 1.
		/// </summary>
		private float hue;
		private float saturation;
		private float brightness;

		private UIElement currentColorDisplay;

		private UIElementWrapper svCursorWrapper;
		private PixImage svCursorImage;

		private UIElementWrapper hueCursorWrapper;

		/// <summary>
		/// Side length of the field and height of the hue strip, in pixels; cursor positions are
		/// fractions of this value.
		/// </summary>
		private int size;

		/// <summary>
		/// Called with the chosen color on Select; it must be set before then, because it is
		/// invoked without a null check.
		/// </summary>
		public Action<PixColor> FinishAction { get; set; }

		public ColorPicker(int size) : base(PopupGameState.DefaultPopupNinePatch)
		{
			this.size = size;

			var container = new VerticalStack();
			container.HorizontalPadding = BlockEditor.Instance.PopupHorizontalPadding;
			container.VerticalPadding = BlockEditor.Instance.PopupHorizontalPadding;
			Child = container;

			// Small white image shared by every border nine-patch below.
			var whiteImage = PixImageGen.CreateRectangleImage(
				PixGame.PixelScale * 2, PixGame.PixelScale * 2,
				PixColor.White, PixColor.White);

			var mainStack = new HorizontalStack();
			container.Children.Add(mainStack);

			var svPickerBorder = new NinePatch(whiteImage, false)
			{
				HorizontalAlignment = EHorizontalAlignment.Center,
				VerticalAlignment = EVerticalAlignment.Center
			};
			mainStack.Children.Add(svPickerBorder);

			var svPickerDock = new Dock()
			{
				HorizontalPadding = 2 * PixGame.PixelScale,
				VerticalPadding = 2 * PixGame.PixelScale
			};
			svPickerBorder.Child = svPickerDock;

			var svPicker = new SaturationValuePicker(this);
			svPickerDock.Children.Add(svPicker);

			var svDock = new Dock();
			svPicker.Child = svDock;

			// Reused for two gradients: first the hue ramp's column, then the shading row.
			var svBgColors = new PixColor[size];
			var svBgImage = new ImageElement(PixGame.Instance.SingleWhitePixelImage)
			{
				Image =
				{
					Height = size,
					Width = size
				}
			};
			svDock.Children.Add(svBgImage);

			// Opaque at index 0 and fading toward transparent: with size 4 the alphas are 1, 0.75,
			// 0.5 and 0.25.
			for(int i = 0; i < size; i++)
			{
				float f = i / (float)size;
				svBgColors[i] = new PixColor(1, 1, 1, 1-f);
			}
			
			// Starts at hue 359 with full saturation and brightness, so the initial color is a
			// fully saturated hue.
			hue = 359f;
			saturation = 1;
			brightness = 1;
			
			// A 1-by-size image stretched over the square; its Color tint makes the opaque end
			// show the pure hue and the transparent end let the white base show through.
			colorRamp = new ImageElement(PixImage.FromColorData(svBgColors, 1, size))
			{
				Image =
				{
					Height = size,
					Width = size
				},
				Color = PixColor.FromHSV(hue, 1, 1)
			};
			svDock.Children.Add(colorRamp);

			for(int i = 0; i < size; i++)
			{
				float f = i / (float)size;
				svBgColors[i] = new PixColor(0, 0, 0, 1-f);
			}

			// A size-by-1 black row stretched to full height; being opaque at index 0, it darkens
			// the left edge, which matches brightness 0 at the left in SetBrightness.
			var svBgShader = new ImageElement(PixImage.FromColorData(svBgColors, size, 1))
			{
				Image = { Height = size }
			};
			svDock.Children.Add(svBgShader);

			// Stretched over the field, so padding alone places the cursor image.
			svCursorWrapper = new UIElementWrapper
			{
				HorizontalAlignment = EHorizontalAlignment.Stretch,
				VerticalAlignment = EVerticalAlignment.Stretch
			};
			svDock.Children.Add(svCursorWrapper);

			svCursorImage = PixGame.Instance.GetImage("ColorPickerCursor");
			svCursorWrapper.Child = new ImageElement(svCursorImage);
			
			var hueBorder = new NinePatch(whiteImage, false)
			{
				HorizontalAlignment = EHorizontalAlignment.Center,
				VerticalAlignment = EVerticalAlignment.Center
			};
			mainStack.Children.Add(hueBorder);

			var hueColors = new PixColor[size];
			for(int i = 0; i < size; i++)
			{
				float f = i / (float)size;
				// Index 0 gets hue 359 and the last index nears 0, matching HuePicker's (1 - y) ×
				// 359 mapping.
				hueColors[i] = PixColor.FromHSV((1-f)*359, 1, 1);
			}
			var hueDock = new Dock();
			hueDock.HorizontalPadding = 4;
			hueDock.VerticalPadding = 4;
			hueBorder.Child = hueDock;

			var huePicker = new HuePicker(this, PixImage.FromColorData(hueColors, 1, size));
			hueDock.Children.Add(huePicker);

			hueCursorWrapper = new UIElementWrapper
			{
				HorizontalAlignment = EHorizontalAlignment.Stretch,
				VerticalAlignment = EVerticalAlignment.Stretch
			};
			hueDock.Children.Add(hueCursorWrapper);

			hueCursorWrapper.Child = new NinePatch(whiteImage, false)
			{
				Height = PixGame.PixelScale * 3,
				HorizontalAlignment = EHorizontalAlignment.Center
			};

			var spacer = new UIElement
			{
				Height = PixGame.PixelScale * 10
			};
			container.Children.Add(spacer);

			var bottomStack = new HorizontalStack()
			{
				HorizontalAlignment = EHorizontalAlignment.Center,
				ChildSpacing = PixGame.PixelScale * 2
			};
			container.Children.Add(bottomStack);

			var colorSelectionBorder = new NinePatch(whiteImage, false);
			bottomStack.Children.Add(colorSelectionBorder);

			var dock = new UIElementWrapper();
			colorSelectionBorder.Child = dock;
			dock.HorizontalPadding = PixGame.PixelScale * 2;
			dock.VerticalPadding = PixGame.PixelScale * 2;

			currentColorDisplay = new UIElement();
			currentColorDisplay.Width = PixGame.PixelScale * 25;
			currentColorDisplay.Height = PixGame.PixelScale * 25;
			currentColorDisplay.BackgroundColor = 
				PixColor.FromHSV(hue, saturation, brightness);
			dock.Child = currentColorDisplay;

			var buttonStack = new HorizontalStack()
			{
				HorizontalAlignment = EHorizontalAlignment.Center,
				VerticalAlignment = EVerticalAlignment.Center,
				ChildSpacing = PixGame.PixelScale * 2,
			};
			bottomStack.Children.Add(buttonStack);

			buttonStack.Children.Add(new DialogButton("Continue", "Select")
			{
				VerticalAlignment = EVerticalAlignment.Center,
				HorizontalAlignment = EHorizontalAlignment.Center
			});
			buttonStack.Children.Add(new DialogButton("MenuBack", "Cancel")
			{
				VerticalAlignment = EVerticalAlignment.Center,
				HorizontalAlignment = EHorizontalAlignment.Center
			});
		}

		public void SetColor(PixColor color)
		{
			float h, s, b;
			// The hue from GetHSV is multiplied by 359 to put it on the scale that SetHue uses.
			color.GetHSV(out h, out s, out b);

			BlockEditor.Instance.ColorPicker.SetHue(h * 359);
			BlockEditor.Instance.ColorPicker.SetSaturation(s);
			BlockEditor.Instance.ColorPicker.SetBrightness(b);
			BlockEditor.Instance.ColorPicker.SetHue(h * 359);
			BlockEditor.Instance.ColorPicker.SetSaturation(s);
			BlockEditor.Instance.ColorPicker.SetBrightness(b);
		}

		public void SetHue(float hue)
		{
			this.hue = hue;
			// Places the cursor bar, which is three pixel-scale units tall: hue 359 puts it near
			// the top and hue 0 near the bottom. E.g. hue 180, size 100 and PixelScale 2 give (1 -
			// 0.5001) × 100 - 4 ≈ 46.
			hueCursorWrapper.VerticalPadding = (1 - hue / 359.9f) * size -
				PixGame.PixelScale * 2;
			colorRamp.Color = PixColor.FromHSV(hue, 1, 1);
			currentColorDisplay.BackgroundColor = PixColor.FromHSV(hue, saturation, brightness);
			PixGame.Instance.UserInterface.NeedLayoutUpdate = true;
		}
		public void SetSaturation(float saturation)
		{
			this.saturation = saturation;
			currentColorDisplay.BackgroundColor = PixColor.FromHSV(hue, saturation, brightness);
			// Saturation 1 puts the cursor at the top; subtracting half the cursor height centers
			// the image on the point.
			svCursorWrapper.VerticalPadding = (1 - saturation) * size -
				svCursorImage.Height / 2;
			PixGame.Instance.UserInterface.NeedLayoutUpdate = true;
		}
		public void SetBrightness(float brightness)
		{
			this.brightness = brightness;
			currentColorDisplay.BackgroundColor = PixColor.FromHSV(hue, saturation, brightness);
			// Brightness 0.5 with size 100 and an 8-pixel-wide cursor gives padding 50 - 4 = 46.
			svCursorWrapper.HorizontalPadding = brightness * size -
				svCursorImage.Width / 2;
			PixGame.Instance.UserInterface.NeedLayoutUpdate = true;
		}

		public override void HandleInput(PixInputManager inputManager)
		{
			base.HandleInput(inputManager);

			if(inputManager.WasClicked("Continue"))
			{
				PixGame.Instance.PlaySound("MenuSelect");
				// The preview's background always holds FromHSV of the current values, so that is
				// the color returned.
				FinishAction((PixColor)currentColorDisplay.BackgroundColor);
				Close();
			}
			else if(inputManager.WasClicked("MenuBack"))
			{
				PixGame.Instance.PlaySound("MenuBack");
				Close();
			}
		}

		public void Close()
		{
			BlockEditor.Instance.ClosePopup();
		}
	}
	
	public class SaturationValuePicker : UIElementWrapper
	{
		private ColorPicker colorPicker;

		public SaturationValuePicker(ColorPicker colorPicker)
		{
			this.colorPicker = colorPicker;
		}

		/// <summary>
		/// Capturing on Began keeps drag updates coming to this element; the capture is released on
		/// Ended.
		/// </summary>
		public override bool HandleTouch(PixTouch touch)
		{
			if(touch.TouchState == EPixTouchState.Began)
			{
				CaptureTouch(touch.TouchID);
			}
			if(touch.TouchState == EPixTouchState.Ended)
			{
				ReleaseTouch(touch.TouchID);
			}

			if(touch.TouchState == EPixTouchState.Began ||
				touch.TouchState == EPixTouchState.InProgress)
			{
				// Normalizes the touch into the content area and clamps it: offset 100, width 200
				// and touch X 250 give 0.75, while touch X 400 clamps to 1.
				float x = PixUtil.Clamp(
					(touch.Position.X - ContentLayout.Offset.X) / ContentLayout.Width,
					0f, 1f);
				float y = PixUtil.Clamp(
					(touch.Position.Y - ContentLayout.Offset.Y) / ContentLayout.Height,
					0f, 1f);

				colorPicker.SetBrightness(x);
				// Y grows downward, so the top row maps to saturation 1.
				colorPicker.SetSaturation(1 - y);
			}

			return true;
		}

		public override bool HandleGesture(PixGesture gesture)
		{
			return true;
		}
	}

	public class HuePicker : UIElementWrapper
	{
		private ColorPicker colorPicker;

		private UIElementWrapper cursorWrapper;

		public HuePicker(ColorPicker colorPicker, PixImage hueImage)
		{
			this.colorPicker = colorPicker;
			var dock = new Dock();
			Child = dock;
			// The strip image and its element are both fixed at 20 pixels wide.
			var huePicker = new ImageElement(hueImage)
			{
				Image = { Width = 20 },
				Width = 20
			};
			dock.Children.Add(huePicker);
		}

		public override bool HandleTouch(PixTouch touch)
		{
			if(touch.TouchState == EPixTouchState.Began)
			{
				CaptureTouch(touch.TouchID);
			}
			if(touch.TouchState == EPixTouchState.Ended)
			{
				ReleaseTouch(touch.TouchID);
			}

			if(touch.TouchState == EPixTouchState.Began ||
				touch.TouchState == EPixTouchState.InProgress)
			{
				// Uses the same clamped normalization as the field, on the vertical axis only.
				float y = PixUtil.Clamp(
					(touch.Position.Y - ContentLayout.Offset.Y) / ContentLayout.Height,
					0f, 1f);
				// Scales by 359, the range the strip and its cursor use, so the top gives hue 359.
				colorPicker.SetHue((1 - y) * 359);
			}

			return true;
		}

		public override bool HandleGesture(PixGesture gesture)
		{
			return true;
		}
	}
}
