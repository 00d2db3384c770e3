/*
 * Image button that, when clicked, may show ToolText as the editor's mode text and play a menu
 * sound, which is on unless PlaySound is turned off.
 */
using Microsoft.Xna.Framework;
using PixelEngine;

namespace BlockEdit
{
    /// <summary>
    /// A touch button that sets the mode text to some assigned string.
    /// </summary>
    public class ToolTouchButton : ImageTouchButton
    {
        public string ToolText { get; set; }

        public bool PlaySound { get; set; }

        /// <summary>
        /// Passes a null name through to the two-argument constructor.
        /// </summary>
        public ToolTouchButton(string imageName)
            : this(null, imageName)
        {
        }

        public ToolTouchButton(string name, string imageName)
            : base(name, imageName)
        {
            PlaySound = true;
        }

        protected override void WasClicked()
        {
            // The base click handling runs first. Mode text is set only when ToolText is
            // non-empty.
            base.WasClicked();
            if (!string.IsNullOrEmpty(ToolText))
            {
                BlockEditor.Instance.SetModeText(ToolText);
            }
            if (PlaySound)
            {
                PixGame.Instance.PlaySound("MenuSelect");
            }
        }
    }
}
