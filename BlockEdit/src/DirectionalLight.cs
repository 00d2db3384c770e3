/*
 * Holds a light's direction vector and intensity as plain fields.
 */
using Microsoft.Xna.Framework;
using PixelEngine;

namespace BlockEdit
{
	public class DirectionalLight
	{
		public Vector3 Direction;
		public float Intensity;
	}
}
