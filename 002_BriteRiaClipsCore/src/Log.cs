using System;
using System.IO;

namespace BriteRia.Clips.Core;

/// <summary>File log with a size cap.</summary>
public static partial class Log
{
    /// <summary>
    /// 2 MiB, which is 2,097,152 bytes.
    /// </summary>
    private const long MaxBytes = 2 * 1024 * 1024;
    private static readonly object Gate = new();
    private static FileStream _fs;
    private static StreamWriter _w;

    public static void Info(string msg) => Write("INFO", msg);
    public static void Warn(string msg) => Write("WARNING", msg);
    /// <summary>
    /// The exception's full text goes on the next line.
    /// </summary>
    public static void Error(string msg, Exception ex = null) => Write("ERROR", ex == null ? msg : $"{msg}\n{ex}");

    /// <summary>
    /// Appends one timestamped line; past MaxBytes the file is rolled over to log.old.txt. Never
    /// throws.
    /// </summary>
    private static void Write(string level, string msg)
    {
        lock (Gate)
        {
            try
            {
                if (_fs != null && _fs.Length > MaxBytes)
                {
                    _w.Dispose();
                    _fs = null;
                    File.Move(Paths.LogFile, Path.ChangeExtension(Paths.LogFile, ".old.txt"), true);
                }
                if (_fs == null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Paths.LogFile)!);
                    // Shared so Support.LogTail can read it while it is written.
                    _fs = new FileStream(Paths.LogFile, FileMode.Append, FileAccess.Write,
                        FileShare.ReadWrite | FileShare.Delete);
                    _w = new StreamWriter(_fs) { AutoFlush = true };
                }
                _w.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {msg}");
            }
            catch (Exception)
            {
                _fs = null;
            }
        }
    }
}
