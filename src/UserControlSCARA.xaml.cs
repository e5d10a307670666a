/*
 * A WPF control that drives a SCARA arm by keeping a Cartesian pose (x, y, z, rot, hand) and
 * per-axis joint targets (_ids, held as short values scaled by 10) in step through cSCARA_Helper's
 * pos_to_rad and rad_to_pos. Every pose or joint change queues a move through setPos into the
 * shared _setpos buffer. A background loop started by startThread opens the HID UART device while
 * comm is true, switches torque when pow changes, and sends the latest queued move each tick.
 * drawStart turns Line geometry into checked point lists and replays them as interpolated moves on
 * a worker task. Log text and base placement settings are kept alongside.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows;

namespace nanoRoverMath
{
    /// <summary>
    /// UserControlSCARA.xaml の相互作用ロジック
    /// </summary>
    public partial class UserControlSCARA : UserControl, INotifyPropertyChanged , RobotControllBase
    {
        /// <summary>
        /// Raised by NotifyPropertyChanged for WPF bindings, since the constructor makes this
        /// control its own DataContext; the constructor also subscribes PropertyChangedCallBack to
        /// it.
        /// </summary>
        new public event PropertyChangedEventHandler PropertyChanged;
        public MainWindow parent { get; set; }                     // 親window
        /// <summary>
        /// Set by exitThread and cleared by startThread; the communication loop and drawAbortCheck
        /// both poll it, so one flag stops the device session and any drawing.
        /// </summary>
        private bool threadExit { get; set; } = false;           // スレッド終了セマフォ
        /// <summary>
        /// Setting true asks the communication loop to open the device on its next pass; the loop
        /// sets it back to false when a session ends or the device cannot be opened. The setter
        /// mirrors the value onto the connect toggle, so it needs connectTgl to exist, which it
        /// does only after the constructor.
        /// </summary>
        public bool comm
        {
            get
            {
                return _comm;
            }
            set
            {
                _comm = value;
                NotifyPropertyChanged();
                connectTgl.state = value;
            }
        }
        /// <summary>
        /// Each Cartesian setter (x, y, z, rot, hand) stores the value and calls updatePosToRot, so
        /// a single assignment recomputes all joint targets and queues a move to the arm.
        /// </summary>
        public double x
        {
            get
            {
                return _x;
            }
            set
            {
                _x = value;
                updatePosToRot("x");
            }
        }
        public double y
        {
            get
            {
                return _y;
            }
            set
            {
                _y = value;
                updatePosToRot("y");
            }
        }
        public double z
        {
            get
            {
                return _z;
            }
            set
            {
                _z = value;
                updatePosToRot("z");
            }
        }
        public double rot
        {
            get
            {
                return _rot;
            }
            set
            {
                _rot = value;
                updatePosToRot("rot");
            }
        }
        public double hand
        {
            get
            {
                return _hand;
            }
            set
            {
                _hand = value;
                updatePosToRot("hand");
            }
        }
        /// <summary>
        /// Read by waitUntilEndMove to set the interpolation step length; 0 gives the slowest
        /// drawing.
        /// </summary>
        public double drawSpeed
        {
            get
            {
                return _drawSpeed;
            }
            set
            {
                _drawSpeed = value;
                NotifyPropertyChanged();
            }
        }
        /// <summary>
        /// Motor torque request; the communication loop sends a torque command only when this
        /// differs from the value it last sent, and forces it to false when a session ends. The
        /// setter also updates the motor toggle.
        /// </summary>
        public bool pow
        {
            get
            {
                return _pow;
            }
            set
            {
                _pow = value;
                NotifyPropertyChanged();
                motTgl.state = value;
            }
        }
        /// <summary>
        /// The setter scales by 10, truncates to short and clamps with checkedMinxMaxPos before
        /// recomputing the pose. For example, 150.0 becomes 1500, is clamped to 1400, and reads
        /// back as 140.
        /// </summary>
        public double id1
        {
            get
            {
                return _ids[0] / 10.0f;
            }
            set
            {
                _ids[0] = checkedMinxMaxPos((short)(value * 10), 0);
                updateRotToPos("id1");
            }
        }
        public double id2
        {
            get
            {
                return _ids[1] / 10.0f;
            }
            set
            {
                _ids[1] = checkedMinxMaxPos((short)(value * 10), 1);
                updateRotToPos("id2");
            }
        }

        /// <summary>
        /// Clamps s into ROT_MIN[i]..ROT_MAX[i]; an index outside _ids is passed through unchanged.
        /// For example, s = -1600 with i = 0 returns -1400.
        /// </summary>
        private short checkedMinxMaxPos(short s, int i)
        {
            if (i >= 0 && i < _ids.Length)
            {
                if (s < ROT_MIN[i])
                {
                    return ROT_MIN[i];
                }
                if (s > ROT_MAX[i])
                {
                    return ROT_MAX[i];
                }
            }
            return s;
        }
        /// <summary>
        /// Per-axis limits in the same times-10 scale as _ids, indexed 0..4; only axes 0 and 1 are
        /// clamped, through id1 and id2.
        /// </summary>
        private readonly short[] ROT_MIN = {-140 * 10, -140 * 10, -150 * 10, -150 * 10, -35 * 10};    //対応するアームの最小値
        private readonly short[] ROT_MAX = {140 * 10, 140 * 10, 150 * 10, 150 * 10, 35 * 10};
        /// <summary>
        /// Supplies the kinematics (pos_to_rad, rad_to_pos), the base placement settings and the
        /// device calls used by the communication loop.
        /// </summary>
        private SCARA_Helper cSCARA_Helper = new SCARA_Helper();
        /// <summary>
        /// Single-slot mailbox between the threads that queue moves and the communication loop, and
        /// also the lock object guarding it; only the newest queued move is kept.
        /// </summary>
        private MoveArm _setpos = new MoveArm();

        private double _x = 0;                           // 対応するアーム座標
        private double _y = 0;
        private double _z = 0;
        private double _rot = 0;
        /// <summary>
        /// Matches the hand value that button_gohome restores.
        /// </summary>
        private double _hand = 20;
        private bool _pow { get; set; } = false;
        /// <summary>
        /// Current joint targets, always AXIS_NUM long; setPos copies all five entries, and the
        /// communication loop watches entry 4.
        /// </summary>
        private short[] _ids { get; set; } = new short[AXIS_NUM];
        private const int AXIS_NUM = 5;                       // actuatorの数
        private const int AXIS_SIGN = -1;                        // actuator角度の符号
        private bool _comm { get; set; } = false;         // 通信状態
        private double _drawSpeed { get; set; } = 0.5;
        /// <summary>
        /// Log text not yet fetched by getLog; every read and write happens under consoleLock.
        /// </summary>
        private string consoleText = "";
        private readonly object consoleLock = new object();
    
        private const string ROBOT_DIRECTION_PARAM_PATH = "robotdirection.ini";
        public const double FINGER_OPEN = 30;
        public const double FINGER_CLOSE = 10;

        /// <summary>
        /// Distance added or subtracted by each arrow button.
        /// </summary>
        private const double ONTSHOT_MOVE_LENGTH = 10;
        /// <summary>
        /// Tick length in milliseconds for both worker loops, and also the factor that converts an
        /// ip_time into a wait. For example, ip_time 150 means 1500 ms in waitUntilEndMoveByTime.
        /// </summary>
        private const int THREAD_INTERVAL = 10;
        private const short MOVE_IP_TIME = 100;
        private const int HAND_CTRL_TIME_MAX = 500;
        private ToggleSwitch connectTgl;
        private ToggleSwitch motTgl;
        /// <summary>
        /// Interpolation time for the move to a line's first point; waitUntilEndMoveByTime waits
        /// 150 × 10 = 1500 ms for it.
        /// </summary>
        private const short PEN_UPDOWN_TIME = 150;
        private const double PEN_UP_POS = 0;
        private const double PEN_DOWN_POS = -25;
        private const double MOVESPD_MIN_LEN = 0.3;
        private const double MOVESPD_LEN_RANGE = 1;
        private bool _isDrawing;
        /// <summary>
        /// The index of the line being planned or drawn, exposed through getDrawingLineIndex.
        /// </summary>
        private int _drawingLineIndex;
        public UserControlSCARA()
        {
            InitializeComponent();
            // Settings are loaded before the first pose-to-joint conversion below, so that
            // conversion runs with the stored base placement.
            loadRobotDirection();
            this.DataContext = this;
            PropertyChanged += new PropertyChangedEventHandler(PropertyChangedCallBack);
            // Computes joint targets for the starting pose and queues a move. The empty property
            // name makes WPF refresh every binding. This runs before the toggles are created, and
            // it does not go through the comm or pow setters.
            updatePosToRot("");
            connectTgl=new ToggleSwitch(toggleSw);
            motTgl=new ToggleSwitch(toggleMotSw);
        }

        /// <summary>
        /// 通信終了の合図を出す
        /// </summary>
        public void exitThread()
        {
            // The communication loop sees this at its next check, turns torque off and closes the
            // device; any drawing in progress also aborts through drawAbortCheck.
            threadExit = true;
        }

        /// <summary>
        /// Writes the base angle, X offset and Y offset, one per line in that order, which is the
        /// order loadRobotDirection reads them back. Any I/O failure is only printed to the
        /// console.
        /// </summary>
        private void saveRobotDirection()
        {
            try
            {
                String setdir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\nanoRoverMath\\";
                if (!System.IO.Directory.Exists(setdir))
                {
                    System.IO.Directory.CreateDirectory(setdir);
                }
                var sw = new System.IO.StreamWriter(setdir + ROBOT_DIRECTION_PARAM_PATH, false);
                sw.WriteLine(cSCARA_Helper.getBASE_ANGLE());
                sw.WriteLine(cSCARA_Helper.getBASE_OFFSET_X());
                sw.WriteLine(cSCARA_Helper.getBASE_OFFSET_Y());
                sw.Close();
            }catch(System.Exception e)
            {
                System.Console.WriteLine(e.Message);
            }
        }
        private void loadRobotDirection()
        {
            // If the file is missing, or a line does not parse, the helper keeps its existing
            // value for that setting.
            String path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\nanoRoverMath\\" + ROBOT_DIRECTION_PARAM_PATH;
            double d;
            if (System.IO.File.Exists(path))
            {
                try
                {
                    var sr = new System.IO.StreamReader(path);
                    if (double.TryParse(sr.ReadLine(), out d))
                    {
                        // Snaps the stored angle down to a quarter turn. For example, 135 becomes
                        // 90; negative values and values of 360 or more become 0.
                        if (d < 90)
                        {
                            cSCARA_Helper.setBASE_ANGLE(0.0);
                        }
                        else if (d < 180)
                        {
                            cSCARA_Helper.setBASE_ANGLE(90.0);
                        }
                        else if (d < 270)
                        {
                            cSCARA_Helper.setBASE_ANGLE(180.0);
                        }
                        else if (d < 360)
                        {
                            cSCARA_Helper.setBASE_ANGLE(270.0);
                        }
                        else
                        {
                            cSCARA_Helper.setBASE_ANGLE(0.0);
                        }
                    }
                    if (double.TryParse(sr.ReadLine(), out d))
                    {
                        cSCARA_Helper.setBASE_OFFSET_X(d);
                    }
                    if (double.TryParse(sr.ReadLine(), out d))
                    {
                        cSCARA_Helper.setBASE_OFFSET_Y(d);
                    }
                    sr.Close();
                }
                catch (System.Exception e)
                {
                    System.Console.WriteLine(e.Message);
                }
            }
        }

        /// <summary>
        /// Runs after id1 or id2 changes. rad_to_pos writes the backing fields directly rather than
        /// the setters, which keeps updatePosToRot from running again and looping; each pose
        /// property is then announced and the joints are queued.
        /// </summary>
        private void updateRotToPos(String propertyName)
        {
            NotifyPropertyChanged(propertyName);
            cSCARA_Helper.rad_to_pos(out _x, out _y, out _z, out _rot, out _hand, _ids, AXIS_NUM);
            NotifyPropertyChanged("x");
            NotifyPropertyChanged("y");
            NotifyPropertyChanged("z");
            NotifyPropertyChanged("rot");
            NotifyPropertyChanged("hand");
            setPos(_ids, MOVE_IP_TIME);
        }

        /// <summary>
        /// Joints are computed into a scratch array. Axes 2 to 4 are copied straight in, but axes 0
        /// and 1 go through the id1 and id2 setters so they are clamped. Those setters call
        /// updateRotToPos, which rewrites the pose from the clamped joints, so a pose beyond the
        /// limits snaps back to the nearest reachable one. setPos is called several times during
        /// this chain; the mailbox keeps only the last call.
        /// </summary>
        private void updatePosToRot(String propertyName)
        {
            var ids = new short[AXIS_NUM];
            cSCARA_Helper.pos_to_rad(x, y, z, rot, hand, ids, AXIS_SIGN, AXIS_NUM);
            _ids[2] = ids[2];
            _ids[3] = ids[3];
            _ids[4] = ids[4];
            id1 = ids[0] / 10.0f;
            id2 = ids[1] / 10.0f;
            NotifyPropertyChanged(propertyName);
            NotifyPropertyChanged("id1");
            NotifyPropertyChanged("id2");
            setPos(_ids, MOVE_IP_TIME);
        }

        /// <summary>
        /// With no argument, CallerMemberName supplies the name of the calling property.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Home更新ボタンがクリックされた時に呼ばれる関数
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void button_gohome_Click(object sender, RoutedEventArgs e)
        {
            // Each assignment runs a full conversion and queues a move, so the device receives
            // whichever of these moves is pending when the loop next reads the mailbox.
            x = 0;
            z = 0;
            y = 0;
            rot = 0;

            hand = 20;
        }
        /// <summary>
        /// ↑ボタンがクリックされた時に呼ばれる関数
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void buttonUp_Click(object sender, RoutedEventArgs e)
        {
            // Moves by 10 through the y setter; if the result exceeds a joint limit, the clamp in
            // id1 or id2 pulls the pose back.
            y += ONTSHOT_MOVE_LENGTH;
        }
        /// <summary>
        /// ↓ボタンがクリックされた時に呼ばれる関数
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void buttonDown_Click(object sender, RoutedEventArgs e)
        {
            y -= ONTSHOT_MOVE_LENGTH;
        }
        /// <summary>
        /// →ボタンがクリックされた時に呼ばれる関数
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void buttonRight_Click(object sender, RoutedEventArgs e)
        {
            x+= ONTSHOT_MOVE_LENGTH;
        }
        /// <summary>
        /// ←ボタンがクリックされた時に呼ばれる関数
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void buttonLeft_Click(object sender, RoutedEventArgs e)
        {
            x-= ONTSHOT_MOVE_LENGTH;
        }
        // 数値が入力されたとき呼ばれる関数
        private void PropertyChangedCallBack(object sender, PropertyChangedEventArgs e)
        {

        }

        /// <summary>
        /// スカラの回転の原点座標を求める
        /// </summary>
        /// <param name="l">アーム長</param>
        /// <param name="angle">アーム角度</param>
        public Point get_origin_xy(out double l,out double angle)
        {
            var ofx = cSCARA_Helper.getBASE_OFFSET_X();
            var ofy = -cSCARA_Helper.getBASE_OFFSET_Y();//画面表示用の座標系から直交座標系への変換
            l = cSCARA_Helper.get_Armlength();
            angle = cSCARA_Helper.getBASE_ANGLE();
            var ofAngleX = Math.Cos((angle - 180) / 180.0 * Math.PI) * SCARA_Helper.BASE_LEN;
            var ofAngleY = -Math.Sin((angle - 180) / 180.0 * Math.PI) * SCARA_Helper.BASE_LEN;
            return new Point(ofx+ofAngleX, ofy+ofAngleY);
        }

        /// <summary>
        /// SCARAのアームが通れるか判定
        /// </summary>
        /// <param name="x">移動座標X</param>
        /// <param name="y">移動座標Y</param>
        /// <param name="z">移動座標Z</param>
        /// <returns></returns>
        public bool collisionCheckPoint(double x,double y,double z)
        {
            if(Math.Abs(z) > 35)
            {
                return false;
            }
            double l, angle;
            var ofx = cSCARA_Helper.getBASE_OFFSET_X();
            var ofy = cSCARA_Helper.getBASE_OFFSET_Y();
            l = cSCARA_Helper.get_Armlength();
            angle = cSCARA_Helper.getBASE_ANGLE();

            var ofAngleX = Math.Cos((180-angle) / 180.0 * Math.PI) * SCARA_Helper.BASE_LEN;
            var ofAngleY = -Math.Sin((180-angle) / 180.0 * Math.PI) * SCARA_Helper.BASE_LEN;
            Point originPos = new Point(ofx + ofAngleX, ofy + ofAngleY);

            // pathPos points from the target to the pivot, so its atan2 angle in degrees
            // (−180..180) tells which side of the pivot the target is on.
            Point pathPos = new Point(originPos.X - x, originPos.Y - y);
            double dis = Math.Sqrt(pathPos.X * pathPos.X + pathPos.Y * pathPos.Y);
            if (dis < getNearUnreachableRadius())
            {
                return false;
            }
            if (dis > l)
            {
                //到達できない座標
                return false;
            }
            double rot = Math.Atan2(pathPos.Y, pathPos.X)/Math.PI*180;
            //角度が制限範囲内かチェック
            if (angle < 90)
            {
                return (rot <= -90 && rot >= -180) || (rot >= 90 && rot <= 180);
            }else if(angle < 180)
            {
                return (rot >= -180 && rot <= 0);
            }else if(angle < 270)
            {
                return (rot >= -90 && rot <= 90);
            }
            return (rot >= 0 && rot <= 180);
        }

        public double getNearUnreachableRadius()
        {
            return SCARA_Helper.NEAR_UNREACHABLE_RANGE;
        }
        

        public void appendLogLine(String s)
        {
            appendLog(s + "\n");
        }

        /// <summary>
        /// The lock keeps the drawing and communication threads from interleaving appends with
        /// getLog's drain; the console write happens outside the lock.
        /// </summary>
        public void appendLog(String s)
        {
            lock (consoleLock)
            {
                consoleText = consoleText + s;
            }
            Console.WriteLine(s);
        }

        /// <summary>
        /// Drains the buffer: the accumulated text is returned and cleared under one lock, so each
        /// line is handed out exactly once.
        /// </summary>
        public String getLog()
        {
            String log="";
            lock(consoleLock)
            {
                log = String.Copy(consoleText);
                consoleText = "";
            }
            return log;
        }
        private Line[] lines { get; set; }                     // 描画の点データ

        /// <summary>
        /// drawingTask is async void, so the planning phase, including any alert box, runs on the
        /// caller's thread, and this method returns once motion has been handed to a worker task.
        /// </summary>
        public void drawStart(Line[] lines, double stepX)
        {
            this.lines = lines;
            drawingTask();
        }
        private bool _abortDrawingFlag { get; set; }
        /// <summary>
        /// Takes effect at the next drawAbortCheck between moves or ticks; drawingTask clears the
        /// flag when it starts.
        /// </summary>
        public void abortDrawingTask()
        {
            _abortDrawingFlag = true;
        }
        /// <summary>
        /// Drawing stops if it is aborted, if the thread exit is signalled, if the connection is
        /// down, or if the motors are off, so it makes progress only while both comm and pow are
        /// true.
        /// </summary>
        private bool drawAbortCheck()
        {
            if (_abortDrawingFlag)
            {
                return true;
            }
            else if (threadExit)
            {
                return true;
            }
            else if (!_comm)
            {
                return true;
            }
            else if(!_pow)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// 描画の待機処理
        /// </summary>
        /// <param name="X"></param>
        /// <param name="Y"></param>
        /// <param name="Z"></param>
        /// <param name="ROT"></param>
        /// <param name="HAND"></param>
        private void waitUntilEndMove(ref SCARADrawPoint nowPos,double X, double Y, double Z, double ROT, double HAND)
        {
            var id = new short[AXIS_NUM];
            double dx = X - nowPos.x;
            double dy = Y - nowPos.y;
            double dz = Z - nowPos.z;
            double drot = ROT - nowPos.rot;
            double dhand = HAND - nowPos.hand;

            double dpos = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            double clen;
            if (dpos > Math.Abs(dhand))
            {
                clen = dpos;
            }
            else
            {
                clen = Math.Abs(dhand);
            }
            if (clen < Math.Abs(drot))
            {
                clen = Math.Abs(drot);
            }
            // Step length per tick in position units: drawSpeed (slider 0..1) plus
            // MOVESPD_MIN_LEN, so 0.3 to 1.3.
            double spd = drawSpeed * MOVESPD_LEN_RANGE + MOVESPD_MIN_LEN;
            // Fraction of the segment covered per tick. For example, clen 13 with drawSpeed 0.5
            // gives spd 0.8 and d ≈ 0.0615, which is 17 ticks with par clamped to 1 on the last
            // one. If clen is 0, d is +Infinity and a single tick finishes the move.
            var d = 1 / (clen / spd);
            double par = 0;
            do
            {
                const short waitTime = 5;
                par += d;
                if (par > 1)
                {
                    par = 1;
                }
               cSCARA_Helper.pos_to_rad(
                    nowPos.x + (dx * par), 
                    nowPos.y + (dy * par), 
                    nowPos.z + (dz * par), 
                    nowPos.rot + (drot * par), 
                     nowPos.hand + (dhand * par), id, AXIS_SIGN, AXIS_NUM);
                setPos(id, waitTime);
                Thread.Sleep(waitTime* THREAD_INTERVAL);
            }
            while (!drawAbortCheck() && par < 1);
        }

        /// <summary>
        /// Sends one move and lets the servos interpolate over ipTime, then waits ipTime × 10 ms in
        /// 10 ms slices, polling for an abort; 150 gives 1500 ms and up to 150 checks.
        /// </summary>
        private void waitUntilEndMoveByTime(double X, double Y, double Z, double ROT, double HAND, short ipTime)
        {
            short[] id = new short[AXIS_NUM];
            cSCARA_Helper.pos_to_rad(X, Y, Z, ROT, HAND, id, AXIS_SIGN, AXIS_NUM);
            setPos(id, ipTime);
            for (int i = 0; i < ipTime * THREAD_INTERVAL; i += THREAD_INTERVAL)
            {
                Thread.Sleep(THREAD_INTERVAL);
                if (drawAbortCheck())
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Steps around the geometry treated as a ring. With length 5, index 4 + 1 gives 0 and
        /// index 0 − 1 gives 4. This assumes |stepDir| does not exceed the length.
        /// </summary>
        int stepIndex(int gIndex, int stepDir, int geometryLength)
        {
            gIndex += stepDir;
            if (gIndex < 0)
            {
                gIndex = geometryLength + gIndex;
            }
            else
            {
                gIndex %= geometryLength;
            }
            return gIndex;
        }

        /// <summary>
        /// Overlays onto p only the keys present with a double value (x, y, z, wrist → rot, finger
        /// → hand), so missing values carry over from the previous point or from the starting pose.
        /// A copy is appended unless it matches the last point, and the method returns whether it
        /// appended one. The copy matters because p is reused for every later point.
        /// </summary>
        private bool parseAndPushPointFromVarList(ref SCARADrawPoint p, Dictionary<string, object> dic,ref List<SCARADrawPoint> pointList)
        {
            object o;
            if (dic.TryGetValue("x",out o)
                &&o is double)
            {
                p.x = (double)o;
            }
            if (dic.TryGetValue("y", out o)
                && o is double)
            {
                p.y = (double)o;
            }
            if (dic.TryGetValue("z", out o)
                && o is double)
            {
                p.z = (double)o;
            }
            if (dic.TryGetValue("wrist", out o)
                && o is double)
            {
                p.rot = (double)o;
            }
            if (dic.TryGetValue("finger", out o)
                && o is double)
            {
                p.hand = (double)o;
            }

            if (pointList.Count <= 0 || !pointList[pointList.Count - 1].isSame(p))
            {
                pointList.Add(p.Clone());
                return true;
            }
            return false;
        }

        /// <summary>
        /// Mutable drawing point; the constructor sets all five values, so the NaN defaults apply
        /// only before construction completes.
        /// </summary>
        private class SCARADrawPoint
        {
            public double x { get; set; } = Double.NaN;
            public double y { get; set; } = Double.NaN;
            public double z { get; set; } = Double.NaN;
            public double rot { get; set; } = Double.NaN;
            public double hand { get; set; } = Double.NaN;
            public SCARADrawPoint(double x, double y, double z, double rot, double hand)
            {
                this.x = x;
                this.y = y;
                this.z = z;
                this.rot = rot;
                this.hand = hand;
            }
            /// <summary>
            /// Equal when MyMath.Sign of each of the five differences is 0.
            /// </summary>
            public bool isSame(SCARADrawPoint cmp)
            {
                return (MyMath.Sign(x - cmp.x) == 0 &&
                        MyMath.Sign(y - cmp.y) == 0 &&
                        MyMath.Sign(z - cmp.z) == 0 &&
                        MyMath.Sign(rot - cmp.rot) == 0 &&
                        MyMath.Sign(hand - cmp.hand) == 0);
            }
            public SCARADrawPoint Clone()
            {
                return new SCARADrawPoint(x, y, z, rot, hand);
            }
        }

        /// <summary>
        /// Maps each drawable line index to its planned points; filled by the planning phase and
        /// enumerated by the motion worker.
        /// </summary>
        Dictionary<int, SCARADrawPoint[]> linePointLists { get; set; }

        /// <summary>
        /// スレッドの設定処理->スレッド起動
        /// </summary>
        private async void drawingTask()
        {
            linePointLists = new Dictionary<int, SCARADrawPoint[]>();
            _isDrawing = true;
            _abortDrawingFlag = false;
            _drawingLineIndex = 0;

            // Snapshot of the pose at start. Each line's currentNode is rebuilt from it, so values
            // missing from a line's first point come from this pose and not from the end of the
            // previous line.
            double currentx = x;
            double currenty = y;
            double currentz = z;
            double currentrot = rot;
            double currenthand = hand;

            for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
            {
                if (!lines[lineIndex].isDraw || !lines[lineIndex].isEnable)
                {
                    if (drawAbortCheck())
                    {
                        break;
                    }
                    continue;
                }
                SCARADrawPoint currentNode = new SCARADrawPoint(currentx, currenty, currentz, currentrot, currenthand);
                var pointList = new List<SCARADrawPoint>();
                _drawingLineIndex = lineIndex;
                Line.PutPoint[] geometry = lines[lineIndex].geometry;
                int stepDir = 1;
                int robotStartIndex = lines[lineIndex].robotStartIndex;
                // For CCW, the walk reverses and starts one step back, so it covers the same ring
                // in reverse and ends at the start index. For example, with length 6 and start 2,
                // CW visits 2,3,4,5,0,1 and CCW visits 1,0,5,4,3,2.
                if (lines[lineIndex].drawDirection == DrawDirectionEnum.CCW)
                {
                    stepDir *= -1;
                    robotStartIndex +=stepDir;
                    if (robotStartIndex < 0)
                    {
                        robotStartIndex = geometry.Length - 1;
                    }
                }
                for (int i = 0,gIndex = robotStartIndex; i < geometry.Length; i++)
                {
                    if (!geometry[gIndex].penUp)
                    {
                        var dic = geometry[gIndex].variables;
                        parseAndPushPointFromVarList(ref currentNode, dic, ref pointList);
                    }
                    gIndex = stepIndex(gIndex, stepDir, geometry.Length);
                }
                // Fallback for lines whose geometry gave no pen-down point: the scarpoint entries
                // are used, reversed for CCW.
                if (pointList.Count == 0 && lines[lineIndex].scarpoint.Count()>0)
                {
                    foreach (var scarPoint in lines[lineIndex].scarpoint)
                    {
                        parseAndPushPointFromVarList(ref currentNode, scarPoint.variables, ref pointList);
                    }
                    if(lines[lineIndex].drawDirection == DrawDirectionEnum.CCW)
                    {
                        pointList.Reverse();
                    }
                }
                if (pointList.Count > 0)
                {
                    foreach (var item in pointList)
                    {
                        // On the first point that fails, the alert blocks this thread and the
                        // abort flag is set. The line's list is still stored, but the check below
                        // ends planning and the worker skips it.
                        if (!(collisionCheckPoint(item.x, item.y, item.z)))
                        {
                            MessageBox.Show(string.Format(nanoRoverMath.Properties.Resources.scaraDrawAlert_Text, lines[lineIndex].equation), "nanoRoverMath", MessageBoxButton.OK, MessageBoxImage.Information);
                            _abortDrawingFlag = true;
                            break;
                        }
                    }
                    linePointLists.Add(lineIndex, pointList.ToArray());
                }
                if (drawAbortCheck())
                {
                    break;
                }
            }
            // For each planned line, the worker first makes a timed move to its first point, then
            // interpolates through every point with a 10 ms pause between them. Each line's end
            // pose becomes the start of the next move.
            await Task.Run(() =>
            {
                double x = currentx;
                double y = currenty;
                double z = currentz;
                double rot = currentrot;
                double hand = currenthand;
                SCARADrawPoint preScarDrawPoint = new SCARADrawPoint(x, y, z, rot, hand);
                foreach (var item in linePointLists)
                {
                    if (drawAbortCheck())
                    {
                        break;
                    }
                    _drawingLineIndex = item.Key;
                    preScarDrawPoint = new SCARADrawPoint(x,y,z,rot,hand);
                    waitUntilEndMoveByTime(item.Value[0].x, item.Value[0].y, item.Value[0].z, item.Value[0].rot, item.Value[0].hand, PEN_UPDOWN_TIME);
                    preScarDrawPoint = item.Value[0].Clone();
                    foreach (var point in item.Value)
                    {
                        if (drawAbortCheck())
                        {
                            break;
                        }
                        waitUntilEndMove(ref preScarDrawPoint, point.x, point.y, point.z, point.rot, point.hand);
                        // Set even when the move was cut short, so after an abort the recorded
                        // pose is the target of the interrupted segment.
                        preScarDrawPoint = point.Clone();
                        Thread.Sleep(THREAD_INTERVAL);
                    }
                    x = preScarDrawPoint.x;
                    y = preScarDrawPoint.y;
                    z = preScarDrawPoint.z;
                    rot = preScarDrawPoint.rot;
                    hand = preScarDrawPoint.hand;
                }
                // Writing back through the property setters updates the bindings, recomputes the
                // joints and queues a move to the recorded pose; with no lines drawn, this is the
                // starting pose. The locals above shadow these properties, so this. is required.
                this.x = x;
                this.y = y;
                this.z = z;
                this.rot = rot;
                this.hand = hand;
                this.lines = null;
                _isDrawing = false;
            });
        }

        public bool isDrawing()
        {
            return _isDrawing;
        }

        /// <summary>
        /// Converts the base angle to a quadrant index 0..3 for the dialog; for example, 270 gives
        /// 3, and a negative remainder gives 0. On OK the offsets are stored, the index is turned
        /// back into 0, 90, 180 or 270, the parent redraws and the settings are saved. The current
        /// joint targets are not recomputed here.
        /// </summary>
        private void buttonSettingCoordinate_Click(object sender, RoutedEventArgs e)
        {
            var r = 0;
            var rad = cSCARA_Helper.getBASE_ANGLE() % 360;
            if (rad < 90)
            {
                r = 0;
            }
            else if (rad < 180)
            {
                r = 1;
            }
            else if (rad < 270)
            {
                r = 2;
            }
            else if (rad < 360)
            {
                r = 3;
            }
            var w = new SCARASetting(cSCARA_Helper.getBASE_OFFSET_X(), cSCARA_Helper.getBASE_OFFSET_Y(), r);
            if (w.ShowDialog() == true)
            {
                cSCARA_Helper.setBASE_OFFSET_X(w.x);
                cSCARA_Helper.setBASE_OFFSET_Y(w.y);
                switch (w.rad)
                {
                    case 1:
                        cSCARA_Helper.setBASE_ANGLE(90);
                        break;
                    case 2:
                        cSCARA_Helper.setBASE_ANGLE(180);
                        break;
                    case 3:
                        cSCARA_Helper.setBASE_ANGLE(270);
                        break;
                    default:
                        cSCARA_Helper.setBASE_ANGLE(0);
                        break;
                }
                if (parent != null)
                {
                    parent.updateCalcAndDraw(true, false);
                }
                saveRobotDirection();
            }
        }

        private void buttonFOpen_Click(object sender, RoutedEventArgs e)
        {
            hand = FINGER_OPEN;
        }

        /// <summary>
        /// モーターの電源を切り替える
        /// </summary>
        private void toggleMotSw_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                pow = !pow;
                motTgl.isHover = false;
            }
        }

        private void toggleMotSw_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if(e.ChangedButton == MouseButton.Left)
            {
                motTgl.isHover = true;
            }
        }

        private void toggleMotSw_MouseEnter(object sender, MouseEventArgs e)
        {
            motTgl.isHover = true;
        }
        private void toggleMotSw_MouseLeave(object sender, MouseEventArgs e)
        {
            motTgl.isHover = false;
        }

        /// <summary>
        /// 通信の接続状態を切り替える
        /// </summary>
        private void toggleSw_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                connectTgl.isHover = true;
            }
        }

        private void toggleSw_MouseEnter(object sender, MouseEventArgs e)
        {
            connectTgl.isHover = true;
        }
        private void toggleSw_MouseLeave(object sender, MouseEventArgs e)
        {
            connectTgl.isHover = false;
        }

        /// <summary>
        /// Flipping comm to true makes the communication loop try to connect on its next pass;
        /// flipping it to false ends the session at the loop's next check.
        /// </summary>
        private void toggleSw_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                comm = !comm;
                connectTgl.isHover = false;
            }
        }

        private void buttonFClose_Click(object sender, RoutedEventArgs e)
        {
            hand = FINGER_CLOSE;
        }

        public int getDrawingLineIndex()
        {
            return _drawingLineIndex;
        }

        public Point getRobotPos()
        {
            return new Point(x, y);
        }


        /// <summary>
        /// Mailbox contents: the joint targets, their interpolation time, and whether the
        /// communication loop has yet to send them.
        /// </summary>
        private class MoveArm
        {
            public short[] id = new short[AXIS_NUM];
            public short ip_time;
            public bool isUpdate = false;
        }

        /// <summary>
        /// Copies the first AXIS_NUM entries of posArray, which must hold at least that many, under
        /// the lock. Any unsent move is overwritten, so only the newest target reaches the device.
        /// </summary>
        private void setPos(short[] posArray,short ip_time)
        {
            lock(_setpos)
            {
                Array.Copy(posArray,_setpos.id,_setpos.id.Length);
                _setpos.ip_time = ip_time;
                _setpos.isUpdate = true;
            }
        }
        /// <summary>
        /// The outer loop polls every 16 ms until exitThread. While comm is true, it counts the
        /// devices matching VID and PID, opens index 0, and runs a 10 ms session loop until comm
        /// drops, an error occurs or exit is signalled. comm is then cleared whether or not a
        /// session ran.
        /// </summary>
        public async void startThread()
        {
            threadExit = false;
            await Task.Run(() =>
                {
                    short prePostureTorque = Int16.MinValue;
                    while (!threadExit)
                    {
                        if (_comm)
                        {
                            // Unmanaged int buffer that the native count call writes into; it is
                            // freed right after the value is read.
                            IntPtr numDevices = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(int)));
                            IntPtr uartHandle = IntPtr.Zero;
                            SCARA_Helper._HidUart_GetNumDevices(numDevices, SCARA_Helper.VID, SCARA_Helper.PID);
                            int num = cSCARA_Helper.GetIntFromPtr(numDevices);
                            Marshal.FreeCoTaskMem(numDevices);
                            appendLogLine("通信を開始します...");
                            if ((uint)num > 0u)
                            {
                                if (SCARA_Helper._HidUart_Open(out uartHandle, 0u, SCARA_Helper.VID, SCARA_Helper.PID) == SCARA_Helper.HID_UART_SUCCESS)
                                {
                                    SCARA_Helper.SetTXOpenDrain(uartHandle);
                                    appendLogLine("ロボットに接続しました。");
                                    bool? prePow = null;
                                    bool isError = false;
                                    var preTorqueTime = 0;
                                    while (!threadExit && _comm)
                                    {
                                        // Sends torque only on the first tick or when pow changes;
                                        // a failure ends the session as an error.
                                        if (prePow == null || prePow != _pow)
                                        {
                                            if (cSCARA_Helper.RSTorqueOnOff(uartHandle, _pow,1,AXIS_NUM) == false)
                                            {
                                                isError = true;
                                                break;
                                            }
                                        }
                                        prePow = _pow;
                                        // Resetting this makes the first move after torque is
                                        // re-enabled count as a change of axis 4.
                                        if(_pow == false)
                                        {
                                            prePostureTorque = Int16.MinValue;
                                        }
                                        lock (_setpos)
                                        {
                                            if (_setpos.isUpdate)
                                            {
                                                // When axis 4's target changes, the timer is set to
                                                // ip_time × 10 + 1000 ms. For example, ip_time 100
                                                // gives 2000 ms, which lasts 200 ticks.
                                                if(prePostureTorque != _setpos.id[4])
                                                {
                                                    preTorqueTime = _setpos.ip_time * UserControlSCARA.THREAD_INTERVAL + 1000;
                                                    prePostureTorque = _setpos.id[4];
                                                }
                                                isError = cSCARA_Helper.RSMove(uartHandle, _setpos.id,_setpos.ip_time,1,AXIS_NUM) == false;
                                                _setpos.isUpdate = false;
                                            }
                                        }
                                       
                                        if(isError)
                                        {
                                            break;
                                        }
                                        // Every tick writes one byte with RSWriteMem: 100 while
                                        // the timer runs, 0 afterwards. The timer drops by 10 per
                                        // tick.
                                        byte k_p=0;
                                        if(preTorqueTime > 0)
                                        {
                                            k_p = 100;
                                        }
                                        isError = cSCARA_Helper.RSWriteMem(uartHandle, 35, 1, 5, new byte[] {k_p },1) == false;
                                        if (preTorqueTime > 0)
                                        {
                                            preTorqueTime -= UserControlSCARA.THREAD_INTERVAL;
                                        }
                                        
                                        Thread.Sleep(THREAD_INTERVAL);
                                    }
                                    
                                    // Torque is turned off only after a normal exit; after an
                                    // error, the session just logs and closes.
                                    if(!isError)
                                    {
                                        cSCARA_Helper.RSTorqueOnOff(uartHandle,false, 1, AXIS_NUM);
                                    }
                                    else
                                    {
                                        appendLogLine("通信エラーが発生しました。");
                                    }
                                    // Clearing pow here, together with comm below, leaves both
                                    // toggles off after any session end.
                                    pow = false;
                                    SCARA_Helper._HidUart_Close(uartHandle);
                                    appendLogLine("通信を終了しました。");
                                }
                                else
                                {
                                    appendLogLine("通信を開始できませんでした。");
                                }
                            }
                            comm = false;
                        }
                        Thread.Sleep(16);
                    }
                    Console.WriteLine("\nスレッド終了");
                });
        }
    }
}
