/*
 * Describes one file-browser entry as a path plus a directory flag. It displays as the bare file
 * name, with an arrow prefix for directories.
 */
using System;
using System.IO;
using BlockLib;
using PixelEngine;

namespace BlockEdit {
    public class FileMetadata : IComparable<FileMetadata> {
        public string FilePath { get; set; }
        public bool IsDirectory { get; set; }

        public override string ToString() {
            if (IsDirectory) {
                return "-> " + Path.GetFileName(FilePath);
            }

            return Path.GetFileName(FilePath);
        }

        /// <summary>
        /// Directories sort before files, and entries within each group sort by full path.
        /// </summary>
        public int CompareTo(FileMetadata other) {
            if (IsDirectory == other.IsDirectory) {
                return FilePath.CompareTo(other.FilePath);
            }

            return other.IsDirectory.CompareTo(IsDirectory);
        }
    }

}
