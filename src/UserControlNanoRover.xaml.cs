/*
 * Drives a two-wheeled pen robot over a serial port and keeps its estimated pose for WPF binding.
 * The loop in startThread opens the first USB serial port found and reads two calibration values.
 * It then polls a 256-byte register mirror and turns encoder counts into x, y and dir. Buttons and
 * public setters post requests into the shared MoveRobot object under lock(moveRobot), and the
 * loop carries them out through a CanRun, RunRequest, Running, CompleteRun state machine.
 * drawStart plans paths from Line geometry on another task and queues text commands from a
 * simulated pose. It sends them only after cmdSendStatusFlag has made the loop stand aside.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Threading;
using System.ComponentModel;

using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Globalization;


namespace nanoRoverMath
{
    /// <summary>
    /// UserControlNanoRover.xaml の相互作用ロジック
    /// </summary>
    public partial class UserControlNanoRover : UserControl, INotifyPropertyChanged, RobotControllBase
    {

        /// <summary>
        /// Fallbacks loaded into WHEEL_WIDTH and WHEEL_ARC_LENGTH at every connect, before the
        /// robot is asked for its own values. A reply that is missing or fails to parse leaves
        /// these in force, not the field initializers or an earlier calibration.
        /// </summary>
        public const double DEFAULT_WHEEL_WIDTH = 60;//mm
        public const double DEFAULT_WHEEL_ARC_LENGTH = 128.8;//mm
        /// <summary>
        /// Encoder counts per wheel revolution. With the default arc length of 128.8 mm,
        /// ENC_MILLI_RATE is 2376.048 / 128.8, about 18.45 counts per millimetre, so a 10 mm
        /// straight move becomes about 184 counts per wheel.
        /// </summary>
        public const double ENC_ROUND_COUNT = 2376.048; //2376.048
        /// <summary>
        /// Text the connect handshake searches for in the accumulated replies to "T". It must
        /// appear exactly as written, or the handshake runs until it times out.
        /// </summary>
        public const string FIRM_TCMD_MES = "This is Nanorover. Made by Lorvoto Co., Ltd.";
        /// <summary>
        /// Names of the two calibration parameters on the robot. The connect and calibration code
        /// spell the same names literally in their "G" and "S" commands, so a change here must be
        /// made there too.
        /// </summary>
        public const string WHEEL_DEPTH_HALF_NAME = "roverD";
        public const string ARC_LENGTH_NAME = "tireCircumference";
        /// <summary>
        /// Scale between the robot's roverD value and WHEEL_WIDTH. The read value is multiplied by
        /// it and the written value is divided by it, so a reply of 0.0303 gives a width of 60.6 mm
        /// and converts back again.
        /// </summary>
        public const double WHEELDEPTH_ROVERD_RATE = 2000;
        /// <summary>
        /// The tire circumference is exchanged unscaled; this factor keeps the read and write paths
        /// symmetric with the width.
        /// </summary>
        public const double ARCLENGTH_TIRECIRCUM_RATE = 1;

        /// <summary>
        /// Set on connect and by the reset button. On its next active pass the polling loop sends
        /// the respawn sequence, zeroes x, y and dir, and clears the flag.
        /// </summary>
        private bool resetFlag=false;


        /// <summary>
        /// Counts per millimetre, read from the WHEEL_ARC_LENGTH field on every access, so a new
        /// calibration takes effect on the next conversion without any other update.
        /// </summary>
        public double ENC_MILLI_RATE
        {
            get { return ENC_ROUND_COUNT/WHEEL_ARC_LENGTH; }
        }

        /// <summary>
        /// Millimetres per count, the inverse of ENC_MILLI_RATE. It turns half the difference of
        /// the two wheel counts into straight distance.
        /// </summary>
        public double MILLI_ENC_RATE
        {
            get { return WHEEL_ARC_LENGTH / ENC_ROUND_COUNT; }
        }

        /// <summary>
        /// Distance each wheel rolls during one full spin in place: the circumference of a circle
        /// whose diameter is the wheel spacing. A spacing of 60.6 mm gives about 190.4 mm.
        /// </summary>
        public double WHEEL_AROUND_LENGTH
        {
            get { return WHEEL_WIDTH * Math.PI;}
        }

        /// <summary>
        /// The same full-spin distance in counts. encToXYTH_Diff divides the sum of both wheel
        /// deltas by it and multiplies by pi. A full spin moves each wheel this many counts with
        /// the same sign, so the sum is twice this value and the result is 2 pi.
        /// </summary>
        public double HALFAROUND_ENC_COUNT
        {
            get { return (WHEEL_WIDTH * Math.PI) * ENC_MILLI_RATE; }
        }

        /// <summary>
        /// Same value as WHEEL_AROUND_LENGTH, computed the same way.
        /// </summary>
        public double TURN_AROUND_ARC
        {
            get { return (WHEEL_WIDTH * Math.PI); }
        }

        /// <summary>
        /// Degrees to radians: 180 becomes pi and 90 becomes pi/2.
        /// </summary>
        public static double RtoRad(double r)
        {
            return r * (Math.PI / 180);
        }
        //シリアルポート
        SerialPort serialPort;
        //通信スレッドスリープ
        const int THREAD_INTERVAL = 33;
        //1回の操作での最低単位移動量
        const double ONTSHOT_MOVE_LENGTH = 20;
        /// <summary>
        /// Arrow buttons move 20 mm or turn 20 degrees per click. The turn is given in degrees
        /// because setMove converts its angle argument from degrees.
        /// </summary>
        const double ONTSHOT_TURN_DIR = 20;

        //デバックログ
        string consoleText="";
        /// <summary>
        /// Guards consoleText, which appendLog extends from the background loops while getLog
        /// drains it from another thread.
        /// </summary>
        private readonly object consoleLock = new object();
        /// <summary>
        /// Adds a newline and passes the text to appendLog, so both the buffered log and the
        /// console get the whole line.
        /// </summary>
        public void appendLogLine(string s)
        {
            appendLog(s + "\n");
        }
        /// <summary>
        /// Appends under the lock, then echoes the same text to the console after the lock is
        /// released.
        /// </summary>
        public void appendLog(string s)
        {
            lock (consoleLock)
            {
                consoleText += s;
            }
            Console.WriteLine(s);
        }

        /// <summary>
        /// Returns everything logged since the previous call and empties the buffer in the same
        /// locked step, so each logged line is handed out once. An empty string means nothing new
        /// was logged.
        /// </summary>
        public string getLog()
        {
            string str = "";
            lock (consoleLock)
            {
                str = String.Copy(consoleText);
                consoleText = "";
            }
            return str;
        }
        /// <summary>
        /// ロボットのデータバインディング用
        /// </summary>
        private double _x;
        /// <summary>
        /// Estimated pose: x and y in millimetres, dir in degrees. The polling loop writes it from
        /// encoder deltas and zeroes it when resetFlag is handled.
        /// </summary>
        private double _y;
        private double _dir;

        /// <summary>
        /// Manual-move inputs bound to the screen: tgLen in millimetres and tgDir in degrees, both
        /// passed unchanged to setMove by button2_Click.
        /// </summary>
        private double _tgDir;
        private double _tgLen;

        /// <summary>
        /// Range enforced by the spd setter.
        /// </summary>
        public const int MAX_SPEED=32;
        public const int MIN_SPEED = 16;

        public const int MAX_ACCEL = 4096;
        public const int MIN_ACCEL = 1;

        /// <summary>
        /// Each pose setter raises PropertyChanged on the thread that assigns it. In this class
        /// that is the polling task for x, y and dir.
        /// </summary>
        public double x
        {
            get { return _x; }
            set
            {
                _x = value;
                NotifyPropertyChanged("x");
            }
        }
        public double y
        {
            get { return _y; }
            set
            {
                _y = value;
                NotifyPropertyChanged("y");
            }
        }
        public double dir
        {
            get { return _dir; }
            set
            {
                _dir = value;
                NotifyPropertyChanged("dir");
            }
        }

        public double tgDir
        {
            get { return _tgDir; }
            set
            {
                _tgDir = value;
                NotifyPropertyChanged("tgDir");
            }
        }
        public double tgLen
        {
            get { return _tgLen; }
            set
            {
                _tgLen = value;
                NotifyPropertyChanged("tgLen");
            }
        }
        /// <summary>
        /// Clamps into MIN_SPEED..MAX_SPEED before storing: 40 stores 32, 5 stores 16, 20 stores
        /// 20. Change notification is raised in every case, so bound controls re-read the clamped
        /// value.
        /// </summary>
        public int spd
        {
            get { return _spd; }
            set
            {
                if (value > MAX_SPEED)
                {
                    _spd = MAX_SPEED;
                }
                else if (value < MIN_SPEED)
                {
                    _spd = MIN_SPEED;
                }
                else
                {
                    _spd = value;
                }
                NotifyPropertyChanged("spd");
            }
        }
        /// <summary>
        /// Stored as given. driveRobot casts it to short, and setInitCommand sends only its two low
        /// bytes in hex.
        /// </summary>
        public int accel
        {
            get { return _accel; }
            set
            {
                _accel = value;
                NotifyPropertyChanged("accel");
            }
        }
        /// <summary>
        /// Overwritten each time a session starts, either with the first USB serial port found or
        /// with an empty string when none is found. The initial value only shows until then.
        /// </summary>
        public string selComPort
        {
            get { return _selComPort; }
            set
            {
                _selComPort = value;
                NotifyPropertyChanged("selComPort");
            }
        }

        /// <summary>
        /// Set by exitThread and cleared by startThread. It ends both polling loops, makes
        /// drawAbortCheck report true, and stops the session from closing the port on its way out.
        /// </summary>
        private bool threadExit
        {
            get;
            set;
        }
        public List<string> portList
        {
            get { return _portList; }
            set
            {
                _portList = value;
                NotifyPropertyChanged("portList");
            }
        }

        private bool _comm;
        /// <summary>
        /// Connection switch. Setting true lets the idle outer loop open a session; setting false
        /// ends the inner loop after its current pass. The loop writes false itself when a session
        /// ends or no port is found. The setter also moves the toggle switch, so connectSw must
        /// already exist when this is assigned.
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
                NotifyPropertyChanged("comm");
                //切り替えスイッチのステータスを同時に変更
                connectSw.state = value;
            }
        }

        private bool _enableRun;
        /// <summary>
        /// True only while the loop sees the request state as CanRun. setMove and setMoveEncDirect
        /// clear it when they accept a request, and the outer loop clears it while disconnected.
        /// </summary>
        public bool enableRun
        {
            get { return _enableRun; }
            set
            {
                _enableRun = value;
                NotifyPropertyChanged("enableRun");
            }
        }

        /// <summary>
        /// Plain auto-property; assigning it raises no PropertyChanged.
        /// </summary>
        public Visibility enableCarib
        {
            get;
            set;
        }=Visibility.Collapsed;
        /// <summary>
        /// Start-up values: slowest speed and largest acceleration. The port name is replaced as
        /// soon as a session starts.
        /// </summary>
        private int _spd=MIN_SPEED;
        private int _accel = MAX_ACCEL;
        private string _selComPort = "COM24";

        /// <summary>
        /// Current calibration, used by every millimetre/count conversion. Each connect resets it
        /// to the defaults and then replaces it with the robot's values; the calibration dialog
        /// replaces it when closed with OK.
        /// </summary>
        public double WHEEL_WIDTH = 60.6;
        public double WHEEL_ARC_LENGTH = 129.67584;


        public List<string> _portList = new List<string>();

        /// <summary>
        /// Reset to the origin when a drawing starts.
        /// </summary>
        private Point _robotPos = new Point(0, 0);

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Wrapper for the toggle control. It is created after InitializeComponent because toggleSw
        /// only exists once the XAML is loaded.
        /// </summary>
        ToggleSwitch connectSw;
        /// <summary>
        /// Shared request state and lock object, where the screen, the polling task and the drawing
        /// task meet. The Monitor.Wait calls in the loop and in driveRobot release this lock while
        /// they wait.
        /// </summary>
        MoveRobot moveRobot = new MoveRobot();

        public UserControlNanoRover()
        {
            InitializeComponent();

            // Binds the XAML to this control's own properties, which is why the pose, speed and
            // port properties raise PropertyChanged.
            this.DataContext = this;
            this.PropertyChanged += PropertyChangedCallBack;

            connectSw=new ToggleSwitch(toggleSw);
        }

        /// <summary>
        /// Only raises resetFlag. The polling loop re-zeroes the robot and the pose on its next
        /// active pass while connected.
        /// </summary>
        private void button2_Copy_Click(object sender, RoutedEventArgs e)
        {
            resetFlag = true;
        }

        /// <summary>
        /// Signals both loops to stop. It neither waits for them nor closes the port.
        /// </summary>
        public void exitThread()
        {
            threadExit = true;
        }

        /// <summary>
        /// Writes one line. When isRecv is set, it polls ReadExisting every THREAD_INTERVAL (33 ms)
        /// until a newline arrives or the timeout in milliseconds runs out; a timeout of 1000
        /// allows at most 31 polls. Returns true when a reply line came in or no reply was wanted.
        /// Returns false when the port is closed, on timeout, or on any exception, whose message is
        /// printed. recv stays null when no reply was wanted and may hold partial text after a
        /// timeout.
        /// </summary>
        private bool serialCommnicate(ref SerialPort serialPort,string send,bool isRecv,out string recv,int timeout)
        {
            recv = null;
            if (serialPort.IsOpen)
            {
                //送受信関連
                try
                {
                    bool isResponse = false;

                    //writeする
                    serialPort.WriteLine(send);//送信書き込み

                    if (isRecv)
                    {
                        //タイムアウトまで受信bufを待つ
                        recv = "";
                        // i counts elapsed milliseconds in steps of the sleep interval, so the
                        // wait ends even if the robot sends nothing.
                        for (int i = 0; i < timeout; i += THREAD_INTERVAL)
                        {
                            recv += serialPort.ReadExisting();//読み込み

                            //応答が確認できたらbreak
                            if (recv.IndexOf("\n") >= 0)
                            {
                                isResponse = true;
                                break;
                            }
                            Thread.Sleep(THREAD_INTERVAL);
                        }

                        //応答があるようならreplace
                        if (!String.IsNullOrEmpty(recv))
                        {
                            // CRLF is folded to LF, so callers only need to strip "\n".
                            recv = recv.Replace("\r\n", "\n");//改行コードの置換
                        }
                    }
                    else
                    {
                        isResponse = true;
                    }


                    //タイムアウトはfalseを返す。処理を継続してよいかは呼び出し側で返り値を見てくだされ
                    return isResponse;
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        //コマンド用
        private bool writeExeMemMap(NanoRoverMemMap memmap, ref SerialPort serialPort)
        {
            // Sends every byte whose dirty flag is set. Each run of consecutive dirty addresses
            // goes out as one "w AA DD..." line with two hex digits per byte; setting acceleration
            // and speed, for example, dirties 166 to 169 and gives a single "w A6 " line with four
            // bytes. Flags are cleared as bytes are queued, before the send, so a failed send does
            // not leave them pending. No reply is read, so false only comes from a write failure
            // or a closed port. With nothing dirty it returns true without sending.
            for (int i = 0; i < NanoRoverMemMap.MEMMAP_SIZE; i++)
            {
                //タイムアウトなど何かしらの例外でデータ送信ができなかったら
                //今実行中のロボットの動きを止めるために以下の処理を飛ばすように処理

                if (memmap.getMemmapFlag(i))
                {
                    //送信メモリのアドレスを合わせる
                    string send = "w " + i.ToString("X2") + " ";
                    for (int j = i; j < NanoRoverMemMap.MEMMAP_SIZE; j++)
                    {
                        if (memmap.getMemmapFlag(j))
                        {
                            send += memmap.getValueUB(j).ToString("X2");
                            memmap.setMemmapFlag(j, false);
                            // The inner loop advances i past each byte it takes. The outer
                            // increment then steps over the clean byte that ended the run.
                            i++;
                        }
                        else
                        {
                            break;
                        }
                    }
                    //送信
                    string s;
                    if (!serialCommnicate(ref serialPort, send, false, out s, 1000))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Reads length bytes from addr with "r AA LL" and a one-second wait. The reply is accepted
        /// only if, with line breaks removed, it is hex with exactly two characters per byte;
        /// reading the encoder block sends "r 60 0C" and needs 24 hex digits, which fill addresses
        /// 96 to 107. Values go in through setReadValue, which leaves dirty flags alone, so data
        /// read here is not sent back by writeExeMemMap. An echo or any extra text in the reply
        /// fails the length check and returns false.
        /// </summary>
        private bool readMemMap(NanoRoverMemMap memmap, ref SerialPort serialPort, int addr, int length)
        {
            //シリアル通信をして、取得したデータをマップに入力
            //mapに固めて送信
            string send = "r " + addr.ToString("X2") + " " + length.ToString("X2");
            string recv = "";
            //送信メモリのアドレスを合わせる
            if (memmap == null)
            {
                return false;
            }
            //送信
            if (!serialCommnicate(ref serialPort, send, true, out recv, 1000))
            {
                return false;
            }

            //送信された情報がnullか空白なら失敗
            if (String.IsNullOrEmpty(recv))
            {
                return false;
            }

            //送信した情報をパースして、メモリに格納
            recv = recv.Replace("\n", "").Replace("\r", "");
            if (Regex.IsMatch(recv, @"^[0-9|A-F|a-f]+$") && recv.Length == length * 2)
            {
                //1バイトごとに書き込み
                int strLength = recv.Length;
                // Consumes the reply two characters at a time. i / 2 is the byte offset, so the
                // pair at i = 4 lands at addr + 2.
                for (int i = 0; i < strLength; i += 2)
                {
                    string str2 = recv.Substring(0, 2);
                    recv = recv.Substring(2);
                    byte val;
                    if (byte.TryParse(str2, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out val))
                    {
                        memmap.setReadValue(addr + i / 2, val);
                    }
                }
            }
            else
            {
                //データ質が正しくないのでエラー通知
                return false;
            }
            //受信を完了する。
            return true;
        }

        /// <summary>
        /// Starts one motion and blocks until the robot reports it finished. Four separate batches
        /// go out in order: the mode byte 0x08, then acceleration and speed, then the left and
        /// right target counts, then the start bit. The start bit therefore reaches the robot only
        /// after the targets. The method then re-reads the trigger register about every 100 ms
        /// until bit 0 clears. spd and accel are truncated to short, and any serial failure returns
        /// false at once.
        /// </summary>
        private bool driveRobot(NanoRoverMemMap memmap, ref SerialPort serialPort, int encL, int encR, double spd, double accel)
        {
            //モータードライバコマンド実行
            //コマンド→240：モータドライバ方式を行列駆動式に設定
            //メモリマップ置換コマンド
            memmap.setValueSB(NanoRoverMemMap.MU8_A_EN, 0x08);
            if (!writeExeMemMap(memmap, ref serialPort))
            {
                return false;
            }

            //加速度の設定
            memmap.setValueSW(NanoRoverMemMap.MS16_P_ACC, (short)accel);
            //速度の設定
            memmap.setValueSW(NanoRoverMemMap.MS16_P_SPD, (short)spd);

            if (!writeExeMemMap(memmap, ref serialPort))
            {
                return false;
            }

            memmap.setValueSL(NanoRoverMemMap.MS32_P_PXIN, encL);
            memmap.setValueSL(NanoRoverMemMap.MS32_P_PYIN, encR);

            if (!writeExeMemMap(memmap, ref serialPort))
            {
                return false;
            }

            //動作実行フラグ244を立てる
            memmap.setValueUB(NanoRoverMemMap.MU8_TRIG2, 1);

            if (!writeExeMemMap(memmap, ref serialPort))
            {
                return false;
            }

            //動作実行フラグ244が下がるまで待つ
            // driveRobot runs under lock(moveRobot); the wait lets go of it, so the screen can
            // still ask for a stop.
            do
            {
                // Monitor.Wait throws SynchronizationLockException if the calling thread does not
                // hold the moveRobot lock.
                Monitor.Wait(moveRobot, 100);
                //動作実行フラグ244が下がるまで読み待ちする
                if (!readMemMap(memmap, ref serialPort, NanoRoverMemMap.MU8_TRIG2, 1))
                {
                    return false;
                }
            }
            while ((memmap.getValueUB(NanoRoverMemMap.MU8_TRIG2)&0x01) != 0);

            return true;
        }

        /// <summary>
        /// True while a pen change set by setPenStatus has not yet been written by the polling
        /// loop. Read under the lock.
        /// </summary>
        public bool getPenStatusChgFlag()
        {
            bool flag = true;
            lock (moveRobot)
            {
                flag = moveRobot.penStatusChgFlag;
            }
            return flag;
        }

        /// <summary>
        /// Reports whether a new request would be accepted right now. The state can change as soon
        /// as the lock is released, so the return value of setMove is the deciding answer.
        /// </summary>
        public bool isCanRunRobot()
        {
            bool ret = false;
            lock (moveRobot)
            {
                //移動リクエスト
                if (moveRobot.moveStatus == MoveRobot.MoveStatus.CanRun)
                {
                    ret = true;
                }
            }
            return ret;
        }

        /// <summary>
        /// Only raises the flag. The polling loop sends the "S" commands with the current
        /// WHEEL_WIDTH and WHEEL_ARC_LENGTH on its next active pass.
        /// </summary>
        private void updateRobotWheelParam()
        {
            lock (moveRobot)
            {
                moveRobot.isUpdateWheelParameter = true;
            }
        }


        /// <summary>
        /// Queues a move given directly in encoder counts. It is accepted only in CanRun; in any
        /// other state it returns false and the request is dropped, not queued.
        /// </summary>
        public bool setMoveEncDirect(int encL, int encR)
        {
            lock (moveRobot)
            {
                //移動リクエスト
                if (moveRobot.moveStatus == MoveRobot.MoveStatus.CanRun)
                {
                    moveRobot.tgEncL = encL;
                    moveRobot.tgEncR = encR;
                    moveRobot.moveType = MoveRobot.MoveType.DirectEnc;
                    moveRobot.moveStatus = MoveRobot.MoveStatus.RunRequest;
                    enableRun = false;
                    return true;
                }
            }
            return false;

        }

        /// <summary>
        /// Queues a move of len millimetres; the angle arrives in degrees and is converted here, so
        /// 90 becomes pi/2 in moveRobot.dir. Accepted only in CanRun, otherwise returns false. With
        /// Liner the loop turns in place first and then drives straight as a second move; with
        /// Radius both go out as one combined move.
        /// </summary>
        public bool setMove(double len, double rad, MoveRobot.MoveType type)
        {
            lock (moveRobot)
            {
                //移動リクエスト
                if (moveRobot.moveStatus == MoveRobot.MoveStatus.CanRun)
                {
                    moveRobot.len = len;
                    moveRobot.dir = (rad / 180.0) * Math.PI;
                    moveRobot.moveType = type;
                    moveRobot.moveStatus = MoveRobot.MoveStatus.RunRequest;
                    enableRun = false;
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Asks for an abort whatever the current state, even when idle. The polling loop then
        /// writes 2 to the trigger register and walks the state through CompleteRun back to CanRun.
        /// Returns false in every case.
        /// </summary>
        public bool stopMove()
        {
            lock (moveRobot)
            {
                //移動アボートリクエスト
                moveRobot.moveStatus = MoveRobot.MoveStatus.AbortRequest;
            }
            return false;
        }
        /// <summary>
        /// Records the wanted pen position and marks it pending. The polling loop writes the pen
        /// register and clears the mark.
        /// </summary>
        public void setPenStatus(bool isPenUp)
        {
            lock (moveRobot)
            {
                moveRobot.isPenUp = isPenUp;
                moveRobot.penStatusChgFlag = true;
            }
        }
        private void buttonUp_Click(object sender, RoutedEventArgs e)
        {
            setMove(ONTSHOT_MOVE_LENGTH, 0, MoveRobot.MoveType.Liner);//x20ミリ前進
        }

        private void buttonDown_Click(object sender, RoutedEventArgs e)
        {
            setMove(-ONTSHOT_MOVE_LENGTH, 0, MoveRobot.MoveType.Liner);//x20ミリバック
        }

        private void buttonLeft_Click(object sender, RoutedEventArgs e)
        {
            // A positive angle turns left, matching encToXYTH_Diff, where a positive rotation is
            // counterclockwise.
            setMove(0, 1 * ONTSHOT_TURN_DIR, MoveRobot.MoveType.Liner);//20度左旋回
        }

        private void buttonRight_Click(object sender, RoutedEventArgs e)
        {
            setMove(0, -1 * ONTSHOT_TURN_DIR, MoveRobot.MoveType.Liner);//20度右旋回
        }


        private void buttonStop_Click(object sender, RoutedEventArgs e)
        {
            stopMove();
        }

        private void buttonPenUp_Click(object sender, RoutedEventArgs e)
        {
            setPenStatus(true);
        }

        private void buttonPenDown_Click(object sender, RoutedEventArgs e)
        {
            setPenStatus(false);
        }

        /// <summary>
        /// Runs the connection loop on a pool thread for the life of the control. The outer loop
        /// idles every 16 ms until comm is set, then opens one session. When the session ends for
        /// any reason, comm is set false and the loop waits again. Because the method is async
        /// void, it returns to its caller at the first await and nothing observes the task.
        /// </summary>
        public async void startThread()
        {
            threadExit = false;
            await Task.Run(() =>
            {
                while (!threadExit)
                {
                    // No request can be taken while no session is open, so run buttons bound to
                    // enableRun stay disabled.
                    if (enableRun)
                    {
                        enableRun = false;
                    }

                    if (_comm)
                    {
                        // Picks the first USB serial device. With none attached, selComPort
                        // becomes empty and the session is skipped, which turns comm back off.
                        string[] list = getSerialPortList();
                        if(list.Length>0){
                            selComPort = list[0];
                        }
                        else
                        {
                            selComPort = "";
                        }

                        if (!String.IsNullOrEmpty(selComPort))
                        {
                            string safeSelComPort = selComPort;
                            //シリアルポートを開く
                            SerialPort serialPort=null;
                            serialPort = new SerialPort();
                            serialPort.PortName = safeSelComPort;
                            // 115200 baud, 8 data bits, no parity, one stop bit, no handshake.
                            // NewLine "\n" makes every WriteLine end in a single LF.
                            serialPort.BaudRate = 115200;
                            serialPort.DataBits = 8;
                            serialPort.Parity = Parity.None;
                            serialPort.StopBits = StopBits.One;
                            serialPort.Handshake = Handshake.None;
                            serialPort.WriteTimeout = 100000;
                            serialPort.NewLine = "\n";
                            try
                            {
                                appendLogLine("ロボットに接続します...");
                                serialPort.Open();
                                NanoRoverMemMap memmap=new NanoRoverMemMap();
                                //接続してからほんのすこしまって、応答がなければタイムアウトにする
                                bool isTimeout = false;
                                // Forces the first active pass of the command loop to re-zero the
                                // robot and the pose.
                                resetFlag = true;

                                appendLogLine("ロボットに接続しました。");

                                // The handshake below runs only if the robot has already sent
                                // something within the first 200 ms. It then sends "T" every 500
                                // ms and appends whatever arrived. waittime starts at 200 and
                                // grows by 500 per try, and tries continue while it is at most
                                // 5500. That allows at most 11 tries, about 5.5 s, before
                                // isTimeout is set.
                                int waittime = 200;
                                Thread.Sleep(waittime);
                                //test command
                                int interval = 500;
                                if (!String.IsNullOrEmpty(serialPort.ReadExisting()))
                                {
                                    string recv;
                                    string recvBuf="";
                                    do
                                    {
                                        Thread.Sleep(interval);
                                        recv=serialPort.ReadExisting();
                                        serialPort.WriteLine("T");
                                        Console.WriteLine("T");
                                        if (!String.IsNullOrEmpty(recv))
                                        {
                                            recvBuf += recv;
                                            Console.WriteLine(recv);
                                        }

                                        if (recvBuf.IndexOf(FIRM_TCMD_MES) >= 0)
                                        {
                                            //正常に送信されているのでコマンドループに移る
                                            break;
                                        }
                                        waittime += interval;
                                    } while (waittime <= (interval * 11));

                                    // A timed-out handshake does not stop the session at once. The
                                    // command loop still runs one active pass, then ends on
                                    // isTimeout and logs the timeout message.
                                    if (!(waittime <= (interval * 11)))
                                    {
                                        //timeout
                                        isTimeout = true;
                                    }

                                    // Drops the banner and any leftover replies so they are not
                                    // mixed into the calibration reads that follow.
                                    Thread.Sleep(interval);
                                    serialPort.DiscardInBuffer();//読み込みバッファを捨てる
                                    serialPort.DiscardOutBuffer();//書き込みバッファを捨てる
                                }


                                //ロボットのオドメトリの校正パラメータを取ってくる　足りないウエイトがあったらincの値で補う
                                WHEEL_WIDTH = DEFAULT_WHEEL_WIDTH;
                                // The calibration is reset to the defaults before each read, so a
                                // robot that does not answer leaves the defaults, not a previous
                                // robot's values.
                                WHEEL_ARC_LENGTH = DEFAULT_WHEEL_ARC_LENGTH;
                                string recvtext = "";
                                // Sends the read and waits up to five 33 ms polls for the first
                                // non-empty chunk. Only that chunk is parsed, after line breaks
                                // are removed.
                                serialPort.WriteLine("G roverD");
                                for (int t = 0; t < 5; t++)
                                {
                                    Thread.Sleep(THREAD_INTERVAL);
                                    recvtext = serialPort.ReadExisting();
                                    if (recvtext.Length > 0)
                                    {
                                        break;
                                    }
                                }
                                if (!string.IsNullOrEmpty(recvtext))
                                {
                                    recvtext = recvtext.Replace("\r", "");
                                    recvtext = recvtext.Replace("\n", "");
                                    if (recvtext.Length > 0)
                                    {
                                        double val;
                                        // This double.TryParse overload uses the current culture,
                                        // so the reply's number format must suit it. A failed
                                        // parse keeps the default.
                                        if (double.TryParse(recvtext, out val))
                                        {
                                            WHEEL_WIDTH = val;
                                            WHEEL_WIDTH *= WHEELDEPTH_ROVERD_RATE;
                                        }
                                    }
                                }
                                // Same read for the tire circumference, stored unscaled.
                                serialPort.WriteLine("G tireCircumference");
                                recvtext = "";
                                for (int t = 0; t < 5; t++)
                                {
                                    Thread.Sleep(THREAD_INTERVAL);
                                    recvtext = serialPort.ReadExisting();
                                    if (recvtext.Length > 0)
                                    {
                                        break;
                                    }
                                }
                                if (!string.IsNullOrEmpty(recvtext))
                                {
                                    recvtext = recvtext.Replace("\r", "");
                                    recvtext = recvtext.Replace("\n", "");
                                    if (recvtext.Length > 0)
                                    {
                                        double val;
                                        if (double.TryParse(recvtext, out val))
                                        {
                                            WHEEL_ARC_LENGTH = val;
                                            WHEEL_ARC_LENGTH *= ARCLENGTH_TIRECIRCUM_RATE;
                                        }
                                    }
                                }

                                // Published so flushSencCmd on the drawing task writes to the same
                                // open port. It is cleared again when the session ends.
                                this.serialPort = serialPort;
                                int prevEncL = 0;//前回のエンコーダ値
                                int prevEncR = 0;

                                // Each session starts by assuming the pen is up with no change
                                // pending.
                                lock (moveRobot)
                                {
                                    moveRobot.isPenUp = true;
                                    moveRobot.penStatusChgFlag = false;
                                }
                                // Each active pass handles a pending reset and reads the motion
                                // registers and encoder counts. It then updates the pose and,
                                // under the lock, writes calibration, any pending pen change and
                                // the next step of the request state machine, then sleeps 33 ms.
                                // While the drawing task holds cmdSendStatusFlag, a pass only
                                // reports standbyWrite and leaves the port to flushSencCmd.
                                while (!threadExit && _comm)
                                {
                                    //常時送信処理
                                    //書き込み側のかきこみ待ちをフラグで待つ(コマンド送信側)
                                    if (!moveRobot.cmdSendStatusFlag)
                                    {
                                        //送信中は標準モードで通信する
                                        moveRobot.standbyWrite = false;

                                        //回転中の「確実な停止」をどうやるか
                                        int isCompleteRun=0;
                                        // Motion steps below start only when the status byte is
                                        // not 1 and the progress byte in isCompleteRun is 0.
                                        bool? isAborting = null;
                                        bool mapPosiEnableFlag=false;
                                        //仮想ロボット位置をロボットにあわせる
                                        if (resetFlag)
                                        {
                                            //リスポーンコードを送付する
                                            memmap.setValueUB(NanoRoverMemMap.MU8_O_EN, 7);//リスポーンへの移行命令
                                            // Each reset write is checked; a failure ends the
                                            // session through isTimeout.
                                            if (!writeExeMemMap(memmap, ref serialPort))
                                            {
                                                isTimeout = true;
                                                break;
                                            }
                                            //リスポーンコードを無効にする
                                            memmap.setValueUB(NanoRoverMemMap.MU8_A_EN, 8);//便宜上リスポーンを抜けるつもり
                                            if (!writeExeMemMap(memmap, ref serialPort))
                                            {
                                                isTimeout = true;
                                                break;
                                            }
                                            //ldを抜ける
                                            memmap.setValueUB(NanoRoverMemMap.MU8_TRIG2, 2);
                                            if (!writeExeMemMap(memmap, ref serialPort))
                                            {
                                                isTimeout = true;
                                                break;
                                            }
                                            // The pose is zeroed together with the robot.
                                            // mapPosiEnableFlag makes this pass skip dead
                                            // reckoning, so the encoder difference seen on this
                                            // pass is not added to the fresh pose.
                                            this.x = this.y = 0;
                                            dir = 0;
                                            resetFlag = false;
                                            mapPosiEnableFlag = true;
                                        }

                                        //ロボットが送った応答が進む途中、あるいは目標値に達したかを受信する
                                        if (!readMemMap(memmap, ref serialPort, NanoRoverMemMap.MU8_P_NOW, 1))
                                        {
                                            // Any failed read ends the session. Each pass makes
                                            // three reads: the progress byte, the status byte, and
                                            // a 12-byte block starting at the left encoder.
                                            isTimeout = true;
                                            break;
                                        }
                                        //回転確認用
                                        if (!readMemMap(memmap, ref serialPort, NanoRoverMemMap.MU8_P_STTS, 1))
                                        {
                                            isTimeout = true;
                                            break;
                                        }
                                        //ロボットが返したエンコーダ値送りなさい
                                        if (!readMemMap(memmap, ref serialPort, NanoRoverMemMap.MS32_M_POS0, 12))
                                        {
                                            isTimeout = true;
                                            break;
                                        }

                                        //PCに情報を取り込む
                                        int robot_enc_l=memmap.getValueSL(NanoRoverMemMap.MS32_M_POS0);
                                        int robot_enc_r = memmap.getValueSL(NanoRoverMemMap.MS32_M_POS1);
                                        isCompleteRun = memmap.getValueUB(NanoRoverMemMap.MU8_P_NOW);
                                        isAborting=(memmap.getValueUB(NanoRoverMemMap.MU8_P_STTS)==0x01);
                                        
                                        //エンコーダ値を補正して
                                        if (!mapPosiEnableFlag)
                                        {
                                            // Dead reckoning from the change since the last pass.
                                            // With the default calibration, a change of +184 left
                                            // and −184 right has a zero sum, so there is no
                                            // rotation. The straight distance is 184 counts, about
                                            // 10 mm along dir.
                                            int cdiffL = robot_enc_l - prevEncL;
                                            int cdiffR = robot_enc_r - prevEncR;
                                            if (cdiffL != 0 || cdiffR != 0)
                                            {
                                                GLOBALPOSITION gp = new GLOBALPOSITION();
                                                gp.X = this.x;
                                                gp.Y = this.y;
                                                // dir is kept in degrees for display while the
                                                // geometry works in radians, hence the conversion in
                                                // each direction.
                                                gp.Dir = (this.dir / 180) * Math.PI;
                                                encToXYTH_Diff(cdiffL, cdiffR, ref gp);
                                                double th = gp.diff.th;
                                                // Brings the new heading into −pi..pi with one shift
                                                // of 2 pi: 3.3 rad becomes about −2.98 rad, which is
                                                // about −171 degrees.
                                                if (th <= -1 * Math.PI)
                                                {
                                                    th = (2 * Math.PI) + th;
                                                }
                                                else if (th >= Math.PI)
                                                {
                                                    th = th - (2 * Math.PI);
                                                }
                                                this.dir = (th / Math.PI) * 180;
                                                this.x = gp.diff.x;
                                                this.y = gp.diff.y;
                                            }

                                        }
                                        // The previous counts are updated even on the reset pass,
                                        // so the next delta starts from what the robot reports
                                        // after the reset.
                                        prevEncL = robot_enc_l;
                                        prevEncR = robot_enc_r;


                                        lock (moveRobot)
                                        {
                                            //リアルタイムで触れる方法
                                            //動作中
                                            if (moveRobot.isUpdateWheelParameter)
                                            {
                                                string wheelPWrite;
                                                // Calibration values are written with "S" in the
                                                // same scaling as the "G" read. Each write waits for
                                                // "written" or "appended", or for an abort, and lets
                                                // go of the lock while it waits.
                                                wheelPWrite = "S roverD " + (this.WHEEL_WIDTH / WHEELDEPTH_ROVERD_RATE);
                                                serialPort.WriteLine(wheelPWrite);

                                                //written.という子が帰ってきたら動作を変更する
                                                string tmp_wheelPWrite = "";
                                                // Replies are accumulated across polls, so an
                                                // acknowledgement split over several reads is still
                                                // found.
                                                do
                                                {
                                                    Monitor.Wait(moveRobot, THREAD_INTERVAL);
                                                    string recv=serialPort.ReadExisting();
                                                    tmp_wheelPWrite += recv;
                                                }
                                                while (tmp_wheelPWrite.IndexOf("written") < 0 && tmp_wheelPWrite.IndexOf("appended") < 0 && !drawAbortCheck());//文章中のどっちかの言葉がフィードバックされるまで…キャンセルもされるまで


                                                wheelPWrite = "S tireCircumference " + (this.WHEEL_ARC_LENGTH / ARCLENGTH_TIRECIRCUM_RATE);
                                                serialPort.WriteLine(wheelPWrite);

                                                tmp_wheelPWrite = "";
                                                do
                                                {
                                                    Monitor.Wait(moveRobot, THREAD_INTERVAL);
                                                    string recv = serialPort.ReadExisting();
                                                    tmp_wheelPWrite += recv;
                                                }
                                                while (tmp_wheelPWrite.IndexOf("written") < 0 && tmp_wheelPWrite.IndexOf("appended") < 0 && !drawAbortCheck());//文章中のどっちかの言葉がフィードバックされるまで…キャンセルもされるまで

                                                // Cleared even when a wait ended through
                                                // drawAbortCheck rather than on a reply.
                                                moveRobot.isUpdateWheelParameter = false;
                                            }

                                            //ペンの状態変更待ちをする
                                            if (moveRobot.penStatusChgFlag)
                                            {
                                                if (moveRobot.isPenUp)
                                                {
                                                    memmap.setValueUB(NanoRoverMemMap.MU8_PEN_SW, 0x01);//ペンを上げるへの移行命令
                                                }
                                                else
                                                {
                                                    memmap.setValueUB(NanoRoverMemMap.MU8_PEN_SW, 0x00);//ペンを下げるへの移行命令
                                                }
                                                // A failed pen write ends the session before the
                                                // pending flag is cleared.
                                                if (!writeExeMemMap(memmap, ref serialPort))
                                                {
                                                    isTimeout = true;
                                                    break;
                                                }
                                                moveRobot.penStatusChgFlag = false;
                                                Console.WriteLine("moveRobot.penStatusChgFlag:" + moveRobot.isPenUp.ToString());
                                            }
                                            // Request state machine. The switch runs one case per
                                            // pass, so the state advances by at most one step each
                                            // time.
                                            switch (moveRobot.moveStatus)
                                            {
                                                    //移動完了
                                                case MoveRobot.MoveStatus.CompleteRun:
                                                    //移動(直進or回転)だった場合
                                                    if (moveRobot.moveType == MoveRobot.MoveType.Liner)
                                                    {
                                                        //回転の直進部分のためのエンコーダを送信スタンバイ(回転・直進をアボートしてるので必ず実行可能になる)
                                                        if (!writeExeMemMap(memmap, ref serialPort))
                                                        {
                                                            isTimeout = true;
                                                            break;
                                                        }

                                                    }
                                                    moveRobot.moveStatus = MoveRobot.MoveStatus.CanRun;

                                                    //一見ここで完了しているように見えるが、
                                                    //直進終了→次の移動値(ペン下ろす)送信→移動値を替えたのでステータスを置き換える→ロボット状態(下がるの待つ)が完了したかの判定は直進終了したから
                                                    //↑こんな感じで抜けてしまって、ロボット側送信待ちが終了してステータスをCanRunにしてしまう。ロボットは次のペン上げコマンドが反映できない。
                                                    //（ロボット側はCompleteReqをぶっちぎり無視して（！）次の処理はじめてるのでペン上げあと間に合え。は反映できない）
                                                    break;

                                                // Writes 2 to the trigger register and zeroes the
                                                // previous counts, so the next delta is measured
                                                // from zero. The next pass then finishes the walk to
                                                // CanRun through CompleteRun. A failed write sets
                                                // isTimeout, but the break here only leaves the
                                                // switch; the check after the lock ends the session.
                                                case MoveRobot.MoveStatus.AbortRequest:
                                                    memmap.setValueUB(NanoRoverMemMap.MU8_TRIG2, 2);
                                                    if (!writeExeMemMap(memmap, ref serialPort))
                                                    {
                                                        isTimeout = true;
                                                        break;
                                                    }
                                                    prevEncL = prevEncR = 0;
                                                    moveRobot.moveStatus = MoveRobot.MoveStatus.CompleteRun;
                                                    break;

                                                // A request still marked Liner here means its turn
                                                // leg has just finished. Once the robot is idle, the
                                                // straight leg of len is driven and the type becomes
                                                // Radius, so the next idle pass reports completion.
                                                // Any other type goes straight to CompleteRun.
                                                case MoveRobot.MoveStatus.Running:
                                                    //移動実行中
                                                    if (isAborting == false && isCompleteRun == 0x00)
                                                    {
                                                        //移動(直進or回転)だった場合
                                                        if (moveRobot.moveType == MoveRobot.MoveType.Liner)
                                                        {
                                                            //移動(回転)デコード、エンコーダ値送信
                                                            //回転した後、直進のためにエンコーダをセットしてドライブロボット開始して
                                                            int encL, encR;
                                                            lenDirToEncLR(moveRobot.len, 0.0, out encL, out encR);
                                                            driveRobot(memmap, ref serialPort, encL, encR, spd, accel);

                                                            //ペン状態待ちをundして、次の完了が直進モード終了と回転直進終了になるようにする
                                                            moveRobot.moveType = MoveRobot.MoveType.Radius;
                                                        }
                                                        else
                                                        {
                                                            moveRobot.moveStatus = MoveRobot.MoveStatus.CompleteRun;
                                                        }
                                                    }
                                                    break;

                                                // Converts the request into wheel counts once the
                                                // robot is idle. For setMove(50, 90, Liner), dir is
                                                // pi/2 and len is 50, both non-zero, so only the
                                                // turn is sent now and the type stays Liner for the
                                                // straight leg. setMove(50, 0, Liner) or any Radius
                                                // request goes out as a single move, and the type is
                                                // or becomes Radius so the next idle pass completes
                                                // it.
                                                case MoveRobot.MoveStatus.RunRequest:
                                                    //移動リクエスト
                                                    if (isAborting == false && isCompleteRun == 0x00)
                                                    {
                                                        //実際の命令はデコードしてエンコーダ値になってるので仮値を作るload
                                                        int encL, encR;
                                                        // Raw counts pass through unchanged.
                                                        if (moveRobot.moveType == MoveRobot.MoveType.DirectEnc)
                                                        {
                                                            encL = moveRobot.tgEncL;
                                                            encR = moveRobot.tgEncR;
                                                            moveRobot.moveType = MoveRobot.MoveType.Radius;//後から来る待ちを変更
                                                        }
                                                        else if (moveRobot.moveType == MoveRobot.MoveType.Liner)
                                                        {
                                                            //0は特異点なのでデコードしない
                                                            if (MyMath.Sign(moveRobot.len) == 0 || MyMath.Sign(moveRobot.dir) == 0)
                                                            {
                                                                // Zero length or zero angle needs only one move, so
                                                                // the turn-then-straight split is skipped.
                                                                lenDirToEncLR(moveRobot.len, moveRobot.dir, out encL, out encR);
                                                                moveRobot.moveType = MoveRobot.MoveType.Radius;//後から来る待ちを変更
                                                            }
                                                            else
                                                            {
                                                                //回転
                                                                lenDirToEncLR(0, moveRobot.dir, out encL, out encR);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            lenDirToEncLR(moveRobot.len, moveRobot.dir, out encL, out encR);
                                                        }
                                                        //移動命令送信
                                                        // Running is set first, so a stop asked for
                                                        // while driveRobot waits is kept.
                                                        moveRobot.moveStatus = MoveRobot.MoveStatus.Running;
                                                        // Blocks until the robot clears its start bit,
                                                        // holding the lock except during its waits.
                                                        driveRobot(memmap, ref serialPort, encL, encR, spd, accel);
                                                        enableRun = false;
                                                        Console.WriteLine("MoveRobot.MoveStatus.RunRequest:");
                                                    }
                                                    break;
                                                    //移動可能
                                                case MoveRobot.MoveStatus.CanRun:
                                                    // Idle: run buttons are enabled.
                                                    enableRun = true;
                                                    break;

                                            }
                                        }

                                        // A failure inside the switch only left the switch, so the
                                        // session is ended here.
                                        if (isTimeout)
                                        {
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        //コマンド送信待ち
                                        moveRobot.standbyWrite = true;
                                    }
                                    Thread.Sleep(THREAD_INTERVAL);
                                }
                                if (isTimeout)
                                {
                                    appendLogLine("通信がタイムアウトしました。");
                                }
                                this.serialPort = null;
                                if (serialPort.IsOpen)
                                {
                                    if (!threadExit)//GC時に遷移していたら実行しない。
                                    {
                                        serialPort.Close();
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // Open failures and exceptions thrown during the session are
                                // logged, and the port is closed.
                                appendLogLine("通信に失敗しました:" + e.Message);
                                Console.WriteLine(e.Message);
                                serialPort.Close();//通信が失敗したらポートを開放
                            }
                            appendLogLine("通信を終了します。");
                        }
                        // Reached after every session and when no port was found, so the switch
                        // returns to off.
                        comm = false;//通信モードを解除
                    }

                    Thread.Sleep(16);
                }
                return;
            }
            );
        }

        /// <summary>
        /// Length limit for one drawing command line. A line is sent once adding the next piece
        /// would reach 62 characters, which leaves room for the two-character "n " or "a " prefix.
        /// </summary>
        const int SENDBUFF_MAXLENGTH = 64;
        /// <summary>
        /// The Line array of the drawing in progress. drawStart sets it and drawingTask clears it
        /// when it ends.
        /// </summary>
        private Line[] lines
        {
            get;
            set;
        }

        /// <summary>
        /// Returns at once, because drawingTask is async void and does its work on a pool thread.
        /// </summary>
        public void drawStart(Line[] lines, double stepX)
        {
            this.lines = lines;
            drawingTask(stepX);
        }

        /// <summary>
        /// Progress exposed through isDrawing and getDrawingLineIndex.
        /// </summary>
        bool _isDrawing;
        int _drawingLineIndex;
        /// <summary>
        /// Cleared at the start of each drawing and set by abortDrawingTask.
        /// </summary>
        private bool _abortDrawingFlag
        {
            get;
            set;
        }

        public void abortDrawingTask()
        {
            _abortDrawingFlag = true;
        }

        /// <summary>
        /// True when a drawing was aborted, the control is shutting down, or the connection is off.
        /// The serial waits and planning loops check it so they do not wait forever on a robot that
        /// is gone.
        /// </summary>
        private bool drawAbortCheck()
        {
            bool flag=false;
            if (_abortDrawingFlag)
            {
                flag = true;
            }
            else if (threadExit)
            {
                flag = true;
            }
            else if (!_comm)
            {
                flag = true;
            }
            return flag;
        }

        /// <summary>
        /// Requests a pen change only if it differs from the recorded state, then sleeps until the
        /// polling loop has written it. That requires the loop to be connected and not held off by
        /// cmdSendStatusFlag.
        /// </summary>
        private void waitUntilEndChgPenStatus(bool isUp)
        {
            if (moveRobot.isPenUp != isUp)
            {
                //ペンの上がり下がりを設定
                setPenStatus(isUp);

                do
                {
                    Thread.Sleep(THREAD_INTERVAL);
                } while (moveRobot.penStatusChgFlag);
            }
        }

        /// <summary>
        /// Pieces of the drawing program in send order. Each ends in "L", except a lone "Q".
        /// </summary>
        private List<string> sendCmmandBuffer = new List<string>();
        /// <summary>
        /// Packs the buffered pieces into lines, the first prefixed "n " and later ones "a ", and
        /// after each line waits for "written", "appended" or an abort. Pieces of 40, 30 and 10
        /// characters give "n " plus the 40, because adding the 30 would reach 62. They then give
        /// "a " plus the 30 and 10 together, because the last piece is always added to whatever is
        /// pending. An empty buffer sends nothing, and afterwards the buffer is replaced by an
        /// empty list.
        /// </summary>
        private void flushSencCmd()
        {
            string sendStr = "";//送信文字列を溜め込む
            bool isFirstCmd = true;

            for (int i = 0; i < sendCmmandBuffer.Count; i++)
            {
                if (sendStr.Length + sendCmmandBuffer[i].Length >= (SENDBUFF_MAXLENGTH-2) || i == (sendCmmandBuffer.Count-1))
                {
                    if (i == (sendCmmandBuffer.Count - 1))
                    {
                        //終端の場合、純粋にこの文字を合わせて送信する
                        sendStr += sendCmmandBuffer[i];
                    }

                    if (isFirstCmd)
                    {
                        sendStr = "n " + sendStr;
                    }
                    else
                    {
                        sendStr = "a " + sendStr;
                    }
                    isFirstCmd = false;
                    //送信バッファを超える場合、そこまで操作した文字を出力する
                    try
                    {
                        // A closed port returns at once, leaving the buffer as it is until the
                        // next setInitCommand replaces it.
                        if (!serialPort.IsOpen)
                        {
                            return;
                        }
                        serialPort.WriteLine(sendStr);
                        Console.WriteLine(sendStr);
                        string recvText = "";//受信文字列を貯める
                        //送信成功を確認できるまで待つ
                        do
                        {
                            // Replies are accumulated across polls so a split acknowledgement is
                            // still found. Exceptions are printed, and the next line is still
                            // attempted.
                            Thread.Sleep(THREAD_INTERVAL);
                            string recv = serialPort.ReadExisting();
                            recvText += recv;
                        }
                        while (recvText.IndexOf("written") < 0 && recvText.IndexOf("appended") < 0 && !drawAbortCheck());//文章中のどっちかの言葉がフィードバックされるまで…キャンセルもされるまで
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                    }
                    // The piece that did not fit starts the next line.
                    sendStr = String.Copy(sendCmmandBuffer[i]);//次に送信するコマンドをセット
                }
                else
                {
                    sendStr += sendCmmandBuffer[i];
                }
            }

            sendCmmandBuffer = new List<string>();
            return;
        }

        //送信バッファに情報をセット
        private void setSendCmd(string cmd)
        {
            //Lで区切ったので文字列が代入される
            string[] tmp = cmd.Split(new char[] { 'L' }, StringSplitOptions.RemoveEmptyEntries);

            // Splits on 'L', drops empty parts, and puts the 'L' back on each part except one that
            // is exactly "Q". "PULSF401L" becomes "PUL" and "SF401L"; "SC800LQ" becomes "SC800L"
            // and "Q". Stops adding as soon as drawAbortCheck reports true.
            for (int i = 0; i < tmp.Length; i++)
            {
                if (drawAbortCheck())
                {
                    return;
                }

                if (tmp[i].Length > 0)
                {
                    string str=String.Copy(tmp[i]);
                    if (str != "Q")//クエリはLで終わるのでいらない
                    {
                        str += "L";
                    }
                    sendCmmandBuffer.Add(str);
                }
            }
            return;
        }
        //サーボの動作間隔、初速度、加速度を設定
        private void setInitCommand()
        {
            // Starts a new program. It clears the buffer, then queues "SC800", "PU", and "M"
            // followed by accel and spd as little-endian byte pairs in hex. With accel 4096 and
            // spd 16 the last piece is "M00101000".
            string str = "";
            str += "SC" + 800;//800マイクロ秒で送信
            str += "L" + "P" + "U" + "L";
            str += "M"
            + ((byte)(accel & 0xff)).ToString("X2")
            + ((byte)((accel >> 8) & 0xff)).ToString("X2")
            + ((byte)(spd & 0xff)).ToString("X2")
            + ((byte)((spd >> 8) & 0xff)).ToString("X2");
            str += "L";
            sendCmmandBuffer = new List<string>();
            setSendCmd(str);
        }

        //送信バッファに入ってるデータが処理されたらコマンド停止
        private void setEndCommand()
        {
            //Lで区切ったので文字列が代入される
            string str = "";

            // Closing pieces: an "I" command with fixed values, "SC800", and the final "Q" with no
            // 'L' after it.
            str += "IFF" + "0A" + "0A" + "0A" + "L";
            str += "SC" + 800 + "L" + "Q";

            setSendCmd(str);
        }

        /// <summary>
        /// Queues "PU" or "PD", then "SF401", then two "I" commands carrying the colour as two hex
        /// digits per channel. The 'L' after each piece is where setSendCmd splits them.
        /// </summary>
        private void setPenUDCommand(bool isUP, byte r, byte g, byte b,bool isLED=true)
        {
            string str = "";

            str += "P";
            if (isUP)
            {
                str += "U";
            }
            else
            {
                str += "D";

            }
            str += "L";

            //ペンの高度を軽くして転がしやすくする
            str += "SF" + 401 + "L";//アクセル最低値で送信
            str += "IFF" + r.ToString("X2") + g.ToString("X2") + b.ToString("X2") + "L";

            str += "I00" + r.ToString("X2") + g.ToString("X2") + b.ToString("X2") + "L";

            setSendCmd(str);
        }

        /// <summary>
        /// Pose used by the drawing simulation and odometry: X and Y in millimetres and Dir in
        /// radians. diff receives the result of encToXYTH_Diff, and waitUntilEndDrivePoint then
        /// reuses it for the offset left to its target.
        /// </summary>
        private class GLOBALPOSITION
        {
            private double x;
            private double y;
            private double dir;
            public double X
            {
                set { x = value; }
                get { return x; }
            }
            public double Y
            {
                set { y = value; }
                get { return y; }
            }
            public double Dir
            {
                set { dir = value; }
                get { return dir; }
            }

            /// <summary>
            /// Copies diff as well, so simulating on a clone leaves the caller's pose and its diff
            /// unchanged.
            /// </summary>
            public GLOBALPOSITION Clone()
            {
                return new GLOBALPOSITION()
                {
                    x=this.x,
                    y= this.y,
                    dir= this.dir,
                    diff=this.diff.Clone()
                };
            }
            public DIFF diff = new DIFF();
        }
        /// <summary>
        /// Holds either a computed end pose or, after waitUntilEndDrivePoint, the distance and
        /// heading still left to the target.
        /// </summary>
        private class DIFF
        {
            public double x;
            public double y;
            public double th;
            public DIFF Clone()
            {
                return new DIFF()
                {
                    x = this.x,
                    y = this.y,
                    th = this.th,
                };
            }
        }

        //座標系の計算を行います
        private void encToXYTH_Diff(int encL, int encR, ref GLOBALPOSITION gpos)
        {

            // Dead reckoning for one step of count deltas. Rotation is −(encL + encR) /
            // HALFAROUND_ENC_COUNT × pi, and straight distance is (encL − encR) / 2 converted to
            // millimetres. With both non-zero the robot moves along an arc around a centre at
            // radius |distance / rotation|; with rotation only, just the heading changes; with
            // distance only, it moves along the heading. Results go into gpos.diff, and X, Y and
            // Dir are left unchanged. Example: encL = encR = −H/4, where H is
            // HALFAROUND_ENC_COUNT, gives +pi/2, a quarter turn left.
            double x=gpos.X;
            double y=gpos.Y;
            double th=gpos.Dir;

            //単位時間あたりの回転角度[rad](正の場合は左回転)
            double _th_LapS_ = (-((double)(encL + encR) / HALFAROUND_ENC_COUNT) * Math.PI);

            //左右車輪の直線移動距離(encL>encRで正)[mm]
            double len = ((encL - encR) / 2.0) * MILLI_ENC_RATE;
            double abs_len_div_rad = 0;
            // MyMath.Sign decides these cases, so whatever it treats as zero counts as no rotation
            // or no travel.
            if (MyMath.Sign(_th_LapS_) != 0 )
            {
                if (MyMath.Sign(len) != 0)
                {
                    //直進している、かつ、回転している
                    abs_len_div_rad = Math.Abs(len / _th_LapS_);
                }
            }

            if (MyMath.Sign(_th_LapS_) != 0)
            {
                if (MyMath.Sign(len) != 0)
                {
                    /*回転しながら移動*/

                    //回転中心を算出して、その中心点から、移動後の座標を求めるのがベター
                    Point centerPos;
                    Point centerPos_rotation_center_shift;

                    // Direction from the robot to the turning centre: 90 degrees right of the
                    // heading when the left wheel moved more, left of it otherwise. The robot's
                    // offset from that centre is then rotated by the step's rotation to give the
                    // end point.
                    double offsetTheta;//今の角度に足す角度

                    //回転方向が右ならth-PI/2が旋回方向のベクトル 左ならth+PI/2
                    if (Math.Abs(encL) > Math.Abs(encR))
                    {
                        //右回転
                        offsetTheta = th - (Math.PI / 2);
                    }
                    else
                    {
                        //左回転
                        offsetTheta = th + (Math.PI / 2);
                    }

                    //ロボットの回転中心に対するロボットの座標
                    centerPos_rotation_center_shift = new Point(-Math.Cos(offsetTheta) * abs_len_div_rad, -Math.Sin(offsetTheta) * abs_len_div_rad);

                    //描画中心を0,0から見た時の座標に変換すると…
                    centerPos = new Point(-centerPos_rotation_center_shift.X + x, -centerPos_rotation_center_shift.Y + y);

                    //次の操作の開始位置は描画の中心点からのベクトルから求める→回転
                    double ezX = (centerPos_rotation_center_shift.X * Math.Cos(_th_LapS_)) - (centerPos_rotation_center_shift.Y * Math.Sin(_th_LapS_));
                    double ezY = (centerPos_rotation_center_shift.X * Math.Sin(_th_LapS_)) + (centerPos_rotation_center_shift.Y * Math.Cos(_th_LapS_));

                    //終点位置が求まる
                    x = centerPos.X + ezX;
                    y = centerPos.Y + ezY;
                }

                // The heading is wrapped only when it passes ±2 pi, so it stays within −2 pi..2
                // pi; the polling loop narrows it further for display.
                th += _th_LapS_;

                //右回転は負(進行方向から見て)
                //左回転は正(進行方向から見て)
                if (th > (2 * Math.PI))
                {
                    th = (-2 * Math.PI) + th;
                }
                else if (th < (-2 * Math.PI))
                {
                    th = (2 * Math.PI) + th;
                }
            }
            else
            {
                // Straight move: 10 mm at heading 0 adds 10 to x only.
                if(len != 0)
                {
                    /*垂直に直進*/
                    x += Math.Cos(th) * len;
                    y += Math.Sin(th) * len;
                }
            }

            gpos.diff.x = x;
            gpos.diff.y = y;
            gpos.diff.th = th;
        }

        //距離、方向からエンコーダの値を作る
        private void lenDirToEncLR(double len, double tgDir, out int encL, out int encR)
        {
            //もし単純な旋回の場合は距離計算しない
            double[] encoder = new double[2];
            // Inverse of encToXYTH_Diff, with tgDir in radians and len in millimetres. Forward
            // travel makes the left count positive and the right count negative. A turn adds
            // −(tgDir / 2 pi) × WHEEL_AROUND_LENGTH to both wheels. With the defaults, a quarter
            // turn left in place gives −869 for both wheels, and 10 mm straight gives 184 and
            // −184.
            if (MyMath.Sign(tgDir) == 0)
            {
                encoder[0] = (len) * ENC_MILLI_RATE;
                encoder[1] = (-len) * ENC_MILLI_RATE;
            }
            else
            {
                double vRound = tgDir / (Math.PI * 2);
                encoder[0] = (len - (vRound * WHEEL_AROUND_LENGTH)) * ENC_MILLI_RATE;
                encoder[1] = -1 * (len + (vRound * WHEEL_AROUND_LENGTH)) * ENC_MILLI_RATE;

            }

            //エンコーダに丸める
            encL = (int)Math.Round(encoder[0], MidpointRounding.AwayFromZero);
            encR = (int)Math.Round(encoder[1], MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Simulates one move rather than waiting for it. It converts len and tgDir to counts, runs
        /// them through encToXYTH_Diff on a clone of the pose, and measures the gap left to (tX,
        /// tY). When stepX is given and the gap exceeds it, the method returns false and changes
        /// nothing. Otherwise the clone, whose diff now holds the gap and heading left, replaces
        /// _gpos. A "J" command is then queued with each count as four little-endian bytes in hex;
        /// −869 for both wheels gives "J9BFCFFFF9BFCFFFFL".
        /// </summary>
        private bool waitUntilEndDrivePoint(double len,double tgDir, ref GLOBALPOSITION _gpos,double tX,double tY,double?stepX=null)
        {
            GLOBALPOSITION gpos = _gpos.Clone();
            int encL, encR;
            lenDirToEncLR(len, tgDir, out encL, out encR);

            //エンコーダ値を距離と方向に直す
            encToXYTH_Diff(encL, encR, ref gpos);

            double tgDX = tX;
            double tgDY = tY;
            // The intended heading is the start heading plus the requested turn, wrapped into ±2
            // pi the same way as the simulated heading. The stored heading error therefore
            // reflects only count rounding.
            double tgDTH = (gpos.Dir + tgDir);

            if (tgDTH > (Math.PI * 2))
            {
                tgDTH = (-Math.PI * 2) + tgDTH;
            }else if (tgDTH < (-Math.PI * 2))
            {
                tgDTH = (Math.PI * 2) + tgDTH;
            }

            gpos.X = gpos.diff.x;
            gpos.Y = gpos.diff.y;
            gpos.Dir = gpos.diff.th;

            gpos.diff.x = tgDX- gpos.diff.x;
            gpos.diff.y = tgDY- gpos.diff.y;
            gpos.diff.th = tgDTH- gpos.diff.th;

            // Straight-line distance from the simulated end to the target.
            double penLength = Math.Sqrt(gpos.diff.x * gpos.diff.x + gpos.diff.y * gpos.diff.y);

            //次の点の遷移に必要な情報を作って

            if (stepX != null)
            {
                if(penLength > stepX)
                {
                    //指定した移動量を超えていたら終了
                    return false;
                }
            }
            //仮想ロボットの位置を登録
            _gpos = gpos;

            //コマンド文を生成します


            string str = "";
            str += "J";
            str += ((encL >> 0) & 0xff).ToString("X2");
            str += ((encL >> 8) & 0xff).ToString("X2");
            str += ((encL >> 16) & 0xff).ToString("X2");
            str += ((encL >> 24) & 0xff).ToString("X2");
            str += ((encR >> 0) & 0xff).ToString("X2");
            str += ((encR >> 8) & 0xff).ToString("X2"); 
            str += ((encR >> 16) & 0xff).ToString("X2");
            str += ((encR >> 24) & 0xff).ToString("X2");
            str += "L";

            if (!String.IsNullOrEmpty(str))
            {
                setSendCmd(str);
            }

            return true;
        }

        /// <summary>
        /// Marks gIndex as visited and steps by stepDir around the closed list. With five points, 0
        /// stepping −1 gives 4, and 4 stepping +1 gives 0. Returns −1 when the new index was
        /// already visited, which stops a walk after one lap.
        /// </summary>
        private int stepIndex(int gIndex, int stepDir, int geometryLength, ref bool[] hasPassedTable)
        {
            hasPassedTable[gIndex] = true;
            gIndex += stepDir;
            if (gIndex < 0)
            {
                gIndex = geometryLength + gIndex;
            }
            else
            {
                gIndex %= geometryLength;
            }

            if (hasPassedTable[gIndex])
            {
                return -1;
            }
            return gIndex;
        }

        /// <summary>
        /// Plans and sends a whole drawing on a pool thread. It first sets cmdSendStatusFlag and
        /// waits for the polling loop to report standbyWrite. For each drawable line it collects
        /// points into geometryStack, thinning straight runs, then turns the stack into simulated
        /// moves that queue "J" commands with pen changes between them. The polling loop sends
        /// nothing meanwhile, and the whole program goes out at the end through setEndCommand and
        /// flushSencCmd.
        /// </summary>
        private async void drawingTask(double stepX)
        {
            //常時送信処理
            //書き込み側のかきこみ待ちをフラグで待つ(コマンド送信側)
            _isDrawing = true;
            _abortDrawingFlag = false;
            _drawingLineIndex = 0;
            _robotPos = new Point(0, 0);
            await Task.Run(() =>
            {
                GLOBALPOSITION gpos = new GLOBALPOSITION(); ;

                //モータードライバとペン動作を確実に機能させたい
                moveRobot.cmdSendStatusFlag = true;//ストック止めて
                // An abort during this wait clears the flag and the drawing state before anything
                // is queued.
                while (!moveRobot.standbyWrite)//標準モードになるまで待つ
                {
                    if (drawAbortCheck())//描画キャンセル
                    {
                        moveRobot.cmdSendStatusFlag = false;
                        this.lines = null;
                        _isDrawing = false;
                        return;
                    }
                    Thread.Sleep(THREAD_INTERVAL);
                }

                setInitCommand();
                // Hidden or disabled lines are skipped. The pose in gpos carries over from one
                // line to the next.
                for (int i = 0; i < this.lines.Length; i++)
                {
                    //描画できる状態じゃないとき
                    if (!lines[i].isDraw || !lines[i].isEnable)
                    {
                        if (drawAbortCheck())//描画キャンセル
                        {
                            break;
                        }
                        continue;
                    }

                    List<Line.PutPoint> geometryStack = new List<Line.PutPoint>();

                    //スキップしまくって削除してよいかどうかのフラグ
                    bool standByPenUp = true;
                    //ペンのロボットが持つ色
                    Point p;
                    // The LED colour is the line colour scaled by LED_BRIGHTNESS_GAIN and
                    // truncated, so a channel of 200 becomes 40.
                    Color penColor = Color.FromRgb((byte)(lines[i].rgb.R * LED_BRIGHTNESS_GAIN), (byte)(lines[i].rgb.G * LED_BRIGHTNESS_GAIN), (byte)(lines[i].rgb.B * LED_BRIGHTNESS_GAIN));

                    //ペンを上げされて…
                    setPenUDCommand(true, 0, 0, 0, false);

                    _drawingLineIndex = i;
                    Line.PutPoint[] geometry = lines[i].geometry;
                    int stepDirection=1;

                    // The walk starts at robotStartIndex. For CCW it runs backwards and starts at
                    // the point before it. The visited table is then reset, so that first step
                    // does not count as a visit.
                    int drawIndex = lines[i].robotStartIndex;
                    bool[] hasPassedTable = new bool[lines[i].geometry.Length];
                    if (lines[i].drawDirection == DrawDirectionEnum.CCW)
                    {
                        stepDirection *= -1;
                        drawIndex = stepIndex(drawIndex, stepDirection, geometry.Length, ref hasPassedTable);
                    }
                    hasPassedTable = new bool[lines[i].geometry.Length];

                    // stepCounter limits the walk to the number of points, and the −1 from
                    // stepIndex stops it when a visited point comes round again.
                    int stepCounter= geometry.Length;
                    //描画を始める前に件数がスキップしてたらループを入らない
                    while (stepCounter > 0)
                    {
                        //ゴールが示されるまでスキップする
                        for (int j = 0; j < geometry.Length; j++)
                        {
                            // Pen-up points ahead of the next drawn stretch are skipped, each one
                            // counting against stepCounter.
                            if (drawIndex < 0  || !(geometry[drawIndex].penUp))
                            {
                                break;
                            }
                            else
                            {
                                standByPenUp = true;
                                stepCounter--;
                                drawIndex = stepIndex(drawIndex, stepDirection, geometry.Length, ref hasPassedTable);
                            }

                        }

                        //更新点がインデックスエラー出せばループを抜ける
                        if (stepCounter <= 0 || drawIndex < 0)
                        {
                            break;
                        }

                        //スタック→描画
                        if (!geometryStack.Contains(geometry[drawIndex]))
                        {
                            // Contains keeps a point from being pushed twice.
                            geometryStack.Add(geometry[drawIndex]);
                        }

                        

                        //1つ進んで需要点を求める
                        int drawIndex_raw = stepIndex(drawIndex, stepDirection, geometry.Length, ref hasPassedTable);
                        stepCounter--;
                        if (stepCounter <= 0 || drawIndex_raw < 0)
                        {
                            break;
                        }
                        
                        // A pen-up neighbour is pushed as it is and becomes the new current point.
                        if (geometry[drawIndex_raw].penUp)
                        {
                            geometryStack.Add(geometry[drawIndex_raw]);
                            drawIndex = drawIndex_raw;//飛ばすわよ
                            standByPenUp = true;
                        }
                        else
                        {
                            //間引き処理
                            double rootTheta = atan(geometry[drawIndex].p, geometry[drawIndex_raw].p);
                            //絶対値が小さくなる方向に更新する
                            for (int k = 0; k < geometry.Length; k++)
                            {
                                //もし今回ペン下げで連続した座標を取る最終座標を越えようとしていたら
                                int drawIndex_raw_2 = stepIndex(drawIndex_raw, stepDirection, geometry.Length, ref hasPassedTable);
                                // Thinning: later pen-down points are passed over while
                                // MyMath.Sign finds no change of direction, or while the run from
                                // the current point is shorter than ROUND_DRAW_MIN_LENGTH_MM. The
                                // first point where the direction changes over at least that
                                // length ends the run. If the turn there exceeds ONCE_PENUP_DIR
                                // degrees, the corner point is pushed followed by a pen-up copy of
                                // it. A pen-up or visited point also ends the run.
                                if (drawIndex_raw_2 < 0 || geometry[drawIndex_raw_2].penUp)
                                {
                                    break;
                                }

                                //直近の点で最終点間引き判断
                                double newTheta = atan(geometry[drawIndex_raw].p, geometry[drawIndex_raw_2].p);

                                //方向が同じなら飛ばす飛ばさないかをを判定する


                                //直線判断迫るのに成功場合は除く
                                if (MyMath.Sign(Math.Abs(rootTheta - newTheta)) != 0 && (hypot(geometry[drawIndex].p, geometry[drawIndex_raw_2].p) >= ROUND_DRAW_MIN_LENGTH_MM))
                                {
                                    // The angle difference in degrees is folded into 0..180, so
                                    // 350 becomes 10.
                                    double deltaDir = Math.Abs(rootTheta - newTheta) / Math.PI * 180;

                                    if (deltaDir > 180)
                                    {
                                        //180より曲がっていたら360から減産して戻した値を方向とする
                                        deltaDir = 360 - deltaDir;
                                    }
                                    if (deltaDir > ONCE_PENUP_DIR)
                                    {
                                        //再スキップ
                                        Console.WriteLine("dir:" + deltaDir.ToString());

                                        //先に中継点を作る
                                        Line.PutPoint cp = geometry[drawIndex_raw].Clone();
                                        //ターゲットに追加
                                        geometryStack.Add(geometry[drawIndex_raw]);

                                        //追加点しペンオフにする
                                        cp.penUp = true;
                                        geometryStack.Add(cp);
                                    }

                                    //状態を進める
                                    stepCounter--;
                                    drawIndex_raw = drawIndex_raw_2;


                                    
                                    break;
                                }
                                if(drawAbortCheck()){//描画キャンセル
                                    break;
                                }

                                //状態を進める
                                stepCounter--;
                                drawIndex_raw = drawIndex_raw_2;
                            }

                            //更新した値を演出する
                            geometryStack.Add(geometry[drawIndex_raw]);
                            // The end of the run becomes the next start, so the stack holds the
                            // ends of each run rather than every point.
                            drawIndex = drawIndex_raw;//飛ばすわよ 間引き処理で成功
                            if(drawAbortCheck()){//描画キャンセル
                                break;
                            }

                        }
                    }

                    // p tracks the position at the start of the current segment and is used to
                    // measure the incoming direction.
                    p = new Point(gpos.X, gpos.Y);

                    for (int j = 0; j < geometryStack.Count - 1; j++)
                    {

                        int geoIndex = j + 1;

                        // Any pair touching a pen-up point is travel only. The pen is lifted once,
                        // if it was down.
                        if (geometryStack[j].penUp || geometryStack[geoIndex].penUp)
                        {
                            if (!standByPenUp)
                            {
                                standByPenUp = true;
                                //ペンを上げろ上がれ
                                setPenUDCommand(true, 0, 0, 0, true);
                            }

                        }
                        else
                        {
                            try{

                                // The pen is up, so the robot first travels to the segment's
                                // start. It turns by the shortest angle; if that is 90 degrees or
                                // more, it turns the other way by the remainder and drives
                                // backwards. A required turn of 150 degrees becomes −30 degrees
                                // and a reverse drive.
                                if (standByPenUp)
                                {

                                    bool isDriveBackward = false;

                                    //ペンを下ろすための進行方向への回転を行う
                                    double rotateDirection = Math.Atan2((geometryStack[j].p.Y - gpos.Y), (geometryStack[j].p.X - gpos.X)) - gpos.Dir;
                                    
                                    //最短ルート探索
                                    rotateDirection = (rotateDirection % (Math.PI * 2));
                                    // Brings the turn into −pi..pi. After the modulo it lies
                                    // within ±2 pi, and a value such as 4 rad becomes about −2.28
                                    // rad.
                                    if (Math.Abs(rotateDirection) > Math.PI)
                                    {
                                        //絶対値が180賢立つ値を加算すれば回転方向は切り替わるはず
                                        if (rotateDirection < 0)
                                        {
                                            rotateDirection = Math.PI * 2 + rotateDirection;
                                        }
                                        else
                                        {
                                            rotateDirection = rotateDirection - (Math.PI * 2);
                                        }
                                    }

                                    if (Math.Abs(rotateDirection) >= Math.PI / 2)
                                    {
                                        isDriveBackward = true;
                                        if (MyMath.Sign(rotateDirection) > 0)
                                        {
                                            rotateDirection -= Math.PI;
                                        }
                                        else
                                        {
                                            rotateDirection += Math.PI;
                                        }
                                    }

                                    //まず回転して

                                    waitUntilEndDrivePoint(0, rotateDirection, ref gpos, gpos.X, gpos.Y);
                                    
                                    //描画中心に戻しておく
                                    p = new Point(gpos.X, gpos.Y);
                                    //ターゲット方向に向けたのでいきます

                                    double rDir = hypot(new Point(gpos.X, gpos.Y), new Point(geometryStack[j].p.X, geometryStack[j].p.Y));
                                    // Backward travel is a negative length; the turn above was
                                    // already chosen for it.
                                    if (isDriveBackward)
                                    {
                                        rDir = -rDir;
                                    }

                                    waitUntilEndDrivePoint(rDir, 0, ref gpos, geometryStack[j].p.X, geometryStack[j].p.Y);

                                    //ターゲットへの方向を求める、回転して終了する
                                    Point target = new Point(
                                        geometryStack[geoIndex].p.X - gpos.X,
                                        geometryStack[geoIndex].p.Y - gpos.Y);

                                    // Turns in place to face the segment's end before the pen goes
                                    // down, so drawing starts along the segment.
                                    rotateDirection = (Math.Atan2(target.Y, target.X) - gpos.Dir) % (Math.PI * 2);
                                    if (Math.Abs(rotateDirection) > Math.PI)
                                    {
                                        //絶対値が180賢立つ値を加算すれば回転方向は切り替わるはず
                                        if (rotateDirection < 0)
                                        {
                                            rotateDirection = Math.PI * 2 + rotateDirection;
                                        }
                                        else
                                        {
                                            rotateDirection = rotateDirection - (Math.PI * 2);
                                        }
                                    }

                                    double additionalAngle = 0;

                                    waitUntilEndDrivePoint(0, rotateDirection+ additionalAngle, ref gpos, gpos.X, gpos.Y);

                                    gpos.Dir -= additionalAngle;//該当値はベクトルに対してゼロだから。

                                    //後から移動量を追加すると回転にたいして滑る(だいぶ…)

                                    p.X = gpos.X;
                                    p.Y = gpos.Y;

                                    //ペンを書き込みが開始できたらイイネ
                                    setPenUDCommand(false, penColor.R, penColor.G, penColor.B,false);
                                }
                                

                                //目標に座標をセットして
                                Point tgPoint = new Point(geometryStack[geoIndex].p.X, geometryStack[geoIndex].p.Y);
                                // The turn for this segment starts from the negative of the
                                // heading error that the previous simulated move left in diff.th.
                                // It then adds the angle between the incoming direction, from p to
                                // the pose, and the direction to the target. When the point after
                                // the target is also pen-down, the mean of this angle and the next
                                // one is added instead.
                                double rotateDirection2 = -(gpos.diff.th);

                                //ターゲットが方向を変化したら補正を加える
                                Point vec1 = new Point(gpos.X - p.X, gpos.Y - p.Y);
                                Point vec2;
                                double centerAngle;

                                vec2 = new Point(tgPoint.X - gpos.X, tgPoint.Y - gpos.Y);
                                // Right after the pen goes down, p equals the pose, so the
                                // incoming vector has zero length and getTheteFromDotAndCross
                                // yields 0.
                                centerAngle = getTheteFromDotAndCross(vec1, vec2);

                                if ((j + 2) < geometryStack.Count && geometryStack[j + 2].penUp == false)
                                {
                                    //先読みで中央値とれば綺麗に書けるよん
                                    //2つしたの場所をその点を通過する点までの最短距離を持つ円に吸い込まれます
                                    Point vec3 = new Point(geometryStack[j + 2].p.X - geometryStack[geoIndex].p.X, geometryStack[j + 2].p.Y - geometryStack[geoIndex].p.Y);
                                    double centerAngleNext = getTheteFromDotAndCross(vec2, vec3);
                                    rotateDirection2 += (centerAngle + centerAngleNext) / 2;
                                }
                                else
                                {
                                    rotateDirection2 += centerAngle;
                                }

                                p.X = gpos.X;
                                p.Y = gpos.Y;

                                // Straight distance to the target, used as the arc length below.
                                double hy = hypot(new Point(gpos.X, gpos.Y), new Point(geometryStack[geoIndex].p.X, geometryStack[geoIndex].p.Y));


                                double radPerSec = rotateDirection2;
                                double absRadPerSec = radPerSec;

                                //1周以上していたら:3.14の30パーセント=> 800マイクロ秒間に回転する角度
                                int over2Pi = MyMath.Sign(Math.Abs(absRadPerSec) - Math.PI);

                                if (MyMath.Sign(radPerSec) == 0)
                                {
                                    //回転しない場合は移動だけ
                                    waitUntilEndDrivePoint(hy, radPerSec, ref gpos, geometryStack[geoIndex].p.X, geometryStack[geoIndex].p.Y);
                                }
                                else
                                {
                                    // A turn larger than pi in size is replaced by the equivalent
                                    // turn the other way: 5 rad becomes −(2 pi − 5), about −1.28
                                    // rad.
                                    if (over2Pi > 0)
                                    {
                                        absRadPerSec = -MyMath.Sign(absRadPerSec) * ((Math.PI * 2) - Math.Abs(absRadPerSec));
                                    }

                                    //移動待機するのを移動コマンドの後ろに移動
                                    double stepHy = Math.Abs((hy / absRadPerSec) * absRadPerSec);//半径をどうやって定義するか、0~22この間なんで。アボートさせると曲線の定義がおかしくなるね
                                    double deltaTheta = absRadPerSec % (Math.PI * 2);
                                    // The arc is simulated with stepX as the tolerance. If its end
                                    // lands more than stepX from the target, nothing is queued,
                                    // and the code below turns in place and drives straight
                                    // instead.
                                    if (!waitUntilEndDrivePoint(stepHy, deltaTheta, ref gpos, geometryStack[geoIndex].p.X, geometryStack[geoIndex].p.Y, stepX))
                                    {

                                        double rj = (Math.Atan2((geometryStack[geoIndex].p.Y - gpos.Y), (geometryStack[geoIndex].p.X - gpos.X)) - gpos.Dir) % (Math.PI * 2);
                                        if (Math.Abs(rj) > Math.PI)
                                        {
                                            //絶対値が180賢立つ値を加算すれば回転方向は切り替わるはず
                                            if (rj < 0)
                                            {
                                                rj = Math.PI * 2 + rj;
                                            }
                                            else
                                            {
                                                rj = rj - (Math.PI * 2);
                                            }
                                        }

                                        // This fallback lifts the pen around the in-place turn
                                        // only when the turn exceeds ONCE_PENUP_DIR degrees, then
                                        // lowers it again with the same colour.
                                        bool isChangeClockWise = (((Math.Abs(rj) / (Math.PI) * 180) > ONCE_PENUP_DIR));

                                        if (isChangeClockWise)
                                        {
                                            setPenUDCommand(true, penColor.R, penColor.G, penColor.B, false);
                                        }
                                        waitUntilEndDrivePoint(0, rj, ref gpos, gpos.X, gpos.Y);

                                        if (isChangeClockWise)
                                        {
                                            setPenUDCommand(false, penColor.R, penColor.G, penColor.B, false);
                                        }

                                        waitUntilEndDrivePoint(hypot(new Point(gpos.X, gpos.Y), new Point(geometryStack[geoIndex].p.X, geometryStack[geoIndex].p.Y)), 0, ref gpos, geometryStack[geoIndex].p.X, geometryStack[geoIndex].p.Y);
                                    }
                                }
                                // Pen-down targets leave standByPenUp false, so the next segment
                                // continues without the approach turn.
                                standByPenUp = geometryStack[geoIndex].penUp;
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e.Message);
                            }
                        }

                    }

                    // Each line ends with the pen up; this call takes the default isLED of true.
                    if (!standByPenUp)
                    {
                        setPenUDCommand(true, 0, 0, 0);
                    }

                    if (drawAbortCheck())//描画キャンセル
                    {
                        break;
                    }
                }

                // All queued commands go out here, after the last line or an abort. Then the
                // polling loop is released and the drawing state is cleared.
                setEndCommand();
                flushSencCmd();
                moveRobot.cmdSendStatusFlag = false;

                this.lines = null;
                _isDrawing = false;
                return;
            });
        }

        //ベクトルの成す角
        private double getTheteFromDotAndCross(Point vec1, Point vec2)
        {
            // Signed angle from vec1 to vec2 in −pi..pi. Acos of the normalised dot product gives
            // its size, and the sign of the cross product gives its direction, counterclockwise
            // positive. (1,0) to (0,1) gives +pi/2; (1,0) to (0,−1) gives −pi/2.
            double len = Math.Sqrt((vec1.X * vec1.X + vec1.Y * vec1.Y));
            double vec1Nx = vec1.X / len;
            double vec1Ny = vec1.Y / len;
            len = Math.Sqrt((vec2.X * vec2.X + vec2.Y * vec2.Y));
            double vec2Nx = vec2.X / len;
            double vec2Ny = vec2.Y / len;
            double thRad = Math.Acos(vec1Nx * vec2Nx + vec1Ny * vec2Ny);

            // A zero-length vector makes the division NaN, and a dot product pushed past 1 by
            // rounding makes Acos return NaN; both are treated as no turn.
            if (Double.IsNaN(thRad))
            {
                thRad = 0;
            }
            else if (MyMath.Sign((vec1Nx * vec2Ny) - (vec1Ny * vec2Nx)) < 0)
            {
                thRad = -thRad;
            }
            return thRad;
        }

        public bool isDrawing()
        {
            return _isDrawing;
        }

        /// <summary>
        /// Index of the line being planned. It keeps its last value after drawing ends.
        /// </summary>
        public int getDrawingLineIndex()
        {
            return _drawingLineIndex;
        }

        /// <summary>
        /// Returns a new Point with the current x and y; dir is not included.
        /// </summary>
        public Point getRobotPos()
        {
            return new Point(x, y);
        }

        // 2つの点の間の距離を求める
        private static double hypot(Point sp, Point ep)
        {
            // Euclidean distance: (0,0) to (3,4) is 5.
            double dx = sp.X - ep.X;
            double dy = sp.Y - ep.Y;

            return Math.Sqrt(dx * dx + dy * dy);
        }

        private static double atan(Point sp, Point ep)
        {
            // Direction of sp as seen from ep, from Atan2 of sp minus ep: sp (0,1) and ep (0,0)
            // give pi/2. The thinning calls it with (earlier, later), so both angles it compares
            // point backwards along the path and their difference is unaffected.
            double dx = sp.X - ep.X;
            double dy = sp.Y - ep.Y;

            return Math.Atan2(dy, dx);
        }

        private void button2_Click(object sender, RoutedEventArgs e)
        {
            // With neither option checked, nothing is requested.
            if (radioButtonLiner.IsChecked == true)
            {
                //直線
                setMove(tgLen, tgDir, MoveRobot.MoveType.Liner);
            }
            else if (radioButtonRadius.IsChecked == true)
            {
                //曲線
                setMove(tgLen, tgDir, MoveRobot.MoveType.Radius);
            }
        }

        /// <summary>
        /// Raises the event on the calling thread. The constructor subscribes
        /// PropertyChangedCallBack in addition to any bindings.
        /// </summary>
        private void NotifyPropertyChanged(string propertyName = "")
        {
            if (this.PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }


        /// <summary>
        /// Hover state only changes appearance; the connection itself flips on the left-button
        /// release in toggleSw_MouseUp.
        /// </summary>
        private void toggleSw_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            {
                connectSw.isHover = true;
            }
        }

        private void toggleSw_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            connectSw.isHover=true;
        }

        private void toggleSw_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            connectSw.isHover=false;
        }

        private void toggleSw_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            {
                // Flipping comm makes the polling loop start a session, or end the current one
                // after its pass.
                comm = !comm;
                connectSw.isHover = false;
            }
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {

        }

        private void caribration_Click(object sender, RoutedEventArgs e)
        {
            // Opens the calibration dialog modally with the current values. On OK the new values
            // are used at once for every millimetre/count conversion and are flagged for writing
            // to the robot.
            nanoRoverCarib win=new nanoRoverCarib(this, WHEEL_WIDTH,WHEEL_ARC_LENGTH);
            if (win.ShowDialog() == true)
            {
                WHEEL_WIDTH = win.wheelDepth;
                WHEEL_ARC_LENGTH = win.wheelArcLength;
                //校正が終わったとき
                updateRobotWheelParam();//ロボットの校正値を変更する
            }
        }

        private void PropertyChangedCallBack(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {

            }
        }

        /// <summary>
        /// Minimum run length, in millimetres, before a change of direction ends a thinned run.
        /// </summary>
        public static double ROUND_DRAW_MIN_LENGTH_MM = 2;
        /// <summary>
        /// Turn in degrees above which drawing lifts the pen at a corner.
        /// </summary>
        public static double ONCE_PENUP_DIR = 60;

        /// <summary>
        /// Factor applied to line colours before they are sent as LED colours.
        /// </summary>
        public static double LED_BRIGHTNESS_GAIN = 0.2;

        /// <summary>
        /// Request record shared by the screen, the polling loop and the drawing task; the screen
        /// and the loop change moveStatus under lock(moveRobot). moveStatus goes from CanRun to
        /// RunRequest (set by setMove), then Running, CompleteRun and back to CanRun. AbortRequest
        /// joins this cycle at CompleteRun.
        /// </summary>
        public class MoveRobot
        {
            public bool isPenUp;
            /// <summary>
            /// Set by updateRobotWheelParam and cleared by the loop after both "S" writes.
            /// </summary>
            public bool isUpdateWheelParameter;
            public bool penStatusChgFlag;
            public double len;
            /// <summary>
            /// Angle in radians, converted from degrees by setMove; len is in millimetres.
            /// </summary>
            public double dir;
            /// <summary>
            /// Raw counts for a DirectEnc request.
            /// </summary>
            public int tgEncL;
            public int tgEncR;
            /// <summary>
            /// Starts at CanRun, so a request can be accepted before any connection; the loop acts
            /// on it once a session is running.
            /// </summary>
            public MoveStatus moveStatus = MoveStatus.CanRun;
            public MoveType moveType = MoveType.Liner;
            public string sendcmd;
            //送信中は、ロボットが直接コマンドを受け入れられないので、一旦保留
            public bool cmdSendStatusFlag = false;
            /// <summary>
            /// Set by the polling loop when it sees cmdSendStatusFlag and stands aside. The drawing
            /// task waits for it before using the port.
            /// </summary>
            public bool standbyWrite = false;
            public enum MoveStatus
            {
                CanRun,//動作可能
                RunRequest,//動作リクエスト
                AbortRequest,//中止リクエスト
                Running,//動作中
                CompleteRun,//動作完了
            };
            /// <summary>
            /// Liner turns in place, then drives straight as a second move. Radius sends one
            /// combined move, and the loop also switches requests to it to mean that the next idle
            /// pass completes them. DirectEnc uses counts given by the caller.
            /// </summary>
            public enum MoveType
            {
                Liner,
                Radius,
                DirectEnc,
            };
        }

        /// <summary>
        /// Local mirror of the robot's 256-byte register space, with multi-byte values
        /// little-endian. The setValue methods also set a dirty flag per byte, so writeExeMemMap
        /// sends only changed bytes; setReadValue stores a byte read from the robot without marking
        /// it. Beyond the array's own bounds check there is none, so a 4-byte access needs addr + 3
        /// below 256.
        /// </summary>
        public class NanoRoverMemMap
        {

            public const int MEMMAP_SIZE = 256;
            public const int MU16_SYSNAME = 0;
            public const int MU16_FIRMREV = 2;
            public const int MU32_TRIPTIME = 4;
            public const int MU8_MODE = 13;
            public const int MU16_POWOFF_T = 14;
            public const int MU8_O_EN = 16;
            public const int MU8_TRIG = 17;
            public const int MU16_SD_VI = 18;
            public const int MU16_OD_DI = 20;
            public const int MU16_SPD_T0 = 22;
            public const int MU16_MOVE_T0 = 24;
            public const int MS16_FB_PG0 = 32;
            public const int MS16_FB_PG1 = 34;
            public const int MU16_FB_ALIM0 = 36;
            public const int MU16_FB_ALIM1 = 38;
            public const int MU16_FB_DLIM0 = 40;
            public const int MU16_FB_DLIM1 = 42;
            public const int MU16_FB_OLIM0 = 44;
            public const int MU16_FB_OLIM1 = 46;
            public const int MU16_FB_PCH0 = 48;
            public const int MU16_FB_PCH1 = 50;
            public const int MS32_T_POS0 = 64;
            public const int MS32_T_POS1 = 68;
            public const int MS32_A_POS0 = 72;
            public const int MS32_A_POS1 = 76;
            public const int MS16_T_OUT0 = 80;
            public const int MS16_T_OUT1 = 82;
            public const int MS16_T_OUT2 = 84;
            public const int MS32_M_POS0 = 96;
            public const int MS32_M_POS1 = 100;
            public const int MS16_M_SPD0 = 104;
            public const int MS16_M_SPD1 = 106;
            public const int MS16_M_OUT0 = 108;
            public const int MS16_M_OUT1 = 110;
            public const int MU16_M_DI = 126;
            public const int MS32_WP_PX = 128;
            public const int MS32_WP_PY = 132;
            public const int MS16_WP_TH = 136;
            public const int MU16_M_VI = 144;
            public const int MS32_P_DIS = 160;
            public const int MS16_P_RAD = 164;
            public const int MS16_P_ACC = 166;
            public const int MS16_P_SPD = 168;
            public const int MU8_P_STTS = 170;
            public const int MS16_S_XS = 172;
            public const int MS16_S_ZS = 174;
            public const int MS32_P_PX0 = 176;
            public const int MS32_P_PX1 = 180;
            public const int MS32_P_PX2 = 184;
            public const int MS32_P_PX3 = 188;
            public const int MS32_P_PY0 = 192;
            public const int MS32_P_PY1 = 196;
            public const int MS32_P_PY2 = 200;
            public const int MS32_P_PY3 = 204;
            public const int MS16_P_TH0 = 208;
            public const int MS16_P_TH1 = 210;
            public const int MS16_P_TH2 = 212;
            public const int MS16_P_TH3 = 214;
            public const int MS32_P_PXIN = 216;
            public const int MS32_P_PYIN = 220;
            public const int MS16_P_THIN = 224;
            public const int MU8_P_TOP = 226;
            public const int MU8_P_BTM = 227;
            public const int MU8_P_NOW = 228;
            public const int MU8_A_EN = 240;
            public const int MU8_PEN_SW = 241;
            public const int MU16_A_PCTR = 242;
            public const int MU8_TRIG2 = 244;
            /// <summary>
            /// The constants above are byte addresses into this array.
            /// </summary>
            private byte[] memmap = new byte[MEMMAP_SIZE];
            private bool[] memmapFlag = new bool[MEMMAP_SIZE];
            public byte getValueUB(int addr)
            {
                return memmap[addr];
            }
            public sbyte getValueSB(int addr)
            {
                return (sbyte)memmap[addr];
            }
            public ushort getValueUW(int addr)
            {
                // Byte 0x34 at addr and 0x12 at addr + 1 give 0x1234.
                return ((ushort)((memmap[addr]) | (memmap[addr + 1] << 8)));
            }
            public short getValueSW(int addr)
            {
                return ((short)((memmap[addr]) | (memmap[addr + 1] << 8)));
            }
            public uint getValueUL(int addr)
            {
                return ((uint)((memmap[addr]) | ((uint)(memmap[addr + 1] << 8)) | ((uint)(memmap[addr + 2] << 16)) | ((uint)(memmap[addr + 3] << 24))));
            }
            /// <summary>
            /// Bytes 9B FC FF FF give −869.
            /// </summary>
            public int getValueSL(int addr)
            {
                return ((int)((memmap[addr]) | (memmap[addr + 1] << 8) | (memmap[addr + 2] << 16) | (memmap[addr + 3] << 24)));
            }
            
            public bool getMemmapFlag(int addr)
            {
                return memmapFlag[addr];
            }
            public void setMemmapFlag(int addr,bool flag)
            {
                memmapFlag[addr] = flag;
            }


            /// <summary>
            /// Stores without setting the dirty flag.
            /// </summary>
            public void setReadValue(int addr, byte val)
            {
                memmap[addr] = val;
            }
            //書き込みフラグを立ててあげましょう
            public void setValueUB(int addr, byte val)
            {
                memmap[addr] = val;
                memmapFlag[addr] = true;
            }
            public void setValueSB(int addr, sbyte val)
            {
                memmap[addr] = (byte)(val & 0xff);
                memmapFlag[addr] = true;
            }
            public void setValueUW(int addr, ushort val)
            {
                memmap[addr] = (byte)(val & 0xff);
                memmap[addr + 1] = (byte)((val >> 8) & 0xff);
                memmapFlag[addr] = true;
                memmapFlag[addr + 1] = true;
            }
            public void setValueSW(int addr, short val)
            {
                // The cast to ushort keeps the bit pattern, so −1 is stored as FF FF.
                ushort val2 = (ushort)val;
                memmap[addr] = (byte)(val2 & 0xff);
                memmap[addr + 1] = (byte)((val2 >> 8) & 0xff);
                memmapFlag[addr] = true;
                memmapFlag[addr + 1] = true;
            }
            public void setValueUL(int addr, uint val)
            {
                memmap[addr] = (byte)(val & 0xff);
                memmap[addr + 1] = (byte)((val >> 8) & 0xff);
                memmap[addr + 2] = (byte)((val >> 16) & 0xff);
                memmap[addr + 3] = (byte)((val >> 24) & 0xff);
                memmapFlag[addr] = true;
                memmapFlag[addr + 1] = true;
                memmapFlag[addr + 2] = true;
                memmapFlag[addr + 3] = true;
            }
            public void setValueSL(int addr, int val)
            {
                // Same for 32 bits: −869 is stored as 9B FC FF FF.
                uint val2 = (uint)val;
                memmap[addr] = (byte)(val2 & 0xff);
                memmap[addr + 1] = (byte)((val2 >> 8) & 0xff);
                memmap[addr + 2] = (byte)((val2 >> 16) & 0xff);
                memmap[addr + 3] = (byte)((val2 >> 24) & 0xff);
                memmapFlag[addr] = true;
                memmapFlag[addr + 1] = true;
                memmapFlag[addr + 2] = true;
                memmapFlag[addr + 3] = true;
            }
        }


        string[] getSerialPortList()
        {
            // Lists COM names that belong to USB serial devices. Every Plug and Play entity is
            // read through WMI and its name printed, and names containing "USB Serial Port (COM"
            // are matched against the system's port names. The match includes the parentheses, so
            // COM1 does not match a device on COM10. The order follows the WMI enumeration, and
            // the caller uses the first entry.
            string[] portnames = System.IO.Ports.SerialPort.GetPortNames();
            List<string> usbPortList = new List<string>();
            foreach (System.Management.ManagementObject obj in new System.Management.ManagementClass("Win32_PnPEntity").GetInstances())
            {
                string name = (string)obj.GetPropertyValue("Name");
                Console.WriteLine(name);
                if (!String.IsNullOrEmpty(name))
                {
                    if (name.Contains("USB Serial Port (COM"))
                    {
                        foreach(string str in portnames)
                        {
                            if (name.Contains("(" + str + ")"))
                            {
                                usbPortList.Add(str);
                                break;
                            }
                        }
                        
                    }
                }
            }

            return usbPortList.ToArray();

        }
    }
}
