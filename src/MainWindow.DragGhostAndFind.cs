/*
 * Draws floating, click-through preview windows of notes that follow the cursor during a drag, and
 * runs a find-and-replace bar over the rich-text note editor. A drag shows one tilted ghost card
 * under the cursor plus up to four fanned trail cards. A 16 ms timer eases the trail cards toward
 * a base point that UpdateTrailGhosts moves, and every ghost window fades out and closes itself
 * when hidden. Find flattens the editor document into a string with one TextPointer per character
 * and searches it case-insensitively. Each hit's range and earlier background go into
 * _findMatches, and stepping, highlighting, scrolling and replacing all reach that list through
 * _findMatchIndex. Highlights are removed before the matches are rebuilt or the note is synced,
 * and every background change is made while _ignoreTextChange is raised.
 */
namespace CysaTra {
    public partial class MainWindow : System.Windows.Window {
        /// <summary>
        /// Builds a one-note preview card and shows it in its own borderless, topmost window,
        /// placed so the point where the note was grabbed stays under the cursor. Any earlier ghost
        /// is faded out first. From the position formula, grabOffset is in device-independent units
        /// measured from the card's top-left corner.
        /// </summary>
        private void ShowDragGhost(MainWindow.Note note, System.Windows.Point grabOffset)
        {
            HideDragGhost();

            var ff = new System.Windows.Media.FontFamily("Segoe UI Variable Text, Segoe UI");
            // The brushes are cast straight to SolidColorBrush, so a brush of another type stored
            // under one of these keys throws InvalidCastException here.
            var primaryText = (System.Windows.Media.SolidColorBrush)Resources["PrimaryText"];
            var secondaryText = (System.Windows.Media.SolidColorBrush)Resources["SubtleText"];
            var cardBg = (System.Windows.Media.SolidColorBrush)Resources["NoteCardBackground"];

            // Title
            var titleText = new System.Windows.Controls.TextBlock
            {
                Text = note.Title,
                FontFamily = ff,
                FontSize = 13,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = primaryText,
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                MaxWidth = 190
            };

            // Preview body
            var bodyText = new System.Windows.Controls.TextBlock
            {
                Text = PlainText(note.Content),
                FontFamily = ff,
                FontSize = 11,
                Foreground = secondaryText,
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                MaxWidth = 190,
                MaxHeight = 32,
                Margin = new System.Windows.Thickness(0, 3, 0, 0)
            };

            var panel = new System.Windows.Controls.StackPanel();
            panel.Children.Add(titleText);
            // The body line is added only when the content gives non-blank plain text, so a
            // title-only note gets a shorter card.
            if (!string.IsNullOrWhiteSpace(bodyText.Text))
                panel.Children.Add(bodyText);

            // Mini card
            var card = new System.Windows.Controls.Border
            {
                Background = cardBg,
                CornerRadius = new System.Windows.CornerRadius(14),
                Child = panel,
                Padding = new System.Windows.Thickness(14, 11, 14, 11),
                MinWidth = 160,
                Effect = null   // shadow goes on bg border to avoid render artifacts
            };

            // Outer bg border gives compositor enough of a surface to render shadow correctly
            var bg = new System.Windows.Controls.Border
            {
                Background = System.Windows.Media.Brushes.Transparent,
                Child = card,
                Padding = new System.Windows.Thickness(12),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 24,
                    ShadowDepth = 4,
                    Direction = 270,
                    Color = System.Windows.Media.Colors.Black,
                    Opacity = 0.10,
                    RenderingBias = System.Windows.Media.Effects.RenderingBias.Quality
                }
            };

            // Position so grab point stays under cursor (account for bg Padding = 12)
            if (!GetCursorPos(out var p)) return;
            // GetCursorPos reports physical pixels while Window.Left and Top use
            // device-independent units, so the cursor is divided by this window's DPI scale, or by
            // 1 when there is no presentation source. At 150% scaling a cursor at x=1500 becomes
            // 1000, and with grabOffset.X=40 the ghost's Left is 1000-40-12=948.
            var src = System.Windows.PresentationSource.FromVisual(this);
            double scaleX = src?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
            double scaleY = src?.CompositionTarget?.TransformToDevice.M22 ?? 1.0;

            // Opacity starts at 0 so the window only appears through the fade-in. IsHitTestVisible
            // is off and SizeToContent lets the card decide the window size.
            _dragGhost = new System.Windows.Window
            {
                WindowStyle = System.Windows.WindowStyle.None,
                AllowsTransparency = true,
                Background = System.Windows.Media.Brushes.Transparent,
                ShowInTaskbar = false,
                Topmost = true,
                IsHitTestVisible = false,
                SizeToContent = System.Windows.SizeToContent.WidthAndHeight,
                Left = (p.X / scaleX) - grabOffset.X - 12,
                Top  = (p.Y / scaleY) - grabOffset.Y - 12,
                Opacity = 0,
                Content = bg
            };

            // Slight tilt for depth — rotate the stable bg border, not the animating card
            bg.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
            bg.RenderTransform = new System.Windows.Media.RotateTransform(-2.5);

            _dragGhost.Show();
            // The native handle exists only once the window has been shown, so the extended style
            // is changed after Show. Adding WS_EX_LAYERED and WS_EX_TRANSPARENT lets mouse input
            // pass through the ghost to whatever lies under the cursor.
            var hwnd = new System.Windows.Interop.WindowInteropHelper(_dragGhost).Handle;
            int ex = GetWindowLong(hwnd, GWL_EXSTYLE);
            SetWindowLong(hwnd, GWL_EXSTYLE, ex | WS_EX_LAYERED | WS_EX_TRANSPARENT);

            // Soft fade-in animation
            var anim = new System.Windows.Media.Animation.DoubleAnimation(
                0, 0.88, new System.Windows.Duration(System.TimeSpan.FromMilliseconds(130)))
            { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } };
            // The fade stops at 0.88 rather than full opacity, so the ghost stays slightly
            // see-through.
            _dragGhost.BeginAnimation(System.Windows.UIElement.OpacityProperty, anim);
        }

        /// <summary>
        /// The field is cleared before the fade, so a following ShowDragGhost can create a new
        /// ghost at once while the old one is still fading. The fade starts from the current
        /// opacity, which may be partway through the fade-in, and the window closes only when the
        /// 120 ms fade completes. Returns at once when no ghost is shown.
        /// </summary>
        private void HideDragGhost()
        {
            if (_dragGhost == null) return;
            var toClose = _dragGhost;
            _dragGhost = null;

            var fade = new System.Windows.Media.Animation.DoubleAnimation(
                toClose.Opacity, 0, new System.Windows.Duration(System.TimeSpan.FromMilliseconds(120)))
            { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn } };
            fade.Completed += (_, _) => toClose.Close();
            toClose.BeginAnimation(System.Windows.UIElement.OpacityProperty, fade);
        }

        /// <summary>
        /// Shows up to four extra notes as cards stacked behind the drag ghost and starts a timer
        /// that makes them trail the cursor. Notes past the fourth get no card. The base point is
        /// worked out the same way as the main ghost's position.
        /// </summary>
        private void ShowTrailGhosts(System.Collections.Generic.List<MainWindow.Note> extras, System.Windows.Point grabOffset)
        {
            HideTrailGhosts();
            // _trailPos holds one (L, T) pair for each window in _trailGhosts, at the same index,
            // so the loop below fills both lists together.
            _trailPos.Clear();

            // If the cursor position cannot be read, neither windows nor the timer are created and
            // both lists stay empty.
            if (!GetCursorPos(out var p)) return;
            var src = System.Windows.PresentationSource.FromVisual(this);
            double scaleX = src?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
            double scaleY = src?.CompositionTarget?.TransformToDevice.M22 ?? 1.0;

            _ghostBaseLeft = (p.X / scaleX) - grabOffset.X - 12;
            _ghostBaseTop  = (p.Y / scaleY) - grabOffset.Y - 12;

            int count = System.Math.Min(extras.Count, 4);
            for (int i = 0; i < count; i++)
            {
                var note = extras[i];

                // Each card repeats the layout of the card in ShowDragGhost, with the body line
                // added only when it is non-blank.
                var ff = new System.Windows.Media.FontFamily("Segoe UI Variable Text, Segoe UI");
                var primaryText   = (System.Windows.Media.SolidColorBrush)Resources["PrimaryText"];
                var secondaryText = (System.Windows.Media.SolidColorBrush)Resources["SubtleText"];
                var cardBgBrush   = (System.Windows.Media.SolidColorBrush)Resources["NoteCardBackground"];

                var titleText = new System.Windows.Controls.TextBlock
                {
                    Text = note.Title, FontFamily = ff, FontSize = 13,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    Foreground = primaryText,
                    TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                    MaxWidth = 190
                };

                var panel = new System.Windows.Controls.StackPanel();
                panel.Children.Add(titleText);

                var body = PlainText(note.Content);
                if (!string.IsNullOrWhiteSpace(body))
                {
                    panel.Children.Add(new System.Windows.Controls.TextBlock
                    {
                        Text = body, FontFamily = ff, FontSize = 11,
                        Foreground = secondaryText,
                        TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                        MaxWidth = 190, MaxHeight = 32,
                        Margin = new System.Windows.Thickness(0, 3, 0, 0)
                    });
                }

                var card = new System.Windows.Controls.Border
                {
                    Background = cardBgBrush,
                    CornerRadius = new System.Windows.CornerRadius(14),
                    Child = panel,
                    Padding = new System.Windows.Thickness(14, 11, 14, 11),
                    MinWidth = 160, Effect = null
                };

                // Scale down and slightly offset-rotate each subsequent ghost for fan effect
                double scaleV = 1.0 - ((i + 1) * 0.04);
                // For i = 0..3 the scale is 0.96, 0.92, 0.88 and 0.84. The angle alternates sign
                // while growing: +3, -4.5, +6 and -7.5 degrees, so the cards fan out to both
                // sides.
                double angle  = (i % 2 == 0 ? 1 : -1) * (3.0 + i * 1.5);

                // Scale is applied before rotation, and both act around the bg centre set by
                // RenderTransformOrigin.
                var transformGroup = new System.Windows.Media.TransformGroup();
                transformGroup.Children.Add(new System.Windows.Media.ScaleTransform(scaleV, scaleV));
                transformGroup.Children.Add(new System.Windows.Media.RotateTransform(angle));

                // bg holds the stable transform; card inside animates independently
                var bg = new System.Windows.Controls.Border
                {
                    Background = System.Windows.Media.Brushes.Transparent,
                    Child = card,
                    Padding = new System.Windows.Thickness(12),
                    RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
                    RenderTransform = transformGroup,
                    Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        BlurRadius = 24, ShadowDepth = 4, Direction = 270,
                        Color = System.Windows.Media.Colors.Black, Opacity = 0.10,
                        RenderingBias = System.Windows.Media.Effects.RenderingBias.Quality
                    }
                };

                var win = new System.Windows.Window
                {
                    WindowStyle = System.Windows.WindowStyle.None,
                    AllowsTransparency = true,
                    Background = System.Windows.Media.Brushes.Transparent,
                    ShowInTaskbar = false, Topmost = true,
                    IsHitTestVisible = false,
                    SizeToContent = System.Windows.SizeToContent.WidthAndHeight,
                    Left = _ghostBaseLeft, Top = _ghostBaseTop,
                    Opacity = 0,
                    Content = bg
                };
                // Each trail window gets the same click-through extended style as the main ghost,
                // which is also set only after Show because the handle is needed.
                win.Show();
                var hwnd = new System.Windows.Interop.WindowInteropHelper(win).Handle;
                int exStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
                SetWindowLong(hwnd, GWL_EXSTYLE, exStyle | WS_EX_LAYERED | WS_EX_TRANSPARENT);

                // Cards further back are fainter and start later: for i = 0..3 the peak opacity is
                // 0.75, 0.61, 0.47 and 0.33, and the start delays are 0, 35, 70 and 105 ms.
                double maxOp = System.Math.Max(0.18, 0.75 - (i * 0.14));
                var fadeIn = new System.Windows.Media.Animation.DoubleAnimation(
                    0, maxOp, new System.Windows.Duration(System.TimeSpan.FromMilliseconds(140)))
                {
                    BeginTime = System.TimeSpan.FromMilliseconds(i * 35),
                    EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
                };
                win.BeginAnimation(System.Windows.UIElement.OpacityProperty, fadeIn);

                _trailGhosts.Add(win);
                // Every card starts at the base point, so the trail stays collapsed until the base
                // moves.
                _trailPos.Add((_ghostBaseLeft, _ghostBaseTop));
            }

            // A 16 ms interval gives about 60 position updates per second.
            _trailTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = System.TimeSpan.FromMilliseconds(16)
            };

            _trailTimer.Tick += (_, _) =>
            {
                // The timer stops itself once the window list has been emptied.
                if (_trailGhosts.Count == 0) { _trailTimer?.Stop(); return; }

                for (int idx = 0; idx < _trailGhosts.Count; idx++)
                {
                    // Card 0 chases the base point. Each later card chases the position the card
                    // before it reached earlier in this same tick, so the cards form a chain.
                    double targetL = idx == 0 ? _ghostBaseLeft : _trailPos[idx - 1].L;
                    double targetT = idx == 0 ? _ghostBaseTop  : _trailPos[idx - 1].T;
                    // Each ghost further back follows more lazily
                    double follow = System.Math.Max(0.07, 0.32 - idx * 0.07);
                    // Each tick moves a card a fixed share of its remaining distance. For idx 0..3
                    // the share is 0.32, 0.25, 0.18 and 0.11. If the base jumps 100 units right,
                    // card 0 moves 32 on the first tick and 21.76 on the next.
                    double newL = _trailPos[idx].L + (targetL - _trailPos[idx].L) * follow;
                    double newT = _trailPos[idx].T + (targetT - _trailPos[idx].T) * follow;
                    // The smoothed position is stored before it is applied to the window, so the
                    // next tick continues from it.
                    _trailPos[idx] = (newL, newT);
                    _trailGhosts[idx].Left = newL;
                    _trailGhosts[idx].Top  = newT;
                }
            };
            _trailTimer.Start();
        }

        /// <summary>
        /// Only records the new base point; the trail windows move toward it on later timer ticks
        /// rather than at once.
        /// </summary>
        private void UpdateTrailGhosts(double baseLeft, double baseTop)
        {
            _ghostBaseLeft = baseLeft;
            _ghostBaseTop  = baseTop;
        }

        /// <summary>
        /// Stops the trail timer, then fades each trail window out from its current opacity over
        /// 110 ms and closes it when its fade completes. Each Completed handler captures its own
        /// loop window.
        /// </summary>
        private void HideTrailGhosts()
        {
            _trailTimer?.Stop();
            _trailTimer = null;
            _trailPos.Clear();

            foreach (var win in System.Linq.Enumerable.ToList(_trailGhosts))
            {
                var fade = new System.Windows.Media.Animation.DoubleAnimation(
                    win.Opacity, 0, new System.Windows.Duration(System.TimeSpan.FromMilliseconds(110)))
                {
                    EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn }
                };
                fade.Completed += (_, _) => win.Close();
                win.BeginAnimation(System.Windows.UIElement.OpacityProperty, fade);
            }
            // The list is emptied at once while the windows are still fading, so a following
            // ShowTrailGhosts starts with empty lists.
            _trailGhosts.Clear();
        }

        /// <summary>
        /// Slides the find bar down from 32 units above its resting place and focuses the find box.
        /// When focusReplace is true, it opens the replace row as well and focuses the replace box
        /// instead. It then searches with whatever text the find box holds.
        /// </summary>
        private void OpenFindBar(bool focusReplace)
        {
            FindBarPanel.Visibility = System.Windows.Visibility.Visible;
            // Slide-in animation
            var slideIn = new System.Windows.Media.Animation.DoubleAnimation(-32, 0,
                new System.Windows.Duration(System.TimeSpan.FromMilliseconds(200)))
            { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut },
              FillBehavior = System.Windows.Media.Animation.FillBehavior.HoldEnd };
            // HoldEnd keeps the bar at 0 after the slide until CloseFindBar replaces this
            // animation.
            FindBarSlide.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, slideIn);

            if (focusReplace)
            {
                _replaceRowOpen = true;
                ReplaceRowBorder.Visibility = System.Windows.Visibility.Visible;
                // The toggle is marked as on with a new brush of the accent colour. CloseFindBar
                // and ReplaceToggle_Click set it back to the pill colour the same way.
                ReplaceToggleBtn.Background = new System.Windows.Media.SolidColorBrush(((System.Windows.Media.SolidColorBrush)Resources["AccentBrush"]).Color);
                // Focus is queued at Input priority instead of being set at once, so it runs after
                // the dispatcher has handled pending layout for the panel just made visible.
                // SelectAll then lets typing overwrite the earlier text.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new System.Action(() =>
                {
                    ReplaceBox.Focus();
                    ReplaceBox.SelectAll();
                }));
            }
            else
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new System.Action(() =>
                {
                    FindBox.Focus();
                    FindBox.SelectAll();
                }));
            }
            // With an empty find box, RunFind only clears the match label.
            RunFind();
        }

        /// <summary>
        /// Clearing the highlights has to come before _findMatches.Clear, since the saved ranges
        /// and their original backgrounds live only in that list.
        /// </summary>
        private void CloseFindBar()
        {
            _replaceRowOpen = false;
            ClearFindHighlights();
            _findMatches.Clear();
            FindMatchCount.Text = "";
            FindBox.Text = "";
            ReplaceBox.Text = "";
            ReplaceRowBorder.Visibility = System.Windows.Visibility.Collapsed;
            ReplaceToggleBtn.Background = new System.Windows.Media.SolidColorBrush(((System.Windows.Media.SolidColorBrush)Resources["PillBackground"]).Color);
            // Slide-out animation
            var slideOut = new System.Windows.Media.Animation.DoubleAnimation(0, -32,
                new System.Windows.Duration(System.TimeSpan.FromMilliseconds(160)))
            { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn },
              FillBehavior = System.Windows.Media.Animation.FillBehavior.HoldEnd };
            // When the slide-out ends, the bar is collapsed and the held animation removed.
            // Without the animation, Y falls back to its local value, which is set to -32 so the
            // next OpenFindBar slides in from the same hidden place.
            slideOut.Completed += (_, _) =>
            {
                FindBarPanel.Visibility = System.Windows.Visibility.Collapsed;
                FindBarSlide.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, null);
                FindBarSlide.Y = -32;
            };
            FindBarSlide.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, slideOut);
            // Focus returns to the editor at once, without waiting for the slide to finish.
            NoteContentBox.Focus();
        }

        /// <summary>
        /// The mouse event is marked handled so it does not bubble on to parent elements.
        /// </summary>
        private void FindClose_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true;
            CloseFindBar();
        }

        private void ReplaceToggle_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true;
            // Flips the replace row. Focus moves to the replace box only when the row opens,
            // queued at Input priority as in OpenFindBar.
            _replaceRowOpen = !_replaceRowOpen;
            ReplaceRowBorder.Visibility = _replaceRowOpen ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            var accentBrush = (System.Windows.Media.SolidColorBrush)Resources["AccentBrush"];
            var pillBrush   = (System.Windows.Media.SolidColorBrush)Resources["PillBackground"];
            ReplaceToggleBtn.Background = new System.Windows.Media.SolidColorBrush(
                _replaceRowOpen ? accentBrush.Color : pillBrush.Color);
            if (_replaceRowOpen)
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new System.Action(() => ReplaceBox.Focus()));
        }

        /// <summary>
        /// Every edit of the query reruns the whole search, so the current match resets to the
        /// first hit.
        /// </summary>
        private void FindBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            RunFind();
        }

        private void FindBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter steps to the next match, Shift+Enter to the previous one, and Escape closes
            // the bar. Each is marked handled so the key goes no further.
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) != 0)
                    FindStep(-1);
                else
                    FindStep(1);
                e.Handled = true;
            }
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                e.Handled = true;
                CloseFindBar();
            }
        }

        private void ReplaceBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter in the replace box replaces the current match, and Escape closes the bar as in
            // the find box.
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                e.Handled = true;
                ReplaceCurrentMatch();
            }
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                e.Handled = true;
                CloseFindBar();
            }
        }

        /// <summary>
        /// These buttons step through the matches with wraparound through FindStep.
        /// </summary>
        private void FindPrev_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => FindStep(-1);
        private void FindNext_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => FindStep(1);

        private void ReplaceOne_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true;
            ReplaceCurrentMatch();
        }

        private void ReplaceAll_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true;
            ReplaceAllMatches();
        }

        /// <summary>
        /// Rebuilds all matches from scratch. Old highlights are removed, the editor text is
        /// flattened, each case-insensitive hit gets a faint accent background, and the first hit
        /// becomes current. An empty query leaves no matches and an empty label.
        /// </summary>
        private void RunFind()
        {
            ClearFindHighlights();
            _findMatches.Clear();
            _findMatchIndex = -1;

            var query = FindBox.Text;
            if (string.IsNullOrEmpty(query))
            {
                FindMatchCount.Text = "";
                return;
            }

            // Build a list of TextPointers at each "inline content" position in the flow doc.
            // GetNextInsertionPosition(Forward) lands between logical element boundaries but can
            // land inside a multi-char EOL sequence (\r\n counts as 2 positions). We skip those
            // intermediate positions by checking the run length: if the inserted text between two
            // consecutive insertion points is "\n" or "\r\n" it's a boundary we should count once.
            var doc = NoteContentBox.Document;
            // positions and textBuilder grow together, so positions[k] is the pointer at the start
            // of fullText[k]. This is what turns a string index back into a document range.
            var positions = new System.Collections.Generic.List<System.Windows.Documents.TextPointer>();
            var textBuilder = new System.Text.StringBuilder();

            System.Windows.Documents.TextPointer? pos = doc.ContentStart.GetInsertionPosition(System.Windows.Documents.LogicalDirection.Forward);
            while (pos != null && pos.CompareTo(doc.ContentEnd) < 0)
            {
                var next = pos.GetNextInsertionPosition(System.Windows.Documents.LogicalDirection.Forward);
                if (next == null) break;
                var stepText = new System.Windows.Documents.TextRange(pos, next).Text;
                // Steps whose text is longer than one character, empty, or not a line break add
                // nothing, so such content can never be part of a match. When the step between
                // paragraphs "Hi" and "yo" gives a line break, fullText is "Hi yo" with five
                // positions, and a query "i y" matches across the break.
                if (stepText.Length == 1 && stepText[0] != '\r' && stepText[0] != '\n')
                {
                    // Single real character
                    positions.Add(pos);
                    textBuilder.Append(stepText[0]);
                }
                else if (stepText == "\r\n" || stepText == "\n" || stepText == "\r")
                {
                    // Paragraph/line break — represent as a space for matching purposes
                    positions.Add(pos);
                    textBuilder.Append(' ');
                }
                // else: skip empty/other runs
                pos = next;
            }

            var fullText = textBuilder.ToString();
            var accent = ((System.Windows.Media.SolidColorBrush)Resources["AccentBrush"]).Color;
            int start = 0;

            // The flag is lowered in finally, so it cannot stay raised if ApplyPropertyValue
            // throws.
            _ignoreTextChange = true;
            try
            {
                while (start < fullText.Length)
                {
                    // OrdinalIgnoreCase compares character by character without culture rules, so
                    // an index in fullText still lines up with positions.
                    int idx = fullText.IndexOf(query, start, System.StringComparison.OrdinalIgnoreCase);
                    if (idx < 0) break;

                    int endIdx = idx + query.Length; // exclusive index into positions
                    if (endIdx > positions.Count) break;

                    var tpStart = positions[idx];
                    // The end pointer is the insertion position after the last matched character,
                    // so the range covers that character; if none exists, the range stops at its
                    // start. For "Hi" at idx 0 the range runs from positions[0] to the position
                    // after positions[1].
                    var tpEnd = positions[endIdx - 1].GetNextInsertionPosition(System.Windows.Documents.LogicalDirection.Forward) ?? positions[endIdx - 1];
                    var range = new System.Windows.Documents.TextRange(tpStart, tpEnd);

                    // The background is saved before highlighting so ClearFindHighlights can
                    // restore it. When the range has mixed backgrounds, GetPropertyValue returns
                    // DependencyProperty.UnsetValue and the as-cast gives null, so the highlight
                    // is later removed instead of restored.
                    var originalBg = range.GetPropertyValue(System.Windows.Documents.TextElement.BackgroundProperty) as System.Windows.Media.Brush;
                    _findMatches.Add((range, originalBg));

                    // Highlight all matches (current one is emphasized later)
                    range.ApplyPropertyValue(System.Windows.Documents.TextElement.BackgroundProperty,
                        new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(60, accent.R, accent.G, accent.B)));

                    // Matches do not overlap, so Replace All changes as many ranges as are counted.
                    start = endIdx;
                }
            }
            finally { _ignoreTextChange = false; }

            if (_findMatches.Count == 0)
            {
                FindMatchCount.Text = "No results";
                // With no hits the label turns a fixed red and _findMatchIndex stays -1, which
                // ReplaceCurrentMatch checks.
                FindMatchCount.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0x3B, 0x30));
                return;
            }

            // The first match becomes current and gets the stronger highlight, and the label
            // colour is reset from the red used for no results.
            _findMatchIndex = 0;
            ScrollToMatch(0);
            UpdateMatchLabel();
            FindMatchCount.Foreground = new System.Windows.Media.SolidColorBrush(((System.Windows.Media.SolidColorBrush)Resources["SubtleText"]).Color);
        }

        /// <summary>
        /// Adding Count keeps the left side non-negative, since C# % keeps the sign of its left
        /// operand. With 5 matches, index 0 and direction -1: (0 - 1 + 5) % 5 = 4, the last match.
        /// </summary>
        private void FindStep(int direction)
        {
            if (_findMatches.Count == 0) return;
            _findMatchIndex = (_findMatchIndex + direction + _findMatches.Count) % _findMatches.Count;
            ScrollToMatch(_findMatchIndex);
            UpdateMatchLabel();
        }

        /// <summary>
        /// Makes match idx current: re-colours every match (alpha 140 for idx, 60 for the rest),
        /// selects its range in the editor and scrolls it into view if needed.
        /// </summary>
        private void ScrollToMatch(int idx)
        {
            var (range, _) = _findMatches[idx];

            // Re-highlight: current stronger, others normal
            var accent = ((System.Windows.Media.SolidColorBrush)Resources["AccentBrush"]).Color;
            _ignoreTextChange = true;
            try
            {
                for (int i = 0; i < _findMatches.Count; i++)
                {
                    var (r, _) = _findMatches[i];
                    byte alpha = (byte)(i == idx ? 140 : 60);
                    r.ApplyPropertyValue(System.Windows.Documents.TextElement.BackgroundProperty,
                        new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(alpha, accent.R, accent.G, accent.B)));
                }
            }
            finally { _ignoreTextChange = false; }

            NoteContentBox.Selection.Select(range.Start, range.End);
            // The focus stays in the find box, so the selection alone does not scroll the editor:
            // a match outside the visible part (the rectangle is relative to the editor) is
            // scrolled to the middle of it.
            try
            {
                var rect = range.Start.GetCharacterRect(System.Windows.Documents.LogicalDirection.Forward);
                // With VerticalOffset 200, ViewportHeight 400 and rect.Top 700, the new offset is
                // 200 + 700 - 200 = 700, which puts the match 200 units down, in the middle of the
                // viewport. Any exception while measuring leaves the scroll position as it was.
                if (rect.Top < 0 || rect.Bottom > NoteContentBox.ViewportHeight)
                    NoteContentBox.ScrollToVerticalOffset(NoteContentBox.VerticalOffset + rect.Top - NoteContentBox.ViewportHeight / 2);
            }
            catch { }
        }

        private void UpdateMatchLabel()
        {
            int total = _findMatches.Count;
            // _findMatchIndex is zero-based, so index 0 of 3 reads "1 of 3".
            FindMatchCount.Text = total == 0 ? "No results" : $"{_findMatchIndex + 1} of {total}";
        }

        /// <summary>
        /// Puts back each match's saved background, or clears it when none was saved. Each range
        /// has its own try, so one failure does not stop the rest. The list itself is left for the
        /// caller to clear.
        /// </summary>
        private void ClearFindHighlights()
        {
            if (_findMatches.Count == 0) return;
            _ignoreTextChange = true;
            try
            {
                foreach (var (range, originalBg) in _findMatches)
                {
                    try
                    {
                        if (originalBg != null)
                            range.ApplyPropertyValue(System.Windows.Documents.TextElement.BackgroundProperty, originalBg);
                        else
                            // No original background: clear it
                            range.ApplyPropertyValue(System.Windows.Documents.TextElement.BackgroundProperty, null);
                    }
                    catch { }
                }
            }
            finally { _ignoreTextChange = false; }
        }

        private void ReplaceCurrentMatch()
        {
            // Nothing happens without a current match, as after a search that found nothing.
            if (_findMatches.Count == 0 || _findMatchIndex < 0) return;
            var replacement = ReplaceBox.Text;
            var range = _findMatches[_findMatchIndex].range;

            _ignoreTextChange = true;
            // Setting Text swaps the matched content for the replacement, which may be empty,
            // while the flag is raised.
            range.Text = replacement;
            _ignoreTextChange = false;
            // The find highlights are cleared before the sync, so the saved note does not keep
            // them; RunFind puts them back.
            ClearFindHighlights();
            SyncCurrentNoteFromEditor();
            // RunFind rebuilds the list against the edited text, so the current match goes back to
            // the first remaining hit.
            RunFind();
        }
    }
}
