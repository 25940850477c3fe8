/*
 * Provides three parts of the editor window: inserting web links into the rich-text box, switching
 * the active note, and keeping a version history for each note. SelectNote first writes pending
 * edits of the outgoing note and calls TryRecordSnapshot, then loads the new note with
 * _ignoreTextChange raised. TryRecordSnapshot compares plain-text lengths against
 * _lastSnapshotContent and hands qualifying changes to RecordSnapshot, which keeps a newest-first
 * list per note id in _noteHistory. The side panel is opened and closed by animating grid column
 * widths, and RefreshHistoryPanel rebuilds every card from that list. RestoreSnapshot loads a
 * chosen version and moves _lastSnapshotContent and _currentSnapshotId to it, so the panel marks
 * it as current.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Documents;
using System.Windows.Threading;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;
using TextWrapping = System.Windows.TextWrapping;
using FontWeights = System.Windows.FontWeights;
using Cursors = System.Windows.Input.Cursors;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using FontFamily = System.Windows.Media.FontFamily;
using Point = System.Windows.Point;
using Orientation = System.Windows.Controls.Orientation;

namespace CysaTra
{
    public partial class MainWindow : Window
    {
        // ── Links ─────────────────────────────────────────────────────────────
        private void Format_InsertLink(object s, RoutedEventArgs e)
        {
            NoteContentBox.Focus();
            // The selection is read before the prompt opens, so the highlighted words become the
            // link label.
            string selectedText = NoteContentBox.Selection.IsEmpty ? "" : NoteContentBox.Selection.Text;
            string? url = PromptString("Insert Link", "URL:", "https://");
            // A cancelled or blank prompt returns before anything in the document changes.
            if (string.IsNullOrWhiteSpace(url)) return;
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                url = "https://" + url;
            // With no selection, or only whitespace selected, the URL itself is shown as the
            // label.
            string displayText = string.IsNullOrWhiteSpace(selectedText) ? url : selectedText;
            // new Uri throws UriFormatException on malformed input; that exception lands in the
            // catch below, before the document has been touched.
            try
            {
                var link = new Hyperlink(new Run(displayText))
                {
                    NavigateUri = new Uri(url),
                    Foreground = (Brush)Resources["AccentBrush"]
                };
                // UseShellExecute must be true for a URL to open in the default browser, because
                // .NET 8 defaults it to false.
                link.RequestNavigate += (_, nav) =>
                    Process.Start(new ProcessStartInfo { FileName = nav.Uri.AbsoluteUri, UseShellExecute = true });

                // Clearing the selected text first means the link replaces those words instead of
                // appearing next to them.
                if (!NoteContentBox.Selection.IsEmpty)
                    NoteContentBox.Selection.Text = "";

                // The link is appended as the last inline of the paragraph that holds the caret,
                // not split into the text at the caret position.
                var para = NoteContentBox.CaretPosition.GetInsertionPosition(LogicalDirection.Forward).Paragraph;
                // When the caret is not inside a paragraph, for example in an empty document, a
                // new paragraph is added at the end of the document to hold the link.
                if (para == null)
                {
                    para = new Paragraph();
                    NoteContentBox.Document.Blocks.Add(para);
                }
                para.Inlines.Add(link);
                // The caret is moved past the link's end so typing continues after it.
                NoteContentBox.CaretPosition = link.ElementEnd;

                if (_currentNote != null)
                {
                    // Content is written back at once rather than left to the sync timer, so the
                    // link counts as an unsaved change straight away.
                    _currentNote.Content = GetRtf(NoteContentBox);
                    _currentNote.Modified = DateTime.Now;
                    MarkUnsaved();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not insert link:\n" + ex.Message, "CysaTra",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // ── Note selection ────────────────────────────────────────────────────
        private void SelectNote(Note note)
        {
            // Flush pending edits of the outgoing note before switching.
            if (_rtfSyncTimer.IsEnabled)
            {
                // A running sync timer means the outgoing note's Content does not yet hold the
                // latest edits; writing it now keeps them from being lost when the editor is
                // reloaded below.
                _rtfSyncTimer.Stop();
                if (_currentNote != null)
                {
                    _currentNote.Content = GetRtf(NoteContentBox);
                    SyncChecklistRecords();
                }
            }
            // Pending date-chip work is finished against the outgoing document before its content
            // is replaced.
            if (_dateChipTimer.IsEnabled)
            {
                _dateChipTimer.Stop();
                InsertDateChipsInDocument(true);
            }
            // This must run before _currentNote changes, while the editor still shows the outgoing
            // note, so any snapshot is filed under that note.
            TryRecordSnapshot();

            _currentNote = note;
            // The flag stays raised while the title and content load, so code that checks it can
            // tell the load apart from typing.
            _ignoreTextChange = true;
            NoteTitleBox.Text = note.Title;
            NoteTitleBox.FontFamily = new FontFamily(note.TitleFontFamily);
            SetRtf(NoteContentBox, note.Content);
            _ignoreTextChange = false;
            // Checklist handlers are attached after SetRtf because the loaded content is a new set
            // of document elements.
            ReattachChecklistHandlers();
            RestoreChecklistCircles(note);

            // The work is queued at Loaded priority so it runs after the new document is laid out;
            // the reference check drops it if another note was selected in the meantime, for
            // example after quick clicks on A and then B.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                if (!ReferenceEquals(_currentNote, note)) return;
                _ignoreTextChange = true;
                try { ReattachDateChipHandlers(); }
                finally { _ignoreTextChange = false; }
            }));

            // The baseline is the note as loaded, so the first automatic snapshot needs a
            // noticeable change from it; a null _currentSnapshotId makes the newest history entry
            // count as current.
            _lastSnapshotContent = note.Content;
            _currentSnapshotId = null;
            // Hover and adorner state belongs to the outgoing document's images, so it is cleared
            // before new handlers are attached.
            if (_hoveredImage != null)
            {
                HideImageResizeAdorner(_hoveredImage);
                _hoveredImage = null;
            }
            if (_imageToolsPopup != null) _imageToolsPopup.IsOpen = false;

            ReattachImageHandlers();
            ReattachNoteLinkHandlers();
            UpdateWordCount();
            RefreshAttachmentsUI();
            RefreshFlowerEmojiUI();
            RefreshSidebar("");
            // The panel is rebuilt only while it is open, so it lists the newly selected note's
            // versions.
            if (_historyPanelOpen) RefreshHistoryPanel();
        }

        // ── Versions / History ────────────────────────────────────────────────
        // Records an automatic snapshot only when the text changed noticeably:
        // at least 25 characters or 10 % of its length.
        private void TryRecordSnapshot()
        {
            // With no note, or while a restore is loading content, nothing is recorded.
            if (_currentNote == null) return;
            if (_isRestoringSnapshot) return;
            string rtf = GetRtf(NoteContentBox);
            string currentText = PlainText(rtf).Trim();
            string lastText = PlainText(_lastSnapshotContent).Trim();
            // Trimmed text shorter than 10 characters is never snapshotted automatically.
            if (currentText.Length < 10) return;
            // Only lengths are compared, so an edit that keeps the same length never triggers a
            // snapshot. Example: 200 → 215 gives diff 15 and ratio 0.07, skipped; 50 → 56 gives
            // diff 6 and ratio 0.107, recorded.
            int diff = Math.Abs(currentText.Length - lastText.Length);
            int longest = Math.Max(currentText.Length, lastText.Length);
            // Given the length check above, longest is at least 10 here, so the zero fallback does
            // not occur on this path.
            double ratio = longest > 0 ? (double)diff / longest : 0d;
            if (diff < 25 && ratio < 0.1) return;
            // The baseline moves to this content, so the next comparison measures from the version
            // just recorded.
            _lastSnapshotContent = rtf;
            RecordSnapshot(_currentNote, rtf, false);
        }

        // Newest first, capped at 60 entries per note.
        private void RecordSnapshot(Note note, string content, bool isManual = false)
        {
            // A note's list is created the first time a snapshot is recorded for its Id.
            if (!_noteHistory.TryGetValue(note.Id, out var list))
            {
                list = new List<NoteSnapshot>();
                _noteHistory[note.Id] = list;
            }
            string text = PlainText(content).Trim();
            // An automatic snapshot whose plain text matches the newest entry is skipped, even if
            // its formatting differs; a manual one is always added.
            if (list.Count > 0 && PlainText(list[0].Content).Trim() == text && !isManual) return;
            // Inserting at index 0 keeps the list newest-first, which the panel relies on for day
            // grouping and for treating entry 0 as current. Title is copied as it is when the
            // snapshot is taken.
            list.Insert(0, new NoteSnapshot
            {
                Timestamp = DateTime.Now,
                Content = content,
                Title = note.Title,
                IsManual = isManual
            });
            while (list.Count > 60) list.RemoveAt(list.Count - 1);
            // The new entry is the current version, also after a restore had marked an older one.
            _currentSnapshotId = null;
            // The panel is rebuilt so the new card appears at the top when it is showing.
            if (_historyPanelOpen) RefreshHistoryPanel();
        }

        private void TimelineBtn_MouseEnter(object s, MouseEventArgs e)
        {
            AnimateScale(TimelineBtnScale, 1.12, new Duration(TimeSpan.FromMilliseconds(180)), 0, 0);
        }

        private void TimelineBtn_MouseLeave(object s, MouseEventArgs e)
        {
            AnimateScale(TimelineBtnScale, 1.0, new Duration(TimeSpan.FromMilliseconds(220)), 0, 0);
        }

        private void TimelineBtn_Click(object s, MouseButtonEventArgs e)
        {
            // Marking the click handled stops it from bubbling to parent elements.
            e.Handled = true;
            AnimateScale(TimelineBtnScale, 1.0, new Duration(TimeSpan.FromMilliseconds(90)), 1.14, 70);
            // A snapshot is attempted before the panel toggles, so recent noticeable edits appear
            // as a version when it opens.
            TryRecordSnapshot();
            ToggleHistoryPanel();
        }

        private void HistoryClose_Click(object s, MouseButtonEventArgs e)
        {
            e.Handled = true;
            CloseHistoryPanel();
        }

        private void HistoryCloseBtn_MouseEnter(object s, MouseEventArgs e)
        {
            // A new brush is built from the resource's color, so the shared resource brush is
            // never assigned to this border.
            if (s is Border border)
                border.Background = new SolidColorBrush(((SolidColorBrush)Resources["PillButtonHover"]).Color);
        }

        private void HistoryCloseBtn_MouseLeave(object s, MouseEventArgs e)
        {
            if (s is Border border)
                border.Background = new SolidColorBrush(((SolidColorBrush)Resources["PillBackground"]).Color);
        }

        private void ToggleHistoryPanel()
        {
            // The _historyPanelOpen flag alone decides whether the click opens or closes the
            // panel.
            if (_historyPanelOpen) { CloseHistoryPanel(); return; }
            OpenHistoryPanel();
        }

        private void OpenHistoryPanel()
        {
            // The flag is set before the animations start, so other code sees the panel as open at
            // once; RefreshHistoryPanel is handed to the panel column's animation.
            _historyPanelOpen = true;
            HistoryPanel.Visibility = Visibility.Visible;
            HistoryDivider.Visibility = Visibility.Visible;
            AnimateColumnWidth(HistoryDividerColumn, 8, TimeSpan.FromMilliseconds(260), false, null);
            // The panel column opens to 280 and the divider column to 8.
            AnimateColumnWidth(HistoryPanelColumn, 280, TimeSpan.FromMilliseconds(260), false, RefreshHistoryPanel);
        }

        private void CloseHistoryPanel()
        {
            // The flag clears at once, but both elements are collapsed only in the callback passed
            // to the closing width animation.
            _historyPanelOpen = false;
            AnimateColumnWidth(HistoryDividerColumn, 0, TimeSpan.FromMilliseconds(200), false, null);
            AnimateColumnWidth(HistoryPanelColumn, 0, TimeSpan.FromMilliseconds(200), false, () =>
            {
                HistoryPanel.Visibility = Visibility.Collapsed;
                HistoryDivider.Visibility = Visibility.Collapsed;
            });
        }

        /// <summary>
        /// Tweens a column's width from its current width to `to` over `dur` (ease-out), frame by
        /// frame, then calls onCompleted. `instant` sets the width at once. A new call on the same
        /// column stops the one still running there.
        /// </summary>
        private void AnimateColumnWidth(ColumnDefinition col, double to, TimeSpan dur, bool instant, Action? onCompleted)
        {
            if (_columnAnimations.Remove(col, out var running)) CompositionTarget.Rendering -= running;
            if (instant || dur <= TimeSpan.Zero) { col.Width = new GridLength(to); onCompleted?.Invoke(); return; }
            double from = col.ActualWidth;
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var started = DateTime.Now;
            EventHandler? tick = null;
            tick = (_, _) =>
            {
                double t = Math.Min(1.0, (DateTime.Now - started).TotalMilliseconds / dur.TotalMilliseconds);
                col.Width = new GridLength(from + (to - from) * ease.Ease(t));
                if (t < 1.0) return;
                CompositionTarget.Rendering -= tick;
                _columnAnimations.Remove(col);
                onCompleted?.Invoke();
            };
            _columnAnimations[col] = tick;
            CompositionTarget.Rendering += tick;
        }

        private void RefreshHistoryPanel()
        {
            // The list is rebuilt from scratch on every call and is cleared before the null check,
            // so it is left empty when no note is active.
            HistoryListPanel.Children.Clear();
            if (_currentNote == null) return;

            var font = new FontFamily("Segoe UI Variable Text, Segoe UI");
            var primaryBrush = (SolidColorBrush)Resources["PrimaryText"];
            var subtleBrush = (SolidColorBrush)Resources["SubtleText"];
            var accent = (SolidColorBrush)Resources["AccentBrush"];
            // AccentAlpha keeps the accent's RGB and swaps only the alpha; for example, 30 gives
            // the faint fill and 80 the border of the save button.
            Color AccentAlpha(byte alpha) => Color.FromArgb(alpha, accent.Color.R, accent.Color.G, accent.Color.B);

            // "Save Version Now" button
            var saveScale = new ScaleTransform(1, 1);
            var saveBtn = new Border
            {
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(0, 10, 0, 10),
                Margin = new Thickness(0, 0, 0, 14),
                Background = new SolidColorBrush(AccentAlpha(30)),
                BorderBrush = new SolidColorBrush(AccentAlpha(80)),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = saveScale
            };
            var saveContent = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            saveContent.Children.Add(new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M12,5 L12,19 M5,12 L12,5 L19,12"),
                Stroke = accent,
                StrokeThickness = 1.8,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Width = 13,
                Height = 13,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(0, 0, 7, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            saveContent.Children.Add(new TextBlock
            {
                Text = "Save Version Now",
                FontFamily = font,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = accent,
                VerticalAlignment = VerticalAlignment.Center
            });
            saveBtn.Child = saveContent;
            saveBtn.MouseEnter += (_, _) =>
            {
                saveBtn.Background = new SolidColorBrush(AccentAlpha(55));
                AnimateScale(saveScale, 1.03, new Duration(TimeSpan.FromMilliseconds(140)), 0, 0);
            };
            saveBtn.MouseLeave += (_, _) =>
            {
                saveBtn.Background = new SolidColorBrush(AccentAlpha(30));
                AnimateScale(saveScale, 1.0, new Duration(TimeSpan.FromMilliseconds(180)), 0, 0);
            };
            // On press, the preview handler shrinks the button to 0.95, then the bubbling handler
            // below animates it back.
            saveBtn.PreviewMouseLeftButtonDown += (_, _) =>
                AnimateScale(saveScale, 0.95, new Duration(TimeSpan.FromMilliseconds(70)), 0, 0);
            saveBtn.MouseLeftButtonDown += (_, me) =>
            {
                me.Handled = true;
                AnimateScale(saveScale, 1.0, new Duration(TimeSpan.FromMilliseconds(80)), 1.06, 55);
                // A manual save always adds an entry, even when the text is unchanged, and resets
                // the baseline so automatic snapshots measure from here.
                if (_currentNote != null)
                {
                    RecordSnapshot(_currentNote, GetRtf(NoteContentBox), true);
                    _lastSnapshotContent = GetRtf(NoteContentBox);
                    ShowQuickToast("Version saved ✓", 800);
                }
            };
            HistoryListPanel.Children.Add(saveBtn);

            // The empty-state message shows only when the note has no list or an empty one, and
            // the save button stays above it.
            if (!_noteHistory.TryGetValue(_currentNote.Id, out var snapshots) || snapshots.Count == 0)
            {
                HistoryListPanel.Children.Add(new TextBlock
                {
                    Text = "No history yet. Keep editing — versions are saved automatically.",
                    FontFamily = font,
                    FontSize = 11,
                    Foreground = subtleBrush,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(4, 0, 4, 0),
                    LineHeight = 18
                });
                return;
            }

            string? lastDayLabel = null;
            for (int i = 0; i < snapshots.Count; i++)
            {
                var snap = snapshots[i];
                // The index is copied into a local because every iteration of a for loop shares
                // one i; capturing i in the click handler would see its final value.
                int index = i;
                // A card is current when it matches the restored snapshot id, or, when nothing has
                // been restored, when it is the newest entry.
                bool isCurrent = snap.Id == _currentSnapshotId || (_currentSnapshotId == null && i == 0);

                // Day header whenever the day changes
                string dayLabel = snap.Timestamp.Date == DateTime.Today ? "Today"
                    : snap.Timestamp.Date == DateTime.Today.AddDays(-1) ? "Yesterday"
                    : snap.Timestamp.ToString("MMMM d, yyyy");
                // Because the list is newest-first, a header is added only where the label differs
                // from the previous card's label, so each day appears once.
                if (dayLabel != lastDayLabel)
                {
                    lastDayLabel = dayLabel;
                    HistoryListPanel.Children.Add(new TextBlock
                    {
                        Text = dayLabel,
                        FontFamily = font,
                        FontSize = 10,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = subtleBrush,
                        Margin = new Thickness(4, i == 0 ? 0 : 8, 0, 6)
                    });
                }

                // cardColor is kept so MouseLeave restores the card's own color, whether current
                // or not.
                Color cardColor = isCurrent
                    ? AccentAlpha(28)
                    : ((SolidColorBrush)Resources["NoteCardBackground"]).Color;
                var card = new Border
                {
                    CornerRadius = new CornerRadius(14),
                    Padding = new Thickness(14, 12, 14, 12),
                    Margin = new Thickness(0, 0, 0, 7),
                    Background = new SolidColorBrush(cardColor),
                    BorderBrush = isCurrent
                        ? new SolidColorBrush(AccentAlpha(90))
                        : new SolidColorBrush(Color.FromArgb(0, 0, 0, 0)),
                    BorderThickness = new Thickness(1.5),
                    Cursor = Cursors.Hand
                };
                card.MouseEnter += (_, _) =>
                    card.Background = new SolidColorBrush(((SolidColorBrush)Resources["NoteCardHover"]).Color);
                card.MouseLeave += (_, _) =>
                    card.Background = new SolidColorBrush(cardColor);

                string timeText = snap.Timestamp.ToString("h:mm tt");
                // Line breaks become spaces, and text longer than 65 characters is cut: a
                // 100-character note shows its first 65 characters plus "…".
                string preview = PlainText(snap.Content).Replace("\r\n", " ").Replace("\n", " ").Trim();
                if (preview.Length > 65) preview = preview.Substring(0, 65) + "…";

                var body = new StackPanel();
                var headerRow = new Grid();
                headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var timeBlock = new TextBlock
                {
                    Text = timeText,
                    FontFamily = font,
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = primaryBrush,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(timeBlock, 0);
                headerRow.Children.Add(timeBlock);
                if (isCurrent)
                {
                    var currentPill = new Border
                    {
                        CornerRadius = new CornerRadius(8),
                        Padding = new Thickness(7, 3, 7, 3),
                        Background = new SolidColorBrush(accent.Color),
                        VerticalAlignment = VerticalAlignment.Center,
                        Child = new TextBlock
                        {
                            Text = "Current",
                            FontFamily = font,
                            FontSize = 9,
                            FontWeight = FontWeights.SemiBold,
                            Foreground = Brushes.White
                        }
                    };
                    Grid.SetColumn(currentPill, 1);
                    headerRow.Children.Add(currentPill);
                }
                body.Children.Add(headerRow);

                // Snapshots with blank plain text show only the time row.
                if (!string.IsNullOrWhiteSpace(preview))
                {
                    body.Children.Add(new TextBlock
                    {
                        Text = preview,
                        FontFamily = font,
                        FontSize = 11,
                        Foreground = subtleBrush,
                        Margin = new Thickness(0, 5, 0, 0),
                        TextWrapping = TextWrapping.Wrap,
                        LineHeight = 17
                    });
                }
                card.Child = body;
                // The click passes the full list and the card's index along with the snapshot to
                // the diff popup. It opens on the release of a press made on this card: the popup
                // closes on a button release outside it.
                card.MouseLeftButtonDown += (_, me) => { me.Handled = true; card.CaptureMouse(); };
                card.MouseLeftButtonUp += (_, me) =>
                {
                    if (!card.IsMouseCaptured) return;
                    me.Handled = true;
                    card.ReleaseMouseCapture();
                    OpenSnapshotDiffPopup(snap, index, snapshots);
                };
                HistoryListPanel.Children.Add(card);
            }
        }

        private void RestoreSnapshot(NoteSnapshot snap)
        {
            if (_currentNote == null) return;
            // Both flags stay raised while SetRtf loads the old content, so TryRecordSnapshot
            // returns early during the load.
            _isRestoringSnapshot = true;
            _ignoreTextChange = true;
            SetRtf(NoteContentBox, snap.Content);
            _ignoreTextChange = false;
            _isRestoringSnapshot = false;
            ReattachAfterReload(_currentNote);
            // The note's content, the baseline and the current id all move to the restored
            // version, so no automatic snapshot fires until a further noticeable edit and the
            // panel marks this card as Current.
            _currentNote.Content = snap.Content;
            _currentNote.Modified = DateTime.Now;
            _lastSnapshotContent = snap.Content;
            _currentSnapshotId = snap.Id;
            // RefreshHistoryPanel is called here even when the panel is closed, so the list is
            // rebuilt either way.
            MarkUnsaved();
            RefreshHistoryPanel();
            ShowQuickToast("Restored ✓", 900);
        }

        /// <summary>
        /// A reload of the open note (a restored version, an undone Replace All) drops the
        /// checklist circles, date chips and image and link handlers; these are the passes that
        /// SelectNote runs after its load.
        /// </summary>
        private void ReattachAfterReload(Note note)
        {
            ReattachChecklistHandlers();
            RestoreChecklistCircles(note);
            ReattachDateChipHandlers();
            ReattachImageHandlers();
            ReattachNoteLinkHandlers();
        }

        /// <summary>
        /// Shows the chosen version's text beside the note's current text, over the editor. Restore
        /// closes the popup and rolls the note back through RestoreSnapshot; Close or a click
        /// outside leaves the note as it is. index and snapshots locate the card in the
        /// newest-first list, so the header can tell the newest version apart.
        /// </summary>
        private void OpenSnapshotDiffPopup(NoteSnapshot snap, int index, List<NoteSnapshot> snapshots)
        {
            var font = new FontFamily("Segoe UI Variable Text, Segoe UI");
            var primaryBrush = (SolidColorBrush)Resources["PrimaryText"];
            var subtleBrush = (SolidColorBrush)Resources["SubtleText"];
            var popup = new Popup
            {
                PlacementTarget = NoteContentBox,
                Placement = PlacementMode.Center,
                AllowsTransparency = true,
                StaysOpen = false
            };

            // One column: a caption over a scrollable, read-only copy of the text.
            UIElement MakeColumn(string caption, string text)
            {
                var col = new StackPanel { Width = 300, Margin = new Thickness(6, 0, 6, 0) };
                col.Children.Add(new TextBlock
                {
                    Text = caption, FontFamily = font, FontSize = 11, FontWeight = FontWeights.SemiBold,
                    Foreground = subtleBrush, Margin = new Thickness(2, 0, 0, 6)
                });
                col.Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(10),
                    Background = new SolidColorBrush(((SolidColorBrush)Resources["PillBackground"]).Color),
                    Child = new ScrollViewer
                    {
                        Height = 320,
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        Content = new TextBlock
                        {
                            Text = text, FontFamily = font, FontSize = 12, Foreground = primaryBrush,
                            TextWrapping = TextWrapping.Wrap, LineHeight = 18
                        }
                    }
                });
                return col;
            }

            var columns = new StackPanel { Orientation = Orientation.Horizontal };
            columns.Children.Add(MakeColumn(
                $"{(index == 0 ? "Newest version" : "Version")} · {snap.Timestamp:MMMM d, h:mm tt}  ({index + 1} of {snapshots.Count})",
                PlainText(snap.Content).Trim()));
            columns.Children.Add(MakeColumn("Current text", PlainText(GetRtf(NoteContentBox)).Trim()));

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 14, 6, 0)
            };
            buttons.Children.Add(MakePopupButton("Close", () => popup.IsOpen = false, isPrimary: false));
            buttons.Children.Add(new Border { Width = 8, Background = Brushes.Transparent });
            buttons.Children.Add(MakePopupButton("Restore this version", () =>
            {
                popup.IsOpen = false;
                RestoreSnapshot(snap);
            }, isPrimary: true));

            var body = new StackPanel();
            body.Children.Add(columns);
            body.Children.Add(buttons);
            popup.Child = new Border
            {
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(12, 14, 12, 14),
                Background = (SolidColorBrush)Resources["WindowBackground"],
                BorderBrush = (SolidColorBrush)Resources["DividerColor"],
                BorderThickness = new Thickness(1),
                Child = body
            };
            popup.IsOpen = true;
        }
    }
}
