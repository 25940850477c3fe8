/*
 * Holds more of the main window's shared state. The fields are read and changed by the handlers of
 * this partial class and hold the open note, drag state, theme palettes, user settings, the state
 * of select mode, the popups, the side view, find, history and settings, image-tool targets and
 * the saved window bounds. The note list, folders, custom colours and theme live in
 * MainWindow.cs, whose constructor also creates the save timer declared here.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;

namespace CysaTra
{
    public partial class MainWindow : Window
    {
        // ======================================================================
        // FIELDS
        // ======================================================================

        private Note? _currentNote = null;
        private bool _ignoreTextChange = false;
        private readonly DispatcherTimer _saveTimer;

        // Folder management
        private string? _currentFolderId = null;
        private readonly List<string> _sortableIds = new();
        private readonly Dictionary<string, FrameworkElement> _sortableElements = new();
        /// <summary>
        /// Starts at -1, which is outside every valid list index.
        /// </summary>
        private int _dragInsertIdx = -1;
        private Point _dragStartPoint;
        private FrameworkElement? _draggingElement;
        private Folder? _draggingFolder;

        // Note dragging
        private Note? _draggingNote;
        private Window? _dragGhost;
        private Point _dragGrabOffset;
        private Point _dragStart;          // window-relative position at drag start
        private bool  _dragPending    = false; // button down but threshold not yet exceeded
        private string _dragOriginFolderId = "";

        // Themes
        /// <summary>
        /// Every name in this order also has a row in _themeAccents.
        /// </summary>
        private readonly List<string> _themeOrder =
            new() { "normal", "comic", "ocean", "sunset", "sky", "cooper", "papaya", "groovy", "moss", "velvet", "nebula", "custom" };

        /// <summary>
        /// Each row holds, in order, the accent, soft, mid, hover and glow colours. In every row
        /// the mid and glow values are the same, and the "custom" row starts with the same values
        /// as "normal".
        /// </summary>
        private readonly Dictionary<string, (string accent, string accentSoft, string accentMid,
                                               string accentHover, string accentGlow)> _themeAccents = new()
        {
            { "normal",  ("#A8BBA4", "#E6ECE4", "#C2CFBD", "#93A88F", "#C2CFBD") },
            { "comic",   ("#E05A2B", "#FFF2EC", "#F5C5AE", "#C04C24", "#F5C5AE") },
            { "ocean",   ("#4A8FAF", "#E2F0F6", "#AED4E3", "#396E8C", "#AED4E3") },
            { "sunset",  ("#C4622A", "#FDECD8", "#F0AA7B", "#A85022", "#F0AA7B") },
            { "sky",     ("#5B8EC9", "#E5EFF7", "#B8D3E8", "#3D70AB", "#B8D3E8") },
            { "cooper",  ("#8A3428", "#F2E6E4", "#CFADAA", "#6E2A21", "#CFADAA") },
            { "papaya",  ("#5A8470", "#E4EDEA", "#ADC6BB", "#42644F", "#ADC6BB") },
            { "groovy",  ("#7A3E8D", "#EEE6F5", "#C4ADD7", "#5D2E6C", "#C4ADD7") },
            { "moss",    ("#3C6E49", "#E7EFE9", "#A8C5B0", "#2D5238", "#A8C5B0") },
            { "velvet",  ("#A052B8", "#F2E6F9", "#D5B8E3", "#7D3D95", "#D5B8E3") },
            { "nebula",  ("#4668B4", "#E4E9F5", "#ABB9DC", "#33528E", "#ABB9DC") },
            { "custom",  ("#A8BBA4", "#E6ECE4", "#C2CFBD", "#93A88F", "#C2CFBD") }
        };

        // Settings
        private string _createdDate   = "";
        private int    _fontSize       = 13;
        private int    _uiScalePercent = 100;
        private int    _noteAppearanceMode = 0; // 0 = light, 1 = dark
        private string _selectedFont  = "Lato";
        private string _fontSearch    = "";
        private List<string> _customThemes       = new();
        private List<string> _customFolderTemplates = new();
        private List<string> _customBlockBgColors  = new();
        private Popup? _customColorPopup = null;



        // Select mode, and the Shift state that tells a lone Shift tap (which toggles it) from a
        // Shift+click
        private bool _selectMode = false;
        private bool _shiftWasSoleKey = false;
        private bool _shiftClickOccurred = false;

        // Title bar buttons: their side and their look, read from data.json
        private bool _buttonsOnRight = false;
        private bool _windowsStyleButtons = false;

        // Maximize morph: one is running; the window was maximized by the morph
        private bool _animating = false;
        private bool _isManuallyMaximized = false;

        // Slash-command and note-link popups, and the row the arrow keys have selected in them
        private bool _slashActive = false;
        private bool _noteLinkActive = false;
        private int _popupSelectedIndex = 0;

        // Font picker
        private Popup? _fontPickerPopup = null;
        private readonly DispatcherTimer _fontPickerIdleTimer;
        private TextBlock? _fontPickerLabel;
        private Border? _fontPickerPopupBorder;

        // Sidebar: sort order, the last note opened by a plain card click, and the note and anchor
        // of the flower picker
        private NoteSortOrder _sortOrder = NoteSortOrder.ModifiedDesc;
        private Note? _lastClickedNote;
        private FrameworkElement? _flowerEmojiAnchor;
        private Note? _flowerPopupNote;

        // Drag state of the sidebar cards
        private Note? _dragSourceNote;
        private int _dragSourceIdx = -1;
        private Grid? _dragSourceOuterGrid;
        private bool _isDragging;
        private Brush? _dragCardBg;
        private double _dragGhostCardWpfWidth;
        private double _dragGhostOffsetX;
        private double _dragGhostOffsetY;
        private bool _dropHandled;
        private readonly List<(Border Card, Note Note)> _sidebarCards = new();

        // Trail of a multi-note drag: its frame timer and the base its first ghost follows
        private DispatcherTimer? _trailTimer = null;
        private double _ghostBaseLeft;
        private double _ghostBaseTop;

        // The note shown in the side view, or null while it is closed.
        private Note? _sideNote;

        // Find bar: the replace row is shown
        private bool _replaceRowOpen = false;

        // History state: whether the panel is shown, whether a restore is loading content (no
        // snapshot is taken then), the id of the restored version (null = newest is current),
        // and the timer that tries for a snapshot every 30 s.
        private bool _historyPanelOpen = false;
        private bool _isRestoringSnapshot = false;
        private string? _currentSnapshotId = null;
        private readonly DispatcherTimer _historySnapshotTimer;
        // The running width tween of each column, so a new one replaces it instead of racing it.
        private readonly Dictionary<ColumnDefinition, EventHandler> _columnAnimations = new();

        // Momentum wheel scrolling: the cached inner ScrollViewer, the remaining velocity and the
        // frame timer that spends it.
        private ScrollViewer? _editorScrollViewer;
        private double _scrollVelocity;
        private DispatcherTimer? _scrollTimer;

        // Settings overlay, the quick toast's timer, and the watcher of the suite file
        private bool _settingsOpen;
        private readonly DispatcherTimer _quickToastTimer;
        private System.IO.FileSystemWatcher? _suiteWatcher = null;

        // Image tools
        private Image? _imageToolsTarget = null;
        private Popup?  _imageToolsPopup  = null;
        private bool _imageTablePopupHover = false;
        private string _imageToolsTargetNoteId = "";
        private string _imageToolsTargetImgUri = ""; // captured at open time — never look up Source from target
        // The image under the pointer, the toolbar's buttons and its shared hide callbacks (set
        // by EnsureImageToolsPopup), and the hover hide timer of ScheduleImageHide
        private Image? _hoveredImage = null;
        private Button? _imageToolsWrapBtn;
        private Button? _imageToolsRoundBtn;
        private Button? _imageToolsShadowBtn;
        private Button? _imageToolsDeleteBtn;
        private Action? _imageToolsScheduleHide;
        private Action? _imageToolsCancelHide;
        private DispatcherTimer? _imageHideTimer;
        // Image drag: where the press started (editor coordinates) and whether a drag may start.
        private Point _imageDragStart;
        private bool _imageDragArmed = false;

        // Also save window position
        private double _savedLeft   = double.NaN;
        /// <summary>
        /// NaN means no position has been saved yet. The default width and height match the 1050 by
        /// 680 size that the view (MainWindow.View.cs) sets.
        /// </summary>
        private double _savedTop    = double.NaN;
        private double _savedWidth  = 1050;
        private double _savedHeight = 680;
    }
}
