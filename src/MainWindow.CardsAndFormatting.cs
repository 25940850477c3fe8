/*
 * Builds each sidebar card as an outer Grid holding the card Border and an overlapping favourite
 * button, and styles it from the shared `_currentNote` and `_selectedNotes` state. Card clicks,
 * the editor's text handlers and the font picker all change that state and then call
 * `RefreshSidebar`, which rebuilds every card, so a card's look is fixed when it is built rather
 * than updated in place. Dragging runs through shared fields: `PreviewMouseLeftButtonDown` records
 * the source, `PreviewMouseMove` starts a blocking `DoDragDrop` once the pointer passes the system
 * threshold, and the move handler or `MouseLeftButtonUp` reorders `_notes` and resets the fields.
 * Formatting commands focus the editor first and then act on its selection. The font-family popup
 * is built lazily on the first pill click and then reused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Shell;
using WpfMessageBox  = System.Windows.MessageBox;
using WinColor       = System.Windows.Media.Color;
using WinPoint       = System.Windows.Point;
using WinForms       = System.Windows.Forms;
using FormsTimer     = System.Windows.Forms.Timer;

namespace CysaTra
{
    public partial class MainWindow : System.Windows.Window
    {
        // ---- sidebar card ----
        UIElement MakeNoteCard(Note note, bool indent)
        {
            // Capture for lambda closures
            Note   n          = note;
            // These three flags are taken once, while the card is built, and never change
            // afterwards; a later selection change only shows because `RefreshSidebar` builds a
            // new card.
            bool   isActive   = n == _currentNote;
            bool   isSelected = _selectedNotes.Contains(n);
            // Primary means the note is open and no other note is selected. For example, the open
            // note with `_selectedNotes` empty, or holding only that note, is primary; the open
            // note inside a two-note multi-selection is not, so it keeps the plain background and
            // just gets the selection border.
            bool   isPrimary  = isActive && !_selectedNotes.Any(sel => sel != n);

            // Outer container gives the favourite button a slot with ClipToBounds=false
            // so the overlapping button isn't clipped by the sidebar panel.
            var outerGrid = new Grid
            {
                Margin          = new Thickness(indent ? 8 : 0, 0, 0, 6),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                ClipToBounds    = false
            };

            // Card-level selection colours
            var accent = (System.Windows.Media.SolidColorBrush)Resources["AccentBrush"];
            // The selection border reuses the accent colour at alpha 0xDC; unselected cards get a
            // transparent border, and their thickness is set to 0 below as well.
            var selBorderBrush = isSelected
                ? new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(0xDC, accent.Color.R, accent.Color.G, accent.Color.B))
                : (System.Windows.Media.Brush)System.Windows.Media.Brushes.Transparent;

            var primText   = (System.Windows.Media.SolidColorBrush)Resources["PrimaryText"];
            var subtleText = (System.Windows.Media.SolidColorBrush)Resources["SubtleText"];

            // On the primary card the text turns white at falling alphas: title fully opaque,
            // preview 0xB9, date 0x96, so the three lines stay ranked against the selected
            // background.
            var titleBrush   = isPrimary ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White) : primText;
            var previewBrush = isPrimary ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0xB9, 255, 255, 255)) : subtleText;
            var dateBrush    = isPrimary ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x96, 255, 255, 255)) : subtleText;

            // The 14-unit top and left margin leaves the strip that the favourite button overlaps;
            // without it the star would cover the card's title.
            var card = new System.Windows.Controls.Border
            {
                CornerRadius = new CornerRadius(14),
                Padding      = new Thickness(14, 12, 14, 12),
                Cursor       = System.Windows.Input.Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Background   = isPrimary
                    ? (System.Windows.Media.Brush)Resources["NoteCardSelectedBackground"]
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 255)),
                BorderBrush  = selBorderBrush,
                BorderThickness = isSelected ? new Thickness(2) : new Thickness(0),
                Effect       = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius      = 24,
                    ShadowDepth     = 4,
                    Direction       = 270,
                    Color           = System.Windows.Media.Colors.Black,
                    Opacity         = 0.1,
                    RenderingBias   = System.Windows.Media.Effects.RenderingBias.Quality
                },
                AllowDrop = true,
                ClipToBounds = false,
                Margin = new Thickness(14, 14, 0, 0),
            };

            // Content column — full card width, no favourite button competing for space
            var contentStack = new StackPanel();

            contentStack.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text       = n.Title,
                FontFamily = new System.Windows.Media.FontFamily(n.TitleFontFamily),
                FontSize   = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = titleBrush,
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis
            });

            // Line breaks become spaces so the preview stays on one line. Past 60 characters it is
            // cut and given an ellipsis: an 85-character text shows its first 60 characters plus
            // "…", while a 40-character text is shown unchanged.
            string preview = PlainText(n.Content).Replace("\r\n", " ").Replace("\n", " ").Trim();
            contentStack.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text       = preview.Length > 60 ? preview[..60] + "…" : preview,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable Text, Segoe UI"),
                FontSize   = 11,
                Foreground = previewBrush,
                Margin     = new Thickness(0, 2, 0, 0),
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis
            });

            // The "MMM d" pattern gives an abbreviated month name and the day without a leading
            // zero, formatted with the current culture.
            contentStack.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text       = n.Modified.ToString("MMM d"),
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable Text, Segoe UI"),
                FontSize   = 10,
                Foreground = dateBrush,
                Margin     = new Thickness(0, 4, 0, 0)
            });

            // Wrap content + pin badge in a Grid so the badge sits in the top-right corner
            var cardInner = new System.Windows.Controls.Grid();
            // The content stack and the pin badge share the Grid's single cell, so the badge is
            // laid over the text rather than taking space from it.
            cardInner.Children.Add(contentStack);

            if (n.Pinned)
            {
                // Pin icon: rounded head + narrow tapered shaft + small tip, tilted to the right.
                var pinIconColor = isPrimary ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White)
                                             : (System.Windows.Media.SolidColorBrush)Resources["AccentBrush"];
                // The badge is a fixed 16×16 Canvas aligned to the top-right of the shared cell.
                // Long titles are not shortened to make room for it, so trimmed text can run
                // underneath it.
                var pinBadge = new Canvas
                {
                    Width               = 16,
                    Height              = 16,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment   = System.Windows.VerticalAlignment.Top,
                    Margin              = new Thickness(0, 2, 2, 0),
                    ToolTip             = "Pinned"
                };

                // 20×20 vector canvas Viewboxed to 16×16 — full rotation headroom built in
                var pinClip    = new Canvas { Width = 9, Height = 9, ClipToBounds = true };
                // The Viewbox scales the 9×9 clipping canvas up uniformly to 16×16, so only the
                // 9×9 window into the rotated 20×20 drawing is seen, enlarged about 1.78 times.
                var pinScaler  = new Viewbox { Width = 16, Height = 16, Stretch = Stretch.Uniform };
                Canvas.SetLeft(pinScaler, 0); Canvas.SetTop(pinScaler, 0);
                // The 45-degree rotation turns about the canvas centre because the origin is (0.5,
                // 0.5). The negative offsets then shift the rotated drawing so that the pin shapes
                // land inside the 9×9 clip window.
                var pin        = new Canvas { Width = 20, Height = 20,
                                             RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
                                             RenderTransform = new System.Windows.Media.RotateTransform(45) };
                Canvas.SetLeft(pin, -4.26); Canvas.SetTop(pin, -5.73);

                // The head, collar, stud and tip are placed in the unrotated 20×20 space, and all
                // share one brush, so the whole icon changes colour on the primary card.
                var pinHead = new Rectangle { Width = 2.8, Height = 3.2, RadiusX = 1.4, RadiusY = 1.4, Fill = pinIconColor };
                Canvas.SetLeft(pinHead, 8.6); Canvas.SetTop(pinHead, 8.0);

                // Collar between head and shaft
                var pinCollar = new Ellipse { Width = 2.8, Height = 2.0, Fill = pinIconColor };
                Canvas.SetLeft(pinCollar, 8.6); Canvas.SetTop(pinCollar, 7.2);

                // Small round clip stud at head's top edge
                var pinStud = new Ellipse { Width = 3.6, Height = 2.6, Fill = pinIconColor };
                Canvas.SetLeft(pinStud, 8.2); Canvas.SetTop(pinStud, 10.4);

                // The tip is a path that narrows from 1.4 units wide at y=11 to a rounded point
                // near y=17, giving the tapered shaft.
                var pinTip  = new System.Windows.Shapes.Path
                { Data = System.Windows.Media.Geometry.Parse("M9.3,11 L10.7,11 L10,16.5 Q9.85,17 9.7,16.5 Z"),
                  Fill = pinIconColor };

                pin.Children.Add(pinHead); pin.Children.Add(pinCollar);
                pin.Children.Add(pinStud); pin.Children.Add(pinTip);
                pinClip.Children.Add(pin);
                pinScaler.Child = pinClip;
                pinBadge.Children.Add(pinScaler);
                // A Z-index of 5 keeps the badge above the content stack in the shared cell.
                Panel.SetZIndex(pinBadge, 5);

                cardInner.Children.Add(pinBadge);
            }

            // The pin badge, when present, is in `cardInner` before the card is placed into the
            // outer grid, so it moves and scales together with the card.
            card.Child = cardInner;
            outerGrid.Children.Add(card);

            // Flower badge — in the outer Grid with ClipToBounds=false on both levels.
            var flowerBadge = BuildFlowerBadge(n);
            // The button is aligned top-left in the same outer cell as the card, so it overlaps
            // the card's corner instead of getting a column of its own.
            flowerBadge.HorizontalAlignment = HorizontalAlignment.Left;
            flowerBadge.VerticalAlignment   = System.Windows.VerticalAlignment.Top;
            // The left margin is the indent plus 14 minus 13, which puts the button 13 units left
            // of the card's edge. For example, an unindented card gives 1 and an indented card
            // gives 9; a top margin of 1 against the card's 14 lifts the button over the card's
            // top edge.
            flowerBadge.Margin              = new Thickness((indent ? 8 : 0) + 14 - 13, 1, 0, 0);
            Panel.SetZIndex(flowerBadge, 5);
            outerGrid.Children.Add(flowerBadge);

            // Marking the right-click handled stops it from bubbling to containers that might open
            // their own menu. The menu opens on the release, as a context menu does: the popup
            // closes on a button release outside it, and it opens beside the pointer.
            card.MouseRightButtonUp += (_, me) =>
            {
                ShowNoteContextMenu(n);
                me.Handled = true;
            };

            // This bubbling handler runs after the tunnelling `PreviewMouseLeftButtonDown` below
            // has already recorded the drag start, so marking it handled does not stop a drag.
            card.MouseLeftButtonDown += (_, me) =>
            {
                // In select mode, or with Shift held, the click only toggles the note in the
                // selection.
                NoteCard_SelectClick(n, me);
                if (me.Handled) return;
                me.Handled = true;
                // Ctrl+click toggles membership. Removing the open note re-shows it. Adding a note
                // also adds the previously open note, so Ctrl-clicking a second card turns a
                // single open note into a two-note selection.
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                {
                    if (_selectedNotes.Contains(n))
                    {
                        _selectedNotes.Remove(n);
                        if (n == _currentNote)
                        {
                            SelectNote(n);
                        }
                    }
                    else
                    {
                        _selectedNotes.Add(n);
                        if (_currentNote != null) _selectedNotes.Add(_currentNote);
                        SelectNote(n);
                    }
                }
                else
                {
                    // A plain click drops any multi-selection and opens just this note.
                    _selectedNotes.Clear();
                    SelectNote(n);
                }
                // The sidebar is rebuilt with the search box's filter so that every card is rebuilt
                // against the new open and selected state.
                RefreshSidebar(SearchBox.Text);
            };

            // This handles a button release on a card while a drag source and an insert index are
            // set. The note moves straight to `_dragInsertIdx` without the shift that the
            // `DoDragDrop` path applies, and all drag state is reset either way.
            card.MouseLeftButtonUp += (_, me) =>
            {
                if (_dragSourceNote != null && _dragInsertIdx >= 0)
                {
                    int srcIdx = _notes.IndexOf(_dragSourceNote);
                    if (srcIdx >= 0) { _notes.RemoveAt(srcIdx); _notes.Insert(_dragInsertIdx, _dragSourceNote); }
                    RefreshSidebar("");
                }
                _dragSourceNote = null;
                _dragGhost?.Close();
                _dragGhost = null;
                // Clearing `Canvas.Top` removes any offset that was placed on the source panel
                // while dragging.
                if (_draggingElement != null) _draggingElement.ClearValue(Canvas.TopProperty);
            };

            // Hover — skip for active and selected notes
            if (!isActive && !isSelected)
            {
                // Hover effects are only attached to cards that are neither open nor selected, so
                // the primary background and the selection border are never replaced by the hover
                // brush.
                card.MouseEnter += (_, _) =>
                {
                    card.Background = (System.Windows.Media.Brush)FindResource("NoteCardHover");
                    // The hover shadow grows to blur 26 at opacity 0.15 over 160 ms. On leave it
                    // returns over 240 ms to blur 24 at opacity 0.1, which are the values the card
                    // was built with.
                    AnimateShadow(card, new Duration(new TimeSpan(0, 0, 0, 0, 160)), 26, 4, 0.15);
                };
                card.MouseLeave += (_, _) =>
                {
                    // `FindResource` searches up the resource tree and throws if the key is not
                    // found.
                    card.Background = (System.Windows.Media.Brush)FindResource("NoteCardBackground");
                    AnimateShadow(card, new Duration(new TimeSpan(0, 0, 0, 0, 240)), 24, 4, 0.1);
                };
            }

            AttachCardSpring(card);

            // Drag-and-drop: reorder notes by dragging (Obsidian-style)
            card.PreviewMouseLeftButtonDown += (_, me) =>
            {
                // The start point is taken relative to `NotesListPanel`, the same element that the
                // move handler measures against, so the threshold test compares like with like.
                _dragStartPoint = me.GetPosition(NotesListPanel);
                _dragSourceNote = n;
                // The source index is read from `_notes`, the full list, not the position among
                // visible cards, so it stays valid while a search filter hides cards.
                _dragSourceIdx  = _notes.IndexOf(n);
                _dragSourceOuterGrid = outerGrid;
            };
            card.PreviewMouseMove += (s, me) =>
            {
                // Nothing happens unless the left button is still down and a press on a card
                // recorded a source note.
                if (me.LeftButton != MouseButtonState.Pressed || _dragSourceNote == null) return;
                var pos = me.GetPosition(NotesListPanel);
                // A drag starts only once movement on either axis passes the system drag
                // distances, so ordinary clicks with slight jitter still select the card.
                if (!_isDragging &&
                    (Math.Abs(pos.X - _dragStartPoint.X) > SystemParameters.MinimumHorizontalDragDistance ||
                     Math.Abs(pos.Y - _dragStartPoint.Y) > SystemParameters.MinimumVerticalDragDistance))
                {
                    _isDragging = true;
                    // The card's current background is saved first so it can be restored after the
                    // drop.
                    _dragCardBg = card.Background;
                    // The `as`/`is` pattern falls back to a fixed semi-transparent brush when the
                    // resource is missing or is not a Brush, instead of throwing.
                    card.Background    = TryFindResource("SelectionAreaBackground") as System.Windows.Media.Brush
                                        is { } sel ? sel : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(115, 90, 130, 255));
                    card.BorderBrush   = FindResource("AccentBrush") as System.Windows.Media.Brush
                                        is { } ab ? ab : System.Windows.Media.Brushes.DodgerBlue;
                    card.BorderThickness = new Thickness(1.5);

                    // Ghost: actual content rendering as Image
                    var toDevice = PresentationSource.FromVisual(card)?.CompositionTarget?.TransformToDevice
                               ?? new System.Windows.Media.Matrix(1, 0, 0, 1, 0, 0);
                    int pw = (int)(card.ActualWidth  * toDevice.M11);
                    int ph = (int)(card.ActualHeight * toDevice.M22);
                    // Measure/Arrange card to its natural position for complete visual inheritance capture
                    card.Measure(new Size(card.ActualWidth, double.PositiveInfinity));
                    card.Arrange(new Rect(card.DesiredSize));
                    card.UpdateLayout();
                    // Each bitmap side is at least 1 pixel, because `RenderTargetBitmap` rejects a
                    // size of zero, which a card that has not been laid out would produce.
                    var rtb = new RenderTargetBitmap(Math.Max(pw, 1), Math.Max(ph, 1),
                                                  toDevice.M11 * 96.0, toDevice.M22 * 96.0,
                                                  PixelFormats.Pbgra32);
                    rtb.Render(card);
                    // Freezing the bitmap makes it read-only, so the ghost window can use it
                    // without copying.
                    rtb.Freeze();
                    // Semi-transparent drag ghost
                    var dimBrush = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromArgb(0xA3, 255, 255, 255));
                    dimBrush.Freeze();
                    // The image is scaled by 1.04 about its centre, and the window is sized at
                    // 1.04 times the card, so the enlarged image fills the window exactly.
                    var ghostImg = new System.Windows.Controls.Image
                    {
                        Source  = rtb,
                        Width   = card.ActualWidth,
                        Height  = card.ActualHeight,
                        RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
                        RenderTransform = new System.Windows.Media.ScaleTransform(1.04, 1.04)
                    };
                    // Opacity mask: alpha channel of the Image shows at 64% opacity,
                    // preserving the card shape and content while letting the page beneath
                    // show through.  Unlike a shadow-with-zero-color approach, this sets
                    // each pixel's composite alpha to a uniform constant rather than
                    // redistributing the image's own alpha distribution across several
                    // blur layers.  Reducing shadow Opacity can still produce a visibly
                    // transparent ghost because each drop-shadow layer has independent
                    // 0..1 falloff; an opacity mask guarantees the composite alpha is the
                    // same value at every opaque pixel.
                    ghostImg.OpacityMask = dimBrush;
                    // The ghost is a separate borderless, transparent, topmost window, so it can
                    // follow the pointer outside the sidebar and over other windows.
                    _dragGhost = new System.Windows.Window
                    {
                        WindowStyle = WindowStyle.None, AllowsTransparency = true,
                        Background  = System.Windows.Media.Brushes.Transparent,
                        Topmost     = true, ShowInTaskbar = false,
                        ResizeMode  = ResizeMode.NoResize,
                        Width  = card.ActualWidth * 1.04,
                        Height = card.ActualHeight * 1.04,
                        Content = ghostImg
                    };
                    // `PointToScreen` returns physical pixels. Dividing by the DPI scale turns
                    // them into device-independent units: at 150% scaling a screen x of 600
                    // becomes 400.
                    System.Windows.Point zeroScreen = card.PointToScreen(new System.Windows.Point(0, 0));
                    _dragGhostCardWpfWidth = card.ActualWidth;
                    // The offsets and the card width are kept in fields for `UpdateDragGhostPos`,
                    // which places the ghost from them on this first call and, through the shared
                    // fields, on later calls.
                    _dragGhostOffsetX = pos.X - (zeroScreen.X / toDevice.M11);
                    _dragGhostOffsetY = pos.Y - (zeroScreen.Y / toDevice.M22);
                    _dragGhost.Show();
                    // The ghost lets the pointer through, so the drop targets under it get the drag.
                    var ghostHwnd = new System.Windows.Interop.WindowInteropHelper(_dragGhost).Handle;
                    SetWindowLong(ghostHwnd, GWL_EXSTYLE, GetWindowLong(ghostHwnd, GWL_EXSTYLE) | WS_EX_LAYERED | WS_EX_TRANSPARENT);
                    UpdateDragGhostPos();
                    // A note dragged as part of a multi-selection leads a trail of the other
                    // selected notes. The trail windows pad their cards by 12, as ShowTrailGhosts
                    // places them, so their base sits 12 above and left of the ghost.
                    bool multi = _selectedNotes.Count > 1 && _selectedNotes.Contains(_dragSourceNote);
                    if (multi)
                        ShowTrailGhosts(_selectedNotes.Where(x => x != _dragSourceNote).ToList(), me.GetPosition(card));
                    GiveFeedbackEventHandler ghostFeedback = (_, _) =>
                    {
                        UpdateDragGhostPos();
                        if (_dragGhost != null) UpdateTrailGhosts(_dragGhost.Left - 12, _dragGhost.Top - 12);
                    };
                    card.GiveFeedback += ghostFeedback;
                    // `DoDragDrop` blocks until the drop or cancel finishes. It carries the Note
                    // itself, which the Drop handler reads back by type, and the note's Id in the
                    // "TelvatorNote" format (plus "TelvatorNoteMulti" when it is part of a
                    // selection) that the folder and unfiled drop targets read. The clean-up below
                    // runs only after it returns.
                    var data = new DataObject(_dragSourceNote);
                    data.SetData("TelvatorNote", _dragSourceNote.Id);
                    if (multi)
                        data.SetData("TelvatorNoteMulti", string.Join(";", _selectedNotes.Select(x => x.Id)));
                    System.Windows.DragDrop.DoDragDrop(card, data, DragDropEffects.Move);
                    card.GiveFeedback -= ghostFeedback;
                    HideTrailGhosts();
                    // When no drop handler claimed the move and an insert index was set, the
                    // reorder happens here. An insert index past the source is reduced by one,
                    // because removing the source shifts later items down: source 1 with insert 4
                    // becomes a move from 1 to 3, while insert 0 stays 0.
                    if (!_dropHandled && _dragInsertIdx >= 0)
                    {
                        int srcIdx = _notes.IndexOf(_dragSourceNote);
                        if (srcIdx >= 0)
                        {
                            _notes.RemoveAt(srcIdx);
                            _notes.Insert(_dragInsertIdx > srcIdx ? _dragInsertIdx - 1 : _dragInsertIdx, _dragSourceNote);
                        }
                        RefreshSidebar("");
                    }
                    // All drag fields are reset here so the next press starts fresh, including
                    // `_dropHandled` for the next drag.
                    _isDragging    = false;
                    _dropHandled   = false;
                    _dragSourceNote = null;
                    _dragGhost?.Close(); _dragGhost = null;
                    if (_draggingElement != null) _draggingElement.ClearValue(Canvas.TopProperty);
                    card.Background = _dragCardBg ?? new System.Windows.Media.SolidColorBrush(Colors.White);
                    // `ClearValue` removes the local border values set at build and during the
                    // drag, leaving the Border's default brush and thickness.
                    card.ClearValue(System.Windows.Controls.Border.BorderBrushProperty);
                    card.ClearValue(System.Windows.Controls.Border.BorderThicknessProperty);
                    // Every other card in `_sidebarCards` is set back to a plain white background.
                    foreach (var c in _sidebarCards)
                        if (!ReferenceEquals(c.Card, card))
                            c.Card.Background = new System.Windows.Media.SolidColorBrush(Colors.White);
                }
            };
            // A drop is ignored when the data is not a Note, when a card is dropped onto itself,
            // or when no insert index is set. Otherwise it is only marked handled, because the
            // reorder runs after `DoDragDrop` returns.
            card.Drop += (_, me) =>
            {
                if (me.Data.GetData(typeof(Note)) is not Note droppedNote) return;
                if (ReferenceEquals(droppedNote, n)) return;
                // Preview-only; actual reorder deferred until drag completes
                if (_dragInsertIdx < 0) return;
                me.Handled = true;
            };

            // The outer grid is returned rather than the card, so the caller places the card
            // together with its overlapping favourite button.
            return outerGrid;
        }

        /// <summary>Animates the card's drop shadow to the given blur, depth and opacity.</summary>
        private static void AnimateShadow(Border card, Duration dur, double blur, double depth, double opacity)
        {
            var shadow = (DropShadowEffect)card.Effect;
            shadow.BeginAnimation(DropShadowEffect.BlurRadiusProperty, new DoubleAnimation(blur, dur));
            shadow.BeginAnimation(DropShadowEffect.ShadowDepthProperty, new DoubleAnimation(depth, dur));
            shadow.BeginAnimation(DropShadowEffect.OpacityProperty, new DoubleAnimation(opacity, dur));
        }

        /// <summary>
        /// Keeps the drag ghost under the pointer: the pointer's position in `NotesListPanel`
        /// minus the offsets taken when the drag started.
        /// </summary>
        private void UpdateDragGhostPos()
        {
            if (_dragGhost == null || !GetCursorPos(out var p)) return;
            var pt = NotesListPanel.PointFromScreen(new WinPoint(p.X, p.Y));
            _dragGhost.Left = pt.X - _dragGhostOffsetX;
            _dragGhost.Top  = pt.Y - _dragGhostOffsetY;
        }

        // ---- editor events ----
        void NoteTitle_TextChanged(object sender, TextChangedEventArgs e)
        {
            // `_ignoreTextChange` makes the handler skip changes to the box text while the flag is
            // set. The sidebar is rebuilt on every keystroke, with the search box's filter, so the
            // card title follows the box.
            if (_ignoreTextChange || _currentNote == null) return;
            _currentNote.Title = NoteTitleBox.Text;
            _currentNote.Modified = DateTime.Now;
            RefreshSidebar(SearchBox.Text);
            MarkUnsaved();
        }

        void NoteContent_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Content edits do not rebuild the sidebar here; only the modified time, the timers
            // and the unsaved mark are updated.
            if (_ignoreTextChange || _currentNote == null) return;
            _currentNote.Modified = DateTime.Now;
            // Find results are dropped on any edit, because the stored matches were computed
            // against the text as it was before this change.
            if (FindBarPanel.Visibility == Visibility.Visible && _findMatches.Count > 0)
            {
                ClearFindHighlights();
                _findMatches.Clear();
                FindMatchCount.Text = "";
            }
            // Stopping and then starting each timer restarts its interval, so the sync, word count
            // and date chip run once typing pauses rather than on every keystroke.
            _rtfSyncTimer.Stop();
            _rtfSyncTimer.Start();
            _wordCountTimer.Stop();   _wordCountTimer.Start();
            _dateChipTimer.Stop();    _dateChipTimer.Start();
            MarkUnsaved();
            CheckSlashTriggers();
        }

        // ---- search / filter ----
        void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
            => RefreshSidebar(SearchBox.Text);

        // ---- toolbar commands ----
        void Format_Bold(object s, RoutedEventArgs e)
        {
            // Focus is given first so that the editing command targets the box and acts on its
            // current selection.
            NoteContentBox.Focus();
            EditingCommands.ToggleBold.Execute(null, NoteContentBox);
        }

        void Format_Italic(object s, RoutedEventArgs e)
        {
            NoteContentBox.Focus();
            EditingCommands.ToggleItalic.Execute(null, NoteContentBox);
        }

        void Format_Underline(object s, RoutedEventArgs e)
        {
            NoteContentBox.Focus();
            EditingCommands.ToggleUnderline.Execute(null, NoteContentBox);
        }

        /// <summary>
        /// Like the other toggles, this first focuses the box so the change goes to its current
        /// selection.
        /// </summary>
        void Format_Strikethrough(object s, RoutedEventArgs e)
        {
            NoteContentBox.Focus();
            var selection = NoteContentBox.Selection;
            // A selection with mixed decorations returns `UnsetValue`, which is not a collection,
            // so `hasStrike` is false and the whole selection gets struck through.
            bool hasStrike = selection.GetPropertyValue(Inline.TextDecorationsProperty) is TextDecorationCollection col &&
                             col.Any(d => d.Location == TextDecorationLocation.Strikethrough);
            // When removing: set collection to empty (not unset) so un-struck text stays clean
            selection.ApplyPropertyValue(Inline.TextDecorationsProperty,
                hasStrike ? new TextDecorationCollection() : TextDecorations.Strikethrough);
        }

        /// <summary>
        /// This is character formatting applied to the selected runs, not a separate block element:
        /// a monospace font stack at size 13 and the pill background.
        /// </summary>
        void Format_CodeBlock(object s, RoutedEventArgs e)
        {
            NoteContentBox.Focus();
            var sel = NoteContentBox.Selection;
            var codeBg = (System.Windows.Media.SolidColorBrush)Resources["PillBackground"];
            sel.ApplyPropertyValue(TextElement.FontFamilyProperty,
                new System.Windows.Media.FontFamily("Cascadia Code, Consolas, Courier New"));
            sel.ApplyPropertyValue(TextElement.FontSizeProperty, 13.0);
            sel.ApplyPropertyValue(TextElement.BackgroundProperty, codeBg);
        }

        /// <summary>
        /// Font size is read at the selection. Mixed sizes give `UnsetValue`, so the method returns
        /// 15.
        /// </summary>
        double GetSelectionFontSize()
        {
            var size = NoteContentBox.Selection.GetPropertyValue(TextElement.FontSizeProperty);
            return size is double d ? d : 15;
        }

        /// <summary>
        /// The size steps down through the ladder 8, 10, 12, 14, 15, 18, 20, 24, 28, 36, with a
        /// floor of 8. For example, 15 goes to 14, 16 goes to 15, 13 goes to 12, and any size above
        /// 36 drops straight to 36.
        /// </summary>
        void Format_FontSizeDown(object s, RoutedEventArgs e)
        {
            NoteContentBox.Focus();
            double cur = GetSelectionFontSize();
            double next = cur <= 8  ?  8 : cur <= 10 ?  8 : cur <= 12 ? 10 : cur <= 14 ? 12 :
                          cur <= 15 ? 14 : cur <= 18 ? 15 : cur <= 20 ? 18 : cur <= 24 ? 20 :
                          cur <= 28 ? 24 : cur <= 36 ? 28 : 36;
            NoteContentBox.Selection.ApplyPropertyValue(TextElement.FontSizeProperty, next);
            // The label shows the size truncated to a whole number, so 10.5 shows as "10".
            FontSizeLabel.Text = ((int)next).ToString();
        }

        /// <summary>
        /// The size steps up to the next ladder value, which now includes 48 and 72. For example,
        /// 15 goes to 18 and 16 goes to 18. Both 72 and anything larger give 72.
        /// </summary>
        void Format_FontSizeUp(object s, RoutedEventArgs e)
        {
            NoteContentBox.Focus();
            double cur = GetSelectionFontSize();
            double next = cur < 8  ?  8 : cur < 10 ? 10 : cur < 12 ? 12 : cur < 14 ? 14 :
                          cur < 15 ? 15 : cur < 18 ? 18 : cur < 20 ? 20 : cur < 24 ? 24 :
                          cur < 28 ? 28 : cur < 36 ? 36 : cur < 48 ? 48 : cur < 72 ? 72 : 72;
            NoteContentBox.Selection.ApplyPropertyValue(TextElement.FontSizeProperty, next);
            FontSizeLabel.Text = ((int)next).ToString();
        }

        void NoteContentBox_SelectionChanged(object s, RoutedEventArgs e)
        {
            // The null check covers the case where this handler fires before the named label
            // exists.
            if (FontSizeLabel != null)
                FontSizeLabel.Text = ((int)GetSelectionFontSize()).ToString();
            UpdateToolbarHighlight();
            UpdateFontPickerFromSelection();
            // Restarting the word-count timer here lets it update the count for the new selection
            // once changes settle.
            _wordCountTimer.Stop();
            _wordCountTimer.Start();
        }

        // ---- font family picker ----
        void BuildFontPickerPopup()
        {
            // The named label is copied into a field so that later updates go through
            // `_fontPickerLabel`.
            _fontPickerLabel = FontPickerLabel;

            // Get theme colors
            var fpFamily     = new System.Windows.Media.FontFamily("Segoe UI Variable Text, Segoe UI");
            var primaryText  = (System.Windows.Media.SolidColorBrush)Resources["PrimaryText"];
            var subtleText   = (System.Windows.Media.SolidColorBrush)Resources["SubtleText"];
            var popBg        = (System.Windows.Media.SolidColorBrush)Resources["WindowBackground"];
            var selBg        = (System.Windows.Media.SolidColorBrush)Resources["NoteCardSelectedBackground"];
            var noHover      = System.Windows.Media.Brushes.Transparent;

            var items = new System.Windows.Controls.StackPanel { Margin = new Thickness(4) };
            string? lastCat = null;

            // A category header is added whenever the category differs from the previous one, so
            // options that share a category must be next to each other in `FontPickerOptions`;
            // otherwise the header repeats.
            foreach (var (name, family, category) in FontPickerOptions)
            {
                if (category != lastCat)
                {
                    lastCat = category;
                    items.Children.Add(new System.Windows.Controls.TextBlock
                    {
                        Text       = category.ToUpperInvariant(),
                        FontFamily = fpFamily,
                        FontSize   = 9,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = subtleText,
                        Margin     = new Thickness(10, 10, 0, 3)
                    });
                }

                // Each row's text is drawn in its own font as a preview.
                // ScaleTransform is applied directly to the row border so it's guaranteed
                // to animate (topmost visual layer = row border itself).
                var rowSt = new System.Windows.Media.ScaleTransform(1.0, 1.0);
                var row = new System.Windows.Controls.Border
                {
                    CornerRadius    = new CornerRadius(12),
                    Padding         = new Thickness(10, 7, 12, 7),
                    Background      = System.Windows.Media.Brushes.Transparent,
                    Cursor          = System.Windows.Input.Cursors.Hand,
                    RenderTransformOrigin = new WinPoint(0.5, 0.5),
                    RenderTransform = rowSt,
                    Child = new System.Windows.Controls.TextBlock
                    {
                        Text       = name,
                        FontFamily = new System.Windows.Media.FontFamily(family),
                        FontSize   = 14,
                        Foreground = primaryText
                    }
                };
                row.MouseEnter  += (_, _) =>
                {
                    // The hover colour is a new brush copied from the selected-card colour, so the
                    // row never shares or changes that resource brush.
                    row.Background = new System.Windows.Media.SolidColorBrush(selBg.Color);
                    AnimateScale(rowSt, 1.03, new Duration(TimeSpan.FromMilliseconds(130)));
                };
                row.MouseLeave  += (_, _) =>
                {
                    row.Background = noHover;
                    AnimateScale(rowSt, 1.0, new Duration(TimeSpan.FromMilliseconds(180)));
                };
                // `PreviewMouseLeftButtonDown` tunnels, so the press shrink to 0.96 starts before
                // the click handler below bounces the row back through 1.05.
                row.PreviewMouseLeftButtonDown += (_, _) =>
                {
                    AnimateScale(rowSt, 0.96, new Duration(TimeSpan.FromMilliseconds(60)));
                };
                row.MouseLeftButtonDown += (_, _) =>
                {
                    AnimateScale(rowSt, 1.0, new Duration(TimeSpan.FromMilliseconds(70)),
                                 overshoot: 1.05, overshootDelay: 55);
                    // The popup field is set later in this method, but this closure only runs on a
                    // click, after it has been assigned.
                    _fontPickerPopup!.IsOpen = false;
                    ApplyFontFamilyPicker(family);
                };
                items.Children.Add(row);
            }

            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxHeight = 340,
                Content   = items
            };
            // Wheel scrolling is taken over and slowed to a quarter of the delta: one standard
            // notch of 120 moves the list 30 units.
            scroll.PreviewMouseWheel += (_, e) =>
            {
                e.Handled = true;
                scroll.ScrollToVerticalOffset(scroll.VerticalOffset - e.Delta * 0.25);
            };

            // The popup's own hover state is tracked on this border, so `IsFontPickerPopupHovered`
            // depends on it being built.
            _fontPickerPopupBorder = new Border
            {
                CornerRadius = new CornerRadius(14),
                Background   = popBg,
                Padding      = new Thickness(0, 4, 0, 8),
                MinWidth     = 180,
                Child        = scroll,
            };
            // Hovering the popup stops the idle timer. Leaving it restarts the timer only when
            // neither the pill nor the popup is under the pointer.
            _fontPickerPopupBorder.MouseEnter += (_, _) => _fontPickerIdleTimer.Stop();
            // This is the popup's leave handler, and it goes through the same check as the pill so
            // neither restarts the timer while the other is hovered.
            _fontPickerPopupBorder.MouseLeave += (_, _) => StartFontPickerIdleIfEligible();

            // Outer wrapper adds real editor shadow on top
            _fontPickerPopup = new Popup
            {
                AllowsTransparency = true,
                StaysOpen          = true,
                Focusable          = false,
                PlacementTarget    = FontPickerPillBorder,
                Placement          = PlacementMode.Bottom,
                VerticalOffset     = 6,
                Child = new Border
                {
                    Padding     = new Thickness(8),
                    Background  = System.Windows.Media.Brushes.Transparent,
                    Child       = _fontPickerPopupBorder,
                    Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        BlurRadius    = 24,
                        ShadowDepth   = 4,
                        Direction     = 270,
                        Color         = System.Windows.Media.Colors.Black,
                        Opacity       = 0.1,
                        RenderingBias = System.Windows.Media.Effects.RenderingBias.Quality
                    }
                }
            };

        }

        void ApplyFontFamilyPicker(string fontFamily)
        {
            // Empty or whitespace-only family names are ignored, so nothing is applied and the
            // label does not change.
            if (string.IsNullOrWhiteSpace(fontFamily)) return;

            NoteContentBox.Focus();
            NoteContentBox.Selection.ApplyPropertyValue(
                TextElement.FontFamilyProperty,
                new System.Windows.Media.FontFamily(fontFamily));

            // The editor's new content is synced to the note before the title font changes and the
            // sidebar rebuilds.
            SyncCurrentNoteFromEditor();

            // Apply the same font to the note title immediately.
            NoteTitleBox.FontFamily = new System.Windows.Media.FontFamily(fontFamily);
            // The chosen family is also stored as the note's `TitleFontFamily`, which the sidebar
            // card uses for its title, so the rebuild shows the new font.
            if (_currentNote != null)
            {
                _currentNote.TitleFontFamily = fontFamily;
                RefreshSidebar(SearchBox.Text); // sidebar rebuild — title formatting was the only change
            }

            // An unmatched family gives the default tuple, whose Name is null, so `??` falls back
            // to the raw family string. Labels longer than 12 characters are cut to 12 plus "…".
            if (_fontPickerLabel != null)
            {
                // Show the human-friendly name when the family is one of our curated options,
                // fall back to the raw source for installed system fonts.
                var niceName = FontPickerOptions
                    .FirstOrDefault(f => f.Family == fontFamily).Name ?? fontFamily;
                _fontPickerLabel.Text = niceName.Length > 12 ? niceName[..12] + "…" : niceName;
            }
        }

        /// <summary>
        /// This is false until the popup is built, because the null border makes the comparison
        /// with true fail.
        /// </summary>
        bool IsFontPickerPopupHovered() => _fontPickerPopupBorder?.IsMouseOver == true;

        /// <summary>
        /// The idle timer only starts when the pointer is over neither the pill nor the popup.
        /// </summary>
        void StartFontPickerIdleIfEligible()
        {
            if (!FontPickerPillBorder.IsMouseOver && !IsFontPickerPopupHovered())
                _fontPickerIdleTimer.Start();
        }

        /// <summary>
        /// The popup is built on the first click and reused after that. The idle timer is stopped
        /// both when opening and when closing, so a pending tick from an earlier leave cannot act
        /// on the new state.
        /// </summary>
        void FontPickerBorder_Click(object sender, MouseButtonEventArgs e)
        {
            if (_fontPickerPopup == null)
                BuildFontPickerPopup();

            if (_fontPickerPopup!.IsOpen)
            {
                _fontPickerPopup.IsOpen = false;
                _fontPickerIdleTimer.Stop();
            }
            else
            {
                _fontPickerIdleTimer.Stop();
                _fontPickerPopup.IsOpen = true;
            }
        }

        /// <summary>Update the pill label to match the FontFamily at the selection. Name-only display.</summary>
        void UpdateFontPickerFromSelection()
        {
            // This returns early while the editor or label is not yet set, which also covers the
            // case before the popup has ever been built.
            if (NoteContentBox == null || _fontPickerLabel == null) return;
            var val = NoteContentBox.Selection.GetPropertyValue(TextElement.FontFamilyProperty);
            // A selection spanning several families gives `UnsetValue`, and the label is then left
            // as it was.
            if (val == DependencyProperty.UnsetValue || val == null) return;
            if (val is not System.Windows.Media.FontFamily ff) return;

            // An option matches when its family equals the selection's source, ignoring case, or
            // when the source starts with the option's first comma-separated family. For example,
            // option "A, B" matches a selection whose source is "A".
            var match = FontPickerOptions.FirstOrDefault(f =>
                string.Equals(f.Family, ff.Source, StringComparison.OrdinalIgnoreCase) ||
                ff.Source.StartsWith(f.Family.Split(',')[0].Trim(), StringComparison.OrdinalIgnoreCase));

            // Without a match, the first localized family name is used, then the raw source, and
            // the result is cut to 12 characters plus "…".
            string name = match.Name ?? ff.FamilyNames.Values.FirstOrDefault() ?? ff.Source;
            _fontPickerLabel.Text = name.Length > 12 ? name[..12] + "…" : name;
        }

        void FontFamilyCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) {}

        /// <summary>
        /// Entering the pill cancels any pending idle countdown and enlarges the pill to 1.06.
        /// </summary>
        void FontFamilyPicker_MouseEnter(object s, MouseEventArgs e)
        {
            _fontPickerIdleTimer.Stop();
            AnimateScale(FontFamilyPickerScale, 1.06, new Duration(TimeSpan.FromMilliseconds(180)));
        }

        void FontFamilyPicker_MouseLeave(object s, MouseEventArgs e)
        {
            AnimateScale(FontFamilyPickerScale, 1.0, new Duration(TimeSpan.FromMilliseconds(220)));
            // Brief grace period — if the cursor is already entering the popup window
            // the popup border MouseEnter fires and this no-ops.
            var transit = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
            transit.Tick += (_, _) => { transit.Stop(); StartFontPickerIdleIfEligible(); };
            transit.Start();
        }

        void FontFamilyPicker_MouseDown(object s, MouseButtonEventArgs e)
        {
            // The pill shrinks to 0.94 on press; the release handler below returns it to full
            // size.
            AnimateScale(FontFamilyPickerScale, 0.94, new Duration(TimeSpan.FromMilliseconds(70)));

        }

        void FontFamilyPicker_MouseUp(object s, MouseButtonEventArgs e)
        {
            // On release the pill bounces through 1.08 before settling back at 1.0.
            AnimateScale(FontFamilyPickerScale, 1.0, new Duration(TimeSpan.FromMilliseconds(90)),
                         overshoot: 1.08, overshootDelay: 65);
        }
    }
}
