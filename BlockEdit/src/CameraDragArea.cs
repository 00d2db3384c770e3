/*
 * Turns touches and gestures on an area of the editor into either edit-tool input or camera
 * control. Each touch or gesture is first offered to the current edit tool, as long as one finger
 * is down and no camera drag is running. Otherwise a one-finger drag rotates the camera or pans
 * its target, depending on the camera mode, and a pinch changes the camera distance. A tap moves
 * the block cursor. The camera orientation lives in a SimpleRotator, and inDrag plus dragGesture
 * record which camera drag is in progress. Update runs every frame and applies a decaying spin
 * Velocity and any axis input to the rotator and camera target.
 */
using Microsoft.Xna.Framework;
using PixelEngine;
using Microsoft.Xna.Framework.Graphics;
using BlockLib;

namespace BlockEdit
{
    /// <summary>
    /// Basic area in which the user can drag to move the camera around.
    /// </summary>
    public class CameraDragArea : UIElement
    {
        /// <summary>
        /// Starting sensitivity given to the rotator; the Sensitivity property can change it later
        /// on that instance.
        /// </summary>
        private static float RotationSensitivity = .005f;

        /// <summary>
        /// Holds the camera orientation; Forward, Up, Right and both angles are read straight from
        /// it.
        /// </summary>
        private SimpleRotator rotator;

        /// <summary>
        /// True while a camera drag is running; while set, input is not offered to the edit tool.
        /// </summary>
        private bool inDrag = false;
        /// <summary>
        /// Gesture type that started the current drag, so a change from one-finger drag to pinch
        /// (or back) can be detected and the drag restarted.
        /// </summary>
        private EPixGestureType dragGesture;

        /// <summary>
        /// Spin rate fed to the rotator in Update; it is zeroed whenever a drag starts.
        /// </summary>
        public Vector2 Velocity { get; set; }

        public Vector3 Forward
        {
            get
            {
                return rotator.Forward;
            }
        }

        public Vector3 Up
        {
            get
            {
                return rotator.Up;
            }
        }

        public Vector3 Right
        {
            get
            {
                return rotator.Right;
            }
        }

        public float LeftRightRotation
        {
            get
            {
                return rotator.LeftRightAngle;
            }
        }

        public float UpDownRotation
        {
            get
            {
                return rotator.UpDownAngle;
            }
        }

        /// <summary>
        /// Initializes the left right and up down rotation values.
        /// </summary>
        public void SetRotation(float leftRightRotation, float upDownRotation)
        {
            // Replaces the rotator's angles directly.
            rotator.SetRotation(leftRightRotation, upDownRotation);
        }

        public float Sensitivity
        {
            get
            {
                return rotator.Sensitivity;
            }
            set
            {
                rotator.Sensitivity = value;
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public CameraDragArea()
        {
            // Starts with both angles at zero.
            rotator = new SimpleRotator(0f, 0f)
            {
                Sensitivity = RotationSensitivity,
            };
        }

        /// <summary>
        /// Returns false in every case, so each check of !DoMouseCamera() holds and each branch
        /// guarded by DoMouseCamera() is skipped.
        /// </summary>
        private bool DoMouseCamera()
        {
            return false;
        }

        /// <summary>
        /// Processes touches. Passes them to the current edit tool or uses them
        /// to drag the camera.
        /// </summary>
        public override bool HandleTouch(PixTouch touch)
        {
            // capture touches
            if (touch.TouchState == EPixTouchState.Began)
            {
                // Capture on Began and release on Ended are paired by touch id.
                CaptureTouch(touch.TouchID);
            }
            else if (touch.TouchState == EPixTouchState.Ended)
            {
                ReleaseTouch(touch.TouchID);
            }
            // The edit tool sees the touch only with fewer than two fingers down and no camera
            // drag running; if it consumes the touch, the camera logic below is skipped.
            if (!DoMouseCamera() && PixGame.InputManager.TouchCount < 2 && !inDrag)
            {
                if (BlockEditor.Instance.CurrentEditTool.HandleTouch(touch))
                {
                    return true;
                }
            }
            
            switch (touch.TouchState)
            {
                case EPixTouchState.Moved:
                    break;
                case EPixTouchState.Stationary:
                    break;
                case EPixTouchState.Held:
                    if (DoMouseCamera())
                    {
                        if (!inDrag)
                        {
                            StartDrag(touch);
                        }
                        else
                        {
                            if (BlockEditor.Instance.CameraMode == ECameraMode.Rotate)
                            {
                                rotator.Update(touch.Position);
                            }
                        }
                    }
                    break;
                case EPixTouchState.Began:
                    if (DoMouseCamera())
                    {
                        StartDrag(touch);
                    }
                    break;
                case EPixTouchState.Ended:
                    // A lifted finger ends any camera drag, so the next single-finger input goes
                    // to the edit tool again.
                    if (inDrag)
                    {
                        inDrag = false;
                    }
                    break;
            }
            // The touch is reported as handled whether or not anything acted on it.
            return true;
        }

        private void StartDrag(PixTouch touch)
        {
            inDrag = true;
            // Zeroing Velocity stops any leftover spin from Update while the user drags.
            Velocity = Vector2.Zero;
            rotator.StartDrag(touch.Position);
        }

        private void StartDrag(PixGesture gesture)
        {
            inDrag = true;
            dragGesture = gesture.GestureType;
            Velocity = Vector2.Zero;
            // Only a one-finger drag anchors the rotator at the finger position; a pinch zooms and
            // does not rotate.
            if (gesture.GestureType == EPixGestureType.OneFingerDrag)
            {
                rotator.StartDrag(gesture.Position);
            }
        }

        /// <summary>
        /// Processes gestures. Causes the selected model to slowly rotate in response to
        /// any gestures.
        /// </summary>
        public override bool HandleGesture(PixGesture gesture)
        {
            if (PixGame.InputManager.TouchCount > 1)
            {
                // Once a second finger is down, any drag the edit tool started is cancelled, so
                // multi-finger input goes to the camera.
                BlockEditor.Instance.CurrentEditTool.CancelDrag();
            }
            int x, y, z;
            // A tap over a model block moves the cursor to that block and ends handling; a tap
            // that hits no block carries on to the edit tool.
            if (gesture.GestureType == EPixGestureType.FingerTap)
            {
                // the user just tapped the area
                if (BlockEditor.Instance.GetModelBlockPosition(
                    gesture.Position, out x, out y, out z))
                {
                    BlockEditor.Instance.CursorX = x;
                    BlockEditor.Instance.CursorY = y;
                    BlockEditor.Instance.CursorZ = z;
                    return true;
                }
            }
            
            if (!DoMouseCamera() && PixGame.InputManager.TouchCount < 2 && !inDrag)
            {
                if (BlockEditor.Instance.CurrentEditTool.HandleGesture(gesture))
                {
                    return true;
                }
            }

            if (inDrag &&
                (gesture.GestureType == EPixGestureType.Pinch ||
                gesture.GestureType == EPixGestureType.OneFingerDrag))
            {
                // If the gesture type differs from the one that began the drag, inDrag is cleared
                // so the switch below restarts the drag with the new type and re-anchors the
                // rotator.
                if (gesture.GestureType != dragGesture)
                {
                    inDrag = false;
                }
            }

            // If the speed ends up being too slow or too fast you can tweak this to adjust.
            float speed = BlockEditor.Instance.Camera.DesiredDistance * .05f;
            switch (gesture.GestureType)
            {
                case EPixGestureType.DragEnd:
                    if (!DoMouseCamera() && PixGame.InputManager.TouchCount < 2)
                    {
                        // With one finger or none left, the drag ends here.
                        inDrag = false;
                    }
                    if (DoMouseCamera())
                    {
                        if (BlockEditor.Instance.CameraMode == ECameraMode.Move)
                        {
                            BlockEditor.Instance.Camera.TargetPosition +=
                                    (-rotator.Right * gesture.Delta.X + rotator.Up * gesture.Delta.Y) *
                                         PixGame.Instance.SecondsElapsed * speed * PixGame.ScreenScale;
                        }
                    }
                    break;
                case EPixGestureType.Move:
                    if (BlockEditor.Instance.CameraMode == ECameraMode.Rotate && DoMouseCamera())
                    {
                        Velocity = gesture.Delta * PixGame.Instance.SecondsElapsed;
                    }
                    break;
                case EPixGestureType.FingerTap:
                    break;
                case EPixGestureType.Pinch:
                    if (!inDrag)
                    {
                        // if we just pinched with no dragging, start the drag
                        StartDrag(gesture);
                    }

                    Vector2 origin = gesture.Position;
                    Vector2 origin0 = origin - gesture.Delta;

                    Vector2 pt1 = gesture.Position2;
                    Vector2 pt0 = pt1 - gesture.Delta2;

                    // Ratio of the current finger spread to the previous one; for example, fingers
                    // going from 100 to 200 pixels apart gives 2, which halves DesiredDistance and
                    // moves the camera closer.
                    float pinchChange = (origin - pt1).Length() / (origin0 - pt0).Length();

                    BlockEditor.Instance.Camera.DesiredDistance /= pinchChange;
                    break;
                case EPixGestureType.OneFingerDrag:
                    if (!inDrag)
                    {
                        StartDrag(gesture);
                    }
                    if (BlockEditor.Instance.CameraMode == ECameraMode.Rotate)
                    {
                        // Rotate mode turns the camera; Move mode below pans the target. The
                        // horizontal delta is negated and the vertical one is not.
                        rotator.Update(gesture.Position);
                    }
                    if (BlockEditor.Instance.CameraMode == ECameraMode.Move)
                    {
                        BlockEditor.Instance.Camera.TargetPosition +=
                            (-rotator.Right * gesture.Delta.X + rotator.Up * gesture.Delta.Y) *
                                 PixGame.Instance.SecondsElapsed * speed * PixGame.ScreenScale;
                    }
                    break;
            }

            return true;
        }

        /// <summary>
        /// Allows the camera to continue slowing rotation after gestures end.
        /// </summary>
        public void Update(float secondsElapsed)
        {
            // allow input device to dictate velocity
            Velocity += new Vector2(PixGame.InputManager.GetAxis("ModelRotateLeftRight"),
                -PixGame.InputManager.GetAxis("ModelRotateUpDown"));


            // slow it down
            Velocity *= .8f;
            // Velocity shrinks by 0.8 on each call before it is applied. Without axis input, a
            // spin of 10 becomes 8, then 6.4, and is about 1.07 after ten calls. The factor of 100
            // scales it to rotator units.
            rotator.Update(Velocity.X * secondsElapsed * 100f, Velocity.Y * secondsElapsed * 100f);

            // Axis-driven panning scales with camera distance like touch panning, but uses a
            // larger factor (0.2) and takes its frame time from PixGame rather than the
            // secondsElapsed argument.
            float speed = BlockEditor.Instance.Camera.DesiredDistance * .2f;
            BlockEditor.Instance.Camera.TargetPosition +=
                (rotator.Right * PixGame.InputManager.GetAxis("ModelMoveLeftRight") +
                    rotator.Up * PixGame.InputManager.GetAxis("ModelMoveUpDown")) *
                            PixGame.Instance.SecondsElapsed * speed * PixGame.ScreenScale;
        }
    }
}
