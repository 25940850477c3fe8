/*
 * Keeps one JSON settings file shared by two apps and turns changes to it into callbacks. Read and
 * Write load and save the whole SuiteData object, and Update chains them as read, mutate, save.
 * Every save stamps the writer's name and the UTC time. CreateWatcher watches the same file and,
 * after a short delay, rereads it and passes the result to a callback. It skips saves stamped with
 * the watching app's own name, so the name passed to Write must match the name given to
 * CreateWatcher.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DordeDor
{
    // ---------------------------------------------------------------------------
    // Shared config file — lives in %APPDATA%\Telvator\suite.json
    // Both CysaTra and TelvatorCalendar read/write this file.
    // ---------------------------------------------------------------------------
    public static class DordeDorConfig
    {
        /// <summary>
        /// Resolved once at type initialisation. Both the saved file and the temporary file Write
        /// uses live in this directory.
        /// </summary>
        public static readonly string SuiteDir =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                         "Telvator");

        public static readonly string SuitePath = Path.Combine(SuiteDir, "suite.json");

        // ── Default data-file locations (independent per-app) ────────────────
        public static string DefaultNotesDataPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                         "CysaTra", "data.json");

        /// <summary>
        /// Both default data paths are expression-bodied, so they are rebuilt on every access,
        /// unlike the cached suite paths above.
        /// </summary>
        public static string DefaultCalendarDataPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                         "TelvatorCalendar", "data.json");

        // ── Schema ────────────────────────────────────────────────────────────
        public class SuiteData
        {
            // Path to Notes data.
            [JsonPropertyName("notesDataPath")]    public string NotesDataPath    { get; set; } = "";

            // Path to Calendar data.
            [JsonPropertyName("calendarDataPath")] public string CalendarDataPath { get; set; } = "";

            // Theme / accent colour chosen in the suite.
            [JsonPropertyName("sharedAccentHex")]  public string SharedAccentHex  { get; set; } = "";

            // When true, both apps use the same accent colour.
            [JsonPropertyName("syncTheme")]        public bool   SyncTheme        { get; set; } = false;

            // Last app to write — prevents echo loops on the FileSystemWatcher.
            [JsonPropertyName("lastWrittenBy")]    public string LastWrittenBy    { get; set; } = "";
            /// <summary>
            /// Write sets both fields on every save, the time in round-trip ("o") UTC format, and
            /// overwrites whatever the caller put in them.
            /// </summary>
            [JsonPropertyName("lastWrittenAt")]    public string LastWrittenAt    { get; set; } = "";

            // Transient event-creation hint (Notes → Calendar).
            [JsonPropertyName("pendingEvent")]
            public PendingEventHint? PendingEvent { get; set; }

            // Transient note-navigation hint (Calendar → Notes).
            [JsonPropertyName("pendingNoteOpen")]
            public PendingNoteOpenHint? PendingNoteOpen { get; set; }
        }

        /// <summary>
        /// The hint properties on SuiteData are nullable, so after Read a file with no pending
        /// request leaves them null.
        /// </summary>
        public class PendingEventHint
        {
            /// <summary>ISO date string (yyyy-MM-dd) of the day to pre-select in Calendar.</summary>
            [JsonPropertyName("date")]        public string Date     { get; set; } = "";
            [JsonPropertyName("suggestedTitle")] public string SuggestedTitle { get; set; } = "";
            [JsonPropertyName("sourceNoteId")]   public string SourceNoteId   { get; set; } = "";
            [JsonPropertyName("requestedAt")]    public string RequestedAt    { get; set; } = "";
        }

        public class PendingNoteOpenHint
        {
            [JsonPropertyName("noteId")]      public string NoteId      { get; set; } = "";
            [JsonPropertyName("requestedAt")] public string RequestedAt { get; set; } = "";
        }

        // ── Read / write ──────────────────────────────────────────────────────
        public static SuiteData Read() => Read(out _);

        // failed is set when the file exists but reading or parsing it throws, so that Update can
        // tell Read's defaults from the file's contents.
        private static SuiteData Read(out bool failed)
        {
            failed = false;
            try
            {
                if (File.Exists(SuitePath))
                {
                    var json = File.ReadAllText(SuitePath);
                    // A missing property keeps its initializer value, so a partial file yields
                    // empty strings and false. A JSON literal null deserializes to null and is
                    // replaced by a default object.
                    return JsonSerializer.Deserialize<SuiteData>(json) ?? new SuiteData();
                }
            }
            catch { failed = true; }
            // Reached when the file is absent or when reading or parsing throws. Callers of Read()
            // therefore always get a non-null object and cannot tell a missing file from an
            // unreadable one.
            return new SuiteData();
        }

        public static void Write(SuiteData data, string writtenBy)
        {
            // Any failure, from creating the directory to the final move, is swallowed: the save
            // does not happen and the caller gets no signal.
            try
            {
                // Stamps the caller's own object, so these fields change on the instance passed in
                // as well as in the saved JSON.
                data.LastWrittenBy = writtenBy;
                data.LastWrittenAt = DateTime.UtcNow.ToString("o");
                Directory.CreateDirectory(SuiteDir);
                // Writes the full document to a temporary file and then moves it over the real
                // one. The real file is replaced by a single move instead of being truncated and
                // rewritten in place.
                var tmp = SuitePath + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
                File.Move(tmp, SuitePath, overwrite: true);
            }
            catch { }
        }

        /// <summary>Read-modify-write helper: reads current state, applies mutation, saves.</summary>
        public static void Update(string writtenBy, Action<SuiteData> update)
        {
            // What Read returns, a default object for a missing file, is mutated and written back
            // in full. For example, Update("x", d => d.SyncTheme = true) rewrites every other
            // field with the value just read. A file that exists but cannot be read or parsed (the
            // other app holding it, say) is left as it is and the change is dropped, as a failed
            // Write drops it, rather than overwritten with defaults.
            var data = Read(out bool failed);
            if (failed) return;
            update(data);
            Write(data, writtenBy);
        }

        // ── FileSystemWatcher for cross-app notifications ─────────────────────
        public static FileSystemWatcher CreateWatcher(string thisApp, Action<SuiteData> onChange)
        {
            // Creates the directory first, because FileSystemWatcher throws when its path does not
            // exist.
            Directory.CreateDirectory(SuiteDir);
            // Watches only this exact file name and reacts to size and last-write changes, and to
            // file-name changes, because Write replaces the file by moving a temporary file over it.
            var watcher = new FileSystemWatcher(SuiteDir, "suite.json")
            {
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.FileName,
                EnableRaisingEvents = true,
            };

            // Captured by Handler and shared by every timer it starts, so it is this watcher's
            // single record of the last accepted change.
            DateTime lastFired = DateTime.MinValue;

            // Each event starts its own one-shot 120 ms timer. When a timer elapses, it goes on
            // only if no other timer has gone on within the last 200 ms. For example, events at 0
            // and 5 ms elapse at 120 and 125 ms: the first rereads the file, and the second sees a
            // 5 ms gap and returns.
            void Handler(object s, FileSystemEventArgs e)
            {
                // Debounce — FileSystemWatcher often fires twice per save.
                var timer = new System.Timers.Timer(120) { AutoReset = false };
                timer.Elapsed += (_, _) =>
                {
                    timer.Dispose();
                    if ((DateTime.UtcNow - lastFired).TotalMilliseconds < 200) return;
                    lastFired = DateTime.UtcNow;

                    var data = Read();
                    // Skips saves stamped with this app's own name, compared case-insensitively,
                    // so an app is not notified of its own writes.
                    if (string.Equals(data.LastWrittenBy, thisApp, StringComparison.OrdinalIgnoreCase)) return;

                    // Timer callbacks run off the UI thread, so the callback is marshalled to the
                    // WPF dispatcher when one exists. Without a current Application it runs on the
                    // timer thread.
                    var dispatcher = System.Windows.Application.Current?.Dispatcher;
                    if (dispatcher != null && !dispatcher.CheckAccess())
                        dispatcher.Invoke(() => onChange(data));
                    else
                        onChange(data);
                };
                timer.Start();
            }

            // Created, Changed and Renamed (the move in Write) share one handler. The returned
            // watcher belongs to the caller and keeps raising events while EnableRaisingEvents is true.
            watcher.Changed += Handler;
            watcher.Created += Handler;
            watcher.Renamed += Handler;
            return watcher;
        }
    }
}
