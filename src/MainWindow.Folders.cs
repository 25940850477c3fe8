/*
 * Builds the sidebar's folder visuals in code and wires them to drag-and-drop, expand toggling and
 * a right-click menu. MakeFolderHeader and MakeDropZone each create a Border for one Folder and
 * pass it to AttachFolderDrop. That handler sets the FolderId of dropped notes found in _notes,
 * then calls Persist and RefreshSidebar. Visual state, such as the chevron shape, is fixed when an
 * element is built, so a change shows only after the sidebar is rebuilt. ShowFolderContextMenu
 * refills the shared FolderContextList panel each time it opens, then opens FolderContextPopup.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CysaTra;

public partial class MainWindow : Window
{
    // ── Folders ────────────────────────────────────────────────────────────────

    private UIElement MakeFolderHeader(Folder folder)
    {
        var primary = (SolidColorBrush)Resources["PrimaryText"];
        var subtle  = (SolidColorBrush)Resources["SubtleText"];

        // AllowDrop must be true or WPF never raises DragOver and Drop on this row, and the
        // handlers from AttachFolderDrop would never run.
        var row = new Border
        {
            CornerRadius    = new CornerRadius(10),
            Margin          = new Thickness(0, 4, 0, 0),
            Padding         = new Thickness(8, 6, 8, 6),
            Background      = Brushes.Transparent,
            Cursor          = Cursors.Hand,
            AllowDrop       = true,
        };

        var grid = new Grid();
        // The chevron gets a fixed 18-unit column and the icon an auto-sized one. The star column
        // takes the rest, so a long folder name is what shrinks and gets the ellipsis from
        // TextTrimming.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Chevron
        var chevron = new Path
        {
            Data            = Geometry.Parse(folder.Expanded ? "M5,8 L12,15 L19,8" : "M8,5 L15,12 L8,19"),
            Stroke          = subtle,
            StrokeThickness = 1.5,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap   = PenLineCap.Round,
            StrokeLineJoin     = PenLineJoin.Round,
            Fill            = Brushes.Transparent,
            Width           = 12,
            Height          = 12,
            Stretch         = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The chevron geometry is picked from folder.Expanded only at build time. The click
        // handler below never updates it, so the header must be rebuilt to show the new state.
        Grid.SetColumn(chevron, 0);

        // Folder icon
        var folderIcon = new Path
        {
            Data = Geometry.Parse("M2,6 L2,17 Q2,18 3,18 L21,18 Q22,18 22,17 L22,9 Q22,8 21,8 L12,8 L10,6 Q9.5,5 9,5 L3,5 Q2,5 2,6 Z"),
            Stroke          = primary,
            StrokeThickness = 1.4,
            Fill            = Brushes.Transparent,
            Width           = 14,
            Height          = 14,
            Stretch         = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
            Margin          = new Thickness(2, 0, 6, 0),
        };
        Grid.SetColumn(folderIcon, 1);

        // Name
        var nameBlock = new TextBlock
        {
            Text            = folder.Name,
            FontFamily      = new FontFamily("Segoe UI Variable Text, Segoe UI"),
            FontSize        = 12,
            FontWeight      = FontWeights.SemiBold,
            Foreground      = primary,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming    = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(nameBlock, 2);

        grid.Children.Add(chevron);
        grid.Children.Add(folderIcon);
        grid.Children.Add(nameBlock);
        row.Child = grid;

        // Context menu on right-click, opened on the release as in the note cards (the popup
        // closes on a button release outside it)
        row.MouseRightButtonUp += (_, e) =>
        {
            // Marking the event handled stops the right-click from bubbling on to ancestor
            // elements once the folder menu is opened.
            e.Handled = true;
            ShowFolderContextMenu(folder);
        };

        // Click to expand/collapse
        row.MouseLeftButtonDown += (_, _) =>
        {
            // Flips the flag, calls Persist, then calls RefreshSidebar with an empty string. The
            // chevron changes only through that rebuild.
            folder.Expanded = !folder.Expanded;
            Persist(); RefreshSidebar("");
        };

        // Drop target for notes
        AttachFolderDrop(row, folder,
            onLeave: () => row.Background = Brushes.Transparent,
            onEnter: () => row.Background = new SolidColorBrush(
                ((SolidColorBrush)Resources["NoteCardHover"]).Color));

        AttachFolderSpring(row);

        return row;
    }

    private UIElement MakeDropZone(Folder folder)
    {
        // A separate 28-unit-high target that runs the same AttachFolderDrop logic as the header,
        // so a drop here moves notes into the same folder.
        var zone = new Border
        {
            Height          = 28,
            Margin          = new Thickness(8, 0, 8, 4),
            CornerRadius    = new CornerRadius(8),
            Background      = Brushes.Transparent,
            AllowDrop       = true,
        };

        // The label starts fully transparent, so the zone looks empty until a TelvatorNote drag
        // passes over it and onEnter sets Opacity to 1.
        var lbl = new TextBlock
        {
            Text            = "Drop note here",
            FontFamily      = new FontFamily("Segoe UI Variable Text, Segoe UI"),
            FontSize        = 10,
            Foreground      = (SolidColorBrush)Resources["SubtleText"],
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment   = VerticalAlignment.Center,
            Opacity         = 0,
        };
        zone.Child = lbl;

        AttachFolderDrop(zone, folder,
            onLeave: () => { lbl.Opacity = 0; zone.Background = Brushes.Transparent; },
            onEnter: () =>
            {
                lbl.Opacity = 1;
                // A fresh brush is built from the resource's Color instead of assigning the
                // resource brush itself. onLeave swaps it back to Transparent.
                zone.Background = new SolidColorBrush(((SolidColorBrush)Resources["PillBackground"]).Color);
            });

        return zone;
    }

    /// <summary>
    /// Wires one element as a note drop target for folder, and each caller supplies its own
    /// highlight through onEnter and onLeave. onEnter runs on every DragOver event, not once per
    /// entry.
    /// </summary>
    private void AttachFolderDrop(UIElement el, Folder folder, Action onLeave, Action onEnter)
    {
        el.DragOver += (_, dea) =>
        {
            // Only drags carrying the TelvatorNote format get the Move effect and the highlight.
            // Other drags return with Effects untouched and the event unhandled.
            if (!dea.Data.GetDataPresent("TelvatorNote")) return;
            dea.Effects = DragDropEffects.Move;
            onEnter();
            // Handled stops DragOver from bubbling, so ancestor handlers don't get to change the
            // Move effect.
            dea.Handled = true;
        };
        el.DragLeave += (_, _) => onLeave();
        el.Drop += (_, dea) =>
        {
            // Clears the highlight first, because every path below ends the drag over this
            // element.
            onLeave();
            // Handle multi-drop
            if (dea.Data.GetDataPresent("TelvatorNoteMulti"))
            {
                // The multi format holds note ids joined by ';'. For "a;b", both notes found in
                // _notes get folder.Id, and ids with no matching note are skipped.
                var ids = dea.Data.GetData("TelvatorNoteMulti") as string;
                if (ids != null)
                {
                    foreach (var id in ids.Split(';'))
                    {
                        var n = _notes.FirstOrDefault(x => x.Id == id);
                        if (n != null) n.FolderId = folder.Id;
                    }
                    // Select mode is left before saving. The return keeps the single-note branch
                    // from also running for the same drop.
                    ExitSelectMode();
                    Persist(); RefreshSidebar("");
                    dea.Handled = true;
                    return;
                }
            }
            // Reached when there is no multi format or its payload isn't a string. An unmatched id
            // changes nothing and skips Persist, but the drop is still marked handled.
            if (dea.Data.GetDataPresent("TelvatorNote") && dea.Data.GetData("TelvatorNote") is string nid)
            {
                var n = _notes.FirstOrDefault(x => x.Id == nid);
                if (n != null)
                {
                    n.FolderId = folder.Id;
                    Persist(); RefreshSidebar("");
                }
            }
            dea.Handled = true;
        };
    }

    private void ShowFolderContextMenu(Folder folder)
    {
        // The same panel is reused for every folder, so old items must be cleared first or they
        // would pile up with each right-click.
        FolderContextList.Children.Clear();
        var primary = (SolidColorBrush)Resources["PrimaryText"];
        var subtle  = (SolidColorBrush)Resources["SubtleText"];
        var hoverBg = new SolidColorBrush(((SolidColorBrush)Resources["NoteCardSelectedBackground"]).Color);
        var dangerFg    = new SolidColorBrush(Color.FromRgb(0xE5, 0x3E, 0x3E));
        var dangerHover = new SolidColorBrush(Color.FromArgb(25, 0xE5, 0x3E, 0x3E));
        var ff = new FontFamily("Segoe UI Variable Text, Segoe UI");

        // Folder name header
        string trimmedName = folder.Name.Length > 28 ? folder.Name[..28] + "…" : folder.Name;
        // The trimmed name computed above cuts names over 28 characters to 28 plus an ellipsis, so
        // a 30-character name shows as 29 characters. MaxWidth 200 with CharacterEllipsis can
        // shorten it further.
        FolderContextList.Children.Add(new TextBlock
        {
            Text = trimmedName,
            FontFamily = ff, FontSize = 11, FontWeight = FontWeights.SemiBold,
            Foreground = subtle, Margin = new Thickness(10, 8, 10, 4),
            TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 200,
        });

        FolderContextList.Children.Add(new Border
        { Height = 1, Background = (SolidColorBrush)Resources["DividerColor"], Margin = new Thickness(6, 0, 6, 4) });

        FolderContextList.Children.Add(MakeFolderMenuItem("M16,3 L21,8 L8,21 L3,21 L3,16 Z M14,5 L19,10",
            "Rename folder", () => { FolderContextPopup.IsOpen = false; RenameFolder(folder); }));

        FolderContextList.Children.Add(new Border
        { Height = 1, Background = (SolidColorBrush)Resources["DividerColor"], Margin = new Thickness(6, 4, 6, 4) });

        FolderContextList.Children.Add(MakeFolderMenuItem(
            "M3,6 L21,6 M8,6 L8,4 L16,4 L16,6 M19,6 L18,20 L6,20 L5,6 M10,11 L10,17 M14,11 L14,17",
            "Delete folder", () => { FolderContextPopup.IsOpen = false; DeleteFolderWithChoice(folder); }, danger: true));

        // Opened only after the panel has been refilled, so it shows this folder's items.
        FolderContextPopup.IsOpen = true;
        PopInPopup(FolderContextScale);

        // A local function that closes over primary, hoverBg, dangerFg, dangerHover and ff. The
        // danger flag picks the red brushes for both the text and the hover background.
        UIElement MakeFolderMenuItem(string svgPath, string label, Action cb, bool danger = false)
        {
            var fg    = danger ? dangerFg : primary;
            var hover = danger ? dangerHover : hoverBg;
            var item  = new Border
            {
                CornerRadius = new CornerRadius(5), Margin = new Thickness(4, 1, 4, 1),
                Padding = new Thickness(10, 7, 12, 7), Background = Brushes.Transparent, Cursor = Cursors.Hand,
            };
            var sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            sp.Children.Add(new Path
            {
                Data = Geometry.Parse(svgPath), Stroke = fg, StrokeThickness = 1.3,
                Fill = Brushes.Transparent, Width = 13, Height = 13, Stretch = System.Windows.Media.Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 9, 0),
            });
            sp.Children.Add(new TextBlock { Text = label, FontFamily = ff, FontSize = 12, Foreground = fg, VerticalAlignment = VerticalAlignment.Center });
            item.Child = sp;
            // Hover swaps in the precomputed brush and leaving restores Transparent. The callback
            // runs on MouseLeftButtonUp, so it fires when the button is released over the item.
            item.MouseEnter += (_, _) => item.Background = hover;
            item.MouseLeave += (_, _) => item.Background = Brushes.Transparent;
            item.MouseLeftButtonUp += (_, _) => cb();
            return item;
        }
    }
}
