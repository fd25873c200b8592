/*
 * Dialog that edits the row limit, log level and debug mode in the shared connection values. The
 * constructor loads the current values, OK copies the controls back, and Cancel leaves the shared
 * values untouched.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using MultiCommon;
using SPCommon;

namespace SPBackup
{
    /// <summary>
    /// 詳細設定画面（取得件数・ログレベル・デバッグモード）
    /// </summary>
    public class SettingForm : Form
    {
        // 取得件数の上限（0 は最大値）
        private const int ROWLIMIT_MAX = 5000;

        private Label lblRowLimit;
        private NumericUpDown numericRowLimit;
        private Label lblLogLevel;
        private ComboBox comboLogLevel;
        private CheckBox checkDebug;
        private Button btnOK;
        private Button btnCancel;

        public SettingForm()
        {
            this.InitializeComponent();

            // 現在の設定値で開始する
            ConnectValues cv = GlobalConnectValues.connectValues;
            // Clamped because setting Value outside Minimum/Maximum throws; for example a stored
            // −5 shows as 0 and 9000 shows as 5000.
            this.numericRowLimit.Value = Math.Min(Math.Max(cv.RowLimit, 0), ROWLIMIT_MAX);
            this.comboLogLevel.SelectedIndex = Math.Min(Math.Max(cv.LogLevel, ConnectValues.LOGLEVEL_ERROR), ConnectValues.LOGLEVEL_DEBUG);
            this.checkDebug.Checked = cv.debugMode;
        }

        private void InitializeComponent()
        {
            this.lblRowLimit = new Label();
            this.numericRowLimit = new NumericUpDown();
            this.lblLogLevel = new Label();
            this.comboLogLevel = new ComboBox();
            this.checkDebug = new CheckBox();
            this.btnOK = new Button();
            this.btnCancel = new Button();
            ((System.ComponentModel.ISupportInitialize)this.numericRowLimit).BeginInit();
            this.SuspendLayout();

            this.lblRowLimit.Name = "lblRowLimit";
            this.lblRowLimit.Location = new Point(12, 15);
            this.lblRowLimit.Size = new Size(230, 20);
            this.lblRowLimit.Text = CultureControl.GetResString("FRM_SET_LBL_ROWLIMIT");

            this.numericRowLimit.Name = "numericRowLimit";
            this.numericRowLimit.Location = new Point(245, 12);
            this.numericRowLimit.Size = new Size(80, 23);
            this.numericRowLimit.Minimum = 0;
            this.numericRowLimit.Maximum = ROWLIMIT_MAX;
            this.numericRowLimit.TabIndex = 0;

            this.lblLogLevel.Name = "lblLogLevel";
            this.lblLogLevel.Location = new Point(12, 47);
            this.lblLogLevel.Size = new Size(230, 20);
            this.lblLogLevel.Text = CultureControl.GetResString("FRM_SET_LBL_LOGLEVEL");

            // 並びは LOGLEVEL_ERROR(0) / INFO(1) / DEBUG(2) の値と同じ
            this.comboLogLevel.Name = "comboLogLevel";
            this.comboLogLevel.Location = new Point(245, 44);
            this.comboLogLevel.Size = new Size(120, 23);
            this.comboLogLevel.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboLogLevel.Items.AddRange(new object[] {
                CultureControl.GetResString("FRM_SET_LOG_ERROR"),
                CultureControl.GetResString("FRM_SET_LOG_INFO"),
                CultureControl.GetResString("FRM_SET_LOG_DEBUG") });
            this.comboLogLevel.TabIndex = 1;

            this.checkDebug.Name = "checkDebug";
            this.checkDebug.Location = new Point(12, 78);
            this.checkDebug.Size = new Size(353, 24);
            this.checkDebug.Text = CultureControl.GetResString("FRM_SET_CHK_DEBUG");
            this.checkDebug.TabIndex = 2;

            this.btnOK.Name = "btnOK";
            this.btnOK.Location = new Point(180, 116);
            this.btnOK.Size = new Size(90, 28);
            this.btnOK.TabIndex = 3;
            this.btnOK.Text = CultureControl.GetResString("FRM_SET_BTN_OK");
            this.btnOK.Click += new EventHandler(this.btnOK_Click);

            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Location = new Point(275, 116);
            this.btnCancel.Size = new Size(90, 28);
            this.btnCancel.TabIndex = 4;
            this.btnCancel.Text = CultureControl.GetResString("FRM_SET_BTN_CAN");
            this.btnCancel.DialogResult = DialogResult.Cancel;

            this.Name = "SettingForm";
            this.Text = CultureControl.GetResString("FRM_SET_TITLE");
            this.ClientSize = new Size(377, 156);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.Controls.AddRange(new Control[] {
                this.lblRowLimit, this.numericRowLimit,
                this.lblLogLevel, this.comboLogLevel,
                this.checkDebug,
                this.btnOK, this.btnCancel });
            ((System.ComponentModel.ISupportInitialize)this.numericRowLimit).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // 設定ファイルへの保存はメイン画面を閉じるときに行う
            GlobalConnectValues.connectValues.RowLimit = (int)this.numericRowLimit.Value;
            // The selected index is stored directly as the log level, so reordering the items
            // would change the saved values.
            GlobalConnectValues.connectValues.LogLevel = this.comboLogLevel.SelectedIndex;
            GlobalConnectValues.connectValues.debugMode = this.checkDebug.Checked;

            this.DialogResult = DialogResult.OK;
            this.Close();
        }
    }
}
