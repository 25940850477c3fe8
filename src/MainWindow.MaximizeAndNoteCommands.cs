/*
 * Runs the main notes window: animated maximize and restore morphs, the chrome that switches
 * between a floating card and a flush full-screen frame, and the note list commands for creating,
 * sorting, duplicating and deleting notes. AnimatedMaximize and AnimatedRestore animate a
 * scale-and-translate transform on RootBorder, and a separate timer eases the corner radius. Both
 * set _animating so OnWindowStateChanged leaves the chrome alone until their completion handlers
 * finish. _normalBounds links the two: maximize saves it, restore reads it, and a system maximize
 * clears it. Note edits flow through _notes, Persist and RefreshSidebar, while select mode keeps
 * _selectedNotes and a lone Shift tap that feed DeleteSelectedNotes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using WinForms   = System.Windows.Forms;
#nullable enable

namespace CysaTra
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Moves the window to the current monitor's work area at once, then shrinks and shifts
        /// RootBorder with a transform so it still covers the old rectangle. The transform then
        /// eases back to identity over 420 ms.
        /// </summary>
        private void AnimatedMaximize()
        {
            // Set first so OnWindowStateChanged ignores any state change until the completion
            // handler below clears the flag.
            _animating = true;
        
            // Save current bounds for animated restore
            _normalBounds = new Rect(Left, Top, Width, Height);
        
            // This rect is in DIPs and is exactly where the window is placed a few lines below.
            Rect work = GetCurrentWorkArea();
        
            // Scale-up animation starts from current position/size
            double srcX = Left, srcY = Top, srcW = ActualWidth, srcH = ActualHeight;
        
            // Start scale relative to the full work area the window snaps to
            double scaleX = (srcW - 24) / work.Width;
            // Example: a 1000x700 window onto a 1920x1040 work area gives scaleX = 976/1920 ≈ 0.51
            // and scaleY = 676/1040 = 0.65. The 24 taken off each size makes the first frame
            // slightly smaller than the old window.
            double scaleY = (srcH - 24) / work.Height;
        
            // Translate so scale-center aligns source center onto target center
            double tx = (srcX + srcW / 2) - (work.X + work.Width / 2);
            // Example: a 1000x700 window at (100,100) on a work area at (0,0) gives tx = 600 - 960
            // = -360 and ty = 450 - 520 = -70, so the scaled card starts centred where the old
            // window was.
            double ty = (srcY + srcH / 2) - (work.Y + work.Height / 2);
        
            // ── Animate as ONE transform group ──────────────────────────────
            RootBorder.RenderTransformOrigin = new Point(0.5, 0.5);
        
            // Single transform group — one transform stack for WPF to interpolate.
            ScaleTransform sc = new(scaleX, scaleY);
            TranslateTransform tt = new(tx, ty);
        
            // Order in the group matters: the scale runs first, around the centre set by
            // RenderTransformOrigin, and the translate then moves the result, so tx and ty stay in
            // unscaled units.
            RootBorder.RenderTransform = new TransformGroup { Children = { sc, tt } };
        
            // Start the morph at the normal card radius
            RootBorder.CornerRadius = new CornerRadius(26);
        
            // Only the title bar's top corners round, so they follow the outer card while its
            // bottom edge meets the content flat.
            TitleBarBorder.CornerRadius = new CornerRadius(26, 26, 0, 0);
                        // Hidden for the whole morph; AnimatedRestore makes it visible again once
                        // a restore finishes.
                        ShadowBorder.Visibility    = Visibility.Collapsed;
        
            // Snap window itself to final bounds — WindowChrome handles edges
            // natively once animation completes.
            Left   = work.X;
            Top    = work.Y;
            Width  = work.Width;
            // The window already has its final size before the animation starts, so each frame
            // only changes the render transform.
            Height = work.Height;

            RootBorder.Margin   = new Thickness(0);
            // Drops the 28-unit inset used in normal mode so the card fills the window edge to
            // edge.
            ShadowBorder.Margin = new Thickness(0);

            // Title band sits below the maximized frame (SM_CYSIZEFRAME + SM_CYEDGE)
            int sizeFrame = GetSystemMetrics(SM_CYSIZEFRAME);
            int edge      = GetSystemMetrics(SM_CYEDGE);
            PresentationSource source = PresentationSource.FromVisual(this);
            double dipScale = source?.CompositionTarget?.TransformFromDevice.M22 ?? 1.0;
            // TransformFromDevice.M22 converts device pixels to DIPs, with 1.0 used when there is
            // no presentation source. Example: if the metrics return 4 and 2 at 150% scaling, the
            // offset is 6 * 0.667 = 4 DIPs.
            double titleOffset = (sizeFrame + edge) * dipScale;
            TitleBarBorder.Padding = new Thickness(0, titleOffset, 0, 0);
            // The row grows by the same offset so the 52-unit title content keeps its full height
            // under the padding, e.g. 56 for a 4-DIP offset.
            TitleBarRow.Height = new GridLength(52 + titleOffset);
                    
            // No overshoot — morph glides straight from source to target with QuinticEase
            Duration dur = new(TimeSpan.FromMilliseconds(420));
            // EaseOut puts most of the movement early, so the card decelerates into the full size.
            QuinticEase ease = new() { EasingMode = EasingMode.EaseOut };
            DoubleAnimation scaleXAnim = new(scaleX, 1.0, dur) { EasingFunction = ease };
            DoubleAnimation scaleYAnim = new(scaleY, 1.0, dur) { EasingFunction = ease };
            DoubleAnimation txAnim = new(tx, 0.0, dur)     { EasingFunction = ease };
            // All four share dur and ease, so the scale reaches 1 and the offsets reach 0 on the
            // same frame.
            DoubleAnimation tyAnim = new(ty, 0.0, dur)     { EasingFunction = ease };

            // ── Corner-radius animation on a real clock ─────────────────────
            // Frame-rate-INDEPENDENT timer (DateTime.UtcNow delta) instead of counting
            // ticks — a tick count assumes a perfect 8 ms cadence. Under load the
            // dispatcher tick can run late/bursty.
            // Elapsed time guarantees the ease completes within the duration.
            DateTime crStart = DateTime.UtcNow;
            // Drives only the corner radius, which is set directly on each tick rather than
            // through a WPF animation clock.
            DispatcherTimer crTimer = new() { Interval = TimeSpan.FromMilliseconds(8) };
            crTimer.Tick += (_, _) =>
            {
                // t is the elapsed fraction of 420 ms, clamped to 1, so a late tick jumps to the
                // final radius and never goes past it.
                double t = Math.Min(1.0, (DateTime.UtcNow - crStart).TotalMilliseconds / dur.TimeSpan.TotalMilliseconds);
                // The radius falls linearly with time, not on the quintic curve. Example: at 210
                // ms t = 0.5 and r = 13.
                double r = 26 * (1 - t);
                RootBorder.CornerRadius = new CornerRadius(r);
                TitleBarBorder.CornerRadius = new CornerRadius(r, r, 0, 0);
                // The timer stops itself once the full duration has passed.
                if (t >= 1.0) crTimer.Stop();
            };
            crTimer.Start();

            // Only scaleXAnim is hooked, because all four animations have the same duration and
            // finish together.
            scaleXAnim.Completed += (_, _) =>
            {
                // Stopping here means a timer tick that is still due cannot set a rounded radius
                // after the corners are squared below.
                crTimer.Stop();
                // Clear the animation transform — window is already at final bounds
                RootBorder.RenderTransform = Transform.Identity;
                // Forces square corners whatever radius the timer last reached.
                RootBorder.CornerRadius = new CornerRadius(0);
                TitleBarBorder.CornerRadius = new CornerRadius(0);
                // The window counts as maximized only once the morph has ended.
                _isManuallyMaximized = true;
                _animating           = false;
            };
                    
            // The animations run on the transform objects in the group, not on RootBorder, because
            // those objects hold the animated values.
            sc.BeginAnimation(ScaleTransform.ScaleXProperty, scaleXAnim);
            sc.BeginAnimation(ScaleTransform.ScaleYProperty, scaleYAnim);
            tt.BeginAnimation(TranslateTransform.XProperty,  txAnim);
            tt.BeginAnimation(TranslateTransform.YProperty,  tyAnim);
        }

        /// <summary>
        /// Reverses the maximize morph. The window keeps its maximized bounds while RootBorder's
        /// transform shrinks and slides the card onto the saved rectangle. Only at completion is
        /// the window moved and resized and the normal chrome applied.
        /// </summary>
        private void AnimatedRestore()
        {
            // Empty when no animated maximize saved bounds, for example after a system maximize,
            // which clears them. The state then changes plainly, with no morph.
            if (_normalBounds.IsEmpty)
            { WindowState = WindowState.Normal; return; }
            
            // Same guard as in maximize; it is cleared only in the completion handler.
            _animating = true;
            
            // Rect is a struct, so the completion lambda keeps these bounds even if _normalBounds
            // changes during the animation.
            Rect target = _normalBounds;
            
            // Scale factors — same math as maximize, only direction reversed.
            double scaleX = target.Width  / ActualWidth;
            // ActualWidth and ActualHeight are the current maximized size. Example: 1920x1040 back
            // to 1000x700 gives scaleX ≈ 0.52 and scaleY ≈ 0.67, so at the end the card is exactly
            // the saved size.
            double scaleY = target.Height / ActualHeight;
            
            // Same translate math as maximize: align scale-center with target center
            double tx = (target.Left + target.Width  / 2) - (Left + ActualWidth  / 2);
            // Example: saved bounds 1000x700 at (100,100) on a work area at (0,0) give tx = 600 -
            // 960 = -360 and ty = 450 - 520 = -70, the same offsets that maximize starts from.
            double ty = (target.Top + target.Height / 2) - (Top + ActualHeight / 2);
            
            // Transform group identical to maximize; animation values reverse.
            // Replaced with Identity only after animation completes.
            ScaleTransform sc = new(1.0, 1.0);
            TranslateTransform tt = new(0.0, 0.0);
            RootBorder.RenderTransformOrigin = new Point(0.5, 0.5);
            // Starts at identity, so the first frame matches the full-window card exactly.
            RootBorder.RenderTransform = new TransformGroup { Children = { sc, tt } };
            
            // Let the substrate contract from full-window radius to desktop radius.
            RootBorder.CornerRadius = new CornerRadius(0);
            // Corners start square like the maximized frame, and the timer below grows them.
            TitleBarBorder.CornerRadius = new CornerRadius(0);

            ShadowBorder.Visibility    = Visibility.Collapsed;
            
            // Per-axis frames collapse simultaneously in the same tick
            // for a unified meeting at the same instant — same reason
            // as the maximize case.
            
            Duration dur = new(TimeSpan.FromMilliseconds(420));
            // EaseInOut, unlike maximize's EaseOut, so the shrink both starts and ends gently.
            QuinticEase ease = new() { EasingMode = EasingMode.EaseInOut };
            
            DoubleAnimation scaleXAnim = new(1.0, scaleX, dur) { EasingFunction = ease };
            DoubleAnimation scaleYAnim = new(1.0, scaleY, dur) { EasingFunction = ease };
            DoubleAnimation txAnim     = new(0.0, tx, dur)     { EasingFunction = ease };
            // Scale runs from 1 to the factors and translation from 0 to the offsets; the end
            // values place the card over the target rectangle.
            DoubleAnimation tyAnim     = new(0.0, ty, dur)     { EasingFunction = ease };

            // ── Corner-radius animation on a real clock ─────────────────────
            // Frame-rate-INDEPENDENT timer (DateTime.UtcNow delta) instead of counting
            // ticks — a tick count assumes a perfect 8 ms cadence. Under load the
            // dispatcher tick can run late/bursty.
            // Elapsed time guarantees the ease completes within the duration.
            DateTime crStart = DateTime.UtcNow;
            DispatcherTimer crTimer = new() { Interval = TimeSpan.FromMilliseconds(8) };
            crTimer.Tick += (_, _) =>
            {
                double t = Math.Min(1.0, (DateTime.UtcNow - crStart).TotalMilliseconds / dur.TimeSpan.TotalMilliseconds);
                // The radius grows linearly from 0 to 26. Example: at 105 ms t = 0.25 and r = 6.5.
                double r = 26 * t;
                RootBorder.CornerRadius = new CornerRadius(r);
                TitleBarBorder.CornerRadius = new CornerRadius(r, r, 0, 0);
                if (t >= 1.0) crTimer.Stop();
            };
            crTimer.Start();

            scaleXAnim.Completed += (_, _) =>
            {
                // As in maximize, this prevents a late tick from changing the radius after the
                // chrome is applied below.
                crTimer.Stop();
                // Restore RenderTransform to Identity now that we're at final bounds
                RootBorder.RenderTransform = Transform.Identity;

                // Hand the window back to its resting bounds BEFORE applying
                // chrome, then let the chrome writer fill margin/corner/shadow
                // in one update.
                Left   = target.Left;
                Top    = target.Top;
                Width  = target.Width;
                Height = target.Height;
                // Restores the 28 margins, 26 radii and the bare 52 title row, which also removes
                // the padding that maximize added.
                ApplyMaximizeChrome(false);
                // Re-show shadow now that normal chrome is applied
                ShadowBorder.Visibility = Visibility.Visible;
                // Both flags are cleared only after the window is back at its resting bounds.
                _isManuallyMaximized = false;
                _animating = false;
            };
            
            sc.BeginAnimation(ScaleTransform.ScaleXProperty, scaleXAnim);
            sc.BeginAnimation(ScaleTransform.ScaleYProperty, scaleYAnim);
            tt.BeginAnimation(TranslateTransform.XProperty,  txAnim);
            tt.BeginAnimation(TranslateTransform.YProperty,  tyAnim);
        }

        /// <summary>
        /// Sets margins, corner radii and title bar padding for one of two states in one update.
        /// OnWindowStateChanged calls it for every change outside a morph, and AnimatedRestore
        /// calls it at the end of its morph.
        /// </summary>
        private void ApplyMaximizeChrome(bool maximized)
        {
            // WindowChrome reports real screen edges to Windows — no 28px active
            // margin needed. Flush corners and standard card radius.
            Thickness margin  = maximized ? new Thickness(0)            : new Thickness(28);
            // Normal mode insets ShadowBorder and RootBorder by 28 on every side with a 26 radius;
            // maximized uses none of either.
            CornerRadius outer = maximized ? new CornerRadius(0)          : new CornerRadius(26);
            CornerRadius title = maximized ? new CornerRadius(0)          : new CornerRadius(26, 26, 0, 0);
        
            ShadowBorder.Margin        = margin;
            ShadowBorder.CornerRadius  = outer;
        
            // RootBorder card is the single edge element — WindowChrome handles the
            // rest.
            RootBorder.Margin          = margin;
            RootBorder.CornerRadius    = outer;
        
            // Title bar splits top corners to match outer radius:
            // 0 maximized (flush screen edge) / 26 normal (inset matches outer, no double-round).
            TitleBarBorder.CornerRadius = title;
        
            // Maximized offset = SM_CYSIZEFRAME + SM_CYEDGE;
            // normal offset = 0.
            // Base title row height stays 52px.
            if (maximized)
            {
                int sizeFrame = GetSystemMetrics(SM_CYSIZEFRAME);
                int edge = GetSystemMetrics(SM_CYEDGE);
                int frameHeight = sizeFrame + edge;
                PresentationSource src = PresentationSource.FromVisual(this);
                double scaleFactor = src?.CompositionTarget?.TransformFromDevice.M22 ?? 1.0;
                // Same device-to-DIP conversion as in AnimatedMaximize, so both maximize paths
                // give the title bar the same top padding.
                double metricsOffset = frameHeight * scaleFactor;
                TitleBarBorder.Padding = new Thickness(0, metricsOffset, 0, 0);
                TitleBarRow.Height = new GridLength(52 + metricsOffset);
            }
            else
            {
                // Normal mode has no padding and the fixed 52-unit title row.
                TitleBarBorder.Padding = new Thickness(0);
                TitleBarRow.Height     = new GridLength(52);
            }
        }
        
        /// <summary>
        /// Gets the true usable screen rect for the monitor this window lives on,
        /// excluding taskbar and respecting per-monitor DPI.
        /// </summary>
        private Rect GetCurrentWorkArea()
        {
            // The helper supplies the window handle. MonitorFromWindow with flag 2 picks the
            // nearest monitor, so a monitor is found even when the window spans several or lies
            // off-screen.
            WindowInteropHelper helper = new WindowInteropHelper(this);
            IntPtr monitor = MonitorFromWindow(helper.Handle, 2u); // MONITOR_DEFAULTTONEAREST
            // GetMonitorInfo needs cbSize set to the struct's size before the call.
            MONITORINFOEX mi = new MONITORINFOEX { cbSize = Marshal.SizeOf(typeof(MONITORINFOEX)) };
        
            // On failure this returns the size of SystemParameters.WorkArea placed at (0,0).
            if (!GetMonitorInfo(monitor, ref mi))
            {
                // Fallback to SystemParameters
                return new Rect(0, 0, SystemParameters.WorkArea.Width, SystemParameters.WorkArea.Height);
            }
        
            PresentationSource src = PresentationSource.FromVisual(this);
            double dipScaleX = src?.CompositionTarget?.TransformFromDevice.M11 ?? 1.0;
            // M11 and M22 convert device pixels to DIPs per axis, with 1.0 used when there is no
            // presentation source.
            double dipScaleY = src?.CompositionTarget?.TransformFromDevice.M22 ?? 1.0;
        
            RECT rc = mi.rcWork;
            // rcWork is in device pixels and leaves out the taskbar. Example: at 150% a work area
            // from x = 1920 to 3840 becomes X = 1280 and Width = 1280 DIPs.
            return new Rect(
                rc.Left   * dipScaleX,
                rc.Top    * dipScaleY,
                (rc.Right  - rc.Left) * dipScaleX,
                (rc.Bottom - rc.Top)  * dipScaleY);
        }

        /// <summary>
        /// Fires when ANY maximize/restore happens — button, double-click, keyboard.
        /// Folds _isManuallyMaximized into one chokepoint so every path gets
        /// the same chrome treatment.
        /// </summary>
        private void OnWindowStateChanged(object? sender, EventArgs e)
        {
            // During a morph, state changes are ignored, so only the animation and its completion
            // handler set the chrome and flags.
            if (_animating) return;
            // Minimizing, and coming back from it to an animated maximize (which keeps the state
            // Normal at work-area bounds), leave the flags, saved bounds and chrome as they are.
            if (WindowState == WindowState.Minimized) return;
            if (WindowState == WindowState.Normal && _isManuallyMaximized && !_normalBounds.IsEmpty) return;
            bool showMax = WindowState == WindowState.Maximized;
            
            if (showMax)
            {
                // showMax=true: chrome goes flush to the real screen edge via
                // ApplyMaximizeChrome(true), so corners read square.
                _isManuallyMaximized = true;
                // With no saved bounds, a later AnimatedRestore does a plain WindowState.Normal
                // change instead of a morph.
                _normalBounds = Rect.Empty;
            }
            else
            {
                _isManuallyMaximized = false;
            }
            // Runs for both directions, so every maximize or restore outside a morph gets the same
            // chrome.
            ApplyMaximizeChrome(showMax);
        }

        private void ToggleSidebar_Click(object s, RoutedEventArgs e)
        {
            // Switches the column between 240 and 0 wide.
            _sidebarVisible = !_sidebarVisible;
            SidebarColumn.Width = _sidebarVisible ? new GridLength(240) : new GridLength(0);
        }

        #region Notes

        private void NewNote_Click(object sender, RoutedEventArgs e)
        {
            // A new note starts with a random flower emoji that is shown.
            Note note = new Note();
            note.FlowerEmoji     = PickRandomFlowerEmoji();
            note.ShowFlowerEmoji = true;
            // Index 0 puts the note at the head of _notes.
            _notes.Insert(0, note);
            // Passing "" rather than SearchBox.Text rebuilds the list without the current search
            // text.
            RefreshSidebar("");
            SelectNote(note);
        }

        private void NewFolder_Click(object sender, RoutedEventArgs e)
        {
            string? name = PromptString("New Folder", "Folder name:", "Untitled Folder");
            // Only null aborts; any other string, including an empty one, becomes a folder and is
            // saved before the sidebar redraws.
            if (name == null) return;
            _folders.Add(new Folder { Name = name });
            Persist();
            RefreshSidebar("");
        }

        private void SortNotes_Click(object sender, RoutedEventArgs e)
        {
            // The popup is rebuilt on every open, so the highlighted row and checkmark always
            // match _sortOrder.
            SortPopupList.Children.Clear();
            SolidColorBrush primary = (SolidColorBrush)Resources["PrimaryText"];
            SolidColorBrush subtle = (SolidColorBrush)Resources["SubtleText"];
            // A separate brush built from the resource's colour, shared by every row's hover
            // state.
            SolidColorBrush hoverBg = new SolidColorBrush(((SolidColorBrush)Resources["NoteCardSelectedBackground"]).Color);
            FontFamily ff = new FontFamily("Segoe UI Variable Text, Segoe UI");

            // Section header
            SortPopupList.Children.Add(new TextBlock
            {
                Text = "SORT BY", FontFamily = ff, FontSize = 10, FontWeight = FontWeights.SemiBold,
                Foreground = subtle, Margin = new Thickness(10, 8, 0, 4)
            });

            // Local helper function to create a sort option row
            SolidColorBrush accentBrush = (SolidColorBrush)Resources["AccentBrush"];
            // A local function that appends one row, with an icon in one column and the label in
            // the other. It uses the brushes and font above, and its click handler keeps its own
            // order value.
            void AddOption(string geo, string label, NoteSortOrder order)
            {
                // The selected row gets an accent-coloured label and a checkmark in the second
                // column.
                bool selected = _sortOrder == order;
                Grid row = new Grid { Height = 32, Background = System.Windows.Media.Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                Grid content = new Grid();
                content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                content.Children.Add(new Path
                {
                    Data = Geometry.Parse(geo), Stroke = primary, StrokeThickness = 1.5,
                    StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                    Width = 14, Height = 14, Stretch = Stretch.Uniform, Margin = new Thickness(0, 0, 10, 0),
                    VerticalAlignment = VerticalAlignment.Center
                });
                // The column is set by index right after adding: child 0 is the icon and child 1
                // the label.
                Grid.SetColumn(content.Children[0], 0);
                content.Children.Add(new TextBlock
                {
                    Text = label, FontFamily = ff, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center,
                    Foreground = selected ? accentBrush : primary
                });
                Grid.SetColumn(content.Children[1], 1);
                row.Children.Add(content);
                if (selected)
                {
                    Path check = new Path
                    {
                        Data = Geometry.Parse("M5,12 L10,17 L19,7"),
                        Stroke = accentBrush, StrokeThickness = 2,
                        StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                        Width = 14, Height = 14, Stretch = Stretch.Uniform,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    Grid.SetColumn(check, 1);
                    row.Children.Add(check);
                }
                row.MouseEnter += (_, _) => row.Background = hoverBg;
                row.MouseLeave += (_, _) => row.Background = System.Windows.Media.Brushes.Transparent;
                RowPressSpring.Attach(row);
                // A click stores the order, closes the popup and saves. It then rebuilds the
                // sidebar with the current search text, so the search is kept, and updates the
                // toolbar icon.
                row.MouseLeftButtonUp += (_, _) =>
                {
                    _sortOrder = order;
                    SortPopup.IsOpen = false;
                    Persist();
                    RefreshSidebar(SearchBox.Text);
                    UpdateSortButtonIcon();
                };
                SortPopupList.Children.Add(row);
            }

            // Sort options with Lucide-style clock icons
            AddOption("M12,8 L12,12 L15,14 M12,2 A10,10 0 1,1 11.99,2 M12,2 L12,5 M12,19 L12,22 M18,12 L21,12 M3,12 L6,12 M17,7 L19.5,4.5 M4.5,19.5 L7,17", "Newest first", NoteSortOrder.ModifiedDesc);
            AddOption("M12,8 L12,12 L15,14 M12,2 A10,10 0 1,1 11.99,2 M12,5 L12,2 L15,5 M12,22 L12,19 M18,12 L21,12 M3,12 L6,12", "Oldest first", NoteSortOrder.ModifiedAsc);
            // Divider
            SortPopupList.Children.Add(new Border { Height = 1, Background = (SolidColorBrush)Resources["DividerColor"], Margin = new Thickness(6, 4, 6, 4) });

            // Alphabetical options with Lucide-style sort icons
            AddOption("M4,17 L8,6 L12,17 M5.5,13 L10.5,13 M15,6 L15,18 M11,14 L15,18 L19,14", "A → Z", NoteSortOrder.TitleAsc);
            AddOption("M4,17 L8,6 L12,17 M5.5,13 L10.5,13 M15,18 L15,6 M11,10 L15,6 L19,10", "Z → A", NoteSortOrder.TitleDesc);

            // Opens the popup, then runs the pop-in animation on SortPopupScale.
            SortPopup.IsOpen = true;
            PopInPopup(SortPopupScale);
        }

        /// <summary>
        /// Maps the current sort order to the toolbar icon's geometry; any unlisted value gets the
        /// same geometry as ModifiedDesc.
        /// </summary>
        private void UpdateSortButtonIcon()
        {
            // Returns without changing anything while SortButtonIcon is null.
            if (SortButtonIcon == null) return;
            SortButtonIcon.Data = Geometry.Parse(_sortOrder switch
            {
                NoteSortOrder.ModifiedDesc => "M3,6 L21,6 M3,12 L15,12 M3,18 L10,18 M19,8 L19,20 M15,16 L19,20 L23,16",
                NoteSortOrder.ModifiedAsc  => "M3,6 L21,6 M3,12 L15,12 M3,18 L10,18 M19,20 L19,8 M15,12 L19,8 L23,12",
                NoteSortOrder.TitleAsc     => "M4,17 L8,6 L12,17 M5.5,13 L10.5,13 M15,8 L15,20 M11,16 L15,20 L19,16",
                NoteSortOrder.TitleDesc    => "M4,17 L8,6 L12,17 M5.5,13 L10.5,13 M15,20 L15,8 M11,12 L15,8 L19,12",
                _                          => "M3,6 L21,6 M3,12 L15,12 M3,18 L10,18 M19,8 L19,20 M15,16 L19,20 L23,16"
            });
        }

        /// <summary>
        /// Deletes the current note after confirmation and selects a neighbour. In select mode with
        /// at least one note picked, it hands over to DeleteSelectedNotes instead.
        /// </summary>
        private void DeleteNote_Click(object sender, RoutedEventArgs e)
        {
            // In select mode, delete the selected notes instead
            if (_selectMode && _selectedNotes.Count > 0)
            {
                DeleteSelectedNotes();
                return;
            }

            if (_currentNote == null) return;

            DeleteConfirmDialog confirmDialog = new DeleteConfirmDialog(_currentNote.Title, this);
            confirmDialog.ShowDialog();
            // The note stays unless the dialog reports Confirmed.
            if (!confirmDialog.Confirmed) return;

            // The index is taken before removal so the replacement can take the same slot.
            int idx = _notes.IndexOf(_currentNote);
            _notes.Remove(_currentNote);
            _currentNote = null;
            // Stopped so no pending save tick runs after the note is removed and _currentNote is
            // cleared.
            _saveTimer.Stop();
            Persist();

            // The list is never left empty: a blank note takes the last one's place, is saved and
            // selected.
            if (_notes.Count == 0)
            {
                Note fresh = new Note();
                _notes.Add(fresh);
                Persist();
                RefreshSidebar("");
                SelectNote(fresh);
            }
            else
            {
                RefreshSidebar("");
                // Example: deleting C at index 2 from [A, B, C] leaves two notes, and Min(2, 1) =
                // 1 selects B. Deleting A at index 0 selects B, now at index 0.
                SelectNote(_notes[Math.Min(idx, _notes.Count - 1)]);
            }
            SaveStatus("Deleted");
        }

        void Search_Click(object sender, RoutedEventArgs e) { SearchBox.Focus(); }
        void AttachDocument_Click(object sender, RoutedEventArgs e) { AttachDocuments(); }

        /// <summary>
        /// Builds a new Note from the template's fields, so the template object itself is never
        /// edited, and stamps Modified with the current time. The note goes to the top, is
        /// selected, and then saved.
        /// </summary>
        private void CreateNoteFromTemplate(Note template)
        {
            Note note = new Note
            {
                Title              = template.Title,
                Content            = template.Content,
                FolderId           = template.FolderId,
                FlowerEmoji        = template.FlowerEmoji,
                FlowerEmojiImageBase64 = template.FlowerEmojiImageBase64,
                ShowFlowerEmoji    = template.ShowFlowerEmoji,
                TitleFontFamily    = template.TitleFontFamily,
                Modified           = DateTime.Now
            };
            _notes.Insert(0, note);
            RefreshSidebar("");
            SelectNote(note);
            Persist();
        }

        /// <summary>
        /// Places the copy right after the original, with "Copy of " added to the title. If the
        /// original is not in _notes (IndexOf returns -1), the copy goes to the top.
        /// </summary>
        private void DuplicateNote(Note original)
        {
            Note copy = new Note
            {
                Title           = "Copy of " + original.Title,
                Content         = original.Content,
                FolderId        = original.FolderId,
                FlowerEmoji     = original.FlowerEmoji,
                FlowerEmojiImageBase64 = original.FlowerEmojiImageBase64,
                ShowFlowerEmoji = original.ShowFlowerEmoji,
                TitleFontFamily = original.TitleFontFamily,
                Modified        = DateTime.Now
            };
            int idx = _notes.IndexOf(original);
            if (idx >= 0)
                _notes.Insert(idx + 1, copy);
            else
                _notes.Insert(0, copy);
            Persist();
            RefreshSidebar("");
            SelectNote(copy);
            ShowQuickToast("Duplicated ✓", 800);
        }
        #endregion // Notes

        #region Selection Mode

        /// <summary>
        /// Transitions into select mode: tapping notes toggles checkbox,
        /// Delete or Backspace deletes all selected notes.
        /// </summary>
        private void EnterSelectMode()
        {
            // Calling it again while already in select mode does nothing.
            if (_selectMode) return;
            _selectMode = true;
            UpdateSelectionBanner();
        }

        /// <summary>
        /// Exits select mode and clears all selections.
        /// </summary>
        private void ExitSelectMode()
        {
            // Also rebuilds the sidebar with no search text after the selection is cleared.
            _selectMode = false;
            _selectedNotes.Clear();
            UpdateSelectionBanner();
            RefreshSidebar("");
        }

        /// <summary>
        /// Scale+opacity animates the floating banner in/out and updates the
        /// header text based on the current selection count.
        /// </summary>
        private void UpdateSelectionBanner()
        {
            int count = _selectedNotes.Count;

            if (_selectMode)
            {
                // The header reads "Select Notes" for 0, "1 Note Selected" for 1 and "3 Notes
                // Selected" for 3.
                string noteWord = count == 1 ? "Note" : "Notes";
                SelectionBannerText.Text = count == 0
                    ? "Select Notes"
                    : $"{count} {noteWord} Selected";

                // Scale+opacity pop-in from center
                SolidColorBrush accent = (SolidColorBrush)Resources["AccentBrush"];
                // Alphas 28 and 60 of 255 give the accent colour at about 11% for the fill and 24%
                // for the border.
                SelectionBanner.Background = new SolidColorBrush(Color.FromArgb(28, accent.Color.R, accent.Color.G, accent.Color.B));
                SelectionBanner.BorderBrush = new SolidColorBrush(Color.FromArgb(60, accent.Color.R, accent.Color.G, accent.Color.B));
                SelectionBanner.BorderThickness = new Thickness(1);
                // The pop-in runs when the banner appears from collapsed or is still fading out;
                // count changes while it is fully shown only update the text and colours.
                if (SelectionBanner.Visibility == Visibility.Collapsed || SelectionBanner.Opacity < 1)
                {
                    SelectionBanner.Visibility = Visibility.Visible;
                    ScaleTransform sc = SelectionBannerScale;
                    // These are the starting values. Each key-frame animation below has a single
                    // frame, so it runs from 0.9 to 1.0 over 180 ms and holds there.
                    sc.ScaleX = 0.9; sc.ScaleY = 0.9;
                    SelectionBanner.Opacity = 0;
                    CubicEase popEase = new() { EasingMode = EasingMode.EaseOut };
                    DoubleAnimation fadeIn = new(0, 1, new Duration(TimeSpan.FromMilliseconds(120)))
                        { FillBehavior = FillBehavior.HoldEnd };
                    SelectionBanner.BeginAnimation(UIElement.OpacityProperty, fadeIn);
                    DoubleAnimationUsingKeyFrames popX = new() { FillBehavior = FillBehavior.HoldEnd };
                    popX.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(180)), popEase));
                    // A clone, so each axis runs its own animation instance.
                    DoubleAnimationUsingKeyFrames popY = popX.Clone();
                    sc.BeginAnimation(ScaleTransform.ScaleXProperty, popX);
                    sc.BeginAnimation(ScaleTransform.ScaleYProperty, popY);
                }
            }
            else if (SelectionBanner.Visibility == Visibility.Visible)
            {
                // FillBehavior.Stop hands opacity back to its base value of 0, set during the
                // pop-in, when the fade ends, and Completed then collapses the banner unless
                // select mode was entered again meanwhile.
                DoubleAnimation fadeOut = new(1, 0, new Duration(TimeSpan.FromMilliseconds(130)))
                    { FillBehavior = FillBehavior.Stop };
                fadeOut.Completed += (_, __) => { if (!_selectMode) SelectionBanner.Visibility = Visibility.Collapsed; };
                SelectionBanner.BeginAnimation(UIElement.OpacityProperty, fadeOut);
            }
        }

        // ── Lone Shift tap detection ──────────────────────────────────────────

        private void MainWindow_ShiftSelectKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.LeftShift || e.Key == Key.RightShift)
            {
                // The key's auto-repeats while it is held keep the state of its first press, so
                // a long Shift+click is not taken for a lone tap.
                if (e.IsRepeat) return;
                // Only a Shift press with no other modifier held counts, so Ctrl+Shift or
                // Alt+Shift never toggles select mode.
                _shiftWasSoleKey = Keyboard.Modifiers == ModifierKeys.Shift;
                _shiftClickOccurred = false;
            }
            else if (e.Key == Key.Escape && _selectMode)
            {
                // Escape leaves select mode and is marked handled so it goes no further.
                ExitSelectMode();
                e.Handled = true;
            }
            else if ((e.Key == Key.Delete || e.Key == Key.Back) && _selectMode && _selectedNotes.Count > 0)
            {
                // Delete or Backspace act only in select mode with a selection; marking them
                // handled keeps the key from also reaching the focused control.
                DeleteSelectedNotes();
                e.Handled = true;
            }
            else
            {
                // Any other key pressed while Shift is down cancels the lone tap, so Shift plus a
                // letter never toggles select mode.
                _shiftWasSoleKey = false;
            }
        }

        private void MainWindow_ShiftSelectKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.LeftShift || e.Key == Key.RightShift)
            {
                // Toggles only when Shift was pressed alone, no other key came in between, and
                // _shiftClickOccurred is still false.
                if (_shiftWasSoleKey && !_shiftClickOccurred)
                {
                    if (_selectMode) ExitSelectMode();
                    else EnterSelectMode();
                }
                // Both flags reset on every Shift release, so the next tap starts clean.
                _shiftWasSoleKey    = false;
                _shiftClickOccurred = false;
            }
        }

        private void SelectionBannerClose_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Marked handled so the mouse event stops bubbling to parent elements.
            e.Handled = true;
            ExitSelectMode();
        }

        /// <summary>
        /// Confirms and deletes all notes currently selected, then exits select mode.
        /// Ensures at least one note remains (creates a fresh empty note if all deleted).
        /// </summary>
        private void DeleteSelectedNotes()
        {
            // Nothing happens when nothing is selected.
            if (_selectedNotes.Count == 0) return;

            int count    = _selectedNotes.Count;
            string label = count == 1 ? "note" : "notes";

            DeleteConfirmDialog dialog = new DeleteConfirmDialog(
                count == 1 ? _selectedNotes.First().Title : $"{count} {label}", this);
            dialog.ShowDialog();
            if (!dialog.Confirmed) return;

            // Track whether current note is among those being deleted
            bool currentWasSelected = _selectedNotes.Contains(_currentNote);

            // Find index of first deleted note to select a sensible replacement
            int firstDeletedIdx = _selectedNotes
                .Select(n => _notes.IndexOf(n))
                .Where(i => i >= 0)
                .DefaultIfEmpty(0)
                .Min();

            // Remove all selected notes from the collection
            List<Note> toDelete = _selectedNotes.ToList();
            // Iterates a copy because ExitSelectMode below clears _selectedNotes. Each note's
            // entry in _noteHistory is also removed by its Id.
            foreach (Note n in toDelete)
            {
                _notes.Remove(n);
                _noteHistory.Remove(n.Id);
            }

            // Reset selection state
            ExitSelectMode();

            // Ensure at least one note exists
            if (_notes.Count == 0)
            {
                Note fresh = new Note();
                _notes.Add(fresh);
                // As with single delete, a blank note replaces the last one so the list is never
                // empty.
                Persist();
                RefreshSidebar("");
                SelectNote(_notes[0]);
            }
            else
            {
                // Example: deleting the notes at indexes 1 and 3 of five gives firstDeletedIdx 1,
                // and with three left Min(1, 2) = 1. DefaultIfEmpty(0) makes it 0 if none of the
                // selected notes were in _notes.
                int newIdx = Math.Min(firstDeletedIdx, _notes.Count - 1);
                Persist();
                RefreshSidebar("");
                // The selection moves only when the open note was deleted; otherwise the current
                // note stays open.
                if (currentWasSelected)
                    SelectNote(_notes[newIdx]);
            }

            // The status uses the count taken before deletion, e.g. "Deleted 3 notes".
            SaveStatus($"Deleted {count} {label}");
        }

        #endregion
    }
}
