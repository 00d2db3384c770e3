/*
 * Adds a CopyTo extension that reads the input in 16 KB chunks and writes each to the output until
 * Read returns zero.
 */
using System.IO;

namespace BlockEdit {
    public static class StreamHelper {
        public static void CopyTo(this Stream input, Stream output) {
            byte[] buffer = new byte[16384];
            int read;

            while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                output.Write(buffer, 0, read);
            }
        }
    }
}
