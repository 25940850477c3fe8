/*
 * Builds the custom title-bar controls and the springy hover and press feedback for the main
 * window. RebuildStoplightIcons reorders the same three buttons and redraws their glyphs for one
 * of two layouts, chosen by _windowsStyleButtons. Every spring effect goes through AnimateScale,
 * which animates a ScaleTransform's X and Y together. The Attach helpers install a transform and
 * handlers on buttons, cards and rows built in code, while the pill handlers drive scale
 * transforms that are already declared by name. Title-bar presses either drag the window or, on a
 * double click, go through MaximizeOrRestore, which guards against overlapping size animations.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Label         = System.Windows.Controls.Label;
using KeyEventHandler   = System.Windows.Input.KeyEventHandler;

namespace CysaTra
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Call again whenever _windowsStyleButtons changes: each branch resets the button order,
        /// margins, glyph shapes, glyph opacity and brush colours, so the result never depends on
        /// the previous layout.
        /// </summary>
        private void RebuildStoplightIcons()
        {
            if (_windowsStyleButtons)
            {
                // The panel is cleared before the buttons are re-added because a WPF element can
                // have only one parent, and adding a button already in the panel throws
                // InvalidOperationException.
                TrafficLightPanel.Children.Clear();
                // Every button except the last gets an 8-unit right margin, which gives even
                // 8-unit gaps and no trailing space at the panel's end; here the order is
                // minimise, maximise, close.
                BtnMinimize.Margin = new Thickness(0, 0, 8, 0);
                BtnMaximize.Margin = new Thickness(0, 0, 8, 0);
                BtnClose.Margin    = new Thickness(0, 0, 0, 0);
                TrafficLightPanel.Children.Add(BtnMinimize);
                TrafficLightPanel.Children.Add(BtnMaximize);
                TrafficLightPanel.Children.Add(BtnClose);

                CloseBrush.Color    = StoplightRest;
                MinimizeBrush.Color = StoplightRest;
                MaximizeBrush.Color = StoplightRest;

                // Clearing first stops repeated rebuilds from stacking extra shapes in the grid.
                CloseIconGrid.Children.Clear();
                // The two strokes, (4,4)-(14,14) and (14,4)-(4,14), cross to form an X.
                // Stretch.Uniform fits it into the centred 10 by 10 box, and the round caps soften
                // the ends.
                var xPath = new Path
                {
                    Data = Geometry.Parse("M4,4 L14,14 M14,4 L4,14"),
                    Stroke = new SolidColorBrush(Color.FromRgb(64, 64, 64)),
                    StrokeThickness = 1.5,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    Width = 10, Height = 10,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment   = VerticalAlignment.Center
                };
                CloseIconGrid.Children.Add(xPath);
                // In this layout the glyphs are visible at rest (opacity 1), unlike the other
                // branch.
                CloseIconGrid.Opacity = 1;

                // The minimise glyph is the existing rectangle resized to a flat 10 by 1.5 bar,
                // not a new shape.
                MinimizeIconRect.Width = 10;
                MinimizeIconRect.Height = 1.5;
                MinimizeIconRect.Fill = new SolidColorBrush(Color.FromRgb(64, 64, 64));
                MinimizeIconRect.Opacity = 1;

                MaximizeIconGrid.Children.Clear();
                var maximizeBox = new Rectangle
                {
                    Width = 10, Height = 10,
                    Stroke = new SolidColorBrush(Color.FromRgb(64, 64, 64)),
                    StrokeThickness = 1.5,
                    Fill = Brushes.Transparent,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment   = VerticalAlignment.Center
                };
                MaximizeIconGrid.Children.Add(maximizeBox);
                MaximizeIconGrid.Opacity = 1;

                CloseBrush.Color    = StoplightRest;
                MinimizeBrush.Color = StoplightRest;
                MaximizeBrush.Color = StoplightRest;
            }
            else
            {
                // Same parent rule as above, but the order is close, minimise, maximise, so close
                // now carries the 8-unit margin and maximise is last with none.
                TrafficLightPanel.Children.Clear();
                BtnClose.Margin    = new Thickness(0, 0, 8, 0);
                BtnMinimize.Margin = new Thickness(0, 0, 8, 0);
                BtnMaximize.Margin = new Thickness(0, 0, 0, 0);
                TrafficLightPanel.Children.Add(BtnClose);
                TrafficLightPanel.Children.Add(BtnMinimize);
                TrafficLightPanel.Children.Add(BtnMaximize);

                CloseIconGrid.Children.Clear();
                // Each bar is an 8 by 2 rounded rectangle rotated plus or minus 45 degrees about
                // its own centre (origin 0.5,0.5). Both sit centred in the grid, so they cross to
                // form an X. Rotating around the default top-left origin would leave them apart.
                var xBar1 = new Rectangle { Width = 8, Height = 2, RadiusX = 1, RadiusY = 1, Fill = new SolidColorBrush(Color.FromRgb(107, 0, 0)) };
                xBar1.RenderTransformOrigin = new Point(0.5, 0.5);
                xBar1.RenderTransform = new RotateTransform(45);
                var xBar2 = new Rectangle { Width = 8, Height = 2, RadiusX = 1, RadiusY = 1, Fill = new SolidColorBrush(Color.FromRgb(107, 0, 0)) };
                xBar2.RenderTransformOrigin = new Point(0.5, 0.5);
                xBar2.RenderTransform = new RotateTransform(-45);
                CloseIconGrid.Children.Add(xBar1);
                CloseIconGrid.Children.Add(xBar2);
                // The glyphs start fully transparent here (opacity 0), while the Windows layout
                // leaves them at 1.
                CloseIconGrid.Opacity = 0;

                MinimizeIconRect.Width = 8;
                MinimizeIconRect.Height = 2;
                MinimizeIconRect.Fill = new SolidColorBrush(Color.FromRgb(107, 48, 0));
                MinimizeIconRect.Opacity = 0;

                MaximizeIconGrid.Children.Clear();
                // The maximise glyph is a 9 by 2 bar rotated 45 degrees plus two corner brackets.
                // One is a 4 by 2 and 2 by 4 pair pinned top-right, the other the same pair pinned
                // bottom-left. The Grid places them by alignment alone, so they meet at the grid's
                // corners.
                var diagonalBar = new Rectangle { Width = 9, Height = 2, RadiusX = 1, RadiusY = 1, Fill = new SolidColorBrush(Color.FromRgb(0, 101, 0)) };
                diagonalBar.RenderTransformOrigin = new Point(0.5, 0.5);
                diagonalBar.RenderTransform = new RotateTransform(45);
                var bracketH1 = new Rectangle { Width = 4, Height = 2, RadiusX = 1, RadiusY = 1, Fill = new SolidColorBrush(Color.FromRgb(0, 101, 0)), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top };
                var bracketV1 = new Rectangle { Width = 2, Height = 4, RadiusX = 1, RadiusY = 1, Fill = new SolidColorBrush(Color.FromRgb(0, 101, 0)), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top };
                var bracketH2 = new Rectangle { Width = 4, Height = 2, RadiusX = 1, RadiusY = 1, Fill = new SolidColorBrush(Color.FromRgb(0, 101, 0)), HorizontalAlignment = HorizontalAlignment.Left,  VerticalAlignment = VerticalAlignment.Bottom };
                var bracketV2 = new Rectangle { Width = 2, Height = 4, RadiusX = 1, RadiusY = 1, Fill = new SolidColorBrush(Color.FromRgb(0, 101, 0)), HorizontalAlignment = HorizontalAlignment.Left,  VerticalAlignment = VerticalAlignment.Bottom };
                MaximizeIconGrid.Children.Add(diagonalBar);
                MaximizeIconGrid.Children.Add(bracketH1);
                MaximizeIconGrid.Children.Add(bracketV1);
                MaximizeIconGrid.Children.Add(bracketH2);
                MaximizeIconGrid.Children.Add(bracketV2);
                MaximizeIconGrid.Opacity = 0;

                // Resetting all three brushes to StoplightRest means a rebuild never keeps a
                // colour left over from earlier hovering or styling.
                CloseBrush.Color    = StoplightRest;
                MinimizeBrush.Color = StoplightRest;
                MaximizeBrush.Color = StoplightRest;
            }
        }

        /// <summary>
        /// Animates ScaleX and ScaleY together from whatever value they currently have, since no
        /// From is set. BeginAnimation replaces any running animation, so a new hover or press
        /// picks up mid-flight with no jump. FillBehavior.HoldEnd keeps the final scale after the
        /// timeline ends.
        /// </summary>
        private static void AnimateScale(ScaleTransform st, double to, Duration dur,
            double overshoot = 0, double overshootDelay = 0)
        {
            // The keyframe path runs only when both overshoot and overshootDelay are positive, and
            // then dur is ignored. Example for a button release (overshoot 1.22, delay 75): the
            // scale eases out to 1.22 at 75 ms, then eases in and out to 1.0 at 195 ms, because
            // the settle frame is always 120 ms after the peak.
            if (overshoot > 0 && overshootDelay > 0)
            {
                var xAnim = new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.HoldEnd };
                var yAnim = new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.HoldEnd };
                var ease1 = new CubicEase { EasingMode = EasingMode.EaseOut };
                var ease2 = new CubicEase { EasingMode = EasingMode.EaseInOut };
                xAnim.KeyFrames.Add(new EasingDoubleKeyFrame(overshoot, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(overshootDelay)), ease1));
                xAnim.KeyFrames.Add(new EasingDoubleKeyFrame(to,        KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(overshootDelay+120)), ease2));
                yAnim.KeyFrames.Add(new EasingDoubleKeyFrame(overshoot, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(overshootDelay)), ease1));
                yAnim.KeyFrames.Add(new EasingDoubleKeyFrame(to,        KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(overshootDelay+120)), ease2));
                st.BeginAnimation(ScaleTransform.ScaleXProperty, xAnim);
                st.BeginAnimation(ScaleTransform.ScaleYProperty, yAnim);
            }
            else
            {
                // Plain path: a single ease-out from the current value to `to` over dur. The Y
                // axis gets its own clone of the same timeline.
                var anim = new DoubleAnimation(to, dur) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }, FillBehavior = FillBehavior.HoldEnd };
                st.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
                st.BeginAnimation(ScaleTransform.ScaleYProperty, anim.Clone());
            }
        }

        /// <summary>
        /// Replaces any existing RenderTransform on the button with a new centred ScaleTransform
        /// that the handlers capture. The Preview (tunnelling) mouse events fire even though Button
        /// marks the bubbling left-button events handled. A release settles at 1.0, not the 1.18
        /// hover size, even while the pointer stays over the button.
        /// </summary>
        private static void AttachButtonSpring(Button btn)
        {
            var st = new ScaleTransform(1, 1);
            btn.RenderTransform = st;
            btn.RenderTransformOrigin = new Point(0.5, 0.5);
            btn.MouseEnter     += (_, _) => AnimateScale(st, 1.18, new Duration(TimeSpan.FromMilliseconds(180)));
            btn.MouseLeave     += (_, _) => AnimateScale(st, 1.0,  new Duration(TimeSpan.FromMilliseconds(220)));
            btn.PreviewMouseLeftButtonDown += (_, _) => AnimateScale(st, 0.82, new Duration(TimeSpan.FromMilliseconds(70)));
            btn.PreviewMouseLeftButtonUp   += (_, _) => AnimateScale(st, 1.0,  new Duration(TimeSpan.FromMilliseconds(80)), overshoot: 1.22, overshootDelay: 75);
        }

        /// <summary>
        /// The pills reuse the named transforms from markup with smaller amplitudes. On release
        /// each pill reaches its overshoot at 60 ms and settles to 1.0 at 180 ms; the 60 ms
        /// duration passed here is unused on that path.
        /// </summary>
        private void TitlePill_MouseEnter(object s, MouseEventArgs e)       => AnimateScale(TitleBarPillScale, 1.06, new Duration(TimeSpan.FromMilliseconds(200)));
        private void TitlePill_MouseLeave(object s, MouseEventArgs e)       => AnimateScale(TitleBarPillScale, 1.0,  new Duration(TimeSpan.FromMilliseconds(250)));
        private void TitlePill_MouseDown(object s, MouseButtonEventArgs e)  => AnimateScale(TitleBarPillScale, 0.90, new Duration(TimeSpan.FromMilliseconds(80)));
        private void TitlePill_MouseUp(object s, MouseButtonEventArgs e)    => AnimateScale(TitleBarPillScale, 1.0,  new Duration(TimeSpan.FromMilliseconds(60)), overshoot: 1.08, overshootDelay: 60);

        private void SearchPill_MouseEnter(object s, MouseEventArgs e)      => AnimateScale(SearchPillScale, 1.04, new Duration(TimeSpan.FromMilliseconds(200)));
        private void SearchPill_MouseLeave(object s, MouseEventArgs e)      => AnimateScale(SearchPillScale, 1.0,  new Duration(TimeSpan.FromMilliseconds(250)));
        private void SearchPill_MouseDown(object s, MouseButtonEventArgs e) => AnimateScale(SearchPillScale, 0.94, new Duration(TimeSpan.FromMilliseconds(80)));
        private void SearchPill_MouseUp(object s, MouseButtonEventArgs e)   => AnimateScale(SearchPillScale, 1.0,  new Duration(TimeSpan.FromMilliseconds(60)), overshoot: 1.05, overshootDelay: 60);

        private void BottomPill_MouseEnter(object s, MouseEventArgs e)      => AnimateScale(BottomPillScale, 1.06, new Duration(TimeSpan.FromMilliseconds(200)));
        private void BottomPill_MouseLeave(object s, MouseEventArgs e)      => AnimateScale(BottomPillScale, 1.0,  new Duration(TimeSpan.FromMilliseconds(250)));
        private void BottomPill_MouseDown(object s, MouseButtonEventArgs e) => AnimateScale(BottomPillScale, 0.90, new Duration(TimeSpan.FromMilliseconds(80)));
        private void BottomPill_MouseUp(object s, MouseButtonEventArgs e)   => AnimateScale(BottomPillScale, 1.0,  new Duration(TimeSpan.FromMilliseconds(60)), overshoot: 1.08, overshootDelay: 60);

        private void FormatPill_MouseEnter(object s, MouseEventArgs e)      => AnimateScale(FormatPillScale, 1.03, new Duration(TimeSpan.FromMilliseconds(200)));
        private void FormatPill_MouseLeave(object s, MouseEventArgs e)      => AnimateScale(FormatPillScale, 1.0,  new Duration(TimeSpan.FromMilliseconds(250)));
        private void FormatPill_MouseDown(object s, MouseButtonEventArgs e) => AnimateScale(FormatPillScale, 0.95, new Duration(TimeSpan.FromMilliseconds(80)));
        private void FormatPill_MouseUp(object s, MouseButtonEventArgs e)   => AnimateScale(FormatPillScale, 1.0,  new Duration(TimeSpan.FromMilliseconds(60)), overshoot: 1.04, overshootDelay: 60);

        /// <summary>
        /// Cards shrink slightly on hover (0.985) instead of growing. Release has no overshoot, so
        /// it takes the plain 60 ms ease back to 1.0.
        /// </summary>
        private static void AttachCardSpring(Border card)
        {
            var st = new ScaleTransform(1.0, 1.0);
            card.RenderTransform = st;
            card.RenderTransformOrigin = new Point(0.5, 0.5);
            card.MouseEnter            += (_, _) => AnimateScale(st, 0.985, new Duration(TimeSpan.FromMilliseconds(220)));
            card.MouseLeave            += (_, _) => AnimateScale(st, 1.0,   new Duration(TimeSpan.FromMilliseconds(260)));
            card.PreviewMouseLeftButtonDown += (_, _) => AnimateScale(st, 0.95, new Duration(TimeSpan.FromMilliseconds(80)));
            card.PreviewMouseLeftButtonUp   += (_, _) => AnimateScale(st, 1.0,  new Duration(TimeSpan.FromMilliseconds(60)));
        }

        /// <summary>
        /// Folder rows grow 1.5% on hover. On release they peak at 1.02 at 55 ms and settle to 1.0
        /// at 175 ms.
        /// </summary>
        private static void AttachFolderSpring(Border row)
        {
            var st = new ScaleTransform(1.0, 1.0);
            row.RenderTransform = st;
            row.RenderTransformOrigin = new Point(0.5, 0.5);
            row.MouseEnter            += (_, _) => AnimateScale(st, 1.015, new Duration(TimeSpan.FromMilliseconds(200)));
            row.MouseLeave            += (_, _) => AnimateScale(st, 1.0,   new Duration(TimeSpan.FromMilliseconds(240)));
            row.PreviewMouseLeftButtonDown += (_, _) => AnimateScale(st, 0.96, new Duration(TimeSpan.FromMilliseconds(70)));
            row.PreviewMouseLeftButtonUp   += (_, _) => AnimateScale(st, 1.0,  new Duration(TimeSpan.FromMilliseconds(60)), overshoot: 1.02, overshootDelay: 55);
        }

        // TITLE BAR EVENTS
        private void TitleBar_MouseLeftButtonDown(object s, MouseButtonEventArgs e)
        {
            // The double click is checked first and returns early. DragMove must only run while
            // the left button is down, and it blocks until the drag ends, so calling it on the
            // second press would start a drag instead of resizing.
            if (e.ClickCount == 2) { MaximizeOrRestore(); return; }
            DragMove();
        }

        private void BtnClose_Click(object s, RoutedEventArgs e)    => Close();
        /// <summary>
        /// Minimising sets WindowState directly, with no animation and no _animating check.
        /// </summary>
        private void BtnMinimize_Click(object s, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void BtnMaximize_Click(object s, RoutedEventArgs e) => MaximizeOrRestore();
        
        /// <summary>
        /// Requests are dropped while _animating is set, so rapid clicks can't start a second size
        /// animation. The direction comes from _isManuallyMaximized rather than WindowState, so
        /// that flag must always match the window's current size.
        /// </summary>
        private void MaximizeOrRestore()
        {
            if (_animating) return;
            if (_isManuallyMaximized) AnimatedRestore(); else AnimatedMaximize();
        }
    }
}
