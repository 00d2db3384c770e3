/*
 * Builds a three-row touch panel. The first row holds Out, Up and In arrow buttons, the second
 * holds Left, Down and Right, and the third holds one main action button. The arrow buttons repeat
 * while held. Only the action button is kept in a field, so SetDoitImage can swap its image or
 * hide it after construction.
 */
using PixelEngine;

namespace BlockEdit
{
    public class CursorInterface : UIElementWrapper
    {
        private ImageTouchButton doIt;
        public CursorInterface(float scale)
        {
            // Rows are stacked top to bottom, and each row stretches across the panel's width.
            VerticalStack vertical = new VerticalStack();
            Child = vertical;

            HorizontalStack row = new HorizontalStack()
            {
                HorizontalAlignment = EHorizontalAlignment.StretchMiddle,
            };
            vertical.Children.Add(row);
            
            ToolTouchButton outButton = new ToolTouchButton("Out", "ArrowOut")
            {
                DoRepeat = true,
            };
            row.Children.Add(outButton);
            
            ToolTouchButton upButton = new ToolTouchButton("Up", "ArrowUp")
            {
                DoRepeat = true,
            };
            row.Children.Add(upButton);
            
            ToolTouchButton inButton = new ToolTouchButton("In", "ArrowIn")
            {
                DoRepeat = true,
            };
            row.Children.Add(inButton);


            HorizontalStack row2 = new HorizontalStack()
            {
                HorizontalAlignment = EHorizontalAlignment.StretchMiddle,
            };
            vertical.Children.Add(row2);
            // Left and Right are aligned to the row's two ends, with Down between them.
            ToolTouchButton leftButton = new ToolTouchButton("Left", "ArrowLeft")
            {
                HorizontalAlignment = EHorizontalAlignment.Left,
                DoRepeat = true,
            };
            row2.Children.Add(leftButton);

            ToolTouchButton downButton = new ToolTouchButton("Down", "ArrowDown")
            {
                DoRepeat = true,
            };
            row2.Children.Add(downButton);

            // Right is the only Greedy button in its row.
            ToolTouchButton rightButton = new ToolTouchButton("Right", "ArrowRight")
            {
                HorizontalAlignment = EHorizontalAlignment.Right,
                DoRepeat = true,
                Greedy = true,
            };
            row2.Children.Add(rightButton);

            // do it buttons
            HorizontalStack row3 = new HorizontalStack()
            {
                HorizontalAlignment = EHorizontalAlignment.StretchMiddle,
                VerticalPadding = PixGame.PixelScale * 2,
            };
            vertical.Children.Add(row3);
            // Its image can be changed later through SetDoitImage.
            doIt = new ImageTouchButton("ToolMainAction", "DoIt")
            {
                HorizontalAlignment = EHorizontalAlignment.Center,
                Greedy = true,
            };
            row3.Children.Add(doIt);
        }

        /// <summary>
        /// Sets the Do It button. If null or empty, the button disappears.
        /// </summary>
        public void SetDoitImage(string imageName)
        {
            // A null or empty name hides the button, and no image is loaded.
            if (string.IsNullOrEmpty(imageName))
            {
                doIt.Visible = false;
            }
            else
            {
                // The image is looked up by name before the button is shown again.
                doIt.Image = PixGame.Instance.GetImage(imageName);
                doIt.Visible = true;
            }
        }
    }
}
