/*
 * Holds the persisted note model, the app's static lookup tables, the toolbar's one-click
 * wrappers, the ghost-trail timer tick and an image resize adorner, all as part of MainWindow. The
 * model types (folders, notes, attachments, snapshots, date chips, checklist entries and the
 * AppData root) are plain settable properties with defaults, so a new instance is already usable.
 * On each tick the ghost windows move as a chain: ghost 0 eases toward the base position and every
 * later ghost eases toward the one ahead of it. The adorner draws an outline and four corner
 * thumbs over an Image. Dragging a thumb writes new Width and Height to the image and rebuilds its
 * rounded-corner mask from the attached corner-radius property.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

#pragma warning disable CS0618, CS1998
namespace CysaTra
{
    public partial class MainWindow
    {
        // ============================================================
        // TRAIL GHOSTS — ghost windows easing after the main window
        // ============================================================
        private void OnTrailTick(object? sender, EventArgs e)
        {
            // With no ghosts left, the timer stops itself so it doesn't keep firing an empty tick;
            // nothing in this method restarts it.
            if (_trailGhosts.Count == 0) { _trailTimer?.Stop(); return; }
            // Assumes _trailPos has at least as many entries as _trailGhosts, with the same index
            // for the same ghost.
            for (int i = 0; i < _trailGhosts.Count; i++)
            {
                // Ghost i reads ghost i-1's position after it was already updated in this same
                // loop, so a movement passes down the chain within a single tick.
                double targetX = i == 0 ? _ghostBaseLeft : _trailPos[i - 1].L;
                double targetY = i == 0 ? _ghostBaseTop  : _trailPos[i - 1].T;
                // The easing factor drops with depth: 0.32, 0.25, 0.18, 0.11, then from i=4 on
                // 0.32-0.28=0.04 is raised to the 0.07 floor. Deeper ghosts therefore lag further
                // behind.
                double factor = Math.Max(0.07, 0.32 - i * 0.07);
                // Moves a fixed fraction of the remaining gap, e.g. x=100, target 200, factor 0.32
                // gives 132, and the next tick covers 32% of the remaining 68.
                double nx = _trailPos[i].L + (targetX - _trailPos[i].L) * factor;
                double ny = _trailPos[i].T + (targetY - _trailPos[i].T) * factor;
                // The new position is stored before the window moves, because the next ghost in
                // this loop uses it as its target.
                _trailPos[i] = (nx, ny);
                _trailGhosts[i].Left = nx;
                _trailGhosts[i].Top  = ny;
            }
        }
        /// <summary>
        /// Each new Folder gets a fresh GUID string as its Id; Expanded starts false.
        /// </summary>
        private class Folder { public string Id { get; set; } = Guid.NewGuid().ToString(); public string Name { get; set; } = "New Folder"; public bool Expanded { get; set; } }
        private class Attachment { public string Path { get; set; } = ""; }

        /// <summary>
        /// A new Note starts with a fresh GUID Id, the title "Untitled Note", empty content, no
        /// folder, no attachments, and Modified set to its creation time.
        /// </summary>
        private class Note
        {
            public string Id { get; set; } = Guid.NewGuid().ToString();
            public string Title { get; set; } = "Untitled Note";
            public string Content { get; set; } = "";
            /// <summary>
            /// DateTime.Now is local time, so Modified carries the machine's time zone rather than
            /// UTC.
            /// </summary>
            public DateTime Modified { get; set; } = DateTime.Now;

            public List<Attachment> Attachments { get; set; } = new();
            public string? FolderId { get; set; }
            public string FlowerEmoji { get; set; } = "";                // picked by user
            public string FlowerEmojiImageBase64 { get; set; } = "";     // custom image
            public bool ShowFlowerEmoji { get; set; } = true;            // master on/off
            public bool Pinned { get; set; } = false;
            public bool IsTemplate { get; set; } = false;
            public string? LinkedCalendarEventId { get; set; }
            /// <summary>
            /// Holds a comma-separated fallback list, the same form as the Family column of
            /// FontPickerOptions.
            /// </summary>
            public string TitleFontFamily { get; set; } = "Segoe UI Variable Display, Segoe UI";
            public Dictionary<string, double> ImageCornerRadii { get; set; } = new();
            public List<DateChipEntry> DateChips { get; set; } = new();
            public List<ChecklistEntry> ChecklistItems { get; set; } = new();
        }

        /// <summary>
        /// Places a chip by paragraph index and run index, so the entry points at whatever sits at
        /// those positions in the content's block and inline order.
        /// </summary>
        private class DateChipEntry { public int ParaIndex { get; set; } public int RunIndex { get; set; } public string IsoDate { get; set; } = ""; public string Label { get; set; } = ""; }
        /// <summary>
        /// Stores only a paragraph index and the checked state; the item's text lives in the note
        /// content itself.
        /// </summary>
        private class ChecklistEntry { public int ParaIndex { get; set; } public bool Checked { get; set; } }

        /// <summary>
        /// Root object for the persisted app state: folders, notes, window-button layout, theme,
        /// saved colours, snapshot history and the storage path. Theme defaults to "accent", and
        /// the custom accent and storage path default to empty strings.
        /// </summary>
        private class AppData
        {
            public List<Folder> Folders { get; set; } = new();
            public List<Note> Notes { get; set; } = new();
            public bool ButtonsOnRight { get; set; }
            public bool WindowsStyleButtons { get; set; }
            public List<string> CustomColors { get; set; } = new();
            public string Theme { get; set; } = "accent";
            public string CustomAccentHex { get; set; } = "";
            /// <summary>
            /// Each string key owns its own list of snapshots; an empty dictionary means no history
            /// yet.
            /// </summary>
            public Dictionary<string, List<NoteSnapshot>> History { get; set; } = new();
            public string CustomStoragePath { get; set; } = "";
        }

        /// <summary>
        /// A snapshot copies a title and content under its own GUID and creation time; IsManual
        /// defaults to false.
        /// </summary>
        private class NoteSnapshot
        {
            public string Id { get; set; } = Guid.NewGuid().ToString();
            public DateTime Timestamp { get; set; } = DateTime.Now;
            public string Content { get; set; } = "";
            public string Title { get; set; } = "";
            public bool IsManual { get; set; }
        }



        /// <summary>
        /// Detects date-like text in five named forms: iso (four digits, two digits, two digits
        /// joined by hyphens), slash (one or two digits twice, with an optional 2 to 4 digit year),
        /// mnd (month name or abbreviation, optional dot, day with optional ordinal and year, e.g.
        /// "Mar 3rd"), dnm (day then month, e.g. "3rd March") and rel (today, tomorrow, next
        /// weekday). IgnoreCase lets "TODAY" match, and the \b on each side keeps matches off word
        /// fragments. It checks shape only, so "99/99" still matches the slash group.
        /// </summary>
        private static readonly Regex DateChipRegex = new(
            @"\b(?:(?<iso>\d{4}-\d{2}-\d{2})|(?<slash>\d{1,2}/\d{1,2}(?:/\d{2,4})?)|(?<mnd>(?:Jan(?:uary)?|Feb(?:ruary)?|Mar(?:ch)?|Apr(?:il)?|May|Jun(?:e)?|Jul(?:y)?|Aug(?:ust)?|Sep(?:tember)?|Oct(?:ober)?|Nov(?:ember)?|Dec(?:ember)?)\.?\s+\d{1,2}(?:st|nd|rd|th)?(?:,?\s+\d{4})?)|(?<dnm>\d{1,2}(?:st|nd|rd|th)?\s+(?:Jan(?:uary)?|Feb(?:ruary)?|Mar(?:ch)?|Apr(?:il)?|May|Jun(?:e)?|Jul(?:y)?|Aug(?:ust)?|Sep(?:tember)?|Oct(?:ober)?|Nov(?:ember)?|Dec(?:ember)?))|(?<rel>today|tomorrow|next\s+(?:Monday|Tuesday|Wednesday|Thursday|Friday|Saturday|Sunday)))\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Resolves to a CysaTra folder inside the current user's roaming application-data
        /// directory.
        /// </summary>
        private static readonly string DefaultStorageDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CysaTra");
        /// <summary>
        /// Fades in over 200 ms and out over a slightly longer 280 ms.
        /// </summary>
        private static readonly Duration FadeInDur = new(TimeSpan.FromMilliseconds(200));
        private static readonly Duration FadeOutDur = new(TimeSpan.FromMilliseconds(280));
        /// <summary>
        /// The grey rest colour is shared by all three window buttons; each button has its own
        /// active colour below.
        /// </summary>
        private static readonly Color StoplightRest = Color.FromRgb(0xAA, 0xAA, 0xAA);
        private static readonly Color CloseActive = Color.FromRgb(0xFF, 0x5F, 0x57);
        private static readonly Color MinimizeActive = Color.FromRgb(0xFE, 0xBC, 0x2E);
        private static readonly Color MaximizeActive = Color.FromRgb(0x28, 0xC9, 0x41);

        // Flower emoji choices.
        private static readonly string[] FlowerEmojiOptions =
            { "🌸", "🌺", "🌹", "🌷", "🌻", "🌼", "🪻", "💐" };

        // System fonts offered in the font-family picker.
        private static readonly (string Name, string Family, string Category)[] FontPickerOptions =
        {
            ("Segoe UI",         "Segoe UI Variable Text, Segoe UI", "Sans-serif"),
            ("Segoe UI Light",   "Segoe UI Light, Segoe UI",          "Sans-serif"),
            ("Arial",            "Arial", "Sans-serif"),
            ("Calibri",          "Calibri", "Sans-serif"),
            ("Tahoma",           "Tahoma", "Sans-serif"),
            ("Verdana",          "Verdana", "Sans-serif"),
            ("Trebuchet MS",     "Trebuchet MS", "Sans-serif"),
            ("Gill Sans",        "Gill Sans MT, Gill Sans", "Sans-serif"),
            ("Georgia",          "Georgia", "Serif"),
            ("Times New Roman",  "Times New Roman", "Serif"),
            ("Garamond",         "Garamond", "Serif"),
            ("Palatino",         "Palatino Linotype, Palatino", "Serif"),
            ("Book Antiqua",     "Book Antiqua", "Serif"),
            ("Cambria",          "Cambria", "Serif"),
            ("Cascadia Code",    "Cascadia Code, Consolas, Courier New", "Monospace"),
            ("Consolas",         "Consolas", "Monospace"),
            ("Courier New",      "Courier New", "Monospace"),
            ("Lucida Console",   "Lucida Console", "Monospace"),
            ("Impact",           "Impact", "Display"),
            ("Comic Sans",       "Comic Sans MS", "Display"),
            ("Segoe Script",     "Segoe Script", "Display"),
            ("Brush Script",     "Brush Script MT", "Display"),
        };

        // Attached properties used by inline images.
        private static readonly DependencyProperty TelvatorImageWiredProperty =
            DependencyProperty.RegisterAttached("TelvatorImageWired", typeof(bool), typeof(MainWindow),
                new PropertyMetadata(false));
        /// <summary>
        /// The default of 0.0 means square corners and makes the adorner's unboxing cast safe on
        /// images that never had the property set.
        /// </summary>
        private static readonly DependencyProperty TelvatorImageCornerRadiusProperty =
            DependencyProperty.RegisterAttached("TelvatorImageCornerRadius", typeof(double), typeof(MainWindow),
                new PropertyMetadata(0.0));
        private static readonly DependencyProperty TelvatorImageShadowProperty =
            DependencyProperty.RegisterAttached("TelvatorImageShadow", typeof(bool), typeof(MainWindow),
                new PropertyMetadata(false));

        /// <summary>
        /// Six named families, each with six named colours arranged in rows.
        /// </summary>
        private static readonly (string Family, (string Name, Color Color)[] Colors)[] SharedPalettes = new[]
        {
            ("Ink & Paper",
                new[] { ("Jet", Color.FromRgb(0x21,0x21,0x21)), ("Graphite", Color.FromRgb(0x48,0x48,0x48)),
                        ("Ash", Color.FromRgb(0x8C,0x8C,0x8C)), ("Silver", Color.FromRgb(0xC8,0xC8,0xC8)),
                        ("Cream", Color.FromRgb(0xFA,0xF4,0xE5)), ("Parchment", Color.FromRgb(0xEE,0xE4,0xD0)) }),
            ("Forest & Earth",
                new[] { ("Soil", Color.FromRgb(0x4A,0x33,0x24)), ("Chestnut", Color.FromRgb(0x78,0x4D,0x2E)),
                        ("Clay", Color.FromRgb(0xB0,0x71,0x46)), ("Moss", Color.FromRgb(0x58,0x78,0x44)),
                        ("Fern", Color.FromRgb(0x34,0x5D,0x37)), ("Pine", Color.FromRgb(0x1C,0x3C,0x28)) }),
            ("Ocean & Sky",
                new[] { ("Midnight", Color.FromRgb(0x12,0x20,0x4A)), ("Navy", Color.FromRgb(0x1C,0x3C,0x7E)),
                        ("Cobalt", Color.FromRgb(0x1E,0x64,0xC8)), ("Horizon", Color.FromRgb(0x50,0xA0,0xD2)),
                        ("Mist", Color.FromRgb(0xAA,0xD2,0xE6)), ("Foam", Color.FromRgb(0xDC,0xEE,0xF5)) }),
            ("Rose & Dusk",
                new[] { ("Burgundy", Color.FromRgb(0x70,0x1A,0x28)), ("Brick", Color.FromRgb(0xAC,0x3A,0x32)),
                        ("Terracotta", Color.FromRgb(0xC4,0x64,0x48)), ("Dusty Rose", Color.FromRgb(0xC4,0x94,0x8E)),
                        ("Blush", Color.FromRgb(0xE8,0xC4,0xC0)), ("Peach", Color.FromRgb(0xF8,0xDE,0xC8)) }),
            ("Violet & Plum",
                new[] { ("Obsidian", Color.FromRgb(0x1E,0x10,0x32)), ("Plum", Color.FromRgb(0x58,0x20,0x64)),
                        ("Mulberry", Color.FromRgb(0x8C,0x34,0x82)), ("Mauve", Color.FromRgb(0xB0,0x78,0xB4)),
                        ("Wisteria", Color.FromRgb(0xD2,0xAA,0xDC)), ("Lavender", Color.FromRgb(0xE8,0xD6,0xF0)) }),
            ("Pastels",
                new[] { ("Butter", Color.FromRgb(0xFF,0xF2,0xAE)), ("Mint", Color.FromRgb(0xBC,0xF0,0xD2)),
                        ("Baby Blue", Color.FromRgb(0xBA,0xDC,0xFC)), ("Lilac", Color.FromRgb(0xD8,0xC4,0xF8)),
                        ("Rose Quartz", Color.FromRgb(0xF8,0xC4,0xCC)), ("Apricot", Color.FromRgb(0xFF,0xD8,0xB2)) })
        };

        /// <summary>
        /// ?. returns null for a null button, and the result is null whenever the content isn't a
        /// Path.
        /// </summary>
        internal static System.Windows.Shapes.Path? GetButtonIconPath(Button btn) => btn?.Content as System.Windows.Shapes.Path;

        // ============================================================
        // TOOLBAR ONE-CLICK ACTIONS
        // ============================================================
        // Each toolbar action runs the matching formatting command directly.
        private void Format_H1_Click() => SetBlockType(BlockType.H1);
        private void Format_H2_Click() => SetBlockType(BlockType.H2);
        private void Format_H3_Click() => SetBlockType(BlockType.H3);
        private void Format_Paragraph_Click() => SetBlockType(BlockType.Paragraph);
        /// <summary>
        /// These built-in editing commands target NoteContentBox, so they act on its current
        /// selection or caret.
        /// </summary>
        private void Format_Bold_Click() => EditingCommands.ToggleBold.Execute(null, NoteContentBox);
        private void Format_Italic_Click() => EditingCommands.ToggleItalic.Execute(null, NoteContentBox);
        private void Format_Underline_Click() => EditingCommands.ToggleUnderline.Execute(null, NoteContentBox);
        /// <summary>
        /// Passes null sender and args to reuse the event-handler signature.
        /// </summary>
        private void Format_Strikethrough_Click() => Format_Strikethrough(null, null);
        /// <summary>
        /// false opens the picker for the text (foreground) colour, true for the highlight
        /// (background) colour.
        /// </summary>
        private void Format_ForegroundColor_Click() => OpenSlashColorPicker(false);
        private void Format_BackgroundColor_Click() => OpenSlashColorPicker(true);
        private void Format_Bullets_Click() => SetBlockType(BlockType.BulletList);
        private void Format_Numbered_Click() => SetBlockType(BlockType.NumberedList);
        private void Format_Checklist_Click() => SetBlockType(BlockType.Checklist);
        private void Format_Divider_Click() => InsertDivider();
        private void Format_Quote_Click() => SetBlockType(BlockType.Quote);
        private void Format_Code_Click() => SetBlockType(BlockType.Code);
        private void Format_Table_Click() => InsertTableWithPrompt();
        private void Format_NoteLink_Click() => TriggerNoteLinkFromSlash();
        private void Format_InsertImage_Click() => Format_InsertImage(null, null);
        private void Format_AttachFile_Click() => AttachDocuments();

        // ============================================================
        // IMAGE RESIZE ADORNER — accent outline plus four corner handles
        // ============================================================
        private sealed class ImageResizeAdorner : Adorner
        {
            /// <summary>
            /// Owns the outline and the four thumbs as this adorner's visual children;
            /// VisualChildrenCount and GetVisualChild expose them to WPF.
            /// </summary>
            private readonly VisualCollection _visuals;
            private readonly Border _outline;
            private readonly Thumb _tl;
            private readonly Thumb _tr;
            private readonly Thumb _bl;
            private readonly Thumb _br;
            private readonly Image _img;
            private readonly SolidColorBrush _accent;

            public ImageResizeAdorner(Image adorned, SolidColorBrush accent, SolidColorBrush pillBg) : base(adorned)
            {
                _img = adorned;
                _accent = accent;
                _visuals = new VisualCollection(this);
                // The outline is the accent at alpha 180, and its radius is reduced by its 1.5
                // thickness so it sits inside the rounded image, e.g. 12 becomes 10.5, clamped at
                // 0. It ignores hit testing, so clicks reach the thumbs and the image.
                _outline = new Border
                {
                    BorderBrush = new SolidColorBrush(Color.FromArgb(180, accent.Color.R, accent.Color.G, accent.Color.B)),
                    BorderThickness = new Thickness(1.5),
                    CornerRadius = new CornerRadius(Math.Max(0, GetCornerRadius() - 1.5)),
                    Background = Brushes.Transparent,
                    IsHitTestVisible = false
                };
                _visuals.Add(_outline);

                _tl = MakeHandle(Cursors.SizeNWSE);
                _tr = MakeHandle(Cursors.SizeNESW);
                _bl = MakeHandle(Cursors.SizeNESW);
                _br = MakeHandle(Cursors.SizeNWSE);

                // The left and top handles negate the drag so that dragging outward grows the
                // image, e.g. dragging the top-left handle 10 px left gives dx=+10. The aspect
                // ratio is locked unless Shift is held. Only Width and Height change, never the
                // image's position.
                _tl.DragDelta += (_, e) => Resize(-e.HorizontalChange, -e.VerticalChange, !Shift());
                _tr.DragDelta += (_, e) => Resize(e.HorizontalChange, -e.VerticalChange, !Shift());
                _bl.DragDelta += (_, e) => Resize(-e.HorizontalChange, e.VerticalChange, !Shift());
                _br.DragDelta += (_, e) => Resize(e.HorizontalChange, e.VerticalChange, !Shift());

                // Thumbs are added after the outline, so they render above it.
                foreach (var thumb in AllThumbs())
                    _visuals.Add(thumb);
            }

            private Thumb MakeHandle(Cursor cursor)
            {
                var thumb = new Thumb { Width = 16, Height = 16, Cursor = cursor };
                // The template tree is only a factory until the template is applied, so the Border
                // is styled in Loaded after FindName("root") can locate the real instance.
                var root = new FrameworkElementFactory(typeof(Border), "root");
                thumb.Template = new ControlTemplate(typeof(Thumb)) { VisualTree = root };
                thumb.Loaded += (_, _) =>
                {
                    if (thumb.Template.FindName("root", thumb) is not Border border) return;
                    border.Width = 16;
                    border.Height = 16;
                    // A radius of 8 on a 16×16 border turns the handle into a circle.
                    border.CornerRadius = new CornerRadius(8);
                    border.Background = new SolidColorBrush(_accent.Color);
                    border.BorderBrush = Brushes.White;
                    border.BorderThickness = new Thickness(2.5);
                    border.Effect = new DropShadowEffect
                    {
                        BlurRadius = 24,
                        ShadowDepth = 4,
                        Direction = 270,
                        Color = Colors.Black,
                        Opacity = 0.1,
                        RenderingBias = RenderingBias.Quality
                    };
                };
                AttachHoverScale(thumb, 1.3);
                return thumb;
            }

            private static void AttachHoverScale(Thumb t, double hoverScale)
            {
                // A centred origin makes the hover scale grow the handle evenly around its middle.
                t.RenderTransformOrigin = new Point(0.5, 0.5);
                t.RenderTransform = new ScaleTransform(1, 1);

                void AnimateTo(double to, double ms)
                {
                    var scale = (ScaleTransform)t.RenderTransform;
                    // HoldEnd keeps the final scale after the animation finishes. Starting a new
                    // animation on the same property hands off from the current animated value, so
                    // a quick enter and leave doesn't jump.
                    var anim = new DoubleAnimation(to, new Duration(TimeSpan.FromMilliseconds(ms)))
                    {
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                        FillBehavior = FillBehavior.HoldEnd
                    };
                    scale.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
                    // The Y axis gets its own clone so the two axes run as separate timelines.
                    scale.BeginAnimation(ScaleTransform.ScaleYProperty, anim.Clone());
                }

                t.MouseEnter += (_, _) => AnimateTo(hoverScale, 120);
                t.MouseLeave += (_, _) => AnimateTo(1, 180);
            }

            private IEnumerable<Thumb> AllThumbs()
            {
                yield return _tl;
                yield return _tr;
                yield return _bl;
                yield return _br;
            }

            /// <summary>
            /// Either Shift key counts.
            /// </summary>
            private static bool Shift() => Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);

            private double GetCornerRadius() => (double)_img.GetValue(TelvatorImageCornerRadiusProperty);

            private void Resize(double dx, double dy, bool lockAspect)
            {
                // Uses the explicit Width when it is set and positive (NaN means unset), otherwise
                // the laid-out ActualWidth. If both sizes are still zero before layout, the resize
                // does nothing.
                double width = !double.IsNaN(_img.Width) && _img.Width > 0 ? _img.Width : _img.ActualWidth;
                double height = !double.IsNaN(_img.Height) && _img.Height > 0 ? _img.Height : _img.ActualHeight;
                if (width <= 0 || height <= 0) return;

                // Example: 200×100 gives an aspect of 2, and a bottom-right drag of dx=+40 with
                // the ratio locked gives 240×120. With Shift held, the height follows dy instead.
                double aspect = width / height;
                double newW = Math.Max(32, width + dx);
                // In locked mode dy is ignored, and each side is kept at least 32, e.g. width 32
                // at aspect 2 would give 16, which is raised to 32.
                double newH = lockAspect ? Math.Max(32, newW / aspect) : Math.Max(32, height + dy);
                Apply(newW, newH);
            }

            private void Apply(double newW, double newH)
            {
                _img.Width = newW;
                _img.Height = newH;
                double radius = GetCornerRadius();
                // The rounded mask depends on the current size, so it is rebuilt on every resize.
                // Clip is cleared in both branches, leaving the opacity mask as the only thing
                // that rounds the corners.
                if (radius > 0)
                {
                    _img.Clip = null;
                    ApplyRoundedOpacityMask(_img, newW, newH, radius);
                }
                else
                {
                    _img.Clip = null;
                    _img.OpacityMask = null;
                }
                // Keeps the outline's inset radius in step with the image's radius.
                _outline.CornerRadius = new CornerRadius(Math.Max(0, radius - 1.5));
            }

            protected override int VisualChildrenCount => _visuals.Count;

            protected override Visual GetVisualChild(int index) => _visuals[index];

            /// <summary>
            /// The outline fills the adorned size, and each 16 px handle is offset by -8 so its
            /// centre sits exactly on a corner.
            /// </summary>
            protected override Size ArrangeOverride(Size sz)
            {
                _outline.Arrange(new Rect(0, 0, sz.Width, sz.Height));
                _tl.Arrange(new Rect(-8, -8, 16, 16));
                _tr.Arrange(new Rect(sz.Width - 8, -8, 16, 16));
                _bl.Arrange(new Rect(-8, sz.Height - 8, 16, 16));
                _br.Arrange(new Rect(sz.Width - 8, sz.Height - 8, 16, 16));
                return sz;
            }
        }
    }
}
