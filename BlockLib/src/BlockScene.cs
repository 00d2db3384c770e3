/*
 * Holds the state for viewing one block model: the cursor, an orbit camera, the sun, the
 * background colour, the render settings and the model itself, all saved as XML. Camera vectors
 * are not stored; they are derived on each read from the target, the two rotations and the
 * distance. Both loaders deserialize the scene and then call DecodeData on its model. SaveXml
 * calls EncodeData before writing and then nulls the encoded fields.
 */
using PixelEngine;
using PosByte = System.SByte;
using System.Xml.Serialization;
using System;
using Microsoft.Xna.Framework;

namespace BlockLib
{
	public class BlockScene
	{
		public int CursorX { get; set; }
		public int CursorY { get; set; }
		public int CursorZ { get; set; }

		[XmlIgnore]
		public Vector3 CameraForward
		{
			get
			{
				// Pitch about X is applied before yaw about Y, the same order SimpleRotator uses,
				// so with both angles at zero the camera looks down +Z.
				var m = Matrix.CreateRotationX(CameraUpDownRotation) * Matrix.CreateRotationY(CameraLeftRightRotation);
				return Vector3.Transform(new Vector3(0, 0, 1), m);
			}
		}
		public Vector3 CameraTargetPosition { get; set; }

		[XmlIgnore]
		public Vector3 CameraPosition
		{
			get
			{
				// The camera sits CameraDistance behind the target, against the forward vector:
				// target (0,0,0), zero rotations and distance 10 give (0,0,-10).
				return CameraTargetPosition - CameraForward * CameraDistance;
			}
		}
		public float CameraDistance { get; set; }
		public float CameraLeftRightRotation { get; set; }
		public float CameraUpDownRotation { get; set; }

		public Sun Sun { get; set; }

		public PixColor BackgroundColor { get; set; }
		public RenderSettings RenderSettings { get; set; }

		public BlockModel Model { get; set; }

		public static BlockScene LoadFromXml(string path)
		{
			BlockScene obj = null;

			// Any failure, including a null read or a DecodeData that throws, is swallowed and gives
			// null.
			try
			{
				obj = PixGame.Instance.ReadSaveData(path, typeof(BlockScene)) as BlockScene;
				obj.Model.DecodeData();
			}
			catch
			{
				obj = null;
			}

			return obj;
		}

		public static BlockScene LoadFromContentXml(string path)
		{
			try
			{
				var obj = PixGame.Instance.DeserializeXml(path, typeof(BlockScene)) as BlockScene;
				obj.Model.DecodeData();

				return obj;
			}
			catch { return null; }
		}
	
		public BlockScene()
		{
			Sun = new Sun(-0.19634955f, 0.3926991f)
			{	
				DistanceFromTarget = 1000,
				Size = 50,
			};
			RenderSettings = new RenderSettings();
		}

		public void SaveXml(string path)
		{
			Model.EncodeData();
			PixGame.Instance.WriteSaveData(path, this);
			// Only the decoded model data stays in memory after the write.
			Model.BlockData = null;
			Model.BlockDataRLE = null;
		}	

		public void SetModel(BlockModel model, bool initializeScene)
		{
			this.Model = model;
			// The sun is aimed at the model centre even when initializeScene is false.
			this.Sun.TargetPosition = model.Center;
			
			if (initializeScene)
			{
				// A 20×10×40 model gives distance 72 and target (10,5,20).
				CameraDistance = Math.Max(Math.Max(Model.XSize, Model.YSize), Model.ZSize) * 1.8f;
				CameraTargetPosition = new Vector3(Model.XSize / 2, Model.YSize / 2, Model.ZSize / 2);
			}
		}
	}
}
