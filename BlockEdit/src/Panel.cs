/*
 * Panel drawing a nine-patch outline around content held in an inner centered, transparent, padded
 * dock.
 */
using System.Collections.Generic;
namespace BlockEdit {
    public class Panel : PixelEngine.Dock {
        private PixelEngine.Dock wrapper;

        /// <summary>
        /// Children added through this property go into the padded wrapper; the constructor uses
        /// base.Children to place the wrapper and outline on the panel itself.
        /// </summary>
        public override List<PixelEngine.UIElement> Children { get { return wrapper.Children; } }

        public Panel() {
            wrapper = new PixelEngine.Dock() {
                HorizontalAlignment = PixelEngine.EHorizontalAlignment.Middle,
                VerticalAlignment = PixelEngine.EVerticalAlignment.Middle,
            };
            wrapper.BackgroundColor = PixelEngine.PixColor.Transparent;
            // Padding is (1 + 11) pixels times PixelScale, e.g. 36 with PixelScale 3.
            wrapper.HorizontalPadding = (1 + 11) * PixelEngine.PixGame.PixelScale;
            wrapper.VerticalPadding = (1 + 11) * PixelEngine.PixGame.PixelScale;
            base.Children.Add(wrapper);

            base.Children.Add(new PixelEngine.NinePatch(PixelEngine.PixGame.Instance.GetImage("PanelOutline"), false) {
                HorizontalAlignment = PixelEngine.EHorizontalAlignment.Middle,
                VerticalAlignment = PixelEngine.EVerticalAlignment.Middle,
            });
        }
    }

}
