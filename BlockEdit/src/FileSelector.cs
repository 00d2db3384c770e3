/*
 * Lets the user walk a folder tree in storage and pick a file, or type a new name in save mode.
 * The chosen name is joined to the current folder and handed to a callback. Start rebuilds the
 * listing of folders and files as columns of entry buttons. A click on an entry is only
 * remembered, and the next Update acts on it: it either moves into a folder and rebuilds the
 * listing, or finishes. Finish pops the state before it calls the action that SelectFile set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using PixelEngine;

namespace BlockEdit {
    /// <summary>
    /// Browses a folder tree below a root path for a file to open or to save to. The caller sets
    /// what the chosen path is for with SelectFile and pushes this state; the state pops itself
    /// when a file is chosen or when MenuBack leaves the root folder. Folders come first; unless
    /// ShowExtensions is set only .vmk files are listed, without their extension.
    /// </summary>
    public class FileSelector : PopupGameState {
        /// <summary>
        /// Entries are laid out in columns of this many. With 30 entries there are three columns,
        /// holding 14, 14 and 2.
        /// </summary>
        private const int EntriesPerColumn = 14;

        /// <summary>
        /// Rebuilt by each UpdateListing. Each EntryButton holds an index into this list.
        /// </summary>
        protected List<FileMetadata> files = new List<FileMetadata>();
        protected string currentPath;

        private readonly string headerText;
        private readonly bool canCreateFolders;
        private string rootPath;
        private SimpleStorageManager storageManager;
        private bool saveMode;
        private Action<string> fileAction;
        /// <summary>
        /// Index of the entry clicked since the last Update; -1 means none.
        /// </summary>
        private int chosenIndex = -1;

        private readonly TextBlock header;
        private readonly DialogButton saveAsButton;
        private readonly HorizontalStack listing;

        public FileSelector(string headerText, bool canCreateFolders) {
            this.headerText = headerText;
            this.canCreateFolders = canCreateFolders;
            ShowFolders = true;

            var screen = new VerticalStack {
                HorizontalPadding = 8 * PixGame.PixelScale,
                VerticalPadding = 8 * PixGame.PixelScale,
                ChildSpacing = 6 * PixGame.PixelScale,
            };
            Element = screen;
            screen.Children.Add(header = new TextBlock());

            var buttons = new HorizontalStack { ChildSpacing = 4 * PixGame.PixelScale };
            screen.Children.Add(buttons);
            buttons.Children.Add(new DialogButton("MenuBack", "Back"));
            if (canCreateFolders) {
                buttons.Children.Add(new DialogButton("NewFolder", "New Folder"));
            }
            buttons.Children.Add(saveAsButton = new DialogButton("SaveAs", "Save As"));

            screen.Children.Add(listing = new HorizontalStack { ChildSpacing = 8 * PixGame.PixelScale });
        }

        /// <summary>The game's storage unless another is set.</summary>
        public SimpleStorageManager StorageManager {
            // Falls back to the game's storage whenever no other storage has been set.
            get { return storageManager ?? PixGame.Instance.StorageManager; }
            set { storageManager = value; }
        }

        public bool ShowFolders { get; set; }

        protected bool ShowExtensions { get; set; }

        /// <summary>Browsing starts and ends at this folder, which is made when missing.</summary>
        public void SetRootPath(string path) {
            rootPath = currentPath = path;
            // The folder is created when missing, so the first listing has something to read.
            if (!StorageManager.DirectoryExists(path)) {
                StorageManager.CreateDirectory(path);
            }
        }

        /// <summary>
        /// Sets the mode and the action that gets the chosen file's path (in save mode a typed name
        /// may give a new one); the caller then pushes this state.
        /// </summary>
        public void SelectFile(bool save, Action<string> action) {
            // Nothing is shown yet. Start, which runs when the state is pushed, reads saveMode.
            saveMode = save;
            fileAction = action;
        }

        /// <summary>Keeps letters, digits, space, '-', '_' and '.', trimmed.</summary>
        public static string SanitizeFilename(string name) {
            var result = new StringBuilder();
            // A null name is read as empty. Any character outside the allowed set is dropped, so
            // "my/car?" becomes "mycar".
            foreach (char c in name ?? "") {
                if (char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_' || c == '.') {
                    result.Append(c);
                }
            }
            return result.ToString().Trim();
        }

        public override void Start() {
            base.Start();
            // The Save As button is shown only in save mode, and the listing is read again each
            // time the selector opens.
            saveAsButton.Visible = saveMode;
            UpdateListing();
        }

        protected void UpdateListing() {
            // A new list is made, not the old one cleared, and the buttons are rebuilt below to
            // match its indexes.
            files = new List<FileMetadata>();
            if (ShowFolders) {
                foreach (var name in StorageManager.GetDirectoryNames(currentPath)) {
                    files.Add(new FileMetadata { FilePath = name, IsDirectory = true });
                }
            }
            foreach (var name in StorageManager.GetFileNames(currentPath)) {
                if (ShowExtensions) {
                    files.Add(new FileMetadata { FilePath = name });
                }
                else if (Path.GetExtension(name) == ".vmk") {
                    files.Add(new FileMetadata { FilePath = Path.GetFileNameWithoutExtension(name) });
                }
            }
            files.Sort();

            // Trimmed so an empty header text leaves no leading space before the path.
            header.Text = (headerText + " " + currentPath).Trim();
            listing.Children.Clear();
            VerticalStack column = null;
            for (int i = 0; i < files.Count; i++) {
                // A new column starts at indexes 0, 14, 28 and so on.
                if (i % EntriesPerColumn == 0) {
                    listing.Children.Add(column = new VerticalStack { ChildSpacing = 2 * PixGame.PixelScale });
                }
                column.Children.Add(new EntryButton(this, i));
            }
            PixGame.Instance.UserInterface.NeedLayoutUpdate = true;
        }

        /// <summary>Opened by a Hold on an entry.</summary>
        protected virtual void ShowContextMenu(int index) {
        }

        /// <summary>One listed file or folder: a click chooses it in the next update, a hold opens its menu.</summary>
        private class EntryButton : TextTouchButton {
            private readonly FileSelector selector;
            private readonly int index;

            public EntryButton(FileSelector selector, int index)
                : base(null, selector.files[index].ToString()) {
                this.selector = selector;
                this.index = index;
            }

            protected override void WasClicked() {
                // Only remembered here; Update acts on it, so the listing is never rebuilt from
                // inside the button's own click handling.
                selector.chosenIndex = index;
            }

            public override bool HandleGesture(PixGesture gesture) {
                if (gesture.GestureType == EPixGestureType.Hold) {
                    selector.ShowContextMenu(index);
                }
                // Every gesture is reported as handled, whatever its type.
                return true;
            }
        }

        public override void Update(float secondsElapsed) {
            base.Update(secondsElapsed);
            // While a popup such as the keyboard input is open, the selector takes no input.
            if (HasPopup) {
                return;
            }
            var input = PixGame.InputManager;
            if (chosenIndex >= 0) {
                int index = chosenIndex;
                // Cleared before Choose, because Choose can rebuild the listing and leave the
                // state.
                chosenIndex = -1;
                Choose(index);
            }
            else if (input.WasClicked("MenuBack")) {
                PixGame.Instance.PlaySound("MenuBack");
                // MenuBack at the root closes the selector without calling the action.
                if (currentPath == rootPath) {
                    PixGame.Instance.PopGameState();
                }
                else {
                    // Goes up one folder: from "Models/Cars" to "Models".
                    currentPath = Path.GetDirectoryName(currentPath);
                    UpdateListing();
                }
            }
            else if (canCreateFolders && input.WasClicked("NewFolder")) {
                // The typed name reaches NewFolder through the callback.
                PixGame.Instance.GetKeyboardInput("New Folder", "Please enter the name of the new folder", "", NewFolder, null);
            }
            else if (saveMode && input.WasClicked("SaveAs")) {
                PixGame.Instance.GetKeyboardInput("Save As", "Please enter the file name", "", SaveAs, null);
            }
        }

        private void Choose(int index) {
            PixGame.Instance.PlaySound("MenuSelect");
            var file = files[index];
            if (file.IsDirectory) {
                // Entering a folder only changes currentPath and the listing; MenuBack undoes it
                // one level at a time.
                currentPath = Path.Combine(currentPath, file.FilePath);
                UpdateListing();
            }
            else {
                Finish(file.FilePath);
            }
        }

        private void NewFolder(string text, object userData) {
            var name = SanitizeFilename(text);
            // A name that is empty after cleaning creates nothing and shows no message.
            if (name.Length > 0) {
                StorageManager.CreateDirectory(Path.Combine(currentPath, name));
                UpdateListing();
            }
        }

        private void SaveAs(string text, object userData) {
            // Null text gives no message; the selector stays open.
            if (text == null) {
                return;
            }
            var name = SanitizeFilename(text);
            if (name.Length == 0) {
                ShowContinuePopup("Please enter a name of letters and digits.");
                return;
            }
            Finish(name);
        }

        /// <summary>Leaves the selector, then hands the chosen file's path on.</summary>
        private void Finish(string name) {
            // A listed "car" in folder "Models" becomes "Models/car.vmk" unless ShowExtensions is
            // set.
            var path = Path.Combine(currentPath, name) + (ShowExtensions ? "" : ".vmk");
            // The state is popped before the action runs, so states or popups the action opens go
            // over the caller's screen.
            PixGame.Instance.PopGameState();
            fileAction(path);
        }
    }
}
