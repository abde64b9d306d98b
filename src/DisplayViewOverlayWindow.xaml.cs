/*
 * Places up to sixteen DisplayTile controls over one display output by giving each tile a Margin
 * inside the tile grid, so tile geometry is a set of insets worked out in ArrangeOverride. Setting
 * TileLayout, or CustomTileLayout while the layout is "custom", rebuilds the visible and hidden
 * tile sets. It then forces a synchronous layout pass that recomputes those margins, or shows only
 * the maximised tile. Tiles report selection and maximise to the window, which clears other
 * selections or re-lays out, then re-raises both as window events. A dispatcher timer hides the
 * idle cursor, shell mode strips the system menu, and only ForceClose closes the window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;


namespace VelmeRio
{
    public partial class DisplayViewOverlayWindow : Window, INotifyPropertyChanged
    {
        #region Imports

        /// <summary>
        /// Reads a 32-bit window attribute chosen by nIndex. OnLoaded passes GWL_STYLE to fetch the
        /// current style bits of this window's HWND before it clears one bit.
        /// </summary>
        [DllImport("user32.dll", SetLastError=true)]
        static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        /// <summary>
        /// Writes the attribute back. OnLoaded passes the value read by GetWindowLong, so every
        /// style bit except the cleared one is kept.
        /// </summary>
        [DllImport("user32.dll", SetLastError=true)]
        static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        #endregion


        #region Private constants

        /// <summary>
        /// Seconds of mouse inactivity before the cursor is hidden. It is used both when the timer
        /// is built and each time OnMouseMove re-arms it.
        /// </summary>
        private const int AUTOHIDEMOUSETIMEOUT = 5;

        /// <summary>
        /// Fixed row capacity of the occupancy grid in ArrangeEagleEyeCustomLayout. A square tile
        /// can only be placed where it fits within these rows and within the column count taken
        /// from the layout string.
        /// </summary>
        protected const int EAGLEEYEMAXROWS = 48;

        #endregion

        #region Public delegates

        /// <summary>
        /// Signature shared by both window events. The sender is this window and the flag is the
        /// new selected or maximised state, so handlers find the tile itself through SelectedTile
        /// or MaximisedTile.
        /// </summary>
        public delegate void OnDisplayViewTileSelectedHandler(DisplayViewOverlayWindow sender, bool activated);

        #endregion

        #region Public events

        /// <summary>
        /// Raised from OnTileSelected after any tile reports a selection change. When the flag is
        /// true, the other tiles have already been deselected.
        /// </summary>
        public virtual event OnDisplayViewTileSelectedHandler DisplayViewTileSelected;
        /// <summary>
        /// Raised from OnTileMaximised after a layout pass has already run for the new maximised
        /// state, and before the rendering target is told which tile is maximised.
        /// </summary>
        public virtual event OnDisplayViewTileSelectedHandler DisplayViewTileMaximised;

        #endregion

        /// <summary>
        /// Win32 nIndex values for GetWindowLong and SetWindowLong. Negative offsets select system
        /// attributes rather than per-window extra bytes.
        /// </summary>
        private enum WindowLongParam
        {
            GWL_WNDPROC = -4,
            GWLP_HINSTANCE = -6,
            GWLP_HWNDPARENT = -8,
            GWL_ID = -12,
            /// <summary>
            /// Selects the window style DWORD, which is the value OnLoaded edits.
            /// </summary>
            GWL_STYLE = -16,
            GWL_EXSTYLE = -20,
            GWL_USERDATA = -21
        }

        /// <summary>
        /// Win32 window style bits. The enum is uint because WS_POPUP sets the top bit, which does
        /// not fit in a positive int.
        /// </summary>
        [Flags]
        private enum WindowStyles : uint
        {
            WS_BORDER = 0x00800000,
            WS_CAPTION = 0x00C00000,
            WS_CHILD = 0x40000000,
            WS_CLIPCHILDREN = 0x02000000,
            WS_CLIPSIBLINGS = 0x04000000,
            WS_DISABLED = 0x08000000,
            WS_DLGFRAME = 0x00400000,
            WS_GROUP = 0x00020000,
            WS_HSCROLL = 0x00100000,
            WS_MAXIMIZE = 0x01000000,
            WS_MAXIMIZEBOX = 0x00010000,
            WS_MINIMIZE = 0x20000000,
            WS_MINIMIZEBOX = 0x00020000,
            WS_OVERLAPPED = 0x00000000,
            /// <summary>
            /// Combines the caption, system menu, sizing frame and minimise and maximise box bits,
            /// so it includes WS_SYSMENU.
            /// </summary>
            WS_OVERLAPPEDWINDOW = WS_OVERLAPPED | WS_CAPTION | WS_SYSMENU | WS_SIZEFRAME | WS_MINIMIZEBOX | WS_MAXIMIZEBOX,
            /// <summary>
            /// The u suffix is needed because 0x80000000 exceeds int.MaxValue.
            /// </summary>
            WS_POPUP = 0x80000000u,
            WS_POPUPWINDOW = WS_POPUP | WS_BORDER | WS_SYSMENU,
            WS_SIZEFRAME = 0x00040000,
            /// <summary>
            /// The bit OnLoaded clears in shell mode. Without it, Windows shows no system menu and
            /// no caption buttons on the window.
            /// </summary>
            WS_SYSMENU = 0x00080000,
            WS_TABSTOP = 0x00010000,
            WS_VISIBLE = 0x10000000,
            WS_VSCROLL = 0x00200000
        }

        /// <summary>
        /// Win32 extended style bits, read and written through the GWL_EXSTYLE index. The composite
        /// entries are unions of single bits listed beside them.
        /// </summary>
        [Flags]
        public enum WindowStylesEx : uint
        {
            WS_EX_ACCEPTFILES = 0x00000010,
            WS_EX_APPWINDOW = 0x00040000,
            WS_EX_CLIENTEDGE = 0x00000200,
            WS_EX_COMPOSITED = 0x02000000,
            WS_EX_CONTEXTHELP = 0x00000400,
            WS_EX_CONTROLPARENT = 0x00010000,
            WS_EX_DLGMODALFRAME = 0x00000001,
            WS_EX_LAYERED = 0x00080000,
            WS_EX_LAYOUTRTL = 0x00400000,
            WS_EX_LEFT = 0x00000000,
            WS_EX_LEFTSCROLLBAR = 0x00004000,
            WS_EX_LTRREADING = 0x00000000,
            WS_EX_MDICHILD = 0x00000040,
            WS_EX_NOACTIVATE = 0x08000000,
            WS_EX_NOINHERITLAYOUT = 0x00100000,
            WS_EX_NOPARENTNOTIFY = 0x00000004,
            WS_EX_OVERLAPPEDWINDOW = (WS_EX_WINDOWEDGE | WS_EX_CLIENTEDGE),
            WS_EX_PALETTEWINDOW = (WS_EX_WINDOWEDGE | WS_EX_TOOLWINDOW | WS_EX_TOPMOST),
            WS_EX_RIGHT = 0x00001000,
            WS_EX_RIGHTSCROLLBAR = 0x00000000,
            WS_EX_RTLREADING = 0x00002000,
            WS_EX_STATICEDGE = 0x00020000,
            WS_EX_TOOLWINDOW = 0x00000080,
            WS_EX_TOPMOST = 0x00000008,
            WS_EX_TRANSPARENT = 0x00000020,
            WS_EX_WINDOWEDGE = 0x00000100
        }

        /// <summary>
        /// Binds all sixteen tiles to one output and one view, sets up the cursor timer and hooks
        /// window lifetime events. No layout is applied yet because TileLayout starts empty.
        /// </summary>
        public DisplayViewOverlayWindow(int displayOutputId, DisplayView displayView)
        {
            // Must run first, because it creates x_Tile1 through x_Tile16 from the XAML and every
            // later line reads those fields.
            InitializeComponent();

            m_DisplayOutputId = displayOutputId;
            m_DisplayView = displayView;

            // With the layout starting empty, the TileLayout setter ignores a later "" assignment.
            // The visible and hidden sets therefore stay empty until a real layout name is set,
            // though ArrangeOverride still hides every tile for "".
            m_Layout = "";

            // Makes the window the binding source for its own content, which the PropertyChanged
            // notifications feed.
            DataContext = this;

            // Keys follow the pattern "tile_N" for N from 1 to 16. SelectTile, the custom parsers
            // and the custom arrange methods all rebuild keys in that form, so the names must stay
            // as they are.
            m_AllTiles.Add("tile_1", x_Tile1);
            m_AllTiles.Add("tile_2", x_Tile2);
            m_AllTiles.Add("tile_3", x_Tile3);
            m_AllTiles.Add("tile_4", x_Tile4);
            m_AllTiles.Add("tile_5", x_Tile5);
            m_AllTiles.Add("tile_6", x_Tile6);
            m_AllTiles.Add("tile_7", x_Tile7);
            m_AllTiles.Add("tile_8", x_Tile8);
            m_AllTiles.Add("tile_9", x_Tile9);
            m_AllTiles.Add("tile_10", x_Tile10);
            m_AllTiles.Add("tile_11", x_Tile11);
            m_AllTiles.Add("tile_12", x_Tile12);
            m_AllTiles.Add("tile_13", x_Tile13);
            m_AllTiles.Add("tile_14", x_Tile14);
            m_AllTiles.Add("tile_15", x_Tile15);
            m_AllTiles.Add("tile_16", x_Tile16);

            // TileNum is zero-based while the dictionary key is one-based, so "tile_1" carries
            // TileNum 0. OnTileMaximised passes TileNum on to the rendering target.
            for (var tileNum = 1; tileNum <= 16; tileNum++)
            {
                m_AllTiles[string.Format("tile_{0}", tileNum)].DisplayView = displayView;
                m_AllTiles[string.Format("tile_{0}", tileNum)].DisplayOutputNum = m_DisplayOutputId;
                m_AllTiles[string.Format("tile_{0}", tileNum)].TileNum = tileNum - 1;
            }
            // Every tile shares the view's video panel and reports selection and maximise through
            // the same two handlers. That shared routing is how the window keeps one selection
            // across tiles.
            foreach (var tile in m_AllTiles.Values)
            {
                tile.VideoPanel = m_DisplayView.VideoPanel;
                tile.DisplayTileSelected += OnTileSelected;
                tile.DisplayTileMaximised += OnTileMaximised;
            }

            // A DispatcherTimer ticks on the UI thread, so the callback can set Cursor directly.
            m_AutoHideMouseTimer = new DispatcherTimer();
            m_AutoHideMouseTimer.Tick += AutoHideMouseTimerCallback;
            m_AutoHideMouseTimer.Interval = new TimeSpan(0, 0, AUTOHIDEMOUSETIMEOUT);
            // The timer starts at once and keeps ticking until ForceClose stops it; OnMouseMove
            // only pushes the next tick back.
            m_AutoHideMouseTimer.Start();

            // The system menu can only be edited once a window handle exists, which is why that
            // work waits for Loaded. Closing is hooked so that ordinary close requests can be
            // vetoed.
            Loaded += OnLoaded;
            Closing += OnClosing;
        }

        /// <summary>
        /// Height, before scaling, of the strip taken off the height that ArrangeOverride divides
        /// among tiles. Setting it only raises a notification, so margins follow at the next
        /// arrange pass.
        /// </summary>
        public double OverlayViewHeight
        {
            get
            {
                return m_OverlayViewHeight;
            }
            set
            {
                // An exact double comparison, so only a changed value notifies.
                if (m_OverlayViewHeight != value)
                {
                    m_OverlayViewHeight = value;
                    OnPropertyChanged("OverlayViewHeight");
                }
            }
        }

        /// <summary>
        /// UI scale copied to every tile. It also multiplies OverlayViewHeight in ArrangeOverride,
        /// so a 50-unit strip at scale 1.5 removes 75 from the height used for margins.
        /// </summary>
        public double UIScaleFactor
        {
            get
            {
                return m_UIScaleFactor;
            }

            set
            {
                if (m_UIScaleFactor != value)
                {
                    m_UIScaleFactor = value;
                    OnPropertyChanged("UIScaleFactor");
                    // Reads back the property just assigned, so all sixteen tiles receive the same
                    // value.
                    foreach (var tile in AllTiles.Values)
                    {
                        tile.UIScaleFactor = UIScaleFactor;
                    }
                }
            }
        }

        /// <summary>
        /// Name of the preset or custom arrangement. The "NxM" presets read as columns by rows, so
        /// "3x2" is three columns over two rows. A new value rebuilds VisibleTiles and HiddenTiles,
        /// then forces a synchronous layout so ArrangeOverride applies the matching margins before
        /// the setter returns; unknown names throw.
        /// </summary>
        public string TileLayout
        {
            get
            {
                return m_Layout;
            }

            set
            {
                // Reassigning the same name does nothing: the sets are not rebuilt and no layout
                // pass runs.
                if (value != m_Layout)
                {
                    m_Layout = value;
                    OnPropertyChanged("TileLayout");

                    // Only tile 1 is touched. Maximising is disallowed for "1x1", where that tile
                    // already fills the area, and allowed for every other name.
                    m_AllTiles["tile_1"].MaximiseAllowed = m_Layout != "1x1";

                    // Both sets are rebuilt from scratch. Each preset case then puts each of the
                    // sixteen tiles in exactly one of them.
                    m_VisibleTiles.Clear();
                    m_HiddenTiles.Clear();
                    // Each preset shows a prefix of the tiles, from tile_1 up to the count the
                    // layout needs, and hides the rest. Positions are assigned later by
                    // ArrangeOverride.
                    switch (m_Layout)
                    {
                        // With no layout, every tile is hidden and VisibleTiles stays empty.
                        case "":
                            m_HiddenTiles.Add("tile_1", x_Tile1);
                            m_HiddenTiles.Add("tile_2", x_Tile2);
                            m_HiddenTiles.Add("tile_3", x_Tile3);
                            m_HiddenTiles.Add("tile_4", x_Tile4);
                            m_HiddenTiles.Add("tile_5", x_Tile5);
                            m_HiddenTiles.Add("tile_6", x_Tile6);
                            m_HiddenTiles.Add("tile_7", x_Tile7);
                            m_HiddenTiles.Add("tile_8", x_Tile8);
                            m_HiddenTiles.Add("tile_9", x_Tile9);
                            m_HiddenTiles.Add("tile_10", x_Tile10);
                            m_HiddenTiles.Add("tile_11", x_Tile11);
                            m_HiddenTiles.Add("tile_12", x_Tile12);
                            m_HiddenTiles.Add("tile_13", x_Tile13);
                            m_HiddenTiles.Add("tile_14", x_Tile14);
                            m_HiddenTiles.Add("tile_15", x_Tile15);
                            m_HiddenTiles.Add("tile_16", x_Tile16);
                            break;
                        // A single tile. This is the one layout where tile_1's MaximiseAllowed is
                        // false.
                        case "1x1":
                            m_VisibleTiles.Add("tile_1", x_Tile1);
                            m_HiddenTiles.Add("tile_2", x_Tile2);
                            m_HiddenTiles.Add("tile_3", x_Tile3);
                            m_HiddenTiles.Add("tile_4", x_Tile4);
                            m_HiddenTiles.Add("tile_5", x_Tile5);
                            m_HiddenTiles.Add("tile_6", x_Tile6);
                            m_HiddenTiles.Add("tile_7", x_Tile7);
                            m_HiddenTiles.Add("tile_8", x_Tile8);
                            m_HiddenTiles.Add("tile_9", x_Tile9);
                            m_HiddenTiles.Add("tile_10", x_Tile10);
                            m_HiddenTiles.Add("tile_11", x_Tile11);
                            m_HiddenTiles.Add("tile_12", x_Tile12);
                            m_HiddenTiles.Add("tile_13", x_Tile13);
                            m_HiddenTiles.Add("tile_14", x_Tile14);
                            m_HiddenTiles.Add("tile_15", x_Tile15);
                            m_HiddenTiles.Add("tile_16", x_Tile16);
                            break;
                        // Four tiles in a 2 by 2 grid.
                        case "2x2":
                            m_VisibleTiles.Add("tile_1", x_Tile1);
                            m_VisibleTiles.Add("tile_2", x_Tile2);
                            m_VisibleTiles.Add("tile_3", x_Tile3);
                            m_VisibleTiles.Add("tile_4", x_Tile4);
                            m_HiddenTiles.Add("tile_5", x_Tile5);
                            m_HiddenTiles.Add("tile_6", x_Tile6);
                            m_HiddenTiles.Add("tile_7", x_Tile7);
                            m_HiddenTiles.Add("tile_8", x_Tile8);
                            m_HiddenTiles.Add("tile_9", x_Tile9);
                            m_HiddenTiles.Add("tile_10", x_Tile10);
                            m_HiddenTiles.Add("tile_11", x_Tile11);
                            m_HiddenTiles.Add("tile_12", x_Tile12);
                            m_HiddenTiles.Add("tile_13", x_Tile13);
                            m_HiddenTiles.Add("tile_14", x_Tile14);
                            m_HiddenTiles.Add("tile_15", x_Tile15);
                            m_HiddenTiles.Add("tile_16", x_Tile16);
                            break;
                        // Nine tiles in a 3 by 3 grid.
                        case "3x3":
                            m_VisibleTiles.Add("tile_1", x_Tile1);
                            m_VisibleTiles.Add("tile_2", x_Tile2);
                            m_VisibleTiles.Add("tile_3", x_Tile3);
                            m_VisibleTiles.Add("tile_4", x_Tile4);
                            m_VisibleTiles.Add("tile_5", x_Tile5);
                            m_VisibleTiles.Add("tile_6", x_Tile6);
                            m_VisibleTiles.Add("tile_7", x_Tile7);
                            m_VisibleTiles.Add("tile_8", x_Tile8);
                            m_VisibleTiles.Add("tile_9", x_Tile9);
                            m_HiddenTiles.Add("tile_10", x_Tile10);
                            m_HiddenTiles.Add("tile_11", x_Tile11);
                            m_HiddenTiles.Add("tile_12", x_Tile12);
                            m_HiddenTiles.Add("tile_13", x_Tile13);
                            m_HiddenTiles.Add("tile_14", x_Tile14);
                            m_HiddenTiles.Add("tile_15", x_Tile15);
                            m_HiddenTiles.Add("tile_16", x_Tile16);
                            break;
                        // All sixteen tiles are visible, so HiddenTiles stays empty.
                        case "4x4":
                            m_VisibleTiles.Add("tile_1", x_Tile1);
                            m_VisibleTiles.Add("tile_2", x_Tile2);
                            m_VisibleTiles.Add("tile_3", x_Tile3);
                            m_VisibleTiles.Add("tile_4", x_Tile4);
                            m_VisibleTiles.Add("tile_5", x_Tile5);
                            m_VisibleTiles.Add("tile_6", x_Tile6);
                            m_VisibleTiles.Add("tile_7", x_Tile7);
                            m_VisibleTiles.Add("tile_8", x_Tile8);
                            m_VisibleTiles.Add("tile_9", x_Tile9);
                            m_VisibleTiles.Add("tile_10", x_Tile10);
                            m_VisibleTiles.Add("tile_11", x_Tile11);
                            m_VisibleTiles.Add("tile_12", x_Tile12);
                            m_VisibleTiles.Add("tile_13", x_Tile13);
                            m_VisibleTiles.Add("tile_14", x_Tile14);
                            m_VisibleTiles.Add("tile_15", x_Tile15);
                            m_VisibleTiles.Add("tile_16", x_Tile16);
                            break;
                        // Both two-tile presets, stacked here and side by side below, show tiles 1
                        // and 2.
                        case "1x2":
                            m_VisibleTiles.Add("tile_1", x_Tile1);
                            m_VisibleTiles.Add("tile_2", x_Tile2);
                            m_HiddenTiles.Add("tile_3", x_Tile3);
                            m_HiddenTiles.Add("tile_4", x_Tile4);
                            m_HiddenTiles.Add("tile_5", x_Tile5);
                            m_HiddenTiles.Add("tile_6", x_Tile6);
                            m_HiddenTiles.Add("tile_7", x_Tile7);
                            m_HiddenTiles.Add("tile_8", x_Tile8);
                            m_HiddenTiles.Add("tile_9", x_Tile9);
                            m_HiddenTiles.Add("tile_10", x_Tile10);
                            m_HiddenTiles.Add("tile_11", x_Tile11);
                            m_HiddenTiles.Add("tile_12", x_Tile12);
                            m_HiddenTiles.Add("tile_13", x_Tile13);
                            m_HiddenTiles.Add("tile_14", x_Tile14);
                            m_HiddenTiles.Add("tile_15", x_Tile15);
                            m_HiddenTiles.Add("tile_16", x_Tile16);
                            break;
                        case "2x1":
                            m_VisibleTiles.Add("tile_1", x_Tile1);
                            m_VisibleTiles.Add("tile_2", x_Tile2);
                            m_HiddenTiles.Add("tile_3", x_Tile3);
                            m_HiddenTiles.Add("tile_4", x_Tile4);
                            m_HiddenTiles.Add("tile_5", x_Tile5);
                            m_HiddenTiles.Add("tile_6", x_Tile6);
                            m_HiddenTiles.Add("tile_7", x_Tile7);
                            m_HiddenTiles.Add("tile_8", x_Tile8);
                            m_HiddenTiles.Add("tile_9", x_Tile9);
                            m_HiddenTiles.Add("tile_10", x_Tile10);
                            m_HiddenTiles.Add("tile_11", x_Tile11);
                            m_HiddenTiles.Add("tile_12", x_Tile12);
                            m_HiddenTiles.Add("tile_13", x_Tile13);
                            m_HiddenTiles.Add("tile_14", x_Tile14);
                            m_HiddenTiles.Add("tile_15", x_Tile15);
                            m_HiddenTiles.Add("tile_16", x_Tile16);
                            break;
                        // Three tiles, in one column here and in one row in the next case.
                        case "1x3":
                            m_VisibleTiles.Add("tile_1", x_Tile1);
                            m_VisibleTiles.Add("tile_2", x_Tile2);
                            m_VisibleTiles.Add("tile_3", x_Tile3);
                            m_HiddenTiles.Add("tile_4", x_Tile4);
                            m_HiddenTiles.Add("tile_5", x_Tile5);
                            m_HiddenTiles.Add("tile_6", x_Tile6);
                            m_HiddenTiles.Add("tile_7", x_Tile7);
                            m_HiddenTiles.Add("tile_8", x_Tile8);
                            m_HiddenTiles.Add("tile_9", x_Tile9);
                            m_HiddenTiles.Add("tile_10", x_Tile10);
                            m_HiddenTiles.Add("tile_11", x_Tile11);
                            m_HiddenTiles.Add("tile_12", x_Tile12);
                            m_HiddenTiles.Add("tile_13", x_Tile13);
                            m_HiddenTiles.Add("tile_14", x_Tile14);
                            m_HiddenTiles.Add("tile_15", x_Tile15);
                            m_HiddenTiles.Add("tile_16", x_Tile16);
                            break;
                        case "3x1":
                            m_VisibleTiles.Add("tile_1", x_Tile1);
                            m_VisibleTiles.Add("tile_2", x_Tile2);
                            m_VisibleTiles.Add("tile_3", x_Tile3);
                            m_HiddenTiles.Add("tile_4", x_Tile4);
                            m_HiddenTiles.Add("tile_5", x_Tile5);
                            m_HiddenTiles.Add("tile_6", x_Tile6);
                            m_HiddenTiles.Add("tile_7", x_Tile7);
                            m_HiddenTiles.Add("tile_8", x_Tile8);
                            m_HiddenTiles.Add("tile_9", x_Tile9);
                            m_HiddenTiles.Add("tile_10", x_Tile10);
                            m_HiddenTiles.Add("tile_11", x_Tile11);
                            m_HiddenTiles.Add("tile_12", x_Tile12);
                            m_HiddenTiles.Add("tile_13", x_Tile13);
                            m_HiddenTiles.Add("tile_14", x_Tile14);
                            m_HiddenTiles.Add("tile_15", x_Tile15);
                            m_HiddenTiles.Add("tile_16", x_Tile16);
                            break;
                        // Six tiles, for both the 2 by 3 grid and the 3 by 2 grid.
                        case "2x3":
                            m_VisibleTiles.Add("tile_1", x_Tile1);
                            m_VisibleTiles.Add("tile_2", x_Tile2);
                            m_VisibleTiles.Add("tile_3", x_Tile3);
                            m_VisibleTiles.Add("tile_4", x_Tile4);
                            m_VisibleTiles.Add("tile_5", x_Tile5);
                            m_VisibleTiles.Add("tile_6", x_Tile6);
                            m_HiddenTiles.Add("tile_7", x_Tile7);
                            m_HiddenTiles.Add("tile_8", x_Tile8);
                            m_HiddenTiles.Add("tile_9", x_Tile9);
                            m_HiddenTiles.Add("tile_10", x_Tile10);
                            m_HiddenTiles.Add("tile_11", x_Tile11);
                            m_HiddenTiles.Add("tile_12", x_Tile12);
                            m_HiddenTiles.Add("tile_13", x_Tile13);
                            m_HiddenTiles.Add("tile_14", x_Tile14);
                            m_HiddenTiles.Add("tile_15", x_Tile15);
                            m_HiddenTiles.Add("tile_16", x_Tile16);
                            break;
                        case "3x2":
                            m_VisibleTiles.Add("tile_1", x_Tile1);
                            m_VisibleTiles.Add("tile_2", x_Tile2);
                            m_VisibleTiles.Add("tile_3", x_Tile3);
                            m_VisibleTiles.Add("tile_4", x_Tile4);
                            m_VisibleTiles.Add("tile_5", x_Tile5);
                            m_VisibleTiles.Add("tile_6", x_Tile6);
                            m_HiddenTiles.Add("tile_7", x_Tile7);
                            m_HiddenTiles.Add("tile_8", x_Tile8);
                            m_HiddenTiles.Add("tile_9", x_Tile9);
                            m_HiddenTiles.Add("tile_10", x_Tile10);
                            m_HiddenTiles.Add("tile_11", x_Tile11);
                            m_HiddenTiles.Add("tile_12", x_Tile12);
                            m_HiddenTiles.Add("tile_13", x_Tile13);
                            m_HiddenTiles.Add("tile_14", x_Tile14);
                            m_HiddenTiles.Add("tile_15", x_Tile15);
                            m_HiddenTiles.Add("tile_16", x_Tile16);
                            break;
                        // Twelve tiles, for 3 by 4 and 4 by 3, with tiles 13 to 16 kept hidden.
                        case "3x4":
                            m_VisibleTiles.Add("tile_1", x_Tile1);
                            m_VisibleTiles.Add("tile_2", x_Tile2);
                            m_VisibleTiles.Add("tile_3", x_Tile3);
                            m_VisibleTiles.Add("tile_4", x_Tile4);
                            m_VisibleTiles.Add("tile_5", x_Tile5);
                            m_VisibleTiles.Add("tile_6", x_Tile6);
                            m_VisibleTiles.Add("tile_7", x_Tile7);
                            m_VisibleTiles.Add("tile_8", x_Tile8);
                            m_VisibleTiles.Add("tile_9", x_Tile9);
                            m_VisibleTiles.Add("tile_10", x_Tile10);
                            m_VisibleTiles.Add("tile_11", x_Tile11);
                            m_VisibleTiles.Add("tile_12", x_Tile12);
                            m_HiddenTiles.Add("tile_13", x_Tile13);
                            m_HiddenTiles.Add("tile_14", x_Tile14);
                            m_HiddenTiles.Add("tile_15", x_Tile15);
                            m_HiddenTiles.Add("tile_16", x_Tile16);
                            break;
                        case "4x3":
                            m_VisibleTiles.Add("tile_1", x_Tile1);
                            m_VisibleTiles.Add("tile_2", x_Tile2);
                            m_VisibleTiles.Add("tile_3", x_Tile3);
                            m_VisibleTiles.Add("tile_4", x_Tile4);
                            m_VisibleTiles.Add("tile_5", x_Tile5);
                            m_VisibleTiles.Add("tile_6", x_Tile6);
                            m_VisibleTiles.Add("tile_7", x_Tile7);
                            m_VisibleTiles.Add("tile_8", x_Tile8);
                            m_VisibleTiles.Add("tile_9", x_Tile9);
                            m_VisibleTiles.Add("tile_10", x_Tile10);
                            m_VisibleTiles.Add("tile_11", x_Tile11);
                            m_VisibleTiles.Add("tile_12", x_Tile12);
                            m_HiddenTiles.Add("tile_13", x_Tile13);
                            m_HiddenTiles.Add("tile_14", x_Tile14);
                            m_HiddenTiles.Add("tile_15", x_Tile15);
                            m_HiddenTiles.Add("tile_16", x_Tile16);
                            break;
                        // The "v" presets pair a tall tile or stack with a column of smaller
                        // tiles. 1v2 shows three tiles in total and 1v3 shows four.
                        case "1v2":
                            m_VisibleTiles.Add("tile_1", x_Tile1);
                            m_VisibleTiles.Add("tile_2", x_Tile2);
                            m_VisibleTiles.Add("tile_3", x_Tile3);
                            m_HiddenTiles.Add("tile_4", x_Tile4);
                            m_HiddenTiles.Add("tile_5", x_Tile5);
                            m_HiddenTiles.Add("tile_6", x_Tile6);
                            m_HiddenTiles.Add("tile_7", x_Tile7);
                            m_HiddenTiles.Add("tile_8", x_Tile8);
                            m_HiddenTiles.Add("tile_9", x_Tile9);
                            m_HiddenTiles.Add("tile_10", x_Tile10);
                            m_HiddenTiles.Add("tile_11", x_Tile11);
                            m_HiddenTiles.Add("tile_12", x_Tile12);
                            m_HiddenTiles.Add("tile_13", x_Tile13);
                            m_HiddenTiles.Add("tile_14", x_Tile14);
                            m_HiddenTiles.Add("tile_15", x_Tile15);
                            m_HiddenTiles.Add("tile_16", x_Tile16);
                            break;
                        case "1v3":
                            m_VisibleTiles.Add("tile_1", x_Tile1);
                            m_VisibleTiles.Add("tile_2", x_Tile2);
                            m_VisibleTiles.Add("tile_3", x_Tile3);
                            m_VisibleTiles.Add("tile_4", x_Tile4);
                            m_HiddenTiles.Add("tile_5", x_Tile5);
                            m_HiddenTiles.Add("tile_6", x_Tile6);
                            m_HiddenTiles.Add("tile_7", x_Tile7);
                            m_HiddenTiles.Add("tile_8", x_Tile8);
                            m_HiddenTiles.Add("tile_9", x_Tile9);
                            m_HiddenTiles.Add("tile_10", x_Tile10);
                            m_HiddenTiles.Add("tile_11", x_Tile11);
                            m_HiddenTiles.Add("tile_12", x_Tile12);
                            m_HiddenTiles.Add("tile_13", x_Tile13);
                            m_HiddenTiles.Add("tile_14", x_Tile14);
                            m_HiddenTiles.Add("tile_15", x_Tile15);
                            m_HiddenTiles.Add("tile_16", x_Tile16);
                            break;
                        // Five tiles, two in one column and three in the other.
                        case "2v3":
                            m_VisibleTiles.Add("tile_1", x_Tile1);
                            m_VisibleTiles.Add("tile_2", x_Tile2);
                            m_VisibleTiles.Add("tile_3", x_Tile3);
                            m_VisibleTiles.Add("tile_4", x_Tile4);
                            m_VisibleTiles.Add("tile_5", x_Tile5);
                            m_HiddenTiles.Add("tile_6", x_Tile6);
                            m_HiddenTiles.Add("tile_7", x_Tile7);
                            m_HiddenTiles.Add("tile_8", x_Tile8);
                            m_HiddenTiles.Add("tile_9", x_Tile9);
                            m_HiddenTiles.Add("tile_10", x_Tile10);
                            m_HiddenTiles.Add("tile_11", x_Tile11);
                            m_HiddenTiles.Add("tile_12", x_Tile12);
                            m_HiddenTiles.Add("tile_13", x_Tile13);
                            m_HiddenTiles.Add("tile_14", x_Tile14);
                            m_HiddenTiles.Add("tile_15", x_Tile15);
                            m_HiddenTiles.Add("tile_16", x_Tile16);
                            break;
                        // Three tiles; ArrangeOverride puts the large one on the right.
                        case "2v1":
                            m_VisibleTiles.Add("tile_1", x_Tile1);
                            m_VisibleTiles.Add("tile_2", x_Tile2);
                            m_VisibleTiles.Add("tile_3", x_Tile3);
                            m_HiddenTiles.Add("tile_4", x_Tile4);
                            m_HiddenTiles.Add("tile_5", x_Tile5);
                            m_HiddenTiles.Add("tile_6", x_Tile6);
                            m_HiddenTiles.Add("tile_7", x_Tile7);
                            m_HiddenTiles.Add("tile_8", x_Tile8);
                            m_HiddenTiles.Add("tile_9", x_Tile9);
                            m_HiddenTiles.Add("tile_10", x_Tile10);
                            m_HiddenTiles.Add("tile_11", x_Tile11);
                            m_HiddenTiles.Add("tile_12", x_Tile12);
                            m_HiddenTiles.Add("tile_13", x_Tile13);
                            m_HiddenTiles.Add("tile_14", x_Tile14);
                            m_HiddenTiles.Add("tile_15", x_Tile15);
                            m_HiddenTiles.Add("tile_16", x_Tile16);
                            break;
                        case "3v2":
                            m_VisibleTiles.Add("tile_1", x_Tile1);
                            m_VisibleTiles.Add("tile_2", x_Tile2);
                            m_VisibleTiles.Add("tile_3", x_Tile3);
                            m_VisibleTiles.Add("tile_4", x_Tile4);
                            m_VisibleTiles.Add("tile_5", x_Tile5);
                            m_HiddenTiles.Add("tile_6", x_Tile6);
                            m_HiddenTiles.Add("tile_7", x_Tile7);
                            m_HiddenTiles.Add("tile_8", x_Tile8);
                            m_HiddenTiles.Add("tile_9", x_Tile9);
                            m_HiddenTiles.Add("tile_10", x_Tile10);
                            m_HiddenTiles.Add("tile_11", x_Tile11);
                            m_HiddenTiles.Add("tile_12", x_Tile12);
                            m_HiddenTiles.Add("tile_13", x_Tile13);
                            m_HiddenTiles.Add("tile_14", x_Tile14);
                            m_HiddenTiles.Add("tile_15", x_Tile15);
                            m_HiddenTiles.Add("tile_16", x_Tile16);
                            break;
                        // The "+" presets split the area into a top band and a bottom band. 1+2
                        // shows three tiles in total.
                        case "1+2":
                            m_VisibleTiles.Add("tile_1", x_Tile1);
                            m_VisibleTiles.Add("tile_2", x_Tile2);
                            m_VisibleTiles.Add("tile_3", x_Tile3);
                            m_HiddenTiles.Add("tile_4", x_Tile4);
                            m_HiddenTiles.Add("tile_5", x_Tile5);
                            m_HiddenTiles.Add("tile_6", x_Tile6);
                            m_HiddenTiles.Add("tile_7", x_Tile7);
                            m_HiddenTiles.Add("tile_8", x_Tile8);
                            m_HiddenTiles.Add("tile_9", x_Tile9);
                            m_HiddenTiles.Add("tile_10", x_Tile10);
                            m_HiddenTiles.Add("tile_11", x_Tile11);
                            m_HiddenTiles.Add("tile_12", x_Tile12);
                            m_HiddenTiles.Add("tile_13", x_Tile13);
                            m_HiddenTiles.Add("tile_14", x_Tile14);
                            m_HiddenTiles.Add("tile_15", x_Tile15);
                            m_HiddenTiles.Add("tile_16", x_Tile16);
                            break;
                        case "1+3":
                            m_VisibleTiles.Add("tile_1", x_Tile1);
                            m_VisibleTiles.Add("tile_2", x_Tile2);
                            m_VisibleTiles.Add("tile_3", x_Tile3);
                            m_VisibleTiles.Add("tile_4", x_Tile4);
                            m_HiddenTiles.Add("tile_5", x_Tile5);
                            m_HiddenTiles.Add("tile_6", x_Tile6);
                            m_HiddenTiles.Add("tile_7", x_Tile7);
                            m_HiddenTiles.Add("tile_8", x_Tile8);
                            m_HiddenTiles.Add("tile_9", x_Tile9);
                            m_HiddenTiles.Add("tile_10", x_Tile10);
                            m_HiddenTiles.Add("tile_11", x_Tile11);
                            m_HiddenTiles.Add("tile_12", x_Tile12);
                            m_HiddenTiles.Add("tile_13", x_Tile13);
                            m_HiddenTiles.Add("tile_14", x_Tile14);
                            m_HiddenTiles.Add("tile_15", x_Tile15);
                            m_HiddenTiles.Add("tile_16", x_Tile16);
                            break;
                        // Five tiles, halves in one band and thirds in the other.
                        case "2+3":
                            m_VisibleTiles.Add("tile_1", x_Tile1);
                            m_VisibleTiles.Add("tile_2", x_Tile2);
                            m_VisibleTiles.Add("tile_3", x_Tile3);
                            m_VisibleTiles.Add("tile_4", x_Tile4);
                            m_VisibleTiles.Add("tile_5", x_Tile5);
                            m_HiddenTiles.Add("tile_6", x_Tile6);
                            m_HiddenTiles.Add("tile_7", x_Tile7);
                            m_HiddenTiles.Add("tile_8", x_Tile8);
                            m_HiddenTiles.Add("tile_9", x_Tile9);
                            m_HiddenTiles.Add("tile_10", x_Tile10);
                            m_HiddenTiles.Add("tile_11", x_Tile11);
                            m_HiddenTiles.Add("tile_12", x_Tile12);
                            m_HiddenTiles.Add("tile_13", x_Tile13);
                            m_HiddenTiles.Add("tile_14", x_Tile14);
                            m_HiddenTiles.Add("tile_15", x_Tile15);
                            m_HiddenTiles.Add("tile_16", x_Tile16);
                            break;
                        case "2+1":
                            m_VisibleTiles.Add("tile_1", x_Tile1);
                            m_VisibleTiles.Add("tile_2", x_Tile2);
                            m_VisibleTiles.Add("tile_3", x_Tile3);
                            m_HiddenTiles.Add("tile_4", x_Tile4);
                            m_HiddenTiles.Add("tile_5", x_Tile5);
                            m_HiddenTiles.Add("tile_6", x_Tile6);
                            m_HiddenTiles.Add("tile_7", x_Tile7);
                            m_HiddenTiles.Add("tile_8", x_Tile8);
                            m_HiddenTiles.Add("tile_9", x_Tile9);
                            m_HiddenTiles.Add("tile_10", x_Tile10);
                            m_HiddenTiles.Add("tile_11", x_Tile11);
                            m_HiddenTiles.Add("tile_12", x_Tile12);
                            m_HiddenTiles.Add("tile_13", x_Tile13);
                            m_HiddenTiles.Add("tile_14", x_Tile14);
                            m_HiddenTiles.Add("tile_15", x_Tile15);
                            m_HiddenTiles.Add("tile_16", x_Tile16);
                            break;
                        case "3+2":
                            m_VisibleTiles.Add("tile_1", x_Tile1);
                            m_VisibleTiles.Add("tile_2", x_Tile2);
                            m_VisibleTiles.Add("tile_3", x_Tile3);
                            m_VisibleTiles.Add("tile_4", x_Tile4);
                            m_VisibleTiles.Add("tile_5", x_Tile5);
                            m_HiddenTiles.Add("tile_6", x_Tile6);
                            m_HiddenTiles.Add("tile_7", x_Tile7);
                            m_HiddenTiles.Add("tile_8", x_Tile8);
                            m_HiddenTiles.Add("tile_9", x_Tile9);
                            m_HiddenTiles.Add("tile_10", x_Tile10);
                            m_HiddenTiles.Add("tile_11", x_Tile11);
                            m_HiddenTiles.Add("tile_12", x_Tile12);
                            m_HiddenTiles.Add("tile_13", x_Tile13);
                            m_HiddenTiles.Add("tile_14", x_Tile14);
                            m_HiddenTiles.Add("tile_15", x_Tile15);
                            m_HiddenTiles.Add("tile_16", x_Tile16);
                            break;
                        // Seven tiles: three quarters of the area plus four small tiles in the
                        // last quarter.
                        case "3+4":
                            m_VisibleTiles.Add("tile_1", x_Tile1);
                            m_VisibleTiles.Add("tile_2", x_Tile2);
                            m_VisibleTiles.Add("tile_3", x_Tile3);
                            m_VisibleTiles.Add("tile_4", x_Tile4);
                            m_VisibleTiles.Add("tile_5", x_Tile5);
                            m_VisibleTiles.Add("tile_6", x_Tile6);
                            m_VisibleTiles.Add("tile_7", x_Tile7);
                            m_HiddenTiles.Add("tile_8", x_Tile8);
                            m_HiddenTiles.Add("tile_9", x_Tile9);
                            m_HiddenTiles.Add("tile_10", x_Tile10);
                            m_HiddenTiles.Add("tile_11", x_Tile11);
                            m_HiddenTiles.Add("tile_12", x_Tile12);
                            m_HiddenTiles.Add("tile_13", x_Tile13);
                            m_HiddenTiles.Add("tile_14", x_Tile14);
                            m_HiddenTiles.Add("tile_15", x_Tile15);
                            m_HiddenTiles.Add("tile_16", x_Tile16);
                            break;
                        // Six tiles on a 3 by 3 grid, where tile 1 takes a 2 by 2 block.
                        case "1+5":
                            m_VisibleTiles.Add("tile_1", x_Tile1);
                            m_VisibleTiles.Add("tile_2", x_Tile2);
                            m_VisibleTiles.Add("tile_3", x_Tile3);
                            m_VisibleTiles.Add("tile_4", x_Tile4);
                            m_VisibleTiles.Add("tile_5", x_Tile5);
                            m_VisibleTiles.Add("tile_6", x_Tile6);
                            m_HiddenTiles.Add("tile_7", x_Tile7);
                            m_HiddenTiles.Add("tile_8", x_Tile8);
                            m_HiddenTiles.Add("tile_9", x_Tile9);
                            m_HiddenTiles.Add("tile_10", x_Tile10);
                            m_HiddenTiles.Add("tile_11", x_Tile11);
                            m_HiddenTiles.Add("tile_12", x_Tile12);
                            m_HiddenTiles.Add("tile_13", x_Tile13);
                            m_HiddenTiles.Add("tile_14", x_Tile14);
                            m_HiddenTiles.Add("tile_15", x_Tile15);
                            m_HiddenTiles.Add("tile_16", x_Tile16);
                            break;
                        case "5+1":
                            m_VisibleTiles.Add("tile_1", x_Tile1);
                            m_VisibleTiles.Add("tile_2", x_Tile2);
                            m_VisibleTiles.Add("tile_3", x_Tile3);
                            m_VisibleTiles.Add("tile_4", x_Tile4);
                            m_VisibleTiles.Add("tile_5", x_Tile5);
                            m_VisibleTiles.Add("tile_6", x_Tile6);
                            m_HiddenTiles.Add("tile_7", x_Tile7);
                            m_HiddenTiles.Add("tile_8", x_Tile8);
                            m_HiddenTiles.Add("tile_9", x_Tile9);
                            m_HiddenTiles.Add("tile_10", x_Tile10);
                            m_HiddenTiles.Add("tile_11", x_Tile11);
                            m_HiddenTiles.Add("tile_12", x_Tile12);
                            m_HiddenTiles.Add("tile_13", x_Tile13);
                            m_HiddenTiles.Add("tile_14", x_Tile14);
                            m_HiddenTiles.Add("tile_15", x_Tile15);
                            m_HiddenTiles.Add("tile_16", x_Tile16);
                            break;
                        // Seven tiles on a 3 by 3 grid, where tiles 1 and 2 each take two cells of
                        // a row.
                        case "2+5":
                            m_VisibleTiles.Add("tile_1", x_Tile1);
                            m_VisibleTiles.Add("tile_2", x_Tile2);
                            m_VisibleTiles.Add("tile_3", x_Tile3);
                            m_VisibleTiles.Add("tile_4", x_Tile4);
                            m_VisibleTiles.Add("tile_5", x_Tile5);
                            m_VisibleTiles.Add("tile_6", x_Tile6);
                            m_VisibleTiles.Add("tile_7", x_Tile7);
                            m_HiddenTiles.Add("tile_8", x_Tile8);
                            m_HiddenTiles.Add("tile_9", x_Tile9);
                            m_HiddenTiles.Add("tile_10", x_Tile10);
                            m_HiddenTiles.Add("tile_11", x_Tile11);
                            m_HiddenTiles.Add("tile_12", x_Tile12);
                            m_HiddenTiles.Add("tile_13", x_Tile13);
                            m_HiddenTiles.Add("tile_14", x_Tile14);
                            m_HiddenTiles.Add("tile_15", x_Tile15);
                            m_HiddenTiles.Add("tile_16", x_Tile16);
                            break;
                        case "5+2":
                            m_VisibleTiles.Add("tile_1", x_Tile1);
                            m_VisibleTiles.Add("tile_2", x_Tile2);
                            m_VisibleTiles.Add("tile_3", x_Tile3);
                            m_VisibleTiles.Add("tile_4", x_Tile4);
                            m_VisibleTiles.Add("tile_5", x_Tile5);
                            m_VisibleTiles.Add("tile_6", x_Tile6);
                            m_VisibleTiles.Add("tile_7", x_Tile7);
                            m_HiddenTiles.Add("tile_8", x_Tile8);
                            m_HiddenTiles.Add("tile_9", x_Tile9);
                            m_HiddenTiles.Add("tile_10", x_Tile10);
                            m_HiddenTiles.Add("tile_11", x_Tile11);
                            m_HiddenTiles.Add("tile_12", x_Tile12);
                            m_HiddenTiles.Add("tile_13", x_Tile13);
                            m_HiddenTiles.Add("tile_14", x_Tile14);
                            m_HiddenTiles.Add("tile_15", x_Tile15);
                            m_HiddenTiles.Add("tile_16", x_Tile16);
                            break;
                        // Eight tiles on a 4 by 4 grid, where tile 1 takes a 3 by 3 block.
                        case "1+7":
                            m_VisibleTiles.Add("tile_1", x_Tile1);
                            m_VisibleTiles.Add("tile_2", x_Tile2);
                            m_VisibleTiles.Add("tile_3", x_Tile3);
                            m_VisibleTiles.Add("tile_4", x_Tile4);
                            m_VisibleTiles.Add("tile_5", x_Tile5);
                            m_VisibleTiles.Add("tile_6", x_Tile6);
                            m_VisibleTiles.Add("tile_7", x_Tile7);
                            m_VisibleTiles.Add("tile_8", x_Tile8);
                            m_HiddenTiles.Add("tile_9", x_Tile9);
                            m_HiddenTiles.Add("tile_10", x_Tile10);
                            m_HiddenTiles.Add("tile_11", x_Tile11);
                            m_HiddenTiles.Add("tile_12", x_Tile12);
                            m_HiddenTiles.Add("tile_13", x_Tile13);
                            m_HiddenTiles.Add("tile_14", x_Tile14);
                            m_HiddenTiles.Add("tile_15", x_Tile15);
                            m_HiddenTiles.Add("tile_16", x_Tile16);
                            break;
                        case "7+1":
                            m_VisibleTiles.Add("tile_1", x_Tile1);
                            m_VisibleTiles.Add("tile_2", x_Tile2);
                            m_VisibleTiles.Add("tile_3", x_Tile3);
                            m_VisibleTiles.Add("tile_4", x_Tile4);
                            m_VisibleTiles.Add("tile_5", x_Tile5);
                            m_VisibleTiles.Add("tile_6", x_Tile6);
                            m_VisibleTiles.Add("tile_7", x_Tile7);
                            m_VisibleTiles.Add("tile_8", x_Tile8);
                            m_HiddenTiles.Add("tile_9", x_Tile9);
                            m_HiddenTiles.Add("tile_10", x_Tile10);
                            m_HiddenTiles.Add("tile_11", x_Tile11);
                            m_HiddenTiles.Add("tile_12", x_Tile12);
                            m_HiddenTiles.Add("tile_13", x_Tile13);
                            m_HiddenTiles.Add("tile_14", x_Tile14);
                            m_HiddenTiles.Add("tile_15", x_Tile15);
                            m_HiddenTiles.Add("tile_16", x_Tile16);
                            break;
                        // Visibility comes from the CustomTileLayout string. m_Layout is already
                        // "custom" at this point, which ParseCustomLayout checks; if the string is
                        // null, both sets stay empty.
                        case "custom":
                            ParseCustomLayout();
                            break;
                        // Any other name throws out of this setter.
                        default:
                            throw new ArgumentOutOfRangeException(string.Format("Unsupported DisplayView layout '{0}'.", m_Layout));
                    }

                    // The dictionaries are changed in place, so these notifications are the only
                    // signal that their contents changed. InvalidateMeasure and InvalidateVisual
                    // mark layout dirty, and UpdateLayout runs it now, calling ArrangeOverride
                    // synchronously.
                    OnPropertyChanged("VisibleTiles");
                    OnPropertyChanged("HiddenTiles");
                    InvalidateMeasure();
                    InvalidateVisual();
                    UpdateLayout();
                }
            }
        }

        /// <summary>
        /// Custom layout string of the form "provider[,params]:tile,tile,...". It is stored
        /// whatever the current layout is, but only takes effect while TileLayout is "custom".
        /// Switching TileLayout to "custom" later re-reads the stored string.
        /// </summary>
        public string CustomTileLayout
        {
            get
            {
                return m_CustomLayout;
            }
            set
            {
                if (value != m_CustomLayout)
                {
                    m_CustomLayout = value;
                    OnPropertyChanged("CustomTileLayout");
                    // Does nothing unless TileLayout is "custom". In that case it rebuilds the
                    // visible and hidden sets from the new string before the forced layout pass.
                    ParseCustomLayout();
                    OnPropertyChanged("VisibleTiles");
                    OnPropertyChanged("HiddenTiles");
                    InvalidateMeasure();
                    InvalidateVisual();
                    UpdateLayout();
                }
            }
        }

        /// <summary>
        /// The live dictionary of all sixteen tiles, keyed "tile_1" to "tile_16". Callers get the
        /// same instance this class uses.
        /// </summary>
        public Dictionary<string, DisplayTile> AllTiles
        {
            get
            {
                return m_AllTiles;
            }
        }

        /// <summary>
        /// Live set of tiles shown by the current layout. Its contents are replaced in place
        /// whenever the layout or custom string changes, and PropertyChanged announces the change.
        /// </summary>
        public Dictionary<string, DisplayTile> VisibleTiles
        {
            get
            {
                return m_VisibleTiles;
            }
        }

        /// <summary>
        /// Live set of tiles the current layout hides. ArrangeOverride sets each to Hidden unless a
        /// tile is maximised.
        /// </summary>
        public Dictionary<string, DisplayTile> HiddenTiles
        {
            get
            {
                return m_HiddenTiles;
            }
        }

        /// <summary>
        /// Scans the tiles and returns the first whose TileSelected is true, or null if none is.
        /// OnTileSelected and SelectTile clear the flag on the other tiles when one is chosen.
        /// </summary>
        public DisplayTile SelectedTile
        {
            get
            {
                foreach (var tileId in m_AllTiles.Keys)
                {
                    if (m_AllTiles[tileId].TileSelected)
                    {
                        return m_AllTiles[tileId];
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// First tile whose TileMaximised is true, or null. ArrangeOverride reads it on every pass
        /// to choose between full-area and grid placement.
        /// </summary>
        public DisplayTile MaximisedTile
        {
            get
            {
                foreach (var tileId in m_AllTiles.Keys)
                {
                    if (m_AllTiles[tileId].TileMaximised)
                    {
                        return m_AllTiles[tileId];
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Sets stream details on every tile: true maps to Visible and false to Collapsed, so
        /// hidden details take no layout space. No PropertyChanged is raised for this property.
        /// </summary>
        public bool ShowStreamDetails
        {
            get
            {
                return m_ShowStreamDetails;
            }
            set
            {
                if (value != m_ShowStreamDetails)
                {
                    m_ShowStreamDetails = value;
                    foreach (var tile in AllTiles.Values)
                    {
                        tile.StreamDetailsVisibility = m_ShowStreamDetails ? Visibility.Visible : Visibility.Collapsed;
                    }
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Detaches every tile's data source and OSD. The null checks skip the assignment when a
        /// tile has nothing attached.
        /// </summary>
        public void Reset()
        {
            foreach (var tile in AllTiles.Values)
            {
                if (tile.DataSource != null)
                {
                    tile.DataSource = null;
                }
                if (tile.Osd != null)
                {
                    tile.Osd = null;
                }
            }
        }

        /// <summary>
        /// Selects the tile with one-based number tileId, so SelectTile(3) targets "tile_3", whose
        /// TileNum is 2. The target is selected only if the current layout shows it, and every
        /// other tile is deselected and un-maximised. An id that is hidden, or outside 1 to 16,
        /// therefore just clears the selection and any maximised tile.
        /// </summary>
        public void SelectTile(int tileId)
        {
            var tileString = "tile_" + tileId;

            foreach (var arrayTileString in m_AllTiles.Keys)
            {
                // Both conditions are needed: a hidden tile must not become selected even when its
                // key matches.
                if ((arrayTileString == tileString) && m_VisibleTiles.ContainsKey(tileString))
                {
                    m_AllTiles[arrayTileString].TileSelected = true;
                    // The chosen tile keeps its maximised state; only the other tiles are reset
                    // below.
                    continue;
                }
                m_AllTiles[arrayTileString].TileSelected = false;
                m_AllTiles[arrayTileString].TileMaximised = false;
            }
        }

        /// <summary>
        /// The only path that actually closes the window, since OnClosing cancels every close while
        /// m_ForceClose is false. The flag must be set before Close so that the Closing handler
        /// sees it. The cursor timer is stopped, as the dispatcher would otherwise keep it and the
        /// closed window alive.
        /// </summary>
        public void ForceClose()
        {
            m_AutoHideMouseTimer.Stop();
            m_ForceClose = true;
            Close();
        }

        /// <summary>
        /// In shell mode, reads the style DWORD, clears WS_SYSMENU and writes the value back. This
        /// removes the system menu and caption buttons while preserving every other style bit.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (m_Shell.IsShellMode)
            {
                // The handle is valid here because the window's HWND has been created by the time
                // Loaded fires.
                var h = new WindowInteropHelper(this).Handle;
                var value = GetWindowLong(h, (int)WindowLongParam.GWL_STYLE);
                // For a style of WS_OVERLAPPEDWINDOW (0x00CF0000) the result is 0x00C70000; only
                // the 0x00080000 bit changes.
                value = value & ~(int)WindowStyles.WS_SYSMENU;
                SetWindowLong(h, (int)WindowLongParam.GWL_STYLE, value);
            }
        }
        /// <summary>
        /// Vetoes every close request, including user close commands and direct Close calls, until
        /// ForceClose has set the flag.
        /// </summary>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            e.Cancel = !m_ForceClose;
        }

        /// <summary>
        /// Any mouse movement restores the arrow cursor and re-arms the hide timer.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Assigning Interval on a running DispatcherTimer restarts its countdown. The next
            // tick, and the cursor hide it triggers, therefore comes five seconds after the latest
            // movement.
            m_AutoHideMouseTimer.Interval = new TimeSpan(0, 0, AUTOHIDEMOUSETIMEOUT);
            Cursor = Cursors.Arrow;
            base.OnMouseMove(e);
        }

        /// <summary>
        /// Rebuilds VisibleTiles and HiddenTiles from CustomTileLayout. The string is split at ':'
        /// into a provider part and a tile list, and the provider part is split at ',' into a
        /// keyword and parameters. Each provider's parser decides how many tiles show, while
        /// geometry is left to ArrangeCustomLayout, which parses the same string again during
        /// layout.
        /// </summary>
        private void ParseCustomLayout()
        {
            // Only the "custom" layout is driven by this string. For presets, the sets built by
            // the TileLayout setter stay untouched.
            if (String.Compare(m_Layout, "custom") != 0)
            {
                return;
            }

            // A null string leaves the sets as they are, which is empty right after the TileLayout
            // setter cleared them.
            if (m_CustomLayout == null)
            {
                return;
            }

            // The sets are cleared only after the guards pass, so the early returns above keep the
            // previous sets.
            m_VisibleTiles.Clear();
            m_HiddenTiles.Clear();

            // Empty pieces are dropped, so "a::b" yields two parts and "" yields none.
            var layoutParts = m_CustomLayout.Split(":".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            if (layoutParts.Length > 2)
            {
                throw new Exception("Invalid custom layout format: " + m_CustomLayout);
            }

            // With no parts at all the keyword is "", and the empty-layout case below hides every
            // tile.
            var layoutParams = layoutParts.Length >= 1 ? layoutParts[0].Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries) : new string[] { "" };
            // Without a ':' section no tiles are listed, so a keyword alone shows nothing. For
            // example, "eagleeye,4:2,1,1" gives the keyword "eagleeye", the parameter "4" and
            // three tile entries.
            var layoutTiles = layoutParts.Length == 2 ? layoutParts[1].Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries) : new string[0];

            // Each provider parser only counts entries, so n entries show tiles 1 to n.
            switch (layoutParams[0])
            {
                case "eagleeye":
                    ParseEagleEyeCustomLayout(layoutTiles);
                    break;
                case "milestone":
                    ParseMilestoneCustomLayout(layoutTiles);
                    break;
                case "ionodes":
                    ParseIonodesCustomLayout(layoutTiles);
                    break;
                case "":
                    ParseEmptyCustomLayout();
                    break;
                default:
                    throw new Exception("Invalid custom layout provider: " + layoutParams[0]);
            }
        }

        /// <summary>
        /// Shows one tile per square size in the list and hides the rest; the sizes themselves are
        /// only used in ArrangeEagleEyeCustomLayout. With five entries, tiles 1 to 5 are visible
        /// and tiles 6 to 16 are hidden.
        /// </summary>
        private void ParseEagleEyeCustomLayout(string[] layoutTiles)
        {
            foreach (var tileId in m_AllTiles.Keys)
            {
                // Substring(5) strips the five characters of "tile_", so "tile_12" gives 12.
                int tileNum = Convert.ToInt32(tileId.Substring(5));
                var tile = m_AllTiles[tileId];
                if (tileNum <= layoutTiles.Length)
                {
                    m_VisibleTiles.Add(tileId, tile);
                }
                else
                {
                    m_HiddenTiles.Add(tileId, tile);
                }
            }
        }

        /// <summary>
        /// Same counting rule as the square-grid parser: one visible tile per margin entry, in tile
        /// order.
        /// </summary>
        private void ParseMilestoneCustomLayout(string[] layoutTiles)
        {
            foreach (var tileId in m_AllTiles.Keys)
            {
                int tileNum = Convert.ToInt32(tileId.Substring(5));
                var tile = m_AllTiles[tileId];
                if (tileNum <= layoutTiles.Length)
                {
                    m_VisibleTiles.Add(tileId, tile);
                }
                else
                {
                    m_HiddenTiles.Add(tileId, tile);
                }
            }
        }

        /// <summary>
        /// Same counting rule again; the entry format only matters in ArrangeIonodesCustomLayout.
        /// </summary>
        private void ParseIonodesCustomLayout(string[] layoutTiles)
        {
            foreach (var tileId in m_AllTiles.Keys)
            {
                int tileNum = Convert.ToInt32(tileId.Substring(5));
                var tile = m_AllTiles[tileId];
                if (tileNum <= layoutTiles.Length)
                {
                    m_VisibleTiles.Add(tileId, tile);
                }
                else
                {
                    m_HiddenTiles.Add(tileId, tile);
                }
            }
        }

        /// <summary>
        /// Reached when the custom string has no non-empty part, and hides all sixteen tiles.
        /// </summary>
        private void ParseEmptyCustomLayout()
        {
            foreach (var tileId in m_AllTiles.Keys)
            {
                var tile = m_AllTiles[tileId];
                m_HiddenTiles.Add(tileId, tile);
            }
        }

        /// <summary>
        /// Positions the tiles once per arrange pass. Every tile shares the one tile grid and is
        /// narrowed by its Margin, read as (left, top, right, bottom) insets. Preset margins are
        /// truncated to whole pixels by (int) casts. Visibility is also settled here, either from
        /// the visible and hidden sets or from the maximised tile.
        /// </summary>
        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            // Margins are computed against the arrange size with the scaled overlay height taken
            // off. For example, 1920 by 1080 with OverlayViewHeight 50 at scale 1.0 gives 1920 by
            // 1030 for the margin maths.
            var overlayArrangeBounds = new Size(arrangeBounds.Width, arrangeBounds.Height - (m_OverlayViewHeight * m_UIScaleFactor));

            // A maximised tile overrides the layout: all sixteen tiles are hidden, then only that
            // tile is shown with zero margin so it fills the tile area. The visible and hidden
            // sets are not applied in this branch.
            if (MaximisedTile != null)
            {
                x_Tile1.Visibility = Visibility.Hidden;
                x_Tile2.Visibility = Visibility.Hidden;
                x_Tile3.Visibility = Visibility.Hidden;
                x_Tile4.Visibility = Visibility.Hidden;
                x_Tile5.Visibility = Visibility.Hidden;
                x_Tile6.Visibility = Visibility.Hidden;
                x_Tile7.Visibility = Visibility.Hidden;
                x_Tile8.Visibility = Visibility.Hidden;
                x_Tile9.Visibility = Visibility.Hidden;
                x_Tile10.Visibility = Visibility.Hidden;
                x_Tile11.Visibility = Visibility.Hidden;
                x_Tile12.Visibility = Visibility.Hidden;
                x_Tile13.Visibility = Visibility.Hidden;
                x_Tile14.Visibility = Visibility.Hidden;
                x_Tile15.Visibility = Visibility.Hidden;
                x_Tile16.Visibility = Visibility.Hidden;

                // Each access to MaximisedTile scans the tiles again.
                MaximisedTile.Visibility = Visibility.Visible;
                MaximisedTile.Margin = new Thickness(0.0, 0.0, 0.0, 0.0);
            }
            else
            {
                // Each case sets margins only for the tiles its layout shows. Hidden tiles keep
                // their old margins, which has no effect while they stay hidden.
                switch (m_Layout)
                {
                    // Hides every tile directly, matching the empty VisibleTiles set.
                    case "":
                        x_Tile1.Visibility = Visibility.Hidden;
                        x_Tile2.Visibility = Visibility.Hidden;
                        x_Tile3.Visibility = Visibility.Hidden;
                        x_Tile4.Visibility = Visibility.Hidden;
                        x_Tile5.Visibility = Visibility.Hidden;
                        x_Tile6.Visibility = Visibility.Hidden;
                        x_Tile7.Visibility = Visibility.Hidden;
                        x_Tile8.Visibility = Visibility.Hidden;
                        x_Tile9.Visibility = Visibility.Hidden;
                        x_Tile10.Visibility = Visibility.Hidden;
                        x_Tile11.Visibility = Visibility.Hidden;
                        x_Tile12.Visibility = Visibility.Hidden;
                        x_Tile13.Visibility = Visibility.Hidden;
                        x_Tile14.Visibility = Visibility.Hidden;
                        x_Tile15.Visibility = Visibility.Hidden;
                        x_Tile16.Visibility = Visibility.Hidden;
                        break;
                    // A zero margin lets tile 1 fill the tile area.
                    case "1x1":
                        x_Tile1.Margin = new Thickness(0.0, 0.0, 0.0, 0.0);
                        break;
                    // Each tile is inset by half the width on one side and half the height on the
                    // other. For 1920 by 1030 bounds, tile 1 gets (0, 0, 960, 515) and tile 4 gets
                    // (960, 515, 0, 0).
                    case "2x2":
                        x_Tile1.Margin = new Thickness(0.0, 0.0, (int)(overlayArrangeBounds.Width / 2.0), (int)(overlayArrangeBounds.Height / 2.0));
                        x_Tile2.Margin = new Thickness((int)(overlayArrangeBounds.Width / 2.0), 0.0, 0.0, (int)(overlayArrangeBounds.Height / 2.0));
                        x_Tile3.Margin = new Thickness(0.0, (int)(overlayArrangeBounds.Height / 2.0), (int)(overlayArrangeBounds.Width / 2.0), 0.0);
                        x_Tile4.Margin = new Thickness((int)(overlayArrangeBounds.Width / 2.0), (int)(overlayArrangeBounds.Height / 2.0), 0.0, 0.0);
                        break;
                    // Each third is truncated separately. With height 1030, H/3 becomes 343 and
                    // 2H/3 becomes 686, so for width 1920 the centre tile 5 gets (640, 343, 640,
                    // 343).
                    case "3x3":
                        x_Tile1.Margin = new Thickness(0.0, 0.0, (int)(overlayArrangeBounds.Width * 2.0 / 3.0), (int)(overlayArrangeBounds.Height * 2.0 / 3.0));
                        x_Tile2.Margin = new Thickness((int)(overlayArrangeBounds.Width / 3.0), 0.0, (int)(overlayArrangeBounds.Width / 3.0), (int)(overlayArrangeBounds.Height * 2.0 / 3.0));
                        x_Tile3.Margin = new Thickness((int)(overlayArrangeBounds.Width * 2.0 / 3.0), 0.0, 0.0, (int)(overlayArrangeBounds.Height * 2.0 / 3.0));
                        x_Tile4.Margin = new Thickness(0.0, (int)(overlayArrangeBounds.Height / 3.0), (int)(overlayArrangeBounds.Width * 2.0 / 3.0), (int)(overlayArrangeBounds.Height / 3.0));
                        x_Tile5.Margin = new Thickness((int)(overlayArrangeBounds.Width / 3.0), (int)(overlayArrangeBounds.Height / 3.0), (int)(overlayArrangeBounds.Width / 3.0), (int)(overlayArrangeBounds.Height / 3.0));
                        x_Tile6.Margin = new Thickness((int)(overlayArrangeBounds.Width * 2.0 / 3.0), (int)(overlayArrangeBounds.Height / 3.0), 0.0, (int)(overlayArrangeBounds.Height / 3.0));
                        x_Tile7.Margin = new Thickness(0.0, (int)(overlayArrangeBounds.Height * 2.0 / 3.0), (int)(overlayArrangeBounds.Width * 2.0 / 3.0), 0.0);
                        x_Tile8.Margin = new Thickness((int)(overlayArrangeBounds.Width / 3.0), (int)(overlayArrangeBounds.Height * 2.0 / 3.0), (int)(overlayArrangeBounds.Width / 3.0), 0.0);
                        x_Tile9.Margin = new Thickness((int)(overlayArrangeBounds.Width * 2.0 / 3.0), (int)(overlayArrangeBounds.Height * 2.0 / 3.0), 0.0, 0.0);
                        break;
                    // Tile N sits in row (N-1)/4 and column (N-1)%4, each inset by the matching
                    // quarters. With height 1030, H/4 truncates to 257 and 3H/4 to 772, so tile 1
                    // gets (0, 0, 1440, 772).
                    case "4x4":
                        x_Tile1.Margin = new Thickness(0.0, 0.0, (int)(overlayArrangeBounds.Width * (3.0 / 4.0)), (int)(overlayArrangeBounds.Height * (3.0 / 4.0)));
                        x_Tile2.Margin = new Thickness((int)(overlayArrangeBounds.Width / 4.0), 0.0, (int)(overlayArrangeBounds.Width * (2.0 / 4.0)), (int)(overlayArrangeBounds.Height * (3.0 / 4.0)));
                        x_Tile3.Margin = new Thickness((int)(overlayArrangeBounds.Width * (2.0 / 4.0)), 0.0, (int)(overlayArrangeBounds.Width / 4.0), (int)(overlayArrangeBounds.Height * (3.0 / 4.0)));
                        x_Tile4.Margin = new Thickness((int)(overlayArrangeBounds.Width * (3.0 / 4.0)), 0.0, 0.0, (int)(overlayArrangeBounds.Height * (3.0 / 4.0)));
                        x_Tile5.Margin = new Thickness(0.0, (int)(overlayArrangeBounds.Height / 4.0), (int)(overlayArrangeBounds.Width * (3.0 / 4.0)), (int)(overlayArrangeBounds.Height * (2.0 / 4.0)));
                        x_Tile6.Margin = new Thickness((int)(overlayArrangeBounds.Width / 4.0), (int)(overlayArrangeBounds.Height / 4.0), (int)(overlayArrangeBounds.Width * (2.0 / 4.0)), (int)(overlayArrangeBounds.Height * (2.0 / 4.0)));
                        x_Tile7.Margin = new Thickness((int)(overlayArrangeBounds.Width * (2.0 / 4.0)), (int)(overlayArrangeBounds.Height / 4.0), (int)(overlayArrangeBounds.Width / 4.0), (int)(overlayArrangeBounds.Height * (2.0 / 4.0)));
                        x_Tile8.Margin = new Thickness((int)(overlayArrangeBounds.Width * (3.0 / 4.0)), (int)(overlayArrangeBounds.Height / 4.0), 0.0, (int)(overlayArrangeBounds.Height * (2.0 / 4.0)));
                        x_Tile9.Margin = new Thickness(0.0, (int)(overlayArrangeBounds.Height * (2.0 / 4.0)), (int)(overlayArrangeBounds.Width * (3.0 / 4.0)), (int)(overlayArrangeBounds.Height / 4.0));
                        x_Tile10.Margin = new Thickness((int)(overlayArrangeBounds.Width / 4.0), (int)(overlayArrangeBounds.Height * (2.0 / 4.0)), (int)(overlayArrangeBounds.Width * (2.0 / 4.0)), (int)(overlayArrangeBounds.Height / 4.0));
                        x_Tile11.Margin = new Thickness((int)(overlayArrangeBounds.Width * (2.0 / 4.0)), (int)(overlayArrangeBounds.Height * (2.0 / 4.0)), (int)(overlayArrangeBounds.Width / 4.0), (int)(overlayArrangeBounds.Height / 4.0));
                        x_Tile12.Margin = new Thickness((int)(overlayArrangeBounds.Width * (3.0 / 4.0)), (int)(overlayArrangeBounds.Height * (2.0 / 4.0)), 0.0, (int)(overlayArrangeBounds.Height / 4.0));
                        x_Tile13.Margin = new Thickness(0.0, (int)(overlayArrangeBounds.Height * (3.0 / 4.0)), (int)(overlayArrangeBounds.Width * (3.0 / 4.0)), 0.0);
                        x_Tile14.Margin = new Thickness((int)(overlayArrangeBounds.Width / 4.0), (int)(overlayArrangeBounds.Height * (3.0 / 4.0)), (int)(overlayArrangeBounds.Width * (2.0 / 4.0)), 0.0);
                        x_Tile15.Margin = new Thickness((int)(overlayArrangeBounds.Width * (2.0 / 4.0)), (int)(overlayArrangeBounds.Height * (3.0 / 4.0)), (int)(overlayArrangeBounds.Width / 4.0), 0.0);
                        x_Tile16.Margin = new Thickness((int)(overlayArrangeBounds.Width * (3.0 / 4.0)), (int)(overlayArrangeBounds.Height * (3.0 / 4.0)), 0.0, 0.0);
                        break;
                    // One column of two rows: tile 1 covers the top half and tile 2 the bottom
                    // half.
                    case "1x2":
                        x_Tile1.Margin = new Thickness(0.0, 0.0, 0.0, (int)(overlayArrangeBounds.Height / 2.0));
                        x_Tile2.Margin = new Thickness(0.0, (int)(overlayArrangeBounds.Height / 2.0), 0.0, 0.0);
                        break;
                    // Two columns in one row: tile 1 covers the left half and tile 2 the right
                    // half.
                    case "2x1":
                        x_Tile1.Margin = new Thickness(0.0, 0.0, (int)(overlayArrangeBounds.Width / 2.0), 0.0);
                        x_Tile2.Margin = new Thickness((int)(overlayArrangeBounds.Width / 2.0), 0.0, 0.0, 0.0);
                        break;
                    // One column of three rows, with tile 1 at the top.
                    case "1x3":
                        x_Tile1.Margin = new Thickness(0.0, 0.0, 0.0, (int)(overlayArrangeBounds.Height * 2.0 / 3.0));
                        x_Tile2.Margin = new Thickness(0.0, (int)(overlayArrangeBounds.Height / 3.0), 0.0, (int)(overlayArrangeBounds.Height / 3.0));
                        x_Tile3.Margin = new Thickness(0.0, (int)(overlayArrangeBounds.Height * 2.0 / 3.0), 0.0, 0.0);
                        break;
                    // Three columns in one row, with tile 1 at the left.
                    case "3x1":
                        x_Tile1.Margin = new Thickness(0.0, 0.0, (int)(overlayArrangeBounds.Width * 2.0 / 3.0), 0.0);
                        x_Tile2.Margin = new Thickness((int)(overlayArrangeBounds.Width / 3.0), 0.0, (int)(overlayArrangeBounds.Width / 3.0), 0.0);
                        x_Tile3.Margin = new Thickness((int)(overlayArrangeBounds.Width * 2.0 / 3.0), 0.0, 0.0, 0.0);
                        break;
                    // Two columns by three rows, filled left to right and then downwards: tiles 1
                    // and 2 form the top row, and tiles 5 and 6 the bottom row.
                    case "2x3":
                        x_Tile1.Margin = new Thickness(0.0, 0.0, (int)(overlayArrangeBounds.Width / 2.0), (int)(overlayArrangeBounds.Height * 2.0 / 3.0));
                        x_Tile2.Margin = new Thickness((int)(overlayArrangeBounds.Width / 2.0), 0.0, 0.0, (int)(overlayArrangeBounds.Height * 2.0 / 3.0));
                        x_Tile3.Margin = new Thickness(0.0, (int)(overlayArrangeBounds.Height / 3.0), (int)(overlayArrangeBounds.Width / 2.0), (int)(overlayArrangeBounds.Height / 3.0));
                        x_Tile4.Margin = new Thickness((int)(overlayArrangeBounds.Width / 2.0), (int)(overlayArrangeBounds.Height / 3.0), 0.0, (int)(overlayArrangeBounds.Height / 3.0));
                        x_Tile5.Margin = new Thickness(0.0, (int)(overlayArrangeBounds.Height * 2.0 / 3.0), (int)(overlayArrangeBounds.Width / 2.0), 0.0);
                        x_Tile6.Margin = new Thickness((int)(overlayArrangeBounds.Width / 2.0), (int)(overlayArrangeBounds.Height * 2.0 / 3.0), 0.0, 0.0);
                        break;
                    // Three columns by two rows: tiles 1 to 3 along the top and tiles 4 to 6
                    // below.
                    case "3x2":
                        x_Tile1.Margin = new Thickness(0.0, 0.0, (int)(overlayArrangeBounds.Width * 2.0 / 3.0), (int)(overlayArrangeBounds.Height / 2.0));
                        x_Tile2.Margin = new Thickness((int)(overlayArrangeBounds.Width / 3.0), 0.0, (int)(overlayArrangeBounds.Width / 3.0), (int)(overlayArrangeBounds.Height / 2.0));
                        x_Tile3.Margin = new Thickness((int)(overlayArrangeBounds.Width * 2.0 / 3.0), 0.0, 0.0, (int)(overlayArrangeBounds.Height / 2.0));
                        x_Tile4.Margin = new Thickness(0.0, (int)(overlayArrangeBounds.Height / 2.0), (int)(overlayArrangeBounds.Width * 2.0 / 3.0), 0.0);
                        x_Tile5.Margin = new Thickness((int)(overlayArrangeBounds.Width / 3.0), (int)(overlayArrangeBounds.Height / 2.0), (int)(overlayArrangeBounds.Width / 3.0), 0.0);
                        x_Tile6.Margin = new Thickness((int)(overlayArrangeBounds.Width * 2.0 / 3.0), (int)(overlayArrangeBounds.Height / 2.0), 0.0, 0.0);
                        break;
                    // Three columns by four rows, filled row by row: tile N sits in row (N-1)/3
                    // and column (N-1)%3.
                    case "3x4":
                        x_Tile1.Margin = new Thickness(0.0, 0.0, (int)(overlayArrangeBounds.Width * 2.0 / 3.0), (int)(overlayArrangeBounds.Height * (3.0 / 4.0)));
                        x_Tile2.Margin = new Thickness((int)(overlayArrangeBounds.Width / 3.0), 0.0, (int)(overlayArrangeBounds.Width / 3.0), (int)(overlayArrangeBounds.Height * (3.0 / 4.0)));
                        x_Tile3.Margin = new Thickness((int)(overlayArrangeBounds.Width * 2.0 / 3.0), 0.0, 0.0, (int)(overlayArrangeBounds.Height * (3.0 / 4.0)));
                        x_Tile4.Margin = new Thickness(0.0, (int)(overlayArrangeBounds.Height / 4.0), (int)(overlayArrangeBounds.Width * 2.0 / 3.0), (int)(overlayArrangeBounds.Height * (2.0 / 4.0)));
                        x_Tile5.Margin = new Thickness((int)(overlayArrangeBounds.Width / 3.0), (int)(overlayArrangeBounds.Height / 4.0), (int)(overlayArrangeBounds.Width / 3.0), (int)(overlayArrangeBounds.Height * (2.0 / 4.0)));
                        x_Tile6.Margin = new Thickness((int)(overlayArrangeBounds.Width * 2.0 / 3.0), (int)(overlayArrangeBounds.Height / 4.0), 0.0, (int)(overlayArrangeBounds.Height * (2.0 / 4.0)));
                        x_Tile7.Margin = new Thickness(0.0, (int)(overlayArrangeBounds.Height * (2.0 / 4.0)), (int)(overlayArrangeBounds.Width * 2.0 / 3.0), (int)(overlayArrangeBounds.Height / 4.0));
                        x_Tile8.Margin = new Thickness((int)(overlayArrangeBounds.Width / 3.0), (int)(overlayArrangeBounds.Height * (2.0 / 4.0)), (int)(overlayArrangeBounds.Width / 3.0), (int)(overlayArrangeBounds.Height / 4.0));
                        x_Tile9.Margin = new Thickness((int)(overlayArrangeBounds.Width * 2.0 / 3.0), (int)(overlayArrangeBounds.Height * (2.0 / 4.0)), 0.0, (int)(overlayArrangeBounds.Height / 4.0));
                        x_Tile10.Margin = new Thickness(0.0, (int)(overlayArrangeBounds.Height * (3.0 / 4.0)), (int)(overlayArrangeBounds.Width * 2.0 / 3.0), 0.0);
                        x_Tile11.Margin = new Thickness((int)(overlayArrangeBounds.Width / 3.0), (int)(overlayArrangeBounds.Height * (3.0 / 4.0)), (int)(overlayArrangeBounds.Width / 3.0), 0.0);
                        x_Tile12.Margin = new Thickness((int)(overlayArrangeBounds.Width * 2.0 / 3.0), (int)(overlayArrangeBounds.Height * (3.0 / 4.0)), 0.0, 0.0);
                        break;
                    // Four columns by three rows: tile N sits in row (N-1)/4 and column (N-1)%4.
                    case "4x3":
                        x_Tile1.Margin = new Thickness(0.0, 0.0, (int)(overlayArrangeBounds.Width * (3.0 / 4.0)), (int)(overlayArrangeBounds.Height * 2.0 / 3.0));
                        x_Tile2.Margin = new Thickness((int)(overlayArrangeBounds.Width / 4.0), 0.0, (int)(overlayArrangeBounds.Width * (2.0 / 4.0)), (int)(overlayArrangeBounds.Height * 2.0 / 3.0));
                        x_Tile3.Margin = new Thickness((int)(overlayArrangeBounds.Width * (2.0 / 4.0)), 0.0, (int)(overlayArrangeBounds.Width / 4.0), (int)(overlayArrangeBounds.Height * 2.0 / 3.0));
                        x_Tile4.Margin = new Thickness((int)(overlayArrangeBounds.Width * (3.0 / 4.0)), 0.0, 0.0, (int)(overlayArrangeBounds.Height * 2.0 / 3.0));
                        x_Tile5.Margin = new Thickness(0.0, (int)(overlayArrangeBounds.Height / 3.0), (int)(overlayArrangeBounds.Width * (3.0 / 4.0)), (int)(overlayArrangeBounds.Height / 3.0));
                        x_Tile6.Margin = new Thickness((int)(overlayArrangeBounds.Width / 4.0), (int)(overlayArrangeBounds.Height / 3.0), (int)(overlayArrangeBounds.Width * (2.0 / 4.0)), (int)(overlayArrangeBounds.Height / 3.0));
                        x_Tile7.Margin = new Thickness((int)(overlayArrangeBounds.Width * (2.0 / 4.0)), (int)(overlayArrangeBounds.Height / 3.0), (int)(overlayArrangeBounds.Width / 4.0), (int)(overlayArrangeBounds.Height / 3.0));
                        x_Tile8.Margin = new Thickness((int)(overlayArrangeBounds.Width * (3.0 / 4.0)), (int)(overlayArrangeBounds.Height / 3.0), 0.0, (int)(overlayArrangeBounds.Height / 3.0));
                        x_Tile9.Margin = new Thickness(0.0, (int)(overlayArrangeBounds.Height * 2.0 / 3.0), (int)(overlayArrangeBounds.Width * (3.0 / 4.0)), 0.0);
                        x_Tile10.Margin = new Thickness((int)(overlayArrangeBounds.Width / 4.0), (int)(overlayArrangeBounds.Height * 2.0 / 3.0), (int)(overlayArrangeBounds.Width * (2.0 / 4.0)), 0.0);
                        x_Tile11.Margin = new Thickness((int)(overlayArrangeBounds.Width * (2.0 / 4.0)), (int)(overlayArrangeBounds.Height * 2.0 / 3.0), (int)(overlayArrangeBounds.Width / 4.0), 0.0);
                        x_Tile12.Margin = new Thickness((int)(overlayArrangeBounds.Width * (3.0 / 4.0)), (int)(overlayArrangeBounds.Height * 2.0 / 3.0), 0.0, 0.0);
                        break;
                    // Tile 1 takes the left 60 percent at full height (right inset 0.4 W), and
                    // tiles 2 and 3 split the right 40 percent into halves. With width 1920 the
                    // split falls at 1152.
                    case "1v2":
                        x_Tile1.Margin = new Thickness(0.0, 0.0, (int)(overlayArrangeBounds.Width * 0.4), 0.0);
                        x_Tile2.Margin = new Thickness((int)(overlayArrangeBounds.Width * 0.6), 0.0, 0.0, (int)(overlayArrangeBounds.Height / 2.0));
                        x_Tile3.Margin = new Thickness((int)(overlayArrangeBounds.Width * 0.6), (int)(overlayArrangeBounds.Height / 2.0), 0.0, 0.0);
                        break;
                    // As 1v2, but the right 40 percent is split into thirds for tiles 2 to 4.
                    case "1v3":
                        x_Tile1.Margin = new Thickness(0.0, 0.0, (int)(overlayArrangeBounds.Width * 0.4), 0.0);
                        x_Tile2.Margin = new Thickness((int)(overlayArrangeBounds.Width * 0.6), 0.0, 0.0, (int)(overlayArrangeBounds.Height * 2.0 / 3.0));
                        x_Tile3.Margin = new Thickness((int)(overlayArrangeBounds.Width * 0.6), (int)(overlayArrangeBounds.Height / 3.0), 0.0, (int)(overlayArrangeBounds.Height / 3.0));
                        x_Tile4.Margin = new Thickness((int)(overlayArrangeBounds.Width * 0.6), (int)(overlayArrangeBounds.Height * 2.0 / 3.0), 0.0, 0.0);
                        break;
                    // Tiles 1 and 2 split the left 60 percent into halves, and tiles 3 to 5 split
                    // the right 40 percent into thirds.
                    case "2v3":
                        x_Tile1.Margin = new Thickness(0.0, 0.0, (int)(overlayArrangeBounds.Width * 0.4), (int)(overlayArrangeBounds.Height / 2.0));
                        x_Tile2.Margin = new Thickness(0.0, (int)(overlayArrangeBounds.Height / 2.0), (int)(overlayArrangeBounds.Width * 0.4), 0.0);
                        x_Tile3.Margin = new Thickness((int)(overlayArrangeBounds.Width * 0.6), 0.0, 0.0, (int)(overlayArrangeBounds.Height * 2.0 / 3.0));
                        x_Tile4.Margin = new Thickness((int)(overlayArrangeBounds.Width * 0.6), (int)(overlayArrangeBounds.Height / 3.0), 0.0, (int)(overlayArrangeBounds.Height / 3.0));
                        x_Tile5.Margin = new Thickness((int)(overlayArrangeBounds.Width * 0.6), (int)(overlayArrangeBounds.Height * 2.0 / 3.0), 0.0, 0.0);
                        break;
                    // Mirror of 1v2: tile 1 takes the right 60 percent at full height, and tiles 2
                    // and 3 stack in the left 40 percent.
                    case "2v1":
                        x_Tile1.Margin = new Thickness((int)(overlayArrangeBounds.Width * 0.4), 0.0, 0.0, 0.0);
                        x_Tile2.Margin = new Thickness(0.0, 0.0, (int)(overlayArrangeBounds.Width * 0.6), (int)(overlayArrangeBounds.Height / 2.0));
                        x_Tile3.Margin = new Thickness(0.0, (int)(overlayArrangeBounds.Height / 2.0), (int)(overlayArrangeBounds.Width * 0.6), 0.0);
                        break;
                    // Mirror of 2v3: tiles 1 and 2 stack in the right 60 percent, and tiles 3 to 5
                    // split the left 40 percent into thirds.
                    case "3v2":
                        x_Tile1.Margin = new Thickness((int)(overlayArrangeBounds.Width * 0.4), 0.0, 0.0, (int)(overlayArrangeBounds.Height / 2.0));
                        x_Tile2.Margin = new Thickness((int)(overlayArrangeBounds.Width * 0.4), (int)(overlayArrangeBounds.Height / 2.0), 0.0, 0.0);
                        x_Tile3.Margin = new Thickness(0.0, 0.0, (int)(overlayArrangeBounds.Width * 0.6), (int)(overlayArrangeBounds.Height * 2.0 / 3.0));
                        x_Tile4.Margin = new Thickness(0.0, (int)(overlayArrangeBounds.Height / 3.0), (int)(overlayArrangeBounds.Width * 0.6), (int)(overlayArrangeBounds.Height / 3.0));
                        x_Tile5.Margin = new Thickness(0.0, (int)(overlayArrangeBounds.Height * 2.0 / 3.0), (int)(overlayArrangeBounds.Width * 0.6), 0.0);
                        break;
                    // Tile 1 spans the full width over the top 60 percent (bottom inset 0.4 H),
                    // and tiles 2 and 3 split the bottom 40 percent into halves. With height 1030,
                    // the inset is 412 and the band edge falls at 618.
                    case "1+2":
                        x_Tile1.Margin = new Thickness(0.0, 0.0, 0.0, (int)(overlayArrangeBounds.Height * 0.4));
                        x_Tile2.Margin = new Thickness(0.0, (int)(overlayArrangeBounds.Height * 0.6), (int)(overlayArrangeBounds.Width / 2.0), 0.0);
                        x_Tile3.Margin = new Thickness((int)(overlayArrangeBounds.Width / 2.0), (int)(overlayArrangeBounds.Height * 0.6), 0.0, 0.0);
                        break;
                    // As 1+2, but the bottom band is split into thirds for tiles 2 to 4.
                    case "1+3":
                        x_Tile1.Margin = new Thickness(0.0, 0.0, 0.0, (int)(overlayArrangeBounds.Height * 0.4));
                        x_Tile2.Margin = new Thickness(0.0, (int)(overlayArrangeBounds.Height * 0.6), (int)(overlayArrangeBounds.Width * 2.0 / 3.0), 0.0);
                        x_Tile3.Margin = new Thickness((int)(overlayArrangeBounds.Width / 3.0), (int)(overlayArrangeBounds.Height * 0.6), (int)(overlayArrangeBounds.Width / 3.0), 0.0);
                        x_Tile4.Margin = new Thickness((int)(overlayArrangeBounds.Width * 2.0 / 3.0), (int)(overlayArrangeBounds.Height * 0.6), 0.0, 0.0);
                        break;
                    // Tiles 1 and 2 halve the top 60 percent, and tiles 3 to 5 split the bottom 40
                    // percent into thirds.
                    case "2+3":
                        x_Tile1.Margin = new Thickness(0.0, 0.0, (int)(overlayArrangeBounds.Width / 2.0), (int)(overlayArrangeBounds.Height * 0.4));
                        x_Tile2.Margin = new Thickness((int)(overlayArrangeBounds.Width / 2.0), 0.0, 0.0, (int)(overlayArrangeBounds.Height * 0.4));
                        x_Tile3.Margin = new Thickness(0.0, (int)(overlayArrangeBounds.Height * 0.6), (int)(overlayArrangeBounds.Width * 2.0 / 3.0), 0.0);
                        x_Tile4.Margin = new Thickness((int)(overlayArrangeBounds.Width / 3.0), (int)(overlayArrangeBounds.Height * 0.6), (int)(overlayArrangeBounds.Width / 3.0), 0.0);
                        x_Tile5.Margin = new Thickness((int)(overlayArrangeBounds.Width * 2.0 / 3.0), (int)(overlayArrangeBounds.Height * 0.6), 0.0, 0.0);
                        break;
                    // Tile 1 spans the full width over the bottom 60 percent, and tiles 2 and 3
                    // halve the top 40 percent.
                    case "2+1":
                        x_Tile1.Margin = new Thickness(0.0, (int)(overlayArrangeBounds.Height * 0.4), 0.0, 0.0);
                        x_Tile2.Margin = new Thickness(0.0, 0.0, (int)(overlayArrangeBounds.Width / 2.0), (int)(overlayArrangeBounds.Height * 0.6));
                        x_Tile3.Margin = new Thickness((int)(overlayArrangeBounds.Width / 2.0), 0.0, 0.0, (int)(overlayArrangeBounds.Height * 0.6));
                        break;
                    // Tiles 1 and 2 halve the bottom 60 percent, and tiles 3 to 5 split the top 40
                    // percent into thirds.
                    case "3+2":
                        x_Tile1.Margin = new Thickness(0.0, (int)(overlayArrangeBounds.Height * 0.4), (int)(overlayArrangeBounds.Width / 2.0), 0.0);
                        x_Tile2.Margin = new Thickness((int)(overlayArrangeBounds.Width / 2.0), (int)(overlayArrangeBounds.Height * 0.4), 0.0, 0.0);
                        x_Tile3.Margin = new Thickness(0.0, 0.0, (int)(overlayArrangeBounds.Width * 2.0 / 3.0), (int)(overlayArrangeBounds.Height * 0.6));
                        x_Tile4.Margin = new Thickness((int)(overlayArrangeBounds.Width / 3.0), 0.0, (int)(overlayArrangeBounds.Width / 3.0), (int)(overlayArrangeBounds.Height * 0.6));
                        x_Tile5.Margin = new Thickness((int)(overlayArrangeBounds.Width * 2.0 / 3.0), 0.0, 0.0, (int)(overlayArrangeBounds.Height * 0.6));
                        break;
                    // Tiles 1 to 3 take the top-left, top-right and bottom-left quarters. The
                    // bottom-right quarter is cut into a 2 by 2 block of quarter-width,
                    // quarter-height tiles for tiles 4 to 7.
                    case "3+4":
                        x_Tile1.Margin = new Thickness(0.0, 0.0, (int)(overlayArrangeBounds.Width / 2.0), (int)(overlayArrangeBounds.Height / 2.0));
                        x_Tile2.Margin = new Thickness((int)(overlayArrangeBounds.Width / 2.0), 0.0, 0.0, (int)(overlayArrangeBounds.Height / 2.0));
                        x_Tile3.Margin = new Thickness(0.0, (int)(overlayArrangeBounds.Height / 2.0), (int)(overlayArrangeBounds.Width / 2.0), 0.0);
                        x_Tile4.Margin = new Thickness((int)(overlayArrangeBounds.Width / 2.0), (int)(overlayArrangeBounds.Height / 2.0), (int)(overlayArrangeBounds.Width / 4.0), (int)(overlayArrangeBounds.Height / 4.0));
                        x_Tile5.Margin = new Thickness((int)(overlayArrangeBounds.Width * (3.0 / 4.0)), (int)(overlayArrangeBounds.Height / 2.0), 0.0, (int)(overlayArrangeBounds.Height / 4.0));
                        x_Tile6.Margin = new Thickness((int)(overlayArrangeBounds.Width / 2.0), (int)(overlayArrangeBounds.Height * (3.0 / 4.0)), (int)(overlayArrangeBounds.Width / 4.0), 0.0);
                        x_Tile7.Margin = new Thickness((int)(overlayArrangeBounds.Width * (3.0 / 4.0)), (int)(overlayArrangeBounds.Height * (3.0 / 4.0)), 0.0, 0.0);
                        break;
                    // On a 3 by 3 grid, tile 1 covers the top-left 2 by 2 block (insets of W/3 on
                    // the right and H/3 at the bottom). Tiles 2 and 3 fill the top two cells of
                    // the right column, and tiles 4 to 6 the bottom row.
                    case "1+5":
                        x_Tile1.Margin = new Thickness(0.0, 0.0, (int)(overlayArrangeBounds.Width / 3.0), (int)(overlayArrangeBounds.Height / 3.0));
                        x_Tile2.Margin = new Thickness((int)(overlayArrangeBounds.Width * 2.0 / 3.0), 0.0, 0.0, (int)(overlayArrangeBounds.Height * 2.0 / 3.0));
                        x_Tile3.Margin = new Thickness((int)(overlayArrangeBounds.Width * 2.0 / 3.0), (int)(overlayArrangeBounds.Height / 3.0), 0.0, (int)(overlayArrangeBounds.Height / 3.0));
                        x_Tile4.Margin = new Thickness(0.0, (int)(overlayArrangeBounds.Height * 2.0 / 3.0), (int)(overlayArrangeBounds.Width * 2.0 / 3.0), 0.0);
                        x_Tile5.Margin = new Thickness((int)(overlayArrangeBounds.Width / 3.0), (int)(overlayArrangeBounds.Height * 2.0 / 3.0), (int)(overlayArrangeBounds.Width / 3.0), 0.0);
                        x_Tile6.Margin = new Thickness((int)(overlayArrangeBounds.Width * 2.0 / 3.0), (int)(overlayArrangeBounds.Height * 2.0 / 3.0), 0.0, 0.0);
                        break;
                    // Mirror of 1+5: tile 1 covers the top-right 2 by 2 block, tiles 2 and 3 the
                    // top two cells of the left column, and tiles 4 to 6 the bottom row.
                    case "5+1":
                        x_Tile1.Margin = new Thickness((int)(overlayArrangeBounds.Width / 3.0), 0.0, 0.0, (int)(overlayArrangeBounds.Height / 3.0));
                        x_Tile2.Margin = new Thickness(0.0, 0.0, (int)(overlayArrangeBounds.Width * 2.0 / 3.0), (int)(overlayArrangeBounds.Height * 2.0 / 3.0));
                        x_Tile3.Margin = new Thickness(0.0, (int)(overlayArrangeBounds.Height / 3.0), (int)(overlayArrangeBounds.Width * 2.0 / 3.0), (int)(overlayArrangeBounds.Height / 3.0));
                        x_Tile4.Margin = new Thickness(0.0, (int)(overlayArrangeBounds.Height * 2.0 / 3.0), (int)(overlayArrangeBounds.Width * 2.0 / 3.0), 0.0);
                        x_Tile5.Margin = new Thickness((int)(overlayArrangeBounds.Width / 3.0), (int)(overlayArrangeBounds.Height * 2.0 / 3.0), (int)(overlayArrangeBounds.Width / 3.0), 0.0);
                        x_Tile6.Margin = new Thickness((int)(overlayArrangeBounds.Width * 2.0 / 3.0), (int)(overlayArrangeBounds.Height * 2.0 / 3.0), 0.0, 0.0);
                        break;
                    // On a 3 by 3 grid, tiles 1 and 2 each span the left two columns of the first
                    // and second rows. Tiles 3 and 4 take the right-column cells beside them, and
                    // tiles 5 to 7 the bottom row.
                    case "2+5":
                        x_Tile1.Margin = new Thickness(0.0, 0.0, (int)(overlayArrangeBounds.Width / 3.0), (int)(overlayArrangeBounds.Height * 2.0 / 3.0));
                        x_Tile2.Margin = new Thickness(0.0, (int)(overlayArrangeBounds.Height / 3.0), (int)(overlayArrangeBounds.Width / 3.0), (int)(overlayArrangeBounds.Height / 3.0));
                        x_Tile3.Margin = new Thickness((int)(overlayArrangeBounds.Width * 2.0 / 3.0), 0.0, 0.0, (int)(overlayArrangeBounds.Height * 2.0 / 3.0));
                        x_Tile4.Margin = new Thickness((int)(overlayArrangeBounds.Width * 2.0 / 3.0), (int)(overlayArrangeBounds.Height / 3.0), 0.0, (int)(overlayArrangeBounds.Height / 3.0));
                        x_Tile5.Margin = new Thickness(0.0, (int)(overlayArrangeBounds.Height * 2.0 / 3.0), (int)(overlayArrangeBounds.Width * 2.0 / 3.0), 0.0);
                        x_Tile6.Margin = new Thickness((int)(overlayArrangeBounds.Width / 3.0), (int)(overlayArrangeBounds.Height * 2.0 / 3.0), (int)(overlayArrangeBounds.Width / 3.0), 0.0);
                        x_Tile7.Margin = new Thickness((int)(overlayArrangeBounds.Width * 2.0 / 3.0), (int)(overlayArrangeBounds.Height * 2.0 / 3.0), 0.0, 0.0);
                        break;
                    // Mirror of 2+5: tiles 1 and 2 span the right two columns of the first two
                    // rows, and tiles 3 and 4 take the left column.
                    case "5+2":
                        x_Tile1.Margin = new Thickness((int)(overlayArrangeBounds.Width / 3.0), 0.0, 0.0, (int)(overlayArrangeBounds.Height * 2.0 / 3.0));
                        x_Tile2.Margin = new Thickness((int)(overlayArrangeBounds.Width / 3.0), (int)(overlayArrangeBounds.Height / 3.0), 0.0, (int)(overlayArrangeBounds.Height / 3.0));
                        x_Tile3.Margin = new Thickness(0.0, 0.0, (int)(overlayArrangeBounds.Width * 2.0 / 3.0), (int)(overlayArrangeBounds.Height * 2.0 / 3.0));
                        x_Tile4.Margin = new Thickness(0.0, (int)(overlayArrangeBounds.Height / 3.0), (int)(overlayArrangeBounds.Width * 2.0 / 3.0), (int)(overlayArrangeBounds.Height / 3.0));
                        x_Tile5.Margin = new Thickness(0.0, (int)(overlayArrangeBounds.Height * 2.0 / 3.0), (int)(overlayArrangeBounds.Width * 2.0 / 3.0), 0.0);
                        x_Tile6.Margin = new Thickness((int)(overlayArrangeBounds.Width / 3.0), (int)(overlayArrangeBounds.Height * 2.0 / 3.0), (int)(overlayArrangeBounds.Width / 3.0), 0.0);
                        x_Tile7.Margin = new Thickness((int)(overlayArrangeBounds.Width * 2.0 / 3.0), (int)(overlayArrangeBounds.Height * 2.0 / 3.0), 0.0, 0.0);
                        break;
                    // On a 4 by 4 grid, tile 1 covers the top-left 3 by 3 block. Tiles 2 to 4 fill
                    // the top three cells of the right column, and tiles 5 to 8 the bottom row;
                    // with height 1030, tile 1's bottom inset is 257.
                    case "1+7":
                        x_Tile1.Margin = new Thickness(0.0, 0.0, (int)(overlayArrangeBounds.Width / 4.0), (int)(overlayArrangeBounds.Height / 4.0));
                        x_Tile2.Margin = new Thickness((int)(overlayArrangeBounds.Width * (3.0 / 4.0)), 0.0, 0.0, (int)(overlayArrangeBounds.Height * (3.0 / 4.0)));
                        x_Tile3.Margin = new Thickness((int)(overlayArrangeBounds.Width * (3.0 / 4.0)), (int)(overlayArrangeBounds.Height / 4.0), 0.0, (int)(overlayArrangeBounds.Height * (2.0 / 4.0)));
                        x_Tile4.Margin = new Thickness((int)(overlayArrangeBounds.Width * (3.0 / 4.0)), (int)(overlayArrangeBounds.Height * (2.0 / 4.0)), 0.0, (int)(overlayArrangeBounds.Height / 4.0));
                        x_Tile5.Margin = new Thickness(0.0, (int)(overlayArrangeBounds.Height * (3.0 / 4.0)), (int)(overlayArrangeBounds.Width * (3.0 / 4.0)), 0.0);
                        x_Tile6.Margin = new Thickness((int)(overlayArrangeBounds.Width / 4.0), (int)(overlayArrangeBounds.Height * (3.0 / 4.0)), (int)(overlayArrangeBounds.Width * (2.0 / 4.0)), 0.0);
                        x_Tile7.Margin = new Thickness((int)(overlayArrangeBounds.Width * (2.0 / 4.0)), (int)(overlayArrangeBounds.Height * (3.0 / 4.0)), (int)(overlayArrangeBounds.Width / 4.0), 0.0);
                        x_Tile8.Margin = new Thickness((int)(overlayArrangeBounds.Width * (3.0 / 4.0)), (int)(overlayArrangeBounds.Height * (3.0 / 4.0)), 0.0, 0.0);
                        break;
                    // Mirror of 1+7: tile 1 covers the top-right 3 by 3 block, and tiles 2 to 4
                    // fill the left column.
                    case "7+1":
                        x_Tile1.Margin = new Thickness((int)(overlayArrangeBounds.Width / 4.0), 0.0, 0.0, (int)(overlayArrangeBounds.Height / 4.0));
                        x_Tile2.Margin = new Thickness(0.0, 0.0, (int)(overlayArrangeBounds.Width * (3.0 / 4.0)), (int)(overlayArrangeBounds.Height * (3.0 / 4.0)));
                        x_Tile3.Margin = new Thickness(0.0, (int)(overlayArrangeBounds.Height / 4.0), (int)(overlayArrangeBounds.Width * (3.0 / 4.0)), (int)(overlayArrangeBounds.Height * (2.0 / 4.0)));
                        x_Tile4.Margin = new Thickness(0.0, (int)(overlayArrangeBounds.Height * (2.0 / 4.0)), (int)(overlayArrangeBounds.Width * (3.0 / 4.0)), (int)(overlayArrangeBounds.Height / 4.0));
                        x_Tile5.Margin = new Thickness(0.0, (int)(overlayArrangeBounds.Height * (3.0 / 4.0)), (int)(overlayArrangeBounds.Width * (3.0 / 4.0)), 0.0);
                        x_Tile6.Margin = new Thickness((int)(overlayArrangeBounds.Width / 4.0), (int)(overlayArrangeBounds.Height * (3.0 / 4.0)), (int)(overlayArrangeBounds.Width * (2.0 / 4.0)), 0.0);
                        x_Tile7.Margin = new Thickness((int)(overlayArrangeBounds.Width * (2.0 / 4.0)), (int)(overlayArrangeBounds.Height * (3.0 / 4.0)), (int)(overlayArrangeBounds.Width / 4.0), 0.0);
                        x_Tile8.Margin = new Thickness((int)(overlayArrangeBounds.Width * (3.0 / 4.0)), (int)(overlayArrangeBounds.Height * (3.0 / 4.0)), 0.0, 0.0);
                        break;
                    // Custom margins are computed against the same reduced bounds as the presets.
                    case "custom":
                        ArrangeCustomLayout(overlayArrangeBounds);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(string.Format("Unsupported DisplayView layout '{0}'.", m_Layout));
                }

                // Applies the sets chosen by the TileLayout setter or by ParseCustomLayout. This
                // also undoes the blanket hiding applied while a tile was maximised.
                foreach (var tileString in m_VisibleTiles.Keys)
                {
                    var tile = m_VisibleTiles[tileString];
                    tile.Visibility = Visibility.Visible;
                }

                // Hidden rather than Collapsed, so hidden tiles keep their layout slot but draw
                // nothing and receive no input.
                foreach (var tileString in m_HiddenTiles.Keys)
                {
                    var tile = m_HiddenTiles[tileString];
                    tile.Visibility = Visibility.Hidden;
                }
            }

            // The base Window arrange then lays the content out in the full bounds using the
            // margins just set; the overlay reduction only affected the margin maths.
            return base.ArrangeOverride(arrangeBounds);
        }

        /// <summary>
        /// Parses CustomTileLayout again and hands off to the provider's placement routine. It does
        /// no visibility work, since ParseCustomLayout has already settled visibility.
        /// </summary>
        private void ArrangeCustomLayout(Size arrangeBounds)
        {
            // Same guard as ParseCustomLayout; ArrangeOverride only reaches this method through
            // its "custom" case.
            if (String.Compare(m_Layout, "custom") != 0)
            {
                return;
            }

            // A null or empty string leaves all margins as they are. For an empty string,
            // ParseCustomLayout has already hidden every tile.
            if (string.IsNullOrEmpty(m_CustomLayout))
            {
                return;
            }

            // Same split as ParseCustomLayout, except that an input with no non-empty part is
            // rejected here.
            var layoutParts = m_CustomLayout.Split(":".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            if ((layoutParts.Length < 1) || (layoutParts.Length > 2))
            {
                throw new Exception("Invalid custom layout format: " + m_CustomLayout);
            }

            var layoutParams = layoutParts[0].Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            var layoutTiles = layoutParts.Length == 2 ? layoutParts[1].Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries) : new string[0];

            // Only these three providers have placement code; any other keyword throws.
            switch (layoutParams[0])
            {
                case "eagleeye":
                    // Runs in two passes. The first only fills the occupancy grid to learn how
                    // many rows the tiles use, leaving that count in maxRows. The second repeats
                    // the placement and divides the height by that count, so the first pass must
                    // come first because maxRows starts at 0.
                    var maxRows = 0;
                    ArrangeEagleEyeCustomLayout(layoutParams, layoutTiles, ref maxRows, false, arrangeBounds);
                    ArrangeEagleEyeCustomLayout(layoutParams, layoutTiles, ref maxRows, true, arrangeBounds);
                    break;
                case "milestone":
                    ArrangeMilestoneCustomLayout(layoutTiles, arrangeBounds);
                    break;
                case "ionodes":
                    ArrangeIonodesCustomLayout(layoutTiles, arrangeBounds);
                    break;
                default:
                    throw new Exception("Invalid custom layout provider: " + layoutParams[0]);
            }
        }

        /// <summary>
        /// Packs square tiles into a grid of EAGLEEYEMAXROWS rows by a column count from the layout
        /// parameters. Each list entry is a side length in cells, and tiles are placed in order at
        /// the first top-left cell, scanning row by row, where the whole square is free. When
        /// showTiles is true, each tile's margin maps its cells to fractions of the bounds, using
        /// maxRows from an earlier pass as the row count. Finally, maxRows is set to one past the
        /// lowest used row.
        /// </summary>
        private void ArrangeEagleEyeCustomLayout(string[] layoutParams, string[] layoutTiles, ref int maxRows, bool showTiles, Size arrangeBounds)
        {
            // The first parameter after the keyword is the column count, so "eagleeye,4:..." gives
            // four columns and every tile width is a whole number of quarters of the width.
            var EagleEyeMaxCols = Convert.ToInt32(layoutParams[1]);

            // Define grid array
            var grid = new bool[EAGLEEYEMAXROWS, EagleEyeMaxCols];
            // Every cell starts free. A new grid is built on each call, so the two passes never
            // share occupancy.
            for (var nRow = 0; nRow < EAGLEEYEMAXROWS; nRow++)
            {
                for (var nCol = 0; nCol < EagleEyeMaxCols; nCol++)
                {
                    grid[nRow, nCol] = false;
                }
            }


            // One-based tile number matching the "tile_N" keys, so entry k positions tile k.
            var tile = 1;
            foreach (var tileSquares in layoutTiles)
            {
                // Side length of this tile's square in grid cells; a value of 1 fills one cell.
                var requestedSquares = Convert.ToInt32(tileSquares);
                var row = 0;
                var col = 0;

                // Find space for the tile
                var found = false;
                // Row-major search: the first row that has any fitting free square wins, and
                // within that row the leftmost column.
                for (row = 0; row < EAGLEEYEMAXROWS; row++)
                {
                    for (col = 0; col < EagleEyeMaxCols; col++)
                    {
                        // Check if there is enough space
                        if (((col + requestedSquares <= EagleEyeMaxCols) && (row + requestedSquares <= EAGLEEYEMAXROWS)))
                        {
                            // Check whether any cell of the square is taken
                            var squareTaken = false;
                            // Checks every cell of the size-by-size square at (row, col). The flag
                            // ends true if any cell is already taken, so false means the square is
                            // free.
                            for (var requestedRow = 0; requestedRow < requestedSquares; requestedRow++)
                            {
                                for (var requestedCol = 0; requestedCol < requestedSquares; requestedCol++)
                                {
                                    squareTaken = squareTaken || grid[row + requestedRow, col + requestedCol];
                                }
                            }

                            // All squares are free
                            if (!squareTaken)
                            {
                                // Leaves row and col on the chosen top-left cell. The break only
                                // exits the column loop, so the found check below also ends the
                                // row loop.
                                found = true;
                                break;
                            }
                        }
                    }
                    // Double loop break
                    if (found)
                    {
                        // Without this second break, the outer loop would advance row and move the
                        // tile off the chosen cell.
                        break;
                    }
                }

                // Mark squares as taken
                for (var requestedRow = 0; requestedRow < requestedSquares; requestedRow++)
                {
                    for (var requestedCol = 0; requestedCol < requestedSquares; requestedCol++)
                    {
                        // Marks the square as occupied, so later entries are packed around it.
                        grid[row + requestedRow, col + requestedCol] = true;
                    }
                }

                // Position the tile
                if (showTiles)
                {
                    // Margins are plain doubles, not truncated. For "eagleeye,4:2,1,1,1,1", tile 1
                    // (size 2) lands at row 0, col 0; tiles 2 and 3 at row 0, cols 2 and 3; tiles
                    // 4 and 5 at row 1, cols 2 and 3, so maxRows is 2. On 1920 by 1030 bounds,
                    // tile 1 gets left 0 and right 960, and tile 2 gets left 960 and right 480.
                    var leftMargin = (arrangeBounds.Width * col) / EagleEyeMaxCols;
                    var rightMargin = (arrangeBounds.Width * (EagleEyeMaxCols - (col + requestedSquares))) / EagleEyeMaxCols;
                    // Rows are scaled by the rows actually used rather than by EAGLEEYEMAXROWS, so
                    // the packed tiles fill the full height. In the example each row is 515 high:
                    // tile 1 gets top 0 and bottom 0, and tile 4 gets top 515 and bottom 0.
                    var topMargin = (arrangeBounds.Height * row) / maxRows;
                    var bottomMargin = (arrangeBounds.Height * (maxRows - (row + requestedSquares))) / maxRows;
                    m_AllTiles[string.Format("tile_{0}", tile)].Margin = new Thickness(leftMargin, topMargin, rightMargin, bottomMargin);
                }

                // Moves to the next tile key whatever showTiles is, so both passes visit the same
                // tiles.
                tile++;
            }

            // Calculate max rows
            for (var nRow = 0; nRow < EAGLEEYEMAXROWS; nRow++)
            {
                for (var nCol = 0; nCol < EagleEyeMaxCols; nCol++)
                {
                    if (grid[nRow, nCol])
                    {
                        // Overwritten for each taken cell in row order, so it ends one past the
                        // last row that has any taken cell. An empty list leaves maxRows
                        // unchanged.
                        maxRows = nRow + 1;
                    }
                }
            }
        }

        /// <summary>
        /// Each list entry is four space-separated integers giving the tile's left, top, right and
        /// bottom edges on a 0 to 1000 scale of the bounds. Entry k positions tile k. Right and
        /// bottom are edge positions, so they become insets by subtracting them from 1000.
        /// </summary>
        private void ArrangeMilestoneCustomLayout(string[] layoutTiles, Size arrangeBounds)
        {
            var tile = 1;
            foreach (var tileMargins in layoutTiles)
            {
                // Entries are already separated by commas in the list, so spaces are the only
                // separator inside an entry.
                var margins = tileMargins.Split(" ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                var tileLeft = Convert.ToInt32(margins[0]);
                var tileTop = Convert.ToInt32(margins[1]);
                var tileRight = Convert.ToInt32(margins[2]);
                var tileBottom = Convert.ToInt32(margins[3]);

                // On 1920 by 1030 bounds, the entry "0 0 500 500" gives left 0, right 1920 × 500 /
                // 1000 = 960, top 0 and bottom 515: the top-left quarter. The results are doubles
                // and are not truncated.
                var leftMargin = (arrangeBounds.Width * tileLeft) / 1000;
                var rightMargin = (arrangeBounds.Width * (1000 - tileRight)) / 1000;
                var topMargin = (arrangeBounds.Height * tileTop) / 1000;
                var bottomMargin = (arrangeBounds.Height * (1000 - tileBottom)) / 1000;

                // Tiles are looked up by one-based key, so the list order decides which tile goes
                // where.
                m_AllTiles[string.Format("tile_{0}", tile)].Margin = new Thickness(leftMargin, topMargin, rightMargin, bottomMargin);

                tile++;
            }
        }

        /// <summary>
        /// Same entry format and arithmetic as ArrangeMilestoneCustomLayout: four space-separated
        /// edges on a 0 to 1000 scale, one entry per tile in order.
        /// </summary>
        private void ArrangeIonodesCustomLayout(string[] layoutTiles, Size arrangeBounds)
        {
            var tile = 1;
            foreach (var tileMargins in layoutTiles)
            {
                var margins = tileMargins.Split(" ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                var tileLeft = Convert.ToInt32(margins[0]);
                var tileTop = Convert.ToInt32(margins[1]);
                var tileRight = Convert.ToInt32(margins[2]);
                var tileBottom = Convert.ToInt32(margins[3]);

                // On 1920 by 1030 bounds, the entry "500 0 1000 500" gives left 960, right 0, top
                // 0 and bottom 515: the top-right quarter.
                var leftMargin = (arrangeBounds.Width * tileLeft) / 1000;
                var rightMargin = (arrangeBounds.Width * (1000 - tileRight)) / 1000;
                var topMargin = (arrangeBounds.Height * tileTop) / 1000;
                var bottomMargin = (arrangeBounds.Height * (1000 - tileBottom)) / 1000;

                m_AllTiles[string.Format("tile_{0}", tile)].Margin = new Thickness(leftMargin, topMargin, rightMargin, bottomMargin);

                tile++;
            }
        }

        /// <summary>
        /// Handles every tile's selection event. When a tile becomes selected, all other tiles are
        /// deselected, so one selection remains; a deselection is forwarded without touching the
        /// others. Either way, the window re-raises the change without naming the tile, so
        /// listeners read SelectedTile.
        /// </summary>
        private void OnTileSelected(DisplayTile sender, bool selected)
        {
            if (selected)
            {
                // sender is compared by reference against each tile.
                foreach (var tile in m_AllTiles.Values)
                {
                    if (tile != sender)
                    {
                        tile.TileSelected = false;
                    }
                }
            }

            // Raised after the other tiles' flags are cleared, so listeners see them already
            // reset.
            DisplayViewTileSelected?.Invoke(this, selected);
        }

        /// <summary>
        /// Handles every tile's maximise event. It forces a layout pass first, so ArrangeOverride
        /// switches between the full-area tile and the normal layout. It then re-raises the event
        /// and tells the rendering target which tile is maximised.
        /// </summary>
        private void OnTileMaximised(DisplayTile sender, bool maximised)
        {
            // InvalidateVisual forces a new layout pass and UpdateLayout runs it now, so
            // ArrangeOverride reads MaximisedTile before listeners are notified.
            InvalidateVisual();
            UpdateLayout();

            // Listeners run before the rendering target is updated.
            DisplayViewTileMaximised?.Invoke(this, maximised);

            if (maximised)
            {
                // Passes the zero-based TileNum, so maximising "tile_1" sends 0.
                m_DisplayView.VideoPanel.RenderingTarget.SetMaximisedTile(sender.TileNum);
            }
            else
            {
                // -1 is the value this code sends when no tile is maximised.
                m_DisplayView.VideoPanel.RenderingTarget.SetMaximisedTile(-1);
            }
        }

        /// <summary>
        /// Runs when the timer elapses with no movement since it was last re-armed, hiding the
        /// cursor over the window until OnMouseMove restores the arrow.
        /// </summary>
        private void AutoHideMouseTimerCallback(object sender, EventArgs e)
        {
            Cursor = Cursors.None;
        }

        /// <summary>
        /// Raises PropertyChanged on the UI thread. On the dispatcher thread it fires at once. From
        /// any other thread it is queued with BeginInvoke, so it arrives later and the calling
        /// thread does not wait.
        /// </summary>
        private void OnPropertyChanged(string info)
        {
            if (Dispatcher.CheckAccess())
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(info));
            }
            else
            {
                Action action = () =>
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(info));
                };
                // BeginInvoke returns immediately, and the queued call uses the info captured by
                // the lambda.
                Dispatcher.BeginInvoke(action);
            }
        }

        /// <summary>
        /// Shared shell context, read in OnLoaded to decide whether to strip the system menu.
        /// </summary>
        private readonly ShellContext m_Shell = ShellContext.GetInstance();

        /// <summary>
        /// Display output number given to every tile as DisplayOutputNum.
        /// </summary>
        private readonly int m_DisplayOutputId;
        /// <summary>
        /// Supplies the video panel all tiles share and the rendering target told about the
        /// maximised tile.
        /// </summary>
        private readonly DisplayView m_DisplayView;

        /// <summary>
        /// Current layout name behind TileLayout. It is protected, so derived classes can read it,
        /// but only the setter rebuilds the tile sets.
        /// </summary>
        protected string m_Layout = "";
        /// <summary>
        /// Raw custom layout string, parsed again on each arrange pass while the layout is
        /// "custom".
        /// </summary>
        protected string m_CustomLayout = "";

        /// <summary>
        /// All sixteen tiles keyed "tile_1" to "tile_16", filled once in the constructor.
        /// </summary>
        private readonly Dictionary<string, DisplayTile> m_AllTiles = new Dictionary<string, DisplayTile>();
        /// <summary>
        /// Tiles the current layout shows. After a preset is applied, this set and m_HiddenTiles
        /// together hold every tile.
        /// </summary>
        private readonly Dictionary<string, DisplayTile> m_VisibleTiles = new Dictionary<string, DisplayTile>();
        /// <summary>
        /// Tiles the current layout hides; ArrangeOverride sets each of them to Hidden.
        /// </summary>
        private readonly Dictionary<string, DisplayTile> m_HiddenTiles = new Dictionary<string, DisplayTile>();

        /// <summary>
        /// Starts at 1.0, so the overlay strip is unscaled until UIScaleFactor is set.
        /// </summary>
        private double m_UIScaleFactor = 1.0;
        /// <summary>
        /// Default strip height of 50 units, which at scale 1.0 takes 50 off the height used for
        /// margins.
        /// </summary>
        private double m_OverlayViewHeight = 50.0;
        /// <summary>
        /// Set only by ForceClose; while it is false, OnClosing cancels every close.
        /// </summary>
        private bool m_ForceClose;
        /// <summary>
        /// Starts false, so assigning false first is a no-op and the tiles keep the details
        /// visibility DisplayTile gives them.
        /// </summary>
        private bool m_ShowStreamDetails;

        /// <summary>
        /// The cursor-hide timer, created and started in the constructor and re-armed by
        /// OnMouseMove.
        /// </summary>
        private readonly DispatcherTimer m_AutoHideMouseTimer;
    }
}
