/*
 * Keeps a rich-text note editor's formatting buttons, scrolling and right-click menu in step with
 * the document. Selection and focus changes call UpdateToolbarHighlight, which reads formatting at
 * the caret and tints each toolbar border. Wheel input is turned into a velocity that a shared
 * dispatcher timer spends frame by frame on the editor's inner ScrollViewer. A right-click
 * rebuilds the popup each time: table actions come first when the click lands in a cell, then
 * slash commands grouped by category. Every table edit starts from the clicked cell, walks up to
 * its row, row group and table, and then calls SyncCurrentNoteFromEditor.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;
using FontStyle = System.Windows.FontStyle;
using Orientation = System.Windows.Controls.Orientation;

namespace CysaTra;

public partial class MainWindow
{
    // Sync toolbar button highlights with the text selection / cursor format
    private void UpdateToolbarHighlight()
    {
        if (NoteContentBox == null) return;
        var sel = NoteContentBox.Selection;

        // GetPropertyValue returns UnsetValue when the selection mixes values, so the pattern
        // match fails and a mixed selection leaves Bold and Italic unhighlighted.
        bool isBold = sel.GetPropertyValue(TextElement.FontWeightProperty) is FontWeight w && w == FontWeights.Bold;
        bool isItalic = sel.GetPropertyValue(TextElement.FontStyleProperty) is FontStyle s && s == FontStyles.Italic;
        bool isUnderline = IsDecorationActive(sel, TextDecorations.Underline);
        bool isStrike = IsDecorationActive(sel, TextDecorations.Strikethrough);

        // Only Left and Center have buttons, so Right or Justify alignment, or mixed alignment,
        // leaves both unhighlighted.
        object align = sel.GetPropertyValue(Block.TextAlignmentProperty);
        bool isLeft = align is TextAlignment a && a == TextAlignment.Left;
        bool isCenter = align is TextAlignment b && b == TextAlignment.Center;

        SetButtonHighlight(BtnBoldBorder, isBold);
        SetButtonHighlight(BtnItalicBorder, isItalic);
        SetButtonHighlight(BtnUnderlineBorder, isUnderline);
        SetButtonHighlight(BtnStrikeBorder, isStrike);
        SetButtonHighlight(BtnAlignLeftBorder, isLeft);
        SetButtonHighlight(BtnAlignCenterBorder, isCenter);
    }

    private void SetButtonHighlight(Border border, bool active)
    {
        // Builds a new brush on every call from the current AccentBrush, so the tint follows that
        // resource. Alpha 55 of 255 gives the accent at about 22% opacity.
        var accent = ((SolidColorBrush)Resources["AccentBrush"]).Color;
        border.Background = active
            ? new SolidColorBrush(System.Windows.Media.Color.FromArgb(55, accent.R, accent.G, accent.B))
            : Brushes.Transparent;
    }

    /// <summary>
    /// Matches decorations by Location alone, so any decoration in the same position as one in
    /// target counts, whatever its pen. The uniform check runs first; the caret and range scans
    /// below handle the cases where that value is unset or empty.
    /// </summary>
    private static bool IsDecorationActive(TextSelection sel, TextDecorationCollection target)
    {
        // GetPropertyValue returns UnsetValue when the selection has mixed decorations
        var val = sel.GetPropertyValue(Inline.TextDecorationsProperty);
        if (val != DependencyProperty.UnsetValue && val is TextDecorationCollection tdc && tdc.Count > 0)
        {
            // A uniform, non-empty value settles the answer here without walking the tree.
            return tdc.Any(d => target.Any(t => d.Location == t.Location));
        }

        // For collapsed selection (just placing cursor), inspect the run the cursor sits in
        var start = sel.Start;
        var end = sel.End;
        // Equal start and end means a bare caret, which has no range to scan.
        if (start.CompareTo(end) == 0)
        {
            // Walk up the element tree to find any parent with the decoration
            if (start.Parent is TextElement el)
            {
                // The walk climbs through TextElement parents only, such as Run, Span and
                // Paragraph. It stops at the first parent that is not a TextElement, so a value
                // set on the document itself is never seen.
                DependencyObject? node = el;
                while (node != null)
                {
                    if (node is TextElement te2 && te2.GetValue(Inline.TextDecorationsProperty) is TextDecorationCollection tdc2)
                        if (tdc2.Any(d => target.Any(t => d.Location == t.Location))) return true;
                    node = (node as TextElement)?.Parent as TextElement;
                }
            }
            return false;
        }

        // For a multi-character selection, check every text element in range
        var pos = start;
        // Steps through context positions, meaning element edges and runs of text. It returns true
        // at the first decorated part, so a selection that is only partly underlined still lights
        // the button.
        while (pos != null && pos.CompareTo(end) < 0)
        {
            var next = pos.GetNextContextPosition(LogicalDirection.Forward);
            // A null next position means the scan reached the end of the content, so the loop
            // stops.
            if (next == null) break;
            // Check the parent element for this position
            if (pos.Parent is TextElement te)
            {
                DependencyObject? node = te;
                while (node != null)
                {
                    if (node is TextElement te2 && te2.GetValue(Inline.TextDecorationsProperty) is TextDecorationCollection tdc2)
                        if (tdc2.Any(d => target.Any(t => d.Location == t.Location))) return true;
                    node = (node as TextElement)?.Parent as TextElement;
                }
            }
            pos = next;
        }
        return false;
    }

    // Also refresh highlight when the editor gets focus
    private void NoteContentBox_GotFocus(object sender, RoutedEventArgs e) => UpdateToolbarHighlight();

    private ScrollViewer? GetEditorScrollViewer()
    {
        // The first ScrollViewer found inside the editor is cached in _editorScrollViewer, and
        // later calls reuse it without searching again.
        if (_editorScrollViewer != null) return _editorScrollViewer;
        _editorScrollViewer = FindVisualChildren<ScrollViewer>(NoteContentBox)
            .FirstOrDefault();
        return _editorScrollViewer;
    }

    private void NoteContentBox_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        // Marking the event handled suppresses the editor's own scroll step, so only the momentum
        // timer moves the view.
        e.Handled = true;
        // Wheel-up gives a positive Delta and scrolls up. One notch of Delta 120 adds -21.6.
        // Because ScrollTick keeps 82% each frame, the total travel is 21.6 / 0.18 ≈ 120 pixels.
        // Fast repeated notches add to the velocity already left over.
        _scrollVelocity += e.Delta * -0.18;

        if (_scrollTimer == null)
        {
            // The timer is created once and reused. A 16 ms interval gives about 60 ticks per
            // second.
            _scrollTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
            _scrollTimer.Tick += ScrollTick;
        }
        if (!_scrollTimer.IsEnabled) _scrollTimer.Start();
    }

    private void ScrollTick(object? sender, EventArgs e)
    {
        var viewer = GetEditorScrollViewer();
        // Stopping here keeps the timer from ticking with nothing to scroll.
        if (viewer == null) { _scrollTimer?.Stop(); return; }

        viewer.ScrollToVerticalOffset(viewer.VerticalOffset + _scrollVelocity);
        _scrollVelocity *= 0.82; // friction decay

        // From one notch, velocity falls from 21.6 to below 0.5 after 19 ticks, about 0.3 s. It is
        // then zeroed so no small remainder carries into the next wheel event.
        if (Math.Abs(_scrollVelocity) < 0.5)
        {
            _scrollVelocity = 0;
            _scrollTimer?.Stop();
        }
    }

    private void NoteContentBox_RightClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Handling the event keeps any default context menu from appearing alongside this popup.
        e.Handled = true;

        var clickPos = e.GetPosition(NoteContentBox);
        ContextMenuPopup.HorizontalOffset = clickPos.X;
        ContextMenuPopup.VerticalOffset = clickPos.Y;

        // The menu is rebuilt from scratch on every right-click, and the keyboard selection index
        // is reset to the first row.
        ContextMenuList.Children.Clear();
        _popupSelectedIndex = 0;

        // Detect if the right-click landed inside a table cell
        var clickPointer = NoteContentBox.GetPositionFromPoint(clickPos, snapToText: true);
        // The lambdas below capture clickedCell, so each action targets the cell that was
        // right-clicked even though it runs later.
        var clickedCell = clickPointer != null ? FindAncestor<TableCell>(clickPointer.Parent) : null;
        if (clickedCell != null)
        {
            ContextMenuList.Children.Add(MakePopupSectionLabel("Table"));
            ContextMenuList.Children.Add(MakeContextMenuActionRow("＋", "Add row below", () => Table_AddRowBelow(clickedCell)));
            ContextMenuList.Children.Add(MakeContextMenuActionRow("－", "Remove row", () => Table_RemoveRow(clickedCell)));
            ContextMenuList.Children.Add(MakeContextMenuActionRow("＋", "Add column right", () => Table_AddColumnRight(clickedCell)));
            ContextMenuList.Children.Add(MakeContextMenuActionRow("－", "Remove column", () => Table_RemoveColumn(clickedCell)));
            ContextMenuList.Children.Add(new Border
            {
                Height = 1,
                Margin = new Thickness(8, 6, 8, 6),
                Background = (System.Windows.Media.Brush)Resources["DividerColor"]
            });
            ContextMenuList.Children.Add(MakeContextMenuActionRow("▦", "Cell fill…", () =>
            {
                // The first callback applies the picked colour as the cell fill. The second, given
                // with the "Reset" text, clears the fill to Transparent.
                OpenMiniColorPopup("Cell Fill", c =>
                {
                    clickedCell.Background = new SolidColorBrush(c);
                    SyncCurrentNoteFromEditor();
                }, () =>
                {
                    clickedCell.Background = Brushes.Transparent;
                    SyncCurrentNoteFromEditor();
                }, "Reset");
            }));
            ContextMenuList.Children.Add(MakeContextMenuActionRow("▤", "Cell border…", () =>
            {
                OpenMiniColorPopup("Cell Border", c =>
                {
                    clickedCell.BorderBrush = new SolidColorBrush(c);
                    clickedCell.BorderThickness = new Thickness(1);
                    SyncCurrentNoteFromEditor();
                }, () =>
                {
                    clickedCell.BorderBrush = Brushes.Transparent;
                    // Thickness stays at 1 with a transparent brush, so the cell keeps the same
                    // size as with a coloured border.
                    clickedCell.BorderThickness = new Thickness(1);
                    SyncCurrentNoteFromEditor();
                }, "Transparent");
            }));
            ContextMenuList.Children.Add(new Border
            {
                Height = 1,
                Margin = new Thickness(8, 6, 8, 6),
                Background = (System.Windows.Media.Brush)Resources["DividerColor"]
            });
        }

        // Commands are grouped only by consecutive runs of Category in the order AllSlashCommands
        // returns them. A category that appears again later starts a second pill.
        var filtered = AllSlashCommands().Where(c => c.Category != "Hidden").ToList();
        string? lastCat = null;
        StackPanel? currentPill = null;
        // rowIndex counts across all categories, so each row's index is its position in the whole
        // menu. Only the very first command is built selected.
        int rowIndex = 0;

        foreach (var cmd in filtered)
        {
            if (cmd.Category != lastCat)
            {
                lastCat = cmd.Category;
                currentPill = new StackPanel();
                // Each category gets a rounded background pill built from the PillBackground
                // colour at alpha 50, about 20% opacity. Its rows are added to currentPill.
                var pillBg = new Border
                {
                    CornerRadius = new CornerRadius(12),
                    Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(50,
                        ((SolidColorBrush)Resources["PillBackground"]).Color.R,
                        ((SolidColorBrush)Resources["PillBackground"]).Color.G,
                        ((SolidColorBrush)Resources["PillBackground"]).Color.B)),
                    Margin = new Thickness(4, 4, 4, 2),
                    Padding = new Thickness(2, 2, 2, 4),
                    Child = currentPill
                };
                if (cmd.Category != "Hidden")
                {
                    currentPill.Children.Add(new TextBlock
                    {
                        Text = cmd.Category.ToUpperInvariant(),
                        FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable Text, Segoe UI"),
                        FontSize = 9,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = (SolidColorBrush)Resources["SubtleText"],
                        Margin = new Thickness(10, 6, 0, 2)
                    });
                }
                ContextMenuList.Children.Add(pillBg);
            }

            // currentPill is never null here, because the first command always differs from the
            // initial null lastCat and so creates a pill.
            currentPill!.Children.Add(MakeContextMenuRow(cmd, rowIndex, selected: rowIndex == 0));
            rowIndex++;
        }

        ContextMenuPopup.IsOpen = true;
        // The popup is opened before PopInPopup runs on ContextMenuScale.
        PopInPopup(ContextMenuScale);
    }

    private Border MakeContextMenuActionRow(string icon, string label, Action onClick)
    {
        var row = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 6, 12, 6),
            Background = Brushes.Transparent,
            Cursor = System.Windows.Input.Cursors.Hand
        };

        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(new TextBlock
        {
            Text = icon,
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable Text, Segoe UI"),
            FontSize = 13,
            Width = 22,
            Foreground = (SolidColorBrush)Resources["SubtleText"],
            VerticalAlignment = VerticalAlignment.Center
        });
        panel.Children.Add(new TextBlock
        {
            Text = label,
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable Text, Segoe UI"),
            FontSize = 13,
            Foreground = (SolidColorBrush)Resources["PrimaryText"],
            VerticalAlignment = VerticalAlignment.Center
        });
        row.Child = panel;

        row.MouseEnter += (_, _) => row.Background = new SolidColorBrush(((SolidColorBrush)Resources["NoteCardSelectedBackground"]).Color);
        row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
        // The popup closes and the editor takes focus back before the action runs, so the action
        // starts with the editor focused.
        row.MouseLeftButtonDown += (_, _) =>
        {
            ContextMenuPopup.IsOpen = false;
            NoteContentBox.Focus();
            onClick();
        };
        return row;
    }

    // ── Context menu popup ────────────────────────────────────────────────────

    private static T? FindAncestor<T>(DependencyObject? d) where T : class
    {
        while (d != null)
        {
            if (d is T t) return t;
            // Flow content elements such as TableCell and Run are not Visuals, so their logical
            // Parent is followed. Everything else climbs the visual tree.
            d = d is FrameworkContentElement fce ? fce.Parent : VisualTreeHelper.GetParent(d);
        }
        return null;
    }

    /// <summary>
    /// Returns null unless the cell sits in the exact TableRow, TableRowGroup, Table nesting. If
    /// the cell is not found in its row's Cells, it is treated as column 0.
    /// </summary>
    private static (Table table, TableRowGroup group, TableRow row, int cellIndex)? GetTableContext(TableCell cell)
    {
        if (cell.Parent is not TableRow row) return null;
        if (row.Parent is not TableRowGroup group) return null;
        if (group.Parent is not Table table) return null;
        int idx = row.Cells.IndexOf(cell);
        if (idx < 0) idx = 0;
        return (table, group, row, idx);
    }

    private void Table_AddRowBelow(TableCell cell)
    {
        var ctx = GetTableContext(cell);
        if (ctx == null) return;
        var (_, group, row, _) = ctx.Value;
        int rowIdx = group.Rows.IndexOf(row);
        if (rowIdx < 0) return;

        var accent = ((SolidColorBrush)Resources["AccentBrush"]).Color;
        var borderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(60, accent.R, accent.G, accent.B));
        // The new row copies the clicked row's cell count, not that of any other row. Each empty
        // cell gets a one-pixel border at alpha 60 of the accent colour.
        int colCount = row.Cells.Count;

        var newRow = new TableRow();
        for (int i = 0; i < colCount; i++)
        {
            newRow.Cells.Add(new TableCell(new Paragraph(new Run("")))
            {
                BorderBrush = borderBrush,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 6, 10, 6)
            });
        }

        // Inserting at rowIdx + 1 places the row directly below. For a last row, that index equals
        // Count and the row is appended.
        group.Rows.Insert(rowIdx + 1, newRow);
        SyncCurrentNoteFromEditor();
    }

    private void Table_RemoveRow(TableCell cell)
    {
        var ctx = GetTableContext(cell);
        if (ctx == null) return;
        var (_, group, row, _) = ctx.Value;
        // At least one row always remains in the row group.
        if (group.Rows.Count <= 1) return; // don't remove the last row
        group.Rows.Remove(row);
        SyncCurrentNoteFromEditor();
    }

    private void Table_AddColumnRight(TableCell cell)
    {
        var ctx = GetTableContext(cell);
        if (ctx == null) return;
        var (table, group, _, cellIdx) = ctx.Value;

        var accent = ((SolidColorBrush)Resources["AccentBrush"]).Color;
        var borderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(60, accent.R, accent.G, accent.B));

        // Insert a cell into every existing row at position cellIdx + 1
        foreach (TableRow r in group.Rows)
        {
            int rowCellCount = r.Cells.Count;
            // Rows shorter than the clicked one get the cell appended. For example, with cellIdx
            // 2, a 3-cell row inserts at 3 and a 2-cell row clamps to 2.
            int insertAt = Math.Clamp(cellIdx + 1, 0, rowCellCount);
            r.Cells.Insert(insertAt, new TableCell(new Paragraph(new Run("")))
            {
                BorderBrush = borderBrush,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 6, 10, 6)
            });
        }

        // Add a matching TableColumn if needed
        int maxCells = group.Rows.Count > 0 ? group.Rows[0].Cells.Count : table.Columns.Count + 1;
        while (table.Columns.Count < maxCells)
            table.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        // Re-equalise widths
        foreach (TableColumn col in table.Columns)
            col.Width = new GridLength(1, GridUnitType.Star);

        SyncCurrentNoteFromEditor();
    }

    private void Table_RemoveColumn(TableCell cell)
    {
        var ctx = GetTableContext(cell);
        if (ctx == null) return;
        var (table, group, _, cellIdx) = ctx.Value;
        if (group.Rows.Count == 0) return;
        // The last-column guard checks only the first row.
        if (group.Rows[0].Cells.Count <= 1) return; // don't remove the last column

        foreach (TableRow r in group.Rows)
        {
            // The clicked row's index is removed from every row that is long enough. Shorter rows
            // are left unchanged.
            if (cellIdx >= 0 && cellIdx < r.Cells.Count)
                r.Cells.RemoveAt(cellIdx);
        }

        // Trim TableColumn definitions
        int newCount = group.Rows[0].Cells.Count;
        // Definitions are trimmed from the end until they match the first row's new cell count,
        // whichever column was removed.
        while (table.Columns.Count > newCount)
            table.Columns.RemoveAt(table.Columns.Count - 1);

        SyncCurrentNoteFromEditor();
    }
}
