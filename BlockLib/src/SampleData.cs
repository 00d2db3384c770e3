/*
 * Builds an n-by-n grid of samples at cell centers of a square. Each sample holds its offsets, the
 * unit vector from the spherical formula on those offsets, and a matching point on the sun's
 * square.
 */
using Microsoft.Xna.Framework;
using System;

namespace BlockLib
{
	public struct SampleData
	{
		public static SampleData[] Create(int numSamples, Sun sun)
		{
			// For n = 2, start is -0.25 and step 0.5, giving half offsets -0.25 and 0.25 and full
			// offsets -0.5 and 0.5. Index i + j*n keeps i as the X offset.
			float startValue = (-1f + (1f / numSamples))/2f;
			float increment = 1f / numSamples;

			SampleData[] samples = new SampleData[numSamples*numSamples];
			
			for(int i=0; i < numSamples; i++)
			{
				for(int j=0; j < numSamples; j++)
				{
					samples[i + j*numSamples] = new SampleData(startValue + i * increment,
						startValue + j * increment, sun);
				}
			}
			return samples;
		}

		public SampleData(float xHalfOffset, float yHalfOffset, Sun sun)
		{
			XHalfOffset = xHalfOffset;
			YHalfOffset = yHalfOffset;
			XFullOffset = xHalfOffset*2f;
			YFullOffset = yHalfOffset*2f;
			P1 =  (float)Math.Cos(XFullOffset * MathHelper.PiOver2) * (float)Math.Sin(YFullOffset * MathHelper.PiOver2);
			P2 =  (float)Math.Sin(XFullOffset * MathHelper.PiOver2) * (float)Math.Sin(YFullOffset * MathHelper.PiOver2);
			P3 =  (float)Math.Cos(YFullOffset * MathHelper.PiOver2);
			SunLocation = sun.Center + sun.Right*xHalfOffset*sun.Size + sun.Up*yHalfOffset*sun.Size;
		}

		public float XHalfOffset;
		public float YHalfOffset;
		public float XFullOffset;
		public float YFullOffset;
		public float P1, P2, P3;
		public Vector3 SunLocation;
	}
}
