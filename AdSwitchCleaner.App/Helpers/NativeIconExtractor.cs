using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AdSwitchCleaner.App.Helpers;

/// <summary>
/// Reads program icons for the startup and uninstall rows through shell32. Results, misses
/// included, are cached per path and index, ignoring case, until ClearCache.
/// </summary>
public static class NativeIconExtractor
{
    private static readonly ConcurrentDictionary<string, ImageSource?> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Called before each rescan, so icons of changed files are read again.
    /// </summary>
    public static void ClearCache() => Cache.Clear();

    /// <summary>
    /// Returns the icon at <paramref name="index"/> of an .exe, .dll or .ico, frozen so that it can
    /// leave the worker thread, or null for a blank path, a missing file, no icon or any failure.
    /// </summary>
    public static ImageSource? TryExtractIcon(string? path, int index)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return null;
        }

        return Cache.GetOrAdd($"{path}|{index}", _ => Extract(path, index));
    }

    private static ImageSource? Extract(string path, int index)
    {
        var largeIcons = new IntPtr[1];
        try
        {
            if (ExtractIconEx(path, index, largeIcons, null, 1) == 0 || largeIcons[0] == IntPtr.Zero)
            {
                return null;
            }

            var image = Imaging.CreateBitmapSourceFromHIcon(largeIcons[0], Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            image.Freeze();
            return image;
        }
        catch
        {
            return null;
        }
        finally
        {
            // The bitmap holds its own copy of the pixels, so the icon handle is released at once.
            if (largeIcons[0] != IntPtr.Zero)
            {
                DestroyIcon(largeIcons[0]);
            }
        }
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint ExtractIconEx(string lpszFile, int nIconIndex, IntPtr[]? phiconLarge, IntPtr[]? phiconSmall, uint nIcons);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(IntPtr hIcon);
}
