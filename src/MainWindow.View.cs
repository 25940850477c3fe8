/*
 * Builds the main window's whole element tree in code and wires its events. Each named element is
 * a field created at construction, so the class's methods can reach it directly.
 * InitializeComponent makes the window borderless and transparent, merges the palette and button
 * styles into its resources and nests the elements: a shadow border and the root border sit side
 * by side in one grid, and the root border holds a two-row grid with the title bar on top and a
 * six-column content area below. The settings, maximize and splash overlays span both rows on top
 * of everything. Mouse, click, key and text events are then hooked to the class's handler methods.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CysaTra;

public partial class MainWindow : Window
{
    // ═══════════════════════════════════════════════════════════════
    // WINDOW CHROME
    // ═══════════════════════════════════════════════════════════════

    internal Border ShadowBorder = new();
    /// <summary>
    /// Sits beside ShadowBorder in the grid that is the window's Content, and holds the root grid.
    /// </summary>
    internal Border RootBorder = new();
    /// <summary>
    /// 52 high in the normal chrome (ApplyMaximizeChrome adds the frame offset when maximized); the
    /// star row below gets the rest.
    /// </summary>
    internal RowDefinition TitleBarRow = new();
    /// <summary>
    /// Its transparent background makes the whole title-bar row hit-testable, so a press anywhere
    /// on empty title-bar space reaches TitleBar_MouseLeftButtonDown. Presses on the inner Buttons
    /// do not reach it, because Button marks the bubbling left-button event handled.
    /// </summary>
    internal Border TitleBarBorder = new();
    /// <summary>
    /// Used as the stoplight pill's render transform with origin (0.5, 0.5), so scaling grows and
    /// shrinks around the pill's centre. Render transforms do not change layout, so neighbours
    /// never move.
    /// </summary>
    internal ScaleTransform StoplightPillScale = new();
    /// <summary>
    /// Holds the three stoplight buttons, first in the order close, minimise, maximise.
    /// RebuildStoplightIcons clears and refills it, so these buttons must never be given another
    /// parent.
    /// </summary>
    internal StackPanel TrafficLightPanel = new();
    /// <summary>
    /// Shares the StoplightButton style with the other two; its Click closes the window.
    /// </summary>
    internal Button BtnClose = new();
    /// <summary>
    /// The close, minimize and maximize buttons use these brushes as their Background. Changing a
    /// brush's Color repaints its button without replacing the Background.
    /// </summary>
    internal SolidColorBrush CloseBrush = new();
    /// <summary>
    /// Set as BtnClose's Content once and never replaced; RebuildStoplightIcons swaps only the
    /// shapes inside it.
    /// </summary>
    internal Grid CloseIconGrid = new();
    internal Button BtnMinimize = new();
    internal SolidColorBrush MinimizeBrush = new();
    /// <summary>
    /// A single shape reused by both layouts, which only change its size, fill and opacity, so
    /// BtnMinimize's Content stays the same object.
    /// </summary>
    internal Rectangle MinimizeIconRect = new();
    internal Button BtnMaximize = new();
    internal SolidColorBrush MaximizeBrush = new();
    /// <summary>
    /// Fixed at 10 by 10 in InitializeComponent. The corner brackets in the non-Windows layout are
    /// placed by alignment alone, so they meet at this box's corners.
    /// </summary>
    internal Grid MaximizeIconGrid = new();
    /// <summary>
    /// Shares titleBarGrid's single cell with the stoplight pill. Centre alignment versus the
    /// stoplight's left alignment is all that keeps them apart.
    /// </summary>
    internal Border TitleBarPill = new();
    internal ScaleTransform TitleBarPillScale = new();

    // ═══════════════════════════════════════════════════════════════
    // SIDEBAR
    // ═══════════════════════════════════════════════════════════════

    internal ColumnDefinition SidebarColumn = new();
    /// <summary>
    /// Added to searchRow after the right-docked SortButton, so as DockPanel's last child it takes
    /// the remaining width. Besides its spring handlers, its bubbling MouseLeftButtonDown runs
    /// Search_Click.
    /// </summary>
    internal Border SearchPill = new();
    internal ScaleTransform SearchPillScale = new();
    internal TextBox SearchBox = new();
    internal Button SortButton = new();
    /// <summary>
    /// No geometry is set here. Its stroke is a resource reference to PrimaryText, so it follows a
    /// palette change without code.
    /// </summary>
    internal Path SortButtonIcon = new();
    /// <summary>
    /// Targets SortButton and is added to the sidebar grid without a row, so it falls in row 0. A
    /// popup draws in its own window, so it does not take space in that row.
    /// </summary>
    internal Popup SortPopup = new();
    /// <summary>
    /// Becomes SortPopup's Child before ApplyPopupLook runs, which is what lets that helper give it
    /// the background, corners and padding.
    /// </summary>
    internal Border SortPopupInner = new();
    internal ScaleTransform SortPopupScale = new();
    internal StackPanel SortPopupList = new();
    /// <summary>
    /// Collapsed at start, so sidebar row 1, which is Auto, has zero height until the banner is
    /// shown.
    /// </summary>
    internal Border SelectionBanner = new();
    internal ScaleTransform SelectionBannerScale = new();
    internal TextBlock SelectionBannerText = new();
    /// <summary>
    /// Docked right and added before the text, so SelectionBannerText fills the space to its left.
    /// </summary>
    internal Border SelectionBannerClose = new();
    /// <summary>
    /// Wrapped in an auto-scrollbar ScrollViewer in the sidebar's star row. Only the note list
    /// scrolls, while the search row, banner and bottom pill keep their Auto heights.
    /// </summary>
    internal StackPanel NotesListPanel = new();
    /// <summary>
    /// Sits in the sidebar's last Auto row, so it stays at the bottom however long the note list
    /// grows.
    /// </summary>
    internal Border BottomPillInner = new();
    internal ScaleTransform BottomPillScale = new();

    // ═══════════════════════════════════════════════════════════════
    // EDITOR
    // ═══════════════════════════════════════════════════════════════

    internal ColumnDefinition SideDividerColumn = new();
    /// <summary>
    /// This column, the side divider and the two history columns all start at width 0. The side
    /// view and history take no space until their widths are changed, and the star editor column
    /// fills the rest.
    /// </summary>
    internal ColumnDefinition SideViewColumn = new();
    /// <summary>
    /// Starts at width 0 like the side-view columns, so HistoryDivider takes no space until the
    /// width is changed.
    /// </summary>
    internal ColumnDefinition HistoryDividerColumn = new();
    internal ColumnDefinition HistoryPanelColumn = new();
    /// <summary>
    /// A Border styled as a glyph button, so it is clicked through MouseLeftButtonDown rather than
    /// a Click event.
    /// </summary>
    internal Border TimelineBtn = new();
    internal ScaleTransform TimelineBtnScale = new();
    /// <summary>
    /// Added to the header dock last, so with DockPanel's default last-child fill it takes the
    /// width left between the emoji host on the left and TimelineBtn on the right.
    /// </summary>
    internal TextBox NoteTitleBox = new();
    /// <summary>
    /// A transparent background makes the whole host hit-testable, even around the glyph. It has a
    /// Preview down handler and a bubbling left-button handler, but no Preview up handler.
    /// </summary>
    internal Border FlowerEmojiHost = new();
    internal ScaleTransform FlowerEmojiHostScale = new();
    /// <summary>
    /// The image, text and plus sign share one grid cell and draw over each other in the order they
    /// were added.
    /// </summary>
    internal Image FlowerEmojiImage = new();
    internal TextBlock FlowerEmojiText = new();
    /// <summary>
    /// Added last to emojiGrid, so it draws on top of the image and the text.
    /// </summary>
    internal TextBlock FlowerEmojiPlus = new();
    /// <summary>
    /// StaysOpen is true, so a click outside does not close it; code has to close it.
    /// </summary>
    internal Popup FlowerEmojiPopup = new();
    internal Border FlowerEmojiPopupBorder = new();
    internal StackPanel FlowerEmojiPopupStack = new();
    internal Border FormatPill = new();
    internal ScaleTransform FormatPillScale = new();
    internal StackPanel ToolbarStack = new();
    internal Border BtnBoldBorder = new();
    internal Button BtnBold = new();
    internal Border BtnItalicBorder = new();
    internal Button BtnItalic = new();
    internal Border BtnUnderlineBorder = new();
    internal Button BtnUnderline = new();
    internal Border BtnStrikeBorder = new();
    internal Button BtnStrike = new();
    /// <summary>
    /// Sits between the two size buttons. Nothing here sets its text.
    /// </summary>
    internal TextBlock FontSizeLabel = new();
    /// <summary>
    /// Nested inside FormatPill, so a press tunnels through both Preview handlers and the two scale
    /// transforms multiply. Its bubbling MouseLeftButtonDown also runs FontPickerBorder_Click.
    /// </summary>
    internal Border FontPickerPillBorder = new();
    internal ScaleTransform FontFamilyPickerScale = new();
    internal TextBlock FontPickerLabel = new();
    internal Border BtnAlignLeftBorder = new();
    internal Button BtnAlignLeft = new();
    internal Border BtnAlignCenterBorder = new();
    internal Button BtnAlignCenter = new();
    internal Border TextColorPickerBorder = new();
    internal Border TextColorSwatch = new();
    /// <summary>
    /// Starts black. The swatch's Background is this brush object, so changing its Color recolours
    /// the swatch in place.
    /// </summary>
    internal SolidColorBrush TextColorSwatchBrush = new();
    /// <summary>
    /// Placed under TextColorPickerBorder. It sits in ToolbarStack, but its content opens in its
    /// own popup window.
    /// </summary>
    internal Popup TextColorPopup = new();
    internal Border TextColorPopupBorder = new();
    internal StackPanel TextColorPopupStack = new();
    internal Border HighlightPickerBorder = new();
    /// <summary>
    /// Paints an unnamed inner border, so the highlight swatch's colour can only be changed through
    /// this brush.
    /// </summary>
    internal SolidColorBrush HighlightSwatchBrush = new();
    internal Popup HighlightColorPopup = new();
    internal Border HighlightColorPopupBorder = new();
    internal StackPanel HighlightColorPopupStack = new();
    internal Button BtnScanDates = new();
    /// <summary>
    /// Editor row 2, which is Auto. The WrapPanel lays attachments left to right and wraps them
    /// onto new lines.
    /// </summary>
    internal Border AttachmentsContainer = new();
    internal WrapPanel AttachmentsWrap = new();

    // Find & replace
    internal StackPanel FindBarPanel = new();
    /// <summary>
    /// Moves the find bar without changing layout, so row 3 still keeps the panel's full Auto
    /// height while it is slid aside.
    /// </summary>
    internal TranslateTransform FindBarSlide = new();
    /// <summary>
    /// Shares the 180 width with ReplaceBox, so the find and replace rows line up. It has both
    /// TextChanged and KeyDown handlers.
    /// </summary>
    internal TextBox FindBox = new();
    internal TextBlock FindMatchCount = new();
    internal Border FindPrevBtn = new();
    internal Border FindNextBtn = new();
    internal Border ReplaceToggleBtn = new();
    internal Border FindCloseBtn = new();
    /// <summary>
    /// Collapsed at start, so an opened find bar shows only the find row until the replace row is
    /// made visible.
    /// </summary>
    internal Border ReplaceRowBorder = new();
    internal TextBox ReplaceBox = new();
    internal Border ReplaceAllBtn = new();

    /// <summary>
    /// Star row 4 of the editor column. It holds NoteContentBox plus the slash, link and context
    /// popups, all placed against NoteContentBox.
    /// </summary>
    internal Grid EditorGrid = new();
    /// <summary>
    /// IsDocumentEnabled is true, so hyperlinks and UI elements embedded in the document respond to
    /// the user instead of acting as plain content.
    /// </summary>
    internal RichTextBox NoteContentBox = new();
    /// <summary>
    /// Relative placement positions it by its offsets from NoteContentBox's top-left corner.
    /// StaysOpen is true, so code must close it.
    /// </summary>
    internal Popup SlashPopup = new();
    internal ScaleTransform SlashPopupScale = new();
    internal StackPanel SlashCommandList = new();
    internal Popup NoteLinkPopup = new();
    internal ScaleTransform NoteLinkPopupScale = new();
    internal StackPanel NoteLinkList = new();
    /// <summary>
    /// Unlike the slash and link popups, StaysOpen is false, so a click outside closes it.
    /// </summary>
    internal Popup ContextMenuPopup = new();
    internal ScaleTransform ContextMenuScale = new();
    internal StackPanel ContextMenuList = new();
    /// <summary>
    /// Fills the status dock left of SaveStatusLabel, which is docked right and added first.
    /// </summary>
    internal TextBlock WordCountLabel = new();
    internal TextBlock SaveStatusLabel = new();

    // ═══════════════════════════════════════════════════════════════
    // SIDE VIEW & HISTORY
    // ═══════════════════════════════════════════════════════════════

    internal Border SideViewDivider = new();
    internal Border SideViewPanel = new();
    internal TextBlock SideViewTitleText = new();
    internal Border SideViewCloseBtn = new();
    /// <summary>
    /// Added last to sideViewDock, so it fills the space between the top header and the bottom
    /// label.
    /// </summary>
    internal RichTextBox SideViewContentBox = new();
    internal TextBlock SideViewLabel = new();
    internal Border HistoryDivider = new();
    internal Border HistoryPanel = new();
    internal Border HistoryCloseBtn = new();
    internal StackPanel HistoryListPanel = new();

    // ═══════════════════════════════════════════════════════════════
    // OVERLAYS & POPUPS
    // ═══════════════════════════════════════════════════════════════

    internal Grid SettingsOverlay = new();
    /// <summary>
    /// Set on the border inside SettingsOverlay. The overlay starts transparent and not
    /// hit-testable and spans both root rows, so it covers title bar and content once it is shown.
    /// </summary>
    internal TranslateTransform SettingsSlide = new();
    /// <summary>
    /// In the settings grid's Auto column 0; the content dock takes the star column beside it.
    /// </summary>
    internal StackPanel SettingsCategoryPanel = new();
    internal TextBlock SettingsCategoryTitle = new();
    internal Border SettingsCloseBtn = new();
    internal ScaleTransform SettingsCloseBtnScale = new();
    internal StackPanel SettingsContent = new();
    internal TextBlock VersionLabel = new();
    /// <summary>
    /// MousePoint placement with no PlacementTarget opens it at the pointer. StaysOpen is false, so
    /// an outside click closes it.
    /// </summary>
    internal Popup FolderContextPopup = new();
    internal Border FolderContextInner = new();
    internal ScaleTransform FolderContextScale = new();
    internal StackPanel FolderContextList = new();
    internal Popup NoteContextPopup = new();
    internal Border NoteContextInner = new();
    internal ScaleTransform NoteContextScale = new();
    internal StackPanel NoteContextList = new();
    /// <summary>
    /// Placed centred over RootBorder. StaysOpen is true, so it stays up until code closes it.
    /// </summary>
    internal Popup QuickToastPopup = new();
    internal ScaleTransform QuickToastScale = new();
    internal TextBlock QuickToastText = new();
    /// <summary>
    /// Collapsed at start and spans both rows. It is added after the settings overlay and before
    /// the splash, so it draws above settings but below the splash.
    /// </summary>
    internal Border MaxOverlay = new();
    internal ScaleTransform MaxOverlayScale = new();
    internal TextBlock MaxOverlayLogoTelvator = new();
    /// <summary>
    /// Not collapsed, so it shows from the start. It is the last root-grid child, so it draws above
    /// every other overlay.
    /// </summary>
    internal Border SplashOverlay = new();
    /// <summary>
    /// Centre origin, so both the scale and the translate in its TransformGroup act about the
    /// logo's middle.
    /// </summary>
    internal Grid SplashLogoGroup = new();
    /// <summary>
    /// In the TransformGroup, scale is applied before SplashLogoTranslate, so translate offsets are
    /// not scaled.
    /// </summary>
    internal ScaleTransform SplashLogoScale = new();
    internal TranslateTransform SplashLogoTranslate = new();

    /// <summary>
    /// Each element gets exactly one parent here, because WPF throws if an element already in the
    /// tree is added again. Unnamed buttons such as new note or settings exist only as locals, and
    /// their wired Click handlers are their only link. The pills use Preview mouse handlers, which
    /// tunnel, so they run before the inner buttons' Click.
    /// </summary>
    private void InitializeComponent()
    {
        var center = new Point(0.5, 0.5);

        // ── Window ──
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Width = 1050;
        Height = 680;
        Title = "CysaTra";
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("pack://application:,,,/Themes/AccentColors.xaml") });
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("pack://application:,,,/Themes/Styles.xaml") });
        var pillIconStyle = (Style)Resources["PillIconButton"];

        // ── Root ──
        var rootGrid = new Grid();
        TitleBarRow.Height = new GridLength(52);
        rootGrid.RowDefinitions.Add(TitleBarRow);
        rootGrid.RowDefinitions.Add(new RowDefinition());
        RootBorder.Child = rootGrid;
        ShadowBorder.SetResourceReference(Border.BackgroundProperty, "WindowBackground");
        ShadowBorder.SetResourceReference(EffectProperty, "WindowShadow");
        RootBorder.SetResourceReference(Border.BackgroundProperty, "WindowBackground");
        var windowGrid = new Grid();
        windowGrid.Children.Add(ShadowBorder);
        windowGrid.Children.Add(RootBorder);
        Content = windowGrid;

        // ── Title bar ──
        var titleBarGrid = new Grid();
        TitleBarBorder.Background = Brushes.Transparent;
        TitleBarBorder.Child = titleBarGrid;
        Grid.SetRow(TitleBarBorder, 0);
        rootGrid.Children.Add(TitleBarBorder);

        TrafficLightPanel.Orientation = Orientation.Horizontal;
        BtnClose.Style = BtnMinimize.Style = BtnMaximize.Style = (Style)Resources["StoplightButton"];
        BtnClose.Background = CloseBrush;
        BtnClose.Content = CloseIconGrid;
        BtnMinimize.Background = MinimizeBrush;
        BtnMinimize.Content = MinimizeIconRect;
        BtnMaximize.Background = MaximizeBrush;
        MaximizeIconGrid.Width = MaximizeIconGrid.Height = 10;
        BtnMaximize.Content = MaximizeIconGrid;
        TrafficLightPanel.Children.Add(BtnClose);
        TrafficLightPanel.Children.Add(BtnMinimize);
        TrafficLightPanel.Children.Add(BtnMaximize);

        var stoplightPill = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(8, 5, 8, 5),
            RenderTransformOrigin = center,
            RenderTransform = StoplightPillScale,
            Child = TrafficLightPanel
        };
        stoplightPill.SetResourceReference(Border.BackgroundProperty, "PillBackground");
        titleBarGrid.Children.Add(stoplightPill);

        var toggleSidebarButton = new Button { Content = "☰", Style = pillIconStyle };
        var settingsButton = new Button { Content = "⚙", Style = pillIconStyle };
        var titlePillStack = new StackPanel { Orientation = Orientation.Horizontal };
        titlePillStack.Children.Add(toggleSidebarButton);
        titlePillStack.Children.Add(settingsButton);
        TitleBarPill.HorizontalAlignment = HorizontalAlignment.Center;
        ApplyPillLook(TitleBarPill, "PillBackground");
        TitleBarPill.RenderTransformOrigin = center;
        TitleBarPill.RenderTransform = TitleBarPillScale;
        TitleBarPill.Child = titlePillStack;
        titleBarGrid.Children.Add(TitleBarPill);

        // ── Content columns ──
        var contentGrid = new Grid();
        SidebarColumn.Width = new GridLength(240);
        SideDividerColumn.Width = new GridLength(0);
        SideViewColumn.Width = new GridLength(0);
        HistoryDividerColumn.Width = new GridLength(0);
        HistoryPanelColumn.Width = new GridLength(0);
        contentGrid.ColumnDefinitions.Add(SidebarColumn);
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition());
        contentGrid.ColumnDefinitions.Add(SideDividerColumn);
        contentGrid.ColumnDefinitions.Add(SideViewColumn);
        contentGrid.ColumnDefinitions.Add(HistoryDividerColumn);
        contentGrid.ColumnDefinitions.Add(HistoryPanelColumn);
        Grid.SetRow(contentGrid, 1);
        rootGrid.Children.Add(contentGrid);

        // ── Sidebar ──
        var sidebarGrid = new Grid();
        sidebarGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        sidebarGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        sidebarGrid.RowDefinitions.Add(new RowDefinition());
        sidebarGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetColumn(sidebarGrid, 0);
        contentGrid.Children.Add(sidebarGrid);

        var searchRow = new DockPanel();
        SortButtonIcon.Width = SortButtonIcon.Height = 14;
        SortButtonIcon.Stretch = Stretch.Uniform;
        SortButtonIcon.StrokeThickness = 1.5;
        SortButtonIcon.SetResourceReference(Shape.StrokeProperty, "PrimaryText");
        SortButton.Style = pillIconStyle;
        SortButton.Content = SortButtonIcon;
        DockPanel.SetDock(SortButton, Dock.Right);
        searchRow.Children.Add(SortButton);
        ApplyPillLook(SearchPill, "SearchBackground");
        SearchPill.RenderTransformOrigin = center;
        SearchPill.RenderTransform = SearchPillScale;
        SearchPill.Child = SearchBox;
        searchRow.Children.Add(SearchPill);
        Grid.SetRow(searchRow, 0);
        sidebarGrid.Children.Add(searchRow);

        SortPopupInner.RenderTransformOrigin = center;
        SortPopupInner.RenderTransform = SortPopupScale;
        SortPopupInner.Child = SortPopupList;
        SortPopup.PlacementTarget = SortButton;
        SortPopup.Child = SortPopupInner;
        ApplyPopupLook(SortPopup, PlacementMode.Bottom, false);
        sidebarGrid.Children.Add(SortPopup);

        var bannerDock = new DockPanel();
        DockPanel.SetDock(SelectionBannerClose, Dock.Right);
        bannerDock.Children.Add(SelectionBannerClose);
        bannerDock.Children.Add(SelectionBannerText);
        MakeGlyphButton(SelectionBannerClose, "✕");
        SelectionBanner.Visibility = Visibility.Collapsed;
        SelectionBanner.RenderTransformOrigin = center;
        SelectionBanner.RenderTransform = SelectionBannerScale;
        SelectionBanner.Child = bannerDock;
        Grid.SetRow(SelectionBanner, 1);
        sidebarGrid.Children.Add(SelectionBanner);

        NotesListPanel.Background = Brushes.Transparent;
        var notesScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = NotesListPanel
        };
        Grid.SetRow(notesScroll, 2);
        sidebarGrid.Children.Add(notesScroll);

        var newNoteButton = new Button { Content = "+", Style = pillIconStyle };
        var newFolderButton = new Button { Content = "📁", Style = pillIconStyle };
        var deleteNoteButton = new Button { Content = "🗑", Style = pillIconStyle };
        var bottomPillStack = new StackPanel { Orientation = Orientation.Horizontal };
        bottomPillStack.Children.Add(newNoteButton);
        bottomPillStack.Children.Add(newFolderButton);
        bottomPillStack.Children.Add(deleteNoteButton);
        ApplyPillLook(BottomPillInner, "PillBackground");
        BottomPillInner.RenderTransformOrigin = center;
        BottomPillInner.RenderTransform = BottomPillScale;
        BottomPillInner.Child = bottomPillStack;
        Grid.SetRow(BottomPillInner, 3);
        sidebarGrid.Children.Add(BottomPillInner);

        // ── Editor ──
        var editorColumn = new Grid();
        editorColumn.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        editorColumn.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        editorColumn.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        editorColumn.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        editorColumn.RowDefinitions.Add(new RowDefinition());
        editorColumn.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetColumn(editorColumn, 1);
        contentGrid.Children.Add(editorColumn);

        // Header: emoji, title, timeline
        var headerDock = new DockPanel();
        var emojiGrid = new Grid();
        FlowerEmojiImage.Width = FlowerEmojiImage.Height = 28;
        FlowerEmojiText.FontSize = 22;
        FlowerEmojiPlus.Text = "+";
        FlowerEmojiHost.Background = Brushes.Transparent;
        emojiGrid.Children.Add(FlowerEmojiImage);
        emojiGrid.Children.Add(FlowerEmojiText);
        emojiGrid.Children.Add(FlowerEmojiPlus);
        FlowerEmojiHost.RenderTransformOrigin = center;
        FlowerEmojiHost.RenderTransform = FlowerEmojiHostScale;
        FlowerEmojiHost.Child = emojiGrid;
        DockPanel.SetDock(FlowerEmojiHost, Dock.Left);
        headerDock.Children.Add(FlowerEmojiHost);
        MakeGlyphButton(TimelineBtn, "🕒");
        TimelineBtn.RenderTransformOrigin = center;
        TimelineBtn.RenderTransform = TimelineBtnScale;
        DockPanel.SetDock(TimelineBtn, Dock.Right);
        headerDock.Children.Add(TimelineBtn);
        headerDock.Children.Add(NoteTitleBox);
        Grid.SetRow(headerDock, 0);
        editorColumn.Children.Add(headerDock);

        FlowerEmojiPopupBorder.Child = FlowerEmojiPopupStack;
        FlowerEmojiPopup.PlacementTarget = FlowerEmojiHost;
        FlowerEmojiPopup.Child = FlowerEmojiPopupBorder;
        ApplyPopupLook(FlowerEmojiPopup, PlacementMode.Bottom, true);
        editorColumn.Children.Add(FlowerEmojiPopup);

        // Formatting toolbar
        ToolbarStack.Orientation = Orientation.Horizontal;
        BtnBold.Content = "B";
        BtnBold.FontWeight = FontWeights.Bold;
        BtnItalic.Content = "I";
        BtnItalic.FontStyle = FontStyles.Italic;
        BtnUnderline.Content = "U";
        BtnStrike.Content = "S";
        BtnAlignLeft.Content = "⇤";
        BtnAlignCenter.Content = "↔";
        BtnScanDates.Content = "📅";
        BtnBoldBorder.Child = BtnBold;
        BtnItalicBorder.Child = BtnItalic;
        BtnUnderlineBorder.Child = BtnUnderline;
        BtnStrikeBorder.Child = BtnStrike;
        ToolbarStack.Children.Add(BtnBoldBorder);
        ToolbarStack.Children.Add(BtnItalicBorder);
        ToolbarStack.Children.Add(BtnUnderlineBorder);
        ToolbarStack.Children.Add(BtnStrikeBorder);

        var fontSizeDownButton = new Button { Content = "−" };
        var fontSizeUpButton = new Button { Content = "+" };
        ToolbarStack.Children.Add(fontSizeDownButton);
        ToolbarStack.Children.Add(FontSizeLabel);
        ToolbarStack.Children.Add(fontSizeUpButton);

        ApplyPillLook(FontPickerPillBorder, "PillBackground");
        FontPickerPillBorder.RenderTransformOrigin = center;
        FontPickerPillBorder.RenderTransform = FontFamilyPickerScale;
        FontPickerPillBorder.Child = FontPickerLabel;
        ToolbarStack.Children.Add(FontPickerPillBorder);

        BtnAlignLeftBorder.Child = BtnAlignLeft;
        BtnAlignCenterBorder.Child = BtnAlignCenter;
        ToolbarStack.Children.Add(BtnAlignLeftBorder);
        ToolbarStack.Children.Add(BtnAlignCenterBorder);

        var bulletListButton = new Button { Content = "•" };
        var numberedListButton = new Button { Content = "1." };
        var checklistButton = new Button { Content = "☑" };
        ToolbarStack.Children.Add(bulletListButton);
        ToolbarStack.Children.Add(numberedListButton);
        ToolbarStack.Children.Add(checklistButton);

        TextColorSwatchBrush.Color = Colors.Black;
        TextColorSwatch.Width = TextColorSwatch.Height = 16;
        TextColorSwatch.Margin = new Thickness(4, 0, 4, 0);
        TextColorSwatch.Background = TextColorSwatchBrush;
        TextColorPickerBorder.Child = TextColorSwatch;
        ToolbarStack.Children.Add(TextColorPickerBorder);
        TextColorPopupBorder.Child = TextColorPopupStack;
        TextColorPopup.PlacementTarget = TextColorPickerBorder;
        TextColorPopup.Child = TextColorPopupBorder;
        ApplyPopupLook(TextColorPopup, PlacementMode.Bottom, true);
        ToolbarStack.Children.Add(TextColorPopup);

        HighlightPickerBorder.Child = new Border
        {
            Background = HighlightSwatchBrush, Width = 16, Height = 16, Margin = new Thickness(4, 0, 4, 0),
            BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1)
        };
        ToolbarStack.Children.Add(HighlightPickerBorder);
        HighlightColorPopupBorder.Child = HighlightColorPopupStack;
        HighlightColorPopup.PlacementTarget = HighlightPickerBorder;
        HighlightColorPopup.Child = HighlightColorPopupBorder;
        ApplyPopupLook(HighlightColorPopup, PlacementMode.Bottom, true);
        ToolbarStack.Children.Add(HighlightColorPopup);

        var attachDocumentButton = new Button { Content = "📎" };
        var insertImageButton = new Button { Content = "🖼" };
        var insertLinkButton = new Button { Content = "🔗", ToolTip = "Insert link" };
        ToolbarStack.Children.Add(attachDocumentButton);
        ToolbarStack.Children.Add(insertImageButton);
        ToolbarStack.Children.Add(insertLinkButton);
        ToolbarStack.Children.Add(BtnScanDates);

        foreach (var b in new[] { BtnBold, BtnItalic, BtnUnderline, BtnStrike, fontSizeDownButton, fontSizeUpButton,
                                  BtnAlignLeft, BtnAlignCenter, bulletListButton, numberedListButton, checklistButton,
                                  attachDocumentButton, insertImageButton, insertLinkButton, BtnScanDates })
            b.Style = pillIconStyle;
        FontSizeLabel.VerticalAlignment = VerticalAlignment.Center;
        ApplyPillLook(FormatPill, "PillBackground");
        FormatPill.RenderTransformOrigin = center;
        FormatPill.RenderTransform = FormatPillScale;
        FormatPill.Child = ToolbarStack;
        Grid.SetRow(FormatPill, 1);
        editorColumn.Children.Add(FormatPill);

        // Attachments
        AttachmentsContainer.Child = AttachmentsWrap;
        Grid.SetRow(AttachmentsContainer, 2);
        editorColumn.Children.Add(AttachmentsContainer);

        // Find & replace bar
        FindBox.Width = ReplaceBox.Width = 180;
        MakeGlyphButton(FindPrevBtn, "↑");
        MakeGlyphButton(FindNextBtn, "↓");
        MakeGlyphButton(ReplaceToggleBtn, "⇄");
        MakeGlyphButton(FindCloseBtn, "✕");
        var findRow = new StackPanel { Orientation = Orientation.Horizontal };
        findRow.Children.Add(FindBox);
        findRow.Children.Add(FindMatchCount);
        findRow.Children.Add(FindPrevBtn);
        findRow.Children.Add(FindNextBtn);
        findRow.Children.Add(ReplaceToggleBtn);
        findRow.Children.Add(FindCloseBtn);

        var replaceOneButton = new Border();
        MakeGlyphButton(replaceOneButton, "Replace");
        MakeGlyphButton(ReplaceAllBtn, "Replace all");
        ReplaceRowBorder.Visibility = Visibility.Collapsed;
        var replaceRow = new StackPanel { Orientation = Orientation.Horizontal };
        replaceRow.Children.Add(ReplaceBox);
        replaceRow.Children.Add(replaceOneButton);
        replaceRow.Children.Add(ReplaceAllBtn);
        ReplaceRowBorder.Child = replaceRow;

        FindBarPanel.Visibility = Visibility.Collapsed;
        FindBarPanel.RenderTransform = FindBarSlide;
        FindBarPanel.Children.Add(findRow);
        FindBarPanel.Children.Add(ReplaceRowBorder);
        Grid.SetRow(FindBarPanel, 3);
        editorColumn.Children.Add(FindBarPanel);

        // Editor body and its popups
        NoteContentBox.IsDocumentEnabled = true;
        EditorGrid.Children.Add(NoteContentBox);

        SlashPopup.PlacementTarget = NoteContentBox;
        SlashPopup.Child = new Border
        {
            RenderTransformOrigin = center,
            RenderTransform = SlashPopupScale,
            Child = SlashCommandList
        };
        ApplyPopupLook(SlashPopup, PlacementMode.Relative, true);
        EditorGrid.Children.Add(SlashPopup);

        NoteLinkPopup.PlacementTarget = NoteContentBox;
        NoteLinkPopup.Child = new Border
        {
            RenderTransformOrigin = center,
            RenderTransform = NoteLinkPopupScale,
            Child = NoteLinkList
        };
        ApplyPopupLook(NoteLinkPopup, PlacementMode.Relative, true);
        EditorGrid.Children.Add(NoteLinkPopup);

        ContextMenuPopup.PlacementTarget = NoteContentBox;
        ContextMenuPopup.Child = new Border
        {
            RenderTransformOrigin = center,
            RenderTransform = ContextMenuScale,
            Child = ContextMenuList
        };
        ApplyPopupLook(ContextMenuPopup, PlacementMode.Relative, false);
        EditorGrid.Children.Add(ContextMenuPopup);

        Grid.SetRow(EditorGrid, 4);
        editorColumn.Children.Add(EditorGrid);

        // Status bar
        var statusDock = new DockPanel();
        DockPanel.SetDock(SaveStatusLabel, Dock.Right);
        statusDock.Children.Add(SaveStatusLabel);
        statusDock.Children.Add(WordCountLabel);
        Grid.SetRow(statusDock, 5);
        editorColumn.Children.Add(statusDock);

        // ── Side view ──
        Grid.SetColumn(SideViewDivider, 2);
        contentGrid.Children.Add(SideViewDivider);

        MakeGlyphButton(SideViewCloseBtn, "✕");
        var sideViewHeader = new DockPanel();
        DockPanel.SetDock(SideViewCloseBtn, Dock.Right);
        sideViewHeader.Children.Add(SideViewCloseBtn);
        sideViewHeader.Children.Add(SideViewTitleText);

        var sideViewDock = new DockPanel();
        DockPanel.SetDock(sideViewHeader, Dock.Top);
        sideViewDock.Children.Add(sideViewHeader);
        DockPanel.SetDock(SideViewLabel, Dock.Bottom);
        sideViewDock.Children.Add(SideViewLabel);
        // The side view only shows a note: nothing saves it, so it takes no typing.
        SideViewContentBox.IsReadOnly = true;
        sideViewDock.Children.Add(SideViewContentBox);
        SideViewPanel.Child = sideViewDock;
        Grid.SetColumn(SideViewPanel, 3);
        contentGrid.Children.Add(SideViewPanel);

        // ── History ──
        Grid.SetColumn(HistoryDivider, 4);
        contentGrid.Children.Add(HistoryDivider);

        var historyDock = new DockPanel();
        MakeGlyphButton(HistoryCloseBtn, "✕");
        HistoryCloseBtn.HorizontalAlignment = HorizontalAlignment.Right;
        DockPanel.SetDock(HistoryCloseBtn, Dock.Top);
        historyDock.Children.Add(HistoryCloseBtn);
        historyDock.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = HistoryListPanel
        });
        HistoryPanel.Child = historyDock;
        Grid.SetColumn(HistoryPanel, 5);
        contentGrid.Children.Add(HistoryPanel);

        // ── Settings overlay ──
        var settingsGrid = new Grid();
        settingsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        settingsGrid.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(SettingsCategoryPanel, 0);
        settingsGrid.Children.Add(SettingsCategoryPanel);

        MakeGlyphButton(SettingsCloseBtn, "✕");
        SettingsCloseBtn.RenderTransformOrigin = center;
        SettingsCloseBtn.RenderTransform = SettingsCloseBtnScale;
        var settingsHeader = new DockPanel();
        DockPanel.SetDock(SettingsCloseBtn, Dock.Right);
        settingsHeader.Children.Add(SettingsCloseBtn);
        settingsHeader.Children.Add(SettingsCategoryTitle);

        var settingsDock = new DockPanel();
        DockPanel.SetDock(settingsHeader, Dock.Top);
        settingsDock.Children.Add(settingsHeader);
        DockPanel.SetDock(VersionLabel, Dock.Bottom);
        settingsDock.Children.Add(VersionLabel);
        settingsDock.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = SettingsContent
        });
        Grid.SetColumn(settingsDock, 1);
        settingsGrid.Children.Add(settingsDock);

        // OpenSettings and CloseSettings animate the opacity and switch the hit testing; the tinted
        // background is the backdrop whose click closes the panel.
        SettingsOverlay.Opacity = 0;
        SettingsOverlay.IsHitTestVisible = false;
        SettingsOverlay.Background = new SolidColorBrush(Color.FromArgb(0x40, 0, 0, 0));
        var settingsCard = new Border
        {
            RenderTransform = SettingsSlide,
            Child = settingsGrid,
            Margin = new Thickness(40),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(12)
        };
        settingsCard.SetResourceReference(Border.BackgroundProperty, "WindowBackground");
        SettingsOverlay.Children.Add(settingsCard);
        Grid.SetRowSpan(SettingsOverlay, 2);
        rootGrid.Children.Add(SettingsOverlay);

        // ── Context popups ──
        FolderContextInner.RenderTransformOrigin = center;
        FolderContextInner.RenderTransform = FolderContextScale;
        FolderContextInner.Child = FolderContextList;
        FolderContextPopup.Child = FolderContextInner;
        ApplyPopupLook(FolderContextPopup, PlacementMode.MousePoint, false);
        rootGrid.Children.Add(FolderContextPopup);

        NoteContextInner.RenderTransformOrigin = center;
        NoteContextInner.RenderTransform = NoteContextScale;
        NoteContextInner.Child = NoteContextList;
        NoteContextPopup.Child = NoteContextInner;
        ApplyPopupLook(NoteContextPopup, PlacementMode.MousePoint, false);
        rootGrid.Children.Add(NoteContextPopup);

        QuickToastPopup.Child = new Border
        {
            RenderTransformOrigin = center,
            RenderTransform = QuickToastScale,
            Child = QuickToastText
        };
        QuickToastPopup.PlacementTarget = RootBorder;
        ApplyPopupLook(QuickToastPopup, PlacementMode.Center, true);
        rootGrid.Children.Add(QuickToastPopup);

        // ── Maximize & splash overlays ──
        MaxOverlay.Visibility = Visibility.Collapsed;
        MaxOverlay.RenderTransformOrigin = center;
        MaxOverlay.RenderTransform = MaxOverlayScale;
        MaxOverlay.Child = MaxOverlayLogoTelvator;
        Grid.SetRowSpan(MaxOverlay, 2);
        rootGrid.Children.Add(MaxOverlay);

        var splashTransforms = new TransformGroup();
        splashTransforms.Children.Add(SplashLogoScale);
        splashTransforms.Children.Add(SplashLogoTranslate);
        SplashLogoGroup.RenderTransformOrigin = center;
        SplashLogoGroup.RenderTransform = splashTransforms;
        SplashLogoGroup.Children.Add(new TextBlock
        {
            Text = "CysaTra", FontSize = 40, FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        });
        SplashOverlay.SetResourceReference(Border.BackgroundProperty, "WindowBackground");
        SplashOverlay.CornerRadius = new CornerRadius(26);
        SplashOverlay.Child = SplashLogoGroup;
        Grid.SetRowSpan(SplashOverlay, 2);
        rootGrid.Children.Add(SplashOverlay);

        // Starts in the normal (card) chrome: 28 inset, 26 corners.
        ApplyMaximizeChrome(false);

        // ═══════════════════════════════════════════════════════════════
        // EVENT WIRING
        // ═══════════════════════════════════════════════════════════════

        TitleBarBorder.MouseLeftButtonDown += TitleBar_MouseLeftButtonDown;

        stoplightPill.MouseEnter += Stoplight_MouseEnter;
        stoplightPill.MouseLeave += Stoplight_MouseLeave;
        stoplightPill.PreviewMouseLeftButtonDown += StoplightPill_MouseDown;
        stoplightPill.PreviewMouseLeftButtonUp += StoplightPill_MouseUp;

        BtnClose.Click += BtnClose_Click;
        BtnClose.MouseEnter += BtnClose_MouseEnter;
        BtnClose.MouseLeave += BtnClose_MouseLeave;
        BtnMinimize.Click += BtnMinimize_Click;
        BtnMinimize.MouseEnter += BtnMinimize_MouseEnter;
        BtnMinimize.MouseLeave += BtnMinimize_MouseLeave;
        BtnMaximize.Click += BtnMaximize_Click;
        BtnMaximize.MouseEnter += BtnMaximize_MouseEnter;
        BtnMaximize.MouseLeave += BtnMaximize_MouseLeave;

        TitleBarPill.MouseEnter += TitlePill_MouseEnter;
        TitleBarPill.MouseLeave += TitlePill_MouseLeave;
        TitleBarPill.PreviewMouseLeftButtonDown += TitlePill_MouseDown;
        TitleBarPill.PreviewMouseLeftButtonUp += TitlePill_MouseUp;
        toggleSidebarButton.Click += ToggleSidebar_Click;
        settingsButton.Click += Settings_Click;

        SearchPill.MouseEnter += SearchPill_MouseEnter;
        SearchPill.MouseLeave += SearchPill_MouseLeave;
        SearchPill.PreviewMouseLeftButtonDown += SearchPill_MouseDown;
        SearchPill.PreviewMouseLeftButtonUp += SearchPill_MouseUp;
        SearchPill.MouseLeftButtonDown += Search_Click;
        SearchBox.TextChanged += SearchBox_TextChanged;
        SortButton.Click += SortNotes_Click;
        SelectionBannerClose.MouseLeftButtonDown += SelectionBannerClose_Click;

        BottomPillInner.MouseEnter += BottomPill_MouseEnter;
        BottomPillInner.MouseLeave += BottomPill_MouseLeave;
        BottomPillInner.PreviewMouseLeftButtonDown += BottomPill_MouseDown;
        BottomPillInner.PreviewMouseLeftButtonUp += BottomPill_MouseUp;
        newNoteButton.Click += NewNote_Click;
        newFolderButton.Click += NewFolder_Click;
        deleteNoteButton.Click += DeleteNote_Click;

        TimelineBtn.MouseEnter += TimelineBtn_MouseEnter;
        TimelineBtn.MouseLeave += TimelineBtn_MouseLeave;
        TimelineBtn.MouseLeftButtonDown += TimelineBtn_Click;
        NoteTitleBox.TextChanged += NoteTitle_TextChanged;

        FlowerEmojiHost.MouseEnter += FlowerEmojiHost_MouseEnter;
        FlowerEmojiHost.MouseLeave += FlowerEmojiHost_MouseLeave;
        FlowerEmojiHost.PreviewMouseLeftButtonDown += FlowerEmojiHost_MouseDown;
        FlowerEmojiHost.MouseLeftButtonDown += FlowerEmojiHost_MouseLeftButtonDown;

        FormatPill.MouseEnter += FormatPill_MouseEnter;
        FormatPill.MouseLeave += FormatPill_MouseLeave;
        FormatPill.PreviewMouseLeftButtonDown += FormatPill_MouseDown;
        FormatPill.PreviewMouseLeftButtonUp += FormatPill_MouseUp;
        BtnBold.Click += Format_Bold;
        BtnItalic.Click += Format_Italic;
        BtnUnderline.Click += Format_Underline;
        BtnStrike.Click += Format_Strikethrough;
        fontSizeDownButton.Click += Format_FontSizeDown;
        fontSizeUpButton.Click += Format_FontSizeUp;

        FontPickerPillBorder.MouseEnter += FontFamilyPicker_MouseEnter;
        FontPickerPillBorder.MouseLeave += FontFamilyPicker_MouseLeave;
        FontPickerPillBorder.PreviewMouseLeftButtonDown += FontFamilyPicker_MouseDown;
        FontPickerPillBorder.PreviewMouseLeftButtonUp += FontFamilyPicker_MouseUp;
        FontPickerPillBorder.MouseLeftButtonDown += FontPickerBorder_Click;

        BtnAlignLeft.Click += Format_AlignLeft;
        BtnAlignCenter.Click += Format_AlignCenter;
        bulletListButton.Click += Format_BulletList;
        numberedListButton.Click += Format_NumberedList;
        checklistButton.Click += Format_Checklist;
        TextColorPickerBorder.MouseLeftButtonDown += TextColorPicker_Click;
        HighlightPickerBorder.MouseLeftButtonDown += HighlightPicker_Click;
        attachDocumentButton.Click += AttachDocument_Click;
        insertImageButton.Click += Format_InsertImage;
        insertLinkButton.Click += Format_InsertLink;
        BtnScanDates.Click += BtnScanDates_Click;

        FindBox.TextChanged += FindBox_TextChanged;
        FindBox.KeyDown += FindBox_KeyDown;
        FindPrevBtn.MouseLeftButtonDown += FindPrev_Click;
        FindNextBtn.MouseLeftButtonDown += FindNext_Click;
        ReplaceToggleBtn.MouseLeftButtonDown += ReplaceToggle_Click;
        FindCloseBtn.MouseLeftButtonDown += FindClose_Click;
        ReplaceBox.KeyDown += ReplaceBox_KeyDown;
        replaceOneButton.MouseLeftButtonDown += ReplaceOne_Click;
        ReplaceAllBtn.MouseLeftButtonDown += ReplaceAll_Click;

        EditorGrid.MouseMove += EditorGrid_MouseMove;
        EditorGrid.MouseLeave += EditorGrid_MouseLeave;
        NoteContentBox.TextChanged += NoteContent_TextChanged;
        NoteContentBox.SelectionChanged += NoteContentBox_SelectionChanged;
        NoteContentBox.GotFocus += NoteContentBox_GotFocus;
        NoteContentBox.PreviewMouseWheel += NoteContentBox_PreviewMouseWheel;
        NoteContentBox.PreviewMouseRightButtonUp += NoteContentBox_RightClick;
        NoteContentBox.PreviewDragOver += NoteContentBox_PreviewDragOver;
        NoteContentBox.Drop += NoteContentBox_Drop;
        NoteContentBox.PreviewKeyDown += NoteContentBox_PreviewKeyDown;

        SideViewCloseBtn.MouseLeftButtonDown += SideViewClose_Click;
        SideViewCloseBtn.MouseEnter += HistoryCloseBtn_MouseEnter;
        SideViewCloseBtn.MouseLeave += HistoryCloseBtn_MouseLeave;

        HistoryCloseBtn.MouseLeftButtonDown += HistoryClose_Click;
        HistoryCloseBtn.MouseEnter += HistoryCloseBtn_MouseEnter;
        HistoryCloseBtn.MouseLeave += HistoryCloseBtn_MouseLeave;

        SettingsCloseBtn.MouseLeftButtonDown += SettingsClose_Click;
        SettingsCloseBtn.MouseEnter += SettingsCloseBtn_MouseEnter;
        SettingsCloseBtn.MouseLeave += SettingsCloseBtn_MouseLeave;
        SettingsOverlay.MouseLeftButtonDown += SettingsOverlay_BackdropClick;
    }

    /// <summary>A rounded pill painted with the given palette brush.</summary>
    private static void ApplyPillLook(Border pill, string brushKey)
    {
        // A resource reference rather than a fixed brush, so the pill repaints if the palette
        // dictionary's brush for this key is replaced.
        pill.SetResourceReference(Border.BackgroundProperty, brushKey);
        // Every pill gets the same 14 radius, whichever brush key it uses.
        pill.CornerRadius = new CornerRadius(14);
        pill.Padding = new Thickness(6, 2, 6, 2);
        pill.VerticalAlignment = VerticalAlignment.Center;
    }

    /// <summary>
    /// A Border used as a button: a pill background makes its whole area take clicks, and the
    /// glyph shows what it does.
    /// </summary>
    private static void MakeGlyphButton(Border b, string glyph)
    {
        // Looked up by resource reference, so glyph buttons follow palette changes like the pills
        // do.
        b.SetResourceReference(Border.BackgroundProperty, "PillBackground");
        b.CornerRadius = new CornerRadius(8);
        b.Padding = new Thickness(7, 3, 7, 3);
        b.Margin = new Thickness(2);
        // A Border gives no cue that it can be clicked, so the hand cursor marks it as a button.
        b.Cursor = System.Windows.Input.Cursors.Hand;
        b.VerticalAlignment = VerticalAlignment.Center;
        // Replaces any existing child. The glyph string is shown as plain text, centred
        // horizontally.
        b.Child = new TextBlock { Text = glyph, HorizontalAlignment = HorizontalAlignment.Center };
    }

    /// <summary>
    /// Where the popup opens and whether an outside click closes it; its content border gets the
    /// window background, since the popup itself is transparent.
    /// </summary>
    private static void ApplyPopupLook(Popup popup, PlacementMode placement, bool staysOpen)
    {
        popup.Placement = placement;
        popup.StaysOpen = staysOpen;
        // Needed so the rounded corners of the content border show over transparent space instead
        // of a square backdrop.
        popup.AllowsTransparency = true;
        // Styling happens only if Child is already a Border, so each popup's Child must be
        // assigned before this call, as every call in InitializeComponent does.
        if (popup.Child is Border inner)
        {
            // Uses the window's own background resource, so popups match the window and follow
            // palette changes.
            inner.SetResourceReference(Border.BackgroundProperty, "WindowBackground");
            inner.CornerRadius = new CornerRadius(10);
            inner.Padding = new Thickness(4);
        }
    }
}
