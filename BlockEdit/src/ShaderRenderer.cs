using PixelEngine;

namespace BlockEdit
{
	public class ShaderRenderer
	{
		bool paused = false;

		public ShaderRenderer()
		{
		}

		/// <summary>
		/// Lays the 64 z-slices of the model out as an 8x8 grid of 64x64 tiles in a 512x512 image,
		/// and returns that image.
		/// </summary>
		public PixColor[] StartRender()
		{
			PixColor[] output = new PixColor[512 * 512];

			for (int z = 0; z < 64; z++)
			{
				int startX = (z % 8) * 64;
				int startY = (z / 8) * 64;

				for (int x = 0; x < 64; x++)
				{
					for (int y = 0; y < 64; y++)
					{
						byte block = BlockEditor.Instance.Model.GetBlock (x, y, z);

						if (block > 0) {
							// Block values are 1-based palette indices; 0 means empty and is drawn
							// transparent.
							output [startX + x + (startY + y) * 512] = BlockEditor.Instance.Model.Palette [block - 1];
						} else {
							output [startX + x + (startY + y) * 512] = PixColor.Transparent;
						}
					}
				}
			}

			return output;
		}

		public void Draw()
		{
			float delta = 0;
			if (!paused)
			{
				delta = PixGame.Instance.SecondsElapsed;
			}

			if (PixGame.InputManager.WasClicked ("RenderModel")) {
				paused = !paused;
			}

			// While not paused, the camera moves out 5 units per second.
			BlockEditor.Instance.Camera.DesiredDistance += delta * 5;
		}
	}
}
