using System;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using DordeDor;
using Microsoft.Win32;

namespace CysaTra;

public partial class MainWindow : Window
{
    // ── Slash command item ──

    private record SlashCommand(
        string    Icon,
        string    Label,
        string    Category,
        Action    Apply,
        string?   IconPath = null);   // optional custom/external icon

    /// <summary>
    /// Tag record stored in Paragraph.Tag: the paragraph's block type and, for a checklist,
    /// whether it is checked.
    /// </summary>
    private record BlockTag(BlockType Type, bool Checked = false);
}
