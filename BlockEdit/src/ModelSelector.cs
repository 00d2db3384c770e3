/*
 * Model file selector allowing folder creation; each construction overwrites the static Instance.
 */
namespace BlockEdit {
    public class ModelSelector : ModelSelectorBase {
        public static ModelSelector Instance { get; private set; }

        public ModelSelector() : base("", true) {
            Instance = this;
        }
    }
}
