/*
 * Draws a pill-shaped on/off switch into a caller-supplied WPF Canvas and redraws it whenever its
 * state, enable or hover flag actually changes. Each draw clears the canvas and rebuilds two
 * shapes sized from the canvas: a rounded track and a knob that sits at the right end when on and
 * at the left end when off. Drawing is queued on the canvas's dispatcher, so a draw requested off
 * the UI thread still runs there, after the request returns. The colours encode the flags: blue
 * when on and white when off, lighter tints on hover while enabled, and half opacity when
 * disabled.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace nanoRoverMath
{
    internal class ToggleSwitch
    {
        private bool _state = false;
        public bool state
        {
            get
            {
                return _state;
            }
            set
            {
                // The equality check skips redundant redraws, for example repeated hover events
                // that carry the same value.
                if (_state != value)
                {
                    _state = value;
                    draw();
                }
            }
        }

        private bool _enable = true;
        public bool enable
        {
            get
            {
                return _enable;
            }
            set
            {
                if (_enable != value)
                {
                    _enable = value;
                    draw();
                }
            }
        }

        private bool _isHover = false;
        public bool isHover
        {
            get
            {
                return _isHover;
            }
            set
            {
                if (_isHover != value)
                {
                    _isHover = value;
                    draw();
                }
            }
        }

        /// <summary>
        /// The canvas belongs to the caller, but every draw replaces all of its children, so
        /// nothing else should be placed on it.
        /// </summary>
        private Canvas canvas { get; set; }

        public ToggleSwitch(Canvas canvas)
        {
            this.canvas = canvas;
            // トグルスイッチを描画する
            draw();
        }

        public void click()
        {
        }

        #region toggleSwitch
        /// <summary>
        /// トグルスイッチを描画する
        /// </summary>
        public void draw()
        {
            // With a null canvas every draw, including the one from the constructor, does nothing.
            if (canvas == null)
                return;

            // メインスレッドから実行
            canvas.Dispatcher.BeginInvoke(
            new Action(() =>
            {
                // キャンバスをクリア
                canvas.Children.Clear();
                // A transparent background, unlike none, still lets the whole canvas area receive
                // mouse hits.
                canvas.Background = Brushes.Transparent;

                // 外周線の太さ
                double strokeThickness = 2.0;
                // 半径
                double r = canvas.Height / 4;

                // 背景と外周線
                PathFigureCollection pfc = new PathFigureCollection();
                PathFigure pf = new PathFigure();
                pf.Segments = new PathSegmentCollection();
                // Track outline example: on a 40×100 canvas r is 10, so the figure starts at
                // (10,10), runs to (90,10), arcs clockwise down to (90,30), runs back to (10,30)
                // and arcs up to the start. The result is a stadium 20 high, centred vertically.
                pf.StartPoint = new Point(r, canvas.Height / 2.0 - r);
                LineSegment _ls1 = new LineSegment(new Point(canvas.Width - r, canvas.Height / 2.0 - r), true);
                pf.Segments.Add(_ls1);
                ArcSegment _as2 = new ArcSegment(
                    new Point(canvas.Width - r, canvas.Height / 2.0 + r),
                new Size(r, r), Math.PI, false, SweepDirection.Clockwise, true);
                pf.Segments.Add(_as2);
                LineSegment _ls3 = new LineSegment(new Point(r, canvas.Height / 2.0 + r), true);
                pf.Segments.Add(_ls3);
                ArcSegment _as4 = new ArcSegment(
                    new Point(r, canvas.Height / 2.0 - r),
                new Size(r, r), Math.PI, false, SweepDirection.Clockwise, true);
                pf.Segments.Add(_as4);
                pf.IsClosed = true;
                pfc.Add(pf);
                // ジオメトリの作成
                PathGeometry _geometry = new PathGeometry();
                _geometry.Figures = pfc;
                // Freezing makes the geometry immutable, so WPF does not have to track changes to
                // it.
                _geometry.Freeze();

                Path p = new Path();
                p.StrokeThickness = strokeThickness;
                p.Data = _geometry;

                // 縁取りと背景色
                SolidColorBrush backColor, frameColor, foreColor;
                double opacity;
                if (enable == false)
                    opacity = 0.5;
                else
                    opacity = 1.0;
                // When on, the fill and the frame share one blue, which turns lighter on hover.
                // When off, the frame stays black and only the fill switches between white and
                // lavender. Hover tints apply only while the switch is enabled.
                if (state == true)
                {
                    if (isHover == true && enable == true)
                        frameColor = backColor = Brushes.LightSkyBlue;
                    else
                        frameColor = backColor = Brushes.DodgerBlue;
                    foreColor = Brushes.White;
                }
                else
                {
                    if (isHover == true && enable == true)
                        backColor = Brushes.Lavender;
                    else
                        backColor = Brushes.White;

                    foreColor = Brushes.Black;
                    frameColor = Brushes.Black;
                }

                p.Opacity = opacity;
                p.Stroke = frameColor;
                p.Fill = backColor;
                canvas.Children.Add(p);

                // 中の大円の中心を設定する
                Point cp;
                // The knob centre is the centre of one end arc of the track: (W − r, H/2) when on
                // and (r, H/2) when off.
                if (this.state == true)
                {
                    cp = new Point(canvas.Width - r, canvas.Height / 2.0);
                }
                else
                {
                    cp = new Point(r, canvas.Height / 2.0);
                }

                // 半径から外周線の太さを引く
                double _r = r - strokeThickness;

                // With r = 10 and a stroke of 2, the knob radius is 8. In the off state on a
                // 40-high canvas that gives a 16×16 ellipse whose top-left corner is at (2, 12).
                Ellipse el = new Ellipse();
                Canvas.SetTop(el, cp.Y - _r);
                Canvas.SetLeft(el, cp.X - _r);
                el.Height = el.Width = _r * 2;
                el.StrokeThickness = strokeThickness;
                el.Fill = el.Stroke = foreColor;
                el.Opacity = opacity;
                canvas.Children.Add(el);
            }));
        }
        #endregion
    }
}
