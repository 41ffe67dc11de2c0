/*
 * Writes each message to the console with a fixed prefix and, when a log file could be created,
 * appends it there with the time and level. The file is emptied once, when the class first
 * initialises. All appends go through one lock, so lines from different threads do not interleave.
 */
using System;
using System.IO;
using System.Text;
using KSA;

namespace LaunchCatapult;

internal static class Log
{
    private static readonly object Gate = new();
    private static readonly string? FilePath = Resolve();

    /// <summary>
    /// Starts a fresh logs/LaunchCatapult.log under the documents folder; null
    /// when it cannot be written, and then only the console is written.
    /// </summary>
    private static string? Resolve()
    {
        try
        {
            var dir = Path.Combine(Constants.DocumentsFolderPath, "logs");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "LaunchCatapult.log");
            // Writing an empty file truncates the previous run's log.
            File.WriteAllText(path, "", Encoding.UTF8);
            return path;
        }
        catch { return null; }
    }

    public static void Info(string message)  => Write("INFO",  message);
    public static void Warn(string message)  => Write("WARN",  message);
    public static void Error(string message) => Write("ERROR", message);

    private static void Write(string level, string message)
    {
        Console.WriteLine("[LaunchCatapult] " + message);
        if (FilePath is null) return;
        // A failed append is dropped without throwing; the console write above is outside the
        // lock.
        lock (Gate)
            try { File.AppendAllText(FilePath, $"{DateTime.Now:HH:mm:ss.fff} [{level}] {message}\n", Encoding.UTF8); }
            catch { }
    }
}
