/*
 * Turns the editor's paragraphs into typed blocks (headings, bullet, numbered and check lists,
 * quote and code) and recolours the window's resources into a grey palette. Every block change
 * ends in ApplyBlockToParagraph. It reads the paragraph's plain text through ExtractBlockText,
 * clears the inlines, sets every layout property and a BlockTag, then rebuilds the content with
 * any marker. Slash commands, the markdown shortcuts on Space and Enter, and the Enter and
 * Backspace handlers each pick a target type and call it, directly or through SetBlockType. The
 * BlockTag stored in Paragraph.Tag is the shared state they all read to learn a paragraph's
 * current type. _ignoreTextChange is raised while content is being rebuilt.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace CysaTra
{
    public partial class MainWindow : Window
    {
        // ── Monochrome theme ──────────────────────────────────────────────────────
        // Uses a near-black accent and also updates the accent colour keys
        // so tinted backgrounds in code-behind pick up the new palette.

        private void ApplyMonochromeTheme()
        {
            // These three colours are reused below for several keys, so changing one moves the
            // accent brushes, the selected note card background and the tint keys together.
            var black      = Color.FromRgb(0x1C, 0x1C, 0x1C);
            var gray       = Color.FromRgb(0x6E, 0x6E, 0x6E);
            var darker     = Color.FromRgb(0x00, 0x00, 0x00);

            // Core accent
            MutateBrush("AccentBrush",       black);
            MutateBrush("AccentLightBrush",  gray);
            MutateBrush("AccentDarkBrush",   darker);

            // Backgrounds
            MutateBrush("WindowBackground",  Color.FromRgb(0xF5, 0xF5, 0xF5));
            MutateBrush("TitleBarBackground",Color.FromRgb(0xEE, 0xEE, 0xEE));
            MutateBrush("SidebarBackground", Color.FromRgb(0xE5, 0xE5, 0xE5));
            MutateBrush("EditorBackground",  Color.FromRgb(0xFF, 0xFF, 0xFF));
            MutateBrush("SearchBackground",  Color.FromRgb(0xD8, 0xD8, 0xD8));
            MutateBrush("DividerColor",      Color.FromRgb(0xCC, 0xCC, 0xCC));

            // Folder pill button
            MutateBrush("PillBackground",  Color.FromRgb(0xDA, 0xDA, 0xDA));
            MutateBrush("PillHoverBackground", Color.FromRgb(0xCA, 0xCA, 0xCA));

            // Icon buttons
            MutateBrush("PillButtonHover", Color.FromRgb(0xC0, 0xC0, 0xC0));

            // Note cards
            MutateBrush("NoteCardBackground",         Color.FromRgb(0xFF, 0xFF, 0xFF));
            MutateBrush("NoteCardSelectedBackground", black);
            MutateBrush("NoteCardHover",              Color.FromRgb(0xF0, 0xF0, 0xF0));

            // Typography
            MutateBrush("PrimaryText",   Color.FromRgb(0x1C, 0x1C, 0x1C));
            MutateBrush("SubtleText",    Color.FromRgb(0x8E, 0x8E, 0x8E));
            MutateBrush("TitleTextColor",Color.FromRgb(0x1C, 0x1C, 0x1C));

            // Update the named tint keys so tinted backgrounds pick up the new palette
            Resources["AccentColorKey"]      = black;
            Resources["AccentColorLightKey"] = gray;
            Resources["AccentColorDarkKey"]  = darker;
        }


        // ── Editor slash commands ─────────────────────────────────────────────

        private List<SlashCommand> AllSlashCommands()
        {
            // Built-in font presets — shown when no recent fonts exist yet
            var builtIn = new List<(string fam, string label)>
            {
                ("Segoe UI Variable Text, Segoe UI", "Sans"),
                ("Georgia, Times New Roman",          "Serif"),
                ("Cascadia Code, Consolas, Courier New", "Mono"),
            };

            // Show up to 3 recent fonts; otherwise the built-in presets
            var fontEntries = _recentFonts.Count > 0
                ? _recentFonts.Take(3).Select(f => (fam: f, label: f)).ToList()
                : builtIn;

            // The list is rebuilt on every call, so the font entries always reflect the current
            // contents of _recentFonts. Entries keep the order they are added: text styles, fonts,
            // then style, colour, list and block commands, and the Hidden ones last.
            var cmds = new List<SlashCommand>
            {
                new("H1",   "Heading 1",  "Text",  () => SetBlockType(BlockType.H1)),
                new("H2",   "Heading 2",  "Text",  () => SetBlockType(BlockType.H2)),
                new("H3",   "Heading 3",  "Text",  () => SetBlockType(BlockType.H3)),
                new("¶",    "Body Text",  "Text",  () => SetBlockType(BlockType.Paragraph)),
            };

            // With two recent fonts the menu shows exactly those two, each used as both family and
            // label, and no presets; the built-in presets appear only while _recentFonts is empty.
            foreach (var (fam, label) in fontEntries)
            {
                // Each entry's action applies the family string from its own iteration, for
                // example "Georgia, Times New Roman" for Serif.
                cmds.Add(new("Aa", label, "Font", () => ApplyFontFamily(fam)));
            }

            // The Style commands run the toolbar's format wrappers; the Color commands differ only
            // in the flag passed to OpenSlashColorPicker (true = highlight).
            cmds.AddRange(new List<SlashCommand>
            {
                new("B",  "Bold",          "Style", () => Format_Bold_Click()),
                new("I",  "Italic",        "Style", () => Format_Italic_Click()),
                new("U",  "Underline",     "Style", () => Format_Underline_Click()),
                new("S",  "Strikethrough", "Style", () => Format_Strikethrough_Click()),
                new("A",  "Text Color…",   "Color", () => OpenSlashColorPicker(false)),
                new("▬",  "Highlight…",    "Color", () => OpenSlashColorPicker(true)),
                new("•",  "Bullet List",   "List",  () => SetBlockType(BlockType.BulletList)),
                new("1.", "Numbered List", "List",  () => SetBlockType(BlockType.NumberedList)),
                new("", "Checklist",    "List",  () => SetBlockType(BlockType.Checklist),  "M3,6 L5,8 L8,4 M3,12 L5,14 L8,10 M3,18 L5,20 L8,16 M11,7 L20,7 M11,13 L20,13 M11,19 L20,19"),
                new("—",  "Divider",       "Block", () => InsertDivider()),
                new("❝",  "Quote",         "Block", () => SetBlockType(BlockType.Quote)),
                new("<>", "Code Block",    "Block", () => SetBlockType(BlockType.Code)),
                new("▦",  "Table",         "Block", () => InsertTable()),
                new("⇗",  "Link to Note…", "Block", () => TriggerNoteLinkFromSlash()),
            });

            // Typing "image" fires a hidden command that opens the
            // image file picker.
            cmds.Add(new("📷", "image", "Hidden", () => Format_InsertImage_Click()));

            // Attach a document (PDF, Word, etc.)
            cmds.Add(new("📎", "Attach Document", "Hidden", () => AttachDocuments()));

            return cmds;
        }

        // ── Apply a BlockType to an entire Paragraph ─────────────────────────

        private void ApplyBlockToParagraph(Paragraph para, BlockType type)
        {
            // Raised for the whole rebuild so text-change handling can skip these edits. It is set
            // back to false at the end rather than restored, so a caller that raised it beforehand
            // finds it cleared afterwards.
            _ignoreTextChange = true;

            // The text must be captured before Clear. ExtractBlockText keeps only Run text and
            // strips a bullet or number prefix, so an old marker, a checkbox container and per-run
            // formatting such as bold are dropped, and only the plain words are rebuilt as a
            // single Run.
            string text = ExtractBlockText(para);
            para.Inlines.Clear();

            // Each family string is a comma-separated fallback list; WPF uses the first family in
            // it that is installed.
            var baseFont = new FontFamily("Segoe UI Variable Text, Segoe UI");
            var codeFont = new FontFamily("Cascadia Code, Consolas, Courier New");
            // These resources must hold SolidColorBrush values or the casts fail. The tints below
            // are new brushes built from the colours current at this call, so blocks formatted
            // before ApplyMonochromeTheme keep their earlier tint until they are formatted again.
            var fg       = (SolidColorBrush)Resources["PrimaryText"];
            var subtleFg = (SolidColorBrush)Resources["SubtleText"];
            var accent   = (SolidColorBrush)Resources["AccentBrush"];
            // An alpha of 0x12 is 18 of 255, about 7% opacity over the accent colour; the code
            // tint uses 0x1E, 30 of 255, about 12% of the primary text colour.
            var quoteBg  = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x12, accent.Color.R, accent.Color.G, accent.Color.B));
            var codeBg   = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x1E,
                                ((SolidColorBrush)Resources["PrimaryText"]).Color.R,
                                ((SolidColorBrush)Resources["PrimaryText"]).Color.G,
                                ((SolidColorBrush)Resources["PrimaryText"]).Color.B));

            // Store just the semantic type — level is implied by the type itself.
            para.Tag = new BlockTag(type);

            // Every case sets the same full set of paragraph properties, so switching types never
            // leaves a margin, padding, background or border width behind from the previous type.
            switch (type)
            {
                case BlockType.H1:
                    para.FontSize       = 30;
                    para.FontWeight     = FontWeights.Bold;
                    para.FontFamily     = baseFont;
                    // Thickness runs left, top, right, bottom; headings get more space above than
                    // below, e.g. 18 above and 4 below for H1.
                    para.Margin         = new Thickness(0, 18, 0, 4);
                    para.Foreground     = fg;
                    para.Background     = Brushes.Transparent;
                    para.BorderThickness= new Thickness(0);
                    para.Padding        = new Thickness(0);
                    para.Inlines.Add(new Run(text));
                    break;

                case BlockType.H2:
                    para.FontSize       = 22;
                    para.FontWeight     = FontWeights.Bold;
                    para.FontFamily     = baseFont;
                    para.Margin         = new Thickness(0, 14, 0, 2);
                    para.Foreground     = fg;
                    para.Background     = Brushes.Transparent;
                    para.BorderThickness= new Thickness(0);
                    para.Padding        = new Thickness(0);
                    para.Inlines.Add(new Run(text));
                    break;

                case BlockType.H3:
                    para.FontSize       = 17;
                    para.FontWeight     = FontWeights.SemiBold;
                    para.FontFamily     = baseFont;
                    para.Margin         = new Thickness(0, 10, 0, 2);
                    para.Foreground     = fg;
                    para.Background     = Brushes.Transparent;
                    para.BorderThickness= new Thickness(0);
                    para.Padding        = new Thickness(0);
                    para.Inlines.Add(new Run(text));
                    break;

                case BlockType.BulletList:
                    para.FontSize       = 15;
                    para.FontWeight     = FontWeights.Normal;
                    para.FontFamily     = baseFont;
                    para.Margin         = new Thickness(20, 1, 0, 1);
                    para.Foreground     = fg;
                    para.Background     = Brushes.Transparent;
                    para.BorderThickness= new Thickness(0);
                    para.Padding        = new Thickness(0);
                    // Inline "• " marker.
                    para.Inlines.Add(new Run("• " + text) { FontSize = 15 });
                    break;

                case BlockType.NumberedList:
                    {
                        para.FontSize       = 15;
                        para.FontWeight     = FontWeights.Normal;
                        para.FontFamily     = baseFont;
                        para.Margin         = new Thickness(20, 1, 0, 1);
                        para.Foreground     = fg;
                        para.Background     = Brushes.Transparent;
                        para.BorderThickness= new Thickness(0);
                        para.Padding        = new Thickness(0);
                        // The index looks only at preceding siblings. With two numbered paragraphs
                        // directly above this one it is 3; a paragraph of any other type in
                        // between restarts the count at 1.
                        int index = GetNumberedListIndex(para);
                        // Inline "N. " prefix — the index is computed from the
                        // preceding numbered siblings.
                        para.Inlines.Add(new Run($"{index}. " + text) { FontSize = 15 });
                        break;
                    }

                case BlockType.Checklist:
                    {
                        para.FontSize        = 15;
                        para.FontWeight      = FontWeights.Normal;
                        para.FontFamily      = baseFont;
                        para.Margin          = new Thickness(4, 2, 0, 2);
                        para.Foreground      = fg;
                        para.Background      = Brushes.Transparent;
                        para.BorderThickness = new Thickness(0);
                        para.Padding         = new Thickness(0);

                        // New checklist items start unchecked.
                        para.Tag = new BlockTag(BlockType.Checklist);

                        // Circle outline checkbox
                        var box = MakeCheckCircle(false);
                        // The checkbox is an InlineUIContainer, not a Run, so ExtractBlockText
                        // ignores it; converting a checklist item to another type drops the circle
                        // and keeps only the text Run that follows it.
                        para.Inlines.Add(new InlineUIContainer(box) { BaselineAlignment = System.Windows.BaselineAlignment.Center });
                        para.Inlines.Add(new Run(text));
                        break;
                    }

                case BlockType.Quote:
                    para.FontSize        = 15;
                    para.FontWeight      = FontWeights.Normal;
                    para.FontFamily      = baseFont;
                    para.Margin          = new Thickness(0, 4, 0, 4);
                    para.Foreground      = subtleFg;
                    para.Background      = quoteBg;
                    para.BorderBrush     = accent;
                    para.BorderThickness = new Thickness(3, 0, 0, 0);
                    para.Padding         = new Thickness(14, 6, 6, 6);
                    // Italic is set on the Run, not on the paragraph, so it goes away with the Run
                    // when the paragraph is rebuilt as another type.
                    para.Inlines.Add(new Run(text) { FontStyle = FontStyles.Italic });
                    break;

                case BlockType.Code:
                    para.FontSize       = 13;
                    para.FontWeight     = FontWeights.Normal;
                    para.FontFamily     = codeFont;
                    para.Margin         = new Thickness(0, 4, 0, 4);
                    para.Foreground     = fg;
                    para.Background     = codeBg ;
                    para.BorderThickness= new Thickness(0);
                    para.Padding        = new Thickness(14, 8, 14, 8);
                    para.Inlines.Add(new Run(text));
                    break;

                // Covers Paragraph and any value without its own case; the Tag is overwritten with
                // Paragraph, so an unhandled type is stored as plain.
                default:
                    para.FontSize       = 15;
                    para.FontWeight     = FontWeights.Normal;
                    para.FontFamily     = baseFont;
                    para.Margin         = new Thickness(0, 1, 0, 1);
                    para.Foreground     = fg;
                    para.Background     = Brushes.Transparent;
                    para.BorderThickness= new Thickness(0);
                    para.Padding        = new Thickness(0);
                    para.Tag            = new BlockTag(BlockType.Paragraph);
                    para.Inlines.Add(new Run(text));
                    break;
            }

            _ignoreTextChange = false;
        }

        private string ExtractBlockText(Paragraph para)
        {
            // Run text is read in document order, inside Span-based inlines such as Bold or
            // Hyperlink too; UI containers such as a checkbox are not Runs and give none.
            static IEnumerable<Run> Runs(InlineCollection inlines) =>
                inlines.SelectMany(i => i is Span s ? Runs(s.Inlines) : i is Run r ? new[] { r } : Enumerable.Empty<Run>());
            string raw = string.Concat(Runs(para.Inlines).Select(r => r.Text));
            // Strip any block marker we may have prepended
            if (raw.StartsWith("• "))        raw = raw.Substring(2);
            // The number pattern is stripped only from a numbered-list paragraph, so a plain
            // paragraph reading "12. Milk" keeps its text. The bullet is stripped first, so a
            // numbered "• 3. x" loses both prefixes.
            var numberedMatch = Regex.Match(raw, @"^\d+\.\s");
            if (numberedMatch.Success && para.Tag is BlockTag { Type: BlockType.NumberedList })
                raw = raw.Substring(numberedMatch.Length);
            // Only trailing line breaks are removed; leading spaces are kept.
            return raw.TrimEnd('\r', '\n');
        }

        /// <summary>
        /// Counts the unbroken run of NumberedList paragraphs directly above. A non-paragraph block
        /// such as a table, an untagged paragraph or any other type stops the walk.
        /// </summary>
        private int GetNumberedListIndex(Paragraph para)
        {
            int index = 1;
            var prev = para.PreviousBlock;
            while (prev is Paragraph prevPara &&
                prevPara.Tag is BlockTag bt && bt.Type == BlockType.NumberedList)
            {
                index++;
                prev = prevPara.PreviousBlock;
            }
            return index;
        }

        // ── Block-type selection (works on multi-paragraph selections) ───────

        private void SetBlockType(BlockType type)
        {
            NoteContentBox.Focus();

            var selection = NoteContentBox.Selection;

            // Collect every paragraph that overlaps the selection (or the caret)
            var paragraphs = new List<Paragraph>();

            // Walk from selection start to end, collecting unique Paragraphs
            var ptr = selection.Start.GetInsertionPosition(LogicalDirection.Forward);
            // Steps through context positions from the selection start to its end inclusive. For a
            // bare caret the start equals the end, so only the caret's paragraph is collected; the
            // Contains check keeps a paragraph from being added once per position inside it.
            while (ptr != null && ptr.CompareTo(selection.End) <= 0)
            {
                var para = ptr.Paragraph;
                if (para != null && !paragraphs.Contains(para))
                    paragraphs.Add(para);

                ptr = ptr.GetNextContextPosition(LogicalDirection.Forward);
                if (ptr == null) break;
            }

            // If nothing found (empty doc), use the caret's own paragraph
            if (paragraphs.Count == 0)
            {
                // Fallback when the walk found nothing. If the caret is not inside any paragraph,
                // a new empty one is appended to the end of the document and formatted.
                var para = NoteContentBox.CaretPosition.Paragraph;
                if (para == null)
                {
                    para = new Paragraph();
                    NoteContentBox.Document.Blocks.Add(para);
                }
                paragraphs.Add(para);
            }

            // Apply to every paragraph in the selection
            foreach (var para in paragraphs)
                ApplyBlockToParagraph(para, type);

            // Keep caret in the last paragraph
            var lastPara = paragraphs[paragraphs.Count - 1];
            // The caret is placed only after every rebuild, because each rebuild replaces inlines
            // that earlier caret positions pointed into.
            NoteContentBox.CaretPosition = lastPara.ContentEnd.GetInsertionPosition(LogicalDirection.Backward);

            // Runs after formatting and caret placement, so it sees the finished blocks.
            SyncCurrentNoteFromEditor();
        }

        /// <summary>
        /// Only size decides the result: 24 gives H2, 17 gives H3, and 16 gives Paragraph whatever
        /// weight is passed.
        /// </summary>
        private void ApplyHeading(double size, FontWeight weight)
        {
            // Map size+weight back to the best-fit block type for the current paragraph
            if (size >= 28) SetBlockType(BlockType.H1);
            else if (size >= 22) SetBlockType(BlockType.H2);
            else if (size >= 17) SetBlockType(BlockType.H3);
            else SetBlockType(BlockType.Paragraph);
        }

        // ── Markdown shortcuts (Notion-style, run on Space / Enter) ──────────

        /// <summary>
        /// Given the text of the current paragraph up to the caret,
        /// detect and apply markdown shortcuts.
        /// Called on Space or Enter; the trigger word is still present at this point.
        /// </summary>
        private bool TryApplyMarkdownShortcut(Key triggerKey)
        {
            var caret = NoteContentBox.CaretPosition;
            var para = caret.Paragraph;
            if (para == null) return false;

            // The range runs from the first insertion position up to the caret, so only text typed
            // before the caret is tested, and the Space itself is not in it yet.
            var paraText = new TextRange(para.ContentStart.GetInsertionPosition(LogicalDirection.Forward), caret).Text;
            var trimmed = paraText.TrimEnd('\r', '\n');

            // --- can only be triggered by Enter ---
            if (triggerKey == Key.Enter && trimmed.Trim() == "---")
            {
                // Clear the paragraph content and insert a divider paragraph
                var tr = new TextRange(para.ContentStart, para.ContentEnd);
                // This clears the whole paragraph, including any text after the caret, before
                // InsertDivider runs. The marker is compared after trimming both ends, so " --- "
                // also matches.
                tr.Text = "";
                InsertDivider();
                return true;
            }

            // --- triggered by Space ---
            if (triggerKey != Key.Space) return false;

            // Only leading whitespace is removed, and the whole text before the caret must equal a
            // marker. "##" maps to H2, while "## x" or "#a" returns false.
            switch (trimmed.TrimStart())
            {
                case "#":
                    // Each match returns true so the caller can tell the marker was consumed.
                    ReplaceLineAndApply(para, trimmed, BlockType.H1); return true;
                case "##":
                    ReplaceLineAndApply(para, trimmed, BlockType.H2); return true;
                case "###":
                    ReplaceLineAndApply(para, trimmed, BlockType.H3); return true;
                case "*":
                case "-":
                    ReplaceLineAndApply(para, trimmed, BlockType.BulletList); return true;
                case "1.":
                    ReplaceLineAndApply(para, trimmed, BlockType.NumberedList); return true;
                case "[]":
                case "[ ]":
                    ReplaceLineAndApply(para, trimmed, BlockType.Checklist); return true;
                case ">":
                    ReplaceLineAndApply(para, trimmed, BlockType.Quote); return true;
                case "```":
                    ReplaceLineAndApply(para, trimmed, BlockType.Code); return true;
                default: return false;
            }
        }

        /// <summary>
        /// The whole paragraph is cleared, not just the marker, so text after the caret is lost
        /// too. The flag covers only the clear, because ApplyBlockToParagraph raises and lowers it
        /// on its own.
        /// </summary>
        private void ReplaceLineAndApply(Paragraph para, string triggerText, BlockType type)
        {
            _ignoreTextChange = true;

            // Clear the entire paragraph content (removes the typed marker chars)
            var tr = new TextRange(para.ContentStart, para.ContentEnd);
            tr.Text = "";

            _ignoreTextChange = false;

            // Apply block formatting
            ApplyBlockToParagraph(para, type);

            // Put caret back at the end of the (now empty) paragraph
            NoteContentBox.CaretPosition = para.ContentEnd.GetInsertionPosition(LogicalDirection.Backward);

            // The edits above ran with text-change handling off, so the note is synced here, as
            // SetBlockType does.
            SyncCurrentNoteFromEditor();
        }

        // ── Enter key: continue or break list / quote ────────────────────────

        /// <summary>
        /// Handles Enter key behaviour for block types:
        /// - Empty non-heading block: Enter exits to Paragraph
        /// - H1/H2/H3: always float next line as Paragraph
        /// - Bullet/Numbered/Checklist: continue the list on Enter
        /// Returns true if the Enter was consumed (so we suppress default newline).
        /// </summary>
        private bool HandleBlockEnter()
        {
            var caret = NoteContentBox.CaretPosition;
            var para  = caret.Paragraph;
            if (para == null) return false;

            // A paragraph with no BlockTag counts as Paragraph.
            var blockType = (para.Tag as BlockTag)?.Type ?? BlockType.Paragraph;

            // Emptiness is judged after ExtractBlockText strips prefixes, so a bullet item holding
            // only "• " or a numbered item holding "2. " counts as empty.
            bool isEmpty  = string.IsNullOrWhiteSpace(ExtractBlockText(para));

            // Empty block (list, quote, code…): Enter exits to plain paragraph
            if (blockType != BlockType.Paragraph && blockType != BlockType.H1 &&
                blockType != BlockType.H2        && blockType != BlockType.H3 && isEmpty)
            {
                // This check runs before the list branch, so Enter on an empty item leaves the
                // list instead of adding another empty item. Headings are excluded and fall
                // through to the heading branch even when empty.
                ApplyBlockToParagraph(para, BlockType.Paragraph);
                return true;
            }

            // H1/H2/H3: new line always becomes Paragraph (inserted after this one)
            if (blockType == BlockType.H1 || blockType == BlockType.H2 || blockType == BlockType.H3)
            {
                // Insert a new paragraph after the current one and apply Paragraph style
                var newPara = new Paragraph();
                // The new paragraph goes after the current one whatever the caret position, so
                // text after the caret stays in the heading instead of moving down.
                para.SiblingBlocks.InsertAfter(para, newPara);
                ApplyBlockToParagraph(newPara, BlockType.Paragraph);
                NoteContentBox.CaretPosition = newPara.ContentStart;
                return true;
            }

            // Quote / Code: Enter at the end of the block continues as a plain paragraph
            if (blockType == BlockType.Quote || blockType == BlockType.Code)
            {
                // If caret is at the very end of the block
                if (caret.CompareTo(para.ContentEnd.GetInsertionPosition(LogicalDirection.Backward)) >= 0)
                {
                    // Insert a new plain paragraph
                    var newPara = new Paragraph();
                    // Reached only when the caret is at or past the block's last insertion
                    // position. Otherwise the method skips the list test and returns false.
                    para.SiblingBlocks.InsertAfter(para, newPara);
                    ApplyBlockToParagraph(newPara, BlockType.Paragraph);
                    NoteContentBox.CaretPosition = newPara.ContentStart;
                    return true;
                }
            }

            // List items: carry the same block type forward to the new paragraph.
            if (blockType == BlockType.BulletList || blockType == BlockType.NumberedList ||
                blockType == BlockType.Checklist)
            {
                // We pass the same blockType forward so new items keep the list
                // style rather than collapsing to a bare Paragraph.
                var newPara = new Paragraph();
                // The new item copies the current type. For NumberedList it shows one more than
                // the count above it, so after item 2 it shows 3, and numbered paragraphs further
                // down keep their existing prefixes.
                para.SiblingBlocks.InsertAfter(para, newPara);
                ApplyBlockToParagraph(newPara, blockType);
                // The caret goes to the end of the new paragraph so it sits after the bullet or
                // number prefix, not before it.
                NoteContentBox.CaretPosition = newPara.ContentEnd.GetInsertionPosition(LogicalDirection.Backward);
                return true;
            }

            // Reached by plain paragraphs, and by Quote or Code when the caret is before the end
            // of the block.
            return false; // let the RichTextBox handle the Enter normally
        }


        // ── Backspace key: remove block formatting ────────────────────────────

        /// <summary>
        /// Backspace on an empty block paragraph reverts it to plain text.
        /// Backspace at position 0 of a block paragraph also reverts to plain.
        /// Returns true if consumed.
        /// </summary>
        private bool HandleBlockBackspace()
        {
            var caret = NoteContentBox.CaretPosition;
            var para = caret.Paragraph;
            if (para == null) return false;

            var blockType = (para.Tag as BlockTag)?.Type ?? BlockType.Paragraph;
            if (blockType == BlockType.Paragraph) return false; // plain text — let the RichTextBox handle

            // Check if caret is at the very start of the paragraph content
            var startOfContent = para.ContentStart.GetInsertionPosition(LogicalDirection.Forward);
            // The start is the first insertion position. For a bullet or numbered item that lies
            // before the prefix characters, so a caret just after "• " counts only through the
            // empty test.
            bool atStart = caret.CompareTo(startOfContent) <= 0;

            bool isEmpty = string.IsNullOrWhiteSpace(ExtractBlockText(para));

            if (atStart || isEmpty)
            {
                // Reverting strips the prefix and any checkbox through ExtractBlockText and keeps
                // the words. Returning true marks the keypress as consumed, so the same press
                // deletes no character.
                ApplyBlockToParagraph(para, BlockType.Paragraph);
                NoteContentBox.CaretPosition = para.ContentStart.GetInsertionPosition(LogicalDirection.Forward);
                return true;
            }

            // Returns false when the caret sits inside non-empty block text.
            return false;
        }
    }
}
