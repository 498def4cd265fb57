using System;
using System.IO;
using System.Text;

namespace BrateRa.DataModel
{
    /// <summary>
    /// 读取壳写入的 install-progress.json（壳可能正在写入或替换该文件）。
    /// </summary>
    internal static class ProgressJsonFile
    {
        public static bool TryReadText(string path, out string text)
        {
            text = null;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return false;

            try
            {
                // ReadWrite and Delete sharing let the shell keep writing or replace the file
                // while it is read here.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    text = reader.ReadToEnd();
                    return true;
                }
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
