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
using WpfSize = System.Windows.Size;
using WpfDragEventArgs = System.Windows.DragEventArgs;
using WpfDragDropEffects = System.Windows.DragDropEffects;
using WpfDataObject = System.Windows.DataObject;
using WpfCursors = System.Windows.Input.Cursors;
using WpfInlineUIContainer = System.Windows.Documents.InlineUIContainer;
using WpfInline = System.Windows.Documents.Inline;
using WpfBlock = System.Windows.Documents.Block;
using WpfFlowDocument = System.Windows.Documents.FlowDocument;
using WpfRun = System.Windows.Documents.Run;
using WpfClipboard = System.Windows.Clipboard;
using WpfFontFamily = System.Windows.Media.FontFamily;
using DrawingFontFamily = System.Drawing.FontFamily;
using WpfNavigationWindow = System.Windows.Navigation.NavigationWindow;
using WpfTabControl = System.Windows.Controls.TabControl;
using WpfTabPanel = System.Windows.Controls.Primitives.TabPanel;
using WpfTabItem = System.Windows.Controls.TabItem;
using WpfGrid = System.Windows.Controls.Grid;
using WpfColumnDefinition = System.Windows.Controls.ColumnDefinition;
using WpfRowDefinition = System.Windows.Controls.RowDefinition;
using WpfTable = System.Windows.Documents.Table;
using WpfTableColumn = System.Windows.Documents.TableColumn;
using WpfTableRow = System.Windows.Documents.TableRow;
using WpfTableRowGroup = System.Windows.Documents.TableRowGroup;
using WpfBorder = System.Windows.Controls.Border;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfImage = System.Windows.Controls.Image;
using WpfListBox = System.Windows.Controls.ListBox;
using WpfListBoxItem = System.Windows.Controls.ListBoxItem;
using WpfButton = System.Windows.Controls.Button;
using WpfThickness = System.Windows.Thickness;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfVerticalAlignment = System.Windows.VerticalAlignment;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace CysaTra;

public partial class MainWindow : Window
{
    //  Slash command item 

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
