/*
 * Shows a frameless confirmation window that records the user's folder-delete decision in Choice
 * and closes, so the caller reads Choice once the window has closed. The constructor copies theme
 * resources from the owner window, stores each button's resting colour, fills in the message text,
 * and wires up keyboard, drag and load handlers. Hover handlers animate a button's own brush
 * between its resting colour and a darker shade. On Loaded, PopIn fades and springs the content
 * into view.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace CysaTra;

public partial class FolderDeleteChoiceDialog : Window
{
    public enum DeleteChoice { None, KeepNotes, DeleteAll }
    /// <summary>
    /// Stays None unless a Keep or Delete click sets another value, so any other way of closing
    /// reads as cancel.
    /// </summary>
    public DeleteChoice Choice { get; private set; } = DeleteChoice.None;

    public FolderDeleteChoiceDialog(string folderName, int noteCount, Window owner)
    {
        InitializeComponent();
        Owner = owner;

        string[] brushKeys =
        {
            "AccentBrush", "AccentLightBrush", "AccentDarkBrush",
            "WindowBackground", "TitleBarBackground", "SidebarBackground",
            "EditorBackground", "SearchBackground", "DividerColor",
            "PillBackground", "PillHoverBackground", "PillButtonHover",
            "NoteCardBackground", "NoteCardSelectedBackground", "NoteCardHover",
            "PrimaryText", "SubtleText", "TitleTextColor"
        };

        string[] colorKeys =
        {
            "AccentColorKey", "AccentColorLightKey", "AccentColorDarkKey"
        };

        // Each brush is copied as a new brush with the same colour, so the dialog never shares a
        // brush object with the owner.
        foreach (var key in brushKeys)
        {
            // Keys the owner can't resolve, or that aren't solid brushes, are skipped and left to
            // normal resource lookup.
            if (owner.TryFindResource(key) is SolidColorBrush src)
                Resources[key] = new SolidColorBrush(src.Color);
        }

        foreach (var key in colorKeys)
        {
            if (owner.TryFindResource(key) is Color color)
                Resources[key] = color;
        }

        // The owner must supply these three keys as solid brushes, or these casts throw.
        _cancelRestColor = ((SolidColorBrush)Resources["PillBackground"]).Color;
        _keepRestColor = ((SolidColorBrush)Resources["AccentLightBrush"]).Color;
        _deleteAllRestColor = ((SolidColorBrush)Resources["AccentBrush"]).Color;
        // Each button gets its own brush so that hover animations change only that button.
        CancelBorder.Background = new SolidColorBrush(_cancelRestColor);
        KeepBorder.Background = new SolidColorBrush(_keepRestColor);
        DeleteAllBorder.Background = new SolidColorBrush(_deleteAllRestColor);

        // A 40-character name shows as its first 34 characters followed by an ellipsis.
        var displayName = folderName.Length > 34
            ? folderName[..34] + "…"
            : folderName;

        var noteLabel = noteCount == 1 ? "note" : "notes";
        // A count of 0 gives the "empty" message, and a count of 1 reads "1 note".
        SubtitleText.Text = noteCount == 0
            ? $"\"{displayName}\" is empty and will be permanently removed."
            : $"\"{displayName}\" contains {noteCount} {noteLabel}. You can move them to unfiled, or delete them along with the folder.";

        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Choice = DeleteChoice.None;
                Close();
            }
        };

        // With no window chrome, dragging anywhere on the dialog moves it.
        MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        };

        // Deferred to Loaded so that Content is already built when its transform is set.
        Loaded += (_, _) => PopIn();
    }

    /// <summary>
    /// Hovering in darkens quickly, and hovering out fades back more slowly.
    /// </summary>
    private static readonly Duration HoverIn = new(TimeSpan.FromMilliseconds(80));
    private static readonly Duration HoverOut = new(TimeSpan.FromMilliseconds(160));
    private Color _cancelRestColor;
    private Color _keepRestColor;
    private Color _deleteAllRestColor;

    /// <summary>
    /// Content starts at 88% scale and fully transparent. Opacity reaches 1 in 50 ms, while scale
    /// overshoots to 1.04 at 200 ms and settles at 1.0 at 320 ms, all centred.
    /// </summary>
    private void PopIn()
    {
        var scale = new ScaleTransform(0.88, 0.88);
        var content = (UIElement)Content;
        content.RenderTransform = scale;
        content.RenderTransformOrigin = new Point(0.5, 0.5);
        content.Opacity = 0;

        var easing = new CubicEase { EasingMode = EasingMode.EaseOut };

        content.BeginAnimation(OpacityProperty,
            new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(50)))
            { FillBehavior = FillBehavior.HoldEnd });

        var spring = new DoubleAnimationUsingKeyFrames
        {
            FillBehavior = FillBehavior.HoldEnd
        };
        spring.KeyFrames.Add(new EasingDoubleKeyFrame(1.04, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(200)), easing));
        spring.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(320)),
            new CubicEase { EasingMode = EasingMode.EaseInOut }));

        scale.BeginAnimation(ScaleTransform.ScaleXProperty, spring);
        // The Y axis gets a copy of the same keyframes, so both axes scale together.
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, spring.Clone());
    }

    // The three clicks are marked handled, so the press does not go on to the window's drag
    // handler, whose DragMove would throw on the window that has just closed.
    private void Cancel_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        Choice = DeleteChoice.None;
        Close();
    }

    private void CancelBorder_MouseEnter(object sender, MouseEventArgs e)
    {
        // The darkening amount differs per button: 0.08 here, 0.10 for Keep, and 0.15 for Delete
        // all.
        AnimateBg(CancelBorder, Darken(_cancelRestColor, 0.08f), HoverIn);
    }

    private void CancelBorder_MouseLeave(object sender, MouseEventArgs e)
    {
        AnimateBg(CancelBorder, _cancelRestColor, HoverOut);
    }

    private void Keep_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        Choice = DeleteChoice.KeepNotes;
        Close();
    }

    private void KeepBorder_MouseEnter(object sender, MouseEventArgs e)
    {
        AnimateBg(KeepBorder, Darken(_keepRestColor, 0.10f), HoverIn);
    }

    private void KeepBorder_MouseLeave(object sender, MouseEventArgs e)
    {
        AnimateBg(KeepBorder, _keepRestColor, HoverOut);
    }

    private void DeleteAll_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        Choice = DeleteChoice.DeleteAll;
        Close();
    }

    private void DeleteAllBorder_MouseEnter(object sender, MouseEventArgs e)
    {
        AnimateBg(DeleteAllBorder, Darken(_deleteAllRestColor, 0.15f), HoverIn);
    }

    private void DeleteAllBorder_MouseLeave(object sender, MouseEventArgs e)
    {
        AnimateBg(DeleteAllBorder, _deleteAllRestColor, HoverOut);
    }

    /// <summary>
    /// Each animation starts from the brush's current animated colour, so a hover that is
    /// interrupted reverses smoothly. HoldEnd keeps the target colour. A background that isn't a
    /// solid brush is left unchanged.
    /// </summary>
    private static void AnimateBg(Border border, Color to, Duration dur)
    {
        if (border.Background is SolidColorBrush brush)
        {
            brush.BeginAnimation(SolidColorBrush.ColorProperty,
                new ColorAnimation(to, dur) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }, FillBehavior = FillBehavior.HoldEnd });
        }
    }

    /// <summary>
    /// Subtracts (int)(255 × amount) from each channel and clamps at 0, and the result is always
    /// opaque. For example, an amount of 0.08 subtracts 20, so a channel of 200 becomes 180 and a
    /// channel of 10 becomes 0.
    /// </summary>
    private static Color Darken(Color c, float amount)
    {
        return Color.FromRgb(
            (byte)Math.Max(0, c.R - (int)(255 * amount)),
            (byte)Math.Max(0, c.G - (int)(255 * amount)),
            (byte)Math.Max(0, c.B - (int)(255 * amount)));
    }
}
