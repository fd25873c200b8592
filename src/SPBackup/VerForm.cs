/*
 * Version dialog that fills its labels once, in the constructor, with the product title, the
 * application version, the edition and the license status read from the global license values.
 * Both Enter and Escape close it through the single OK button.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using MultiCommon;
using PID.PIDCore;

namespace SPBackup
{
    /// <summary>
    /// バージョン情報画面（製品名・バージョン・エディション・ライセンス状態）
    /// </summary>
    public class VerForm : Form
    {
        private Label lblProduct;
        private Label lblVerCap;
        private Label lblVer;
        private Label lblEditCap;
        private Label lblEdit;
        private Label lblLicCap;
        private Label lblLic;
        private Button btnOK;

        public VerForm()
        {
            this.InitializeComponent();

            this.lblProduct.Text = CultureControl.GetResString("FRM_MAIN_TITLE");
            // Taken from the application's assembly version information, not from the license.
            this.lblVer.Text = Application.ProductVersion;
            this.lblEdit.Text = GetEditionText();
            this.lblLic.Text = GetLicenceText();
        }

        private void InitializeComponent()
        {
            this.lblProduct = new Label();
            this.lblVerCap = new Label();
            this.lblVer = new Label();
            this.lblEditCap = new Label();
            this.lblEdit = new Label();
            this.lblLicCap = new Label();
            this.lblLic = new Label();
            this.btnOK = new Button();
            this.SuspendLayout();

            this.lblProduct.Name = "lblProduct";
            this.lblProduct.Location = new Point(12, 12);
            this.lblProduct.Size = new Size(376, 24);
            this.lblProduct.Font = new Font(this.Font.FontFamily, this.Font.Size + 2, FontStyle.Bold);

            this.lblVerCap.Name = "lblVerCap";
            this.lblVerCap.Location = new Point(12, 46);
            this.lblVerCap.Size = new Size(110, 20);
            this.lblVerCap.Text = CultureControl.GetResString("FRM_VER_LBL_VER");

            this.lblVer.Name = "lblVer";
            this.lblVer.Location = new Point(125, 46);
            this.lblVer.Size = new Size(263, 20);

            this.lblEditCap.Name = "lblEditCap";
            this.lblEditCap.Location = new Point(12, 72);
            this.lblEditCap.Size = new Size(110, 20);
            this.lblEditCap.Text = CultureControl.GetResString("FRM_VER_LBL_EDIT");

            this.lblEdit.Name = "lblEdit";
            this.lblEdit.Location = new Point(125, 72);
            this.lblEdit.Size = new Size(263, 20);

            this.lblLicCap.Name = "lblLicCap";
            this.lblLicCap.Location = new Point(12, 98);
            this.lblLicCap.Size = new Size(110, 20);
            this.lblLicCap.Text = CultureControl.GetResString("FRM_VER_LBL_LIC");

            this.lblLic.Name = "lblLic";
            this.lblLic.Location = new Point(125, 98);
            this.lblLic.Size = new Size(263, 20);

            this.btnOK.Name = "btnOK";
            this.btnOK.Location = new Point(298, 132);
            this.btnOK.Size = new Size(90, 28);
            this.btnOK.TabIndex = 0;
            this.btnOK.Text = CultureControl.GetResString("FRM_VER_BTN_OK");
            this.btnOK.DialogResult = DialogResult.OK;

            this.Name = "VerForm";
            this.Text = CultureControl.GetResString("FRM_VER_TITLE");
            this.ClientSize = new Size(400, 172);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnOK;
            this.Controls.AddRange(new Control[] {
                this.lblProduct,
                this.lblVerCap, this.lblVer,
                this.lblEditCap, this.lblEdit,
                this.lblLicCap, this.lblLic,
                this.btnOK });
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// エディション名（メイン画面のタイトルと同じ表記）
        /// </summary>
        private static string GetEditionText()
        {
            switch (GlobalPIDValues.pidValues.Edition)
            {
                case LIC_EDITION.FREE:
                    return CultureControl.GetResString("FRM_MAIN_EDIT_FREE");
                case LIC_EDITION.PROFESSIONAL:
                    return CultureControl.GetResString("FRM_MAIN_EDIT_PRO");
                case LIC_EDITION.PROFESSIONAL_2:
                    return CultureControl.GetResString("FRM_MAIN_EDIT_PSITE");
                default:
                    // Any edition value other than the three listed shows the unknown text.
                    return CultureControl.GetResString("FRM_MAIN_UKNWN");
            }
        }

        /// <summary>
        /// ライセンス状態（期限付きなら有効期限も）
        /// </summary>
        private static string GetLicenceText()
        {
            string s;
            // Any status other than EXPIRED is shown as valid.
            if (GlobalPIDValues.pidValues.LicenceStatus == LIC_STATUS.EXPIRED)
            {
                s = CultureControl.GetResString("FRM_VER_LIC_EXP");
            }
            else
            {
                s = CultureControl.GetResString("FRM_VER_LIC_VALID");
            }
            // The expiry date is added whenever the licence is time-limited, whether or not it has
            // already expired.
            if (GlobalPIDValues.pidValues.IsWithTimeLimit())
            {
                // ToShortDateString follows the thread's current culture, which SetCulture leaves
                // unchanged, so the date format can differ from the UI language.
                s += " (" + CultureControl.GetResString("FRM_MAIN_TRL") + ":" +
                    GlobalPIDValues.pidValues.TermOfValidity.ToShortDateString() + ")";
            }
            return s;
        }
    }
}
