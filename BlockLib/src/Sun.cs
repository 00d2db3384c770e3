/*
 * A SimpleRotator that places a light: its angles set the direction, and Center lies
 * DistanceFromTarget back from TargetPosition along Forward. It also carries the lighting
 * strengths and the sun's size.
 */
using Microsoft.Xna.Framework;
using System.Xml.Serialization;

namespace BlockLib
{
	public class Sun : SimpleRotator
	{
		public float DirectStrength { get; set; }
		public float AmbientStrength { get; set; }
		public float AmbientBase { get; set; }

		public float DistanceFromTarget { get; set; }

		[XmlIgnore]
		public Vector3 Center
		{
			get
			{
				return TargetPosition - Forward * DistanceFromTarget;
			}
		}

		public Vector3 TargetPosition { get; set; }
		public float Size { get; set; }

		public Sun()
			: this(0, 0)
		{
		}

		public Sun(float leftRightAngle, float upDownAngle)
			: base(leftRightAngle, upDownAngle)
		{
			DirectStrength = 0.4f;
			AmbientStrength = 0.6f;
			AmbientBase = 0.2f;

			// At sensitivity 1, Update(dx, dy) deltas are radians.
			Sensitivity = 1f;
			// The base constructor has already clamped against the old minimum, so a negative
			// pitch passed in stays until an angle next changes.
			MinUpDown = 0;
		}
	}
}
