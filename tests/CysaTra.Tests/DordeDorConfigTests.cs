/*
 * Tests how DordeDorConfig reads, writes and updates the shared suite file. A module initializer
 * points XDG_CONFIG_HOME at a fresh temp folder before any test runs, and the constructor deletes
 * the suite file so each test starts with no file. The tests cover defaults from a missing,
 * partial, malformed or null file; that Write replaces the whole file and stamps it; and that
 * Update keeps the other fields and leaves a file it cannot parse untouched.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using DordeDor;
using Xunit;

namespace CysaTra.Tests
{
    internal static class TestHome
    {
        // ApplicationData follows XDG_CONFIG_HOME on Linux; DordeDorConfig fixes its suite paths on first use,
        // so the folder is set before any test touches the class.
        [ModuleInitializer]
        internal static void Init()
        {
            // The "N" format gives 32 hex digits with no hyphens, so each test run gets its own
            // folder and never sees files from an earlier run.
            var dir = Path.Combine(Path.GetTempPath(), "cysatra-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        }
    }

    // On Windows, ApplicationData is the user's real folder (XDG_CONFIG_HOME is not followed there), and
    // the tests would replace the suite file that the calendar shares: they are skipped on Windows.
    public sealed class NotOnWindowsFactAttribute : FactAttribute
    {
        public NotOnWindowsFactAttribute()
        {
            // Setting Skip makes xUnit report the test as skipped rather than run it.
            if (OperatingSystem.IsWindows()) Skip = "would overwrite the user's %APPDATA%\\Telvator\\suite.json";
        }
    }

    // One class: the tests share the suite file, so they must not run in parallel.
    public class DordeDorConfigTests
    {
        public DordeDorConfigTests()
        {
            // xUnit builds a new instance for each test, so this runs before every test and each
            // one starts with no suite file.
            if (File.Exists(DordeDorConfig.SuitePath)) File.Delete(DordeDorConfig.SuitePath);
        }

        [NotOnWindowsFact]
        public void ReadGivesDefaultsForMissingPartialAndUnreadableFiles()
        {
            var missing = DordeDorConfig.Read();
            Assert.Equal("", missing.NotesDataPath);
            Assert.False(missing.SyncTheme);
            Assert.Null(missing.PendingNoteOpen);

            Directory.CreateDirectory(DordeDorConfig.SuiteDir);
            File.WriteAllText(DordeDorConfig.SuitePath, "{\"syncTheme\": true}");
            var partial = DordeDorConfig.Read();
            Assert.True(partial.SyncTheme);
            Assert.Equal("", partial.SharedAccentHex);

            File.WriteAllText(DordeDorConfig.SuitePath, "{ not json");
            Assert.Equal("", DordeDorConfig.Read().CalendarDataPath);

            // The JSON literal null parses to no object, yet Read must still return a usable
            // instance.
            File.WriteAllText(DordeDorConfig.SuitePath, "null");
            Assert.NotNull(DordeDorConfig.Read());
        }

        [NotOnWindowsFact]
        public void WriteStampsReplacesTheFileAndRoundTripsTheHints()
        {
            Directory.CreateDirectory(DordeDorConfig.SuiteDir);
            File.WriteAllText(DordeDorConfig.SuitePath, "{\"sharedAccentHex\": \"#FF0000\", \"syncTheme\": true}");
            // One second of slack on each side keeps the time-window check stable against clock
            // and formatting rounding.
            var before = DateTime.UtcNow.AddSeconds(-1);

            var data = new DordeDorConfig.SuiteData
            {
                NotesDataPath = "/n/data.json",
                LastWrittenBy = "someone else",
                PendingNoteOpen = new DordeDorConfig.PendingNoteOpenHint { NoteId = "n1", RequestedAt = "t" },
                PendingEvent = new DordeDorConfig.PendingEventHint { Date = "2026-12-18", SuggestedTitle = "Meet", SourceNoteId = "n1" },
            };
            DordeDorConfig.Write(data, "CysaTra");

            // Write sets the writer's name on the instance passed in, not only in the file.
            Assert.Equal("CysaTra", data.LastWrittenBy);
            var read = DordeDorConfig.Read();
            Assert.Equal("CysaTra", read.LastWrittenBy);
            // RoundtripKind keeps the kind encoded in the string, so a Utc result shows the stamp
            // carries a UTC marker.
            var at = DateTime.Parse(read.LastWrittenAt, null, System.Globalization.DateTimeStyles.RoundtripKind);
            Assert.Equal(DateTimeKind.Utc, at.Kind);
            Assert.True(at >= before && at <= DateTime.UtcNow.AddSeconds(1));
            // The accent and theme values in the old file are gone, so Write replaces the file
            // rather than merging into it.
            Assert.Equal("", read.SharedAccentHex);
            Assert.False(read.SyncTheme);
            Assert.Equal("/n/data.json", read.NotesDataPath);
            Assert.Equal("n1", read.PendingNoteOpen!.NoteId);
            Assert.Equal("2026-12-18", read.PendingEvent!.Date);
            Assert.Equal("Meet", read.PendingEvent.SuggestedTitle);
            // No ".tmp" sibling may be left behind once Write returns.
            Assert.False(File.Exists(DordeDorConfig.SuitePath + ".tmp"));
            using var doc = JsonDocument.Parse(File.ReadAllText(DordeDorConfig.SuitePath));
            // Property names in the file are camelCase, as the raw JSON read here shows.
            Assert.Equal("/n/data.json", doc.RootElement.GetProperty("notesDataPath").GetString());
        }

        [NotOnWindowsFact]
        public void UpdateMutatesAndKeepsTheOtherFields()
        {
            DordeDorConfig.Write(new DordeDorConfig.SuiteData { NotesDataPath = "/a", SharedAccentHex = "#123456" }, "Calendar");

            // Update reads the current file, applies the change, then writes it with the given
            // writer name.
            DordeDorConfig.Update("CysaTra", d => d.SyncTheme = true);

            var read = DordeDorConfig.Read();
            Assert.True(read.SyncTheme);
            Assert.Equal("/a", read.NotesDataPath);
            Assert.Equal("#123456", read.SharedAccentHex);
            Assert.Equal("CysaTra", read.LastWrittenBy);

            // A file that cannot be parsed is not replaced by defaults carrying the change.
            var unreadable = "{\"notesDataPath\": \"/a\", \"sharedAccentHex\": \"#1234";
            File.WriteAllText(DordeDorConfig.SuitePath, unreadable);
            // If this change were applied to defaults, the path and accent would be lost, so the
            // file must stay byte-for-byte the same.
            DordeDorConfig.Update("CysaTra", d => d.PendingNoteOpen = null);
            Assert.Equal(unreadable, File.ReadAllText(DordeDorConfig.SuitePath));
        }
    }
}
