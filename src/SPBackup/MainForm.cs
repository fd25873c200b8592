/*
 * The main window of a backup tool. After sign-in it loads a tree of sites on a worker task and
 * lets the user check sites, then backs up the checked ones on a worker task. While a run is
 * active, SPBMain.cToken is non-null and the Execute button acts as Cancel. Settings controls
 * write straight into the shared GlobalConnectValues.connectValues object, which is saved when the
 * form closes; it can also be written, with its path removed, to a separate XML file for batch
 * use. Log text from any thread goes through SetInfoText, which buffers under a lock and keeps at
 * most one pending flush queued for the UI thread. SetControl reapplies the title, the
 * edition-dependent enabling and all localized captions, and it runs after construction, after
 * license changes and after language changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using PID;
using SPCommon;
using System.Reflection;
using MultiCommon;

namespace SPBackup
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Default file name offered by the save dialog in menuBatch_Click.
        /// </summary>
        private static string _batDefname = "TELVOLIXBatch.xml";

        private delegate void SetTextCallback(string messageStr);
        /// <summary>
        /// Used by ClearInfoText to re-enter itself on the UI thread through Invoke.
        /// </summary>
        private delegate void ClearTextCallback();
        /// <summary>
        /// True from the moment a flush is scheduled until FlushPendingInfoText takes the buffer.
        /// It is guarded by _pendingInfoTextLock, so a burst of SetInfoText calls posts only one
        /// BeginInvoke.
        /// </summary>
        private bool _flushInfoTextQueued = false;
        private readonly object _pendingInfoTextLock = new object();
        /// <summary>
        /// Text handed to SetInfoText but not yet moved into textInfo. It is read and cleared only
        /// while holding _pendingInfoTextLock.
        /// </summary>
        private readonly System.Text.StringBuilder _pendingInfoText =
            new System.Text.StringBuilder();
        /// <summary>
        /// Cap on textInfo. If the current length plus the next append would exceed 409,600 chars,
        /// the oldest text is cut so that about 307,200 chars remain. The gap lets many appends
        /// pass between cuts.
        /// </summary>
        private const int INFOTEXT_MAX_CHARS = 400 * 1024;
        private const int INFOTEXT_TRIM_TO_CHARS = 300 * 1024;

        /// <summary>
        /// Safe to call from any thread. Only the caller that switches _flushInfoTextQueued from
        /// false to true schedules a flush. Later callers only append, and the scheduled flush
        /// picks up their text because it reads the buffer when it runs, not when it was posted.
        /// </summary>
        public void SetInfoText(string messageStr)
        {
            lock (this._pendingInfoTextLock)
            {
                this._pendingInfoText.Append(messageStr);
                if (this._flushInfoTextQueued) return;
                this._flushInfoTextQueued = true;
            }

            // Without a live window handle BeginInvoke cannot be used, so the buffer is flushed on
            // the calling thread. FlushPendingInfoText then skips the append if the box is
            // disposed.
            if (this.textInfo.IsDisposed || !this.textInfo.IsHandleCreated)
            {
                // No UI marshalling possible in these cases.
                this.FlushPendingInfoText();
                return;
            }

            if (this.textInfo.InvokeRequired)
            {
                // BeginInvoke does not block the worker thread; the flush runs later on the UI
                // thread.
                this.BeginInvoke(new MethodInvoker(this.FlushPendingInfoText));
            }
            else
            {
                this.FlushPendingInfoText();
            }
        }

        /// <summary>
        /// The buffer is swapped out and the flag reset inside the lock, so text arriving after
        /// this point schedules a new flush. The append to the box happens outside the lock, so
        /// writers are not held while the control updates.
        /// </summary>
        private void FlushPendingInfoText()
        {
            string pending;
            lock (this._pendingInfoTextLock)
            {
                pending = this._pendingInfoText.ToString();
                this._pendingInfoText.Clear();
                this._flushInfoTextQueued = false;
            }

            // pending can be empty when ClearInfoText emptied the buffer after this flush was
            // already posted.
            if (!string.IsNullOrEmpty(pending) && !this.textInfo.IsDisposed)
            {
                this.TrimInfoTextIfNeeded(pending.Length);
                this.textInfo.AppendText(pending);
            }
        }

        /// <summary>
        /// Trace: the box holds 410,000 chars and 1,000 arrive, making 411,000, which exceeds
        /// 409,600. removePadding is then 410,000 − 307,200 = 102,800, and the cut moves to just
        /// past the first '\n' at or after that index, so no line is split. If no newline follows,
        /// the cut is made at exactly 102,800.
        /// </summary>
        private void TrimInfoTextIfNeeded(int appendLength)
        {
            if (this.textInfo.TextLength + appendLength <= INFOTEXT_MAX_CHARS)
                return;

            string text = this.textInfo.Text;
            int removePadding = text.Length - INFOTEXT_TRIM_TO_CHARS;
            // If the box holds fewer than 307,200 chars but one very large append pushes it over
            // the cap, removeTo starts at 0 and only the text up to the first newline is dropped.
            int removeTo = removePadding > 0 ? removePadding : 0;
            int newline = text.IndexOf('\n', removeTo);
            if (newline >= 0) removeTo = newline + 1;

            this.textInfo.Text = text.Substring(removeTo);
            // Assigning Text resets the caret, so it is moved back to the end before the new text
            // is appended.
            this.textInfo.SelectionStart = this.textInfo.TextLength;
        }

        /// <summary>
        /// Worker threads block in Invoke until the clear is done on the UI thread. The pending
        /// buffer is emptied too, so text buffered before the clear is not shown after it.
        /// </summary>
        public void ClearInfoText()
        {
            if (this.textInfo.InvokeRequired)
            {
                ClearTextCallback d = new ClearTextCallback(ClearInfoText);
                this.Invoke(d);
            }
            else
            {
                lock (this._pendingInfoTextLock)
                {
                    this._pendingInfoText.Clear();
                    this._flushInfoTextQueued = false;
                }
                this.textInfo.Clear();
            }
        }

        /// <summary>
        /// Static handle to the form, null until MainForm_Load sets it, so code without a form
        /// reference can reach SetInfoText or ButtonWait.
        /// </summary>
        private static MainForm _formInstance = null;
        public static MainForm MainFormInstance
        {
            get { return _formInstance; }
            set { _formInstance = value; }
        }

        /// <summary>
        /// SetControl runs first, then the saved config values are applied to the controls. Each
        /// change fires the matching CheckedChanged or ValueChanged handler, which writes the same
        /// value back into connectValues. Assigning a NumericUpDown value outside its range throws
        /// ArgumentOutOfRangeException, so ParallelDegree must be 1–4 and DeleteOldLogDays 0–9999.
        /// </summary>
        public MainForm()
        {
            this.InitializeComponent();
            this.SetControl();

            if (GlobalConnectValues.connectValues.OverWrite == false)
            {
                this.rdoModeFull.Checked = false;
                this.rdoModeDiff.Checked = true;
            }
            else
            {
                this.rdoModeFull.Checked = true;
                this.rdoModeDiff.Checked = false;
            }

            if (!String.IsNullOrEmpty(GlobalConnectValues.connectValues.Path))
            {
                this.textPath.Text = GlobalConnectValues.connectValues.Path;
            }
            else
            {
                this.textPath.Text = "";
            }

            if (GlobalConnectValues.connectValues.Hidden == false)
            {
                this.checkHidden.Checked = false;
            }
            else
            {
                this.checkHidden.Checked = true;
            }

            if (GlobalConnectValues.connectValues.OverMaxPath == false)
            {
                this.checkMaxPath.Checked = false;
            }
            else
            {
                this.checkMaxPath.Checked = true;
            }

            this.checkPerfLog.Checked = GlobalConnectValues.connectValues.PerfLog;
            this.numericDeleteOldLogDays.Value = GlobalConnectValues.connectValues.DeleteOldLogDays;
            this.numericParallelDegree.Value = GlobalConnectValues.connectValues.ParallelDegree;
        }

        /// <summary>
        /// Publishes this form through MainFormInstance once it loads.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            MainForm.MainFormInstance = this;
        }

        /// <summary>
        /// The sign-in prompt opens only after the main window is visible.
        /// </summary>
        private void MainForm_Shown(object sender, EventArgs e)
        {
            this.LoadSigininForm();
        }

        private void menuSignin_Click(object sender, EventArgs e)
        {
            this.LoadSigininForm();
        }

        /// <summary>
        /// async void: the code runs on the UI thread up to the await, and the UI thread resumes it
        /// afterwards. The login dialog is modal and disposed straight away. On OK, the conflicting
        /// actions are disabled and the site tree is built by SPBMain.GetWebs on a thread-pool
        /// thread. Cancel or Abort on the dialog does nothing beyond leaving the tree cleared.
        /// </summary>
        private async void LoadSigininForm()
        {
            // The tree is cleared before the dialog so a cancelled or failed sign-in leaves no
            // stale sites checked.
            this.treeViewSite.Nodes.Clear();

            LoginForm frm1 = new LoginForm();
            DialogResult dr1 = frm1.ShowDialog();
            frm1.Dispose();

            if (dr1 == DialogResult.OK)
            {
                Cursor preCursor = Cursor.Current;
                Cursor.Current = Cursors.WaitCursor;
                this.treeViewSite.UseWaitCursor = true;
                this.btnExec.Enabled = false;
                this.menuSignin.Enabled = false;
                this.menuInstall.Enabled = false;
                this.menuReg.Enabled = false;
                this.menuLang.Enabled = false;
                this.menuBatch.Enabled = false;

                this.textInfo.Clear();
                SPOther.WriteInfoText(CultureControl.GetResString("FRM_MAIN_LOG_LSITE"));

                TreeNode siteLists = null;
                // A non-null token marks an operation in progress, and MainForm_Closing asks for
                // confirmation while it is set. The OperationCanceledException catch below handles
                // a cancel raised through it during the fetch.
                SPBMain.cToken = new CancellationTokenSource();
                try
                {

                    await Task.Run(() =>
                    {
                        // SetCulture is called again inside the task because the task runs on a
                        // pool thread, not the UI thread.
                        CultureControl.SetCulture(GlobalConnectValues.connectValues.NeutralLang);
                        siteLists = SPBMain.GetWebs();
                    });

                }
                catch (OperationCanceledException oe)
                {
                    SPOther.DebugLog(oe, "Cancel Request");
                    System.Windows.Forms.MessageBox.Show(this, CultureControl.GetResString("FRM_MAIN_MSG_CAN"),
                          CultureControl.GetResString("FRM_MAIN_MSG_CAN_CAP"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    SPOther.WriteInfoText(CultureControl.GetResString("FRM_MAIN_LOG_CAN"));
                    siteLists = null;
                }
                catch (Exception ex)
                {
                    SPOther.WriteErrorDetail(ex, "Get Site List");
                    System.Windows.Forms.MessageBox.Show(this, ex.Message.ToString(), CultureControl.GetResString("FRM_MAIN_MSG_EXC_CAP"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    siteLists = null;
                }
                // The token is reset whatever the outcome, so the next Execute click starts a run
                // instead of sending a cancel.
                SPBMain.cToken = null;

                if (siteLists != null)
                {
                    // After Clear and one Add, TopNode is that root, so Expand shows its first
                    // level of sites.
                    this.treeViewSite.Nodes.Add(siteLists);
                    this.treeViewSite.TopNode.Expand();
                    SPOther.WriteInfoText(CultureControl.GetResString("FRM_MAIN_LOG_DONE"));
                }
                else
                {
                    SPOther.WriteInfoText(CultureControl.GetResString("FRM_MAIN_LOG_FAIL"));
                }

                this.btnExec.Enabled = true;
                this.menuSignin.Enabled = true;
                this.menuInstall.Enabled = true;
                this.menuReg.Enabled = true;
                this.menuLang.Enabled = true;
                this.menuBatch.Enabled = true;

                this.treeViewSite.UseWaitCursor = false;
                Cursor.Current = preCursor;
            }
        }

        /// <summary>
        /// The button has two roles. While SPBMain.cToken is non-null a click only requests
        /// cancellation and returns; the handler instance still awaiting ExecBackup restores the UI
        /// once the task ends or throws OperationCanceledException. Otherwise it validates the
        /// settings and starts a run.
        /// </summary>
        private async void btnExec_Click(object sender, EventArgs e)
        {
            if (SPBMain.cToken != null)
            {
                //Cancel
                SPBMain.cToken.Cancel();

                if (!SPBBatchMain.batchMode)
                {
                    // Outside batch mode the button is disabled with a waiting caption until the
                    // running handler restores it.
                    ButtonWait();
                }
                SPOther.DebugLog(0, CultureControl.GetResString("FRM_FRM_MAIN_LOG_CANRQ"));
                SPOther.WriteInfoText(CultureControl.GetResString("FRM_FRM_MAIN_LOG_CANRQ"));
            }
            else
            {
                //Execution

                //Validation
                if (String.IsNullOrEmpty(GlobalConnectValues.connectValues.Path) ||
                    !System.IO.Directory.Exists(GlobalConnectValues.connectValues.Path))
                {
                    // The check reads connectValues.Path. textPath updates that value on Leave and
                    // through the folder dialog, and focus leaving the box for this button raises
                    // Leave first.
                    System.Windows.Forms.MessageBox.Show(this, CultureControl.GetResString("FRM_MAIN_ERR_PATH"),
                                                        CultureControl.GetResString("FRM_MAIN_ERR_PATH_CAP"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    SPOther.ExecLog(CultureControl.GetResString("FRM_MAIN_LOG_ERR_PATH") + " : " + GlobalConnectValues.connectValues.Path);
                    return;
                }

                // The free edition may back up at most one checked site; any larger selection is
                // rejected before the empty check.
                List<string> selectedUrl = this.GetCheckedSite(this.treeViewSite);
                if (PIDCore.GlobalPIDValues.pidValues.Edition == PIDCore.LIC_EDITION.FREE && selectedUrl.Count > 1)
                {
                    System.Windows.Forms.MessageBox.Show(this, CultureControl.GetResString("FRM_MAIN_ERR_FLIMIT"),
                                      Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                if (selectedUrl.Count <= 0)
                {
                    SPOther.WriteInfoText(CultureControl.GetResString("FRM_MAIN_LOG_NOSELECT"));
                    return;
                }

                //Backup
                Cursor preCursor = Cursor.Current;
                // All settings controls are locked for the run so connectValues does not change
                // under ExecBackup. btnExec stays enabled and is relabelled as Cancel.
                Cursor.Current = Cursors.WaitCursor;
                this.treeViewSite.UseWaitCursor = true;
                this.btnExec.Text = CultureControl.GetResString("FRM_MAIN_BTN_CAN");
                this.menuSignin.Enabled = false;
                this.menuInstall.Enabled = false;
                this.menuReg.Enabled = false;
                this.menuLang.Enabled = false;
                this.menuBatch.Enabled = false;
                this.treeViewSite.Enabled = false;
                this.textPath.Enabled = false;
                this.btnSelectPath.Enabled = false;
                this.rdoModeFull.Enabled = false;
                this.rdoModeDiff.Enabled = false;
                this.checkHidden.Enabled = false;
                this.checkMaxPath.Enabled = false;
                this.checkPerfLog.Enabled = false;
                this.numericDeleteOldLogDays.Enabled = false;
                this.numericParallelDegree.Enabled = false;

                SPBMain.cToken = new CancellationTokenSource();
                try
                {
                    SPOther.ExecLog(CultureControl.GetResString("FRM_MAIN_LOG_BKMODE"));
                    SPOther.ExecLog(CultureControl.GetResString("FRM_MAIN_LOG_BKMODE_OD") + " : " + rdoModeFull.Checked.ToString());
                    SPOther.ExecLog(CultureControl.GetResString("FRM_MAIN_LOG_BKMODE_HD") + " : " + checkHidden.Checked.ToString());
                    SPOther.ExecLog(CultureControl.GetResString("FRM_MAIN_LOG_BKMODE_PH") + " : " + this.textPath.Text);
                    // The error counter is reset so that WriteErrList reports only this run's
                    // errors.
                    SPBMain.ErrCounter.Clear();

                    SPOther.WriteInfoText(CultureControl.GetResString("FRM_MAIN_LOG_BS_ST"));
                    // ExecBackup runs on a pool thread with the list captured here. The UI thread
                    // stays free to handle the Cancel click and the log flushes.
                    await Task.Run(() =>
                    {
                        CultureControl.SetCulture(GlobalConnectValues.connectValues.NeutralLang);
                        SPBMain.ExecBackup(selectedUrl);
                    });
                    SPOther.WriteInfoText(CultureControl.GetResString("FRM_MAIN_LOG_BS_END"));
                    SPOther.WriteErrList();

                }
                catch (OperationCanceledException oe)
                {
                    SPOther.DebugLog(oe, "Cancel Request");
                    System.Windows.Forms.MessageBox.Show(this, CultureControl.GetResString("FRM_MAIN_MSG_CAN"),
                          CultureControl.GetResString("FRM_MAIN_MSG_CAN_CAP"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    SPOther.WriteInfoText(CultureControl.GetResString("FRM_MAIN_LOG_CAN"));
                    SPOther.WriteErrList();
                    // The button is re-enabled here because ButtonWait disabled it when the cancel
                    // was requested.
                    btnExec.Enabled = true;
                }
                catch (Exception ex)
                {
                    SPOther.WriteErrorDetail(ex, "Backup");
                    System.Windows.Forms.MessageBox.Show(this, ex.Message.ToString(), CultureControl.GetResString("FRM_MAIN_MSG_EXC_CAP"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                // Cleared after success, cancel or error alike, so the button reverts to starting
                // a run.
                SPBMain.cToken = null;

                Cursor.Current = preCursor;

                this.treeViewSite.UseWaitCursor = false;
                this.btnExec.Text = CultureControl.GetResString("FRM_MAIN_BTN_EXEC");
                this.btnExec.Enabled = true;
                this.menuSignin.Enabled = true;
                this.menuInstall.Enabled = true;
                this.menuReg.Enabled = true;
                this.menuLang.Enabled = true;
                this.menuBatch.Enabled = true;
                this.treeViewSite.Enabled = true;
                this.textPath.Enabled = true;
                this.btnSelectPath.Enabled = true;
                this.checkMaxPath.Enabled = true;
                this.checkPerfLog.Enabled = true;
                this.numericDeleteOldLogDays.Enabled = true;
                this.numericParallelDegree.Enabled = true;

                // The mode and hidden controls are re-enabled only for professional editions,
                // which keeps the free edition's full-mode lock from SetControl in place.
                if (PIDCore.GlobalPIDValues.pidValues.Edition == PIDCore.LIC_EDITION.PROFESSIONAL
                    || PIDCore.GlobalPIDValues.pidValues.Edition == PIDCore.LIC_EDITION.PROFESSIONAL_2)
                {
                    this.rdoModeFull.Enabled = true;
                    this.rdoModeDiff.Enabled = true;
                    this.checkHidden.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Uses Invoke, so a caller on another thread blocks until the UI thread has updated the
        /// button; called from the UI thread, it runs immediately.
        /// </summary>
        public void ButtonWait()
        {
            this.Invoke((MethodInvoker)(() =>
            {
                this.btnExec.Enabled = false;
                this.btnExec.Text = CultureControl.GetResString("FRM_MAIN_BTN_WAIT");
            }));
        }


        /// <summary>
        /// Checked changes made in code arrive with Action Unknown. Filtering them out means only
        /// the user's click starts a cascade, and CheckChildNodes's own assignments do not restart
        /// it.
        /// </summary>
        private void treeViewSite_AfterCheck(object sender, TreeViewEventArgs e)
        {
            if (e.Action != TreeViewAction.Unknown)
            {
                TreeNode node = e.Node;
                if (node.Nodes.Count > 0)
                {
                    this.CheckChildNodes(node, node.Checked);
                }
            }
        }

        /// <summary>
        /// Depth-first, every descendant takes the parent's state. Changing a child never updates
        /// its parent.
        /// </summary>
        private void CheckChildNodes(TreeNode vnode, bool vchecked)
        {
            foreach (TreeNode childnode in vnode.Nodes)
            {
                childnode.Checked = vchecked;
                if (childnode.Nodes.Count > 0)
                {
                    this.CheckChildNodes(childnode, vchecked);
                }
            }
        }

        /// <summary>
        /// Returns the Tag strings of every checked non-root node in depth-first pre-order, logging
        /// the start, each URL and the end.
        /// </summary>
        private List<string> GetCheckedSite(TreeView tView)
        {
            List<string> selectedUrl = new List<string>();

            TreeNodeCollection nodes = tView.Nodes;

            SPOther.ExecLog(CultureControl.GetResString("FRM_MAIN_LOG_GETSITE_ST"));
            foreach (TreeNode n in nodes)
            {
                this.GetCheckedSite_Sub(n, selectedUrl);
            }
            SPOther.ExecLog(CultureControl.GetResString("FRM_MAIN_LOG_GETSITE_END"));

            return selectedUrl;
        }

        private void GetCheckedSite_Sub(TreeNode node, List<string> selectedUrl)
        {
            // Level-0 roots are never returned, even when checked; checking one only cascades to
            // its sites. A checked non-root node with a null Tag would throw
            // NullReferenceException here.
            if (node.Checked && node.Level != 0)
            {
                selectedUrl.Add(node.Tag.ToString());
                SPOther.ExecLog(node.Tag.ToString());
            }

            //再帰的に子ノードを処理する
            foreach (TreeNode n in node.Nodes)
            {
                GetCheckedSite_Sub(n, selectedUrl);
            }
        }

        /// <summary>
        /// While an operation is active the user must confirm; No cancels the close. The config is
        /// saved only when the close goes ahead, and a save failure is reported but does not stop
        /// the close.
        /// </summary>
        private void MainForm_Closing(object sender, FormClosingEventArgs e)
        {
            if (SPBMain.cToken != null)
            {
                if (MessageBox.Show(this, CultureControl.GetResString("FRM_MAIN_CONF_CAN"),
                                    CultureControl.GetResString("FRM_MAIN_CONF_CAN_CAP"), MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes)
                {
                    SPBMain.cToken = null;
                    SPOther.WriteInfoText(CultureControl.GetResString("FRM_MAIN_MSG_CAN"));
                }
                else
                {
                    e.Cancel = true;
                }
            }

            if (!e.Cancel)
            {
                try
                {
                    //Config書込み
                    ConnectValues.WriteConfig(GlobalConnectValues.connectValues);
                }
                catch (Exception ex)
                {
                    SPOther.DebugLog(ex, "Write Config");
                    SPOther.DebugLog(0, "Can not write Config-file.");
                    System.Windows.Forms.MessageBox.Show(this, ex.Message, CultureControl.GetResString("FRM_MAIN_ERR_SAVE_CAP"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Close raises FormClosing, so this takes the same confirm-and-save path as the title-bar
        /// close button.
        /// </summary>
        private void menuEnd_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// The chosen folder is written to both the box and the config, since setting Text does not
        /// raise Leave. Cancelling the dialog leaves both unchanged.
        /// </summary>
        private void btnSelectPath_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog dlg1 = new FolderBrowserDialog();
            dlg1.Description = CultureControl.GetResString("FRM_MAIN_SEL_FLDR");
            dlg1.RootFolder = System.Environment.SpecialFolder.Desktop;
            dlg1.ShowNewFolderButton = true;
            if (dlg1.ShowDialog(this) == DialogResult.OK)
            {
                this.textPath.Text = dlg1.SelectedPath;
                GlobalConnectValues.connectValues.Path = dlg1.SelectedPath;
            }
        }


        /// <summary>
        /// This and the other setting handlers write straight into the shared config; nothing else
        /// is needed, because the config is saved on close.
        /// </summary>
        private void checkHidden_CheckedChanged(object sender, EventArgs e)
        {
            GlobalConnectValues.connectValues.Hidden = this.checkHidden.Checked;
        }

        /// <summary>
        /// Full mode stores OverWrite = true and Diff stores false. Buttons in the same group box
        /// already uncheck each other.
        /// </summary>
        private void rdoModeFull_CheckedChanged(object sender, EventArgs e)
        {
            if (this.rdoModeFull.Checked)
            {
                GlobalConnectValues.connectValues.OverWrite = true;
                this.rdoModeDiff.Checked = false;
            }
        }

        private void rdoModeDiff_CheckedChanged(object sender, EventArgs e)
        {
            if (this.rdoModeDiff.Checked)
            {
                GlobalConnectValues.connectValues.OverWrite = false;
                this.rdoModeDiff.Checked = true;
            }
        }

        private void checkMaxPath_CheckedChanged(object sender, EventArgs e)
        {
            GlobalConnectValues.connectValues.OverMaxPath = this.checkMaxPath.Checked;
        }

        private void checkPerfLog_CheckedChanged(object sender, EventArgs e)
        {
            GlobalConnectValues.connectValues.PerfLog = this.checkPerfLog.Checked;
        }

        /// <summary>
        /// The designer limits this to 0–9999 days and ParallelDegree to 1–4, so the int casts stay
        /// in range.
        /// </summary>
        private void numericDeleteOldLogDays_ValueChanged(object sender, EventArgs e)
        {
            GlobalConnectValues.connectValues.DeleteOldLogDays = (int)this.numericDeleteOldLogDays.Value;
        }

        private void numericParallelDegree_ValueChanged(object sender, EventArgs e)
        {
            GlobalConnectValues.connectValues.ParallelDegree = (int)this.numericParallelDegree.Value;
        }

        /// <summary>
        /// With a professional edition the menu item unregisters the license. Otherwise it opens
        /// the registration form and then re-checks the license with CheckPID. SetControl runs
        /// afterwards in both paths to refresh the title, menu caption and mode controls.
        /// </summary>
        private void menuReg_Click(object sender, EventArgs e)
        {
            if (PIDCore.GlobalPIDValues.pidValues.Edition == PIDCore.LIC_EDITION.PROFESSIONAL ||
             PIDCore.GlobalPIDValues.pidValues.Edition == PIDCore.LIC_EDITION.PROFESSIONAL_2)
            {
                PID.Win.PIDWin_UnRegDialog.UnRegPID(this);
                this.SetControl();
                return;
            }

            PID.Win.PIDWin_RegForm frm1 = new PID.Win.PIDWin_RegForm();
            frm1.ShowDialog();
            frm1.Dispose();

            //Lic再チェック
            SPCommon.SPOther.CheckPID();
            this.SetControl();
        }

        /// <summary>
        /// After a Yes, the help page opens through the shell's default handler.
        /// </summary>
        private void menuManual_Click(object sender, EventArgs e)
        {
            DialogResult ret = MessageBox.Show(this, CultureControl.GetResString("FRM_MAIN_MAN_SITE"), Application.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question);

            if (ret == DialogResult.Yes)
            {
                Process.Start("https://docs.example/user-guide/");
            }
        }

        /// <summary>
        /// Same confirm-then-open pattern, using the license prompt text.
        /// </summary>
        private void menulicense_Click(object sender, EventArgs e)
        {
            DialogResult ret = MessageBox.Show(this, CultureControl.GetResString("FRM_MAIN_LIC_SITE"), Application.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question);

            if (ret == DialogResult.Yes)
            {
                Process.Start("https://docs.example/user-guide/");
            }
        }

        /// <summary>
        /// Builds the window title from edition and license state, then sets every caption from
        /// resources, which is why the language handlers call it. Free forces Full mode and locks
        /// the mode and hidden controls. Professional editions unlock them and add the end date
        /// when the license is time-limited. An unknown edition only gets a label, and the control
        /// states are left as they were.
        /// </summary>
        private void SetControl()
        {
            string strTitle = CultureControl.GetResString("FRM_MAIN_TITLE");
            switch (PIDCore.GlobalPIDValues.pidValues.Edition)
            {
                case (PIDCore.LIC_EDITION.FREE):
                    if (PIDCore.GlobalPIDValues.pidValues.LicenceStatus != PIDCore.LIC_STATUS.EXPIRED)
                    {
                        strTitle += (" " + CultureControl.GetResString("FRM_MAIN_EDIT_FREE"));
                    }
                    else
                    {
                        strTitle += (" (" + CultureControl.GetResString("FRM_MAIN_TRL_EXP") + ")");
                    }

                    //Full固定
                    this.rdoModeFull.Checked = true;
                    this.rdoModeFull.Enabled = false;
                    this.rdoModeDiff.Enabled = false;
                    this.checkHidden.Checked = false;
                    this.checkHidden.Enabled = false;
                    break;

                case (PIDCore.LIC_EDITION.PROFESSIONAL):
                    strTitle += (" " + CultureControl.GetResString("FRM_MAIN_EDIT_PRO"));

                    if (PIDCore.GlobalPIDValues.pidValues.IsWithTimeLimit())
                    {
                        strTitle += (" (" + CultureControl.GetResString("FRM_MAIN_TRL") + ":" +
                            PIDCore.GlobalPIDValues.pidValues.TermOfValidity.ToShortDateString() + ")");
                    }
                    this.rdoModeFull.Enabled = true;
                    this.checkHidden.Enabled = true;
                    this.rdoModeDiff.Enabled = true;

                    break;

                case (PIDCore.LIC_EDITION.PROFESSIONAL_2):
                    strTitle += (" " + CultureControl.GetResString("FRM_MAIN_EDIT_PSITE"));

                    if (PIDCore.GlobalPIDValues.pidValues.IsWithTimeLimit())
                    {
                        strTitle += (" (" + CultureControl.GetResString("FRM_MAIN_TRL") + ":" +
                             PIDCore.GlobalPIDValues.pidValues.TermOfValidity.ToShortDateString() + ")");
                    }
                    this.rdoModeFull.Enabled = true;
                    this.checkHidden.Enabled = true;
                    this.rdoModeDiff.Enabled = true;

                    break;

                default:
                    strTitle += (" " + CultureControl.GetResString("FRM_MAIN_UKNWN"));
                    break;
            }
            // Example result: title, edition label, optional trial date in parentheses, then " Ver
            // " plus the product version.
            this.Text = strTitle + " Ver " + Application.ProductVersion;

            if (PIDCore.GlobalPIDValues.pidValues.Edition == PIDCore.LIC_EDITION.PROFESSIONAL ||
                PIDCore.GlobalPIDValues.pidValues.Edition == PIDCore.LIC_EDITION.PROFESSIONAL_2)
            {
                // The caption matches menuReg_Click, which unregisters for exactly these two
                // editions.
                menuReg.Text = CultureControl.GetResString("FRM_MAIN_MENU_UNREG");
            }
            else
            {
                menuReg.Text = CultureControl.GetResString("FRM_MAIN_MENU_REG");
            }

            //Control
            this.grpBMode.Text = CultureControl.GetResString("FRM_MAIN_GRP_BMD");
            this.rdoModeFull.Text = CultureControl.GetResString("FRM_MAIN_RDO_FULL");
            this.rdoModeDiff.Text = CultureControl.GetResString("FRM_MAIN_RDO_DIFF");
            this.checkHidden.Text = CultureControl.GetResString("FRM_MAIN_CHK_HDN");
            this.lblPath.Text = CultureControl.GetResString("FRM_MAIN_LBL_PATH");
            this.checkMaxPath.Text = CultureControl.GetResString("FRM_MAIN_LBL_MAX");
            this.checkPerfLog.Text = CultureControl.GetResString("FRM_MAIN_CHK_PERFLOG");
            this.labelDeleteOldLogDays.Text = CultureControl.GetResString("FRM_MAIN_LBL_DELLOGDAYS");
            this.labelParallelDegree.Text = CultureControl.GetResString("FRM_MAIN_LBL_PARALLEL");
            this.btnExec.Text = CultureControl.GetResString("FRM_MAIN_BTN_EXEC");

            //menu
            this.menuFile.Text = CultureControl.GetResString("FRM_MAIN_MENU_FILE");
            this.menuSignin.Text = CultureControl.GetResString("FRM_MAIN_MENU_SIN");
            this.menuEnd.Text = CultureControl.GetResString("FRM_MAIN_MENU_END");

            this.menuConfig.Text = CultureControl.GetResString("FRM_MAIN_MENU_CNF");
            this.menuLang.Text = CultureControl.GetResString("FRM_MAIN_MENU_LANG");
            this.menuLangDef.Text = CultureControl.GetResString("FRM_MAIN_MENU_LANG_DEF");
            this.menuLangEn.Text = CultureControl.GetResString("FRM_MAIN_MENU_LANG_EN");
            this.menuLangJa.Text = CultureControl.GetResString("FRM_MAIN_MENU_LANG_JA");
            this.menuInstall.Text = CultureControl.GetResString("FRM_MAIN_MENU_SCNF");

            this.menuBatch.Text = CultureControl.GetResString("FRM_MAIN_MENU_BAT");

            this.menuHelp.Text = CultureControl.GetResString("FRM_MAIN_MENU_HLP");
            this.menuManual.Text = CultureControl.GetResString("FRM_MAIN_MENU_MAN");
            this.menulicense.Text = CultureControl.GetResString("FRM_MAIN_MENU_LIC");
            this.menuVersion.Text = CultureControl.GetResString("FRM_MAIN_MENU_VER");

            this.menuCertCreate.Text = CultureControl.GetResString("FRM_MAIN_MENU_CERTCREATE");

        }

        private void menuVersion_Click(object sender, EventArgs e)
        {
            // Modal dialog disposed as soon as it closes; menuInstall_Click follows the same
            // pattern.
            VerForm ofrm = new VerForm();
            ofrm.ShowDialog();
            ofrm.Dispose();
        }

        private void menuInstall_Click(object sender, EventArgs e)
        {
            SettingForm ofrm = new SettingForm();
            ofrm.ShowDialog();
            ofrm.Dispose();
        }

        private void textPath_Leave(object sender, EventArgs e)
        {
            // Typed paths reach the config only here, when focus leaves the box.
            GlobalConnectValues.connectValues.Path = this.textPath.Text;
        }

        private void menuLangDef_Click(object sender, EventArgs e)
        {
            // Stores the value used for the default-language choice and applies it. Each language
            // handler updates the check marks so only one is set, then calls SetControl to redraw
            // captions in the new language; the choice is saved with the config on close.
            GlobalConnectValues.connectValues.NeutralLang = "@@";
            CultureControl.SetCulture(GlobalConnectValues.connectValues.NeutralLang);

            this.menuLangDef.Checked = true;
            this.menuLangEn.Checked = false;
            this.menuLangJa.Checked = false;
            this.SetControl();
        }

        private void menulangEn_Click(object sender, EventArgs e)
        {
            GlobalConnectValues.connectValues.NeutralLang = "en";
            CultureControl.SetCulture(GlobalConnectValues.connectValues.NeutralLang);

            this.menuLangDef.Checked = false;
            this.menuLangEn.Checked = true;
            this.menuLangJa.Checked = false;
            this.SetControl();
        }

        private void menuLangJa_Click(object sender, EventArgs e)
        {
            GlobalConnectValues.connectValues.NeutralLang = "ja";
            CultureControl.SetCulture(GlobalConnectValues.connectValues.NeutralLang);

            this.menuLangDef.Checked = false;
            this.menuLangEn.Checked = false;
            this.menuLangJa.Checked = true;
            this.SetControl();
        }

        /// <summary>
        /// Uses the same selection rules as Execute. The whole current config is written to the
        /// chosen XML file with BatchUrls set to the checked sites and Path removed. The finally
        /// block restores both, so the config saved on close carries no batch URLs and keeps its
        /// path.
        /// </summary>
        private void menuBatch_Click(object sender, EventArgs e)
        {
            List<string> selectedUrl = this.GetCheckedSite(this.treeViewSite);
            if (PIDCore.GlobalPIDValues.pidValues.Edition == PIDCore.LIC_EDITION.FREE && selectedUrl.Count > 1)
            {
                System.Windows.Forms.MessageBox.Show(this, CultureControl.GetResString("FRM_MAIN_ERR_FLIMIT"),
                                  Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (selectedUrl.Count <= 0)
            {
                SPOther.WriteInfoText(CultureControl.GetResString("FRM_MAIN_LOG_NOSELECT"));
                return;
            }

            SaveFileDialog frm = new SaveFileDialog();
            frm.FileName = _batDefname;
            // The dialog starts in the folder that holds the entry assembly.
            frm.InitialDirectory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            frm.Filter = "XML File(*.xml)|*.xml|All Files(*.*)|*.*";
            frm.FilterIndex = 1;
            frm.Title = CultureControl.GetResString("FRM_MAIN_MENU_BAT_CAP");
            frm.RestoreDirectory = true;
            frm.OverwritePrompt = true;
            frm.CheckPathExists = true;

            if (frm.ShowDialog() == DialogResult.OK)
            {
                string sPath = null;
                try
                {
                    //設定から反映を作成
                    GlobalConnectValues.connectValues.BatchUrls = selectedUrl.ToArray();
                    sPath = GlobalConnectValues.connectValues.Path;
                    // The backup path is nulled before the write so it is left out of the batch
                    // file.
                    GlobalConnectValues.connectValues.Path = null; //バックアップパスは除外
                    ConnectValues.WriteConfig(GlobalConnectValues.connectValues, frm.FileName);
                    System.Windows.Forms.MessageBox.Show(this, CultureControl.GetResString("FRM_MAIN_MSG_BATCONF"), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    SPOther.DebugLog(ex, "none");
                    System.Windows.Forms.MessageBox.Show(this, CultureControl.GetResString("FRM_MAIN_ERR_BATCONF"), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    SPOther.WriteInfoText(ex.Message.ToString());
                }
                finally
                {

                    // Runs after success or failure, putting the in-memory config back as it was
                    // before the write.
                    GlobalConnectValues.connectValues.BatchUrls = null;
                    GlobalConnectValues.connectValues.Path = sPath;
                }
            }
        }

        private void certCreateToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // using disposes the modal certificate dialog once it closes.
            using (var frm = new CertCreateForm())
            {
                frm.ShowDialog(this);
            }
        }

    }

}
