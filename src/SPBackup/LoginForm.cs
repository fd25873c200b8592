/*
 * Sign-in dialog that edits the tenant name, tenant ID, client ID and certificate file held in the
 * shared connection values. It starts from the stored values and lets the user browse for a .pfx.
 * On OK it writes the fields back only after every field is filled and the certificate file
 * resolves to an existing path; Cancel leaves the shared values unchanged.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using MultiCommon;
using SPCommon;

namespace SPBackup
{
    /// <summary>
    /// サインイン画面（テナント名・Entra テナント ID・クライアント ID・証明書ファイル）
    /// </summary>
    public class LoginForm : Form
    {
        private Label lblTenant;
        private TextBox textTenant;
        private Label lblTenantID;
        private TextBox textTenantID;
        private Label lblClientID;
        private TextBox textClientID;
        private Label lblCert;
        private TextBox textCert;
        private Button btnSelectCert;
        private Button btnOK;
        private Button btnCancel;

        public LoginForm()
        {
            this.InitializeComponent();

            // 保存済みの値で開始する
            this.textTenant.Text = GlobalConnectValues.connectValues.TenantName;
            this.textTenantID.Text = GlobalConnectValues.connectValues.EntraID_TenantID;
            this.textClientID.Text = GlobalConnectValues.connectValues.EntraID_ClinetID;
            this.textCert.Text = GlobalConnectValues.connectValues.EntraID_CertificateFile;
        }

        private void InitializeComponent()
        {
            this.lblTenant = new Label();
            this.textTenant = new TextBox();
            this.lblTenantID = new Label();
            this.textTenantID = new TextBox();
            this.lblClientID = new Label();
            this.textClientID = new TextBox();
            this.lblCert = new Label();
            this.textCert = new TextBox();
            this.btnSelectCert = new Button();
            this.btnOK = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();

            this.lblTenant.Name = "lblTenant";
            this.lblTenant.Location = new Point(12, 15);
            this.lblTenant.Size = new Size(190, 20);
            this.lblTenant.Text = CultureControl.GetResString("FRM_LOGIN_LBL_TENANT");

            this.textTenant.Name = "textTenant";
            this.textTenant.Location = new Point(205, 12);
            this.textTenant.Size = new Size(300, 23);
            this.textTenant.TabIndex = 0;

            this.lblTenantID.Name = "lblTenantID";
            this.lblTenantID.Location = new Point(12, 47);
            this.lblTenantID.Size = new Size(190, 20);
            this.lblTenantID.Text = CultureControl.GetResString("FRM_LOGIN_LBL_TENANTID");

            this.textTenantID.Name = "textTenantID";
            this.textTenantID.Location = new Point(205, 44);
            this.textTenantID.Size = new Size(300, 23);
            this.textTenantID.TabIndex = 1;

            this.lblClientID.Name = "lblClientID";
            this.lblClientID.Location = new Point(12, 79);
            this.lblClientID.Size = new Size(190, 20);
            this.lblClientID.Text = CultureControl.GetResString("FRM_LOGIN_LBL_CLIENTID");

            this.textClientID.Name = "textClientID";
            this.textClientID.Location = new Point(205, 76);
            this.textClientID.Size = new Size(300, 23);
            this.textClientID.TabIndex = 2;

            this.lblCert.Name = "lblCert";
            this.lblCert.Location = new Point(12, 111);
            this.lblCert.Size = new Size(190, 20);
            this.lblCert.Text = CultureControl.GetResString("FRM_LOGIN_LBL_CERT");

            this.textCert.Name = "textCert";
            this.textCert.Location = new Point(205, 108);
            this.textCert.Size = new Size(260, 23);
            this.textCert.TabIndex = 3;

            this.btnSelectCert.Name = "btnSelectCert";
            this.btnSelectCert.Location = new Point(470, 107);
            this.btnSelectCert.Size = new Size(35, 25);
            this.btnSelectCert.TabIndex = 4;
            this.btnSelectCert.Text = "...";
            this.btnSelectCert.Click += new EventHandler(this.btnSelectCert_Click);

            this.btnOK.Name = "btnOK";
            this.btnOK.Location = new Point(320, 148);
            this.btnOK.Size = new Size(90, 28);
            this.btnOK.TabIndex = 5;
            this.btnOK.Text = CultureControl.GetResString("FRM_LOGIN_BTN_OK");
            this.btnOK.Click += new EventHandler(this.btnOK_Click);

            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Location = new Point(415, 148);
            this.btnCancel.Size = new Size(90, 28);
            this.btnCancel.TabIndex = 6;
            this.btnCancel.Text = CultureControl.GetResString("FRM_LOGIN_BTN_CAN");
            this.btnCancel.DialogResult = DialogResult.Cancel;

            this.Name = "LoginForm";
            this.Text = CultureControl.GetResString("FRM_LOGIN_TITLE");
            this.ClientSize = new Size(517, 188);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.Controls.AddRange(new Control[] {
                this.lblTenant, this.textTenant,
                this.lblTenantID, this.textTenantID,
                this.lblClientID, this.textClientID,
                this.lblCert, this.textCert, this.btnSelectCert,
                this.btnOK, this.btnCancel });
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void btnSelectCert_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Title = CultureControl.GetResString("FRM_LOGIN_SEL_CERT");
                // The .pfx filter is preselected, and All files allows other extensions.
                dlg.Filter = "PFX (*.pfx)|*.pfx|All files (*.*)|*.*";
                dlg.FilterIndex = 1;
                dlg.CheckFileExists = true;
                dlg.RestoreDirectory = true;
                // When the current entry resolves to an existing file, the dialog opens on that
                // folder with the file selected; otherwise it uses its own default.
                string cur = ResolveCertPath(this.textCert.Text.Trim());
                if (cur != null && File.Exists(cur))
                {
                    dlg.InitialDirectory = Path.GetDirectoryName(cur);
                    dlg.FileName = Path.GetFileName(cur);
                }
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    // The chosen full path replaces the text, so a browsed certificate is stored
                    // as an absolute path.
                    this.textCert.Text = dlg.FileName;
                }
            }
        }

        /// <summary>
        /// 証明書ファイルの絶対パス（パスとして不正なら null）
        /// </summary>
        private static string ResolveCertPath(string certFile)
        {
            try
            {
                // Any exception from the resolver turns into null, so callers need to test only
                // for null.
                return TELVOLIX.TELVOLIXCommon.ResolveToAbsolutePath(certFile);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // 未入力の項目があれば、その項目名を示して画面に戻る
            Label[] labels = new Label[] { this.lblTenant, this.lblTenantID, this.lblClientID, this.lblCert };
            TextBox[] boxes = new TextBox[] { this.textTenant, this.textTenantID, this.textClientID, this.textCert };
            for (int i = 0; i < boxes.Length; i++)
            {
                if (String.IsNullOrEmpty(boxes[i].Text.Trim()))
                {
                    MessageBox.Show(this, CultureControl.GetResString("FRM_LOGIN_ERR_EMPTY") + " : " + labels[i].Text,
                        this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    boxes[i].Focus();
                    return;
                }
            }

            // 証明書ファイルは実行ファイルのフォルダ基準の相対パスも可
            string certFile = this.textCert.Text.Trim();
            string certPath = ResolveCertPath(certFile);
            // Both a null result and a missing file send the user back to the certificate box.
            if (certPath == null || !File.Exists(certPath))
            {
                // The message shows the resolved path when there is one, otherwise the raw text.
                MessageBox.Show(this, CultureControl.GetResString("FRM_LOGIN_ERR_CERT") + " : " + (certPath ?? certFile),
                    this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                this.textCert.Focus();
                return;
            }

            GlobalConnectValues.connectValues.TenantName = this.textTenant.Text.Trim();
            GlobalConnectValues.connectValues.EntraID_TenantID = this.textTenantID.Text.Trim();
            GlobalConnectValues.connectValues.EntraID_ClinetID = this.textClientID.Text.Trim();
            // The text is saved as typed, not as the resolved path, so a relative entry stays
            // relative in the settings.
            GlobalConnectValues.connectValues.EntraID_CertificateFile = certFile;

            // The dialog closes with OK only from this point; every earlier return keeps it open.
            this.DialogResult = DialogResult.OK;
            this.Close();
        }
    }
}
