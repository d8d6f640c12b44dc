/*
 * Shows a background image with one hidden overlay rectangle per box, highlights the smallest box
 * under the cursor, and lets the user select a box or drag out an area and then link other boxes
 * to it with dashed lines. Init fills two parallel lists: _regions[0] is the free drag rectangle,
 * _regions[1+i] covers _boxes[i], and _buttons[j] is the close ellipse for _regions[j]. Mouse
 * handlers branch on CVPorts.Status: in CV_WAITING a release selects through lockSelected and
 * reports to CVGUI.onSelect, and in CV_LOCK_SELECTING it links through bindEle and reports to
 * CVGUI.onBind. Box data is in physical units and canvas positions are logical, converted with
 * CVGUI.phy2logic and logic2phy. Init must run before any handler or showWarning, because they
 * index into these lists.
 */
using ServerPlugins;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace WpfGui
{
    /// <summary>
    /// CVMain.xaml 的交互逻辑
    /// </summary>
    public partial class CVMain : Window
    {
        /// <summary>
        /// Physical-unit boxes; box i maps to _regions[1+i] and _buttons[1+i].
        /// </summary>
        private List<CVObject> _boxes;
        private bool _bShowAll = false;
        /// <summary>
        /// Index 0 is the drag-selection rectangle and index 1+i overlays _boxes[i].
        /// </summary>
        private List<Rectangle> _regions;
        /// <summary>
        /// One close ellipse per region, in the same order, so a button's index is its region's
        /// index.
        /// </summary>
        private List<Ellipse> _buttons;
        /// <summary>
        /// Current selection in physical units; bindEle(int) draws link lines from its centre.
        /// </summary>
        private Rect _selected = Rect.Empty;
        /// <summary>
        /// Keyed by box index, not region index, holding the dashed Line drawn for that link.
        /// </summary>
        private Dictionary<int, Object> _binds;
        /// <summary>
        /// Logical canvas position of the last mouse press, the anchor for drags.
        /// </summary>
        private Point _ptStart = new Point(0, 0);
        private bool _bLeftButtonDown = false;
        /// <summary>
        /// Index into _regions of the current selection, which showWarning recolours.
        /// </summary>
        private int _selectedRegionIdx;

        public CVMain(List<CVObject> boxes)
        {
            InitializeComponent();

            _boxes = boxes;
            _bShowAll = false;
            _regions = new List<Rectangle>();
            _buttons = new List<Ellipse>();
            _selected = Rect.Empty;
            _binds = new Dictionary<int, Object>();
        }

        public void Init(string bgImg, double x, double y, double width, double height)
        {
            _display.Width = CVGUI.phy2logic(width);
            _display.Height = CVGUI.phy2logic(height);
            Canvas.SetLeft(_display, CVGUI.phy2logic(x));
            Canvas.SetTop(_display, CVGUI.phy2logic(y));
            if (System.IO.File.Exists(bgImg))
            {
                _canvasShow.Background = new ImageBrush
                {
                    ImageSource = new BitmapImage(new Uri(System.IO.Path.GetFullPath(bgImg)))
                };
            }

            // Region 0 starts hidden with zero size; lockSelected and _canvasShow_MouseMove size
            // and place it during a drag.
            var r = new Rectangle
            {
                Fill = this.FindResource("_selectedFillBrush") as SolidColorBrush,
                Stroke = this.FindResource("_selectedBrush") as SolidColorBrush,
                StrokeThickness = 2,
                Width = 0,
                Height = 0,
                Visibility = Visibility.Hidden,
            };
            _regions.Add(r);
            _canvasShow.Children.Add(r);

            foreach (var item in _boxes)
            {
                r = new Rectangle
                {
                    Fill = this.FindResource("_selectedFillBrush") as SolidColorBrush,
                    Stroke = this.FindResource("_selectedBrush") as SolidColorBrush,
                    StrokeThickness = 2,
                    Width = CVGUI.phy2logic(item.width),
                    Height = CVGUI.phy2logic(item.height),
                    Visibility = Visibility.Hidden,
                };
                Canvas.SetLeft(r, CVGUI.phy2logic(item.x));
                Canvas.SetTop(r, CVGUI.phy2logic(item.y));
                _regions.Add(r);
                _canvasShow.Children.Add(r);
            }

            // Runs after every rectangle has been added, so region 0 also gets a button and the
            // indexes of the two lists line up.
            foreach (var region in _regions)
            {
                var closeButton = new Ellipse
                {
                    Fill = this.FindResource("_closeBtnBrush") as DrawingBrush,
                    Width = 12,
                    Height = 12,
                    Visibility = Visibility.Hidden,
                };

                // Puts the 12x12 button just above the region, with its right edge on the region's
                // right edge. Region 0 has no position yet, so lockSelected places its button
                // again.
                double left = (double)region.GetValue(Canvas.LeftProperty) + region.Width - closeButton.Width;
                double top = (double)region.GetValue(Canvas.TopProperty) - closeButton.Height;
                Canvas.SetLeft(closeButton, left);
                Canvas.SetTop(closeButton, top);
                closeButton.MouseDown += new MouseButtonEventHandler(CloseButton_MouseDown);
                closeButton.MouseUp += new MouseButtonEventHandler(CloseButton_MouseUp);
                _buttons.Add(closeButton);
                _canvasShow.Children.Add(closeButton);
            }
        }

        /// <summary>
        /// Builds one closed four-corner path figure in logical units from a physical rectangle;
        /// (0,0,10,5) gives corners (0,0), (10,0), (10,5), (0,5) before scaling, then Z.
        /// </summary>
        static string RectToPathString(int x, int y, int width, int height)
        {
            return string.Format("M {0},{1} L{2},{3} L{4},{5} L{6},{7} Z", 
                CVGUI.phy2logic(x), CVGUI.phy2logic(y), 
                CVGUI.phy2logic(x + width), CVGUI.phy2logic(y), 
                CVGUI.phy2logic(x + width), CVGUI.phy2logic(y + height),
                CVGUI.phy2logic(x), CVGUI.phy2logic(y + height));
        }

        /// <summary>
        /// Each call flips _bShowAll. Turning it on joins one figure per box into a single markup
        /// string and parses it into _targets; turning it off sets an empty geometry.
        /// </summary>
        public void showAll()
        {
            _bShowAll = !_bShowAll;
            if (_bShowAll)
            {
                var pathMarkup = new StringBuilder();
                foreach (var item in _boxes)
                {
                    pathMarkup.Append(RectToPathString(item.x, item.y, item.width, item.height));
                }

                _targets.Data = (Geometry)TypeDescriptor.GetConverter(typeof(Geometry)).ConvertFrom(pathMarkup.ToString());
            }
            else
            {
                _targets.Data = (Geometry)TypeDescriptor.GetConverter(typeof(Geometry)).ConvertFrom("");
            }
        }

        /// <summary>
        /// Swaps the brushes of the current selection between the warning and selected resources.
        /// </summary>
        public void showWarning(bool bShow)
        {
            if (bShow)
            {
                _regions[_selectedRegionIdx].Fill = this.FindResource("_warningFillBrush") as SolidColorBrush;
                _regions[_selectedRegionIdx].Stroke = this.FindResource("_warningBrush") as SolidColorBrush;
            }
            else
            {
                _regions[_selectedRegionIdx].Fill = this.FindResource("_selectedFillBrush") as SolidColorBrush;
                _regions[_selectedRegionIdx].Stroke = this.FindResource("_selectedBrush") as SolidColorBrush;
            }
        }

        /// <summary>
        /// Clears the hover outline and then treats the gesture as a drag only if it moved more
        /// than 2 logical units on both axes. From (10,10) to (50,13) is a drag; from (10,10) to
        /// (50,11) is handled as a click at the release point.
        /// </summary>
        private bool lockSelected(Point pt, Point pt0)
        {
            _focused.Data = (Geometry)TypeDescriptor.GetConverter(typeof(Geometry)).ConvertFrom("");

            if (Math.Abs(pt.X - pt0.X) > 2 && Math.Abs(pt.Y - pt0.Y) > 2)
            {
                double left = Math.Min(pt.X, pt0.X);
                double top = Math.Min(pt.Y, pt0.Y);
                double width = Math.Abs(pt.X - pt0.X);
                double height = Math.Abs(pt.Y - pt0.Y);

                // Reuses region 0 as the dragged rectangle and stores its physical equivalent in
                // _selected.
                _regions[0].Width = width;
                _regions[0].Height = height;
                Canvas.SetLeft(_regions[0], left);
                Canvas.SetTop(_regions[0], top);
                _regions[0].Visibility = Visibility.Visible;
                // clearSelected detaches this handler again.
                _regions[0].MouseUp += SelectedRegion_Click;

                Canvas.SetLeft(_buttons[0], left + width - _buttons[0].Width);
                Canvas.SetTop(_buttons[0], top - _buttons[0].Height);
                _buttons[0].Visibility = Visibility.Visible;

                _selected = new Rect(CVGUI.logic2phy(left), CVGUI.logic2phy(top), CVGUI.logic2phy(width), CVGUI.logic2phy(height));
                _selectedRegionIdx = 0;

                return true;
            }
            else
            {
                // A short drag hides region 0 and falls through to hit testing.
                _regions[0].Visibility = Visibility.Hidden;
                _buttons[0].Visibility = Visibility.Hidden;
            }

            var x = CVGUI.logic2phy(pt.X);
            var y = CVGUI.logic2phy(pt.Y);
            // Among the boxes that contain the point, a later box replaces the current best only
            // if it is smaller in both width and height. Of a 100x100 and a 40x40 box, the 40x40
            // wins; a 40x120 box would not replace the 100x100.
            int k = -1;
            Rect rect = Rect.Empty;
            for (int i = 0; i < _boxes.Count; i++)
            {
                var item = _boxes[i];
                Rect bounds = new Rect(item.x, item.y, item.width, item.height);
                if (bounds.Contains(x, y))
                {
                    if (rect == Rect.Empty || (bounds.Width < rect.Width && bounds.Height < rect.Height))
                    {
                        rect = bounds;
                        k = i;
                    }
                }
            }
            if (k >= 0)
            {
                _regions[1+k].Fill = this.FindResource("_selectedFillBrush") as SolidColorBrush;
                _regions[1+k].Stroke = this.FindResource("_selectedBrush") as SolidColorBrush;
                _regions[1+k].Visibility = Visibility.Visible;
                _regions[1 + k].MouseUp += SelectedRegion_Click;

                _buttons[1+k].Visibility = Visibility.Visible;

                _selected = rect;
                _selectedRegionIdx = 1 + k;

                // Boxes named in the chosen box's link_index are linked at once, drawing lines
                // from this new selection.
                foreach (var idx in _boxes[k].link_index)
                {
                    bindEle(idx);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Uses the same smallest-box hit test and links the hit box unless its bounds equal
        /// _selected, so the selected box is not linked to itself. Returns whether a link was
        /// drawn.
        /// </summary>
        private bool bindEle(Point pt)
        {
            var x = CVGUI.logic2phy(pt.X);
            var y = CVGUI.logic2phy(pt.Y);
            int k = -1;
            Rect rect = Rect.Empty;
            for (int i = 0; i < _boxes.Count; i++)
            {
                var item = _boxes[i];
                Rect bounds = new Rect(item.x, item.y, item.width, item.height);
                if (bounds.Contains(x, y))
                {
                    if (rect == Rect.Empty || (bounds.Width < rect.Width && bounds.Height < rect.Height))
                    {
                        rect = bounds;
                        k = i;
                    }
                }
            }
            if (k >= 0 && rect != _selected)
            {
                bindEle(k);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Colours box idx as linked, shows its close button and draws a dashed line between the
        /// centres of _selected and the box. Linking the same idx again replaces its _binds entry,
        /// but the earlier line stays on _canvasLink until the canvas is cleared.
        /// </summary>
        private void bindEle(int idx)
        {
            _regions[1 + idx].Fill = this.FindResource("_linkedFillBrush") as SolidColorBrush;
            _regions[1 + idx].Stroke = this.FindResource("_linkedBrush") as SolidColorBrush;
            _regions[1 + idx].Visibility = Visibility.Visible;

            _buttons[1 + idx].Visibility = Visibility.Visible;

            double x0 = _selected.Left + _selected.Width / 2;
            double y0 = _selected.Top + _selected.Height / 2;
            // Box fields are integers, so halving truncates: x=10 and width=5 give a centre at 12.
            double x1 = _boxes[idx].x + _boxes[idx].width / 2;
            double y1 = _boxes[idx].y + _boxes[idx].height / 2;
            try
            {
                var line = new Line
                {
                    X1 = CVGUI.phy2logic(x0),
                    Y1 = CVGUI.phy2logic(y0),
                    X2 = CVGUI.phy2logic(x1),
                    Y2 = CVGUI.phy2logic(y1),
                    Fill = null,
                    Stroke = this.FindResource("_linkLineBrush") as SolidColorBrush,
                    StrokeDashArray = { 2, 4 },
                    StrokeThickness = 2,
                };
                _binds[idx] = line;
                _canvasLink.Children.Add(line);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Hides only the linked boxes and their buttons and removes every line; the selection
        /// stays visible.
        /// </summary>
        public void clearBind()
        {
            foreach (int k in _binds.Keys)
            {
                _regions[1 + k].Visibility = Visibility.Hidden;
                _buttons[1 + k].Visibility = Visibility.Hidden;
            }
            _canvasLink.Children.Clear();
            _binds.Clear();
        }

        /// <summary>
        /// Hides every region and button, detaches the click handler from each region, and drops
        /// all links.
        /// </summary>
        public void clearSelected()
        {
            foreach (var item in _regions)
            {
                item.Visibility = Visibility.Hidden;
                item.MouseUp -= SelectedRegion_Click;
            }
            foreach (var item in _buttons)
            {
                item.Visibility = Visibility.Hidden;
            }
            _canvasLink.Children.Clear();
            _binds.Clear();
        }

        void CloseButton_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the press handled keeps bubbling MouseDown handlers on parent elements from
            // seeing it.
            e.Handled = true;
        }

        void CloseButton_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // The button index equals the region index, so k-1 is the box index used as a _binds
            // key. If a linked box is closed, all links are cleared; if the selection or region 0
            // is closed, everything is cleared.
            int k = _buttons.IndexOf(sender as Ellipse);
            if (k >= 0)
            {
                _regions[k].Visibility = Visibility.Hidden;
                _buttons[k].Visibility = Visibility.Hidden;

                if (_binds.ContainsKey(k-1))
                {
                    CVGUI.clearBind();
                }
                else
                {
                    CVGUI.clearSelected();
                }
            }
            e.Handled = true;
        }

        void SelectedRegion_Click(object sender, MouseButtonEventArgs e)
        {
            // Outside CV_WAITING, a click on a visible region first tries to link the box under
            // the cursor. On success it marks the event handled so that parent handlers ignore it;
            // otherwise it forwards a click with zero arguments.
            if (CVPorts.Status != CV_STATUS.CV_WAITING)
            {
                if (bindEle(e.GetPosition(_canvasShow)))
                {
                    e.Handled = true;
                    return;
                }

                DeputyServer.Instance.OnClick(0, 0, 0, 0);
            }
        }

        private void _canvasShow_MouseMove(object sender, MouseEventArgs e)
        {
            // With no button held, it outlines the smallest box under the cursor, using the same
            // hit test as lockSelected. While dragging in CV_WAITING, it stretches region 0
            // between _ptStart and the cursor.
            if (CVPorts.Status == CV_STATUS.CV_WAITING || CVPorts.Status == CV_STATUS.CV_LOCK_SELECTING)
            {
                var p = e.GetPosition(_canvasShow);
                if (!_bLeftButtonDown)
                {
                    _focused.Data = (Geometry)TypeDescriptor.GetConverter(typeof(Geometry)).ConvertFrom("");

                    var x = CVGUI.logic2phy(p.X);
                    var y = CVGUI.logic2phy(p.Y);
                    int k = -1;
                    Rect rect = Rect.Empty;
                    for (int i = 0; i < _boxes.Count; i++)
                    {
                        var item = _boxes[i];
                        Rect bounds = new Rect(item.x, item.y, item.width, item.height);
                        if (bounds.Contains(x, y))
                        {
                            if (rect == Rect.Empty || (bounds.Width < rect.Width && bounds.Height < rect.Height))
                            {
                                rect = bounds;
                                k = i;
                            }
                        }
                    }
                    if (k >= 0)
                    {
                        // The physical bounds are cast to int before RectToPathString scales them,
                        // which drops any fraction.
                        _focused.Data = (Geometry)TypeDescriptor.GetConverter(typeof(Geometry)).ConvertFrom(RectToPathString((int)rect.X, (int)rect.Y, (int)rect.Width, (int)rect.Height));
                    }
                }
                else if (CVPorts.Status != CV_STATUS.CV_LOCK_SELECTING)
                {
                    _regions[0].Width = Math.Abs(p.X - _ptStart.X);
                    _regions[0].Height = Math.Abs(p.Y - _ptStart.Y);
                    Canvas.SetLeft(_regions[0], Math.Min(p.X, _ptStart.X));
                    Canvas.SetTop(_regions[0], Math.Min(p.Y, _ptStart.Y));
                    _regions[0].Visibility = Visibility.Visible;
                }
            }
        }

        private void _canvasShow_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Any mouse button sets the flag and records the drag anchor.
            _bLeftButtonDown = true;
            _ptStart = e.GetPosition(_canvasShow);
        }

        private void _canvasShow_MouseUp(object sender, MouseButtonEventArgs e)
        {
            _bLeftButtonDown = false;
            var p = e.GetPosition(_canvasShow);

            // In CV_WAITING the release point and the anchor are passed to CVGUI.onSelect as
            // physical integers, release point first.
            if (CVPorts.Status == CV_STATUS.CV_WAITING)
            {
                if (lockSelected(p, _ptStart))
                {
                    CVGUI.onSelect((int)CVGUI.logic2phy(p.X), (int)CVGUI.logic2phy(p.Y), (int)CVGUI.logic2phy(_ptStart.X), (int)CVGUI.logic2phy(_ptStart.Y));
                }
            }
            else if (CVPorts.Status == CV_STATUS.CV_LOCK_SELECTING)
            {
                // In CV_LOCK_SELECTING only the release point is used to link a box, and it is
                // reported through CVGUI.onBind.
                if (bindEle(p))
                {
                    CVGUI.onBind((int)CVGUI.logic2phy(p.X), (int)CVGUI.logic2phy(p.Y));
                }
            }
        }
    }
}
