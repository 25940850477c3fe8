/*
 * Runs the floating image toolbar in the note editor and the image operations behind its buttons:
 * text wrap, rounded corners, drop shadow, delete, drag-to-move and insert from file.
 * ShowImageToolsPopup builds the popup on first use through EnsureImageToolsPopup, points it at an
 * image through _imageToolsTarget, and refreshes the size label and toggle icons through
 * UpdateImageToolsState. Moving or wrapping an image removes its container from the FlowDocument
 * and inserts a new Image copied by CloneImage, so the original control is never re-parented.
 * Hiding shares _hoveredImage, _imageAdorners and 320 ms timers, which re-check the pointer so
 * that moving between image and toolbar does not close them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace CysaTra
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds the toolbar popup once. Every later call returns at the first check, because
        /// _imageToolsPopup is assigned only at the very end, after the buttons, the hide timer and
        /// the callbacks exist.
        /// </summary>
        private void EnsureImageToolsPopup()
        {
            if (_imageToolsPopup is not null) return;

            // Each key must resolve to a SolidColorBrush in this window's resources. The casts
            // fail on any other brush type.
            SolidColorBrush primaryText = (SolidColorBrush)Resources["PrimaryText"];
            SolidColorBrush subtleText = (SolidColorBrush)Resources["SubtleText"];
            SolidColorBrush pillBg   = (SolidColorBrush)Resources["PillBackground"];
            SolidColorBrush hoverClr = (SolidColorBrush)Resources["PillButtonHover"];
            SolidColorBrush pressClr = (SolidColorBrush)Resources["AccentLightBrush"];
            SolidColorBrush dividerClr = (SolidColorBrush)Resources["DividerColor"];
            // A font fallback list: Segoe UI Variable Text is tried first, then Segoe UI.
            var fontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");

            // ── Buttons ──
            Button MakeBtn(string pathData, string toolTip, Action onClick)
            {
                // Each button gets a bare template from BuildButtonTemplate, so only the
                // Background set by the handlers below marks hover and press. The icon is a 14×14
                // path stretched uniformly into the 26×26 button.
                Button btn = new Button
                {
                    Width = 26, Height = 26, Margin = new Thickness(1, 2, 1, 2),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = toolTip,
                    Template = BuildButtonTemplate(),
                    Content = new System.Windows.Shapes.Path
                    {
                        Data = Geometry.Parse(pathData),
                        Stroke = primaryText,
                        StrokeThickness = 1.35,
                        StrokeStartLineCap = PenLineCap.Round,
                        StrokeEndLineCap = PenLineCap.Round,
                        StrokeLineJoin = PenLineJoin.Round,
                        Width = 14, Height = 14, Stretch = Stretch.Uniform
                    }
                };
                // Each button gets its own transparent brush as its resting state.
                SolidColorBrush normal = new SolidColorBrush(Colors.Transparent);
                btn.MouseEnter += (_, _) => btn.Background = hoverClr;
                btn.MouseLeave += (_, _) => btn.Background = normal;
                btn.PreviewMouseDown += (_, _) => btn.Background = pressClr;
                // On release the button returns to the hover brush if the pointer is still over
                // it, otherwise to transparent.
                btn.PreviewMouseUp   += (_, _) => btn.Background = btn.IsMouseOver ? hoverClr : normal;
                btn.Click += (_, _) => onClick();
                return btn;
            }

            // The callbacks read _imageToolsTarget when clicked, not when built, so one popup
            // serves whichever image ShowImageToolsPopup last targeted. The ! assumes a target was
            // set before any click.
            Button wrapBtn = MakeBtn(
                "M2,4 H14 M2,8 H9 M2,12 H8 M11,7 C13.5,7 14,8.5 14,10 C14,11.5 13.5,13 11,13 H7 M9,11 L7,13 L9,15",
                "Wrap text around image", () => ToggleImageWrap(_imageToolsTarget!));
            Button roundBtn = MakeBtn(
                "M4,2 H12 Q14,2 14,4 V12 Q14,14 12,14 H4 Q2,14 2,12 V4 Q2,2 4,2 Z",
                "Round corners", () => ToggleImageRounded(_imageToolsTarget!));
            Button shadowBtn = MakeBtn(
                "M5,3 H13 Q15,3 15,5 V13 Q15,15 13,15 H5 Q3,15 3,13 V5 Q3,3 5,3 Z M2,6 V14 Q2,16 4,16 H12",
                "Add drop shadow", () => ToggleImageShadow(_imageToolsTarget!));
            Button deleteBtn = MakeBtn(
                "M6,2 H10 M3,4 H13 M4,4 L5,14 H11 L12,4",
                "Delete image", () => DeleteImage(_imageToolsTarget!));

            // Kept in fields so UpdateImageToolsState can swap their icons and tooltips for the
            // current image.
            _imageToolsWrapBtn = wrapBtn;
            _imageToolsRoundBtn = roundBtn;
            _imageToolsShadowBtn = shadowBtn;
            _imageToolsDeleteBtn = deleteBtn;

            // ── Size label ──
            var sizeLabel = new TextBlock
            {
                Text = "",
                FontFamily = fontFamily,
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(subtleText.Color),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 2, 0),
                IsHitTestVisible = false
            };

            // ── Divider ──
            var MakeDivider = () => new Border
            {
                Width = 1,
                Height = 13,
                Background = new SolidColorBrush(dividerClr.Color),
                Margin = new Thickness(3, 0, 3, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            // ── Row ──
            var btnRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Row order: size label, divider, the three toggles, divider, then delete set apart.
            btnRow.Children.Add(sizeLabel);
            btnRow.Children.Add(MakeDivider());
            btnRow.Children.Add(wrapBtn);
            btnRow.Children.Add(roundBtn);
            btnRow.Children.Add(shadowBtn);
            btnRow.Children.Add(MakeDivider());
            btnRow.Children.Add(deleteBtn);

            // ── Pill ──
            var pill = new Border
            {
                Background = new SolidColorBrush(pillBg.Color),
                CornerRadius = new CornerRadius(20),
                Padding = new Thickness(6, 4, 6, 4),
                Child = btnRow,
                Tag = sizeLabel,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new ScaleTransform(1, 1)
            };
            // The pill above keeps the size label in Tag so UpdateImageToolsState can reach it
            // through Child and Tag. Its ScaleTransform, centred by RenderTransformOrigin, is what
            // ShowImageToolsPopup hands to PopInPopup.
            pill.Effect = new DropShadowEffect
            {
                BlurRadius = 24,
                ShadowDepth = 4,
                Direction = 270,
                Color = Colors.Black,
                Opacity = 0.10,
                RenderingBias = RenderingBias.Quality
            };

            // Captured by the lambdas below, so the pill handlers and both hide callbacks share
            // one pending timer.
            DispatcherTimer? barHideTimer = null;
            pill.MouseEnter += (_, _) => { barHideTimer?.Stop(); barHideTimer = null; };
            // Leaving the pill schedules a hide only if the pointer has not moved onto the hovered
            // image or into the popup's transparent padding.
            pill.MouseLeave += (_, _) =>
            {
                bool overImage = _hoveredImage != null && _hoveredImage.IsMouseOver;
                bool overPopup = _imageToolsPopup?.Child != null && _imageToolsPopup.Child.IsMouseOver;
                if (overImage || overPopup) return;
                _imageToolsScheduleHide?.Invoke();
            };

            // Each call stops any pending timer and starts a fresh 320 ms one, so repeated calls
            // push the hide back instead of stacking timers.
            _imageToolsScheduleHide = () =>
            {
                barHideTimer?.Stop();
                barHideTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(320) };
                barHideTimer.Tick += (_, _) =>
                {
                    barHideTimer?.Stop();
                    barHideTimer = null;
                    // The pointer is checked again when the timer fires. Only if it is over
                    // neither the image nor the popup are the hovered image's adorner (if an
                    // image is still hovered) and the toolbar hidden and _hoveredImage cleared.
                    bool overImage = _hoveredImage != null && _hoveredImage.IsMouseOver;
                    bool overPopup = _imageToolsPopup?.Child != null && _imageToolsPopup.Child.IsMouseOver;
                    if (!overImage && !overPopup)
                    {
                        if (_hoveredImage != null) HideImageResizeAdorner(_hoveredImage);
                        if (_imageToolsPopup != null) _imageToolsPopup.IsOpen = false;
                        _hoveredImage = null;
                    }
                };
                barHideTimer.Start();
            };

            // Lets code outside this method cancel the shared pending hide, for example when the
            // pointer returns to the popup.
            _imageToolsCancelHide = () => { barHideTimer?.Stop(); barHideTimer = null; };

            // AllowsTransparency lets the rounded pill and its shadow show over the editor.
            // StaysOpen keeps the popup open on outside clicks, so only the hide logic closes it.
            // The outer border's transparent background makes its 6 px padding hit-testable, so
            // IsMouseOver stays true around the pill.
            _imageToolsPopup = new System.Windows.Controls.Primitives.Popup
            {
                AllowsTransparency = true,
                StaysOpen = true,
                Child = new Border
                {
                    Padding = new Thickness(6),
                    Background = Brushes.Transparent,
                    Child = pill
                }
            };
        }

        /// <summary>
        /// Builds a new template on each call: a Grid holding a centred ContentPresenter, with none
        /// of the default button chrome.
        /// </summary>
        private static ControlTemplate BuildButtonTemplate()
        {
            var containerFactory = new FrameworkElementFactory(typeof(Grid));
            var presenterFactory = new FrameworkElementFactory(typeof(ContentPresenter));
            presenterFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            presenterFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            containerFactory.AppendChild(presenterFactory);

            return new ControlTemplate(typeof(Button))
            {
                VisualTree = containerFactory
            };
        }

        /// <summary>
        /// Retargets the shared popup at img and opens it 12 px below the mouse pointer over
        /// NoteContentBox. The state is refreshed before opening so the first frame already shows
        /// the right size and icons.
        /// </summary>
        private void ShowImageToolsPopup(Image img)
        {
            EnsureImageToolsPopup();
            if (_imageToolsPopup is null) return;

            _imageToolsTarget = img;
            _imageToolsPopup.PlacementTarget = NoteContentBox;
            _imageToolsPopup.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            _imageToolsPopup.HorizontalOffset = 0;
            _imageToolsPopup.VerticalOffset = 12;
            UpdateImageToolsState(img);

            // Recorded before opening so the pop-in animation plays only when the popup goes from
            // closed to open, not when it moves to another image.
            bool wasOpen = _imageToolsPopup.IsOpen;
            if (!_imageToolsPopup.IsOpen) _imageToolsPopup.IsOpen = true;

            // Bouncy Pop-in Animation (only when opening)
            if (!wasOpen && _imageToolsPopup.Child is Border outer && outer.Child is Border inner && inner.RenderTransform is ScaleTransform pillScale)
                PopInPopup(pillScale);
        }

        /// <summary>
        /// Does nothing when the popup is closed. If the pointer is over the popup, a pending hide
        /// is cancelled. Otherwise the delayed, re-checking hide is scheduled instead of closing at
        /// once.
        /// </summary>
        private void HideImageToolsPopupIfNotHovering(Image img)
        {
            if (_imageToolsPopup is not { IsOpen: true }) return;

            var popupChild = _imageToolsPopup.Child;
            if (popupChild is not null && popupChild.IsMouseOver)
            {
                _imageToolsCancelHide?.Invoke();
                return;
            }

            _imageToolsScheduleHide?.Invoke();
        }

        /// <summary>
        /// Brings the toolbar in line with img, so it must run after any change to the image's
        /// size, wrap, radius or shadow.
        /// </summary>
        private void UpdateImageToolsState(Image img)
        {
            if (_imageToolsPopup is null) return;

            if (_imageToolsPopup.Child is Border outer &&
                outer.Child is Border inner &&
                inner.Tag is TextBlock sizeLabel)
            {
                // An explicit Width wins, and NaN (auto) falls back to the laid-out size. Values
                // are truncated, so 312.7 by 208.4 reads "312×208". The label is empty until both
                // sides are positive.
                double w = double.IsNaN(img.Width) ? img.ActualWidth : img.Width;
                double h = double.IsNaN(img.Height) ? img.ActualHeight : img.Height;
                sizeLabel.Text = w > 0 && h > 0 ? $"{(int)w}×{(int)h}" : "";
            }

            // GetButtonIconPath gives the button's icon path, and the block is skipped when none is
            // returned. The tooltip names the action the next click will take.
            if (GetButtonIconPath(_imageToolsWrapBtn!) is { } p1)
            {
                bool isWrapped = IsImageWrapped(img);
                p1.Data = Geometry.Parse(isWrapped
                    ? "M2,4 H14 M2,8 H14 M2,12 H14"
                    : "M2,4 H14 M2,8 H9 M2,12 H8 M11,7 C13.5,7 14,8.5 14,10 C14,11.5 13.5,13 11,13 H7 M9,11 L7,13 L9,15");
                _imageToolsWrapBtn!.ToolTip = isWrapped ? "Remove text wrap" : "Wrap text around image";
            }

            if (GetButtonIconPath(_imageToolsRoundBtn!) is { } p2)
            {
                // A radius above zero counts as rounded. ToggleImageRounded uses 16 for on and 0
                // for off.
                bool isRounded = GetTelvatorImageCornerRadius(img) > 0;
                p2.Data = Geometry.Parse(isRounded
                    ? "M2,2 H14 V14 H2 Z"
                    : "M4,2 H12 Q14,2 14,4 V12 Q14,14 12,14 H4 Q2,14 2,12 V4 Q2,2 4,2 Z");
                _imageToolsRoundBtn!.ToolTip = isRounded ? "Remove rounded corners" : "Round corners";
            }

            if (GetButtonIconPath(_imageToolsShadowBtn!) is { } p3)
            {
                // The shadow icon keeps its shape and only changes colour: accent when on, primary
                // text when off. Each brush is a new copy of the resource's colour.
                bool hasShadow = GetTelvatorImageShadow(img);
                p3.Stroke = hasShadow
                    ? new SolidColorBrush(((SolidColorBrush)Resources["AccentBrush"]).Color)
                    : new SolidColorBrush(((SolidColorBrush)Resources["PrimaryText"]).Color);
                _imageToolsShadowBtn!.ToolTip = hasShadow ? "Remove drop shadow" : "Add drop shadow";
            }
        }

        // ---------------------------
        // DRAG AND DROP REORDERING
        // ---------------------------

        private void NoteContentBox_PreviewDragOver(object sender, DragEventArgs e)
        {
            // Only data carrying the "TelvatorImage" format may be dropped, as a move. Marking the
            // event handled keeps the editor's own drag handling from taking over, so other
            // payloads show the no-drop cursor.
            if (e.Data.GetDataPresent("TelvatorImage"))
            {
                e.Effects = DragDropEffects.Move;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        /// <summary>
        /// The drop position is resolved before the old container is removed. If the image is in
        /// neither an inline container nor a figure of this document, the drop does nothing. A copy
        /// of the image is inserted, and the InlineUIContainer constructor that takes a TextPointer
        /// places it at that position.
        /// </summary>
        private void NoteContentBox_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent("TelvatorImage")) return;

            Image? droppedImage = e.Data.GetData("TelvatorImage") as Image;
            if (droppedImage is null) return;

            // snapToText moves a drop on empty space to the nearest text position instead of
            // returning null.
            TextPointer? dropPointer = NoteContentBox.GetPositionFromPoint(e.GetPosition(NoteContentBox), snapToText: true);
            if (dropPointer is null) return;

            if (!RemoveImageFromDocument(droppedImage)) 
                return;

            Image cloned = CloneImage(droppedImage);
            AttachImageBehaviors(cloned);
            new InlineUIContainer(cloned, dropPointer);

            SyncCurrentNoteFromEditor();
        }

        /// <summary>
        /// Copies source, size, stretch and margin. An auto size is fixed at the current rendered
        /// size. The corner radius and shadow flag are carried over, and a new shadow effect is
        /// built, but Clip and OpacityMask are not copied, so only the radius value travels.
        /// </summary>
        private Image CloneImage(Image src)
        {
            var clone = new Image
            {
                Source = src.Source,
                Width = double.IsNaN(src.Width) ? src.ActualWidth : src.Width,
                Height = double.IsNaN(src.Height) ? src.ActualHeight : src.Height,
                Stretch = src.Stretch,
                Margin = src.Margin
            };
            double r = GetTelvatorImageCornerRadius(src);
            if (r > 0)
            {
                SetTelvatorImageCornerRadius(clone, r);
            }
            if (GetTelvatorImageShadow(src))
            {
                SetTelvatorImageShadow(clone, true);
                clone.Effect = new DropShadowEffect
                {
                    BlurRadius = 24,
                    ShadowDepth = 4,
                    Direction = 270,
                    Color = Colors.Black,
                    Opacity = 0.10,
                    RenderingBias = RenderingBias.Quality
                };
            }
            return clone;
        }

        /// <summary>
        /// Switches between square corners and a 16 radius. With a note open and the image found,
        /// the radius is stored in ImageCornerRadii under the image's document-order index, so the
        /// third image uses "img_2", and it is removed when switched off. Stop then Start restarts
        /// _imageSyncTimer's interval.
        /// </summary>
        private void ToggleImageRounded(Image img)
        {
            double newRadius = GetTelvatorImageCornerRadius(img) > 0 ? 0 : 16;
            SetTelvatorImageCornerRadius(img, newRadius);
            if (newRadius <= 0)
            {
                img.Clip = null;
                img.OpacityMask = null;
            }
            UpdateImageClip(img);
            UpdateImageToolsState(img);
            if (_currentNote is not null)
            {
                int idx = GetImageIndex(NoteContentBox.Document, img);
                if (idx >= 0)
                {
                    string key = $"img_{idx}";
                    if (newRadius > 0)
                        _currentNote.ImageCornerRadii[key] = newRadius;
                    else
                        _currentNote.ImageCornerRadii.Remove(key);
                    Persist();
                }
            }
            _imageSyncTimer.Stop();
            _imageSyncTimer.Start();
        }

        /// <summary>
        /// Zero-based position of target among EnumerateImages, matched by reference, or -1 when it
        /// is absent.
        /// </summary>
        private int GetImageIndex(FlowDocument doc, Image target)
        {
            int idx = 0;
            foreach (var img in EnumerateImages(doc))
            {
                if (img == target) return idx;
                idx++;
            }
            return -1;
        }

        /// <summary>
        /// A radius of zero or less removes both clip and mask. Any positive radius applies the
        /// rounded mask.
        /// </summary>
        private void UpdateImageClip(Image img)
        {
            double r = GetTelvatorImageCornerRadius(img);
            if (r <= 0)
            {
                img.Clip = null;
                img.OpacityMask = null;
                return;
            }
            ApplyClipNow(img, r);
        }

        /// <summary>
        /// A positive explicit size is used, otherwise the rendered size. If neither is known yet,
        /// the mask waits for the next layout pass. The handler unsubscribes on its first run even
        /// if the size is still zero, so there is at most one retry.
        /// </summary>
        private static void ApplyClipNow(Image img, double r)
        {
            double w = !double.IsNaN(img.Width) && img.Width > 0 ? img.Width : img.ActualWidth;
            double h = !double.IsNaN(img.Height) && img.Height > 0 ? img.Height : img.ActualHeight;

            if (w > 0 && h > 0)
            {
                ApplyRoundedOpacityMask(img, w, h, r);
                return;
            }

            // Declared as null first so the lambda can refer to itself to unsubscribe.
            EventHandler? handler = null;
            handler = (_, _) =>
            {
                img.LayoutUpdated -= handler;
                double w2 = !double.IsNaN(img.Width) && img.Width > 0 ? img.Width : img.ActualWidth;
                double h2 = !double.IsNaN(img.Height) && img.Height > 0 ? img.Height : img.ActualHeight;
                if (w2 > 0 && h2 > 0)
                    ApplyRoundedOpacityMask(img, w2, h2, r);
            };
            img.LayoutUpdated += handler;
        }

        /// <summary>
        /// Rounds corners with an opacity mask: a black rounded rectangle the image's size keeps
        /// pixels where it is opaque, and the corners outside the curve become transparent, e.g. 16
        /// px arcs on a 300×200 image.
        /// </summary>
        private static void ApplyRoundedOpacityMask(Image img, double w, double h, double r)
        {
            img.Clip = null;
            var border = new Border
            {
                Width = w,
                Height = h,
                CornerRadius = new CornerRadius(r),
                Background = Brushes.Black,
                SnapsToDevicePixels = true
            };
            // The border is never added to the visual tree, so it is measured and arranged here.
            // Without this it has no size and the brush draws nothing.
            border.Measure(new Size(w, h));
            border.Arrange(new Rect(0, 0, w, h));
            img.OpacityMask = new VisualBrush(border) { Stretch = Stretch.None };
        }

        /// <summary>
        /// Looks for an inline container first, then a wrapping figure, and removes the whole
        /// container. False means the image was not found and nothing changed, and callers stop on
        /// it.
        /// </summary>
        private bool RemoveImageFromDocument(Image img)
        {
            if (TryFindInlineImageContainer(NoteContentBox.Document, img, out var paragraph, out var oldInline, out var _))
            {
                paragraph!.Inlines.Remove(oldInline!);
                return true;
            }
            if (TryFindFigureImageContainer(NoteContentBox.Document, img, out paragraph, out var oldFigure, out var _))
            {
                paragraph!.Inlines.Remove(oldFigure!);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The image must be removed before the adorner and toolbar are hidden. On a failed removal
        /// nothing else happens.
        /// </summary>
        private void DeleteImage(Image img)
        {
            if (!RemoveImageFromDocument(img))
                return;

            HideImageResizeAdorner(img);
            // Closed even with the pointer on it (its delete button was just clicked), so the
            // toolbar does not stay on the removed image.
            if (_imageToolsPopup != null) _imageToolsPopup.IsOpen = false;
            SyncCurrentNoteFromEditor();
        }

        /// <summary>
        /// Each conversion replaces the image with a copy in the other kind of container, then the
        /// note is synced from the editor.
        /// </summary>
        private void ToggleImageWrap(Image img)
        {
            if (IsImageWrapped(img))
            {
                ConvertWrappedImageToInline(img);
            }
            else
            {
                ConvertInlineImageToWrapped(img);
            }
            SyncCurrentNoteFromEditor();
        }

        /// <summary>
        /// A wrap toggle puts a copy in the image's place: the toolbar, the hover and its adorner
        /// move to the copy, so later toolbar clicks act on the image in the document. The adorner
        /// waits for the copy's layout, since an image outside the visual tree has no adorner layer.
        /// </summary>
        private void FollowImageCopy(Image img, Image copy)
        {
            if (_imageToolsTarget == img) _imageToolsTarget = copy;
            if (_hoveredImage != img) return;
            HideImageResizeAdorner(img);
            _hoveredImage = copy;
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => { if (_hoveredImage == copy) ShowImageResizeAdorner(copy); }));
        }

        /// <summary>
        /// An image counts as wrapped only when it sits inside a Figure.
        /// </summary>
        private bool IsImageWrapped(Image img)
        {
            return TryFindFigureImageContainer(NoteContentBox.Document, img, out _, out _, out _);
        }

        /// <summary>
        /// Scans only top-level paragraphs and their direct inlines, without entering spans.
        /// Besides the match it returns the following inline, null at the paragraph's end, so
        /// callers can put a replacement in the same spot.
        /// </summary>
        private bool TryFindInlineImageContainer(FlowDocument doc, Image img, out Paragraph? paragraph, out InlineUIContainer? container, out Inline? next)
        {
            paragraph = null;
            container = null;
            next = null;
            foreach (var block in doc.Blocks.OfType<Paragraph>())
            {
                for (Inline? inline = block.Inlines.FirstInline; inline is not null; inline = inline.NextInline)
                {
                    if (inline is InlineUIContainer d && d.Child == img)
                    {
                        paragraph = block;
                        container = d;
                        next = d.NextInline;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Same scan as the inline search, but it looks through each Figure's blocks for a
        /// BlockUIContainer holding img.
        /// </summary>
        private bool TryFindFigureImageContainer(FlowDocument doc, Image img, out Paragraph? paragraph, out Figure? figure, out Inline? next)
        {
            paragraph = null;
            figure = null;
            next = null;
            foreach (var block in doc.Blocks.OfType<Paragraph>())
            {
                for (Inline? inline = block.Inlines.FirstInline; inline is not null; inline = inline.NextInline)
                {
                    if (inline is Figure fig)
                    {
                        foreach (var blockContainer in fig.Blocks.OfType<BlockUIContainer>())
                        {
                            if (blockContainer.Child == img)
                            {
                                paragraph = block;
                                figure = fig;
                                next = fig.NextInline;
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        private void ConvertInlineImageToWrapped(Image img)
        {
            if (!TryFindInlineImageContainer(NoteContentBox.Document, img, out var paragraph, out var oldInline, out var next))
                return;

            double w = double.IsNaN(img.Width) ? img.ActualWidth : img.Width;
            // With no usable width, the figure falls back to 220.
            if (w <= 0) w = 220;

            Image clonedImg = CloneImage(img);
            AttachImageBehaviors(clonedImg);
            FollowImageCopy(img, clonedImg);
            // Anchored at the page's left edge with text flowing on both sides. The 10 right
            // margin keeps text off the image.
            var figure = new Figure(new BlockUIContainer(clonedImg))
            {
                Width = new FigureLength(w),
                WrapDirection = WrapDirection.Both,
                HorizontalAnchor = FigureHorizontalAnchor.PageLeft,
                Margin = new Thickness(0, 4, 10, 4)
            };

            // Inserting before the saved next inline keeps the image's place in the paragraph.
            // Appending covers an image that was last.
            paragraph!.Inlines.Remove(oldInline!);
            if (next is not null)
            {
                paragraph.Inlines.InsertBefore(next, figure);
                return;
            }
            paragraph.Inlines.Add(figure);
        }

        private void ConvertWrappedImageToInline(Image img)
        {
            if (!TryFindFigureImageContainer(NoteContentBox.Document, img, out var paragraph, out var oldFigure, out var next))
                return;

            Image clonedImg = CloneImage(img);
            AttachImageBehaviors(clonedImg);
            FollowImageCopy(img, clonedImg);
            // Centre baseline alignment lines the image up with the middle of the surrounding text
            // line.
            var container = new InlineUIContainer(clonedImg)
            {
                BaselineAlignment = BaselineAlignment.Center
            };

            paragraph!.Inlines.Remove(oldFigure!);
            if (next is not null)
            {
                paragraph.Inlines.InsertBefore(next, container);
                return;
            }
            paragraph.Inlines.Add(container);
        }

        /// <summary>
        /// Keeps at most one adorner per image. Does nothing if one is already tracked or if the
        /// image has no adorner layer above it.
        /// </summary>
        private void ShowImageResizeAdorner(Image img)
        {
            if (_imageAdorners.ContainsKey(img)) return;

            var adornerLayer = AdornerLayer.GetAdornerLayer(img);
            if (adornerLayer is null) return;

            var adorner = new ImageResizeAdorner(
                img,
                (SolidColorBrush)Resources["AccentBrush"],
                (SolidColorBrush)Resources["PillBackground"]
            );
            _imageAdorners[img] = adorner;
            adornerLayer.Add(adorner);
        }

        private void HideImageResizeAdorner(Image img)
        {
            // The entry is removed at once, not when the fade ends, so hovering again during the
            // fade creates a fresh adorner.
            if (!_imageAdorners.TryGetValue(img, out var adorner)) return;
            _imageAdorners.Remove(img);

            // A 600 ms fade that eases in. HoldEnd keeps it at zero opacity until the Completed
            // handler removes it from the layer.
            var fadeOut = new DoubleAnimation(1, 0, new Duration(TimeSpan.FromMilliseconds(600)))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn },
                FillBehavior = FillBehavior.HoldEnd
            };
            fadeOut.Completed += (_, _) =>
            {
                var layer = AdornerLayer.GetAdornerLayer(img);
                layer?.Remove(adorner);
            };
            adorner.BeginAnimation(UIElement.OpacityProperty, fadeOut);
        }

        /// <summary>
        /// Same 320 ms restartable pattern as the toolbar timer, but it does not check the pointer,
        /// and it hides whatever _hoveredImage holds when it fires, not necessarily img.
        /// </summary>
        private void ScheduleImageHide(Image img)
        {
            _imageHideTimer?.Stop();
            _imageHideTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(320) };
            _imageHideTimer.Tick += (_, _) =>
            {
                _imageHideTimer?.Stop();
                _imageHideTimer = null;
                if (_hoveredImage != null)
                {
                    HideImageResizeAdorner(_hoveredImage);
                    HideImageToolsPopupIfNotHovering(_hoveredImage);
                    _hoveredImage = null;
                }
            };
            _imageHideTimer.Start();
        }

        // Wired flag and corner radius of an image, stored as attached properties
        private static bool GetTelvatorImageWired(DependencyObject d) => (bool)d.GetValue(TelvatorImageWiredProperty);
        private static void SetTelvatorImageWired(DependencyObject d, bool v) => d.SetValue(TelvatorImageWiredProperty, v);
        private static double GetTelvatorImageCornerRadius(DependencyObject d) => (double)d.GetValue(TelvatorImageCornerRadiusProperty);
        private static void SetTelvatorImageCornerRadius(DependencyObject d, double v) => d.SetValue(TelvatorImageCornerRadiusProperty, v);

        // Drop shadow state stored as attached property
        private static bool GetTelvatorImageShadow(DependencyObject d) => (bool)d.GetValue(TelvatorImageShadowProperty);
        /// <summary>
        /// Stores only the flag. Callers set or clear the Effect themselves.
        /// </summary>
        private static void SetTelvatorImageShadow(DependencyObject d, bool v) => d.SetValue(TelvatorImageShadowProperty, v);

        /// <summary>
        /// Flips the flag and adds or removes a shadow with the same settings as the toolbar pill:
        /// blur 24, depth 4, pointing straight down, black at 10% opacity. Unlike rounding, nothing
        /// is written to the note's dictionaries here; only _imageSyncTimer is restarted.
        /// </summary>
        private void ToggleImageShadow(Image img)
        {
            bool current = GetTelvatorImageShadow(img);
            SetTelvatorImageShadow(img, !current);
            img.Effect = current ? null : new DropShadowEffect
            {
                BlurRadius = 24,
                ShadowDepth = 4,
                Direction = 270,
                Color = Colors.Black,
                Opacity = 0.10,
                RenderingBias = RenderingBias.Quality
            };
            UpdateImageToolsState(img);
            _imageSyncTimer.Stop();
            _imageSyncTimer.Start();
        }

        private void Format_InsertImage(object s, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Title = "Insert Image", Filter = "Images|*.png;*.jpg;*.jpeg;*.gif;*.bmp|All Files|*.*" };
            if (dlg.ShowDialog(this) != true) return;

            try
            {
                // OnLoad decodes the whole file during EndInit, so the file is not left open and
                // decoding errors land in the catch below.
                var img = new BitmapImage();
                img.BeginInit();
                img.UriSource = new Uri(dlg.FileName);
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.EndInit();

                // Images wider than 500 pixels are scaled down to 500 wide with the aspect ratio
                // kept, so 1200×800 becomes 500 by about 333. Narrower images keep their pixel
                // size.
                double scale = img.PixelWidth > 500 ? 500.0 / img.PixelWidth : 1.0;
                var image = new System.Windows.Controls.Image
                {
                    Source = img,
                    Width = img.PixelWidth * scale,
                    Height = img.PixelHeight * scale,
                    Stretch = Stretch.Uniform,
                    Margin = new Thickness(0, 4, 0, 4)
                };

                AttachImageBehaviors(image);

                // Focus comes first so the caret position belongs to the editor. The
                // InlineUIContainer constructor inserts the image at that position.
                NoteContentBox!.Focus();
                TextPointer cursorPos = NoteContentBox.CaretPosition.GetInsertionPosition(LogicalDirection.Forward);
                new InlineUIContainer(image, cursorPos);

                // The note's content is updated from RTF and marked unsaved here, only when a note
                // is open.
                if (_currentNote is not null)
                {
                    _currentNote.Content = GetRtf(NoteContentBox);
                    _currentNote.Modified = DateTime.Now;
                    MarkUnsaved();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not insert image:\n" + ex.Message, "CysaTra",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
