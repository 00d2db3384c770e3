/*
 * Holds render quality values for a scene, with defaults set in the constructor and saved
 * alongside BlockScene.
 */
namespace BlockLib
{
	public class RenderSettings
	{
		public int RenderAA { get; set; }
		public float RenderApertureSize { get; set; }
		public int RenderCastAA { get; set; }
		public float RenderMaxAODist { get; set; }

		public RenderSettings()
		{
			RenderAA = 12;
			RenderApertureSize = 0;
			RenderCastAA = 4;
			RenderMaxAODist = 6;
		}
	}
}
