/*
 * Runs the editor's inline pickers: text typed between the line start and the caret decides
 * whether the "[[" note-link popup or the "/" command popup opens, and later keystrokes narrow the
 * list. Both popups share _popupSelectedIndex, which is set by mouse hover or by
 * MovePopupSelection and read by the commit methods. Each commit method rebuilds the same filtered
 * list as its refresh method, so a row's index points to the same item. Committing deletes the
 * typed trigger token before running the command or inserting a link pill with its own hover
 * popup. Small helpers show toasts and convert images to and from Base64 PNG.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Linq;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Win32;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfVerticalAlignment = System.Windows.VerticalAlignment;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;

namespace CysaTra;

public partial class MainWindow
{
    /// <summary>
    /// Called as the user types; context is the text from the start of the caret's line up to the
    /// caret. Note-link mode is checked first and returns early, so "/" is ignored while a link
    /// query is open.
    /// </summary>
    private void CheckSlashTriggers()
    {
        if (NoteContentBox == null) return;
        var caret = NoteContentBox.CaretPosition;
        string context = new TextRange(caret.GetLineStartPosition(0) ?? NoteContentBox.Document.ContentStart, caret).Text;

        // Opens only when "[[" is the last thing typed, e.g. context "see [[" gives an empty
        // query.
        if (!_noteLinkActive && context.EndsWith("[["))
        {
            _noteLinkActive = true;
            _noteLinkQuery  = "";
            OpenNoteLinkPopup();
            return;
        }
        if (_noteLinkActive)
        {
            // The query is everything after the last "[[", so "see [[pro" gives "pro". If the "[["
            // has been erased, the popup closes and leaves the text alone.
            int bi = context.LastIndexOf("[[");
            if (bi < 0) { CloseNoteLinkPopup(false); return; }
            _noteLinkQuery = context[(bi + 2)..];
            RefreshNoteLinkList();
            return;
        }

        if (!_slashActive && context.EndsWith("/"))
        {
            _slashActive  = true;
            _slashQuery   = "";
            OpenSlashPopup();
        }
        else if (_slashActive)
        {
            int si = context.LastIndexOf('/');
            // The query is the text after the last "/". For "abc /head", si = 4 and 9 - 4 = 5, so
            // the query is "head". More than 30 characters after the slash, or no slash at all,
            // ends the command mode without deleting anything.
            if (si < 0 || context.Length - si > 30) { CloseSlashPopup(false); return; }
            _slashQuery = context[(si + 1)..];
            RefreshSlashList();
        }
    }

    /// <summary>
    /// Enters note-link mode with an empty query, setting the same state that typing "[[" would.
    /// </summary>
    private void TriggerNoteLinkFromSlash()
    {
        // The "[[" is typed for the user, so later keystrokes narrow the list and a commit or
        // Escape finds the token to delete, as after a typed "[[".
        _ignoreTextChange = true;
        NoteContentBox.Selection.Text = "[[";
        NoteContentBox.CaretPosition = NoteContentBox.Selection.End;
        _ignoreTextChange = false;
        _noteLinkActive = true;
        _noteLinkQuery  = "";
        OpenNoteLinkPopup();
    }

    private void OpenSlashPopup()
    {
        // The popup is placed and filled before it is shown, so it opens at the caret with its
        // rows already built.
        PositionPopupAtCaret(SlashPopup);
        RefreshSlashList();
        SlashPopup.IsOpen = true;
        PopInPopup(SlashPopupScale);
    }
    private void CloseSlashPopup(bool deleteSlash)
    {
        // Only an open command mode has a "/query" to delete: a second close (the colour picker
        // opened by a committed command) or one with no popup open (the right-click menu) leaves
        // the text alone.
        bool wasActive  = _slashActive;
        _slashActive    = false;
        SlashPopup.IsOpen = false;
        if (deleteSlash && wasActive) DeleteSlashToken();
    }
    /// <summary>
    /// Removes the "/" and the query typed after it, stepping back from the caret one position at a
    /// time. At the document start, the ?? keeps the pointer in place rather than failing.
    /// </summary>
    private void DeleteSlashToken()
    {
        TextPointer caret = NoteContentBox.CaretPosition;
        string context = new TextRange(caret.GetLineStartPosition(0) ?? NoteContentBox.Document.ContentStart, caret).Text;
        int si = context.LastIndexOf('/');
        if (si < 0) return;
        TextPointer caretAfterDel = caret;
        int charsToDelete = context.Length - si;
        for (int i = 0; i < charsToDelete; i++)
            caretAfterDel = caretAfterDel.GetPositionAtOffset(-1, LogicalDirection.Backward) ?? caretAfterDel;
        new TextRange(caretAfterDel, caret).Text = "";
    }

    /// <summary>
    /// With an empty query, the "Hidden" category is left out. Any query matches label or category
    /// case-insensitively, so hidden commands can still be found by name.
    /// </summary>
    private List<SlashCommand> FilteredCommands()
    {
        var all = AllSlashCommands();
        return string.IsNullOrEmpty(_slashQuery)
            ? all.Where(c => c.Category != "Hidden").ToList()
            : all.Where(c => c.Label.Contains(_slashQuery, StringComparison.OrdinalIgnoreCase) ||
                             c.Category.Contains(_slashQuery, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>
    /// Rebuilds the command list and resets the selection to the first row. An empty result closes
    /// the popup instead of showing a blank one.
    /// </summary>
    private void RefreshSlashList()
    {
        SlashCommandList.Children.Clear();
        _popupSelectedIndex = 0;
        var cmds = FilteredCommands();
        if (cmds.Count == 0) { CloseSlashPopup(false); return; }

        string? lastCat = null;
        StackPanel? sectionPanel = null;
        int idx = 0;

        foreach (var cmd in cmds)
        {
            // A new card starts whenever the category differs from the previous command's, so
            // grouping follows the order of FilteredCommands.
            if (cmd.Category != lastCat)
            {
                lastCat      = cmd.Category;
                sectionPanel = new StackPanel();
                // The card tint uses the PillBackground colour at alpha 50 of 255, which gives a
                // faint version of the pill colour.
                var card = new Border
                {
                    CornerRadius = new CornerRadius(12),
                    Background   = new SolidColorBrush(Color.FromArgb(50,
                        ((SolidColorBrush)Resources["PillBackground"]).Color.R,
                        ((SolidColorBrush)Resources["PillBackground"]).Color.G,
                        ((SolidColorBrush)Resources["PillBackground"]).Color.B)),
                    Margin       = new Thickness(4, 4, 4, 2),
                    Padding      = new Thickness(2, 2, 2, 4),
                    Child        = sectionPanel
                };
                // Cards for "Hidden" commands get no header, since those commands appear only when
                // the user searches for them.
                if (cmd.Category != "Hidden")
                {
                    sectionPanel.Children.Add(new TextBlock
                    {
                        Text        = cmd.Category.ToUpperInvariant(),
                        FontFamily  = new FontFamily("Segoe UI Variable Text, Segoe UI"),
                        FontSize    = 9, FontWeight = FontWeights.SemiBold,
                        Foreground  = (SolidColorBrush)Resources["SubtleText"],
                        Margin      = new Thickness(10, 6, 0, 2)
                    });
                }
                SlashCommandList.Children.Add(card);
            }
            // idx runs across all cards, so each row's Tag equals its position in
            // FilteredCommands(). CommitSlashSelection relies on this to find the command.
            sectionPanel.Children.Add(MakeSlashCommandRow(cmd, idx, idx == 0));
            idx++;
        }
    }

    /// <summary>
    /// Builds one clickable command row. Tag holds the index that HighlightPopupRow counts against,
    /// and the first row starts highlighted.
    /// </summary>
    private Border MakeSlashCommandRow(SlashCommand cmd, int index, bool selected)
    {
        var row = new Border
        {
            CornerRadius    = new CornerRadius(10),
            Padding         = new Thickness(10, 6, 12, 6),
            Background      = selected ? new SolidColorBrush(((SolidColorBrush)Resources["NoteCardSelectedBackground"]).Color) : WpfBrushes.Transparent,
            Cursor          = Cursors.Hand,
            Tag             = index
        };
        var rowPanel = new StackPanel { Orientation = WpfOrientation.Horizontal };

        // Icon holder — 22px wide, centered
        var iconHolder = new Border { Width = 22, VerticalAlignment = WpfVerticalAlignment.Center };
        // A command with an IconPath gets its geometry drawn as a rounded stroke. Otherwise the
        // Icon text is shown as a glyph.
        if (cmd.IconPath != null)
        {
            // Hit testing is turned off on the icon so mouse events go to the row Border.
            iconHolder.Child = new System.Windows.Shapes.Path
            {
                Data                 = Geometry.Parse(cmd.IconPath),
                Stroke               = (SolidColorBrush)Resources["SubtleText"],
                StrokeThickness      = 1.5,
                StrokeStartLineCap   = PenLineCap.Round,
                StrokeEndLineCap     = PenLineCap.Round,
                StrokeLineJoin       = PenLineJoin.Round,
                Fill                 = WpfBrushes.Transparent,
                Width                = 13,
                Height               = 13,
                Stretch              = Stretch.Uniform,
                HorizontalAlignment  = WpfHorizontalAlignment.Center,
                VerticalAlignment    = WpfVerticalAlignment.Center,
                IsHitTestVisible     = false
            };
        }
        else
        {
            iconHolder.Child = new TextBlock
            {
                Text               = cmd.Icon,
                FontFamily         = new FontFamily("Segoe UI Variable Text, Segoe UI"),
                FontSize           = 13,
                Foreground         = (SolidColorBrush)Resources["SubtleText"],
                VerticalAlignment  = WpfVerticalAlignment.Center
            };
        }
        rowPanel.Children.Add(iconHolder);

        rowPanel.Children.Add(new TextBlock
        {
            Text              = cmd.Label,
            FontFamily        = new FontFamily("Segoe UI Variable Text, Segoe UI"),
            FontSize          = 13,
            Foreground        = (SolidColorBrush)Resources["PrimaryText"],
            VerticalAlignment = WpfVerticalAlignment.Center
        });

        row.Child = rowPanel;
        // Hovering moves the shared selection to this row, and clicking commits it, so mouse and
        // keyboard use the same index.
        row.MouseEnter         += (_, _) => { _popupSelectedIndex = index; HighlightPopupRow(SlashCommandList, index); };
        row.MouseLeftButtonDown += (_, _) => { _popupSelectedIndex = index; CommitSlashSelection(); };
        return row;
    }

    /// <summary>
    /// Moves the keyboard selection in whichever popup is active. Math.Clamp stops it at the ends:
    /// index 0 with delta -1 stays 0.
    /// </summary>
    private void MovePopupSelection(int delta)
    {
        var panel = _slashActive ? SlashCommandList : NoteLinkList;
        // Counts the Borders with an int Tag, which are the selectable rows, whether they sit
        // directly in the panel (note list) or inside category cards (command list).
        int total = panel.Children.OfType<Border>().Sum(b => b.Tag is int ? 1
            : b.Child is StackPanel sp ? sp.Children.OfType<Border>().Count(r => r.Tag is int) : 0);
        if (total == 0) return;
        _popupSelectedIndex = Math.Clamp(_popupSelectedIndex + delta, 0, total - 1);
        HighlightPopupRow(panel, _popupSelectedIndex);
    }

    /// <summary>
    /// Works on both layouts. Rows may sit directly in the panel, as in the note list, or inside
    /// category cards, as in the command list. rowPos counts only int-tagged rows in visual order,
    /// so targetIndex lines up with the Tag numbering.
    /// </summary>
    private void HighlightPopupRow(StackPanel panel, int targetIndex)
    {
        int rowPos = 0;
        foreach (var child in panel.Children)
        {
            if (child is Border b && b.Tag is int)
            {
                bool sel = rowPos == targetIndex;
                b.Background = sel ? new SolidColorBrush(((SolidColorBrush)Resources["NoteCardSelectedBackground"]).Color) : WpfBrushes.Transparent;
                rowPos++;
            }
            else if (child is Border card && card.Child is StackPanel sp)
            {
                foreach (var inner in sp.Children)
                {
                    if (inner is Border row && row.Tag is int)
                    {
                        bool sel = rowPos == targetIndex;
                        row.Background = sel ? new SolidColorBrush(((SolidColorBrush)Resources["NoteCardSelectedBackground"]).Color) : WpfBrushes.Transparent;
                        rowPos++;
                    }
                }
            }
        }
    }

    /// <summary>
    /// The command is taken from the list before the popup closes. Closing with true deletes
    /// "/query" from the text, so the command runs with focus back in the editor and without the
    /// trigger text.
    /// </summary>
    private void CommitSlashSelection()
    {
        var cmds = FilteredCommands();
        // An index past the end, for example after the list shrank, just removes the token and
        // closes.
        if (_popupSelectedIndex >= cmds.Count) { CloseSlashPopup(true); return; }
        var cmd = cmds[_popupSelectedIndex];
        CloseSlashPopup(true);
        NoteContentBox.Focus();
        cmd.Apply();
    }

    private System.Windows.UIElement MakePopupSectionLabel(string text) =>
        new TextBlock
        {
            Text       = text.ToUpperInvariant(),
            FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI"),
            FontSize   = 10, FontWeight = FontWeights.SemiBold,
            Foreground = (SolidColorBrush)Resources["SubtleText"],
            Margin     = new Thickness(10, 8, 0, 2)
        };
    
    // — Note-link popup ([[)

    private void OpenNoteLinkPopup()
    {
        PositionPopupAtCaret(NoteLinkPopup);
        RefreshNoteLinkList();
        NoteLinkPopup.IsOpen = true;
        PopInPopup(NoteLinkPopupScale);
    }
    private void CloseNoteLinkPopup(bool deleteTrigger)
    {
        _noteLinkActive         = false;
        NoteLinkPopup.IsOpen = false;
        if (deleteTrigger) DeleteNoteLinkToken();
    }
    private void DeleteNoteLinkToken()
    {
        TextPointer caret = NoteContentBox.CaretPosition;
        string context = new TextRange(caret.GetLineStartPosition(0) ?? NoteContentBox.Document.ContentStart, caret).Text;
        int bi = context.LastIndexOf("[[");
        if (bi < 0) return;
        int charsToDelete = context.Length - bi;
        TextPointer caretAfterDel = caret;
        for (int i = 0; i < charsToDelete; i++)
            caretAfterDel = caretAfterDel.GetPositionAtOffset(-1, LogicalDirection.Backward) ?? caretAfterDel;
        new TextRange(caretAfterDel, caret).Text = "";
    }

    /// <summary>
    /// Lists other notes whose title contains the query, case-insensitively, capped at the first 12
    /// in _notes order, and selects the first one.
    /// </summary>
    private void RefreshNoteLinkList()
    {
        NoteLinkList.Children.Clear();
        _popupSelectedIndex = 0;

        var matches = _notes
            .Where(n => n != _currentNote &&
                        (string.IsNullOrEmpty(_noteLinkQuery) ||
                         n.Title.Contains(_noteLinkQuery, StringComparison.OrdinalIgnoreCase)))
            .Take(12)
            .ToList();

        // The placeholder has no int Tag, so it can't be selected. Committing then finds an index
        // past the end and only closes the popup.
        if (matches.Count == 0)
        {
            NoteLinkList.Children.Add(new TextBlock
            {
                Text       = "No matching notes",
                FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI"),
                FontSize   = 12,
                Foreground = (SolidColorBrush)Resources["SubtleText"],
                Margin     = new Thickness(10, 6, 10, 6)
            });
            return;
        }

        int idx = 0;
        foreach (var n in matches)
        {
            var row = new Border
            {
                CornerRadius    = new CornerRadius(10),
                Padding         = new Thickness(10, 7, 12, 7),
                Background      = idx == 0
                    ? new SolidColorBrush(((SolidColorBrush)Resources["NoteCardSelectedBackground"]).Color)
                    : WpfBrushes.Transparent,
                Cursor          = Cursors.Hand,
                Tag             = idx
            };
            // A copy for the lambdas, so each row's handlers keep their own index rather than the
            // loop's last value.
            int ci = idx;
            row.Child = new TextBlock
            {
                Text               = n.Title,
                FontFamily         = new FontFamily("Segoe UI Variable Text, Segoe UI"),
                FontSize           = 13,
                Foreground         = (SolidColorBrush)Resources["PrimaryText"],
                TextTrimming       = TextTrimming.CharacterEllipsis
            };
            row.MouseEnter         += (_, _) => { _popupSelectedIndex = ci; HighlightPopupRow(NoteLinkList, ci); };
            row.MouseLeftButtonDown += (_, _) => { _popupSelectedIndex = ci; CommitNoteLinkSelection(); };
            NoteLinkList.Children.Add(row);
            idx++;
        }
    }

    /// <summary>
    /// Repeats RefreshNoteLinkList's filter and cap so that _popupSelectedIndex points to the same
    /// note that was highlighted. The two must stay identical.
    /// </summary>
    private void CommitNoteLinkSelection()
    {
        var matches = _notes
            .Where(n => n != _currentNote &&
                        (string.IsNullOrEmpty(_noteLinkQuery) ||
                         n.Title.Contains(_noteLinkQuery, StringComparison.OrdinalIgnoreCase)))
            .Take(12).ToList();

        if (_popupSelectedIndex >= matches.Count) { CloseNoteLinkPopup(true); return; }
        var target = matches[_popupSelectedIndex];
        // The "[[query" text is deleted before the link is inserted, so the pill replaces what was
        // typed.
        CloseNoteLinkPopup(true);
        InsertNoteLink(target);
    }

    /// <summary>
    /// Inserts a pill-styled hyperlink to the target note at the caret, where the trigger was
    /// typed, and moves the caret past it.
    /// </summary>
    private void InsertNoteLink(Note target)
    {
        NoteContentBox.Focus();
        // If the caret has no paragraph, a new Paragraph is created so the inline calls below
        // still have a target; the link then goes at its end. Links do not nest, so a caret inside
        // a link puts the new one just after it.
        var caretPos   = NoteContentBox.CaretPosition.GetInsertionPosition(LogicalDirection.Forward);
        var para       = caretPos.Paragraph ?? new Paragraph();
        var insertAt   = caretPos.Paragraph == null ? para.ContentEnd
                       : caretPos.Parent is Run { Parent: Hyperlink outer } ? outer.ElementEnd : caretPos;
        var accentBrush = (SolidColorBrush)Resources["AccentBrush"];
        var pillBg      = (SolidColorBrush)Resources["PillBackground"];
        var pillHover   = (SolidColorBrush)Resources["PillButtonHover"];

        var link = new Hyperlink(new Run("  → " + target.Title + "  "), insertAt)
        {
            Foreground   = accentBrush,
            Background   = pillBg,
            TextDecorations = null,
            Cursor       = Cursors.Hand,
            NavigateUri  = new Uri("telvator://note/" + target.Id),
            Tag          = true
        };
        link.Click            += (_, _) => SelectNote(target);
        // Finds the note again by Id when navigating. If the Id no longer matches any note,
        // nothing happens.
        link.RequestNavigate  += (_, nav) => {
            var id = nav.Uri.AbsolutePath.TrimStart('/');
            var note = _notes.FirstOrDefault(n => n.Id == id);
            if (note != null) SelectNote(note);
        };

        // Captured by both mouse handlers, so the leave handler can close the popup that the enter
        // handler opened for this link.
        Popup? hoverPopup = null;
        link.MouseEnter += (_, _) =>
        {
            link.Background = pillHover;
            var id = link.NavigateUri?.AbsolutePath.TrimStart('/');
            var note = id != null ? _notes.FirstOrDefault(n => n.Id == id) : null;
            if (note == null) return;
            // Each hover builds a new popup for the note found from the link's own URI; the one
            // from an earlier hover, still open when the pointer comes back quickly, is closed.
            if (hoverPopup != null) hoverPopup.IsOpen = false;
            hoverPopup = BuildNoteLinkHoverPopup(note, link);
            hoverPopup.IsOpen = true;
        };
        link.MouseLeave += (_, _) =>
        {
            link.Background = pillBg;
            // Closing waits 180 ms and is skipped if the pointer is over the popup, or back on the
            // link, by then. This leaves time to move from the link onto the popup's actions.
            var closeTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
            closeTimer.Tick += (_, _) =>
            {
                closeTimer.Stop();
                if (hoverPopup != null && !hoverPopup.IsMouseOver && !link.IsMouseOver)
                    hoverPopup.IsOpen = false;
            };
            closeTimer.Start();
        };

        // The link was inserted by its constructor. The space Run after it gives the user text to
        // type into outside the hyperlink.
        new Run(" ", link.ElementEnd);
        NoteContentBox.CaretPosition = link.ElementEnd;
    }

    /// <summary>
    /// Line-icon geometries (24-unit space, drawn as rounded strokes) for the link hover card's
    /// actions.
    /// </summary>
    private static class Design
    {
        internal static class LineIcons
        {
            internal const string ExternalLink = "M14,4 L20,4 L20,10 M20,4 L11,13 M18,14 L18,19 Q18,20 17,20 L5,20 Q4,20 4,19 L4,7 Q4,6 5,6 L10,6";
            internal const string Minimize     = "M5,4 L19,4 Q20,4 20,5 L20,19 Q20,20 19,20 L5,20 Q4,20 4,19 L4,5 Q4,4 5,4 Z M8,15 L16,15";
        }
    }

    /// <summary>
    /// Builds the small card shown when hovering a link: the note title, a divider, and "Go to
    /// note" and "Open in side view" actions. It closes on mouse leave.
    /// </summary>
    private Popup BuildNoteLinkHoverPopup(Note note, Hyperlink anchor)
    {
        var winBg   = (SolidColorBrush)Resources["WindowBackground"];
        var pill    = (SolidColorBrush)Resources["PillBackground"];
        var primary = (SolidColorBrush)Resources["PrimaryText"];
        var subtle  = (SolidColorBrush)Resources["SubtleText"];
        var ff      = new FontFamily("Segoe UI Variable Text, Segoe UI");

        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = note.Title, FontFamily = ff, FontSize = 12, FontWeight = FontWeights.SemiBold,
            Foreground = subtle, Margin = new Thickness(10, 8, 10, 4),
            TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 200
        });
        panel.Children.Add(new Border { Height = 1, Background = (SolidColorBrush)Resources["DividerColor"], Margin = new Thickness(0, 0, 0, 4) });
        // Declared before MakeAction so the action handlers can capture it. It is assigned further
        // down, hence the null checks.
        Popup? popup = null;

        System.Windows.Controls.Border MakeAction(string icon, string label, Action action)
        {
            System.Windows.UIElement iconEl;
            // Two glyphs map to line-icon geometry. Any other string is shown as plain text.
            var iconData = icon switch
            {
                "↗" => Design.LineIcons.ExternalLink,
                "⊡" => Design.LineIcons.Minimize,
                _   => null
            };
            if (iconData != null)
            {
                iconEl = new System.Windows.Shapes.Path
                {
                    Data = Geometry.Parse(iconData),
                    Stroke = subtle, StrokeThickness = 1.5,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round,
                    Fill = WpfBrushes.Transparent,
                    Width = 12, Height = 12,
                    Stretch = Stretch.Uniform,
                    VerticalAlignment = WpfVerticalAlignment.Center,
                    HorizontalAlignment = WpfHorizontalAlignment.Center,
                    IsHitTestVisible = false
                };
            }
            else
            {
                iconEl = new TextBlock
                {
                    Text = icon, FontFamily = ff, FontSize = 12,
                    Foreground = subtle, Width = 14, TextAlignment = TextAlignment.Center,
                    VerticalAlignment = WpfVerticalAlignment.Center
                };
            }
            var b = new Border
            {
                CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 7, 12, 7),
                Background = WpfBrushes.Transparent, Cursor = Cursors.Hand,
                Child = new StackPanel
                {
                    Orientation = WpfOrientation.Horizontal,
                    Children =
                    {
                        iconEl,
                        new TextBlock { Text = label, FontFamily = ff, FontSize = 12,
                            Foreground = primary, VerticalAlignment = WpfVerticalAlignment.Center,
                            Margin = new Thickness(8, 0, 0, 0) }
                    }
                }
            };
            // Entering an action reopens the popup, which may have been closed meanwhile by a
            // leave event. Clicking closes it first, then runs the action.
            b.MouseEnter         += (_, _) => { b.Background = pill; if (popup != null) popup.IsOpen = true; };
            b.MouseLeave         += (_, _) => b.Background = WpfBrushes.Transparent;
            b.MouseLeftButtonDown += (_, _) => { if (popup != null) popup.IsOpen = false; action(); };
            return b;
        }

        panel.Children.Add(MakeAction("↗", "Go to note",       () => SelectNote(note)));
        panel.Children.Add(MakeAction("⊡", "Open in side view", () => OpenSideView(note)));

        var card = new Border
        {
            CornerRadius = new CornerRadius(14), Padding = new Thickness(4),
            Background = winBg, Child = panel, MinWidth = 180,
            Effect = null
        };
        // The transparent 8px padding around the card leaves room for the drop shadow to draw
        // inside the transparent popup.
        var surface = new Border
        {
            Padding = new Thickness(8),
            Background = WpfBrushes.Transparent,
            Child = card,
            Effect = new DropShadowEffect
            {
                BlurRadius = 24, ShadowDepth = 4, Direction = 270,
                Color = Colors.Black, Opacity = 0.10,
                RenderingBias = RenderingBias.Quality
            }
        };

        // StaysOpen = true keeps outside clicks from closing the popup. Closing happens through
        // the mouse-leave handlers and action clicks.
        popup = new Popup
        {
            PlacementTarget      = NoteContentBox,
            // Below the hovered link itself, so the pointer can reach the actions in time.
            PlacementRectangle   = anchor.ContentStart.GetCharacterRect(LogicalDirection.Forward),
            Placement            = PlacementMode.Bottom,
            VerticalOffset       = 4,
            AllowsTransparency   = true,
            StaysOpen            = true,
            Focusable            = false,
            Child                = surface
        };
        popup.MouseLeave += (_, _) => popup.IsOpen = false;
        return popup;
    }

    /// <summary>
    /// Offsets the popup from the caret's character rectangle: 24 to the right of its left edge and
    /// 4 below its bottom. If the rectangle can't be measured, a fixed 40,100 offset is used.
    /// </summary>
    private void PositionPopupAtCaret(Popup popup)
    {
        try
        {
            var rect = NoteContentBox.CaretPosition.GetCharacterRect(LogicalDirection.Forward);
            popup.HorizontalOffset = rect.Left + 24;
            popup.VerticalOffset   = rect.Bottom + 4;
        }
        catch
        {
            popup.HorizontalOffset = 40;
            popup.VerticalOffset   = 100;
        }
    }

    /// <summary>
    /// The timer is stopped and started again, so a new toast restarts the full interval instead of
    /// ending on the old schedule. The default is 650 ms.
    /// </summary>
    private void ShowQuickToast(string message, int durationMs = 650)
    {
        QuickToastText.Text       = message;
        QuickToastPopup.IsOpen = true;
        PopInPopup(QuickToastScale);
        _quickToastTimer.Interval = TimeSpan.FromMilliseconds(durationMs);
        _quickToastTimer.Stop();
        _quickToastTimer.Start();
    }

    // — Helpers

    private static BitmapImage? BitmapFromBase64Png(string base64)
    {
        // Returns null for blank or invalid Base64 and for bytes that fail to decode, so callers
        // only have to check for null.
        try
        {
            if (string.IsNullOrWhiteSpace(base64)) return null;
            var bytes = Convert.FromBase64String(base64);
            var img   = new BitmapImage();
            img.BeginInit();
            // OnLoad decodes all pixels during EndInit, so the MemoryStream isn't needed
            // afterwards. Freeze makes the image immutable and usable from other threads.
            img.CacheOption    = BitmapCacheOption.OnLoad;
            img.StreamSource   = new MemoryStream(bytes);
            img.EndInit();
            img.Freeze();
            return img;
        }
        catch { return null; }
    }

    /// <summary>
    /// Reads only the first frame, shrinks it to fit within a square of targetSizePx, and returns
    /// it as Base64 PNG. Returns null if the file is missing, has no pixels, or fails to decode.
    /// </summary>
    private static string? NormalizeImageToBase64Png(string filePath, int targetSizePx = 64)
    {
        try
        {
            if (!File.Exists(filePath)) return null;
            using var stream  = File.OpenRead(filePath);
            var decoder       = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            var frame         = decoder.Frames[0];
            frame.Freeze();
            int w = frame.PixelWidth, h = frame.PixelHeight;
            if (w <= 0 || h <= 0) return null;
            // The scale fits the longer side and never enlarges. For 200x100 with a 64 target,
            // min(0.32, 0.64) = 0.32 gives 64x32, while a 40x40 image keeps scale 1.0.
            double scale      = Math.Min(1.0, Math.Min((double)targetSizePx / w, (double)targetSizePx / h));
            BitmapSource src  = frame;
            if (scale < 1.0)
            {
                var scaled    = new TransformedBitmap(frame, new ScaleTransform(scale, scale));
                scaled.Freeze();
                src           = scaled;
            }
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(src));
            using var outStream = new MemoryStream();
            encoder.Save(outStream);
            return Convert.ToBase64String(outStream.ToArray());
        }
        catch { return null; }
    }
}
