/*
 * Adds delete actions to a file selector's context menu: choosing one opens a yes/no prompt, and
 * confirming deletes the file or folder under currentPath, then refreshes the listing. Folder
 * deletion walks the tree bottom-up. Errors from individual deletes are swallowed, so a partial
 * delete still ends with a refreshed listing.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BlockEdit {
    public class ModelSelectorBase : FileSelector {
        public ModelSelectorBase(string headerText, bool canCreateFolders) : base(headerText, canCreateFolders) { }

        /// <summary>
        /// Builds one delete item matching the entry kind, plus Cancel; the delete runs as an
        /// after-exit action, so the menu is closed before its confirmation popup opens.
        /// </summary>
        protected override void ShowContextMenu(int index) {
            var file = files[index];
            var items = new List<PixelEngine.GameMenuItem>();
            if (file.IsDirectory) {
                items.Add(new PixelEngine.GameMenuItem() {
                    Name = "Delete Folder",
                    ExitOnSelect = true,
                    AfterExitAction = () => DeleteFolderWithPrompt(index),
                });
            }
            else {
                items.Add(new PixelEngine.GameMenuItem() {
                    Name = "Delete File",
                    ExitOnSelect = true,
                    AfterExitAction = () => DeleteFileWithPrompt(index),
                });
            }
            items.Add(new PixelEngine.GameMenuItem() {
                Name = "Cancel",
                ExitOnSelect = true,
            });
            var popup = new PixelEngine.GameMenu(items, ClosePopup);
            ShowPopup(popup);
        }

        private void DeleteFileWithPrompt(int index) {
            // The Yes lambda reads files[index] only when pressed, so it relies on the listing
            // being unchanged since the menu opened.
            ShowPopup("Are you sure you want to\ndelete \"" + files[index].FilePath + "\"?", new PixelEngine.DialogInput[] {
                new PixelEngine.DialogInput() {
                    Text = "Yes",
                    ButtonName = "Continue",
                    Action = () => DeleteFile(files[index].FilePath),
                    CloseOnInput = true,
                },
                new PixelEngine.DialogInput() {
                    Text = "No",
                    ButtonName = "MenuBack",
                    CloseOnInput = true,
                },
            });
        }

        /// <summary>
        /// Model files are stored with a .vmk suffix, so the listed name gets it appended before
        /// deletion; subclasses may override this.
        /// </summary>
        protected virtual void DeleteFile(string name) {
            try {
                StorageManager.DeleteFile(Path.Combine(currentPath, name) + ".vmk");
            }
            catch { }
            UpdateListing();
        }

        private void DeleteFolderWithPrompt(int index) {
            ShowPopup("Are you sure you want to delete folder\n\"" + files[index].FilePath + "\" and all of its contents?", new PixelEngine.DialogInput[] {
               new PixelEngine.DialogInput() {
                    Text = "Yes",
                    ButtonName = "Continue",
                    Action = () => DeleteFolderRecursively(files[index].FilePath),
                    CloseOnInput = true,
                },
                new PixelEngine.DialogInput() {
                    Text = "No",
                    ButtonName = "MenuBack",
                    CloseOnInput = true,
                },
            });
        }

        private void DeleteFolderRecursively(string name) {
            DeleteFolder(Path.Combine(currentPath, name));
            UpdateListing();
        }

        /// <summary>
        /// Depth-first: subfolders are emptied and removed before this folder's files, so the
        /// directory should be empty when DeleteDirectory runs. The listing calls are not wrapped
        /// in try, so errors from them propagate.
        /// </summary>
        private void DeleteFolder(string folderPath) {
            var subNames = StorageManager.GetDirectoryNames(folderPath);
            foreach (var subName in subNames) {
                DeleteFolder(Path.Combine(folderPath, subName));
            }
            var names = StorageManager.GetFileNames(folderPath);
            foreach (var name in names) {
                try {
                    StorageManager.DeleteFile(Path.Combine(folderPath, name));
                }
                catch { }
            }
            // If a file failed to delete, this call may also fail, and that failure is ignored
            // too.
            try {
                StorageManager.DeleteDirectory(folderPath);
            }
            catch { }
        }
    }
}
