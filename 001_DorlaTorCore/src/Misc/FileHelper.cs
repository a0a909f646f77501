/*
 * Copies, reads and writes files while opening them with FileShare.ReadWrite, so files that
 * another process still has open can be used. Reads and writes go through private single-attempt
 * methods. The public ReadAllText and WriteAllText wrap those methods in a retry loop that sleeps
 * 100 ms between failures. Reads always decode as UTF-8, and writes use UTF-8 unless an encoding
 * is passed.
 */
using System;
using System.IO;
using System.Threading;


namespace DorlaTor.Core.Misc
{
    public class FileHelper
    {
        public static void SharedFileCopy(string sourceFileName, string destFileName)
        {
            // The source is opened shared for both read and write, so a file someone is still
            // writing can be copied. FileMode.Create creates the destination or truncates it.
            using (var sourceFileStream = new FileStream(sourceFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var destFileStream = new FileStream(destFileName, FileMode.Create))
            {
                sourceFileStream.CopyTo(destFileStream);
            }
        }


        private static string ReadAllTextInternal(string path)
        {
            using (var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var streamReader = new StreamReader(fileStream, System.Text.Encoding.UTF8))
            {
                return streamReader.ReadToEnd();
            }
        }

        private static void WriteAllTextInternal(string path, string text, System.Text.Encoding encoding)
        {
            // FileMode.Create truncates any existing file before writing, so each retry rewrites
            // the whole text from the start.
            using (var fileStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            using (var streamWriter = new StreamWriter(fileStream, encoding))
            {
                streamWriter.Write(text);
            }
        }


        public static string ReadAllText(string path)
        {
            // Trace: attempts starts at 3. The first failure makes it 2 and sleeps, the second
            // makes it 1 and sleeps, and the third makes it 0 and rethrows. That gives three tries
            // in all, and the caller sees the last exception unchanged.
            var attempts = 3;

            while (attempts >= 0)
            {
                try
                {
                    //success
                    return ReadAllTextInternal(path);
                }
                catch (Exception)
                {
                    attempts--;
                    if (attempts <= 0)
                    {
                        throw;
                    }
                    Thread.Sleep(100);
                    //continue attempts
                    continue;
                }
            }
            //fail
            throw new IOException("All read attempts failed");
        }


        public static void WriteAllText(string path, string text)
        {
            WriteAllText(path, text, System.Text.Encoding.UTF8);
        }


        public static void WriteAllText(string path, string text, System.Text.Encoding encoding)
        {
            // Uses the same three-try rule as ReadAllText. Any exception type counts as a failed
            // try, and the third failure is rethrown as is.
            var attempts = 3;
            while (attempts >= 0)
            {
                try
                {
                    WriteAllTextInternal(path, text, encoding);
                    //success
                    return;
                }
                catch (Exception)
                {
                    attempts--;
                    if (attempts <= 0)
                    {
                        throw;
                    }
                    Thread.Sleep(100);
                    //continue attempts
                    continue;
                }
            }
            //fail
            throw new IOException("All write attempts failed");
        }
    }
}
