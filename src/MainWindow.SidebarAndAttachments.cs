/*
 * Builds and refreshes the main window's dynamic content from the in-memory note state: the
 * sidebar list, the current note's attachment cards, the flower badge and its popup picker. Every
 * edit follows the same order: change the `Note` (usually `_currentNote`), stamp `Modified` where
 * the code does so, call `Persist`, then rebuild the affected UI with the matching `Refresh`
 * method, since none of the built elements bind to the data. `_currentNote` is the shared state
 * most methods read, and most of them do nothing when it is null. The popup keeps its own note and
 * anchor fields so its handlers and the outside-click check know what it was opened for.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Text.Json;
using System.Diagnostics;
using System.Windows.Shapes;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace CysaTra
{
    public partial class MainWindow
    {
        // =========================
        // SIDEBAR
        // =========================
        private void RefreshSidebar(string filter = "")
        {
            // The panel is rebuilt from scratch on every call, so callers can invoke this after
            // any change without tracking what moved.
            NotesListPanel.Children.Clear();

            // A null or empty filter both count as "not searching" and give the grouped folder
            // view.
            bool searching = !string.IsNullOrEmpty(filter);

            // Search matches titles case-insensitively and does not exclude templates; only the
            // grouped view hides notes with `IsTemplate` set.
            var notes = searching
                ? _notes.Where(n => n.Title.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList()
                : _notes.Where(n => !n.IsTemplate).ToList();

            // Sorting happens once here, so notes inside each folder and in the unfiled section
            // keep this order.
            notes = SortNotes(notes).ToList();

            if (!searching)
            {
                foreach (var folder in _folders)
                {
                    // Folder header
                    NotesListPanel.Children.Add(MakeFolderHeader(folder));

                    // A collapsed folder contributes only its header; its notes and its drop zone
                    // are both skipped.
                    if (!folder.Expanded) continue;

                    // Notes inside this folder (expanded only)
                    var inFolder = notes.Where(n => n.FolderId == folder.Id).ToList();
                    // The `true` argument is passed for notes shown under a folder header, and
                    // search results pass `false`.
                    foreach (var note in inFolder)
                        NotesListPanel.Children.Add(MakeNoteCard(note, true));

                    // Drop zone for this folder
                    NotesListPanel.Children.Add(MakeDropZone(folder));
                }

                // Unfiled notes
                var unfiled = notes.Where(n => n.FolderId == null).ToList();
                // The unfiled section only appears when there is at least one note with no
                // `FolderId`.
                if (unfiled.Any())
                    NotesListPanel.Children.Add(MakeUnfiledSection(unfiled));
                // Returning here keeps the grouped view from also getting the flat search list
                // below.
                return;
            }

            // Flat search results
            foreach (var note in notes)
                NotesListPanel.Children.Add(MakeNoteCard(note, false));
        }

        /// <summary>
        /// Pinned notes first, then the order chosen in the sort popup (`_sortOrder`).
        /// </summary>
        private IEnumerable<Note> SortNotes(IEnumerable<Note> notes)
        {
            var pinnedFirst = notes.OrderByDescending(n => n.Pinned);
            return _sortOrder switch
            {
                NoteSortOrder.ModifiedAsc => pinnedFirst.ThenBy(n => n.Modified),
                NoteSortOrder.TitleAsc    => pinnedFirst.ThenBy(n => n.Title, StringComparer.CurrentCultureIgnoreCase),
                NoteSortOrder.TitleDesc   => pinnedFirst.ThenByDescending(n => n.Title, StringComparer.CurrentCultureIgnoreCase),
                _                         => pinnedFirst.ThenByDescending(n => n.Modified)
            };
        }

        private void RefreshAttachmentsUI()
        {
            AttachmentsWrap.Children.Clear();

            // With no note, or a note with no attachments, the whole container is collapsed rather
            // than left as an empty strip.
            if (_currentNote == null || _currentNote.Attachments.Count == 0)
            {
                AttachmentsContainer.Visibility = Visibility.Collapsed;
                return;
            }

            AttachmentsContainer.Visibility = Visibility.Visible;

            // Iterates a `ToList` copy of the attachments rather than the live collection.
            foreach (var a in _currentNote.Attachments.ToList())
                AttachmentsWrap.Children.Add(MakeAttachmentCard(a));
        }

        /// <summary>
        /// Builds one clickable card for a linked file: an extension badge, the file name with a
        /// status line, and a hover-revealed unlink "×". Clicking opens the file and the context
        /// menu offers Open and Unlink, all routed through `OpenAttachment` and `UnlinkAttachment`.
        /// </summary>
        private UIElement MakeAttachmentCard(Attachment attachment)
        {
            var bg = (SolidColorBrush)Resources["PillBackground"];
            var text = (SolidColorBrush)Resources["PrimaryText"];
            var sub = (SolidColorBrush)Resources["SubtleText"];
            var stroke = (SolidColorBrush)Resources["DividerColor"];

            // A null path is treated as empty, which shows the name "(unknown)" and the badge
            // "FILE".
            var path = attachment.Path ?? "";
            var name = string.IsNullOrWhiteSpace(path) ? "(unknown)" : System.IO.Path.GetFileName(path);
            // Badge text example: "report.docx" gives "DOCX", "backup.archive" is cut to "ARCH",
            // and a file with no extension falls back to "FILE".
            var ext = System.IO.Path.GetExtension(name).TrimStart('.').ToUpperInvariant();
            if (string.IsNullOrEmpty(ext)) ext = "FILE";
            if (ext.Length > 4) ext = ext.Substring(0, 4);

            // Existence is checked once while the card is built, so a file that appears or
            // disappears later only shows its new state after the next rebuild.
            var exists = !string.IsNullOrWhiteSpace(path) && System.IO.File.Exists(path);

            var card = new Border
            {
                CornerRadius = new CornerRadius(14),
                Background = bg,
                BorderBrush = stroke,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(12, 10, 10, 10),
                Margin = new Thickness(0, 0, 8, 8),
                Cursor = Cursors.Hand,
                ToolTip = path,
                Opacity = exists ? 1.0 : 0.6
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var icon = new Border
            {
                Width = 34,
                Height = 34,
                CornerRadius = new CornerRadius(10),
                Background = exists ? (Brush)Resources["PillButtonHover"] : new SolidColorBrush(Color.FromArgb(40, 0, 0, 0)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(25, 0, 0, 0)),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = ext,
                    FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI"),
                    FontSize = 10,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = text,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextAlignment = TextAlignment.Center
                }
            };
            Grid.SetColumn(icon, 0);

            var labels = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(10, 0, 10, 0) };
            labels.Children.Add(new TextBlock
            {
                Text = name,
                FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI"),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = text,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 260
            });
            labels.Children.Add(new TextBlock
            {
                Text = exists ? "Open file" : "Missing — relink or unlink",
                FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI"),
                FontSize = 10,
                Foreground = sub,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            Grid.SetColumn(labels, 1);

            var unlinkBtn = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 6, 8, 6),
                Background = System.Windows.Media.Brushes.Transparent,
                Cursor = Cursors.Hand,
                Opacity = 0.0,
                Child = new TextBlock
                {
                    Text = "×",
                    FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI"),
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = sub
                }
            };
            // The "×" is invisible by default, 0.35 while the pointer is anywhere on the card and
            // 0.75 over the button itself. Leaving the button drops it to 0 even if the pointer is
            // still on the card.
            unlinkBtn.MouseEnter += (_, _) => unlinkBtn.Opacity = 0.75;
            unlinkBtn.MouseLeave += (_, _) => unlinkBtn.Opacity = 0.0;
            unlinkBtn.MouseLeftButtonDown += (_, me) =>
            {
                // Marking the event handled stops the card's own click handler from also opening
                // the file that is being unlinked.
                me.Handled = true;
                UnlinkAttachment(attachment);
            };
            Grid.SetColumn(unlinkBtn, 2);

            grid.Children.Add(icon);
            grid.Children.Add(labels);
            grid.Children.Add(unlinkBtn);

            card.Child = grid;

            // Hover affordance
            card.MouseEnter += (_, _) => { unlinkBtn.Opacity = 0.35; };
            card.MouseLeave += (_, _) => { unlinkBtn.Opacity = 0.0; };

            // Click to open
            card.MouseLeftButtonDown += (_, me) =>
            {
                // Handled here so the click does not also reach handlers on the card's ancestors.
                me.Handled = true;
                OpenAttachment(attachment);
            };

            // Context menu: Open / Unlink
            var menu = new ContextMenu();
            var openItem = new MenuItem { Header = "Open" };
            openItem.Click += (_, _) => OpenAttachment(attachment);
            var unlinkItem = new MenuItem { Header = "Unlink" };
            unlinkItem.Click += (_, _) => UnlinkAttachment(attachment);
            menu.Items.Add(openItem);
            menu.Items.Add(unlinkItem);
            card.ContextMenu = menu;

            return card;
        }

        /// <summary>
        /// Checks the path in order: empty path, then missing file, then a shell launch. A missing
        /// file gets a toast and a Yes/No prompt, and Yes unlinks it from the current note.
        /// </summary>
        private void OpenAttachment(Attachment attachment)
        {
            if (string.IsNullOrWhiteSpace(attachment.Path))
            {
                ShowQuickToast("Attachment is missing a path", 900);
                return;
            }

            if (!System.IO.File.Exists(attachment.Path))
            {
                ShowQuickToast("File not found", 900);

                var ans = System.Windows.MessageBox.Show(
                    "That file no longer exists at its linked location.\n\nUnlink it from this note?",
                    "CysaTra",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (ans == MessageBoxResult.Yes)
                    UnlinkAttachment(attachment);
                return;
            }

            try
            {
                var fileName = System.IO.Path.GetFileName(attachment.Path);

                ShowQuickToast($"Opening {fileName}…", 750);

                // UseShellExecute opens the file with its OS default app (same as double-clicking it).
                var psi = new ProcessStartInfo
                {
                    FileName = attachment.Path,
                    UseShellExecute = true
                };

                // Launch failures, such as a file type with no associated program, land in the
                // catch and are shown in a message box instead of propagating.
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Could not open file:\n{ex.Message}", "CysaTra", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Removes the attachment by reference from `_currentNote`. This matches the cards, because
        /// they are built from `_currentNote`'s own list.
        /// </summary>
        private void UnlinkAttachment(Attachment attachment)
        {
            if (_currentNote == null) return;

            // If the attachment is not in the list, `Remove` is a no-op, but the note is still
            // stamped, persisted and redrawn.
            _currentNote.Attachments.Remove(attachment);
            _currentNote.Modified = DateTime.Now;
            bool saved = Persist();

            RefreshAttachmentsUI();
            // The sidebar is rebuilt as well as the card row, so note cards reflect the changed
            // `Modified` stamp and attachment list.
            RefreshSidebar();
            SaveStatus(saved ? "Saved" : "Not saved");
        }

        /// <summary>
        /// Lets the user pick several files and links each one to the current note by path only.
        /// Nothing is copied, so moving or deleting the file breaks the link.
        /// </summary>
        private void AttachDocuments()
        {
            if (_currentNote == null) return;

            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Attach document(s)",
                Filter = "All files (*.*)|*.*",
                Multiselect = true
            };

            bool? result = dlg.ShowDialog(this);

            // Cancel or closing the dialog returns `false`, and `null` is possible for a nullable
            // result, so only an explicit `true` continues.
            if (result != true)
                return;

            bool anyAdded = false;

            foreach (var file in dlg.FileNames)
            {
                if (string.IsNullOrWhiteSpace(file))
                    continue;

                // Duplicates are detected by a case-insensitive path comparison, matching the
                // usual Windows filename behaviour. A file already linked is silently skipped.
                bool alreadyLinked = _currentNote.Attachments.Any(a =>
                    string.Equals(a.Path, file, StringComparison.OrdinalIgnoreCase));

                if (alreadyLinked)
                    continue;

                // Link only (no copying)
                _currentNote.Attachments.Insert(0, new Attachment { Path = file });
                anyAdded = true;
            }

            // If every chosen file was already linked, nothing is stamped or saved and no toast
            // appears.
            if (!anyAdded)
                return;

            _currentNote.Modified = DateTime.Now;
            bool saved = Persist();

            RefreshAttachmentsUI();
            RefreshSidebar();
            SaveStatus(saved ? "Saved" : "Not saved");
            ShowQuickToast("Linked attachment(s) — moving/deleting breaks the link", 1200);
        }

        // =========================
        // FLOWER EMOJI
        // =========================
        private static string PickRandomFlowerEmoji()
        {
            // `Next(Length)` returns an index from 0 to Length−1. `FlowerEmojiOptions` must be
            // non-empty, or the index lookup throws.
            return FlowerEmojiOptions[Random.Shared.Next(FlowerEmojiOptions.Length)];
        }

        /// <summary>
        /// Chooses which of the three badge elements is visible: the stored image, the emoji text,
        /// or the "+" placeholder. It can also write to the note: it clears an undecodable image
        /// and fills in a missing emoji, persisting each change.
        /// </summary>
        private void RefreshFlowerEmojiUI()
        {
            // If no note, show plus only
            if (_currentNote == null)
            {
                FlowerEmojiText.Text = "";
                FlowerEmojiImage.Source = null;
                FlowerEmojiImage.Visibility = Visibility.Collapsed;
                FlowerEmojiText.Visibility = Visibility.Collapsed;
                FlowerEmojiPlus.Visibility = Visibility.Visible;
                return;
            }

            if (_currentNote.ShowFlowerEmoji)
            {
                // Image takes precedence when one has been chosen,
                // falling back to the regular emoji glyph otherwise.
                if (!string.IsNullOrWhiteSpace(_currentNote.FlowerEmojiImageBase64))
                {
                    // `BitmapFromBase64Png` returning null is the signal that the stored data
                    // could not be turned into an image.
                    var img = BitmapFromBase64Png(_currentNote.FlowerEmojiImageBase64);
                    if (img != null)
                    {
                        FlowerEmojiImage.Source = img;
                        FlowerEmojiImage.Visibility = Visibility.Visible;
                        FlowerEmojiText.Visibility = Visibility.Collapsed;
                        FlowerEmojiPlus.Visibility = Visibility.Collapsed;
                        // On the image path `FlowerEmojiText.Text` is left as it was; it is only
                        // hidden, not cleared.
                        return;
                    }

                    // Corrupt/undecodable image — clear it and fall back to emoji
                    _currentNote.FlowerEmojiImageBase64 = "";
                    Persist();
                }

                // A note shown with the badge on but no emoji gets a random one assigned and
                // saved, so the glyph stays stable across refreshes.
                if (string.IsNullOrWhiteSpace(_currentNote.FlowerEmoji))
                {
                    _currentNote.FlowerEmoji = PickRandomFlowerEmoji();
                    Persist();
                }

                FlowerEmojiText.Text = _currentNote.FlowerEmoji;
                FlowerEmojiImage.Source = null;
                FlowerEmojiImage.Visibility = Visibility.Collapsed;
                FlowerEmojiText.Visibility = Visibility.Visible;
                FlowerEmojiPlus.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Turning the badge off leaves `FlowerEmoji` untouched, so re-enabling it shows
                // the same glyph again.
                FlowerEmojiText.Visibility = Visibility.Collapsed;
                FlowerEmojiImage.Source = null;
                FlowerEmojiImage.Visibility = Visibility.Collapsed;
                FlowerEmojiPlus.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Rebuilds the whole picker for one note each time it opens: emoji swatches, a typed-emoji
        /// box with Set, and Random and Remove buttons. Every handler captures `note` rather than
        /// reading `_currentNote`, so choices go to the note the popup was opened for.
        /// </summary>
        private void BuildFlowerEmojiPopup(Note note)
        {
            FlowerEmojiPopupStack.Children.Clear();

            var ff = new FontFamily("Segoe UI Variable Text, Segoe UI");
            var primaryText = (SolidColorBrush)Resources["PrimaryText"];
            var subtleText = (SolidColorBrush)Resources["SubtleText"];
            var pillBg = (SolidColorBrush)Resources["PillBackground"];
            // The accent colour is read once here, and each hover creates a new brush from it.
            var swatchHoverColor = ((SolidColorBrush)Resources["AccentBrush"]).Color;

            // Header
            FlowerEmojiPopupStack.Children.Add(new TextBlock
            {
                Text = "Flower",
                FontFamily = ff,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = primaryText,
                Margin = new Thickness(0, 0, 0, 10)
            });

            var swatches = new WrapPanel();

            foreach (var emoji in FlowerEmojiOptions)
            {
                // Keep a reference so MouseEnter/MouseLeave can re-tint the
                // border (we override our own rather than reading it back).
                Border? swatch = null;
                var st = new ScaleTransform(1, 1);

                // `swatch` is declared before assignment so the hover lambdas below can refer to
                // it; they run only after this assignment.
                swatch = new Border
                {
                    Width = 36,
                    Height = 36,
                    CornerRadius = new CornerRadius(18),
                    Margin = new Thickness(2),
                    Background = pillBg,
                    Cursor = Cursors.Hand,
                    BorderBrush = System.Windows.Media.Brushes.Transparent,
                    BorderThickness = new Thickness(2),
                    Child = new TextBlock
                    {
                        Text = emoji,
                        FontFamily = new FontFamily("Segoe UI Emoji"),
                        FontSize = 16,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        TextAlignment = TextAlignment.Center
                    },
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    RenderTransform = st
                };

                swatch.MouseEnter += (_, _) =>
                {
                    // Each swatch has its own `ScaleTransform`, so animating one leaves the others
                    // unchanged.
                    AnimateScale(st, 1.08, TimeSpan.FromMilliseconds(160), 0, 0);
                    swatch.BorderBrush = new SolidColorBrush(swatchHoverColor);
                };

                swatch.MouseLeave += (_, _) =>
                {
                    AnimateScale(st, 1.00, TimeSpan.FromMilliseconds(180), 0, 0);
                    swatch.BorderBrush = System.Windows.Media.Brushes.Transparent;
                };

                swatch.PreviewMouseLeftButtonDown += (_, _) =>
                {
                    AnimateScale(st, 0.92, TimeSpan.FromMilliseconds(70), 0, 0);
                };

                swatch.MouseLeftButtonDown += (_, _) =>
                {
                    AnimateScale(st, 1.06, TimeSpan.FromMilliseconds(90), 1.02, 70);
                    note.ShowFlowerEmoji = true;
                    note.FlowerEmoji = emoji;
                    // Clearing the image matters because `RefreshFlowerEmojiUI` gives a stored
                    // image priority over the emoji text.
                    note.FlowerEmojiImageBase64 = ""; // make standard emoji authoritative
                    Persist();
                    RefreshFlowerEmojiUI();
                };

                swatches.Children.Add(swatch);
            }

            FlowerEmojiPopupStack.Children.Add(swatches);

            // Divider
            FlowerEmojiPopupStack.Children.Add(new Border
            {
                Height = 1,
                Margin = new Thickness(0, 10, 0, 8),
                Background = (SolidColorBrush)Resources["DividerColor"]
            });

            // "Type" section
            FlowerEmojiPopupStack.Children.Add(new TextBlock
            {
                Text = "Type an emoji (Win + .)",
                FontFamily = ff,
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = subtleText,
                Margin = new Thickness(0, 0, 0, 6)
            });

            var emojiBox = new System.Windows.Controls.TextBox
            {
                Width = 78,
                Height = 28,
                FontFamily = new FontFamily("Segoe UI Emoji"),
                FontSize = 14,
                Background = pillBg,
                Foreground = primaryText,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(8, 3, 8, 3),
                VerticalContentAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center
            };

            var emojiBoxBorder = new Border
            {
                CornerRadius = new CornerRadius(10),
                Background = pillBg,
                Child = emojiBox
            };

            var applyBtn = MakePopupButton("Set", () =>
            {
                // Take the first grapheme cluster the user typed, not just the
                // first char — surrogate pairs and ZWJ emoji (e.g. 👨‍👩‍👧‍👦) are
                // multiple UTF-16 units and a single-char read would leave a
                // dangling fragment behind.
                var text = emojiBox.Text.Trim();

                string picked;

                // An empty or whitespace-only box is not an error; it picks a random flower
                // instead.
                if (string.IsNullOrEmpty(text))
                {
                    picked = PickRandomFlowerEmoji();
                }
                else
                {
                    // Text that is not an emoji is accepted too: typing "rose" stores just its
                    // first text element, "r".
                    var info = new System.Globalization.StringInfo(text);
                    picked = info.LengthInTextElements > 0
                        ? info.SubstringByTextElements(0, 1)
                        : text;
                }

                note.ShowFlowerEmoji = true;
                note.FlowerEmoji = picked;
                note.FlowerEmojiImageBase64 = "";
                Persist();
                RefreshFlowerEmojiUI();
            }, isPrimary: false);

            // Enter raises a synthetic left-button-down event on the Set button, so it reaches the
            // same `MouseLeftButtonDown` handling a real click would.
            emojiBox.KeyDown += (s, ev) =>
            {
                if (ev.Key == Key.Enter)
                {
                    applyBtn.RaiseEvent(new MouseButtonEventArgs(
                        System.Windows.Input.Mouse.PrimaryDevice,
                        0,
                        MouseButton.Left)
                    { RoutedEvent = System.Windows.Controls.Control.MouseLeftButtonDownEvent });
                }
            };

            var typeRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 10)
            };

            typeRow.Children.Add(emojiBoxBorder);
            typeRow.Children.Add(new Border { Width = 8, Background = System.Windows.Media.Brushes.Transparent });
            typeRow.Children.Add(applyBtn);

            FlowerEmojiPopupStack.Children.Add(typeRow);

            var actionRow = new StackPanel
            {
                Orientation = Orientation.Horizontal
            };

            actionRow.Children.Add(MakePopupButton("Random", () =>
            {
                note.ShowFlowerEmoji = true;
                note.FlowerEmoji = PickRandomFlowerEmoji();
                note.FlowerEmojiImageBase64 = "";
                Persist();
                RefreshFlowerEmojiUI();
            }, isPrimary: false));

            actionRow.Children.Add(new Border { Width = 8, Background = System.Windows.Media.Brushes.Transparent });

            // Remove turns the badge off and drops any image but keeps the `FlowerEmoji` string.
            // It is the only action here that also calls `SaveStatus`.
            actionRow.Children.Add(MakePopupButton("Remove", () =>
            {
                note.ShowFlowerEmoji = false;
                note.FlowerEmojiImageBase64 = "";
                bool saved = Persist();
                RefreshFlowerEmojiUI();
                SaveStatus(saved ? "Saved" : "Not saved");
            }, isPrimary: true));

            FlowerEmojiPopupStack.Children.Add(actionRow);
        }

        /// <summary>
        /// A pill button of the flower popup: the accent style when `isPrimary`, else a plain one.
        /// `onClick` runs on MouseLeftButtonDown, which is also what Enter in the emoji box raises.
        /// </summary>
        private UIElement MakePopupButton(string label, Action onClick, bool isPrimary)
        {
            var ff = new FontFamily("Segoe UI Variable Text, Segoe UI");
            var btn = isPrimary
                ? MakeStorageActionButton(label, ((SolidColorBrush)Resources["AccentBrush"]).Color, Colors.White, ff)
                : MakeStorageActionButton(label, ((SolidColorBrush)Resources["PillBackground"]).Color, ((SolidColorBrush)Resources["PrimaryText"]).Color, ff);
            btn.MouseLeftButtonDown += (_, e) => { e.Handled = true; onClick(); };
            return btn;
        }

        private void OpenFlowerPicker(Note note, FrameworkElement anchor)
        {
            // The anchor is kept so `MainWindow_PreviewMouseDown` can ignore clicks on it when
            // deciding whether to close the popup.
            _flowerEmojiAnchor = anchor;
            _flowerPopupNote = note;

            FlowerEmojiPopup.PlacementTarget = anchor;
            // Built just before opening, so the swatches and handlers always target the `note`
            // passed in.
            BuildFlowerEmojiPopup(note);
            FlowerEmojiPopup.IsOpen = true;
        }

        private void FlowerEmojiHost_MouseEnter(object s, System.Windows.Input.MouseEventArgs e)
        {
            AnimateScale(FlowerEmojiHostScale, 1.12, TimeSpan.FromMilliseconds(180), 0, 0);
        }

        private void FlowerEmojiHost_MouseLeave(object s, System.Windows.Input.MouseEventArgs e)
        {
            AnimateScale(FlowerEmojiHostScale, 1.0, TimeSpan.FromMilliseconds(220), 0, 0);
        }

        private void FlowerEmojiHost_MouseDown(object s, System.Windows.Input.MouseButtonEventArgs e)
        {
            AnimateScale(FlowerEmojiHostScale, 0.88, TimeSpan.FromMilliseconds(70), 0, 0);
        }

        // Single left-click on the host toggles the picker.
        private void FlowerEmojiHost_MouseLeftButtonDown(object s, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true;

            // The bounce animation runs even when there is no current note; only the toggle is
            // skipped.
            AnimateScale(FlowerEmojiHostScale, 1.0, TimeSpan.FromMilliseconds(90), 1.14, 70);

            if (_currentNote == null) return;

            // A click while the picker is open closes it rather than rebuilding it.
            if (FlowerEmojiPopup.IsOpen)
            {
                FlowerEmojiPopup.IsOpen = false;
                return;
            }

            OpenFlowerPicker(_currentNote, FlowerEmojiHost);
        }

        /// <summary>
        /// A window-level preview handler that closes the picker on any press outside both the
        /// popup's border and the element it was anchored to.
        /// </summary>
        private void MainWindow_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!FlowerEmojiPopup.IsOpen) return;

            var src = e.OriginalSource as DependencyObject;
            if (src == null)
            {
                // A press with no usable source element is treated as outside and closes the
                // popup.
                FlowerEmojiPopup.IsOpen = false;
                return;
            }

            if (IsDescendantOf(src, FlowerEmojiPopupBorder)) return;
            // Presses on the anchor are left alone so the host's own click handler can toggle the
            // popup. Closing here first would let that handler see it closed and reopen it.
            if (_flowerEmojiAnchor != null && IsDescendantOf(src, _flowerEmojiAnchor)) return;

            FlowerEmojiPopup.IsOpen = false;
        }
    }
}
