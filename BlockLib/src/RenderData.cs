/*
 * Per-sample accumulator of color channels and light; + sums every field, so totals can be built
 * up from Empty.
 */
namespace BlockLib
{
	internal struct RenderData
	{
		public static RenderData operator+ (RenderData r1, RenderData r2)
		{
			return new RenderData{R=r1.R+r2.R, G=r1.G+r2.G, B=r1.B+r2.B, A=r1.A+r2.A,
				AmbientLight = r1.AmbientLight+r2.AmbientLight,
				DirectLight = r1.DirectLight+r2.DirectLight};
		}

		public static RenderData Empty => new RenderData{R=0, G=0, B=0, A=0, 
			DirectLight=0, AmbientLight=0};

		public float R,G,B,A;
		public float DirectLight, AmbientLight;
	}
}
