namespace SPBackup
{
    partial class MainForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.menuStrip = new System.Windows.Forms.MenuStrip();
            this.menuFile = new System.Windows.Forms.ToolStripMenuItem();
            this.menuSignin = new System.Windows.Forms.ToolStripMenuItem();
            this.menuEnd = new System.Windows.Forms.ToolStripMenuItem();
            this.menuConfig = new System.Windows.Forms.ToolStripMenuItem();
            this.menuLang = new System.Windows.Forms.ToolStripMenuItem();
            this.menuLangDef = new System.Windows.Forms.ToolStripMenuItem();
            this.menuLangEn = new System.Windows.Forms.ToolStripMenuItem();
            this.menuLangJa = new System.Windows.Forms.ToolStripMenuItem();
            this.menuReg = new System.Windows.Forms.ToolStripMenuItem();
            this.menuCertCreate = new System.Windows.Forms.ToolStripMenuItem();
            this.menuInstall = new System.Windows.Forms.ToolStripMenuItem();
            this.menuBatch = new System.Windows.Forms.ToolStripMenuItem();
            this.menuHelp = new System.Windows.Forms.ToolStripMenuItem();
            this.menuManual = new System.Windows.Forms.ToolStripMenuItem();
            this.menulicense = new System.Windows.Forms.ToolStripMenuItem();
            this.menuVersion = new System.Windows.Forms.ToolStripMenuItem();
            this.textPath = new System.Windows.Forms.TextBox();
            this.grpBMode = new System.Windows.Forms.GroupBox();
            this.rdoModeDiff = new System.Windows.Forms.RadioButton();
            this.rdoModeFull = new System.Windows.Forms.RadioButton();
            this.lblPath = new System.Windows.Forms.Label();
            this.textInfo = new System.Windows.Forms.TextBox();
            this.btnExec = new System.Windows.Forms.Button();
            this.checkHidden = new System.Windows.Forms.CheckBox();
            this.btnSelectPath = new System.Windows.Forms.Button();
            this.treeViewSite = new System.Windows.Forms.TreeView();
            this.checkMaxPath = new System.Windows.Forms.CheckBox();
            this.checkPerfLog = new System.Windows.Forms.CheckBox();
            this.labelDeleteOldLogDays = new System.Windows.Forms.Label();
            this.numericDeleteOldLogDays = new System.Windows.Forms.NumericUpDown();
            this.labelParallelDegree = new System.Windows.Forms.Label();
            this.numericParallelDegree = new System.Windows.Forms.NumericUpDown();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.menuStrip.SuspendLayout();
            this.grpBMode.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericDeleteOldLogDays)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericParallelDegree)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.SuspendLayout();
            // 
            // menuStrip
            // 
            this.menuStrip.ImageScalingSize = new System.Drawing.Size(20, 20);
            this.menuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menuFile,
            this.menuConfig,
            this.menuHelp});
            resources.ApplyResources(this.menuStrip, "menuStrip");
            this.menuStrip.Name = "menuStrip";
            // 
            // menuFile
            // 
            this.menuFile.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menuSignin,
            this.menuEnd});
            this.menuFile.Name = "menuFile";
            resources.ApplyResources(this.menuFile, "menuFile");
            // 
            // menuSignin
            // 
            this.menuSignin.Name = "menuSignin";
            resources.ApplyResources(this.menuSignin, "menuSignin");
            this.menuSignin.Click += new System.EventHandler(this.menuSignin_Click);
            // 
            // menuEnd
            // 
            this.menuEnd.Name = "menuEnd";
            resources.ApplyResources(this.menuEnd, "menuEnd");
            this.menuEnd.Click += new System.EventHandler(this.menuEnd_Click);
            // 
            // menuConfig
            // 
            this.menuConfig.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menuLang,
            this.menuReg,
            this.menuCertCreate,
            this.menuInstall,
            this.menuBatch});
            this.menuConfig.Name = "menuConfig";
            resources.ApplyResources(this.menuConfig, "menuConfig");
            // 
            // menuLang
            // 
            this.menuLang.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menuLangDef,
            this.menuLangEn,
            this.menuLangJa});
            this.menuLang.Name = "menuLang";
            resources.ApplyResources(this.menuLang, "menuLang");
            // 
            // menuLangDef
            // 
            this.menuLangDef.Checked = true;
            this.menuLangDef.CheckState = System.Windows.Forms.CheckState.Checked;
            this.menuLangDef.Name = "menuLangDef";
            resources.ApplyResources(this.menuLangDef, "menuLangDef");
            this.menuLangDef.Click += new System.EventHandler(this.menuLangDef_Click);
            // 
            // menuLangEn
            // 
            this.menuLangEn.Name = "menuLangEn";
            resources.ApplyResources(this.menuLangEn, "menuLangEn");
            this.menuLangEn.Click += new System.EventHandler(this.menulangEn_Click);
            // 
            // menuLangJa
            // 
            this.menuLangJa.Name = "menuLangJa";
            resources.ApplyResources(this.menuLangJa, "menuLangJa");
            this.menuLangJa.Click += new System.EventHandler(this.menuLangJa_Click);
            // 
            // menuReg
            // 
            this.menuReg.Name = "menuReg";
            resources.ApplyResources(this.menuReg, "menuReg");
            this.menuReg.Click += new System.EventHandler(this.menuReg_Click);
            // 
            // menuCertCreate
            // 
            this.menuCertCreate.Name = "menuCertCreate";
            resources.ApplyResources(this.menuCertCreate, "menuCertCreate");
            this.menuCertCreate.Click += new System.EventHandler(this.certCreateToolStripMenuItem_Click);
            // 
            // menuInstall
            // 
            this.menuInstall.Name = "menuInstall";
            resources.ApplyResources(this.menuInstall, "menuInstall");
            this.menuInstall.Click += new System.EventHandler(this.menuInstall_Click);
            // 
            // menuBatch
            // 
            this.menuBatch.Name = "menuBatch";
            resources.ApplyResources(this.menuBatch, "menuBatch");
            this.menuBatch.Click += new System.EventHandler(this.menuBatch_Click);
            // 
            // menuHelp
            // 
            this.menuHelp.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menuManual,
            this.menulicense,
            this.menuVersion});
            this.menuHelp.Name = "menuHelp";
            resources.ApplyResources(this.menuHelp, "menuHelp");
            // 
            // menuManual
            // 
            this.menuManual.Name = "menuManual";
            resources.ApplyResources(this.menuManual, "menuManual");
            this.menuManual.Click += new System.EventHandler(this.menuManual_Click);
            // 
            // menulicense
            // 
            this.menulicense.Name = "menulicense";
            resources.ApplyResources(this.menulicense, "menulicense");
            this.menulicense.Click += new System.EventHandler(this.menulicense_Click);
            // 
            // menuVersion
            // 
            this.menuVersion.Name = "menuVersion";
            resources.ApplyResources(this.menuVersion, "menuVersion");
            this.menuVersion.Click += new System.EventHandler(this.menuVersion_Click);
            // 
            // textPath
            // 
            resources.ApplyResources(this.textPath, "textPath");
            this.textPath.Name = "textPath";
            this.textPath.Leave += new System.EventHandler(this.textPath_Leave);
            // 
            // grpBMode
            // 
            resources.ApplyResources(this.grpBMode, "grpBMode");
            this.grpBMode.Controls.Add(this.rdoModeDiff);
            this.grpBMode.Controls.Add(this.rdoModeFull);
            this.grpBMode.Name = "grpBMode";
            this.grpBMode.TabStop = false;
            // 
            // rdoModeDiff
            // 
            resources.ApplyResources(this.rdoModeDiff, "rdoModeDiff");
            this.rdoModeDiff.Name = "rdoModeDiff";
            this.rdoModeDiff.TabStop = true;
            this.rdoModeDiff.UseVisualStyleBackColor = true;
            this.rdoModeDiff.CheckedChanged += new System.EventHandler(this.rdoModeDiff_CheckedChanged);
            // 
            // rdoModeFull
            // 
            resources.ApplyResources(this.rdoModeFull, "rdoModeFull");
            this.rdoModeFull.Checked = true;
            this.rdoModeFull.Name = "rdoModeFull";
            this.rdoModeFull.TabStop = true;
            this.rdoModeFull.UseVisualStyleBackColor = true;
            this.rdoModeFull.CheckedChanged += new System.EventHandler(this.rdoModeFull_CheckedChanged);
            // 
            // lblPath
            // 
            resources.ApplyResources(this.lblPath, "lblPath");
            this.lblPath.Name = "lblPath";
            // 
            // textInfo
            // 
            resources.ApplyResources(this.textInfo, "textInfo");
            this.textInfo.Name = "textInfo";
            // 
            // btnExec
            // 
            resources.ApplyResources(this.btnExec, "btnExec");
            this.btnExec.Name = "btnExec";
            this.btnExec.UseVisualStyleBackColor = true;
            this.btnExec.Click += new System.EventHandler(this.btnExec_Click);
            // 
            // checkHidden
            // 
            resources.ApplyResources(this.checkHidden, "checkHidden");
            this.checkHidden.Name = "checkHidden";
            this.checkHidden.UseVisualStyleBackColor = true;
            this.checkHidden.CheckedChanged += new System.EventHandler(this.checkHidden_CheckedChanged);
            // 
            // btnSelectPath
            // 
            resources.ApplyResources(this.btnSelectPath, "btnSelectPath");
            this.btnSelectPath.Name = "btnSelectPath";
            this.btnSelectPath.UseVisualStyleBackColor = true;
            this.btnSelectPath.Click += new System.EventHandler(this.btnSelectPath_Click);
            // 
            // treeViewSite
            // 
            this.treeViewSite.CheckBoxes = true;
            resources.ApplyResources(this.treeViewSite, "treeViewSite");
            this.treeViewSite.Name = "treeViewSite";
            this.treeViewSite.AfterCheck += new System.Windows.Forms.TreeViewEventHandler(this.treeViewSite_AfterCheck);
            // 
            // checkMaxPath
            // 
            resources.ApplyResources(this.checkMaxPath, "checkMaxPath");
            this.checkMaxPath.Name = "checkMaxPath";
            this.checkMaxPath.UseVisualStyleBackColor = true;
            this.checkMaxPath.CheckedChanged += new System.EventHandler(this.checkMaxPath_CheckedChanged);
            // 
            // checkPerfLog
            // 
            resources.ApplyResources(this.checkPerfLog, "checkPerfLog");
            this.checkPerfLog.Name = "checkPerfLog";
            this.checkPerfLog.UseVisualStyleBackColor = true;
            this.checkPerfLog.CheckedChanged += new System.EventHandler(this.checkPerfLog_CheckedChanged);
            // 
            // labelDeleteOldLogDays
            // 
            resources.ApplyResources(this.labelDeleteOldLogDays, "labelDeleteOldLogDays");
            this.labelDeleteOldLogDays.Name = "labelDeleteOldLogDays";
            // 
            // numericDeleteOldLogDays
            // 
            resources.ApplyResources(this.numericDeleteOldLogDays, "numericDeleteOldLogDays");
            this.numericDeleteOldLogDays.Maximum = new decimal(new int[] {
            9999,
            0,
            0,
            0});
            this.numericDeleteOldLogDays.Name = "numericDeleteOldLogDays";
            this.numericDeleteOldLogDays.ValueChanged += new System.EventHandler(this.numericDeleteOldLogDays_ValueChanged);
            // 
            // labelParallelDegree
            // 
            resources.ApplyResources(this.labelParallelDegree, "labelParallelDegree");
            this.labelParallelDegree.Name = "labelParallelDegree";
            // 
            // numericParallelDegree
            // 
            resources.ApplyResources(this.numericParallelDegree, "numericParallelDegree");
            this.numericParallelDegree.Maximum = new decimal(new int[] {
            4,
            0,
            0,
            0});
            this.numericParallelDegree.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numericParallelDegree.Name = "numericParallelDegree";
            this.numericParallelDegree.Value = new decimal(new int[] {
            2,
            0,
            0,
            0});
            this.numericParallelDegree.ValueChanged += new System.EventHandler(this.numericParallelDegree_ValueChanged);
            // 
            // splitContainer1
            // 
            resources.ApplyResources(this.splitContainer1, "splitContainer1");
            this.splitContainer1.FixedPanel = System.Windows.Forms.FixedPanel.Panel2;
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.treeViewSite);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.textInfo);
            this.splitContainer1.Panel2.Controls.Add(this.checkMaxPath);
            this.splitContainer1.Panel2.Controls.Add(this.checkPerfLog);
            this.splitContainer1.Panel2.Controls.Add(this.labelDeleteOldLogDays);
            this.splitContainer1.Panel2.Controls.Add(this.numericDeleteOldLogDays);
            this.splitContainer1.Panel2.Controls.Add(this.labelParallelDegree);
            this.splitContainer1.Panel2.Controls.Add(this.numericParallelDegree);
            this.splitContainer1.Panel2.Controls.Add(this.textPath);
            this.splitContainer1.Panel2.Controls.Add(this.btnSelectPath);
            this.splitContainer1.Panel2.Controls.Add(this.grpBMode);
            this.splitContainer1.Panel2.Controls.Add(this.checkHidden);
            this.splitContainer1.Panel2.Controls.Add(this.lblPath);
            this.splitContainer1.Panel2.Controls.Add(this.btnExec);
            // 
            // MainForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.splitContainer1);
            this.Controls.Add(this.menuStrip);
            this.MainMenuStrip = this.menuStrip;
            this.Name = "MainForm";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_Closing);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.Shown += new System.EventHandler(this.MainForm_Shown);
            this.menuStrip.ResumeLayout(false);
            this.menuStrip.PerformLayout();
            this.grpBMode.ResumeLayout(false);
            this.grpBMode.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericDeleteOldLogDays)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericParallelDegree)).EndInit();
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.Panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.MenuStrip menuStrip;
        private System.Windows.Forms.ToolStripMenuItem menuFile;
        private System.Windows.Forms.TextBox textPath;
        private System.Windows.Forms.GroupBox grpBMode;
        private System.Windows.Forms.RadioButton rdoModeDiff;
        private System.Windows.Forms.RadioButton rdoModeFull;
        private System.Windows.Forms.Label lblPath;
        private System.Windows.Forms.Button btnExec;
        private System.Windows.Forms.CheckBox checkHidden;
        private System.Windows.Forms.Button btnSelectPath;
        private System.Windows.Forms.ToolStripMenuItem menuSignin;
        private System.Windows.Forms.ToolStripMenuItem menuEnd;
        internal System.Windows.Forms.TextBox textInfo;
        private System.Windows.Forms.ToolStripMenuItem menuHelp;
        private System.Windows.Forms.ToolStripMenuItem menuManual;
        private System.Windows.Forms.ToolStripMenuItem menulicense;
        private System.Windows.Forms.ToolStripMenuItem menuVersion;
        private System.Windows.Forms.ToolStripMenuItem menuConfig;
        private System.Windows.Forms.ToolStripMenuItem menuReg;
        private System.Windows.Forms.ToolStripMenuItem menuInstall;
        private System.Windows.Forms.ToolStripMenuItem menuLang;
        private System.Windows.Forms.ToolStripMenuItem menuLangDef;
        private System.Windows.Forms.ToolStripMenuItem menuLangEn;
        private System.Windows.Forms.ToolStripMenuItem menuLangJa;
        private System.Windows.Forms.TreeView treeViewSite;
        private System.Windows.Forms.ToolStripMenuItem menuBatch;
        private System.Windows.Forms.CheckBox checkMaxPath;
        private System.Windows.Forms.CheckBox checkPerfLog;
        private System.Windows.Forms.Label labelDeleteOldLogDays;
        private System.Windows.Forms.NumericUpDown numericDeleteOldLogDays;
        private System.Windows.Forms.Label labelParallelDegree;
        private System.Windows.Forms.NumericUpDown numericParallelDegree;
        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.ToolStripMenuItem menuCertCreate;
    }
}
