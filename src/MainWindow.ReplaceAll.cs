/*
 * Replaces every case-insensitive match of the find text in the note's rich-text box in one pass,
 * then saves the result to the current note and restarts the save timer. It keeps an RTF snapshot
 * from before the edit; a one-shot Ctrl+Z handler on the window restores that snapshot.
 * ReplaceAllMatches relies on RunFind having filled _findMatches, and it calls RunFind again at
 * the end to rebuild them. PopInPopup is a separate helper that animates a scale transform.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;

namespace CysaTra;

public partial class MainWindow : Window
{
    void ReplaceAllMatches()
    {
        if (_findMatches.Count == 0) return;

        // Capture once — avoids re-running regex + highlighting N times
        string replacement = ReplaceBox.Text;
        string findText    = FindBox.Text;
        // The count is taken before the match list is cleared, so the toast reports how many
        // matches were found, not how many ranges were rebuilt below.
        int    count       = _findMatches.Count;

        // The find highlights are cleared first, so the undo snapshot does not keep them
        ClearFindHighlights();
        // Snapshot content for undo BEFORE replacing anything
        string snapshotRtf = GetRtf(NoteContentBox);
        _findMatches.Clear();

        // Build TextRanges from document in ONE pass (enumerate once)
        // Collect all non-line-break text runs with their content start positions
        var doc   = NoteContentBox.Document;
        var runs  = new System.Collections.Generic.List<(TextPointer ptr, string text)>();
        {
            // Starting at the first caret position skips any leading element markup, so each step
            // below covers one visible character.
            var cur = doc.ContentStart.GetInsertionPosition(LogicalDirection.Forward);
            while (cur != null && cur.CompareTo(doc.ContentEnd) < 0)
            {
                var next = cur.GetNextInsertionPosition(LogicalDirection.Forward);
                if (next == null) break;
                // The text between two neighbouring insertion positions is either one character or
                // a paragraph break. Any other result is left out of runs and so never appears in
                // flat.
                string t = new TextRange(cur, next).Text;
                // Paragraph breaks come back as "\n" or "\r\n"; they are mapped to a
                // single space so every entry in runs stays exactly one character.
                if (t.Length == 1 && t[0] != '\r' && t[0] != '\n')
                    runs.Add((cur, t));
                else if (t == "\r\n" || t == "\n" || t == "\r")
                    runs.Add((cur, " ")); // substitute space to keep alignment safe
                cur = next;
            }
        }

        // Build a flat plain string aligned 1:1 with runs list
        string flat = string.Concat(runs.Select(r => r.text));

        // Map each occurrence in the flat string to a TextRange in the document
        var textRanges = new System.Collections.Generic.List<TextRange>();
        // For example, paragraphs "Hi" and "you" give runs H, i, space, y, o, u and flat "Hi you".
        // Searching "i y" finds index 1, runEnd 4, so the range runs from runs[1] to just past
        // runs[3] and crosses the paragraph break.
        int searchFrom = 0;
        while (searchFrom < flat.Length)
        {
            // Find the run index of the next occurrence
            int runIdx = flat.IndexOf(findText, searchFrom, StringComparison.OrdinalIgnoreCase);
            if (runIdx < 0) break;
            int runEnd = runIdx + findText.Length;

            // This keeps runEnd - 1 a valid index into runs.
            if (runEnd > runs.Count) break;

            var startPtr = runs[runIdx].ptr;
            // The end is the caret position after the last matched character. At the very end of
            // the document there is no next position, so it falls back to that character's own
            // pointer.
            var endPtr   = runs[runEnd - 1].ptr
                               .GetNextInsertionPosition(LogicalDirection.Forward)
                           ?? runs[runEnd - 1].ptr;
            var range = new TextRange(startPtr, endPtr);
            textRanges.Add(range);
            // The next search starts after this match, so overlapping matches ("aa" in "aaa")
            // are not replaced twice.
            searchFrom = runEnd;
        }

        // Replace in REVERSE order so earlier ranges aren't invalidated; the edits are not typing
        _ignoreTextChange = true;
        for (int i = textRanges.Count - 1; i >= 0; i--)
        {
            try { textRanges[i].Text = replacement; }
            catch { }
        }

        _ignoreTextChange = false;

        // One save for the whole batch
        if (_currentNote != null)
        {
            _currentNote.Content  = GetRtf(NoteContentBox);
            _currentNote.Modified = DateTime.Now;
        }

        // The note the snapshot belongs to and its modified time
        var undoNote = _currentNote;
        var replacedAt = _currentNote?.Modified;
        KeyEventHandler? undoHandler = null;
        // PreviewKeyDown tunnels from the window before the RichTextBox sees the key. Marking it
        // handled keeps the box's own undo from running as well.
        undoHandler = (s, ke) =>
        {
            // Only plain Ctrl+Z in the note that was replaced triggers it; Ctrl+Shift+Z, other
            // keys and Ctrl+Z in another note pass through.
            if (!ReferenceEquals(_currentNote, undoNote) || ke.Key != System.Windows.Input.Key.Z
                || (System.Windows.Input.Keyboard.Modifiers
                    & System.Windows.Input.ModifierKeys.Control) == 0
                || (System.Windows.Input.Keyboard.Modifiers
                    & System.Windows.Input.ModifierKeys.Shift) != 0)
                return;
            // The handler detaches itself on first use, so the snapshot is restored at most once.
            RemoveHandler(PreviewKeyDownEvent, undoHandler!);
            // After a later edit of the note the snapshot would throw that edit away, so the key
            // goes to the editor's own undo instead.
            if (_currentNote?.Modified != replacedAt) return;
            ke.Handled = true;
            if (_currentNote != null)
            {
                // The flag is raised around SetRtf so that reloading the snapshot is treated
                // apart from user edits.
                _ignoreTextChange = true;
                SetRtf(NoteContentBox, snapshotRtf);
                _currentNote.Content  = snapshotRtf;
                _currentNote.Modified = DateTime.Now;
                _ignoreTextChange = false;
                ReattachAfterReload(_currentNote);
                MarkUnsaved();
                // Stopping before starting resets the timer, so a save happens one full interval
                // after this change.
                _saveTimer.Stop();
                _saveTimer.Start();
                RunFind();
                ShowQuickToast("⎌ Replace undone");
            }
        };
        PreviewKeyDown += undoHandler;

        MarkUnsaved();
        _saveTimer.Stop();
        _saveTimer.Start();

        // Refresh highlights (only once, not N times)
        RunFind();

        ShowQuickToast($"Replaced {count}", 900);
    }

    static void PopInPopup(System.Windows.Media.ScaleTransform st)
    {
        // The first key frame eases from this base value, so the popup grows from 88% to 104% in
        // 180 ms with ease-out. It then settles back to 100% at 280 ms.
        st.ScaleX = st.ScaleY = 0.88;
        var sx = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames
        {
            FillBehavior = System.Windows.Media.Animation.FillBehavior.HoldEnd
        };
        sx.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(1.04,
            System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(180)),
            new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }));
        sx.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(1.0,
            System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(280)),
            new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut }));
        st.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, sx);
        // Y gets a clone so each axis runs its own timeline with the same frames. HoldEnd keeps
        // both at 1.0 afterwards.
        st.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, sx.Clone());
    }
}
