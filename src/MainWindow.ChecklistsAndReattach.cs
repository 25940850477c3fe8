/*
 * Handles the editor's rich-text behaviour. Toolbar handlers return focus to the editor before
 * running alignment or list-type commands. A hit-test walk turns clicks on round checklist markers
 * into a toggle of the paragraph's checked state and strikethrough, then stores the regenerated
 * content on the current note. After a reload, three reattach passes walk the FlowDocument:
 * checklist paragraphs get their circle tag back and take their checked state from the first run's
 * strikethrough; images are tagged in document order and given drag and double-click handlers;
 * telvator: hyperlinks get click navigation and hover popups. The image and hyperlink walkers share
 * the same recursion over paragraphs, sections, lists and tables.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Media;
using Cursors = System.Windows.Input.Cursors;
using DataObject = System.Windows.DataObject;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MouseButtonState = System.Windows.Input.MouseButtonState;
using Path = System.Windows.Shapes.Path;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using DragDropEffects = System.Windows.DragDropEffects;
using Geometry = System.Windows.Media.Geometry;
using PenLineCap = System.Windows.Media.PenLineCap;
using PenLineJoin = System.Windows.Media.PenLineJoin;
using Stretch = System.Windows.Media.Stretch;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace CysaTra
{
    public partial class MainWindow : Window
    {
        private void TextColorReset_Click(object sender, MouseButtonEventArgs e)
        {
        }

        private void Highlight_Click(object sender, MouseButtonEventArgs e)
        {
        }

        private void HighlightReset_Click(object sender, MouseButtonEventArgs e)
        {
        }

        private void Format_AlignLeft(object s, RoutedEventArgs e)
        {
            // Focus goes back to the editor before the command runs, so the command applies to the
            // editor's own caret and selection.
            NoteContentBox.Focus();
            EditingCommands.AlignLeft.Execute(null, NoteContentBox);
        }

        private void Format_AlignCenter(object s, RoutedEventArgs e)
        {
            NoteContentBox.Focus();
            EditingCommands.AlignCenter.Execute(null, NoteContentBox);
        }

        private void Format_BulletList(object s, RoutedEventArgs e)
        {
            NoteContentBox.Focus();
            SetBlockType(BlockType.BulletList);
        }

        private void Format_NumberedList(object s, RoutedEventArgs e)
        {
            NoteContentBox.Focus();
            SetBlockType(BlockType.NumberedList);
        }

        private void Format_Checklist(object s, RoutedEventArgs e)
        {
            NoteContentBox.Focus();
            SetBlockType(BlockType.Checklist);
        }

        // ── Checklist circle click ─────────────────────────────────────────
        private void NoteContentBox_ChecklistClick(object sender, MouseButtonEventArgs e)
        {
            // Walk up the visual tree from the hit point looking for a checklist circle
            var pos = e.GetPosition(NoteContentBox);
            // Hit-testing from the editor returns the deepest hit-testable visual under the
            // pointer. The check Path is not hit-testable, so a click on the tick lands on the
            // Border or something below it, and the loop climbs parents until it finds a tagged
            // Border or reaches the editor.
            var hit = VisualTreeHelper.HitTest(NoteContentBox, pos);
            DependencyObject? source = hit?.VisualHit;

            while (source != null && source != NoteContentBox)
            {
                // Any tag starting with "checklist:" counts; MakeCheckCircle and
                // ReattachChecklistHandlers both set "checklist:circle".
                if (source is Border b && b.Tag is string tag && tag.StartsWith("checklist:"))
                {
                    // The event is marked handled as soon as a circle is found, even when no
                    // paragraph owns it, so handlers further along this press's route do not
                    // receive it.
                    e.Handled = true;
                    var para = FindChecklistParagraphForCircle(b);
                    if (para != null)
                    {
                        // A paragraph whose Tag is not a BlockTag counts as unchecked, so the
                        // first click on it checks it.
                        bool currentlyChecked = (para.Tag as BlockTag)?.Checked ?? false;
                        SetCheckCircle(para, !currentlyChecked);
                        if (_currentNote != null)
                        {
                            // Content is regenerated from the whole document after the toggle, so
                            // the stored text carries the new strikethrough. With no current note,
                            // the change stays on screen only.
                            _currentNote.Content = GetRtf(NoteContentBox);
                            _currentNote.Modified = DateTime.Now;
                            SyncChecklistRecords();
                            MarkUnsaved();
                        }
                    }
                    break;
                }
                source = VisualTreeHelper.GetParent(source);
            }
        }

        /// <summary>
        /// Matches by reference and only looks at the first inline of top-level paragraphs. A
        /// circle inside a list, table or section, or not in first position, returns null, and the
        /// click is then handled without any toggle.
        /// </summary>
        private Paragraph? FindChecklistParagraphForCircle(Border circle)
        {
            foreach (var block in NoteContentBox.Document.Blocks.OfType<Paragraph>())
            {
                if (block.Inlines.FirstInline is InlineUIContainer { Child: Border b } && b == circle)
                    return block;
            }
            return null;
        }

        // ── Checklist circle helpers ───────────────────────────────────────
        private Border MakeCheckCircle(bool isChecked)
        {
            // These casts throw InvalidCastException if either resource is not a SolidColorBrush.
            var accentColor = ((SolidColorBrush)Resources["AccentBrush"]).Color;
            var subtleColor = ((SolidColorBrush)Resources["SubtleText"]).Color;

            // A 16×16 box with corner radius 8 draws a full circle. The unchecked border is
            // SubtleText at alpha 140 of 255, about 55% opacity. The tag is what the click
            // handler's prefix test matches.
            var circle = new Border
            {
                Width = 16, Height = 16,
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1.5),
                Background = isChecked
                    ? new SolidColorBrush(accentColor)
                    : Brushes.Transparent,
                BorderBrush = isChecked
                    ? new SolidColorBrush(accentColor)
                    : new SolidColorBrush(Color.FromArgb(140, subtleColor.R, subtleColor.G, subtleColor.B)),
                Cursor = Cursors.Hand,
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Tag = "checklist:circle"
            };

            // Having a Child is the circle's own record of being checked; the hover handlers read
            // it rather than the paragraph's tag.
            if (isChecked)
                circle.Child = MakeCheckPath();

            // Pointer-events:none on the path so clicks always reach the Border
            // Real click is handled via PreviewMouseLeftButtonDown on the RichTextBox

            circle.MouseEnter += (_, _) =>
            {
                // Colours are read from resources on each hover, so a theme change made after
                // creation is picked up. Hover raises the border to alpha 220 and, only for an
                // unchecked circle, adds a faint fill at alpha 30.
                var ac = ((SolidColorBrush)Resources["AccentBrush"]).Color;
                circle.BorderBrush = new SolidColorBrush(Color.FromArgb(220, ac.R, ac.G, ac.B));
                if (circle.Child == null)
                    circle.Background = new SolidColorBrush(Color.FromArgb(30, ac.R, ac.G, ac.B));
            };

            circle.MouseLeave += (_, _) =>
            {
                // Leave restores the resting look for the current state, deciding checked from
                // whether a check Path is present.
                var ac = ((SolidColorBrush)Resources["AccentBrush"]).Color;
                var sc = ((SolidColorBrush)Resources["SubtleText"]).Color;
                bool isChecked = circle.Child != null;
                circle.BorderBrush = isChecked
                    ? new SolidColorBrush(ac)
                    : new SolidColorBrush(Color.FromArgb(140, sc.R, sc.G, sc.B));
                circle.Background = isChecked
                    ? new SolidColorBrush(ac)
                    : Brushes.Transparent;
            };

            return circle;
        }

        private static Path MakeCheckPath()
        {
            // The tick is drawn in a 16-unit space and scaled uniformly into a 10×10 box centred
            // in the circle. IsHitTestVisible false keeps it out of hit tests, so clicks pass to
            // the Border.
            var path = new Path
            {
                Data = Geometry.Parse("M3.5,8 L6.5,11 L12.5,5"),
                Stroke = Brushes.White,
                StrokeThickness = 1.5,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Stretch = Stretch.Uniform,
                Width = 10, Height = 10,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false
            };
            return path;
        }

        private void SetCheckCircle(Paragraph para, bool isChecked)
        {
            // A fresh checklist BlockTag replaces whatever tag the paragraph had, and the click
            // handler reads it for the next toggle.
            para.Tag = new BlockTag(BlockType.Checklist, isChecked);

            // Only a Border that is the first inline is restyled; a paragraph without one still
            // gets its new tag and its run styling.
            if (para.Inlines.FirstInline is InlineUIContainer
                { Child: Border circle })
            {
                var ac = ((SolidColorBrush)Resources["AccentBrush"]).Color;
                var sc = ((SolidColorBrush)Resources["SubtleText"]).Color;
                circle.Background = isChecked ? new SolidColorBrush(ac) : Brushes.Transparent;
                circle.BorderBrush = isChecked
                    ? new SolidColorBrush(ac)
                    : new SolidColorBrush(Color.FromArgb(140, sc.R, sc.G, sc.B));
                // A new Path is built each time because a visual element can have only one parent.
                circle.Child = isChecked ? MakeCheckPath() : null;
            }

            // Only direct Run children are styled; runs nested inside Spans or Hyperlinks keep
            // their decorations and colour.
            foreach (var run in para.Inlines.OfType<Run>())
            {
                // Unchecking sets TextDecorations to null, which also clears any underline or
                // other decoration the run had.
                run.TextDecorations = isChecked ? TextDecorations.Strikethrough : null;
                run.Foreground = isChecked
                    ? (SolidColorBrush)Resources["SubtleText"]
                    : (SolidColorBrush)Resources["PrimaryText"];
            }
        }

        private void WireCheckCircleClick(Border circle, Paragraph para)
        {
            // No-op: clicks are routed via PreviewMouseLeftButtonDown on the RichTextBox.
            // Individual circle Click handlers are not needed and would conflict.
        }

        // Re-sync checklist paragraph state from the document after a reload.

        private void ReattachChecklistHandlers()
        {
            // The flag stays raised only while these edits run. The finally block lowers it even
            // if a step throws.
            _ignoreTextChange = true;
            try
            {
                foreach (var block in NoteContentBox.Document.Blocks.OfType<Paragraph>())
                {
                    // Any paragraph opening with a Border inside an InlineUIContainer is treated
                    // as a checklist item, whatever its earlier tag. The tag string is set again
                    // so the click handler's prefix test matches after a reload.
                    if (block.Inlines.FirstInline is InlineUIContainer { Child: Border circle })
                    {
                        circle.Tag = "checklist:circle";
                        // Strip leading space from text run
                        var run = block.Inlines.OfType<Run>().FirstOrDefault();
                        // Only the first run's leading spaces are trimmed; for example, "  Buy
                        // milk" becomes "Buy milk".
                        if (run != null && run.Text.StartsWith(" "))
                            run.Text = run.Text.TrimStart(' ');

                        // Restore checked state from strikethrough
                        bool isStruck = run?.TextDecorations?.Contains(TextDecorations.Strikethrough[0]) ?? false;
                        // Checked state is rebuilt only from whether the first run carries
                        // strikethrough. A paragraph with no run comes back unchecked.
                        block.Tag = new BlockTag(BlockType.Checklist, isStruck);
                        // SetCheckCircle writes the same tag again and redraws the circle and the
                        // runs to match the state.
                        SetCheckCircle(block, isStruck);
                    }
                }
            }
            finally { _ignoreTextChange = false; }
        }

        // ── Image helpers ──────────────────────────────────────────────────

        private void ReattachImageHandlers()
        {
            // Pre-pass: tag every image in document order and attach behaviors.
            int imageIdx = 0;
            // Each image gets a tag holding its zero-based position, so the third image becomes
            // __telvator_idx_2. AttachImageBehaviors skips images that are already wired, so repeated
            // passes add no duplicate handlers.
            foreach (var img in EnumerateImages(NoteContentBox.Document))
            {
                img.Tag = $"__telvator_idx_{imageIdx}";
                AttachImageBehaviors(img);
                imageIdx++;
            }

            // Restore rounded corner radii. XAML can't persist these so we
            // re-apply from the in-memory map after a save/load round-trip.
            if (_currentNote != null && _currentNote.ImageCornerRadii.Count > 0)
            {
                // The note is captured now, so the deferred pass reads the radii of the note
                // loaded at this moment even if _currentNote changes before the pass runs.
                var noteRef = _currentNote;
                // Deferred to Loaded priority so the pass runs after pending layout work, when
                // ActualWidth and ActualHeight can be read. It walks the document in the same
                // order as the pre-pass.
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                {
                    int idx = 0;
                    foreach (var img in EnumerateImages(NoteContentBox.Document))
                    {
                        // The key is img_ plus the position in document order, so the radius
                        // stored under img_0 goes to the first image. A missing key or a radius of
                        // zero or less leaves the image untouched.
                        var key = $"img_{idx}";
                        if (noteRef.ImageCornerRadii.TryGetValue(key, out double r) && r > 0)
                        {
                            SetTelvatorImageCornerRadius(img, r);
                            // The image is already loaded on reload, so re-apply the mask here.
                            double w = img.ActualWidth  > 0 ? img.ActualWidth  : img.Width;
                            double h = img.ActualHeight > 0 ? img.ActualHeight : img.Height;
                            if (w > 0 && h > 0) ApplyRoundedOpacityMask(img, w, h, r);
                        }
                        idx++;
                    }
                }));
            }
        }

        // ── Note link helpers ──────────────────────────────────────────────

        private void ReattachNoteLinkHandlers()
        {
            foreach (var link in EnumerateHyperlinks(NoteContentBox.Document))
            {
                // Only telvator-scheme links are handled. The note id is the URI path with leading
                // slashes removed; for example, a path of /abc123 gives abc123.
                if (link.NavigateUri?.Scheme != "telvator") continue;
                string id = link.NavigateUri.AbsolutePath.TrimStart('/');
                var target = _notes.FirstOrDefault(n => n.Id == id);
                // Links whose id matches no note in _notes get no handlers.
                if (target == null) continue;

                // Re-apply the pill background (brushes don't survive a
                // round-trip through the XAML cache + theme swap).
                var pillBg    = new SolidColorBrush(((SolidColorBrush)Resources["PillBackground"]).Color);
                var pillHover = new SolidColorBrush(((SolidColorBrush)Resources["PillButtonHover"]).Color);
                link.Background = pillBg;

                // Only wire up once per link to avoid duplicate handlers.
                if (link.Tag is true) continue;
                link.Tag = true;

                // The handler captures the note found here; it is not looked up again at click
                // time.
                link.Click += (_, _) => SelectNote(target);

                // Each link has its own popup variable, shared by its enter and leave handlers
                // through the closure.
                Popup? hoverPopup = null;

                link.MouseEnter += (_, _) =>
                {
                    link.Background = pillHover;
                    // Every enter builds a new popup and overwrites the variable, so the leave
                    // handler only sees the most recent one; the earlier one, still open when the
                    // pointer comes back quickly, is closed first.
                    if (hoverPopup != null) hoverPopup.IsOpen = false;
                    hoverPopup = BuildNoteLinkHoverPopup(target, link);
                    hoverPopup.IsOpen = true;
                };

                link.MouseLeave += (_, _) =>
                {
                    link.Background = pillBg;
                    // Give the user a moment to move into the popup before closing; a pointer back
                    // on the link keeps it open
                    var closeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
                    closeTimer.Tick += (_, _) =>
                    {
                        closeTimer.Stop();
                        if (hoverPopup != null && !hoverPopup.IsMouseOver && !link.IsMouseOver)
                            hoverPopup.IsOpen = false;
                    };
                    closeTimer.Start();
                };
            }
        }

        private static IEnumerable<Hyperlink> EnumerateHyperlinks(FlowDocument doc)
        {
            // Walks blocks depth-first in document order, recursing into sections, list items and
            // table cells. Other block types, such as BlockUIContainer, yield nothing.
            return EnumerateHyperlinksInBlocks(doc.Blocks);
        }

        private static IEnumerable<Hyperlink> EnumerateHyperlinksInBlocks(IEnumerable<Block> blocks)
        {
            foreach (var block in blocks)
            {
                switch (block)
                {
                    case Paragraph p:
                        foreach (var h in EnumerateHyperlinksInInlines(p.Inlines)) yield return h;
                        break;
                    case Section s:
                        foreach (var h in EnumerateHyperlinksInBlocks(s.Blocks)) yield return h;
                        break;
                    case System.Windows.Documents.List list:
                        foreach (ListItem item in list.ListItems)
                            foreach (var h in EnumerateHyperlinksInBlocks(item.Blocks)) yield return h;
                        break;
                    case Table table:
                        foreach (var rg in table.RowGroups)
                            foreach (var row in rg.Rows)
                                foreach (var cell in row.Cells)
                                    foreach (var h in EnumerateHyperlinksInBlocks(cell.Blocks)) yield return h;
                        break;
                }
            }
        }

        private static IEnumerable<Hyperlink> EnumerateHyperlinksInInlines(IEnumerable<Inline> inlines)
        {
            foreach (var inline in inlines)
            {
                // Hyperlink derives from Span, so it must be tested first. A link's own children
                // are not searched for nested links.
                if (inline is Hyperlink h)
                    yield return h;
                else if (inline is Span span)
                    foreach (var child in EnumerateHyperlinksInInlines(span.Inlines))
                        yield return child;
            }
        }

        /// <summary>
        /// Yields images lazily in document order. Both passes in ReattachImageHandlers depend on
        /// this order staying the same so that positions line up.
        /// </summary>
        private IEnumerable<Image> EnumerateImages(FlowDocument doc)
        {
            foreach (var img in EnumerateImages(doc.Blocks))
                yield return img;
        }

        private IEnumerable<Image> EnumerateImages(BlockCollection blocks)
        {
            foreach (var block in blocks)
            {
                switch (block)
                {
                    case Paragraph p:
                        foreach (var img in EnumerateImages(p.Inlines))
                            yield return img;
                        break;
                    case Section s:
                        foreach (var img in EnumerateImages(s.Blocks))
                            yield return img;
                        break;
                    case System.Windows.Documents.List list:
                        foreach (ListItem item in list.ListItems)
                            foreach (var img in EnumerateImages(item.Blocks))
                                yield return img;
                        break;
                    case Table table:
                        // Table cells are searched like the document, sections and lists inside
                        // them included.
                        foreach (var rg in table.RowGroups)
                            foreach (var row in rg.Rows)
                                foreach (var cell in row.Cells)
                                    foreach (var img in EnumerateImages(cell.Blocks))
                                        yield return img;
                        break;
                }
            }
        }

        private IEnumerable<Image> EnumerateImages(InlineCollection inlines)
        {
            // Walks siblings through NextInline. It yields images in InlineUIContainers, images
            // that are the direct child of a BlockUIContainer inside a Figure, and images inside
            // Spans at any depth; Floaters and other inlines are skipped.
            for (var inline = inlines.FirstInline; inline != null; inline = inline.NextInline)
            {
                if (inline is InlineUIContainer { Child: Image img })
                {
                    yield return img;
                    continue;
                }
                if (inline is Figure fig)
                {
                    foreach (var block in fig.Blocks)
                    {
                        if (block is BlockUIContainer { Child: Image figImg })
                            yield return figImg;
                    }
                    continue;
                }
                if (inline is Span span)
                {
                    foreach (var spanImg in EnumerateImages(span.Inlines))
                        yield return spanImg;
                }
            }
        }

        private void AttachImageBehaviors(Image img)
        {
            if (img == null) return;
            // The wired flag is set before any handlers are added, so a later call returns early
            // without registering them again.
            if (GetTelvatorImageWired(img)) return;
            SetTelvatorImageWired(img, true);

            img.Cursor = Cursors.SizeAll;
            // Every size change reclips the image, refreshes the image tools and restarts
            // _imageSyncTimer. A burst of resizes therefore leaves the timer to fire once, after
            // the last one.
            img.SizeChanged += (_, _) => { UpdateImageClip(img); UpdateImageToolsState(img); _imageSyncTimer.Stop(); _imageSyncTimer.Start(); };

            // Double-click toggles text wrapping; otherwise arm a drag.
            img.PreviewMouseLeftButtonDown += (_, e) =>
            {
                // A ClickCount of 2 is the second press of a double-click. It is marked handled,
                // returns before arming a drag, and toggles wrapping instead.
                if (e.ClickCount == 2)
                {
                    ToggleImageWrap(img);
                    e.Handled = true;
                    return;
                }
                // The start point is taken relative to the editor, the same reference the move
                // handler uses, so the difference is in one coordinate space. The press is marked
                // handled so the editor does not capture the mouse and the move handler below runs.
                _imageDragStart = e.GetPosition(NoteContentBox);
                _imageDragArmed = true;
                e.Handled = true;
            };
            img.PreviewMouseMove += (_, e) =>
            {
                if (!_imageDragArmed) return;
                // If the button was released before the pointer moved far enough, the arm is
                // dropped so later hovering cannot start a drag.
                if (e.LeftButton != MouseButtonState.Pressed)
                {
                    _imageDragArmed = false;
                    return;
                }
                var diff = e.GetPosition(NoteContentBox) - _imageDragStart;
                // A drag starts once the pointer moves at least the system drag distance on either
                // axis. For example, with a 4-pixel minimum, a move of (3, 2) stays armed and a
                // move of (5, 0) starts the drag.
                if (Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance &&
                    Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance)
                    return;
                // Disarmed before DoDragDrop, because that call runs its own loop and returns only
                // when the drag ends.
                _imageDragArmed = false;
                // The Image object itself is placed in the data under the custom format
                // TelvatorImage, with Move as the only allowed effect.
                DragDrop.DoDragDrop(img, new DataObject("TelvatorImage", img), DragDropEffects.Move);
                e.Handled = true;
            };
        }
    }
}
