using System.Collections.Generic;
using System.IO;
using System.Media;

namespace IxdeLor.Services;

/// <summary>
/// Short WAV cues for zooming in and out, played when sounds are enabled.
/// </summary>
public static class ZoomSounds
{
    /// <summary>
    /// Paths are keyed case-insensitively, so differently cased paths share one player.
    /// </summary>
    private static readonly Dictionary<string, SoundPlayer> Players = new(
        System.StringComparer.OrdinalIgnoreCase);

    public static void PlayZoomIn()
    {
        if (SoundSettings.Enabled)
        {
            Play(SoundSettings.ZoomIn);
        }
    }

    public static void PlayZoomOut()
    {
        if (SoundSettings.Enabled)
        {
            Play(SoundSettings.ZoomOut);
        }
    }

    /// <summary>Plays a WAV by file name, caching a player per path (fire-and-forget; never throws).</summary>
    public static void Play(string fileName)
    {
        try
        {
            string path = SoundSettings.PathOf(fileName);
            if (path == null)
            {
                return;
            }

            if (!Players.TryGetValue(path, out SoundPlayer player))
            {
                // A null player is cached too, so a missing or unreadable file is not checked
                // again on later calls.
                Players[path] = player = Load(path);
            }

            player?.Play();
        }
        catch
        {
        }
    }

    private static SoundPlayer Load(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            var player = new SoundPlayer(path);
            // Load reads the file now, so later Play calls do not read it again.
            player.Load();
            return player;
        }
        catch
        {
            return null;
        }
    }
}
