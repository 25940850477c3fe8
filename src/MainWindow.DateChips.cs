/*
 * Turns date words in a note's rich text into clickable chip inlines, gives each chip a parsed
 * date, opens a popover when a chip is clicked, and restores chips after a note is reloaded.
 * ProcessParagraphForDateChips splits each Run around DateChipRegex matches, calls
 * TryParseChipDate and MakeDateChip for every match, and records a DateChipEntry on _currentNote.
 * Each chip is a Border whose Tag is "datechip:" followed by the round-trip date text, and both
 * click handlers read that tag back to get the date they pass to ShowDateChipPopover.
 * ReattachDateChipHandlers works from the recorded entries, with _ignoreTextChange set while it
 * edits the document and cleared in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Microsoft.Win32;

namespace CysaTra
{
    public partial class MainWindow : Window
    {
        /// <summary>Walks paragraphs, replacing bare date-word runs with chip controls.</summary>
        void ProcessParagraphForDateChips(Paragraph para, int paraIndex, ref bool anyInserted)
        {
            // ToList() because we mutate the collection during iteration
            var inlines = para.Inlines.ToList();
            // The loop walks the snapshot, so the runs and chips inserted below are never
            // revisited in this pass.
            foreach (var inline in inlines)
            {
                // Only plain Runs are split, so text already inside an InlineUIContainer chip is
                // never matched again.
                if (inline is not Run run) continue;
                var text = run.Text;
                if (string.IsNullOrWhiteSpace(text)) continue;

                var matches = DateChipRegex.Matches(text);
                if (matches.Count == 0) continue;

                // charPos marks the end of the last consumed match, and every piece is inserted
                // before the original run, which keeps them in order. For "meet tomorrow at 5"
                // with a match at index 5 of length 8, the pieces are "meet ", the chip, and " at
                // 5" once charPos is 13.
                int charPos = 0;
                var insertBefore = inline;

                foreach (Match m in matches)
                {
                    // Text before the match
                    if (m.Index > charPos)
                    {
                        // Each split piece keeps the original run's Style.
                        var before = new Run(text[charPos..m.Index]) { Style = run.Style };
                        para.Inlines.InsertBefore(insertBefore, before);
                    }

                    // Date chip
                    var date = TryParseChipDate(m.Value);
                    // A date that does not parse is stored as an empty string, so the entry and
                    // the chip tag carry no date.
                    string iso = date.HasValue ? date.Value.ToString("o") : "";
                    var chip = MakeDateChip(m.Value, date);
                    para.Inlines.InsertBefore(insertBefore, chip);

                    // Record the chip on the note so it can be restored after a reload
                    _currentNote?.DateChips.Add(new DateChipEntry
                    {
                        ParaIndex = paraIndex,
                        RunIndex = m.Index,
                        IsoDate = iso,
                        Label = m.Value
                    });

                    // anyInserted is only ever set to true here, so across calls it reports
                    // whether any chip was inserted. RunIndex above holds the match offset inside
                    // this run's text, while the restore code finds chips by Label instead.
                    anyInserted = true;
                    charPos = m.Index + m.Length;
                }

                // Text after last match
                if (charPos < text.Length)
                {
                    var after = new Run(text[charPos..]) { Style = run.Style };
                    para.Inlines.InsertBefore(insertBefore, after);
                }

                // The original run is the anchor for every insertion, so it can be removed only
                // after all pieces are in place.
                para.Inlines.Remove(inline);
            }
        }

        /// <summary>Converts a plain-language date string to a DateTime.</summary>
        static DateTime? TryParseChipDate(string raw)
        {
            var s = raw.Trim();

            // Relative words resolve against the current day at parse time, and the stored
            // round-trip string then fixes that date.
            if (s.Equals("today", StringComparison.OrdinalIgnoreCase)) return DateTime.Today;
            if (s.Equals("tomorrow", StringComparison.OrdinalIgnoreCase)) return DateTime.Today.AddDays(1);

            // Day of week: "next thursday"
            if (s.StartsWith("next ", StringComparison.OrdinalIgnoreCase)
                && Enum.TryParse<DayOfWeek>(s[5..], true, out var dow))
            {
                // The search starts from tomorrow, so "next thursday" typed on a Thursday gives
                // the Thursday a week later, and on a Monday it gives three days later.
                var next = DateTime.Today.AddDays(1);
                while (next.DayOfWeek != dow) next = next.AddDays(1);
                return next;
            }

            // Strip ordinal suffixes: "28th" -> "28"
            s = Regex.Replace(s, @"(\d+)(?:st|nd|rd|th)", "$1");

            // Try explicit formats
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var d))
                return d;

            // Month-name + day without year: assume current year
            if (DateTime.TryParse(s + " " + DateTime.Today.Year, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out d))
                return d;

            // The current year is appended only when the plain parse fails, for example a month
            // name followed by a day. If neither parse works, the result is null and the chip gets
            // no date.
            return null;
        }

        /// <summary>Creates the inline chip UIElement for a date word.</summary>
        InlineUIContainer MakeDateChip(string label, DateTime? date)
        {
            // The chip colours come from AccentBrush, which must be a SolidColorBrush. The normal
            // background uses alpha 30 and the hover background alpha 60, out of 255.
            var accent = ((SolidColorBrush)Resources["AccentBrush"]).Color;
            var bgN = Color.FromArgb(30, accent.R, accent.G, accent.B);
            var bgH = Color.FromArgb(60, accent.R, accent.G, accent.B);
            // The font string is a fallback list, so the second face is used when the first is
            // missing.
            var font = new FontFamily("Segoe UI Variable Text, Segoe UI");
            var dur = new Duration(TimeSpan.FromMilliseconds(120));

            // The same "o" format as in ProcessParagraphForDateChips, so the tag and the recorded
            // entry hold the same text.
            string iso = date.HasValue ? date.Value.ToString("o") : "";

            // Small calendar glyph on the left
            var calIcon = new Path
            {
                Data = Geometry.Parse(
                    "M3,4 Q3,3 4,3 L20,3 Q21,3 21,4 L21,20 Q21,21 20,21 L4,21 Q3,21 3,20 Z " +
                    "M3,9 L21,9 M8,3 L8,9 M16,3 L16,9"),
                Stroke = new SolidColorBrush(accent),
                StrokeThickness = 1.4,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Fill = Brushes.Transparent,
                Width = 10, Height = 10,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0)
            };

            // The visible date text — always in accent colour, not "linked" colour
            var text = new TextBlock
            {
                Text = label,
                FontFamily = font,
                FontSize = 12,
                Foreground = new SolidColorBrush(accent),  // always accent, no link underline
                VerticalAlignment = VerticalAlignment.Center
            };

            // Background animates on hover
            var bgBrush = new SolidColorBrush(bgN);
            // The Tag is the only link from the visual chip back to its date. Both click handlers
            // and ReattachDateChipHandlers find chips by its "datechip:" prefix.
            var border = new Border
            {
                Background = bgBrush,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(7, 2, 7, 2),
                Margin = new Thickness(1, 0, 1, 0),
                Cursor = Cursors.Hand,
                Tag = "datechip:" + iso,
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children = { calIcon, text }
                }
            };

            // bgBrush is a new brush for each chip, so animating it changes only this chip.
            WireDateChipHover(border, bgBrush, bgN, bgH, dur);

            // Centre baseline alignment lines the chip up with the surrounding text line.
            return new InlineUIContainer(border) { BaselineAlignment = BaselineAlignment.Center };
        }

        /// <summary>
        /// FillBehavior.HoldEnd keeps the final colour after each animation. Each BeginAnimation
        /// replaces the running one, so a quick leave animates from the current colour. Every call
        /// adds another enter/leave pair to the Border.
        /// </summary>
        void WireDateChipHover(Border chip, SolidColorBrush brush,
            Color bg, Color hover, Duration dur)
        {
            chip.MouseEnter += (_, _) =>
                brush.BeginAnimation(SolidColorBrush.ColorProperty,
                    new ColorAnimation(hover, dur) { FillBehavior = FillBehavior.HoldEnd });

            chip.MouseLeave += (_, _) =>
                brush.BeginAnimation(SolidColorBrush.ColorProperty,
                    new ColorAnimation(bg, dur) { FillBehavior = FillBehavior.HoldEnd });
        }

        void NoteContentBox_DateChipClick(object sender, MouseButtonEventArgs e)
        {
            // A hit test at the click point, followed by a walk up the visual parents until
            // NoteContentBox, finds the first tagged Border that encloses the click.
            var pos = e.GetPosition(NoteContentBox);
            var hit = VisualTreeHelper.HitTest(NoteContentBox, pos);
            DependencyObject dep = hit?.VisualHit;
            while (dep != null && dep != NoteContentBox)
            {
                if (dep is Border b && b.Tag is string tag && tag.StartsWith("datechip:"))
                {
                    // The event is marked handled only when a chip is found, so other clicks keep
                    // their normal editing behaviour. The editor's own release handler then does
                    // not run, so the capture it took on the press is released here.
                    e.Handled = true;
                    NoteContentBox.ReleaseMouseCapture();
                    var isoStr = tag.Substring("datechip:".Length);
                    DateTime? chipDate = null;
                    // If the part after the prefix does not parse, chipDate stays null and the
                    // popover opens without a date.
                    if (DateTime.TryParse(isoStr, out var d))
                        chipDate = d;
                    ShowDateChipPopover(b, chipDate, _currentNote);
                    return;
                }
                dep = VisualTreeHelper.GetParent(dep);
            }
        }

        // Also handle clicks directly on the chip Border if they reach it
        void DateChip_Click(object sender, MouseButtonEventArgs e)
        {
            // The event is marked handled before the sender check, so a non-Border sender still
            // consumes the click.
            e.Handled = true;
            if (sender is not Border chip) return;
            DateTime? chipDate = null;
            if (chip.Tag is string tag && tag.StartsWith("datechip:")
                && DateTime.TryParse(tag.Substring("datechip:".Length), out var d))
                chipDate = d;
            ShowDateChipPopover(chip, chipDate, _currentNote);
        }

        /// <summary>
        /// After a document load, walk the recorded date chips: re-wire the hover colours of chips
        /// still present in their paragraph, and re-insert chips that were lost.
        /// </summary>
        void ReattachDateChipHandlers()
        {
            // With no note or no recorded chips, nothing is touched.
            if (_currentNote == null || _currentNote.DateChips.Count == 0) return;

            // The flag is cleared in the finally block even if an insertion throws.
            _ignoreTextChange = true;
            try
            {
                // ParaIndex counts top-level Paragraph blocks only, and entries outside that range
                // are skipped below.
                var paras = NoteContentBox.Document.Blocks.OfType<Paragraph>().ToList();

                foreach (var chip in _currentNote.DateChips)
                {
                    if (chip.ParaIndex < 0 || chip.ParaIndex >= paras.Count) continue;
                    var para = paras[chip.ParaIndex];

                    // Does this paragraph still hold an InlineUIContainer whose Border has this
                    // entry's tag?
                    bool hasChip = para.Inlines.OfType<InlineUIContainer>()
                        .Any(iuc => iuc.Child is Border cb && cb.Tag is string ct && ct == "datechip:" + chip.IsoDate);

                    // hasChip is per entry, so a lost chip is re-inserted below even when another
                    // chip of its paragraph survived. A paragraph with several surviving entries
                    // re-runs this branch once per entry.
                    if (hasChip)
                    {
                        // Chips already intact — re-ensure hover is wired and colours are correct
                        foreach (var iuc in para.Inlines.OfType<InlineUIContainer>().ToList())
                        {
                            if (iuc.Child is not Border b || b.Tag is not string tag
                                || !tag.StartsWith("datechip:")) continue;
                            // The same colour formula as MakeDateChip, recomputed from the current
                            // AccentBrush.
                            var accent = ((SolidColorBrush)Resources["AccentBrush"]).Color;
                            var bgN = Color.FromArgb(30, accent.R, accent.G, accent.B);
                            var bgH = Color.FromArgb(60, accent.R, accent.G, accent.B);
                            var dur = new Duration(TimeSpan.FromMilliseconds(120));

                            // A new brush replaces the background, and the hover handlers below
                            // animate this new brush.
                            var brush = new SolidColorBrush(bgN);
                            b.Background = brush;
                            WireDateChipHover(b, brush, bgN, bgH, dur);
                        }
                        continue;
                    }

                    // The chip was lost —
                    // re-insert it by scanning the paragraph text for the label
                    // An empty or unparseable IsoDate produces a chip with no date.
                    DateTime? d = DateTime.TryParse(chip.IsoDate, out var dt) ? dt : null;
                    var inlines = para.Inlines.ToList();
                    bool found = false;
                    foreach (var inline in inlines)
                    {
                        if (inline is not Run run) continue;
                        // The first Run that contains the label, compared without case, gets the
                        // chip. Later occurrences are left as text.
                        var idx = run.Text.IndexOf(chip.Label, StringComparison.OrdinalIgnoreCase);
                        if (idx < 0) continue;

                        // Split the run around the chip label and insert the chip
                        if (idx > 0)
                        {
                            var before = new Run(run.Text[..idx]) { Style = run.Style };
                            para.Inlines.InsertBefore(inline, before);
                        }

                        var newChip = MakeDateChip(chip.Label, d);
                        para.Inlines.InsertBefore(inline, newChip);

                        // For the run "see Tomorrow ok" and the label "tomorrow", idx is 4, so the
                        // before run is "see " and the after run is " ok".
                        var after = run.Text[(idx + chip.Label.Length)..];
                        if (after.Length > 0)
                        {
                            var afterRun = new Run(after) { Style = run.Style };
                            para.Inlines.InsertBefore(inline, afterRun);
                        }
                        // The run is removed only after its replacements sit before it.
                        para.Inlines.Remove(inline);
                        found = true;
                        break;
                    }

                    // Label no longer in the text: append the chip to the paragraph
                    if (!found)
                    {
                        // With no matching text, the chip is added at the end of the paragraph, so
                        // its position may differ from where it first appeared.
                        var appended = MakeDateChip(chip.Label, d);
                        para.Inlines.Add(appended);
                    }
                }
            }
            finally
            {
                _ignoreTextChange = false;
            }
        }
    }
}
