/*
 * Holds more of the main window's shared state. The fields are read and changed by the handlers of
 * this partial class and hold the open note, drag state, theme palettes, user settings, image-tool
 * targets and the saved window bounds. The note list, folders, custom colours and theme live in
 * MainWindow.xaml.cs, whose constructor also creates the save timer declared here.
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



        // Shared by several parts of the window
        private bool _selectMode = false;
        private bool _shiftWasSoleKey = false;
        private bool _shiftClickOccurred = false;
        private bool _buttonsOnRight = false;
        private bool _windowsStyleButtons = false;
        private bool _slashActive = false;
        private bool _noteLinkActive = false;
        private int _popupSelectedIndex = 0;
        private Image? _hoveredImage = null;
        private Popup? _fontPickerPopup = null;
        private readonly DispatcherTimer _fontPickerIdleTimer;
        private readonly DispatcherTimer _quickToastTimer;
        private DispatcherTimer? _trailTimer = null;
        private double _ghostBaseLeft;
        private double _ghostBaseTop;

        // Window core
        private bool _animating = false;
        private bool _isManuallyMaximized = false;
        private bool _replaceRowOpen = false;
        private NoteSortOrder _sortOrder = NoteSortOrder.ModifiedDesc;
        private System.IO.FileSystemWatcher? _suiteWatcher = null;
        private readonly DispatcherTimer _historySnapshotTimer;

        // Image tools
        private Image? _imageToolsTarget = null;
        private Popup?  _imageToolsPopup  = null;
        private bool _imageTablePopupHover = false;
        private string _imageToolsTargetNoteId = "";
        private string _imageToolsTargetImgUri = ""; // captured at open time — never look up Source from target

        // Also save window position
        private double _savedLeft   = double.NaN;
        /// <summary>
        /// NaN means no position has been saved yet. The default width and height match the 1050 by
        /// 680 size set in the XAML.
        /// </summary>
        private double _savedTop    = double.NaN;
        private double _savedWidth  = 1050;
        private double _savedHeight = 680;
    }
}
