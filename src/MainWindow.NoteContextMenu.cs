/*
 * Builds the note context popup and the unfiled-notes drop area for the main window's sidebar.
 * Each time it opens, the popup is rebuilt from the current note, template and folder lists, and
 * it closes before any row's action runs. Every action that changes data follows the same pattern:
 * mutate the Note objects in _notes, call Persist, then redraw with RefreshSidebar. The unfiled
 * section pairs a card list with drag handlers that clear FolderId on dropped notes and switch a
 * highlight on and off through two callbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using Path   = System.IO.Path;
using Point  = System.Windows.Point;

namespace CysaTra
{
    public partial class MainWindow : Window
    {
        // ---- Context popup ---------------------------------------------------
        private void ShowNoteContextMenu(Note note)
        {
            // Clearing first means rows from a previous opening never pile up, and the template
            // and folder sections always reflect the lists as they are right now.
            NoteContextList.Children.Clear();

            var primary  = (SolidColorBrush)Resources["PrimaryText"];
            var subtle   = (SolidColorBrush)Resources["SubtleText"];
            // Wraps the resource's color in a separate brush instance, so rows share this brush
            // and never the resource brush itself.
            var hoverBg  = new SolidColorBrush(((SolidColorBrush)Resources["NoteCardSelectedBackground"]).Color);
            var dangerFg = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE5, 0x3E, 0x3E));
            var dangerHover = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x19, 0xE5, 0x3E, 0x3E));
            var ff = new FontFamily("Segoe UI Variable Text, Segoe UI");
            var palette = new MenuPalette { Primary = primary, Subtle = subtle, HoverBg = hoverBg, DangerFg = dangerFg, DangerHover = dangerHover, Font = ff };

            // Header: note title (truncated)
            string displayTitle = note.Title.Length > 28 ? note.Title.Substring(0, 28) + "…" : note.Title;
            // A title longer than 28 characters is cut and given an ellipsis; a 30-character title
            // shows its first 28 characters plus "…". TextTrimming and MaxWidth also shorten it
            // when the text does not fit in 200 pixels.
            NoteContextList.Children.Add(new TextBlock
            {
                Text = displayTitle, FontFamily = ff, FontSize = 11,
                FontWeight = FontWeights.SemiBold, Foreground = subtle,
                Margin = new Thickness(10, 8, 10, 4), TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 200
            });
            NoteContextList.Children.Add(new System.Windows.Controls.Border
            {
                Height = 1, Background = (SolidColorBrush)Resources["DividerColor"],
                Margin = new Thickness(6, 0, 6, 4)
            });

            // ---- Pin / unpin --------------------------------------------------
            {
                // Custom pin glyph drawn as geometry — same glyph for pin and unpin.
                var pinColor  = subtle;

                // Pin glyph: a classic "pushpin with angled shaft" shape on a rotated canvas,
                // clipped and scaled up by a Viewbox.
                var glyphCanvas = new Canvas { Width = 20, Height = 20, RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = new RotateTransform(45) };
                // These offsets place the 20 × 20 rotated canvas inside the 9 × 9 clip window
                // below; if they change, the glyph shifts or gets cut off.
                Canvas.SetLeft(glyphCanvas, -4.26);
                Canvas.SetTop(glyphCanvas,  -5.73);
                var body = new Rectangle { Width = 2.8, Height = 3.2, Fill = pinColor, RadiusX = 1.4, RadiusY = 1.4 };
                Canvas.SetLeft(body, 8.6); Canvas.SetTop(body, 8.0);
                var head = new Ellipse { Width = 2.8, Height = 2.0, Fill = pinColor };
                Canvas.SetLeft(head, 8.6); Canvas.SetTop(head, 7.2);
                var base2 = new Ellipse { Width = 3.6, Height = 2.6, Fill = pinColor };
                Canvas.SetLeft(base2, 8.2); Canvas.SetTop(base2, 10.4);
                var stem = new System.Windows.Shapes.Path { Data = Geometry.Parse("M9.3,11 L10.7,11 L10,16.5 Q9.85,17 9.7,16.5 Z"), Fill = pinColor };
                glyphCanvas.Children.Add(body);
                glyphCanvas.Children.Add(head);
                glyphCanvas.Children.Add(base2);
                glyphCanvas.Children.Add(stem);
                // Clip to 9 × 9 so rotation doesn't leak outside
                var clipped = new Canvas { Width = 9, Height = 9, ClipToBounds = true };
                clipped.Children.Add(glyphCanvas);
                // Uniform stretch scales the 9 × 9 clip canvas to 18 × 18, a factor of 2 on each
                // axis.
                var iconBox = new Viewbox { Width = 18, Height = 18, Stretch = System.Windows.Media.Stretch.Uniform,
                                            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Child = clipped };
                Grid.SetColumn(iconBox, 0);

                // The hover and click-bounce animations share this single transform. A centred
                // RenderTransformOrigin makes the row scale about its middle.
                var pinRowSt = new ScaleTransform(1, 1);
                var pinRow = new System.Windows.Controls.Border
                {
                    CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 8, 14, 8),
                    Background = Brushes.Transparent, Cursor = Cursors.Hand,
                    RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = pinRowSt
                };

                // The label is fixed when the popup is built, which is why the popup is closed and
                // rebuilt rather than updated after a toggle.
                string label = note.Pinned ? "Unpin note" : "Pin note";
                var grid = new Grid();
                // A fixed 26-pixel icon column keeps labels aligned with the rows that
                // BuildContextMenuRow produces.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var tb = new TextBlock { Text = label, FontFamily = ff, FontSize = 13, Foreground = primary, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(tb, 1);
                grid.Children.Add(iconBox);
                grid.Children.Add(tb);
                pinRow.Child = grid;

                pinRow.MouseEnter += (_, _) => PinRow_MouseEnter(pinRow, pinRowSt, hoverBg);
                pinRow.MouseLeave += (_, _) => PinRow_MouseLeave(pinRow, pinRowSt);
                pinRow.PreviewMouseLeftButtonDown += (_, me) => PinRow_PreviewMouseDown(pinRowSt);
                // Marking the event handled keeps the click inside this row. The new flag is
                // saved, the list is re-sorted, and it is re-rendered with the current search text
                // so an active filter stays in place.
                pinRow.MouseLeftButtonDown += (_, me) =>
                {
                    me.Handled = true;
                    note.Pinned = !note.Pinned;
                    Persist();
                    SortNotesInPlace();
                    RefreshSidebar(SearchBox.Text);
                    // The popup is open while this row can be clicked, so this closes it.
                    CloseNoteContextMenu();
                };
                NoteContextList.Children.Add(pinRow);
            }

            // ---- Rename -------------------------------------------------------
            NoteContextList.Children.Add(BuildContextMenuRow(NoteContextPopup, palette,
                "M16,3 L21,8 L8,21 L3,21 L3,16 Z M14,5 L19,10",
                "Rename",
                delegate
                {
                    // Each row action closes the popup before doing its work, so any dialog or
                    // editor focus change happens with the popup out of the way.
                    CloseNoteContextMenu();
                    RenameNote(note);
                    // Force persist — rename may not trigger editor save while the side view is open
                    if (_sideNote != null)
                        OpenSideView(_sideNote);
                    // Persist runs in every case. The side view is rebuilt only when it is open,
                    // so it shows the new title.
                    Persist();
                }, false));

            // ---- Duplicate ----------------------------------------------------
            NoteContextList.Children.Add(BuildContextMenuRow(NoteContextPopup, palette,
                "M8,2 L18,2 L22,6 L22,20 L8,20 Z M5,5 L2,5 L2,22 L16,22 L16,20",
                "Duplicate note",
                delegate
                {
                    CloseNoteContextMenu();
                    // The menu closes first; DuplicateNote then receives the note the popup was
                    // opened for.
                    DuplicateNote(note);
                }, false));

            // ---- Open in split view -------------------------------------------
            NoteContextList.Children.Add(BuildContextMenuRow(NoteContextPopup, palette,
                "M3,5 Q3,3 5,3 L19,3 Q21,3 21,5 L21,19 Q21,21 19,21 L5,21 Q3,21 3,19 Z M12,3 L12,21",
                "Open in split view",
                delegate
                {
                    CloseNoteContextMenu();
                    // Shows the right-clicked note in the side view after the popup has closed; if
                    // it is already there, the side view closes.
                    ToggleSideView(note);
                }, false));

            // ---- Template actions ---------------------------------------------
            NoteContextList.Children.Add(new System.Windows.Controls.Border
            {
                Height = 1, Background = (SolidColorBrush)Resources["DividerColor"],
                Margin = new Thickness(6, 4, 6, 4)
            });
            // Save as template (icon: file with corner fold)
            NoteContextList.Children.Add(BuildContextMenuRow(NoteContextPopup, palette,
                "M6,4 L6,18 L18,18 L18,8 L14,4 Z M14,4 L14,8 L18,8 M8,11 L16,11 M8,13.5 L16,13.5 M8,16 L13,16",
                "Save as template",
                delegate
                {
                    CloseNoteContextMenu();
                    // A template copy is added, so the note stays a normal note in the list. Because
                    // the template section is built from _notes each time the popup opens, the
                    // copy appears there on the next opening.
                    SaveNoteAsTemplate(note);
                }, false));

            // ---- Template sections --------------------------------------------
            var templates = _notes.Where(n => n.IsTemplate).ToList();
            // The "New from template" label and its rows are added only when at least one note has
            // the template flag.
            if (templates.Count > 0)
            {
                NoteContextList.Children.Add(MakePopupSectionLabel("New from template"));
                foreach (var t in templates)
                {
                    // Single row: page icon + title text + small trash icon on the far right
                    string tTitle = t.Title.Length > 22 ? t.Title.Substring(0, 22) + "…" : t.Title;
                    // Each template row has a create action for a click anywhere on the row and a
                    // separate delete action on the trash button.
                    var tRow = new System.Windows.Controls.Border
                    {
                        CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 8, 6, 8),
                        Background = Brushes.Transparent, Cursor = Cursors.Hand
                    };
                    // Hover uses a plain background swap instead of the animated hover used by the
                    // pin row.
                    tRow.MouseEnter += (_, _) => tRow.Background = hoverBg;
                    tRow.MouseLeave += (_, _) => tRow.Background = Brushes.Transparent;

                    // Grid: [page icon | title * | trash button]
                    var tg = new Grid();
                    tg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
                    tg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    // The fixed 28-pixel third column holds the 24-pixel trash button with a
                    // little space around it.
                    tg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });

                    var tIcon = new System.Windows.Shapes.Path
                    {
                        Data = Geometry.Parse("M14,2 L20,8 L20,22 L4,22 L4,2 Z M14,2 L14,8 L20,8"),
                        Stroke = subtle, StrokeThickness = 1.5, StrokeStartLineCap = PenLineCap.Round,
                        StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
                        Fill = Brushes.Transparent, Width = 14, Height = 14, Stretch = System.Windows.Media.Stretch.Uniform,
                        VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center
                    };
                    Grid.SetColumn(tIcon, 0);

                    var tLabel = new TextBlock
                    {
                        Text = tTitle, FontFamily = ff, FontSize = 13,
                        Foreground = primary, VerticalAlignment = VerticalAlignment.Center
                    };
                    Grid.SetColumn(tLabel, 1);

                    // Trash button — own hover + click, does NOT bubble to tRow
                    var dangerFgTmpl = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE5, 0x3E, 0x3E));
                    var trashBtn = new System.Windows.Controls.Border
                    {
                        Width = 24, Height = 24, CornerRadius = new CornerRadius(6),
                        Background = Brushes.Transparent, Cursor = Cursors.Hand,
                        VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center
                    };
                    // With the icon excluded from hit testing, the Border gets pointer events over
                    // its whole 24 × 24 area, so hover and click act the same on the glyph as on
                    // the empty space around it.
                    var trashIcon = new System.Windows.Shapes.Path
                    {
                        Data = Geometry.Parse("M3,6 L21,6 M8,6 L8,4 L16,4 L16,6 M19,6 L18,20 L6,20 L5,6 M10,11 L10,17 M14,11 L14,17"),
                        Stroke = subtle, StrokeThickness = 1.5, StrokeStartLineCap = PenLineCap.Round,
                        StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
                        Fill = Brushes.Transparent, Width = 13, Height = 13, Stretch = System.Windows.Media.Stretch.Uniform,
                        VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
                        IsHitTestVisible = false
                    };
                    trashBtn.Child = trashIcon;
                    trashBtn.MouseEnter += (_, _) =>
                    {
                        trashBtn.Background = dangerHover;
                        trashIcon.Stroke = dangerFgTmpl;
                    };
                    trashBtn.MouseLeave += (_, _) =>
                    {
                        trashBtn.Background = Brushes.Transparent;
                        trashIcon.Stroke = subtle;
                    };
                    trashBtn.MouseLeftButtonDown += (_, me) =>
                    {
                        // A routed MouseLeftButtonDown would otherwise bubble to tRow and create a
                        // note from the same template the user is deleting.
                        me.Handled = true;
                        // The template is looked up again by Id when clicked, because _notes may
                        // have changed since the popup was built; if it is gone, no dialog is
                        // shown.
                        var tpl = _notes.FirstOrDefault(n => n.Id == t.Id);
                        if (tpl != null)
                        {
                            var result = MessageBox.Show(
                                $"Delete template \"{tpl.Title}\"?",
                                "Delete Template", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                            // Only OK deletes, through the same removal the template trash handler
                            // does.
                            if (result == MessageBoxResult.OK)
                            {
                                TemplateTrash_Click(tpl, me);
                                if (_sideNote?.Id == t.Id)
                                    CloseSideView();
                            }
                        }
                    };
                    Grid.SetColumn(trashBtn, 2);

                    tg.Children.Add(tIcon);
                    tg.Children.Add(tLabel);
                    tg.Children.Add(trashBtn);
                    tRow.Child = tg;
                    // Closing the popup comes first, then the template is looked up again by Id;
                    // if it has been removed since the popup was built, nothing is created.
                    tRow.MouseLeftButtonDown += (_, _) =>
                    {
                        CloseNoteContextMenu();
                        var tpl = _notes.FirstOrDefault(n => n.Id == t.Id);
                        if (tpl is null) return;
                        // The new note takes the template's editor content and folder, and
                        // IsTemplate is false so the copy is an ordinary note; a template "Weekly"
                        // yields "Copy of Weekly". The row text truncation above affects display
                        // only.
                        var copy = new Note
                        {
                            Title = "Copy of " + tpl.Title,
                            Content = tpl.Content, FolderId = tpl.FolderId,
                            IsTemplate = false
                        };
                        // Order: add, sort, save, leave select mode, redraw the sidebar with an
                        // empty filter so the new note is visible, then open it.
                        _notes.Add(copy);
                        SortNotesInPlace();
                        Persist();
                        ExitSelectMode();
                        RefreshSidebar("");
                        SelectNote(copy);
                    };
                    NoteContextList.Children.Add(tRow);
                }
            }

            // ---- Move to folder -----------------------------------------------
            if (_folders.Count > 0)
            {
                NoteContextList.Children.Add(new System.Windows.Controls.Border
                {
                    Height = 1, Background = (SolidColorBrush)Resources["DividerColor"],
                    Margin = new Thickness(6, 4, 6, 4)
                });
                NoteContextList.Children.Add(MakePopupSectionLabel("Move to"));
                // For a note in folder B with folders A, B and C, the rows are Unfiled, A and C; a
                // note that is already unfiled gets only A, B and C.
                if (note.FolderId != null) // only show Unfiled if note is currently in a folder
                NoteContextList.Children.Add(BuildContextMenuRow(NoteContextPopup, palette,
                    "M3,9 L12,3 L21,9 L21,20 Q21,21 20,21 L4,21 Q3,21 3,20 Z",
                    "Unfiled",
                    delegate
                    {
                        CloseNoteContextMenu();
                        note.FolderId = null;
                        Persist();
                        RefreshSidebar("");
                    }, false));
                foreach (var folder in _folders)
                {
                    // The note's current folder is skipped, since moving there would change
                    // nothing.
                    if (folder.Id == note.FolderId) continue;
                    NoteContextList.Children.Add(BuildContextMenuRow(NoteContextPopup, palette,
                        "M2,6 L2,17 Q2,18 3,18 L21,18 Q22,18 22,17 L22,9 Q22,8 21,8 L12,8 L10,6 Q9.5,5 9,5 L3,5 Q2,5 2,6 Z",
                        folder.Name.Length > 22 ? folder.Name.Substring(0, 22) + "…" : folder.Name,
                        delegate
                        {
                            CloseNoteContextMenu();
                            note.FolderId = folder.Id;
                            Persist();
                            RefreshSidebar("");
                        }, false));
                }
            }

            // ---- Delete -------------------------------------------------------
            NoteContextList.Children.Add(new System.Windows.Controls.Border
            {
                Height = 1, Background = (SolidColorBrush)Resources["DividerColor"],
                Margin = new Thickness(6, 4, 6, 4)
            });
            // The trailing true is passed only for this row, which draws it in the danger colour.
            // The delete asks for confirmation first.
            NoteContextList.Children.Add(BuildContextMenuRow(NoteContextPopup, palette,
                "M3,6 L21,6 M8,6 L8,4 L16,4 L16,6 M19,6 L18,20 L6,20 L5,6 M10,11 L10,17 M14,11 L14,17",
                "Delete note",
                delegate
                {
                    CloseNoteContextMenu();
                    DeleteNoteWithConfirm(note);
                }, true));

            // The popup opens only after every row has been added, and PopInPopup then animates
            // NoteContextScale for the entrance.
            NoteContextPopup.IsOpen = true;
            PopInPopup(NoteContextScale);
        }

        /// <summary>Only closes the popup: every row runs while it is open.</summary>
        private void CloseNoteContextMenu() => NoteContextPopup.IsOpen = false;

        /// <summary>Applies SortNotes (pinned first, then _sortOrder) to _notes itself.</summary>
        private void SortNotesInPlace()
        {
            var sorted = SortNotes(_notes).ToList();
            _notes.Clear();
            _notes.AddRange(sorted);
        }

        /// <summary>
        /// Uses the system gray text brush rather than the window's theme resources, and is static
        /// because it reads no instance state.
        /// </summary>
        private static UIElement MakeSectionLabel(string text) =>
            new TextBlock
            {
                Text              = text,
                FontSize          = 10,
                FontWeight        = FontWeights.SemiBold,
                FontFamily        = new FontFamily("Segoe UI Variable Text, Segoe UI"),
                Foreground        = System.Windows.SystemColors.GrayTextBrush,
                Margin            = new Thickness(4, 10, 0, 4)
            };

        private UIElement MakeUnfiledSection(List<Note> unfiled)
        {
            // The Transparent background, rather than null, makes the Border hit-testable over its
            // empty space, so drags are caught between and below cards. AllowDrop enables its drag
            // events.
            var container = new System.Windows.Controls.Border
            {
                CornerRadius    = new CornerRadius(10),
                Margin          = new Thickness(0, 8, 0, 0),
                Padding         = new Thickness(0, 2, 0, 4),
                Background      = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                BorderBrush     = System.Windows.Media.Brushes.Transparent,
                AllowDrop       = true,
            };

            var panel = new StackPanel();
            // The "Notes" heading is shown only when folders exist to set these notes apart from.
            if (_folders.Count > 0) panel.Children.Add(MakeSectionLabel("Notes"));
            foreach (var n in unfiled)
                panel.Children.Add(MakeNoteCard(n, false));

            container.Child = panel;
            // The callbacks are passed in the order leave, then enter. The first resets the border
            // and background, the second draws the accent border and hover fill.
            AttachUnfiledDrop(container,
                () =>
                {
                    container.BorderThickness = new Thickness(0);
                    container.BorderBrush     = System.Windows.Media.Brushes.Transparent;
                    container.Background      = System.Windows.Media.Brushes.Transparent;
                },
                () =>
                {
                    container.BorderThickness = new Thickness(1.5);
                    container.BorderBrush     = new SolidColorBrush(((SolidColorBrush)Resources["AccentLightBrush"]).Color);
                    container.Background      = new SolidColorBrush(((SolidColorBrush)Resources["NoteCardHover"]).Color);
                });
            return container;
        }

        /// <summary>
        /// Wires drag events on el that remove notes from their folders. onEnter and onLeave only
        /// change how the area looks.
        /// </summary>
        private void AttachUnfiledDrop(UIElement el, Action onLeave, Action onEnter)
        {
            el.DragOver += (_, dea) =>
            {
                // DragOver looks only at the single-note "TelvatorNote" payload. If it is missing,
                // names no known note, or names a note that is already unfiled, Effects is left
                // alone and no highlight is shown.
                if (!dea.Data.GetDataPresent("TelvatorNote")) return;
                var id = dea.Data.GetData("TelvatorNote") as string;
                if (id is null) return;
                var n = _notes.FirstOrDefault(n => n.Id == id);
                // An unfiled note has no folder to leave, so the area refuses it instead of
                // offering a move that does nothing.
                if (n is null || n.FolderId is null) return; // already unfiled — reject
                dea.Effects = DragDropEffects.Move;
                onEnter();
                // Handling the event keeps the Move effect set here from being overridden by
                // elements further up.
                dea.Handled = true;
            };
            el.DragLeave += (_, _) => onLeave();
            el.Drop += (_, dea) =>
            {
                // The highlight is cleared at the start of every drop, because the drag ends here.
                onLeave();
                var dataMulti = dea.Data.GetDataPresent("TelvatorNoteMulti")
                    ? dea.Data.GetData("TelvatorNoteMulti") as string
                    : null;
                // A multi-note payload takes priority over a single-note one when both are
                // present.
                if (dataMulti is not null)
                {
                    // Ids are separated by ';'. For "a;b;c" where b is already unfiled, only a and
                    // c have their FolderId cleared; ids with no matching note are skipped.
                    foreach (var id in dataMulti.Split(';'))
                    {
                        var n = _notes.FirstOrDefault(x => x.Id == id);
                        if (n is not null && n.FolderId is not null)
                            n.FolderId = null;
                    }
                    // This path always leaves select mode, saves and redraws, even when no note
                    // changed.
                    ExitSelectMode();
                    Persist();
                    RefreshSidebar("");
                }
                else if (dea.Data.GetDataPresent("TelvatorNote"))
                {
                    var id = dea.Data.GetData("TelvatorNote") as string;
                    // On the single-note path, the save and redraw happen only when a filed note
                    // was actually moved.
                    if (id is not null)
                    {
                        var n = _notes.FirstOrDefault(n => n.Id == id);
                        if (n is not null && n.FolderId is not null)
                        {
                            n.FolderId = null;
                            Persist();
                            RefreshSidebar("");
                        }
                    }
                }
                // The drop is always marked handled, so containers further up do not process it as
                // well.
                dea.Handled = true;
            };
        }
    }
}
