/*
 * Base class for editor tools: virtual hooks for input, touches, gestures, reset and drag cancel,
 * with an empty UIElement as the default UI. The only default that acts is HandleGesture, which
 * moves the cursor to a clicked block.
 */
using Microsoft.Xna.Framework;
using PixelEngine;

namespace BlockEdit
{
    public class EditTool
    {
        /// <summary>
        /// Get all the UI for editing
        /// </summary>
        public UIElement ToolUI { get; protected set; }

        public virtual string DoitImageName { get; protected set; }

        public EditTool()
        {
            ToolUI = new UIElement();
        }

        public virtual void Reset()
        {}

        public virtual void HandleInput(PixInputManager inputManager)
        { }

        /// <summary>
        /// Returns false by default; DrawTool and PaintTool override it and return true.
        /// </summary>
        public virtual bool HandleTouch(PixTouch touch)
        { return false; }

        /// <summary>
        /// Returns true even when the click hit no block and the cursor did not move.
        /// </summary>
        public virtual bool HandleGesture(PixGesture gesture)
        {
            
            if (gesture.GestureType == EPixGestureType.Click)
            {
                int x, y, z;

                if (BlockEditor.Instance.GetModelBlockPosition(gesture.Position, out x, out y, out z))
                {
                    BlockEditor.Instance.CursorX = x;
                    BlockEditor.Instance.CursorY = y;
                    BlockEditor.Instance.CursorZ = z;
                }
            }
            
            return true;
        }

        public virtual void CancelDrag()
        {}
    }
}
