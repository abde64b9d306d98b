/*
 * One tile of a DisplayViewOverlayWindow: a border that shows while the tile is selected and a
 * line of stream details. A click selects the tile and a double click toggles maximise where that
 * is allowed; both changes are reported to the window through DisplayTileSelected and
 * DisplayTileMaximised.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace VelmeRio
{
    public partial class DisplayTile : UserControl
    {
        public delegate void OnDisplayTileChangedHandler(DisplayTile sender, bool value);

        public event OnDisplayTileChangedHandler DisplayTileSelected;   // TileSelected changed.
        public event OnDisplayTileChangedHandler DisplayTileMaximised;  // TileMaximised changed.

        private const double DetailsFontSize = 12.0;

        private double m_UIScaleFactor = 1.0;
        private object m_DataSource;
        private bool m_TileSelected;
        private bool m_TileMaximised;

        public DisplayTile()
        {
            InitializeComponent();
        } // End-of DisplayTile::DisplayTile().

        public DisplayView DisplayView { get; set; }
        public int DisplayOutputNum { get; set; }
        public int TileNum { get; set; }                            // Zero-based.
        public VideoPanel VideoPanel { get; set; }
        public bool MaximiseAllowed { get; set; } = true;
        public object Osd { get; set; }

        public double UIScaleFactor
        {
            get { return m_UIScaleFactor; }
            set
            {
                m_UIScaleFactor = value;
                x_StreamDetails.FontSize = DetailsFontSize * value;
            }
        }

        public Visibility StreamDetailsVisibility
        {
            get { return x_StreamDetails.Visibility; }
            set { x_StreamDetails.Visibility = value; }
        }

        /// <summary>
        /// What the tile shows; its text is the stream details line.
        /// </summary>
        public object DataSource
        {
            get { return m_DataSource; }
            set
            {
                m_DataSource = value;
                x_StreamDetails.Text = value == null ? "" : value.ToString();
            }
        }

        public bool TileSelected
        {
            get { return m_TileSelected; }
            set
            {
                if (value != m_TileSelected)
                {
                    m_TileSelected = value;
                    x_Border.BorderBrush = value ? Brushes.Yellow : Brushes.Transparent;
                    DisplayTileSelected?.Invoke(this, value);
                }
            }
        }

        public bool TileMaximised
        {
            get { return m_TileMaximised; }
            set
            {
                if (value != m_TileMaximised)
                {
                    m_TileMaximised = value;
                    DisplayTileMaximised?.Invoke(this, value);
                }
            }
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                if (MaximiseAllowed)
                    TileMaximised = !TileMaximised;
            }
            else
                TileSelected = true;
            base.OnMouseLeftButtonDown(e);
        } // End-of OnMouseLeftButtonDown().
    } // End-of DisplayTile class.

} // End-of VelmeRio namespace.
