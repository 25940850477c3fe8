/*
 * Shows a yes/no prompt for deleting a note and exposes the answer through Confirmed, which the
 * caller reads after the window closes. The constructor copies the owner's palette into the
 * dialog's own resources, builds a brush for each button from it, and wires the keyboard, drag and
 * open-animation handlers. Clicks and Enter or Escape set Confirmed and close the window. Hovering
 * over a button animates that button's own brush toward a darker shade and back.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace CysaTra
{
    public partial class DeleteConfirmDialog : Window
    {
        /// <summary>
        /// Stays false unless Delete or Enter is used, so closing the window any other way reads as
        /// a cancel.
        /// </summary>
        public bool Confirmed { get; private set; } = false;

        // Resting background per button
        private readonly Color _cancelRestColor;
        /// <summary>
        /// Both resting colours are fixed in the constructor and serve as the target when hover
        /// ends.
        /// </summary>
        private readonly Color _deleteRestColor;

        /// <summary>
        /// Darkening on hover takes 80 ms and returning to rest takes 160 ms.
        /// </summary>
        private static readonly Duration HoverIn  = new Duration(TimeSpan.FromMilliseconds( 80));
        private static readonly Duration HoverOut = new Duration(TimeSpan.FromMilliseconds(160));

        public DeleteConfirmDialog(string noteTitle, Window owner)
        {
            InitializeComponent();
            Owner = owner;

            // Copy accent + semantic brushes from the main window so the dialog
            // always inherits the correct light/dark palette without a live binding.
            var brushKeys = new[]
            {
                "AccentBrush", "AccentLightBrush", "AccentDarkBrush",
                "WindowBackground", "TitleBarBackground", "SidebarBackground",
                "EditorBackground", "SearchBackground", "DividerColor",
                "PillBackground", "PillHoverBackground", "PillButtonHover",
                "NoteCardBackground", "NoteCardSelectedBackground", "NoteCardHover",
                "PrimaryText", "SubtleText", "TitleTextColor"
            };
            // Each brush found on the owner is copied as a new brush of the same colour, so later
            // theme changes on the owner do not reach an open dialog. Keys the owner lacks keep
            // the XAML defaults, or stay absent if the XAML defines none.
            foreach (var key in brushKeys)
            {
                if (owner.TryFindResource(key) is SolidColorBrush src)
                    Resources[key] = new SolidColorBrush(src.Color);
            }
            // The accent colours are Color values rather than brushes, so they are looked up and
            // copied in a separate pass.
            var colorKeys = new[] { "AccentColorKey", "AccentColorLightKey", "AccentColorDarkKey" };
            foreach (var key in colorKeys)
            {
                if (owner.TryFindResource(key) is Color src)
                    Resources[key] = src;
            }

            // Snapshot the resting colours so hover transitions have an accurate "from"
            _cancelRestColor = ((SolidColorBrush)Resources["PillBackground"]).Color;
            // These casts rely on PillBackground and AccentBrush being SolidColorBrush values,
            // whether copied from the owner or taken from the XAML defaults, which define both.
            _deleteRestColor = ((SolidColorBrush)Resources["AccentBrush"]).Color;

            // Initialise border backgrounds to their resting colours
            CancelBorder.Background = new SolidColorBrush(_cancelRestColor);
            // Each button gets its own brush, so a hover animation changes only that button and
            // leaves the shared resources untouched.
            DeleteBorder.Background = new SolidColorBrush(_deleteRestColor);

            // Build subtitle
            string display = noteTitle.Length > 38 ? noteTitle[..38] + "…" : noteTitle;
            // Titles longer than 38 characters are cut to 38 plus an ellipsis, so a 40-character
            // title shows its first 38. A title of exactly 38 is shown whole.
            SubtitleText.Text = $"\"{display}\" will be permanently deleted and cannot be recovered.";

            // Keyboard shortcuts: Escape = cancel, Enter = delete
            KeyDown += (_, e) =>
            {
                // Confirmed is set before Close so the caller sees the choice once the window has
                // closed.
                if (e.Key == Key.Escape) { Confirmed = false; Close(); }
                if (e.Key == Key.Enter)  { Confirmed = true;  Close(); }
            };

            // Drag anywhere on the dialog to move it (it has no title bar)
            MouseLeftButtonDown += (_, e) =>
            {
                // The window has no title bar, so pressing the left button anywhere on it starts a
                // drag.
                if (e.ButtonState == MouseButtonState.Pressed) DragMove();
            };

            // Runs on Loaded, when Content exists and has been laid out.
            Loaded += (_, _) => PopIn();
        }

        /// Quick spring pop when the dialog opens
        private void PopIn()
        {
            var scale = new ScaleTransform(0.88, 0.88);
            // Content is the root Grid, so the whole card, margin included, fades in and scales
            // around its centre.
            var card  = (UIElement)Content;
            card.RenderTransform       = scale;
            card.RenderTransformOrigin = new Point(0.5, 0.5);
            card.Opacity               = 0;

            var dur  = new Duration(TimeSpan.FromMilliseconds(50));
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };

            // Opacity reaches 1 in 50 ms, well before the scale settles, and HoldEnd keeps it at 1
            // afterwards.
            card.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, dur) { FillBehavior = FillBehavior.HoldEnd });

            // Scale: 0.88 → 1.04 → 1.0
            var spring = new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.HoldEnd };
            // The scale overshoots from 0.88 to 1.04 at 200 ms with ease-out, then settles to 1.0
            // at 320 ms with ease-in-out.
            spring.KeyFrames.Add(new EasingDoubleKeyFrame(1.04,
                KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(200)), ease));
            spring.KeyFrames.Add(new EasingDoubleKeyFrame(1.0,
                KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(320)),
                new CubicEase { EasingMode = EasingMode.EaseInOut }));

            scale.BeginAnimation(ScaleTransform.ScaleXProperty, spring);
            // X and Y run the same keyframes from separate instances, so the card scales
            // uniformly.
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, spring.Clone());
        }

        // Both clicks are marked handled, so the press does not go on to the window's drag
        // handler, whose DragMove would throw on the window that has just closed.
        private void Cancel_Click(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            Confirmed = false;
            Close();
        }

        /// <summary>
        /// Darken by 0.08 subtracts 20 from each channel, so the default pill colour #F0ECEE
        /// (240,236,238) becomes (220,216,218).
        /// </summary>
        private void CancelBorder_MouseEnter(object sender, MouseEventArgs e)
            => AnimateBg(CancelBorder, Darken(_cancelRestColor, 0.08f), HoverIn);

        private void CancelBorder_MouseLeave(object sender, MouseEventArgs e)
            => AnimateBg(CancelBorder, _cancelRestColor, HoverOut);

        private void Delete_Click(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            Confirmed = true;
            Close();
        }

        /// <summary>
        /// Darken by 0.15 subtracts 38 from each channel, so the default accent #E05A7A
        /// (224,90,122) becomes (186,52,84).
        /// </summary>
        private void DeleteBorder_MouseEnter(object sender, MouseEventArgs e)
            => AnimateBg(DeleteBorder, Darken(_deleteRestColor, 0.15f), HoverIn);

        private void DeleteBorder_MouseLeave(object sender, MouseEventArgs e)
            => AnimateBg(DeleteBorder, _deleteRestColor, HoverOut);

        // Animate the border's existing SolidColorBrush directly.
        private static void AnimateBg(Border border, Color to, Duration dur)
        {
            // The animation starts from the brush's current colour, even mid-animation, so leaving
            // before hover-in finishes reverses smoothly. A background that is not a
            // SolidColorBrush is not animated.
            if (border.Background is SolidColorBrush brush)
                brush.BeginAnimation(SolidColorBrush.ColorProperty,
                    new ColorAnimation(to, dur)
                    {
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                        FillBehavior   = FillBehavior.HoldEnd
                    });
        }

        /// <summary>
        /// Subtracts (int)(255 × amount) from R, G and B, stops at 0, and builds an opaque colour,
        /// so any alpha in the input is dropped.
        /// </summary>
        private static Color Darken(Color c, float amount)
            => Color.FromRgb(
                (byte)Math.Max(0, c.R - (int)(255 * amount)),
                (byte)Math.Max(0, c.G - (int)(255 * amount)),
                (byte)Math.Max(0, c.B - (int)(255 * amount)));
    }
}
