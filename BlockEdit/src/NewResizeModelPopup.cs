/*
 * Shows a dialog with three whole-number size editors, each limited to 1–256 and preset to the
 * current model's sizes. They are listed in the order width (X), depth (Z), height (Y). Confirming
 * either resizes the current model in place or, for a new model, opens a second prompt asking
 * which palette to start from. The isResize flag is set at construction and picks both the button
 * label and which path CreateModel takes. Cancel only closes the dialog.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using PixelEngine;

namespace BlockEdit
{
    /// <summary>
    /// Allows the user to set the size of a blank new model or to resize the current one.
    /// </summary>
    public class NewResizeModelPopup : InputDialog
    {
        private LeftRightValueEditor xSize;
        private LeftRightValueEditor ySize;
        private LeftRightValueEditor zSize;

        /// <summary>
        /// Set only in the constructor. It picks both the confirm button's label and the branch in
        /// CreateModel.
        /// </summary>
        private bool isResize;

        public NewResizeModelPopup(bool isResize)
            : base(DefaultPopupNinePatch)
        {
            this.isResize = isResize;

            Dock contents = new Dock();
            SetContents(contents);
            base.ContentsHorizontalPadding = BlockEditor.Instance.PopupHorizontalPadding;
            base.ContentsVerticalPadding = BlockEditor.Instance.PopupHorizontalPadding;
            VerticalStack vertical = new VerticalStack
            {
                ChildSpacing = PixGame.PixelScale * 10
            };
            contents.Children.Add(vertical);

            // add the x size
            xSize = new LeftRightValueEditor("Width:")
            {
                HorizontalAlignment = EHorizontalAlignment.Center,
                IntAlign = true,
                MinValue = 1f,
                MaxValue = 256f,
            };
            // Each editor starts at the matching dimension of the model open when the dialog is
            // built.
            xSize.Value = BlockEditor.Instance.Model.XSize;
            vertical.Children.Add(xSize);

            zSize = new LeftRightValueEditor("Depth:")
            {
                HorizontalAlignment = EHorizontalAlignment.Center,
                IntAlign = true,
                MinValue = 1f,
                MaxValue = 256f,
            };
            zSize.Value = BlockEditor.Instance.Model.ZSize;
            vertical.Children.Add(zSize);

            // add the height size
            ySize = new LeftRightValueEditor("Height:")
            {
                HorizontalAlignment = EHorizontalAlignment.Center,
                IntAlign = true,
                MinValue = 1f,
                MaxValue = 256f,
            };
            ySize.Value = BlockEditor.Instance.Model.YSize;
            vertical.Children.Add(ySize);

            // add padding
            vertical.Children.Add(new UIElement()
            {
                Height = PixGame.PixelScale * 10
            });

            // add some buttons
            AddInput(new DialogInput()
            {
                Text = isResize ? "Resize" : "Create",
                ButtonName = "Continue",
                Action = CreateModel,
                CloseOnInput = true
            });
            AddInput(new DialogInput()
            {
                Text = "Cancel",
                ButtonName = "MenuBack",
                CloseOnInput = true,
            });

        }

        private void CreateModel()
        {
            // The requested sizes are passed to CheckModelBounds before either path runs. The
            // (int) casts drop any fractional part of the editor values.
            BlockEditor.Instance.CheckModelBounds((int)xSize.Value, (int)ySize.Value, (int)zSize.Value);
            if (isResize)
            {
                // call resize
                BlockEditor.Instance.Model.Resize(
                    (int)xSize.Value, (int)ySize.Value, (int)zSize.Value);

                // The model is refreshed after the resize, and ModelSize is set to the largest
                // dimension; for example, 16 × 40 × 8 gives 40.
                BlockEditor.Instance.UpdateModel();
                BlockEditor.Instance.ModelSize =
                    Math.Max(BlockEditor.Instance.Model.XSize,
                    Math.Max(BlockEditor.Instance.Model.YSize, BlockEditor.Instance.Model.ZSize));
            }
            else
            {
                // ask if we'd rather use the current color palette as a base
                BlockEditor.Instance.ShowPopup("Use current color palette?",
                    new DialogInput
                    {
                        Text = "Yes",
                        ButtonName = "Continue",
                        Action = () => CreateModel(true)
                    },
                    new DialogInput
                    {
                        Text = "Use Default",
                        ButtonName = "UseDefaultPalette",
                        Action = () => CreateModel(false)
                    },
                    new DialogInput
                    {
                        Text = "Load New",
                        ButtonName = "LoadNewPalette",
                        Action = () =>
                        {
                            // Load New first creates the model with the default palette and then
                            // opens the palette loader.
                            CreateModel(false);
                            BlockEditor.Instance.LoadPalette();
                        }
                    });
            }
        }

        /// <summary>
        /// Builds the new model from the editor values, keeping the current palette only when
        /// useExistingPalette is true.
        /// </summary>
        private void CreateModel(bool useExistingPalette)
        {
            // call the block editor method
            BlockEditor.Instance.NewModel(
                (int)xSize.Value, (int)ySize.Value, (int)zSize.Value, useExistingPalette);

        }

    }
}
