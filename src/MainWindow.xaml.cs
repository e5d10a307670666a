/*
 * Holds the list of equations the user edits in the grid and turns it into a graph and a drawing
 * job. Each recompute runs calc on every line, logs the lines that fail and redraws the canvas
 * from the lines that computed and are marked to draw. Starting a drawing hands a copy of the list
 * to the robot whose tab is selected. A 100 ms timer then polls that robot to update the button
 * text, the selected row and the marker, and it collects both robots' logs. Closing the window
 * stops the timer before it stops both robot threads.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace nanoRoverMath
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        // Step of x in mm for computing the lines.
        public const double STEP_X = 1;
        // Canvas pixels per mm.
        private const double GRAPH_SCALE = 2;

        /// <summary>
        /// Shared by the grid, which edits it; by calc and drawGraph, which read it; and by the
        /// robot, which gets an array copy of it.
        /// </summary>
        private ObservableCollection<Line> lines = new ObservableCollection<Line>();
        /// <summary>
        /// drawGraph clears the canvas, which removes this marker, so drawGraph adds it back on
        /// each redraw.
        /// </summary>
        private Ellipse robotMarker = new Ellipse() { Width = 8, Height = 8, Fill = Brushes.Red };
        private DispatcherTimer timer = new DispatcherTimer();

        public MainWindow()
        {
            InitializeComponent();
            dataGrid.ItemsSource = lines;
            scara.parent = this;
            nanoRover.startThread();
            scara.startThread();
            timer.Interval = TimeSpan.FromMilliseconds(100);
            timer.Tick += timer_Tick;
            // DispatcherTimer ticks on the UI thread, so timer_Tick can change controls directly.
            timer.Start();
        }

        // The selected tab is the robot that draws.
        private RobotControllBase getRobot()
        {
            // Only index 1 selects scara; every other index, including -1 when no tab is selected,
            // selects nanoRover.
            if (tabControl.SelectedIndex == 1)
            {
                return scara;
            }
            return nanoRover;
        }

        /// <summary>
        /// A line that fails calc gets empty geometry and isEnable false, so drawGraph skips it. It
        /// is still passed to the robot. ToArray copies the list of references, and the Line
        /// objects themselves stay shared.
        /// </summary>
        public void updateCalcAndDraw(bool isCalc, bool isDraw)
        {
            if (isCalc)
            {
                foreach (var line in lines)
                {
                    if (!line.calc(STEP_X))
                    {
                        logBox.AppendText(string.Format(Properties.Resources.expressionError_Text, line.equation) + "\n");
                    }
                }
                drawGraph();
            }
            if (isDraw)
            {
                getRobot().drawStart(lines.ToArray(), STEP_X);
            }
        }

        // Field coordinates in mm (y up) to canvas pixels (y down).
        private Point toCanvas(Point p)
        {
            // Example: (0, 0) maps to (200, 200), (-100, 100) maps to (0, 0) and (100, -100) maps
            // to (400, 400). The whole field therefore fills a 400 px square.
            return new Point((p.X + Line.FIELD_RANGE) * GRAPH_SCALE, (Line.FIELD_RANGE - p.Y) * GRAPH_SCALE);
        }

        private void addPolyline(PointCollection points, Color color)
        {
            // A polyline needs two points, so a run with a single pen-down point between pen-up
            // points is not drawn.
            if (points.Count > 1)
            {
                graphCanvas.Children.Add(new Polyline() { Points = points, Stroke = new SolidColorBrush(color), StrokeThickness = 1.5 });
            }
        }

        private void addCircle(Point center, double r)
        {
            var circle = new Ellipse() { Width = r * 2, Height = r * 2, Stroke = Brushes.LightGray };
            // Ellipse is placed by its top-left corner, so shifting by r centres it on center.
            Canvas.SetLeft(circle, center.X - r);
            Canvas.SetTop(circle, center.Y - r);
            graphCanvas.Children.Add(circle);
        }

        private void drawGraph()
        {
            graphCanvas.Children.Clear();
            addPolyline(new PointCollection() { toCanvas(new Point(-Line.FIELD_RANGE, 0)), toCanvas(new Point(Line.FIELD_RANGE, 0)) }, Colors.Gray);
            addPolyline(new PointCollection() { toCanvas(new Point(0, -Line.FIELD_RANGE)), toCanvas(new Point(0, Line.FIELD_RANGE)) }, Colors.Gray);
            foreach (var line in lines.Where(l => l.isEnable && l.isDraw))
            {
                // One polyline for each run of pen-down points.
                var run = new PointCollection();
                // Example: down, down, up, down, down gives two polylines of two points each. The
                // pen-up point is never drawn.
                foreach (var pt in line.geometry)
                {
                    if (pt.penUp)
                    {
                        addPolyline(run, line.rgb);
                        run = new PointCollection();
                    }
                    else
                    {
                        run.Add(toCanvas(pt.p));
                    }
                }
                // Draws the last run, which no pen-up point ends.
                addPolyline(run, line.rgb);
            }
            if (getRobot() == scara)
            {
                // The arm's reach; get_origin_xy is already in screen orientation (y down), so y is
                // turned back before toCanvas.
                double l, angle;
                Point o = scara.get_origin_xy(out l, out angle);
                o = toCanvas(new Point(o.X, -o.Y));
                addCircle(o, l * GRAPH_SCALE);
                // Inner circle of the zone near the shoulder, scaled from mm like the outer one.
                addCircle(o, scara.getNearUnreachableRadius() * GRAPH_SCALE);
            }
            graphCanvas.Children.Add(robotMarker);
            moveMarker();
        }

        private void moveMarker()
        {
            // The robot position goes through toCanvas like the line points, so it is in field mm.
            Point p = toCanvas(getRobot().getRobotPos());
            Canvas.SetLeft(robotMarker, p.X - robotMarker.Width / 2);
            Canvas.SetTop(robotMarker, p.Y - robotMarker.Height / 2);
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            var robot = getRobot();
            if (robot.isDrawing())
            {
                buttonDraw.Content = Properties.Resources.exeBtnText_2;
                // The robot works from the array it was given. After rows are deleted, its index
                // can be past the grid's last row.
                if (robot.getDrawingLineIndex() < lines.Count)
                {
                    dataGrid.SelectedIndex = robot.getDrawingLineIndex();
                }
            }
            else
            {
                buttonDraw.Content = Properties.Resources.exeBtnText_1;
            }
            moveMarker();
            // Both robots' logs are read on every tick, whichever tab is selected.
            string log = nanoRover.getLog() + scara.getLog();
            if (log.Length > 0)
            {
                logBox.AppendText(log);
                logBox.ScrollToEnd();
            }
        }

        private void buttonDraw_Click(object sender, RoutedEventArgs e)
        {
            var robot = getRobot();
            if (robot.isDrawing())
            {
                robot.abortDrawingTask();
            }
            else
            {
                // Commits a row still being edited, so calc sees the text just typed.
                dataGrid.CommitEdit(DataGridEditingUnit.Row, true);
                updateCalcAndDraw(true, true);
            }
        }

        private void dataGrid_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
        {
            // The edit is committed after this event, so the lines are computed right after it.
            Dispatcher.BeginInvoke(new Action(() => updateCalcAndDraw(true, false)));
        }

        private void tabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Switching tabs changes getRobot, so the redraw adds or drops the reach circles and
            // moves the marker to the newly selected robot.
            updateCalcAndDraw(true, false);
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Stopped first, so no tick polls the robots while their threads exit.
            timer.Stop();
            nanoRover.exitThread();
            scara.exitThread();
        }
    }
}
