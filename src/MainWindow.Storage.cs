/*
 * Loads, seeds, saves and syncs the note store, and keeps the editor's word count, save status,
 * checklist circles and date chips consistent with the open note. Load tries a bootstrap stub,
 * then the main data file, then an older notes-only file, and finally seeds two welcome notes and
 * persists them at once. Persist writes folders, notes, theme, manual history and layout flags to
 * one indented JSON file, and writes a pointer stub when a custom location is in use. Edits flow
 * through SyncCurrentNoteFromEditor, which captures RTF, refreshes checklist records and restarts
 * the save timer. Checklist and date-chip records share one paragraph-index scheme, counting only
 * Paragraph blocks, so saving and restoring must use the same ordering.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CysaTra.Assets;

namespace CysaTra
{
    public partial class MainWindow : Window
    {
        // ──────────────────────────────────────────────────────────────────
        // Word count
        // ──────────────────────────────────────────────────────────────────
        private void UpdateWordCount()
        {
            // Bails out while the window is still being built and the labels or editor are not yet
            // created.
            if (WordCountLabel == null || NoteContentBox == null) return;
            // A non-empty selection shows selection-only counts and skips the reading-time
            // estimate.
            if (!NoteContentBox.Selection.IsEmpty)
            {
                var sel = new TextRange(NoteContentBox.Selection.Start, NoteContentBox.Selection.End).Text;
                // Words are runs of characters between spaces, tabs or line breaks, with empty
                // pieces dropped, so "hello  world\r\n" gives 2 words.
                int selWC = sel.Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries).Length;
                // Line-break characters are removed before counting, so "hello world\r\n" gives 11
                // characters.
                int selCC = sel.Replace("\r", "").Replace("\n", "").Length;
                WordCountLabel.Text = $"{selWC} word{(selWC == 1 ? "" : "s")} selected  ·  {selCC:N0} char{(selCC == 1 ? "" : "s")}";
                return;
            }
            // The whole note is counted from its RTF turned back into plain text, not from the
            // live selection.
            string plain = PlainText(GetRtf(NoteContentBox));
            int wc = plain.Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries).Length;
            int cc = plain.Replace("\r", "").Replace("\n", "").Length;
            // Reading time assumes 200 words a minute and truncates, so 450 words gives 2 minutes
            // and 199 words gives "< 1 min read".
            int mins = wc / 200;
            string readTime = mins < 1 ? "< 1 min read" : $"{mins} min read";
            WordCountLabel.Text = $"{wc} word{(wc == 1 ? "" : "s")}  ·  {cc:N0} char{(cc == 1 ? "" : "s")}  ·  {readTime}";
        }

        // ──────────────────────────────────────────────────────────────────
        // Save status
        // ──────────────────────────────────────────────────────────────────
        private void MarkUnsaved()
        {
            // Does nothing if the timer has not been created yet.
            if (SaveStatusLabel == null || _saveTimer == null) return;
            SaveStatusLabel.Text = "Unsaved";
            // Stopping before starting restarts the countdown, so a run of quick edits leads to
            // one delayed tick after the last edit instead of one per edit.
            _saveTimer.Stop();
            _saveTimer.Start();
        }
        /// <summary>
        /// Copies the editor into the current note: RTF content, modified time and checklist
        /// records, then marks it unsaved; does nothing if no note is open.
        /// </summary>
        private void SyncCurrentNoteFromEditor()
        {
            if (_currentNote == null || NoteContentBox == null) return;
            _currentNote.Content = GetRtf(NoteContentBox);
            _currentNote.Modified = DateTime.Now;
            // Checklist state lives in paragraph tags that are lost in RTF, so it must be recorded
            // alongside each content capture.
            SyncChecklistRecords();
            _rtfSyncTimer.Stop();   // reset idle timer — nothing more to do
            MarkUnsaved();
        }

        /// <summary>
        /// Sets the status text directly, with no timer involvement; ignored if the label does not
        /// exist yet.
        /// </summary>
        private void SaveStatus(string s)
        {
            if (SaveStatusLabel != null) SaveStatusLabel.Text = s;
        }

        // ──────────────────────────────────────────────────────────────────
        // Prompt dialog
        // ──────────────────────────────────────────────────────────────────
        private string? PromptString(string title, string label, string defaultValue)
        {
            // Shows a modal prompt owned by this window and returns whatever the dialog put in
            // Result after it closes.
            var dlg = new PromptDialog(title, label, defaultValue, this);
            dlg.ShowDialog();
            return dlg.Result;
        }

        // ──────────────────────────────────────────────────────────────────
        // Persistence — single data.json at the user's chosen path.
        // Setting a custom path writes a tiny bootstrap stub at the default
        // location so the app always knows where to look on next launch.
        // ──────────────────────────────────────────────────────────────────
        private void Load()
        {
            // 1. Check bootstrap stub to see if user has configured a custom path
            string stubPath = Path.Combine(DefaultStorageDir, "data.json");
            // Any read or parse error in the stub is ignored and loading falls back to the current
            // storage path; a default file holding full data parses with no custom path and
            // changes nothing.
            try
            {
                if (File.Exists(stubPath))
                {
                    var stub = JsonSerializer.Deserialize<AppData>(File.ReadAllText(stubPath));
                    // Only a non-blank custom path replaces the current one.
                    if (!string.IsNullOrWhiteSpace(stub?.CustomStoragePath))
                        _customStoragePath = stub.CustomStoragePath;
                }
            }
            catch { }

            // 2. Load from StoragePath
            try
            {
                // An exception here is reported below and loading moves on to the migration step.
                if (File.Exists(StoragePath))
                {
                    var data = JsonSerializer.Deserialize<AppData>(File.ReadAllText(StoragePath));
                    // A data file with no notes still holds folders and settings, so it is loaded,
                    // with one blank note for the start to select.
                    if (data != null)
                    {
                        _folders.AddRange(data.Folders);
                        _notes.AddRange(data.Notes);
                        if (_notes.Count == 0) _notes.Add(new Note());
                        _customColors.AddRange(data.CustomColors);
                        // A missing theme name falls back to "accent".
                        _currentTheme = data.Theme ?? "accent";
                        // The accent is stored as six hex digits without '#', so the prefix is
                        // added back before parsing; an unparsable value leaves the current custom
                        // color unchanged.
                        if (!string.IsNullOrWhiteSpace(data.CustomAccentHex))
                            try { _customThemeColor = (Color)ColorConverter.ConvertFromString("#" + data.CustomAccentHex); } catch { }
                        ApplyTheme(_currentTheme);
                        // Merges into the existing history dictionary, replacing entries whose key
                        // is already present.
                        foreach (var kv in data.History) _noteHistory[kv.Key] = kv.Value;
                        _buttonsOnRight = data.ButtonsOnRight;
                        _windowsStyleButtons = data.WindowsStyleButtons;
                        // A custom path stored inside the data file overrides one read from the
                        // stub, so the setting survives if the stub is lost.
                        if (!string.IsNullOrWhiteSpace(data.CustomStoragePath))
                            _customStoragePath = data.CustomStoragePath;
                        // Returns after a successful load so migration and seeding never run on
                        // top of loaded data.
                        RefreshSidebar("");
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // The file exists but cannot be read: a copy is kept beside it before seeding and
                // later saves write over it, and the user is told where.
                string kept = $"A copy was kept as {StoragePath}.bak";
                try { File.Copy(StoragePath, StoragePath + ".bak", overwrite: true); } catch { kept = "No copy of it could be made."; }
                MessageBox.Show($"Could not read the notes file:\n{ex.Message}\n\n{kept}",
                    "CysaTra", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // 3. Migration from old per-file JSON store
            string oldFile = Path.Combine(DefaultStorageDir, "notes.json");
            try
            {
                if (File.Exists(oldFile))
                {
                    // The older store is a bare list of notes, so migration brings in notes only,
                    // with no folders, theme or history.
                    var loaded = JsonSerializer.Deserialize<List<Note>>(File.ReadAllText(oldFile));
                    // An empty or null list is treated like a missing file and leads to seeding.
                    if (loaded?.Count > 0)
                    {
                        _notes.AddRange(loaded);
                        RefreshSidebar("");
                        return;
                    }
                }
            }
            catch { }

            // 4. Nothing found — seed defaults and save immediately so the file exists
            SeedDefaultNotes();
            RefreshSidebar("");
            // Migrated notes are not persisted here; only the freshly seeded state is written at
            // once.
            Persist();  // write data.json right away so it appears on disk
        }

        /// <summary>
        /// Creates one expanded folder and two notes inside it, linked through the folder's
        /// generated id.
        /// </summary>
        private void SeedDefaultNotes()
        {
            var welcome = new Folder { Id = Guid.NewGuid().ToString(), Name = "Getting Started With CysaTra", Expanded = true };
            _folders.Add(welcome);
            _notes.Add(new Note
            {
                Title = "Thank you for using CysaTra 🌷",
                Content = BuildWelcomeContent(),
                FolderId = welcome.Id,
                Modified = DateTime.Now,
                FlowerEmoji = "🌷",
                ShowFlowerEmoji = true
            });
            // Dated one second earlier than the first note, so the two seeded notes never share
            // the same modified time.
            _notes.Add(new Note
            {
                Title = "CysaTra Features 🌸",
                Content = BuildFeaturesContent(),
                FolderId = welcome.Id,
                Modified = DateTime.Now.AddSeconds(-1),
                FlowerEmoji = "🌸",
                ShowFlowerEmoji = true
            });
        }

        // ── Shared FlowDocument defaults ─────────────────────────────────
        private static string SerializeFlowDoc(FlowDocument doc)
        {
            // Hosts the document in a throwaway rich text box so the shared GetRtf routine can
            // serialize it; the document must not already belong to another editor.
            var rtb = new System.Windows.Controls.RichTextBox { Document = doc };
            return GetRtf(rtb);
        }

        /// <summary>
        /// Space before and after become the top and bottom margins; left and right margins are
        /// always zero.
        /// </summary>
        private static Paragraph MakePara(double spaceBefore = 0, double spaceAfter = 14,
                                          TextAlignment align = TextAlignment.Left)
        {
            return new Paragraph
            {
                Margin = new Thickness(0, spaceBefore, 0, spaceAfter),
                TextAlignment = align
            };
        }

        /// <summary>
        /// Builds the first-run letter as a flow document and returns it as RTF ready to store as
        /// note content.
        /// </summary>
        private static string BuildWelcomeContent()
        {
            var bodyFont = new FontFamily("Segoe UI Variable Text, Segoe UI");
            var doc = new FlowDocument { FontFamily = bodyFont, FontSize = 13 };

            doc.Blocks.Add(new Paragraph(new Run("Thank you for using CysaTra 🌷") { FontSize = 22, FontWeight = FontWeights.SemiBold })
            { Margin = new Thickness(0, 0, 0, 18) });

            doc.Blocks.Add(new Paragraph(new Run("   Hello, I am the sole creator of CysaTra, and with the last name Marlow, I have always loved the beauty flowers bring into the world. They are reminders of ephemerality, love, and resilience. Even after the heaviest rainstorms, they still find a way to bloom again. That beauty and persistence is something I try to carry into every space I create."))
            { Margin = new Thickness(0, 0, 0, 14) });

            doc.Blocks.Add(new Paragraph(new Run("That idea has stayed with me for years. It shaped the way I see life, relationships, and eventually the way I think software should feel."))
            { Margin = new Thickness(0, 0, 0, 14) });

            doc.Blocks.Add(new Paragraph(new Run("   As a college student, I spend a lot of time on my computer writing notes, building projects, and organizing my thoughts. For a long time, I used whatever applications were available, but over time I became exhausted with how lifeless most software felt. So many app suites ignored beautiful design, fluid motion, and the importance of aesthetics entirely. Sharp corners, rigid layouts, and interfaces that felt disconnected from the personality of the computer they were running on."))
            { Margin = new Thickness(0, 0, 0, 14) });

            doc.Blocks.Add(new Paragraph(new Run("   I wanted something different. Something simple, yet distinct. Something that valued beauty just as much as functionality. I wanted software with fluid motion, rounded shapes, modern design language, and an experience that felt alive. I believe aesthetics are not separate from usability; they are part of what makes software meaningful to use. The vision I had for what apps could be felt very different from what already existed."))
            { Margin = new Thickness(0, 0, 0, 14) });

            doc.Blocks.Add(new Paragraph(new Run("So I built CysaTra."))
            { Margin = new Thickness(0, 0, 0, 14) });

            doc.Blocks.Add(new Paragraph(new Run("   CysaTra was created to bring the beauty of flowers to your computer. Every animation, every color, and every curve was intentionally designed to feel clean, warm, and alive. CysaTra is only the beginning of a much larger vision called DordeDor. I hope to create more apps in the future that continue this same design language. A calendar, a library app, and many more ideas are already part of the vision I want to bring to life."))
            { Margin = new Thickness(0, 0, 0, 14) });

            doc.Blocks.Add(new Paragraph(new Run("   None of the apps in DordeDor are planned to cost anything. Ever. My goal is to bring beauty to every computer, not lock it behind subscriptions or paywalls. Every student, every parent, every worker, and every wonderfully unique person who wants to use my apps should be able to. I want DordeDor to feel welcoming, expressive, and genuinely beautiful for everyone."))
            { Margin = new Thickness(0, 0, 0, 14) });

            // A paragraph holding a single space serves as a spaced separator before the centered
            // quote.
            doc.Blocks.Add(new Paragraph(new Run(" "))
            { Margin = new Thickness(0, 10, 0, 10) });

            // The quote is centered and italic; the attribution below it is smaller, grey and
            // centered.
            doc.Blocks.Add(new Paragraph(new Run("“A flower does not think of competing with the flower next to it. It just blooms.”")
            { FontStyle = FontStyles.Italic, FontSize = 13 })
            { Margin = new Thickness(0, 4, 0, 4), TextAlignment = TextAlignment.Center });

            doc.Blocks.Add(new Paragraph(new Run("— Koshin Ogui")
            { FontStyle = FontStyles.Italic, FontSize = 12,
              Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(136, 136, 136)) })
            { Margin = new Thickness(0, 0, 0, 18), TextAlignment = TextAlignment.Center });

            doc.Blocks.Add(new Paragraph(new Run("Thank you again."))
            { Margin = new Thickness(0, 0, 0, 4) });
            doc.Blocks.Add(new Paragraph(new Run("- Marlow 💐"))
            { Margin = new Thickness(0, 0, 0, 0) });

            return SerializeFlowDoc(doc);
        }


        /// <summary>
        /// Builds the feature list as RTF, with each entry a bold name followed by its description
        /// in one paragraph.
        /// </summary>
        private static string BuildFeaturesContent()
        {
            var bodyFont = new FontFamily("Segoe UI Variable Text, Segoe UI");
            var doc = new FlowDocument { FontFamily = bodyFont, FontSize = 15 };

            // Local helper that appends to the document captured from the enclosing method; two
            // spaces separate the bold name from the description.
            void AddFeature(string name, string desc)
            {
                doc.Blocks.Add(new Paragraph(
                    new Run(name + "  ") { FontWeight = FontWeights.SemiBold })
                { Margin = new Thickness(0, 0, 0, 14), Inlines = { new Run(desc) } });
            }

            doc.Blocks.Add(new Paragraph(new Run("CysaTra Features 🌸") { FontSize = 22, FontWeight = FontWeights.SemiBold })
            { Margin = new Thickness(0, 0, 0, 18) });

            AddFeature("Folders", "Organize your notes into folders. Right-click or use the + button in the sidebar to create, rename, or delete folders.");
            AddFeature("Rich Text Editing", "Bold, italic, underline, text color, highlight, font size, and font family are all available in the formatting toolbar above the editor.");
            AddFeature("Images and Attachments", "Drag and drop images directly into a note, or attach files from the toolbar. Images can be rounded, shadowed, and repositioned inline.");
            AddFeature("Themes", "Choose from Accent (follows your Windows accent color), Monochrome, or a fully custom color. Open Settings and go to Themes to switch.");
            AddFeature("Find and Replace", "Press Ctrl+F to search within a note, or Ctrl+H to open find and replace.");
            AddFeature("Version History", "CysaTra quietly saves snapshots of your notes every 30 seconds. Click the history icon in the toolbar to browse and restore any previous version.");
            AddFeature("Flower Emoji", "Each note card shows a small flower emoji you can customize. Click it to change it to any flower in the collection.");
            AddFeature("Storage", "All your notes live in a single data.json file, not as individual files. Go to Settings and then Storage to change where that file lives, export notes to PDF, or manage your data.");

            return SerializeFlowDoc(doc);
        }

        /// <summary>
        /// Writes the whole in-memory state in one call; any error, including directory creation
        /// or write failure, makes it return false, so callers do not report a save that failed.
        /// </summary>
        private bool Persist()
        {
            try
            {
                // Creates the target folder first so a new custom location can be written on its
                // first save.
                Directory.CreateDirectory(Path.GetDirectoryName(StoragePath)!);
                // The accent is written as six uppercase hex digits without '#', for example R
                // 255, G 128, B 0 gives "FF8000", matching the '#' that Load prepends.
                File.WriteAllText(StoragePath, JsonSerializer.Serialize(new AppData
                {
                    Folders = _folders,
                    Notes = _notes,
                    CustomColors = _customColors,
                    Theme = _currentTheme,
                    CustomAccentHex = $"{_customThemeColor.R:X2}{_customThemeColor.G:X2}{_customThemeColor.B:X2}",
                    History = _noteHistory
                        .Where(kv => kv.Value.Any(s => s.IsManual))
                        .ToDictionary(kv => kv.Key,
                                      kv => kv.Value.Where(s => s.IsManual).ToList()),
                    ButtonsOnRight = _buttonsOnRight,
                    WindowsStyleButtons = _windowsStyleButtons,
                    CustomStoragePath = _customStoragePath  // kept in data.json so it survives loss of the stub
                }, new JsonSerializerOptions { WriteIndented = true }));

                // Always keep the stub up to date so next launch knows where to look
                if (!string.IsNullOrWhiteSpace(_customStoragePath))
                {
                    // Write stub at default location pointing to the custom file
                    // The stub uses the same file name as the main data file, so its full path is
                    // compared against the storage path before writing.
                    var stubPath    = Path.Combine(DefaultStorageDir, "data.json");
                    // Only write the stub if the current path IS the custom path
                    // (avoids overwriting the full data with a tiny stub)
                    if (!string.Equals(Path.GetFullPath(stubPath), Path.GetFullPath(StoragePath),
                        StringComparison.OrdinalIgnoreCase))
                    {
                        // Reached only when a custom path is set and the storage file resolves to
                        // a different full path than the default file, compared
                        // case-insensitively.
                        Directory.CreateDirectory(DefaultStorageDir);
                        // The stub is an otherwise empty data object carrying just the custom
                        // path, which Load's first step reads.
                        File.WriteAllText(stubPath, JsonSerializer.Serialize(new AppData
                        {
                            CustomStoragePath = _customStoragePath
                        }, new JsonSerializerOptions { WriteIndented = true }));
                    }
                }
                return true;
            }
            catch { return false; }
        }

        // ── Suite sync protocol ———————————————————————————————————————————————

        private void OnSuiteConfigChanged(DordeDor.DordeDorConfig.SuiteData data)
        {
            // Sync shared accent
            if (data.SyncTheme && !string.IsNullOrWhiteSpace(data.SharedAccentHex)
                && _currentTheme != "custom")
            {
                // The shared accent is applied only when theme syncing is on, a hex value is
                // present and the user has not chosen the custom theme; an unparsable hex is
                // ignored.
                try
                {
                    _customThemeColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#" + data.SharedAccentHex);
                    // Switches to the custom theme using the shared color.
                    ApplyTheme("custom");
                }
                catch { }
            }

            // Check for pending note open
            CheckPendingNoteOpen();
        }

        /// <summary>
        /// Acts on a companion app's request to open a note; it runs on every suite config change,
        /// whether or not theme syncing applied.
        /// </summary>
        private void CheckPendingNoteOpen()
        {
            try
            {
                var data = DordeDor.DordeDorConfig.Read();
                var hint = data.PendingNoteOpen;
                if (hint == null) return;
                // A missing or unparsable request time drops the request. The time is read as UTC
                // (the suite writes UtcNow in "o" form), so it compares with UtcNow below.
                if (!DateTime.TryParse(hint.RequestedAt, null,
                        System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                        out DateTime reqAt)) return;
                // Requests older than 60 seconds are ignored and left in place; for example, one
                // made 45 seconds ago is handled and one made 90 seconds ago is not.
                if ((DateTime.UtcNow - reqAt).TotalSeconds > 60) return;

                // Clear the hint immediately
                DordeDor.DordeDorConfig.Update("notes", d => d.PendingNoteOpen = null);

                // Find and select the note
                var note = _notes.FirstOrDefault(n => n.Id == hint.NoteId);
                // The hint is already cleared at this point, so a request for a note id that is
                // not found is consumed and not retried.
                if (note != null)
                {
                    SelectNote(note);
                    // Bring window to front
                    this.Activate();
                }
            }
            catch { }
        }

        /// <summary>
        /// Converts date text in the open note into chip visuals, or re-indexes existing chips if
        /// any are present; silent suppresses the confirmation toast.
        /// </summary>
        private void InsertDateChipsInDocument(bool silent = false)
        {
            if (_currentNote == null) return;
            // Only Paragraph blocks are indexed, the same scheme the chip records use.
            var paras = NoteContentBox.Document.Blocks.OfType<Paragraph>().ToList();

            // If already converted don't double-convert
            if (paras.Any(p => p.Inlines.OfType<InlineUIContainer>()
                .Any(iuc => iuc.Child is Border b && b.Tag is string t && t.StartsWith("datechip:"))))
            {
                // One existing chip anywhere makes the whole document count as converted, so no
                // further text is turned into chips.
                SyncDateChipRecords(paras);
                return;
            }

            // Clear old records and always re-scan document — _currentNote.DateChips
            // may already be populated from Load() and would skip the scan incorrectly.
            _currentNote.DateChips.Clear();

            // Set by the per-paragraph pass whenever it converts anything, and decides whether
            // content is recaptured.
            bool anyConverted = false;
            for (int pi = 0; pi < paras.Count; pi++)
                ProcessParagraphForDateChips(paras[pi], pi, ref anyConverted);

            // Content is recaptured only when something changed, with text-change handling
            // suppressed during the capture.
            if (anyConverted)
            {
                _ignoreTextChange = true;
                _currentNote.Content = GetRtf(NoteContentBox);
                _ignoreTextChange = false;
                if (!silent) ShowQuickToast("Date chips inserted", 650);
            }
        }

        /// <summary>
        /// Syncs _currentNote.ChecklistItems from the current document so
        /// the circle checkboxes persist across restarts even though
        /// Paragraph.Tag is not serialized.
        /// </summary>
        private void SyncChecklistRecords()
        {
            // Indices count Paragraph blocks only, skipping lists, tables and other blocks, which
            // RestoreChecklistCircles relies on when it indexes the same way.
            if (_currentNote == null) return;
            var paras = NoteContentBox.Document.Blocks.OfType<Paragraph>().ToList();
            var entries = new List<ChecklistEntry>();
            for (int pi = 0; pi < paras.Count; pi++)
            {
                if (paras[pi].Tag is BlockTag tag && tag.Type == BlockType.Checklist)
                    entries.Add(new ChecklistEntry { ParaIndex = pi, Checked = tag.Checked });
            }
            // Replaces the whole list, so paragraphs no longer tagged as checklist lose their
            // records.
            _currentNote.ChecklistItems = entries;
        }

        /// <summary>
        /// After opening a note, re-insert check-circle visuals for any paragraph
        /// recorded in note.ChecklistItems but missing its InlineUIContainer in the doc.
        /// Inserts BEFORE existing inlines (text inlines or empty placeholder run).
        /// </summary>
        private void RestoreChecklistCircles(Note note)
        {
            // Notes without checklist records leave the document and the text-change flag
            // untouched.
            if (note.ChecklistItems.Count == 0) return;
            _ignoreTextChange = true;
            // The finally block clears the text-change flag even if inserting a circle throws.
            try
            {
                var paras = NoteContentBox.Document.Blocks.OfType<Paragraph>().ToList();
                foreach (var entry in note.ChecklistItems)
                {
                    // Records whose index no longer fits the document, for example after
                    // paragraphs were deleted, are skipped.
                    if (entry.ParaIndex < 0 || entry.ParaIndex >= paras.Count) continue;
                    var para = paras[entry.ParaIndex];
                    // Only the first inline is checked, so a circle elsewhere in the paragraph
                    // does not count and a new one is still added at the start.
                    bool hasCircle = para.Inlines.FirstInline is InlineUIContainer iuc
                        && iuc.Child is Border b
                        && b.Tag is string t && t.StartsWith("checklist:");
                    if (!hasCircle)
                    {
                        var container = new InlineUIContainer(MakeCheckCircle(entry.Checked))
                        { BaselineAlignment = BaselineAlignment.Center };
                        // An empty paragraph has no first inline, so the circle is appended
                        // instead of inserted before one.
                        if (para.Inlines.FirstInline != null)
                            para.Inlines.InsertBefore(para.Inlines.FirstInline, container);
                        else
                            para.Inlines.Add(container);
                        // Restores the paragraph tag lost in RTF so later checklist syncs see this
                        // paragraph again.
                        para.Tag = new BlockTag(BlockType.Checklist, entry.Checked);
                        SetCheckCircle(para, entry.Checked);
                    }
                }
            }
            finally { _ignoreTextChange = false; }
        }

        /// <summary>
        /// When the document already holds date chips, rebuilds _currentNote.DateChips
        /// by scanning the loaded document for datechip: InlineUIContainers.
        /// Extracts the ISO date from the Tag string and the label from the TextBlock.
        /// </summary>
        private void SyncDateChipRecords(List<Paragraph> paras)
        {
            // Rebuilds the chip list from scratch on each call, so chips removed from the document
            // drop out of the records.
            if (_currentNote == null) return;
            _currentNote.DateChips.Clear();
            for (int pi = 0; pi < paras.Count; pi++)
            {
                foreach (var iuc in paras[pi].Inlines.OfType<InlineUIContainer>())
                {
                    if (iuc.Child is not Border b) continue;
                    var tag = b.Tag as string;
                    // Containers that do not hold a bordered visual tagged with the chip prefix,
                    // such as checklist circles, are skipped.
                    if (tag == null || !tag.StartsWith("datechip:")) continue;
                    // The tag is the prefix followed by the ISO date, so removing the
                    // nine-character prefix leaves just the date string.
                    string iso   = tag.Substring("datechip:".Length);
                    // Label is the main TextBlock inside the chip StackPanel
                    string label = (b.Child is StackPanel sp
                        && sp.Children.OfType<TextBlock>().FirstOrDefault() is { } tb)
                        ? tb.Text : "";
                    // Every chip is recorded with run index 0, and several chips in one paragraph
                    // produce several entries with the same paragraph index.
                    _currentNote.DateChips.Add(new DateChipEntry
                    {
                        ParaIndex = pi,
                        RunIndex  = 0,
                        IsoDate   = iso,
                        Label     = label
                    });
                }
            }
            // Write a clean rich RTF back so next load is deterministic
            if (_currentNote.DateChips.Count > 0)
            {
                // Recaptures content only when at least one chip was found, with text-change
                // handling suppressed during the capture.
                _ignoreTextChange    = true;
                _currentNote.Content = GetRtf(NoteContentBox);
                _ignoreTextChange    = false;
            }
        }
    }
}
