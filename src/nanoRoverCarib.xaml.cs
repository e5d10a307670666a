/*
 * Calibration dialog that edits wheelDepth and wheelArcLength and can drive a pen-carrying robot
 * through the parent control in a test run. The test run is a state machine held in testrunStatus
 * and advanced by a 100 ms DispatcherTimer tick. In each state the tick waits until the parent
 * reports the robot ready or the pen change finished, then issues one pen or encoder-move command
 * and moves to the next state. Button handlers only change the state, so every device call is made
 * from the tick. Each state change notifies the bindings on testRunBtnString and isNoTestRuning,
 * and the window refuses to close while a test is running.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace nanoRoverMath
{
    /// <summary>
    /// nanoRoverCarib.xaml の相互作用ロジック
    /// </summary>
    public partial class nanoRoverCarib : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        // 試験走行状態
        private enum TESTRUN_STATUS
        {
            NO_TEST = 0,
            LINE_PD = 1,
            LINE_RUN = 2,
            LINE_PU = 3,
            CIRCLE_PD = 4,
            CIRCLE_RUN = 5,
            CIRCLE_PU = 6,
            ABORT = 7,
        };
        // 試験走行の直線距離
        private const double TESTRUN_LINE_LENGTH_MM = 100.0;
        // 試験走行の円弧半径
        private const double TESTRUN_CIRCLE_RADIUS = 30.0;
        /// <summary>
        /// This is the current test-run step. It is read and written only through testrunStatus, so
        /// the dependent display properties are always notified.
        /// </summary>
        private TESTRUN_STATUS _testrunStatus;

        private double _wheelDepth;
        public double wheelDepth
        {
            get
            {
                return _wheelDepth;
            }
            set
            {
                _wheelDepth = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Dividing ENC_ROUND_COUNT by this value gives encoder pulses per mm for every move in the
        /// test run.
        /// </summary>
        private double _wheelArcLength;
        // 車輪のエンコーダの周長
        public double wheelArcLength
        {
            get
            {
                return _wheelArcLength;
            }
            set
            {
                _wheelArcLength = value;
                NotifyPropertyChanged();
            }
        }

        private UserControlNanoRover parent { get; set; }

        /// <summary>
        /// This is true only in NO_TEST, and it also decides whether Window_Closing lets the window
        /// close.
        /// </summary>
        public bool isNoTestRuning
        {
            get
            {
                return testrunStatus == TESTRUN_STATUS.NO_TEST;
            }
        }

        public string testRunBtnString
        {
            get
            {
                if (testrunStatus == TESTRUN_STATUS.NO_TEST)
                    return Properties.Resources.nanoCarib_ExecText1;
                else
                    return Properties.Resources.nanoCarib_ExecText2;

            }
        }

        private DispatcherTimer dispatcherTimer;
        /// <summary>
        /// The setter notifies the two derived properties rather than itself, because only they are
        /// exposed to bindings.
        /// </summary>
        private TESTRUN_STATUS testrunStatus
        {
            get
            {
                return _testrunStatus;
            }
            set
            {
                _testrunStatus = value;
                NotifyPropertyChanged("testRunBtnString");
                NotifyPropertyChanged("isNoTestRuning");
            }
        }

        // プロパティの変更をUIに通知する
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        // コンストラクタ
        public nanoRoverCarib(UserControlNanoRover parent, double wheelDepth, double wheelArcLength)
        {
            // These values are assigned before InitializeComponent, when PropertyChanged has no
            // subscribers yet, so the bindings read them when DataContext is set.
            this.wheelDepth = wheelDepth;
            this.wheelArcLength = wheelArcLength;
            this.InitializeComponent();

            // ローカルプロパティを使用させる
            this.DataContext = this;

            // 親情報を格納
            this.parent = parent;

            // タイマを設定しデバイス操作時はタイマイベントで行わないとタッチパネルでハングアップする
            this.dispatcherTimer = new DispatcherTimer(DispatcherPriority.Normal);
            // The 100 ms interval sets how often the state machine polls the robot.
            this.dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
            this.dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            this.dispatcherTimer.Start();
        }

        // タイマイベント
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // ロボットと通信途絶した場合は終了
            if (parent.comm == false)
            {
                // The timer is stopped before the message box, whose message loop would otherwise
                // keep firing ticks.
                dispatcherTimer.Stop();
                // 通信エラーを伝えて終了する
                MessageBox.Show(Properties.Resources.nanoCarib_CommunicationErrorText, this.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                // 試験走行を強制停止状態に設定する
                testrunStatus = TESTRUN_STATUS.NO_TEST;
                // testrunStatus was set back to NO_TEST just above, so Window_Closing does not
                // cancel this close.
                this.DialogResult = false;
                this.Close();
                return;
            }

            // Each case issues at most one command and advances only when its readiness check
            // passes; otherwise the same state is tried again on the next tick.
            switch (testrunStatus)
            {
                case TESTRUN_STATUS.NO_TEST:
                    break;
                case TESTRUN_STATUS.LINE_PD:
                    // ペン下げ可能なら
                    if (parent.isCanRunRobot() == true)
                    {
                        // The pen command starts here. LINE_RUN then waits until
                        // getPenStatusChgFlag reports that the change is complete.
                        parent.setPenStatus(false);
                        // ペン下げ状態にする
                        testrunStatus = TESTRUN_STATUS.LINE_RUN;
                    }
                    break;
                case TESTRUN_STATUS.LINE_RUN:
                    // ペン下げ状態になったら
                    if (parent.getPenStatusChgFlag() == false)
                    {
                        // 1mmあたりのエンコーダパルス数を求める
                        double encMM = UserControlNanoRover.ENC_ROUND_COUNT / wheelArcLength;
                        // TESTRUN_LINE_LENGTH_MM進むエンコーダパルス数を求める
                        int left = (int)(TESTRUN_LINE_LENGTH_MM * encMM);
                        // The two wheels get the same count with opposite signs. For example, with
                        // ENC_ROUND_COUNT 1000 and wheelArcLength 200, encMM is 5 and the wheels
                        // get +500 and −500. The int casts drop any fraction.
                        int right = (int)(TESTRUN_LINE_LENGTH_MM * encMM * -1);
                        parent.setMoveEncDirect(left, right);

                        // ペンを上げる
                        testrunStatus = TESTRUN_STATUS.LINE_PU;
                    }
                    break;
                case TESTRUN_STATUS.LINE_PU:
                    // ペン上げ可能なら
                    if (parent.isCanRunRobot() == true)
                    {
                        parent.setPenStatus(true);
                        // 次のチェックを行うか問い合わせる
                        // The timer pauses while a message box is open, so no tick runs this step
                        // again behind it.
                        dispatcherTimer.Stop();
                        if (MessageBox.Show(String.Format(Properties.Resources.nanoCarib_RunText2, TESTRUN_CIRCLE_RADIUS), this.Title, MessageBoxButton.OKCancel, MessageBoxImage.Information) == MessageBoxResult.OK)
                            testrunStatus = TESTRUN_STATUS.CIRCLE_PD;
                        else
                            // 試験走行終了
                            testrunStatus = TESTRUN_STATUS.NO_TEST;
                        dispatcherTimer.Start();
                    }
                    break;
                case TESTRUN_STATUS.CIRCLE_PD:
                    // ペン上げ確認
                    if (parent.getPenStatusChgFlag() == false)
                    {
                        // Unlike LINE_PD, this state waits on getPenStatusChgFlag rather than
                        // isCanRunRobot. When the line test ran, that means waiting for the pen
                        // raise from LINE_PU to finish before lowering the pen again.
                        parent.setPenStatus(false);
                        testrunStatus = TESTRUN_STATUS.CIRCLE_RUN;
                    }
                    break;
                case TESTRUN_STATUS.CIRCLE_RUN:
                    if (parent.getPenStatusChgFlag() == false)
                    {
                        // 片輪で一周する距離
                        double r = wheelDepth * Math.PI * 2;
                        double encMM = UserControlNanoRover.ENC_ROUND_COUNT / wheelArcLength;
                        int left = 0;
                        // Only the right wheel is given a count; the left wheel gets 0. For
                        // example, with wheelDepth 30 the distance is 2π·30 ≈ 188.5, and with
                        // encMM 5 that is 942.48, which truncates to −942 pulses.
                        int right = -(int)(r * encMM);
                        parent.setMoveEncDirect(left, right);
                        testrunStatus = TESTRUN_STATUS.CIRCLE_PU;
                    }
                    break;
                case TESTRUN_STATUS.CIRCLE_PU:
                    // The pen is raised and completion is reported only once isCanRunRobot returns
                    // true after the circle move has been issued.
                    if (parent.isCanRunRobot() == true)
                    {
                        parent.setPenStatus(true);
                        dispatcherTimer.Stop();
                        MessageBox.Show(Properties.Resources.nanoCarib_RunText3, this.Title, MessageBoxButton.OK, MessageBoxImage.Information);
                        testrunStatus = TESTRUN_STATUS.NO_TEST;
                        dispatcherTimer.Start();
                    }
                    break;
                case TESTRUN_STATUS.ABORT:
                    // ABORT is also reached when validation fails with no test running, so in that
                    // case the stop message follows the parse error.
                    parent.stopMove();
                    parent.setPenStatus(true);
                    dispatcherTimer.Stop();
                    MessageBox.Show(Properties.Resources.nanoCarib_RnStopText, this.Title, MessageBoxButton.OK, MessageBoxImage.Information);
                    testrunStatus = TESTRUN_STATUS.NO_TEST;
                    dispatcherTimer.Start();
                    break;
            }
        }
        // パラメータチェック
        private bool validParams()
        {
            // This only checks that the text parses; the parsed value is discarded, and the test
            // run uses the wheelDepth and wheelArcLength properties.
            double tmp;
            if (!double.TryParse(textWHeelDepth.Text, out tmp))
            {
                MessageBox.Show(String.Format(Properties.Resources.nanoCarib_Error1, labelWHeelDepth.Text), this.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            if (!double.TryParse(textWHeelArcLength.Text, out tmp))
            {
                MessageBox.Show(String.Format(Properties.Resources.nanoCarib_Error1, labelWHeelArcLength.Text), this.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            return true;
        }

        // OKボタン
        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // パラメータチェック
            if (validParams() && MessageBox.Show(Properties.Resources.nanoCarib_ApplyText, this.Title, MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
            {
                this.DialogResult = true;
                this.Close();
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// This restores the parent's default values, and the setters notify the bound text boxes.
        /// </summary>
        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            // 初期値を代入する
            wheelDepth = UserControlNanoRover.DEFAULT_WHEEL_WIDTH;
            wheelArcLength = UserControlNanoRover.DEFAULT_WHEEL_ARC_LENGTH;
        }

        // テスト実行ボタン
        private void Test_Click(object sender, RoutedEventArgs e)
        {
            // While a run is in progress this button acts as a stop. Any state other than NO_TEST,
            // or invalid input, switches to ABORT, which the next tick handles.
            if ((testrunStatus != TESTRUN_STATUS.NO_TEST) || (!validParams()))
            {
                testrunStatus = TESTRUN_STATUS.ABORT;
                return;
            }

            // 実行OKか問い合わせる
            if (MessageBox.Show(String.Format(Properties.Resources.nanoCarib_RunText1, TESTRUN_LINE_LENGTH_MM, TESTRUN_CIRCLE_RADIUS, labelWHeelArcLength.Text, labelWHeelDepth.Text), this.Title, MessageBoxButton.OKCancel, MessageBoxImage.Information) == MessageBoxResult.OK)
            {
                // 直線のチェックを行うか
                if (MessageBox.Show(Properties.Resources.nanoCarib_RunText4, this.Title, MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                {
                    // 直線のチェック開始
                    testrunStatus = TESTRUN_STATUS.LINE_PD;
                }
                else
                {
                    // 直線のチェックをスキップして円のチェック開始
                    testrunStatus = TESTRUN_STATUS.CIRCLE_PD;
                }
            }
            else
            {
                // Declining the first prompt leaves the robot idle without sending it any command.
                testrunStatus = TESTRUN_STATUS.NO_TEST;
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // This blocks every close while a test runs, including the OK and Cancel buttons,
            // until the state returns to NO_TEST.
            if (isNoTestRuning == false)
                e.Cancel = true;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Stopping the timer here prevents further ticks from calling into parent after the
            // window has gone.
            dispatcherTimer.Stop();
        }
    }
}
