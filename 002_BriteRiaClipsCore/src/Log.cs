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
}
