/*
 * Export/import file selector that shows extensions, deletes files by their exact name and offers
 * a context menu only on Steam.
 */
using System.IO;
using System.Linq.Expressions;
namespace BlockEdit {
    public class ExportImportSelector : ModelSelectorBase {
        public static ExportImportSelector Instance { get; private set; }

        public ExportImportSelector() : base("", false) {
            Instance = this;
            ShowExtensions = true;
        }

        /// <summary>
        /// Unlike the base version, no extension is appended; a failed delete is ignored and the
        /// listing refreshes either way.
        /// </summary>
        protected override void DeleteFile(string name) {
            try {
                StorageManager.DeleteFile(Path.Combine(currentPath, name));
            }
            catch { }
            UpdateListing();
        }

        protected override void ShowContextMenu(int index) {
            // On any other store type no menu appears.
            if (PixelEngine.AppStore.StoreType == PixelEngine.EAppStore.Steam) {
                base.ShowContextMenu(index);
            }
        }
    }
}
