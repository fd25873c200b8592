/*
 * Dialog that creates a self-signed RSA certificate for app sign-in and shows its thumbprint. The
 * create handler checks the required fields and calls the static CreateCertificate. It then reads
 * the thumbprint back from the .cer that was written and stores the .pfx path in the shared
 * connection values, where the sign-in form picks it up when it is next opened. CreateCertificate
 * writes the .pfx, its password file and the .cer in that order, and refuses to run when the .pfx
 * already exists.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

using MultiCommon;
using SPCommon;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;
using BcX509Certificate = Org.BouncyCastle.X509.X509Certificate;
using NetX509Certificate2 = System.Security.Cryptography.X509Certificates.X509Certificate2;

namespace SPBackup
{
    /// <summary>
    /// Entra ID アプリ用の自己署名証明書（.pfx と .cer）の作成画面
    /// </summary>
    public class CertCreateForm : Form
    {
        private const string PFX_EXT = ".pfx";
        private const string CER_EXT = ".cer";

        private Label lblSubject;
        private TextBox textSubject;
        private Label lblYears;
        private NumericUpDown numericYears;
        private Label lblFolder;
        private TextBox textFolder;
        private Button btnSelectFolder;
        private Label lblName;
        private TextBox textName;
        private Label lblThumb;
        private TextBox textThumb;
        private Button btnCreate;
        private Button btnClose;

        public CertCreateForm()
        {
            this.InitializeComponent();

            this.textSubject.Text = "CN=SPBackup";
            this.numericYears.Value = 2;
            // The default output folder is the folder of the running executable.
            this.textFolder.Text = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            this.textName.Text = "SPBackup";
        }

        /// <summary>
        /// Builds the layout in code and reads the label texts from resources here, so the language
        /// must already be set. Enter triggers Create and Escape triggers Close.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblSubject = new Label();
            this.textSubject = new TextBox();
            this.lblYears = new Label();
            this.numericYears = new NumericUpDown();
            this.lblFolder = new Label();
            this.textFolder = new TextBox();
            this.btnSelectFolder = new Button();
            this.lblName = new Label();
            this.textName = new TextBox();
            this.lblThumb = new Label();
            this.textThumb = new TextBox();
            this.btnCreate = new Button();
            this.btnClose = new Button();
            ((System.ComponentModel.ISupportInitialize)this.numericYears).BeginInit();
            this.SuspendLayout();

            this.lblSubject.Name = "lblSubject";
            this.lblSubject.Location = new Point(12, 15);
            this.lblSubject.Size = new Size(140, 20);
            this.lblSubject.Text = CultureControl.GetResString("FRM_CERT_LBL_SUBJECT");

            this.textSubject.Name = "textSubject";
            this.textSubject.Location = new Point(155, 12);
            this.textSubject.Size = new Size(340, 23);
            this.textSubject.TabIndex = 0;

            this.lblYears.Name = "lblYears";
            this.lblYears.Location = new Point(12, 47);
            this.lblYears.Size = new Size(140, 20);
            this.lblYears.Text = CultureControl.GetResString("FRM_CERT_LBL_YEARS");

            this.numericYears.Name = "numericYears";
            this.numericYears.Location = new Point(155, 44);
            this.numericYears.Size = new Size(60, 23);
            this.numericYears.Minimum = 1;
            this.numericYears.Maximum = 10;
            this.numericYears.TabIndex = 1;

            this.lblFolder.Name = "lblFolder";
            this.lblFolder.Location = new Point(12, 79);
            this.lblFolder.Size = new Size(140, 20);
            this.lblFolder.Text = CultureControl.GetResString("FRM_CERT_LBL_FOLDER");

            this.textFolder.Name = "textFolder";
            this.textFolder.Location = new Point(155, 76);
            this.textFolder.Size = new Size(300, 23);
            this.textFolder.TabIndex = 2;

            this.btnSelectFolder.Name = "btnSelectFolder";
            this.btnSelectFolder.Location = new Point(460, 75);
            this.btnSelectFolder.Size = new Size(35, 25);
            this.btnSelectFolder.TabIndex = 3;
            this.btnSelectFolder.Text = "...";
            this.btnSelectFolder.Click += new EventHandler(this.btnSelectFolder_Click);

            this.lblName.Name = "lblName";
            this.lblName.Location = new Point(12, 111);
            this.lblName.Size = new Size(140, 20);
            this.lblName.Text = CultureControl.GetResString("FRM_CERT_LBL_NAME");

            this.textName.Name = "textName";
            this.textName.Location = new Point(155, 108);
            this.textName.Size = new Size(200, 23);
            this.textName.TabIndex = 4;

            this.lblThumb.Name = "lblThumb";
            this.lblThumb.Location = new Point(12, 143);
            this.lblThumb.Size = new Size(140, 20);
            this.lblThumb.Text = CultureControl.GetResString("FRM_CERT_LBL_THUMB");

            this.textThumb.Name = "textThumb";
            this.textThumb.Location = new Point(155, 140);
            this.textThumb.Size = new Size(340, 23);
            this.textThumb.ReadOnly = true;
            this.textThumb.TabIndex = 5;

            this.btnCreate.Name = "btnCreate";
            this.btnCreate.Location = new Point(310, 180);
            this.btnCreate.Size = new Size(90, 28);
            this.btnCreate.TabIndex = 6;
            this.btnCreate.Text = CultureControl.GetResString("FRM_CERT_BTN_CREATE");
            this.btnCreate.Click += new EventHandler(this.btnCreate_Click);

            this.btnClose.Name = "btnClose";
            this.btnClose.Location = new Point(405, 180);
            this.btnClose.Size = new Size(90, 28);
            this.btnClose.TabIndex = 7;
            this.btnClose.Text = CultureControl.GetResString("FRM_CERT_BTN_CLOSE");
            this.btnClose.DialogResult = DialogResult.Cancel;

            this.Name = "CertCreateForm";
            this.Text = CultureControl.GetResString("FRM_CERT_TITLE");
            this.ClientSize = new Size(507, 220);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.AcceptButton = this.btnCreate;
            this.CancelButton = this.btnClose;
            this.Controls.AddRange(new Control[] {
                this.lblSubject, this.textSubject,
                this.lblYears, this.numericYears,
                this.lblFolder, this.textFolder, this.btnSelectFolder,
                this.lblName, this.textName,
                this.lblThumb, this.textThumb,
                this.btnCreate, this.btnClose });
            ((System.ComponentModel.ISupportInitialize)this.numericYears).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void btnSelectFolder_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                dlg.Description = CultureControl.GetResString("FRM_CERT_SEL_FLDR");
                dlg.ShowNewFolderButton = true;
                // Preselect the typed folder only if it exists, so a nonexistent path never
                // becomes the start folder.
                if (Directory.Exists(this.textFolder.Text.Trim()))
                {
                    dlg.SelectedPath = this.textFolder.Text.Trim();
                }
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    this.textFolder.Text = dlg.SelectedPath;
                }
            }
        }

        private void btnCreate_Click(object sender, EventArgs e)
        {
            // 未入力チェック
            Label[] labels = new Label[] { this.lblSubject, this.lblFolder, this.lblName };
            TextBox[] boxes = new TextBox[] { this.textSubject, this.textFolder, this.textName };
            for (int i = 0; i < boxes.Length; i++)
            {
                // labels and boxes are paired by index for the message, and whitespace-only text
                // counts as empty. Years needs no check because its control limits it to 1–10.
                if (String.IsNullOrEmpty(boxes[i].Text.Trim()))
                {
                    MessageBox.Show(this, CultureControl.GetResString("FRM_CERT_ERR_EMPTY") + " : " + labels[i].Text,
                        this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    boxes[i].Focus();
                    return;
                }
            }

            string folder = this.textFolder.Text.Trim();
            string baseName = this.textName.Text.Trim();

            Cursor preCursor = Cursor.Current;
            try
            {
                // 既存の pfx は上書きしない（CreateCertificate が拒否する）
                Cursor.Current = Cursors.WaitCursor;
                string pfxPath = CreateCertificate(this.textSubject.Text.Trim(), (int)this.numericYears.Value, folder, baseName);
                // Recomputes the .cer path the same way CreateCertificate does, so the thumbprint
                // shown is read from the file just written.
                string cerPath = Path.ChangeExtension(pfxPath, CER_EXT);
                using (NetX509Certificate2 cer = new NetX509Certificate2(cerPath))
                {
                    this.textThumb.Text = cer.Thumbprint;
                }
                // Restore the cursor before the modal message box so it does not stay a wait
                // cursor.
                Cursor.Current = preCursor;

                // The absolute .pfx path becomes the sign-in certificate, and the sign-in form
                // reads this value in its constructor.
                GlobalConnectValues.connectValues.EntraID_CertificateFile = pfxPath;

                MessageBox.Show(this, CultureControl.GetResString("FRM_CERT_MSG_DONE") + Environment.NewLine + Environment.NewLine +
                    CER_EXT + " : " + cerPath + Environment.NewLine +
                    PFX_EXT + " : " + pfxPath,
                    this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // On failure the thumbprint box keeps its previous text, and the error is both
                // logged and shown.
                Cursor.Current = preCursor;
                SPOther.WriteErrorDetail(ex, "Create Certificate");
                MessageBox.Show(this, CultureControl.GetResString("FRM_CERT_ERR_CREATE") + " : " + ex.Message,
                    this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 自己署名証明書（RSA 2048, SHA256WithRSA）を作成し、folder に &lt;baseName&gt;.pfx（ランダムパスワード、
        /// .pfx.key に保存）と &lt;baseName&gt;.cer（DER）を書き出す。pfx のパスを返す
        /// </summary>
        public static string CreateCertificate(string subject, int years, string folder, string baseName)
        {
            // "CN=" が省略されていれば補う
            if (subject.IndexOf('=') < 0)
            {
                // For example "SPBackup" becomes "CN=SPBackup", while "CN=SPBackup" or "O=Example"
                // stay unchanged.
                subject = "CN=" + subject;
            }

            Directory.CreateDirectory(folder);
            // GetFullPath anchors a relative folder to the current directory, so the returned path
            // stays usable by the caller. Example: folder "certs" and baseName "SPBackup" give
            // <current dir>\certs\SPBackup.pfx, with SPBackup.cer beside it.
            string pfxPath = Path.GetFullPath(Path.Combine(folder, baseName + PFX_EXT));
            string cerPath = Path.ChangeExtension(pfxPath, CER_EXT);
            // Only the .pfx is checked; an existing .cer with the same name is replaced later by
            // WriteAllBytes.
            if (File.Exists(pfxPath))
            {
                throw new IOException(CultureControl.GetResString("FRM_CERT_ERR_EXISTS") + " : " + pfxPath);
            }

            SecureRandom random = new SecureRandom();

            // RSA 2048 の鍵ペア
            RsaKeyPairGenerator keyGen = new RsaKeyPairGenerator();
            keyGen.Init(new KeyGenerationParameters(random, 2048));
            AsymmetricCipherKeyPair keyPair = keyGen.GenerateKeyPair();

            // X.509 v3 証明書（発行者 = サブジェクト）
            X509Name name = new X509Name(subject);
            // Backdating the start by a day keeps the certificate valid on machines whose clocks
            // run up to a day behind.
            DateTime notBefore = DateTime.UtcNow.AddDays(-1);
            X509V3CertificateGenerator certGen = new X509V3CertificateGenerator();
            // A random 127-bit value plus one gives a positive, nonzero serial, so a draw of 0
            // yields serial 1.
            certGen.SetSerialNumber(new BigInteger(127, random).Add(BigInteger.One));
            certGen.SetIssuerDN(name);
            certGen.SetSubjectDN(name);
            certGen.SetNotBefore(notBefore);
            // With years = 2 the certificate runs from yesterday until two years from now.
            certGen.SetNotAfter(DateTime.UtcNow.AddYears(years));
            certGen.SetPublicKey(keyPair.Public);
            // Both extensions are critical: the certificate is not a CA and may be used only for
            // digital signatures and key encipherment.
            certGen.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(false));
            certGen.AddExtension(X509Extensions.KeyUsage, true,
                new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.KeyEncipherment));
            certGen.AddExtension(X509Extensions.SubjectKeyIdentifier, false,
                new SubjectKeyIdentifierStructure(keyPair.Public));
            BcX509Certificate cert = certGen.Generate(new Asn1SignatureFactory("SHA256WithRSA", keyPair.Private, random));

            // PKCS#12（既定の 3DES/RC2 + SHA1 は Mono でも読める）
            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            X509CertificateEntry certEntry = new X509CertificateEntry(cert);
            store.SetKeyEntry(baseName, new AsymmetricKeyEntry(keyPair.Private), new X509CertificateEntry[] { certEntry });

            string password = CertPassword.NewPassword();
            byte[] pfxBytes;
            using (MemoryStream ms = new MemoryStream())
            {
                store.Save(ms, password.ToCharArray(), random);
                pfxBytes = ms.ToArray();
            }

            // CreateNew で既存ファイルの上書きを防ぐ
            using (FileStream fs = new FileStream(pfxPath, FileMode.CreateNew, FileAccess.Write))
            {
                fs.Write(pfxBytes, 0, pfxBytes.Length);
            }
            // The password file is written only after the .pfx write succeeds. If this step fails,
            // the .pfx remains, and a retry with the same name is refused by the existence check
            // above.
            CertPassword.Save(pfxPath, password);
            // The .cer holds only the DER-encoded public certificate, without the private key.
            File.WriteAllBytes(cerPath, cert.GetEncoded());

            return pfxPath;
        }
    }
}
