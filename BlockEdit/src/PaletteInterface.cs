/*
 * Draws a paged grid of color swatches into one image and lets the user pick a color by touch.
 * Colors are shown one chunk of Columns × MaxRows at a time. SelectColorIndex switches chunk when
 * the index falls on another page, then moves a highlight outline by padding its wrapper. Touch
 * and gesture handlers map a screen position back to an absolute color index through CurrentChunk.
 */
using System;
using System.Linq;

using PixelEngine;

namespace BlockEdit
{
	public class PaletteInterface : VerticalStack
	{
		private PixColor[] colors;

		private ImageElement colorImageElement;

		private int boxSize;
		private int imageWidth;
		private int imageHeight;

		private UIElementWrapper highlightWrapper;



		public int SelectedColorIndex { get; private set; } = 0;
		public int CurrentChunk { get; private set; } = 0;

		public int Columns { get; private set; }
		public int MaxRows { get; private set; }
		public int MaxChunks { get; private set; }


		/// <summary>
		/// The SelectColorIndex(0) call at the end does not draw the image, because chunk 0 equals
		/// the initial CurrentChunk, so colors may still be null at that point.
		/// </summary>
		public PaletteInterface (int columns, int maxRows, int maxChunks, int boxSize)
		{
			Columns = columns;
			MaxRows = maxRows;
			MaxChunks = maxChunks;
			this.boxSize = boxSize;


			// UI
			Dock boxContainer = new Dock ();
			Children.Add (boxContainer);

			colorImageElement = new ImageElement ();
			boxContainer.Children.Add (colorImageElement);

			// Top-left alignment lets the padding set in SelectColorIndex place the highlight box
			// over the selected swatch.
			highlightWrapper = new UIElementWrapper() {
				HorizontalAlignment = EHorizontalAlignment.Left,
				VerticalAlignment = EVerticalAlignment.Top
			};
			boxContainer.Children.Add (highlightWrapper);

			NinePatch highlightPatch = new NinePatch(PixImageGen.CreateRectangleImage(PixGame.PixelScale * 3, PixGame.PixelScale * 3, PixColor.White, PixGame.PixelScale, PixColor.Transparent), false);
			highlightPatch.Width = boxSize;
			highlightPatch.Height = boxSize;
			highlightPatch.HorizontalAlignment = EHorizontalAlignment.Right;
			highlightPatch.VerticalAlignment = EVerticalAlignment.Bottom;
			highlightWrapper.Child = highlightPatch;

			// Set initial colors
			SelectColorIndex (0);
		}

		public override void SetLayout (UILayout layout)
		{
			base.SetLayout (layout);
		}



		// Colors
		public void SetColors(PixColor[] colors)
		{
			// CurrentChunk is reset before drawing because the SelectColorIndex(0) that follows
			// only redraws when the page changes.
			this.colors = colors;
			CurrentChunk = 0;
			SelectedColorIndex = 0;
			UpdateColorImage ();

			SelectColorIndex (0);

			PixGame.Instance.UserInterface.NeedLayoutUpdate = true;
		}

		public void UpdateColorImage()
		{
			imageWidth = Columns * boxSize;
			// Height covers only the rows in use, capped at MaxRows. For example, 10 colors in 4
			// columns give 3 rows.
			imageHeight = Math.Min((int)Math.Ceiling((float)colors.Length / Columns), MaxRows) * boxSize;

			PixColor[] data = new PixColor[imageWidth * imageHeight];
			PixImage image = PixImage.FromColorData(data, imageWidth, imageHeight);

			int startIndex = CurrentChunk * Columns * MaxRows;

			for (int i = startIndex; i < colors.Length && i < startIndex + Columns * MaxRows; i++)
			{
				// Position within the page. With 4 columns and 2 rows (8 per page), index 10 lands
				// at column 2, row 0 of chunk 1.
				int col = i % (Columns * MaxRows) % Columns;
				int row = i % (Columns * MaxRows) / Columns;

				int posX = col * boxSize;
				int posY = row * boxSize;

				for (int x = 0; x < boxSize; x++)
				{
					for (int y = 0; y < boxSize; y++)
					{
						// Pixels within PixelScale of a box edge form a black border, and the rest
						// take the swatch color.
						if (x >= PixGame.PixelScale && x < boxSize - PixGame.PixelScale && y >= PixGame.PixelScale && y < boxSize - PixGame.PixelScale) {
							PixImageGen.SetTexturePixel (data, imageWidth, x + posX, y + posY, colors [i]);
						} else {
							PixImageGen.SetTexturePixel (data, imageWidth, x + posX, y + posY, PixColor.Black);
						}
					}
				}
			}

			image.SetData (data);

			colorImageElement.Image = image;
		}


		public void SelectColorIndex(int index)
		{
			SelectedColorIndex = index;

			int newChunk = SelectedColorIndex / (Columns * MaxRows);
			if (newChunk != CurrentChunk)
			{
				CurrentChunk = newChunk;
				UpdateColorImage();
			}

			int indexInPage = index % (Columns * MaxRows);
			int col = indexInPage % Columns;
			int row = indexInPage / Columns;

			// Padding offsets the highlight from the grid's top-left corner by whole boxes.
			highlightWrapper.HorizontalPadding = col * boxSize;
			highlightWrapper.VerticalPadding = row * boxSize;

			PixGame.Instance.UserInterface.NeedLayoutUpdate = true;

			UpdateContentLayout ();
		}

		public void SetChunk(int chunk)
		{
			// The page count comes from the number of colors. The requested chunk is reduced
			// against it with PixUtil.Mod, and the first color of that page is then selected.
			int maxChunks = (int)Math.Ceiling((float)colors.Length / (Columns * MaxRows));
			chunk = PixUtil.Mod (chunk, maxChunks);

			SelectColorIndex (chunk * Columns * MaxRows);
		}


		public override bool HandleGesture (PixGesture gesture)
		{
			int col = (int)(gesture.Position.X - ContentLayout.Offset.X) / boxSize;
			int row = (int)(gesture.Position.Y - ContentLayout.Offset.Y) / boxSize;
			// Adds the page offset so the gesture maps to the absolute color index.
			int index = CurrentChunk * Columns * MaxRows + col + row * Columns;

			// Holding or double-tapping a swatch opens the color menu. Any gesture on a swatch is
			// consumed, while positions past the last color return false.
			if (colors != null && index < colors.Length) {
				switch (gesture.GestureType)
				{
				case EPixGestureType.Hold:
					BlockEditor.Instance.ShowColorMenu ();
					break;
				case EPixGestureType.Double:
					BlockEditor.Instance.ShowColorMenu ();
					break;
				}
				return true;
			}

			return false;
		}

		public override bool HandleTouch (PixTouch touch)
		{
			int col = (int)(touch.Position.X - ContentLayout.Offset.X) / boxSize;
			int row = (int)(touch.Position.Y - ContentLayout.Offset.Y) / boxSize;
			int index = CurrentChunk * Columns * MaxRows + col + row * Columns;
			if (colors != null && index < colors.Length) {
				// Only the start of a touch selects a color. Later touch states on a swatch are
				// still consumed, so they never reach the base handler.
				if (touch.TouchState == EPixTouchState.Began) {
					// Select color
					PixGame.Instance.PlaySound ("MenuSelect");
					SelectColorIndex (index);
				}
				return true;
			}

			return base.HandleTouch(touch);
		}
	}
}
