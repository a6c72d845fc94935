using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxdeLor.Services
{
    /// <summary>
    /// A single Quick Start lesson: a title, a short summary, the name of its video without
    /// the extension, and the timed steps shown while the video plays.
    /// </summary>
    public sealed class QuickStartLesson
    {
        /// <summary>The length of every lesson, in seconds.</summary>
        public const double Length = 24;

        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public string Summary { get; set; } = "";
        public string Video { get; set; } = "";
        public List<Step> Steps { get; set; } = new List<Step>();

        public sealed class Step
        {
            public double Start { get; set; }
            public int Page { get; set; }
            public string Caption { get; set; } = "";
            public string Detail { get; set; } = "";
        }

        /// <summary>The folder the installed application ships the films and their index in.</summary>
        public static string Folder => Path.Combine(AppContext.BaseDirectory, "Help");

        /// <summary>The film on disk, with its path, or null where this installation ships none.</summary>
        public string? VideoPath
        {
            get
            {
                // Video holds the name without an extension, so ".mp4" is appended inside the Help
                // folder.
                string path = Path.Combine(Folder, Video + ".mp4");
                return File.Exists(path) ? path : null;
            }
        }

        /// <summary>The step in force at a playback position, or null for a lesson without steps.</summary>
        public Step? StepAt(double seconds) =>
            Steps.LastOrDefault(step => step.Start <= seconds) ?? Steps.FirstOrDefault();

        /// <summary>Reads a lesson index; malformed JSON yields an empty index.</summary>
        public static List<QuickStartLesson> Parse(string json)
        {
            try
            {
                // Property names match regardless of case. A JSON literal null gives an empty list
                // instead of null.
                return JsonSerializer.Deserialize<List<QuickStartLesson>>(json,
                           new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                       ?? new List<QuickStartLesson>();
            }
            catch (JsonException)
            {
                return new List<QuickStartLesson>();
            }
        }

        public static List<QuickStartLesson> Load()
        {
            try
            {
                string path = Path.Combine(Folder, "quick-start-lessons.json");
                return File.Exists(path) ? Parse(File.ReadAllText(path)) : new List<QuickStartLesson>();
            }
            // An index that cannot be read is the same as no index.
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return new List<QuickStartLesson>();
            }
        }

        /// <summary>The preference key for showing the lessons at start-up.</summary>
        public const string ShowAtStartupKey = "quickStart.showAtStartup";

        public static bool ShowAtStartup
        {
            // When no preference has been saved, the lessons are shown at start-up.
            get => UiPreferences.GetBool(ShowAtStartupKey, true);
            set => UiPreferences.SetBool(ShowAtStartupKey, value);
        }
    }
}
