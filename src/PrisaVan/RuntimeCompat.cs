/*
 * Small process, timing, random, hashing and file helpers shared across the app.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace PrisaVan;

internal static class RuntimeCompat
{
    [DllImport("kernel32.dll")]
    private static extern ulong GetTickCount64();

    /// <summary>
    /// Random is not thread-safe, so every draw goes through this lock.
    /// </summary>
    private static readonly object RandomGate = new();
    private static readonly Random Random = new();

    internal static string ProcessPath
    {
        get
        {
            using var process = Process.GetCurrentProcess();
            // Throws instead of returning null when the main module cannot be read.
            return process.MainModule?.FileName ?? throw new InvalidOperationException("The PrisaVan executable path is unavailable.");
        }
    }
    internal static int ProcessId { get { using var process = Process.GetCurrentProcess(); return process.Id; } }
    /// <summary>
    /// Milliseconds since boot, truncated to whole seconds; for example, 90500 ms gives 90.
    /// </summary>
    internal static long UptimeSeconds => (long)GetTickCount64() / 1000;
    /// <summary>
    /// The timestamp must come from Stopwatch.GetTimestamp. Dividing raw ticks by Frequency gives
    /// seconds, so 2 × Frequency ticks is two seconds.
    /// </summary>
    internal static TimeSpan ElapsedSince(long timestamp) => TimeSpan.FromSeconds((Stopwatch.GetTimestamp() - timestamp) / (double)Stopwatch.Frequency);
    internal static double Clamp(double value, double minimum, double maximum) => value < minimum ? minimum : value > maximum ? maximum : value;
    /// <summary>
    /// maximum is exclusive.
    /// </summary>
    internal static int NextRandom(int minimum, int maximum) { lock (RandomGate) return Random.Next(minimum, maximum); }
    /// <summary>
    /// Returns uppercase hex, 64 characters long.
    /// </summary>
    internal static string Sha256Hex(byte[] value) { using var sha256 = SHA256.Create(); return string.Concat(sha256.ComputeHash(value).Select(b => b.ToString("X2"))); }

    internal static void ReplaceFile(string source, string destination)
    {
        // File.Replace needs an existing destination, so a first write falls back to Move. No
        // backup copy is kept.
        if (File.Exists(destination)) File.Replace(source, destination, null);
        else File.Move(source, destination);
    }

}
