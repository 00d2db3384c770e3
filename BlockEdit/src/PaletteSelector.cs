/*
 * Palette file selector allowing folder creation; each construction replaces the static Instance.
 */
namespace BlockEdit {
    public class PaletteSelector : ModelSelectorBase {
        public static PaletteSelector Instance { get; private set; }

        public PaletteSelector() : base("", true) {
            Instance = this;
        }
    }
}
