/*
 * Builds and handles the sidebar's interactive pieces: context-menu rows, the folder and note
 * actions those menus run, the flower badge on each note card, and card clicks and drags. Every
 * action that changes notes or folders edits the in-memory _notes or _folders list, calls Persist,
 * and usually redraws the list with RefreshSidebar. Selection state lives in _selectedNotes and
 * _selectMode: shift-clicks and select mode fill the selection, and a drag carries the whole
 * selection. A drag moves from NoteCard_MouseDown, which arms it, to NoteCard_MouseMove, which
 * starts it once the pointer passes the system drag threshold.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace CysaTra
{
    public partial class MainWindow : Window
    {
        /// <summary>Brushes and font shared by the rows of a context menu.</summary>
        private sealed class MenuPalette
        {
            /// <summary>
            /// These are defaults that apply when a caller leaves a property unset. With both hover
            /// brushes left transparent, a hovered row shows no highlight.
            /// </summary>
            public SolidColorBrush DangerFg { get; set; } = Brushes.Red;
            public SolidColorBrush Subtle { get; set; } = Brushes.Gray;
            public FontFamily Font { get; set; } = new FontFamily("Segoe UI");
            public SolidColorBrush Primary { get; set; } = Brushes.Black;
            public SolidColorBrush DangerHover { get; set; } = Brushes.Transparent;
            public SolidColorBrush HoverBg { get; set; } = Brushes.Transparent;
        }

        // =====================================================================
        // Context menu rows
        // =====================================================================

        /// <summary>Builds one icon + label row of a context menu; clicking it closes the popup and runs the action.</summary>
        private Border BuildContextMenuRow(Popup popup, MenuPalette palette, string iconData, string label, Action onClick, bool isDanger = false)
        {
            // One transform per row, shared by all four handlers below, so each animation starts
            // from wherever the previous one left the scale.
            var st = new ScaleTransform(1, 1);
            var row = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 8, 14, 8),
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = st
            };

            var grid = new Grid();
            // A fixed 26-pixel icon column keeps the labels of every row lined up, whatever the
            // icon's shape.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var icon = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(iconData),
                Stroke = isDanger ? palette.DangerFg : palette.Subtle,
                StrokeThickness = 1.5,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Fill = Brushes.Transparent,
                Width = 14,
                Height = 14,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            Grid.SetColumn(icon, 0);

            var text = new TextBlock
            {
                Text = label,
                FontFamily = palette.Font,
                FontSize = 13,
                Foreground = isDanger ? palette.DangerFg : palette.Primary,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(text, 1);

            grid.Children.Add(icon);
            grid.Children.Add(text);
            row.Child = grid;

            row.MouseEnter += (_, _) =>
            {
                // Danger rows get their own hover brush, so destructive actions stay visually
                // distinct.
                row.Background = isDanger ? palette.DangerHover : palette.HoverBg;
                AnimateScale(st, 1.02, new Duration(TimeSpan.FromMilliseconds(120)), 0, 0);
            };
            row.MouseLeave += (_, _) =>
            {
                row.Background = Brushes.Transparent;
                AnimateScale(st, 1.0, new Duration(TimeSpan.FromMilliseconds(160)), 0, 0);
            };
            // The preview event fires before MouseLeftButtonDown, so the 0.96 press shrink starts
            // before the click handler replaces it with the return-to-1.0 animation.
            row.PreviewMouseLeftButtonDown += (_, _) =>
                AnimateScale(st, 0.96, new Duration(TimeSpan.FromMilliseconds(60)), 0, 0);
            row.MouseLeftButtonDown += (_, me) =>
            {
                // Marking the click handled keeps it from bubbling to elements behind the row.
                me.Handled = true;
                AnimateScale(st, 1.0, new Duration(TimeSpan.FromMilliseconds(70)), 1.03, 55);
                // The popup is closed before the action runs, so any dialog the action opens
                // appears with the menu already gone.
                popup.IsOpen = false;
                onClick();
            };
            return row;
        }

        // =====================================================================
        // Folder context menu actions
        // =====================================================================

        private void RenameFolder(Folder folder)
        {
            string? name = PromptString("Rename Folder", "New name:", folder.Name);
            // A null result means the prompt was cancelled, and the folder keeps its name.
            if (name == null) return;
            folder.Name = name;
            Persist();
            RefreshSidebar("");
        }

        private void DeleteFolderWithChoice(Folder folder)
        {
            // The number of notes in the folder is shown in the dialog so the user can see what
            // each choice affects.
            int count = _notes.Count(n => n.FolderId == folder.Id);
            var dlg = new FolderDeleteChoiceDialog(folder.Name, count, this);
            dlg.ShowDialog();

            // There is no default case, so any choice other than these two leaves notes and
            // folders untouched.
            switch (dlg.Choice)
            {
                case FolderDeleteChoiceDialog.DeleteChoice.KeepNotes:
                    // Keeping notes means they become unfiled (a null FolderId) and stay in
                    // _notes. Only the folder record is removed.
                    foreach (var n in _notes.Where(n => n.FolderId == folder.Id))
                        n.FolderId = null;
                    _folders.Remove(folder);
                    Persist();
                    RefreshSidebar("");
                    return;

                case FolderDeleteChoiceDialog.DeleteChoice.DeleteAll:
                    // The ToList snapshot lets the loop remove items from _notes without
                    // enumerating _notes at the same time. It also keeps the removed set for the
                    // current-note check below.
                    var removed = _notes.Where(n => n.FolderId == folder.Id).ToList();
                    foreach (var n in removed)
                        _notes.Remove(n);
                    // Deleted notes leave the select-mode selection too.
                    _selectedNotes.ExceptWith(removed);
                    _folders.Remove(folder);

                    // If the open note was among the deleted ones, the editor must move to another
                    // note. Otherwise a persist and redraw is enough.
                    if (_currentNote != null && removed.Contains(_currentNote))
                    {
                        _currentNote = null;
                        _saveTimer.Stop();
                        Persist();
                        // Persist has already run at this point, so a blank note added because the
                        // list emptied is not written by this method. It exists so there is always
                        // a note to select.
                        if (_notes.Count == 0)
                            _notes.Add(new Note());
                        RefreshSidebar("");
                        SelectNote(_notes[0]);
                        SaveStatus("Deleted");
                        return;
                    }

                    Persist();
                    RefreshSidebar("");
                    return;
            }
        }

        // =====================================================================
        // Note context menu actions
        // =====================================================================

        private void RenameNote(Note note)
        {
            string? name = PromptString("Rename Note", "New name:", note.Title);
            if (name == null) return;
            note.Title = name;
            // Only the open note's title box needs updating. _ignoreTextChange is raised around
            // the assignment so code that checks it can skip this programmatic change.
            if (_currentNote == note)
            {
                _ignoreTextChange = true;
                NoteTitleBox.Text = name;
                _ignoreTextChange = false;
            }
            Persist();
            RefreshSidebar("");
        }

        private void DuplicateNoteFromMenu(Note note)
        {
            DuplicateNote(note);
        }

        private void ToggleSideView(Note note)
        {
            // Opening the menu on the note already in the side view closes it. Any other note
            // replaces it there.
            if (_sideNote == note)
            {
                CloseSideView();
                return;
            }
            OpenSideView(note);
        }

        /// <summary>
        /// Shows a note, read from its saved content, in the side view beside the editor. The
        /// columns open and close like the history panel's.
        /// </summary>
        private void OpenSideView(Note note)
        {
            _sideNote = note;
            SideViewTitleText.Text = note.Title;
            SetRtf(SideViewContentBox, note.Content);
            SideViewPanel.Visibility = Visibility.Visible;
            SideViewDivider.Visibility = Visibility.Visible;
            AnimateColumnWidth(SideDividerColumn, 8, TimeSpan.FromMilliseconds(260), false, null);
            AnimateColumnWidth(SideViewColumn, 280, TimeSpan.FromMilliseconds(260), false, null);
        }

        private void CloseSideView()
        {
            _sideNote = null;
            AnimateColumnWidth(SideDividerColumn, 0, TimeSpan.FromMilliseconds(200), false, null);
            AnimateColumnWidth(SideViewColumn, 0, TimeSpan.FromMilliseconds(200), false, () =>
            {
                SideViewPanel.Visibility = Visibility.Collapsed;
                SideViewDivider.Visibility = Visibility.Collapsed;
            });
        }

        private void SideViewClose_Click(object s, MouseButtonEventArgs e)
        {
            e.Handled = true;
            CloseSideView();
        }

        private void SaveNoteAsTemplate(Note note)
        {
            // Only content and appearance are copied. FolderId and Pinned are not set, and
            // IsTemplate marks the copy as a template. The method does not redraw the sidebar.
            var template = new Note
            {
                Title = note.Title,
                Content = note.Content,
                FlowerEmoji = note.FlowerEmoji,
                FlowerEmojiImageBase64 = note.FlowerEmojiImageBase64,
                ShowFlowerEmoji = note.ShowFlowerEmoji,
                TitleFontFamily = note.TitleFontFamily,
                IsTemplate = true,
                Modified = DateTime.Now
            };
            _notes.Add(template);
            Persist();
            ShowQuickToast("Saved as template ✓", 900);
        }

        private void RemoveNoteFromFolder(Note note)
        {
            // A null FolderId is how every method here represents a note that is in no folder.
            note.FolderId = null;
            Persist();
            RefreshSidebar("");
        }

        private void DeleteNoteWithConfirm(Note note)
        {
            var confirm = new DeleteConfirmDialog(note.Title, this);
            confirm.ShowDialog();
            if (!confirm.Confirmed) return;

            // The index is taken before removal so the selection can land on the note that moves
            // into the gap. For example, with five notes, deleting index 1 selects the former
            // index 2, now at 1, and deleting index 4 selects Math.Min(4, 3), which is the new
            // last note.
            int index = _notes.IndexOf(note);
            _notes.Remove(note);
            // The note is also removed from the multi-selection, so a later drag cannot carry it.
            _selectedNotes.Remove(note);
            if (_currentNote == note)
                _currentNote = null;
            // The save timer is stopped whether or not the deleted note was the open one.
            _saveTimer.Stop();
            Persist();

            if (_notes.Count == 0)
            {
                // If the list is now empty, a blank note is added and persisted, so there is
                // always something to select.
                _notes.Add(new Note());
                Persist();
                RefreshSidebar("");
                SelectNote(_notes[0]);
            }
            else
            {
                RefreshSidebar("");
                SelectNote(_notes[Math.Min(index, _notes.Count - 1)]);
            }
            SaveStatus("Deleted");
        }

        private void MoveNoteToFolder(Note note, Folder folder)
        {
            note.FolderId = folder.Id;
            Persist();
            RefreshSidebar("");
        }

        // ---------- Pin row ----------

        private void PinRow_MouseEnter(Border pinRow, ScaleTransform pinRowSt, Brush hoverBg)
        {
            pinRow.Background = hoverBg;
            AnimateScale(pinRowSt, 1.02, new Duration(TimeSpan.FromMilliseconds(120)), 0, 0);
        }

        private void PinRow_MouseLeave(Border pinRow, ScaleTransform pinRowSt)
        {
            pinRow.Background = Brushes.Transparent;
            AnimateScale(pinRowSt, 1.0, new Duration(TimeSpan.FromMilliseconds(160)), 0, 0);
        }

        private void PinRow_PreviewMouseDown(ScaleTransform pinRowSt)
        {
            AnimateScale(pinRowSt, 0.96, new Duration(TimeSpan.FromMilliseconds(60)), 0, 0);
        }

        private void PinRow_Click(ScaleTransform pinRowSt, Note note, MouseButtonEventArgs me)
        {
            me.Handled = true;
            AnimateScale(pinRowSt, 1.0, new Duration(TimeSpan.FromMilliseconds(70)), 1.03, 55);
            NoteContextPopup.IsOpen = false;
            // The toast is chosen after the toggle, so it reports the new pinned state.
            note.Pinned = !note.Pinned;
            Persist();
            RefreshSidebar("");
            ShowQuickToast(note.Pinned ? "Pinned ✓" : "Unpinned", 700);
        }

        // ---------- Template rows ----------

        private void TemplateTrash_MouseEnter(Border trashBtn, System.Windows.Shapes.Path trashIcon, Brush dangerFg)
        {
            // A faint red tint (alpha 25 of 255) signals a destructive hover without hiding the
            // icon.
            trashBtn.Background = new SolidColorBrush(Color.FromArgb(25, 229, 62, 62));
            trashIcon.Stroke = dangerFg;
        }

        private void TemplateTrash_MouseLeave(Border trashBtn, System.Windows.Shapes.Path trashIcon, Brush subtle)
        {
            trashBtn.Background = Brushes.Transparent;
            trashIcon.Stroke = subtle;
        }

        private void TemplateTrash_Click(Note template, MouseButtonEventArgs me)
        {
            // Handling the click stops it from reaching the template row underneath, which would
            // otherwise create a note from the template being deleted.
            me.Handled = true;
            NoteContextPopup.IsOpen = false;
            // Templates live in _notes beside ordinary notes, so deleting one is a plain remove.
            // The sidebar is not redrawn.
            _notes.Remove(template);
            Persist();
            ShowQuickToast("Template deleted", 800);
        }

        private void TemplateRow_MouseEnter(Border templateRow, Brush hoverBg)
        {
            templateRow.Background = hoverBg;
        }

        private void TemplateRow_MouseLeave(Border templateRow)
        {
            templateRow.Background = Brushes.Transparent;
        }

        private void TemplateRow_Click(Note template, Border trashBtn, System.Windows.Shapes.Path trashIcon, MouseButtonEventArgs me)
        {
            // OriginalSource is the innermost element hit, which may be the icon inside the trash
            // button rather than the button itself.
            if (me.OriginalSource is FrameworkElement source)
            {
                // Clicks on the trash button are handled by the button itself
                if (source == trashBtn || source.IsDescendantOf(trashBtn) || source == trashIcon)
                    return;
            }
            // The event is marked handled only on this path. Trash clicks return above without
            // touching it.
            me.Handled = true;
            NoteContextPopup.IsOpen = false;
            CreateNoteFromTemplate(template);
        }

        // =====================================================================
        // Sidebar note cards
        // =====================================================================

        /// <summary>Round badge on a note card showing its flower emoji/image, or a "+" when hidden.</summary>
        private Border BuildFlowerBadge(Note note)
        {
            // The cast throws if the WindowBackground resource is missing or is not a
            // SolidColorBrush. The badge uses it so it blends with the window.
            var background = (SolidColorBrush)Resources["WindowBackground"];
            var badge = new Border
            {
                Width = 26,
                Height = 26,
                CornerRadius = new CornerRadius(13),
                Background = background,
                BorderBrush = new SolidColorBrush(Color.FromArgb(30, 0, 0, 0)),
                BorderThickness = new Thickness(1),
                Effect = new DropShadowEffect
                {
                    BlurRadius = 24,
                    ShadowDepth = 4,
                    Direction = 270,
                    Color = Colors.Black,
                    Opacity = 0.1,
                    RenderingBias = RenderingBias.Quality
                },
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Cursor = Cursors.Hand
            };

            // The image, emoji and plus all share one grid cell and start collapsed. Exactly one
            // of them is made visible below.
            var grid = new Grid();
            var image = new Image
            {
                Width = 14,
                Height = 14,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Visibility = Visibility.Collapsed
            };
            var emoji = new TextBlock
            {
                Text = note.FlowerEmoji,
                FontFamily = new FontFamily("Segoe UI Emoji"),
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Visibility = Visibility.Collapsed
            };
            var plus = new TextBlock
            {
                Text = "+",
                FontFamily = new FontFamily("Segoe UI Variable Text"),
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(StoplightRest),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Visibility = Visibility.Collapsed
            };

            // The order of choice is: hidden flower gives "+", image data that decodes gives the
            // image, and otherwise the emoji text. A null bitmap, for example from data that
            // doesn't decode, falls back to the emoji.
            if (note.ShowFlowerEmoji)
            {
                if (!string.IsNullOrWhiteSpace(note.FlowerEmojiImageBase64))
                {
                    var bitmap = BitmapFromBase64Png(note.FlowerEmojiImageBase64);
                    if (bitmap != null)
                    {
                        image.Source = bitmap;
                        image.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        // A blank FlowerEmoji falls back to 🌸. So a note with undecodable image
                        // data and no emoji still shows a flower.
                        emoji.Text = string.IsNullOrWhiteSpace(note.FlowerEmoji) ? "🌸" : note.FlowerEmoji;
                        emoji.Visibility = Visibility.Visible;
                    }
                }
                else
                {
                    emoji.Text = string.IsNullOrWhiteSpace(note.FlowerEmoji) ? "🌸" : note.FlowerEmoji;
                    emoji.Visibility = Visibility.Visible;
                }
            }
            else
            {
                plus.Visibility = Visibility.Visible;
            }

            grid.Children.Add(image);
            grid.Children.Add(emoji);
            grid.Children.Add(plus);
            badge.Child = grid;

            badge.MouseEnter += (_, _) => badge.Opacity = 0.85;
            badge.MouseLeave += (_, _) => badge.Opacity = 1.0;
            badge.MouseLeftButtonDown += (_, me) =>
            {
                // The click is handled so it does not also reach the note card and select or start
                // dragging the note.
                me.Handled = true;
                OpenFlowerPicker(note, badge);
                // The picker's choices refresh only the header, so the sidebar is rebuilt once the
                // picker closes and the card's badge shows the note's new flower.
                EventHandler? closed = null;
                closed = (_, _) =>
                {
                    FlowerEmojiPopup.Closed -= closed;
                    RefreshSidebar(SearchBox.Text);
                };
                FlowerEmojiPopup.Closed += closed;
            };
            return badge;
        }

        private void NoteCard_RightClick(Note note, MouseButtonEventArgs e)
        {
            // Handling the right-click keeps any other context menu from opening over the custom
            // one.
            e.Handled = true;
            ShowNoteContextMenu(note);
        }

        private void NoteCard_Click(Note note, MouseButtonEventArgs me)
        {
            // Only the first press of a click counts. The second press of a double-click has
            // ClickCount 2 and is ignored.
            if (me.ClickCount != 1) return;
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            // A plain click opens the note and becomes the anchor in _lastClickedNote.
            // Shift-clicks and clicks in select mode are left to NoteCard_SelectClick.
            if (!_selectMode && !shift)
            {
                _lastClickedNote = note;
                SelectNote(note);
            }
        }

        private void NoteCard_SelectClick(Note note, MouseButtonEventArgs me)
        {
            if (me.ClickCount != 1) return;
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            // This handler only acts on clicks that NoteCard_Click ignores: shift is held or
            // select mode is already on.
            if (!_selectMode && !shift) return;

            // The first shift-click turns on select mode and clears _shiftWasSoleKey. Every
            // shift-click then sets _shiftClickOccurred.
            if (!_selectMode)
            {
                EnterSelectMode();
                _shiftWasSoleKey = false;
            }
            if (shift)
                _shiftClickOccurred = true;

            // Clicking a selected note deselects it, so repeated clicks toggle membership.
            if (_selectedNotes.Contains(note))
                _selectedNotes.Remove(note);
            else
                _selectedNotes.Add(note);

            UpdateSelectionBanner();
            RefreshSidebar("");
            me.Handled = true;
        }

        private void NoteCard_MouseEnter(Border card)
        {
            card.Background = (Brush)Resources["NoteCardHover"];
        }

        private void NoteCard_MouseLeave(Border card)
        {
            // Leaving restores plain opaque white rather than whatever background the card had
            // before the hover.
            card.Background = new SolidColorBrush(Color.FromRgb(255, 255, 255));
        }

        private void NoteCard_MouseDown(Note note, Border card, MouseButtonEventArgs e)
        {
            // GetPosition(null) measures from the window root, while the card-relative point
            // records where inside the card it was grabbed, so the ghost keeps that offset under
            // the pointer.
            _dragStart = e.GetPosition(null);
            _dragGrabOffset = e.GetPosition(card);
            _draggingNote = note;
            // Pressing only arms a drag. NoteCard_MouseMove decides whether one really starts.
            _dragPending = true;
        }

        private void NoteCard_MouseMove(Border card, MouseEventArgs e)
        {
            if (!_dragPending || _draggingNote == null) return;

            Vector delta = e.GetPosition(null) - _dragStart;
            if (e.LeftButton != MouseButtonState.Pressed) return;
            // The drag starts only once the pointer passes the system minimum on either axis. For
            // example, with a 4-pixel minimum, a 3-by-2 move is ignored and a 5-pixel horizontal
            // move starts the drag.
            if (Math.Abs(delta.X) <= SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(delta.Y) <= SystemParameters.MinimumVerticalDragDistance)
                return;

            // Disarming before DoDragDrop stops mouse moves during the drag from starting a second
            // one.
            _dragPending = false;
            var dragNote = _draggingNote;
            // Dragging an unselected note replaces the selection with that note alone. Dragging a
            // selected note carries the whole selection.
            if (!_selectedNotes.Contains(dragNote))
            {
                _selectedNotes.Clear();
                _selectedNotes.Add(dragNote);
            }

            var trail = _selectedNotes.Where(n => n != dragNote).ToList();
            ShowTrailGhosts(trail, _dragGrabOffset);
            ShowDragGhost(dragNote, _dragGrabOffset);

            // The handler is kept in a local so exactly the same delegate can be removed after the
            // drag.
            GiveFeedbackEventHandler feedback = NoteCard_GiveFeedback;
            card.GiveFeedback += feedback;

            var data = new DataObject();
            data.SetData("TelvatorNote", dragNote.Id);
            // Drop targets get both the grabbed note's Id and the semicolon-joined Ids of every
            // selected note, the grabbed one included.
            data.SetData("TelvatorNoteMulti", string.Join(";", _selectedNotes.Select(n => n.Id)));
            // DoDragDrop blocks until the drop or cancel, so the cleanup below runs only once the
            // drag has ended.
            DragDrop.DoDragDrop(card, data, DragDropEffects.Move);

            card.GiveFeedback -= feedback;
            HideDragGhost();
            HideTrailGhosts();
            _draggingNote = null;
            // A finished drag always leaves select mode if it was on.
            if (_selectMode)
                ExitSelectMode();
        }

        /// <summary>
        /// Runs while a card drag is under way: keeps the ghost at the pointer, with the grab
        /// offset and the ghost's 12-pixel padding taken off, and leads the trail ghosts there.
        /// </summary>
        private void NoteCard_GiveFeedback(object sender, GiveFeedbackEventArgs e)
        {
            if (!GetCursorPos(out var p)) return;
            var src = PresentationSource.FromVisual(this);
            double left = (p.X / (src?.CompositionTarget?.TransformToDevice.M11 ?? 1.0)) - _dragGrabOffset.X - 12;
            double top  = (p.Y / (src?.CompositionTarget?.TransformToDevice.M22 ?? 1.0)) - _dragGrabOffset.Y - 12;
            if (_dragGhost != null) { _dragGhost.Left = left; _dragGhost.Top = top; }
            UpdateTrailGhosts(left, top);
        }
    }
}
