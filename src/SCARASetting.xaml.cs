/*
 * Dialog window that edits an x, y position and an integer rad, with its controls bound to its own
 * properties. The constructor makes the window its own DataContext and then copies the passed
 * values into those properties, whose setters raise PropertyChanged so the bound controls show
 * them. The OK button sets a true dialog result only when neither the x nor the y text box has a
 * binding validation error.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace nanoRoverMath
{
    /// <summary>
    /// SCARASetting.xaml の相互作用ロジック
    /// </summary>
    public partial class SCARASetting : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        // プロパティの変更をUIに通知する
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private double _x;
        public double x
        {
            get
            {
                return _x;
            }
            set
            {
                _x = value;
                // CallerMemberName supplies "x" here, so only the binding for x refreshes.
                NotifyPropertyChanged();
            }
        }

        private double _y;
        public double y
        {
            get
            {
                return _y;
            }
            set
            {
                _y = value;
                NotifyPropertyChanged();
            }
        }

        private int _rad;
        public int rad
        {
            get
            {
                return _rad;
            }
            set
            {
                _rad = value;
                NotifyPropertyChanged();
            }
        }

        // ボタン処理
        private void buttonOK_Click(object sender, RoutedEventArgs e)
        {
            // These flags come from WPF binding validation on the text boxes, not from the
            // property values themselves.
            bool hasErrar1 = Validation.GetHasError(textBoxX);
            bool hasErrar2 = Validation.GetHasError(textBoxY);

            // エラー チェックするとき
            if (hasErrar1)
            {
                textBoxX.Focus();
                textBoxX.SelectAll();
                MessageBox.Show(Properties.Resources.scaraCarib_Error1, Properties.Resources.scaraCarib_DlgTitle, MessageBoxButton.OK, MessageBoxImage.Stop);
            }
            // The two checks are independent, so with both boxes invalid two messages appear in
            // turn and focus ends on textBoxY.
            if (hasErrar2)
            {
                textBoxY.Focus();
                textBoxY.SelectAll();
                MessageBox.Show(Properties.Resources.scaraCarib_Error2, Properties.Resources.scaraCarib_DlgTitle, MessageBoxButton.OK, MessageBoxImage.Stop);
            }
            // エラーがなければ閉じる
            if (!hasErrar1 && !hasErrar2)
            {
                // Setting DialogResult on a window shown with ShowDialog also closes it; when
                // either check fails the dialog stays open.
                this.DialogResult = true;
            }
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public SCARASetting(double x, double y, int rad)
        {
            InitializeComponent();

            // ウィンドウのプロパティ
            DataContext = this;
            PropertyChanged += OnPropertyChanged;

            // 入力値
            this.x = x;
            // These assignments come after DataContext is set, so each setter's notification
            // reaches controls that are already bound.
            this.y = y;
            this.rad = rad;
        }
    }
}
