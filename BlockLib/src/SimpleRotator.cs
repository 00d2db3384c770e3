/*
 * Turns a yaw angle and a pitch angle into Forward, Up and Right vectors, and rebuilds them
 * whenever an angle changes through a property, SetRotation or Update. Pitch is always clamped;
 * yaw is clamped only when LimitLeftRight is set. Dragging needs StartDrag first, to record the
 * press point and starting angles; Update(position) then sets the angles from the total offset,
 * while Update(dx, dy) adds relative steps. Only the two angles are serialized.
 */
using System.Xml.Serialization;
using Microsoft.Xna.Framework;

namespace BlockLib
{
	public class SimpleRotator
	{
		private float leftRightAngle;
		public float LeftRightAngle
		{
			get { return leftRightAngle; }
			set
			{
				leftRightAngle = value;
				UpdateVectors();
			}
		}


		private float upDownAngle;
		public float UpDownAngle
		{
			get { return upDownAngle; }
			set
			{
				upDownAngle = value;
				UpdateVectors();
			}
		}

		[XmlIgnore]
		public float Sensitivity { get; set; }

		[XmlIgnore]
		public float MaxUpDown { get; set; }

		[XmlIgnore]
		public float MinUpDown { get; set; }

		[XmlIgnore]
		public bool LimitLeftRight { get; set; }

		[XmlIgnore]
		public float MaxLeftRight { get; set; }

		[XmlIgnore]
		public float MinLeftRight { get; set; }

		[XmlIgnore]
		public Vector3 Forward { get; private set; }

		[XmlIgnore]
		public Vector3 Up { get; private set; }

		[XmlIgnore]
		public Vector3 Right { get; private set; }


		public SimpleRotator()
			: this(0f, 0f)
		{
		}

		public SimpleRotator(float leftRightAngle, float upDownAngle)
		{
			this.leftRightAngle = leftRightAngle;
			this.upDownAngle = upDownAngle;

			// The 0.01 margin keeps pitch just short of ±90°, so Forward never turns exactly
			// vertical.
			MaxUpDown = MathHelper.PiOver2 - 0.01f;
			MinUpDown = -MathHelper.PiOver2 + 0.01f;
			Sensitivity = 0.005f;
				
			// The fields are set directly, bypassing the property setters, so the vectors are
			// built here.
			UpdateVectors();
		}

		public void SetRotation(float leftRightAngle, float upDownAngle)
		{
			this.leftRightAngle = leftRightAngle;
			this.upDownAngle = upDownAngle;
			UpdateVectors();
		}

		private Vector2 startPosition;
		private float startLeftRight;
		private float startUpDown;

		public void StartDrag(Vector2 position)
		{
			startPosition = position;
			startLeftRight = LeftRightAngle;
			startUpDown = UpDownAngle;
		}

		public void Update(Vector2 position)
		{
			var dp = position - startPosition;

			// The angles come from the offset since StartDrag, not from the previous call:
			// starting at 0 and moving 100 pixels at 0.005 gives 0.5 radians, however many calls
			// happen in between.
			leftRightAngle = startLeftRight + dp.X * Sensitivity;
			upDownAngle = startUpDown + dp.Y * Sensitivity;

			UpdateVectors();
		}

		public void Update(float dx, float dy)
		{
			leftRightAngle += dx * Sensitivity;
			upDownAngle += dy * Sensitivity;

			UpdateVectors();
		}

		private void UpdateVectors()
		{
			// Changing the limits alone does not re-clamp; the clamp runs only on the next angle
			// change.
			if (upDownAngle > MaxUpDown)
				upDownAngle = MaxUpDown;
			else if (upDownAngle < MinUpDown)
				upDownAngle = MinUpDown;

			if (LimitLeftRight)
			{
				if (leftRightAngle > MaxLeftRight)
					leftRightAngle = MaxLeftRight;
				else if (leftRightAngle < MinLeftRight)
					leftRightAngle = MinLeftRight;
			}

			var m = Matrix.CreateRotationX(upDownAngle) * Matrix.CreateRotationY(leftRightAngle);

			Forward = Vector3.Transform(new Vector3(0, 0, 1), m);
			Up = Vector3.Transform(new Vector3(0, 1, 0), m);
			Right = Vector3.Transform(new Vector3(1, 0, 0), m);

		}
	}
}
