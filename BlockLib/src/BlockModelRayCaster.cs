/*
 * Finds the first solid voxel of a block model that a camera ray passes through, within an
 * inclusive box of cell coordinates. SetCamera inverts the view-projection matrix and stores rays
 * through the four screen corners. CastRay for a screen point blends those corner rays, clips the
 * result against the box, and hands it to the grid walk in CastRay for a ray. The walk leaves the
 * hit cell, the last crossed axis and the step signs in fields, which the accessors read
 * afterwards, so they describe a hit only after a cast that returned true.
 */
using PixelEngine;
using Microsoft.Xna.Framework;
using System;

namespace BlockLib
{
	public class BlockModelRayCaster
	{
		private BlockModel model;
		private byte[][][] blocks;
		private PixColor[] palette;
		private byte[] emissiveness;

		private int minX, minY, minZ;
		private int maxX, maxY, maxZ;

		private int boundMinX, boundMinY, boundMinZ;
		private int boundMaxX, boundMaxY, boundMaxZ;


		private Ray ray;
		private int x, y, z;

		private Matrix invertViewProj;
		private Vector3 exactPosition;

		private int face;
		private int screenWidth;
		private int screenHeight;
		private Ray screenUpperLeft;
		private Ray screenUpperRight;

		private Ray screenLowerLeft;
		private Ray screenLowerRight;
		private Vector3 tMax;
		private Vector3 tDelta;
		private int stepX, stepY, stepZ;
		private Vector3 screenMidpoint;
		private float focalDist;

		public BlockModelRayCaster(BlockModel model)
			: this(PixGame3D.Instance.Camera, PixGame.Instance.ScreenWidth, PixGame.Instance.ScreenHeight,
				model, 0, 0, 0, model.XSize-1, model.YSize-1, model.ZSize-1)
		{
		}

		/// <summary>
		/// Bounds are inclusive cell indices. The boundMax fields add one because the box's far
		/// faces lie past the last cell: maxX 15 puts a face at x = 16. With a null camera the
		/// corner rays stay default until SetCamera is called, so screen-point casts need SetCamera
		/// first.
		/// </summary>
		public BlockModelRayCaster(IPixCamera camera, int screenWidth, int screenHeight,
			BlockModel model, int minX, int minY, int minZ, int maxX, int maxY, int maxZ)
		{
			this.model = model;
			this.palette = model.Palette;
			// The model holds no emission, so every palette entry emits nothing.
			this.emissiveness = new byte[palette.Length];
			this.screenWidth = screenWidth;
			this.screenHeight = screenHeight;
			this.blocks = model.Blocks;

			this.minX = minX;
			this.minY = minY;
			this.minZ = minZ;

			this.maxX = maxX;
			this.maxY = maxY;
			this.maxZ = maxZ;

			boundMaxX = maxX+1;
			boundMaxY = maxY+1;
			boundMaxZ = maxZ+1;

			if (camera != null)
				SetCamera(camera);

		}

		public void SetCamera(IPixCamera camera)
		{
			// View times projection, inverted, lets Unproject carry clip-space points back to
			// world space; the corner rays below depend on it.
			invertViewProj = Matrix.Invert(Matrix.Multiply(camera.GetViewMatrix(), camera.GetProjectionMatrix()));

			screenUpperLeft = GetRay(new Vector2(0, 0));
			screenUpperRight = GetRay(new Vector2(screenWidth, 0));
			
			screenLowerLeft = GetRay(new Vector2(0, screenHeight));
			screenLowerRight = GetRay(new Vector2(screenWidth, screenHeight));
			
			screenMidpoint = Vector3.Lerp(
				Vector3.Lerp(screenUpperLeft.Position, screenUpperRight.Position, 0.5f),
				Vector3.Lerp(screenLowerLeft.Position, screenLowerRight.Position, 0.5f),
				0.5f);
		}

		public Ray GetRay(Vector2 screenPosition)
		{
			// Depth 0 and 1 unproject to the near and far planes, so the ray starts on the near
			// plane with a unit direction toward the far point.
			Vector3 begin = Unproject(new Vector3(screenPosition, 0.0f));
			Vector3 end = Unproject(new Vector3(screenPosition, 1.0f));
			Vector3 direction = Vector3.Normalize(end - begin);

			return new Ray(begin, direction);
		}

		public Vector3 Unproject(Vector3 source)
		{
			// Pixels map to -1..1, e.g. x = screenWidth/2 gives 0. Y is negated because screen
			// rows grow downward while clip-space Y grows upward.
			source.X = (source.X / screenWidth) * 2f - 1f;
			source.Y = -((source.Y / screenHeight) * 2f - 1f);
			Vector3 vector;
			Vector3.Transform(ref source, ref invertViewProj, out vector);
			// The w that Transform discards, taken from the matrix's fourth column. The
			// perspective divide is skipped only when w equals 1 to within float.Epsilon.
			float w = (((source.X * invertViewProj.M14) + (source.Y * invertViewProj.M24)) + (source.Z * invertViewProj.M34)) + invertViewProj.M44;

			if (!WithinEpsilon(w, 1f))
			{
				vector = vector / w;
			}
			return vector;
		}

		static bool WithinEpsilon(float a, float b)
		{
			float difference = a - b;
			return ((-float.Epsilon <= difference) && (difference <= float.Epsilon));
		}

		public bool CastRay(Vector2 screenPosition)
		{
			// Scaled to 0..1 so it can serve as lerp weights; pixel 320 on a 640-wide screen
			// blends the left and right corner rays halfway. The blended direction is not
			// renormalized, so t values are in units of its length.
			screenPosition /= new Vector2(screenWidth, screenHeight);

			Ray ray = new Ray(
				Vector3.Lerp(
					Vector3.Lerp(screenUpperLeft.Position, screenUpperRight.Position, screenPosition.X),
					Vector3.Lerp(screenLowerLeft.Position, screenLowerRight.Position, screenPosition.X), screenPosition.Y),
				Vector3.Lerp(
					Vector3.Lerp(screenUpperLeft.Direction, screenUpperRight.Direction, screenPosition.X),
					Vector3.Lerp(screenLowerLeft.Direction, screenLowerRight.Direction, screenPosition.X), screenPosition.Y));

			float tmin = 0, tmax = 0;
			if (!RayIntersects(ray, out tmin, out tmax))
				return false;
			
			// A negative tmin with a passing test means the origin is already inside the box, so
			// the walk starts there. Otherwise it starts one t unit before the entry point,
			// outside the box, because the walk steps before its first test and could pass over
			// the entry cell.
			if(tmin < 0f)
			{
				return CastRay(ray, float.MaxValue);
			}
			else
				return CastRay(new Ray(ray.Position + (tmin - 1) * ray.Direction, ray.Direction), float.MaxValue);
		}

		private bool RayIntersects(Ray ray, out float tmin, out float tmax)
		{
			Vector3 invR;
			invR.X = 1.0f / ray.Direction.X;
			invR.Y = 1.0f / ray.Direction.Y;
			invR.Z = 1.0f / ray.Direction.Z;

			// Ray vs. box slab intersection
			float t0x = (minX - ray.Position.X) * invR.X;
			float t1x = (boundMaxX - ray.Position.X) * invR.X;
			float t0y = (minY - ray.Position.Y) * invR.Y;
			float t1y = (boundMaxY - ray.Position.Y) * invR.Y;
			float t0z = (minZ - ray.Position.Z) * invR.Z;
			float t1z = (boundMaxZ - ray.Position.Z) * invR.Z;

			// tmin is the latest slab entry and tmax the earliest slab exit; x slab 2..5 and y
			// slab 3..4 give tmin 3 and tmax 4.
			tmin = Math.Max(Math.Max(Math.Min(t0x, t1x), Math.Min(t0y, t1y)), Math.Min(t0z, t1z));
			tmax = Math.Min(Math.Min(Math.Max(t0x, t1x), Math.Max(t0y, t1y)), Math.Max(t0z, t1z));

			// if tmax < 0, ray (line) is intersecting AABB, but the whole AABB is behind us
			if (tmax < 0)
			{
				return false;
			}

			// if tmin > tmax, ray doesn't intersect AABB
			if (tmin > tmax)
			{
				return false;
			}

			return true;
		}
		

		public bool CastRay(Ray ray, float maxT)
		{
			this.ray = ray;
			exactPosition = ray.Position;
			
			x = (int)Math.Floor(ray.Position.X);
			y = (int)Math.Floor(ray.Position.Y);
			z = (int)Math.Floor(ray.Position.Z);
			
			stepX = Math.Sign(ray.Direction.X);
			stepY = Math.Sign(ray.Direction.Y);
			stepZ = Math.Sign(ray.Direction.Z);

			// The first grid plane ahead on each axis: the cell's upper face when stepping up,
			// otherwise its own lower face.
			Vector3 boundary = new Vector3(x + ((stepX > 0) ? 1 : 0),
										y + ((stepY > 0) ? 1 : 0),
										z + ((stepZ > 0) ? 1 : 0));

			// tMax is the t of the next plane crossing per axis and tDelta the t to cross a whole
			// cell; origin x 2.25 with direction x 0.5 gives tMax.X 1.5 and tDelta.X 2. Axes with
			// zero direction get infinity, so they are never chosen.
			tMax = new Vector3((boundary.X - ray.Position.X) / ray.Direction.X,
								(boundary.Y - ray.Position.Y) / ray.Direction.Y,
								(boundary.Z - ray.Position.Z) / ray.Direction.Z);
			if (ray.Direction.X == 0f) tMax.X = float.PositiveInfinity;
			if (ray.Direction.Y == 0f) tMax.Y = float.PositiveInfinity;
			if (ray.Direction.Z == 0f) tMax.Z = float.PositiveInfinity;

			tDelta = new Vector3(stepX / ray.Direction.X, stepY / ray.Direction.Y, stepZ / ray.Direction.Z);
			if (ray.Direction.X == 0f) tDelta.X = float.PositiveInfinity;
			if (ray.Direction.Y == 0f) tDelta.Y = float.PositiveInfinity;
			if (ray.Direction.Z == 0f) tDelta.Z = float.PositiveInfinity;

			while (true)
			{
				// Cross the nearest plane. The tests are strict, so a tie between X and another
				// axis goes to Y or Z. face records the crossed axis as 0, 1 or 2.
				if(tMax.X < tMax.Y && tMax.X < tMax.Z)
				{
					face = 0;
					x += stepX;
					if(stepX > 0)
					{
						if(x > maxX)
						{
							break;
						}
					}
					else
					{
						if(x < minX)
						{
							break;
						}
					}

					// maxT is checked against the crossing just made, and tMax then moves on to
					// the next plane, so after a hit it is one tDelta past the hit's t.
					if(tMax.X > maxT)
					{
						break;
					}
					tMax.X += tDelta.X;
				}
				else if(tMax.Y < tMax.Z)
				{
					face = 1;
					y += stepY;
					if(stepY > 0)
					{
						if(y > maxY)
						{
							break;
						}
					}
					else
					{
						if(y < minY)
						{
							break;
						}
					}

					if(tMax.Y > maxT)
					{
						break;
					}
					tMax.Y += tDelta.Y;
				}
				else
				{
					face = 2;
					z += stepZ;
					if(stepZ > 0)
					{
						if(z > maxZ)
						{
							break;
						}
					}
					else
					{
						if(z < minZ)
						{
							break;
						}
					}

					if(tMax.Z > maxT)
					{
						break;
					}
					tMax.Z += tDelta.Z;
				}

				// A cell still outside the box on another axis is on its way in and is not read.
				if(x < minX || x > maxX ||
					y < minY || y > maxY ||
					z < minZ || z > maxZ)
				{
					continue;
				}

				// Zero marks an empty cell. The starting cell is never tested, because each pass
				// steps first.
				if(blocks[x][y][z] > 0)
				{
					return true;
				}
			}
			return false;

		}

		public PixColor GetBlockColor()
		{
			// Block values are palette indices plus one. Outside a true CastRay result, x, y and z
			// may lie outside the array.
			return palette[blocks[x][y][z]-1];
		}

		public byte GetEmissiveness()
		{
			return emissiveness[blocks[x][y][z]-1];
		}

		public void GetPosition(out int x, out int y, out int z)
		{
			x = this.x;
			y = this.y;
			z = this.z;
		}
		public Vector3 GetExactPosition()
		{
			if(face == 0)
			{
				// tMax has already moved past the crossing, so subtracting tDelta gives the t
				// where the ray met the hit cell's face.
				return ray.Position + ray.Direction*(tMax.X - tDelta.X);
			}
			else if(face == 1)
			{
				return ray.Position + ray.Direction*(tMax.Y - tDelta.Y);
			}
			else
				return ray.Position + ray.Direction*(tMax.Z - tDelta.Z);
		}

		public int GetFace()
		{
			return face;
		}

		public float GetT()
		{
			if(face == 0)
				return tMax.X-tDelta.X;
			else if(face == 1)
				return tMax.Y-tDelta.Y;
			else
				return tMax.Z-tDelta.Z;
		}

		public Vector3 GetNormal()
		{
			// The entered face looks back against the step; stepping +x enters through the face
			// with normal (-1,0,0).
			if(face == 0)
			{
				return new Vector3(-stepX, 0, 0);
			}
			else if(face == 1)
			{
				return new Vector3(0, -stepY, 0);
			}
			else
			{
				return new Vector3(0, 0, -stepZ);
			}
		}

	}
}
