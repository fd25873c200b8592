// ライセンスライブラリ（PID）の登録・登録解除画面の代替（スタンドイン）です。
// ライセンスサーバーの代わりに、入力されたキーを常に拒否します。
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using PID.PIDCore;

namespace PID.Win
{
    public class PIDWin_RegForm : Form
    {
        private readonly TextBox textKey = new TextBox();

        private static bool IsJa
        {
            get { return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ja"; }
        }

        public PIDWin_RegForm()
        {
            Label lblKey = new Label();
            Button btnOK = new Button();
            Button btnCancel = new Button();

            this.Text = IsJa ? "ライセンス登録" : "Licence registration";
            lblKey.Text = IsJa ? "ライセンスキー" : "Licence key";
            lblKey.Location = new Point(12, 15);
            lblKey.AutoSize = true;
            this.textKey.Name = "textKey";
            this.textKey.Location = new Point(120, 12);
            this.textKey.Size = new Size(260, 23);
            btnOK.Text = "OK";
            btnOK.Name = "btnOK";
            btnOK.Location = new Point(224, 50);
            btnOK.Click += this.btnOK_Click;
            btnCancel.Text = IsJa ? "キャンセル" : "Cancel";
            btnCancel.Location = new Point(305, 50);
            btnCancel.DialogResult = DialogResult.Cancel;

            this.ClientSize = new Size(394, 88);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.AcceptButton = btnOK;
            this.CancelButton = btnCancel;
            this.Controls.AddRange(new Control[] { lblKey, this.textKey, btnOK, btnCancel });
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // ライセンスサーバーには届かないため、どのキーも認証されません。
            MessageBox.Show(this, IsJa ? "ライセンスキーを認証できませんでした。" : "The licence key was refused.",
                this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    public static class PIDWin_UnRegDialog
    {
        public static void UnRegPID(IWin32Window owner)
        {
            if (GlobalPIDValues.pidValues.Edition != LIC_EDITION.PROFESSIONAL &&
                GlobalPIDValues.pidValues.Edition != LIC_EDITION.PROFESSIONAL_2)
            {
                return;
            }
            GlobalPIDValues.pidValues = new PIDValues();
        }
    }
}
