/*
 * Main window of a small HTTP server: it loads the port, site root, home pages and switches from
 * WebSrv.ini in the data folder into its controls, and on Start copies them into SrvInfo, saves
 * them back to the INI file and calls WebSrvMain.InitServer with the port. The __busy flag is the
 * shared running state: it drives which controls are enabled, whether closing hides the window to
 * the tray, and whether the address menu items may open a browser. Three context menus are rebuilt
 * on opening from the endpoints of WebSrvMain.Listeners, each turned into an http URL that opens
 * in the default browser. The tray icon's menu and double-click bring the hidden window back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.IO;
using System.Web;
using System.Diagnostics;

namespace WebSrv
{
    public class frmMain : Form
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TextBox txtPort;
        private System.Windows.Forms.Label labelPort;
        private System.Windows.Forms.Button btnStart;
        private System.Windows.Forms.Button btnStop;
        private System.Windows.Forms.NotifyIcon notifyIcon1;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.ToolStripMenuItem menuShow;
        private System.Windows.Forms.ToolStripMenuItem menuAbout;
        private System.Windows.Forms.Label labelRoot;
        private System.Windows.Forms.ComboBox comboRoot;
        private System.Windows.Forms.TextBox txtPages;
        private System.Windows.Forms.Label labelPages;
        private System.Windows.Forms.ToolStripMenuItem menuWarning;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem1;
        private System.Windows.Forms.CheckBox chkBrowse;
        private System.Windows.Forms.Button btnSelectDir;
        private System.Windows.Forms.Button btnBrowMore;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip2;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip3;
        private System.Windows.Forms.ToolStripMenuItem menuBrowOnline2;
        private System.Windows.Forms.ToolStripMenuItem tsmiSelDir;
        private System.Windows.Forms.ToolStripMenuItem tsmiOpenDir;
        private System.Windows.Forms.ToolStripMenuItem menuBrowOnline3;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem2;
        private System.Windows.Forms.Button btnWriteLog;
        private System.Windows.Forms.CheckBox checkWriteLog;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip5;
        private System.Windows.Forms.ToolStripMenuItem tsmiOpenDir3;
        private System.Windows.Forms.ToolStripMenuItem tsmiOpenLogFile;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem4;
        private System.Windows.Forms.ToolStripMenuItem menuBrowOnline1;

        /// <summary>
        /// True only between the start of btnStart_Click's InitServer call and its return;
        /// SetBtnState, OnFormClosing and menuUrlOpen_Click all read it.
        /// </summary>
        private bool __busy = false;      //是否正在进行http监听
        /// <summary>
        /// When true, closing the window while the server runs also shows frmTryIconMsg; it is
        /// saved as "Prompt" in the INI file by WritePromptToINI.
        /// </summary>
        public bool __prompt;    //是否提示

        /// <summary>
        /// Win32 INI file API; the public two- and three-argument wrappers below supply the fixed
        /// WebSrv.ini path.
        /// </summary>
        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section,
            string key, string val, string filePath);

        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section,
        string key, string def, StringBuilder retVal,
        int size, string filePath);

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        //屏蔽设计器自动生成的代码
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmMain));
            this.txtPort = new System.Windows.Forms.TextBox();
            this.labelPort = new System.Windows.Forms.Label();
            this.btnStart = new System.Windows.Forms.Button();
            this.btnStop = new System.Windows.Forms.Button();
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.menuShow = new System.Windows.Forms.ToolStripMenuItem();
            this.menuWarning = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem4 = new System.Windows.Forms.ToolStripSeparator();
            this.menuBrowOnline1 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
            this.menuAbout = new System.Windows.Forms.ToolStripMenuItem();
            this.labelRoot = new System.Windows.Forms.Label();
            this.comboRoot = new System.Windows.Forms.ComboBox();
            this.txtPages = new System.Windows.Forms.TextBox();
            this.labelPages = new System.Windows.Forms.Label();
            this.chkBrowse = new System.Windows.Forms.CheckBox();
            this.btnSelectDir = new System.Windows.Forms.Button();
            this.btnBrowMore = new System.Windows.Forms.Button();
            this.contextMenuStrip2 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.tsmiSelDir = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripSeparator();
            this.tsmiOpenDir = new System.Windows.Forms.ToolStripMenuItem();
            this.menuBrowOnline3 = new System.Windows.Forms.ToolStripMenuItem();
            this.contextMenuStrip3 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.menuBrowOnline2 = new System.Windows.Forms.ToolStripMenuItem();
            this.btnWriteLog = new System.Windows.Forms.Button();
            this.checkWriteLog = new System.Windows.Forms.CheckBox();
            this.contextMenuStrip5 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.tsmiOpenDir3 = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiOpenLogFile = new System.Windows.Forms.ToolStripMenuItem();
            this.contextMenuStrip1.SuspendLayout();
            this.contextMenuStrip2.SuspendLayout();
            this.contextMenuStrip3.SuspendLayout();
            this.contextMenuStrip5.SuspendLayout();
            this.SuspendLayout();
            // 
            // txtPort
            // 
            this.txtPort.AccessibleDescription = null;
            this.txtPort.AccessibleName = null;
            resources.ApplyResources(this.txtPort, "txtPort");
            this.txtPort.BackgroundImage = null;
            this.txtPort.Font = null;
            this.txtPort.Name = "txtPort";
            // 
            // labelPort
            // 
            this.labelPort.AccessibleDescription = null;
            this.labelPort.AccessibleName = null;
            resources.ApplyResources(this.labelPort, "labelPort");
            this.labelPort.Font = null;
            this.labelPort.Name = "labelPort";
            // 
            // btnStart
            // 
            this.btnStart.AccessibleDescription = null;
            this.btnStart.AccessibleName = null;
            resources.ApplyResources(this.btnStart, "btnStart");
            this.btnStart.BackgroundImage = null;
            this.btnStart.Font = null;
            this.btnStart.Name = "btnStart";
            this.btnStart.UseVisualStyleBackColor = true;
            this.btnStart.Click += new System.EventHandler(this.btnStart_Click);
            // 
            // btnStop
            // 
            this.btnStop.AccessibleDescription = null;
            this.btnStop.AccessibleName = null;
            resources.ApplyResources(this.btnStop, "btnStop");
            this.btnStop.BackgroundImage = null;
            this.btnStop.Font = null;
            this.btnStop.Name = "btnStop";
            this.btnStop.UseVisualStyleBackColor = true;
            this.btnStop.Click += new System.EventHandler(this.btnStop_Click);
            // 
            // notifyIcon1
            // 
            resources.ApplyResources(this.notifyIcon1, "notifyIcon1");
            this.notifyIcon1.ContextMenuStrip = this.contextMenuStrip1;
            this.notifyIcon1.DoubleClick += new System.EventHandler(this.notifyIcon1_DoubleClick);
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.AccessibleDescription = null;
            this.contextMenuStrip1.AccessibleName = null;
            resources.ApplyResources(this.contextMenuStrip1, "contextMenuStrip1");
            this.contextMenuStrip1.BackgroundImage = null;
            this.contextMenuStrip1.Font = null;
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menuShow,
            this.menuWarning,
            this.toolStripMenuItem4,
            this.menuBrowOnline1,
            this.toolStripMenuItem1,
            this.menuAbout});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            // 
            // menuShow
            // 
            this.menuShow.AccessibleDescription = null;
            this.menuShow.AccessibleName = null;
            resources.ApplyResources(this.menuShow, "menuShow");
            this.menuShow.BackgroundImage = null;
            this.menuShow.Name = "menuShow";
            this.menuShow.ShortcutKeyDisplayString = null;
            this.menuShow.Click += new System.EventHandler(this.menuShow_Click);
            // 
            // menuWarning
            // 
            this.menuWarning.AccessibleDescription = null;
            this.menuWarning.AccessibleName = null;
            resources.ApplyResources(this.menuWarning, "menuWarning");
            this.menuWarning.BackgroundImage = null;
            this.menuWarning.Name = "menuWarning";
            this.menuWarning.ShortcutKeyDisplayString = null;
            this.menuWarning.Click += new System.EventHandler(this.menuWarning_Click);
            // 
            // toolStripMenuItem4
            // 
            this.toolStripMenuItem4.AccessibleDescription = null;
            this.toolStripMenuItem4.AccessibleName = null;
            resources.ApplyResources(this.toolStripMenuItem4, "toolStripMenuItem4");
            this.toolStripMenuItem4.Name = "toolStripMenuItem4";
            // 
            // menuBrowOnline1
            // 
            this.menuBrowOnline1.AccessibleDescription = null;
            this.menuBrowOnline1.AccessibleName = null;
            resources.ApplyResources(this.menuBrowOnline1, "menuBrowOnline1");
            this.menuBrowOnline1.BackgroundImage = null;
            this.menuBrowOnline1.Name = "menuBrowOnline1";
            this.menuBrowOnline1.ShortcutKeyDisplayString = null;
            // 
            // toolStripMenuItem1
            // 
            this.toolStripMenuItem1.AccessibleDescription = null;
            this.toolStripMenuItem1.AccessibleName = null;
            resources.ApplyResources(this.toolStripMenuItem1, "toolStripMenuItem1");
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            // 
            // menuAbout
            // 
            this.menuAbout.AccessibleDescription = null;
            this.menuAbout.AccessibleName = null;
            resources.ApplyResources(this.menuAbout, "menuAbout");
            this.menuAbout.BackgroundImage = null;
            this.menuAbout.Name = "menuAbout";
            this.menuAbout.ShortcutKeyDisplayString = null;
            this.menuAbout.Click += new System.EventHandler(this.menuAbout_Click);
            // 
            // labelRoot
            // 
            this.labelRoot.AccessibleDescription = null;
            this.labelRoot.AccessibleName = null;
            resources.ApplyResources(this.labelRoot, "labelRoot");
            this.labelRoot.Font = null;
            this.labelRoot.Name = "labelRoot";
            // 
            // comboRoot
            // 
            this.comboRoot.AccessibleDescription = null;
            this.comboRoot.AccessibleName = null;
            resources.ApplyResources(this.comboRoot, "comboRoot");
            this.comboRoot.BackgroundImage = null;
            this.comboRoot.Font = null;
            this.comboRoot.FormattingEnabled = true;
            this.comboRoot.Items.AddRange(new object[] {
            resources.GetString("comboRoot.Items"),
            resources.GetString("comboRoot.Items1")});
            this.comboRoot.Name = "comboRoot";
            // 
            // txtPages
            // 
            this.txtPages.AccessibleDescription = null;
            this.txtPages.AccessibleName = null;
            resources.ApplyResources(this.txtPages, "txtPages");
            this.txtPages.BackgroundImage = null;
            this.txtPages.Font = null;
            this.txtPages.Name = "txtPages";
            // 
            // labelPages
            // 
            this.labelPages.AccessibleDescription = null;
            this.labelPages.AccessibleName = null;
            resources.ApplyResources(this.labelPages, "labelPages");
            this.labelPages.Font = null;
            this.labelPages.Name = "labelPages";
            // 
            // chkBrowse
            // 
            this.chkBrowse.AccessibleDescription = null;
            this.chkBrowse.AccessibleName = null;
            resources.ApplyResources(this.chkBrowse, "chkBrowse");
            this.chkBrowse.BackgroundImage = null;
            this.chkBrowse.Font = null;
            this.chkBrowse.Name = "chkBrowse";
            this.chkBrowse.UseVisualStyleBackColor = true;
            // 
            // btnSelectDir
            // 
            this.btnSelectDir.AccessibleDescription = null;
            this.btnSelectDir.AccessibleName = null;
            resources.ApplyResources(this.btnSelectDir, "btnSelectDir");
            this.btnSelectDir.BackgroundImage = null;
            this.btnSelectDir.Font = null;
            this.btnSelectDir.Name = "btnSelectDir";
            this.btnSelectDir.UseVisualStyleBackColor = true;
            this.btnSelectDir.Click += new System.EventHandler(this.btnSelectDir_Click);
            // 
            // btnBrowMore
            // 
            this.btnBrowMore.AccessibleDescription = null;
            this.btnBrowMore.AccessibleName = null;
            resources.ApplyResources(this.btnBrowMore, "btnBrowMore");
            this.btnBrowMore.BackgroundImage = null;
            this.btnBrowMore.Font = null;
            this.btnBrowMore.Name = "btnBrowMore";
            this.btnBrowMore.UseVisualStyleBackColor = true;
            this.btnBrowMore.Click += new System.EventHandler(this.btnBrowMore_Click);
            // 
            // contextMenuStrip2
            // 
            this.contextMenuStrip2.AccessibleDescription = null;
            this.contextMenuStrip2.AccessibleName = null;
            resources.ApplyResources(this.contextMenuStrip2, "contextMenuStrip2");
            this.contextMenuStrip2.BackgroundImage = null;
            this.contextMenuStrip2.Font = null;
            this.contextMenuStrip2.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsmiSelDir,
            this.toolStripMenuItem2,
            this.tsmiOpenDir,
            this.menuBrowOnline3});
            this.contextMenuStrip2.Name = "contextMenuStrip2";
            // 
            // tsmiSelDir
            // 
            this.tsmiSelDir.AccessibleDescription = null;
            this.tsmiSelDir.AccessibleName = null;
            resources.ApplyResources(this.tsmiSelDir, "tsmiSelDir");
            this.tsmiSelDir.BackgroundImage = null;
            this.tsmiSelDir.Name = "tsmiSelDir";
            this.tsmiSelDir.ShortcutKeyDisplayString = null;
            this.tsmiSelDir.Click += new System.EventHandler(this.tsmiSelDir_Click);
            // 
            // toolStripMenuItem2
            // 
            this.toolStripMenuItem2.AccessibleDescription = null;
            this.toolStripMenuItem2.AccessibleName = null;
            resources.ApplyResources(this.toolStripMenuItem2, "toolStripMenuItem2");
            this.toolStripMenuItem2.Name = "toolStripMenuItem2";
            // 
            // tsmiOpenDir
            // 
            this.tsmiOpenDir.AccessibleDescription = null;
            this.tsmiOpenDir.AccessibleName = null;
            resources.ApplyResources(this.tsmiOpenDir, "tsmiOpenDir");
            this.tsmiOpenDir.BackgroundImage = null;
            this.tsmiOpenDir.Name = "tsmiOpenDir";
            this.tsmiOpenDir.ShortcutKeyDisplayString = null;
            this.tsmiOpenDir.Click += new System.EventHandler(this.tsmiOpenDir_Click);
            // 
            // menuBrowOnline3
            // 
            this.menuBrowOnline3.AccessibleDescription = null;
            this.menuBrowOnline3.AccessibleName = null;
            resources.ApplyResources(this.menuBrowOnline3, "menuBrowOnline3");
            this.menuBrowOnline3.BackgroundImage = null;
            this.menuBrowOnline3.Name = "menuBrowOnline3";
            this.menuBrowOnline3.ShortcutKeyDisplayString = null;
            // 
            // contextMenuStrip3
            // 
            this.contextMenuStrip3.AccessibleDescription = null;
            this.contextMenuStrip3.AccessibleName = null;
            resources.ApplyResources(this.contextMenuStrip3, "contextMenuStrip3");
            this.contextMenuStrip3.BackgroundImage = null;
            this.contextMenuStrip3.Font = null;
            this.contextMenuStrip3.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menuBrowOnline2});
            this.contextMenuStrip3.Name = "contextMenuStrip3";
            // 
            // menuBrowOnline2
            // 
            this.menuBrowOnline2.AccessibleDescription = null;
            this.menuBrowOnline2.AccessibleName = null;
            resources.ApplyResources(this.menuBrowOnline2, "menuBrowOnline2");
            this.menuBrowOnline2.BackgroundImage = null;
            this.menuBrowOnline2.Name = "menuBrowOnline2";
            this.menuBrowOnline2.ShortcutKeyDisplayString = null;
            // 
            // btnWriteLog
            // 
            this.btnWriteLog.AccessibleDescription = null;
            this.btnWriteLog.AccessibleName = null;
            resources.ApplyResources(this.btnWriteLog, "btnWriteLog");
            this.btnWriteLog.BackgroundImage = null;
            this.btnWriteLog.Font = null;
            this.btnWriteLog.Name = "btnWriteLog";
            this.btnWriteLog.UseVisualStyleBackColor = true;
            this.btnWriteLog.Click += new System.EventHandler(this.btnWriteLog_Click);
            // 
            // checkWriteLog
            // 
            this.checkWriteLog.AccessibleDescription = null;
            this.checkWriteLog.AccessibleName = null;
            resources.ApplyResources(this.checkWriteLog, "checkWriteLog");
            this.checkWriteLog.BackgroundImage = null;
            this.checkWriteLog.Font = null;
            this.checkWriteLog.Name = "checkWriteLog";
            this.checkWriteLog.UseVisualStyleBackColor = true;
            // 
            // contextMenuStrip5
            // 
            this.contextMenuStrip5.AccessibleDescription = null;
            this.contextMenuStrip5.AccessibleName = null;
            resources.ApplyResources(this.contextMenuStrip5, "contextMenuStrip5");
            this.contextMenuStrip5.BackgroundImage = null;
            this.contextMenuStrip5.Font = null;
            this.contextMenuStrip5.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsmiOpenDir3,
            this.tsmiOpenLogFile});
            this.contextMenuStrip5.Name = "contextMenuStrip4";
            // 
            // tsmiOpenDir3
            // 
            this.tsmiOpenDir3.AccessibleDescription = null;
            this.tsmiOpenDir3.AccessibleName = null;
            resources.ApplyResources(this.tsmiOpenDir3, "tsmiOpenDir3");
            this.tsmiOpenDir3.BackgroundImage = null;
            this.tsmiOpenDir3.Name = "tsmiOpenDir3";
            this.tsmiOpenDir3.ShortcutKeyDisplayString = null;
            this.tsmiOpenDir3.Click += new System.EventHandler(this.tsmiOpenDir3_Click);
            // 
            // tsmiOpenLogFile
            // 
            this.tsmiOpenLogFile.AccessibleDescription = null;
            this.tsmiOpenLogFile.AccessibleName = null;
            resources.ApplyResources(this.tsmiOpenLogFile, "tsmiOpenLogFile");
            this.tsmiOpenLogFile.BackgroundImage = null;
            this.tsmiOpenLogFile.Name = "tsmiOpenLogFile";
            this.tsmiOpenLogFile.ShortcutKeyDisplayString = null;
            this.tsmiOpenLogFile.Click += new System.EventHandler(this.tsmiOpenLogFile_Click);
            // 
            // frmMain
            // 
            this.AccessibleDescription = null;
            this.AccessibleName = null;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImage = null;
            this.Controls.Add(this.btnWriteLog);
            this.Controls.Add(this.checkWriteLog);
            this.Controls.Add(this.btnSelectDir);
            this.Controls.Add(this.labelPages);
            this.Controls.Add(this.txtPages);
            this.Controls.Add(this.btnBrowMore);
            this.Controls.Add(this.chkBrowse);
            this.Controls.Add(this.comboRoot);
            this.Controls.Add(this.labelPort);
            this.Controls.Add(this.txtPort);
            this.Controls.Add(this.labelRoot);
            this.Controls.Add(this.btnStart);
            this.Controls.Add(this.btnStop);
            this.Font = null;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmMain";
            this.Paint += new System.Windows.Forms.PaintEventHandler(this.frmMain_Paint);
            this.contextMenuStrip1.ResumeLayout(false);
            this.contextMenuStrip2.ResumeLayout(false);
            this.contextMenuStrip3.ResumeLayout(false);
            this.contextMenuStrip5.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #region 内置方法
        /// <summary>
        /// 向INI配置文件写入内容
        /// </summary>
        /// <param name="Section">段</param>
        /// <param name="Key">键</param>
        /// <param name="Value">值</param>
        public static void WritePrivateProfileString(string section, string key, string value)
        {
            // If the data folder already ends in a backslash, the join gives a doubled one, which
            // the Replace below collapses back to a single separator.
            string iniFilePath = RequestProcessor.GetDataFolder() + @"\WebSrv.ini";
            iniFilePath = iniFilePath.Replace(@"\\", @"\");
            WritePrivateProfileString(section, key, value, iniFilePath);
        }

        /// <summary>
        /// 读取INI配置文件
        /// </summary>
        /// <param name="Section">段</param>
        /// <param name="Key">键</param>
        /// <returns>值、未读取到默认为空</returns>
        public static string GetPrivateProfileString(string section, string key)
        {
            string iniFilePath = RequestProcessor.GetDataFolder() + @"\WebSrv.ini";
            iniFilePath = iniFilePath.Replace(@"\\", @"\");
            // The API copies at most Capacity characters including the terminator, so longer
            // values come back cut short; a missing key or file yields the empty default.
            StringBuilder temp = new StringBuilder(1024);
            GetPrivateProfileString(section, key,
                string.Empty, temp, temp.Capacity, iniFilePath);
            return temp.ToString();
        }
        #endregion

        public frmMain()
        {
            InitializeComponent();

            // One handler serves all three menus, so whichever one opens refreshes the address
            // lists of all of them.
            this.contextMenuStrip1.Opening += new CancelEventHandler(contextMenuStrip1_Opening);
            this.contextMenuStrip2.Opening += new CancelEventHandler(contextMenuStrip1_Opening);
            this.contextMenuStrip3.Opening += new CancelEventHandler(contextMenuStrip1_Opening);
            
            //初始化端口
            string __port = GetPrivateProfileString("set", "port");
            // Every setting below falls back to a built-in default when the INI key is missing or
            // empty, so a first run with no INI file still fills every control.
            if (string.IsNullOrEmpty(__port))
            {
                __port = "8011";
            }
            this.txtPort.Text = __port;

            //初始化网站根目录
            string __root = GetPrivateProfileString("set", "root");
            if (string.IsNullOrEmpty(__root))
            {
                __root = @"\";
            }

            // The saved root is added to the drop-down only once, so reopening with an already
            // listed path does not duplicate it.
            if (!this.comboRoot.Items.Contains(__root))
            {
                this.comboRoot.Items.Add(__root);
            }

            this.comboRoot.Text = __root;

            //初始化主页
            string __startPage = GetPrivateProfileString("set", "homepage");
            // The home page list is stored on a single INI line with each newline written as a
            // literal \n. This reverses that encoding, with the line break a TextBox shows.
            __startPage = __startPage.Replace(@"\n", "\r\n");
            // The decode runs first, so an empty value stays empty and still gets the index.htm
            // default.
            if (string.IsNullOrEmpty(__startPage))
            {
                __startPage = @"index.htm";
            }
            this.txtPages.Text = __startPage;

            //初始化是否提示
            string _warning = GetPrivateProfileString("set", "Prompt");
            if (string.IsNullOrEmpty(_warning))
            {
                _warning = @"1";
            }
            // Any stored value other than "1" counts as off, matching the "1"/"0" that
            // WritePromptToINI writes.
            this.__prompt = _warning == "1"; //如果是1则提示
            this.menuWarning.Checked = this.__prompt;

            //初始化是否允许浏览
            string _browse = GetPrivateProfileString("set", "EnableBrowse");
            if (string.IsNullOrEmpty(_browse))
            {
                _browse = @"1";
            }

            this.chkBrowse.Checked = _browse == "1"; //如果为1则允许浏览目录

            //初始化是否记录日志
            string _log = GetPrivateProfileString("set", "WriteLog");
            if (string.IsNullOrEmpty(_log))
            {
                _log = "1";
            }
            this.checkWriteLog.Checked = _log == "1"; //如果为1则记录日志

            //设置按钮状态
            SetBtnState();
        }

        void contextMenuStrip1_Opening(object sender, CancelEventArgs e)
        {
            List<string> __ips = new List<string>();

            foreach (TcpListener _listener in WebSrvMain.Listeners)
            {
                __ips.Add(_listener.LocalEndpoint.ToString());
            }

            // With no listeners there is nothing to list, and the menus keep whatever items they
            // already hold.
            if (__ips.Count ==0)
            {
                return;
            }

            //菜单1
            if (!this.InitMenusByIPs(this.menuBrowOnline3.DropDownItems,__ips))
            {
                // The other two menus are rebuilt only when the first one was, which keeps all
                // three menus on the same address list.
                return;
            }

            //菜单2
            this.InitMenusByIPs(this.contextMenuStrip3.Items, __ips);

            //菜单3
            this.InitMenusByIPs(this.menuBrowOnline1.DropDownItems, __ips);

        }

        /// <summary>
        /// 添加菜单项
        /// </summary>
        private bool  InitMenusByIPs(ToolStripItemCollection menuitems,List<string> __ips)
        {
            // Rebuilding is skipped when the menu already holds one address item (with a Tag) per
            // listener, so a design-time placeholder is always replaced. An address that changes
            // while the count stays the same is not picked up.
            if (__ips.Count == menuitems.Count && menuitems[0].Tag != null)
            {
                return false;
            }

            // Walking the list backwards and inserting each item at the front keeps listener
            // order: endpoints A then B become items A then B.
            List<ToolStripMenuItem> __items = new List<ToolStripMenuItem>();

            int _count = __ips.Count;

            for (int _i = _count-1; _i >= 0; _i--)
            {
                string _url = "http://" + __ips[_i] + "/";
                ToolStripMenuItem menuitem = null;
                if (menuitem == null)
                {
                    menuitem = new ToolStripMenuItem();
                    menuitem.Click += new EventHandler(menuUrlOpen_Click);
                    menuitem.Tag = _url;
                    menuitem.Text = _url;
                    __items.Insert(0, menuitem);
                }
                else
                {
                    __items.Add(menuitem);
                }
            }

            // The old items, including any design-time placeholder, are removed before the new
            // ones are added.
            menuitems.Clear();
            foreach (ToolStripMenuItem _item in __items)
            {
                menuitems.Add(_item);
            }

            return true;
        }

        /// <summary>
        /// 点击菜单打开页面
        /// </summary>
        void menuUrlOpen_Click(object sender, EventArgs e)
        {
            // The address items stay visible while the server is stopped, so this guard stops the
            // browser from opening a dead address.
            if (!this.__busy)
            {
                MessageBox.Show("Please start server at first!", "Simple web server");
                return;
            }

            ToolStripMenuItem item = sender as ToolStripMenuItem;

            // A URL string started as a process is opened by the shell in the default browser.
            Process.Start(System.Convert.ToString(item.Tag));
        }

        private void btnStart_Click(object sender, EventArgs e)
        {
            int __port = 8011;
            try
            {
                // ToUInt16 accepts only 0 to 65535. Negative or larger port numbers or non-numeric
                // text throw, and the catch reports a port error.
                __port = System.Convert.ToUInt16(this.txtPort.Text);
                // Every setting is written to the INI file before the server starts, so a later
                // run reloads the values used now. Any exception in this block, not only a bad
                // port, ends in the port error message below, and the server is not started.
                WritePrivateProfileString("set", "port", this.txtPort.Text);

                //获取根目录
                SrvInfo.wwwroot = this.comboRoot.Text;
                WritePrivateProfileString("set", "root",  SrvInfo.wwwroot);

                //获取首页设置
                string __homePage = this.txtPages.Text;
                // SrvInfo receives the text as typed, with CRLF breaks, while the INI copy is
                // flattened: "index.htm" CR LF "default.htm" is stored as index.htm\ndefault.htm
                // with a literal backslash-n, which the constructor turns back into a line break.
                SrvInfo.defaultpage = __homePage;
                __homePage = __homePage.Replace("\r", "");
                __homePage = __homePage.Replace("\n", @"\n");
                WritePrivateProfileString("set", "homepage", __homePage);

                //获取是否允许浏览
                SrvInfo.browdirect = this.chkBrowse.Checked;
                WritePrivateProfileString("set", "EnableBrowse", SrvInfo.browdirect ? "1" : "0");

                //是否记录日志
                SrvInfo.writelog = this.checkWriteLog.Checked;
                WritePrivateProfileString("set", "WriteLog", SrvInfo.writelog ? "1" : "0");

            }
            catch
            {
                MessageBox.Show("Error on port that you specified!", "Simple web server", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Inputs are locked and Stop is enabled before InitServer is called, so settings
            // cannot be changed while it runs.
            this.__busy = true;
            this.SetBtnState();

            //加载设置好的端口
            WebSrvMain.InitServer(__port);

            // Once InitServer returns, the form counts the server as stopped again and re-enables
            // its inputs.
            this.__busy = false;
            this.SetBtnState(); //在上面close之后能自动屏蔽

        }

        /// <summary>
        /// 设定按钮状态
        /// </summary>
        private void SetBtnState()
        {
            this.checkWriteLog.Enabled = !this.__busy;

            this.tsmiSelDir.Enabled = !this.__busy;
            this.chkBrowse.Enabled = !this.__busy;
            this.labelPort.Enabled = !this.__busy;
            this.labelRoot.Enabled = !this.__busy;
            this.labelPages.Enabled = !this.__busy;
            this.txtPort.Enabled = !this.__busy;
            this.btnStart.Enabled = !this.__busy;
            this.comboRoot.Enabled = !this.__busy;
            this.txtPages.Enabled = !this.__busy;
            // Stop is the only control that is enabled exactly when the server is running; every
            // other control listed here is its inverse.
            this.btnStop.Enabled = this.__busy;

        }

        private void btnStop_Click(object sender, EventArgs e)
        {
            // Only asks the server to stop; __busy and the button states are reset in
            // btnStart_Click once InitServer returns.
            WebSrvMain.StopServer();
        }

        private void notifyIcon1_DoubleClick(object sender, EventArgs e)
        {
            this.Visible = true;
            this.WindowState = FormWindowState.Normal;
            this.notifyIcon1.Visible = false;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // While running, closing is cancelled and the window is hidden to the tray so the
            // server keeps going; only a stopped server lets the form close.
            if (this.__busy)
            {
                e.Cancel = true;
                this.Hide();
                this.notifyIcon1.Visible = true;
                if (this.__prompt)
                {
                    frmTryIconMsg dlg = new frmTryIconMsg(this);
                    dlg.ShowDialog(this);
                    dlg.Dispose();
                }
            }
            else
            {
                // The server is stopped before the form is allowed to close.
                WebSrvMain.StopServer();
                //程序可以正常退出
            }
        }

        private void menuShow_Click(object sender, EventArgs e)
        {
            this.Show();
            this.notifyIcon1.Visible = false;
        }

        private void menuAbout_Click(object sender, EventArgs e)
        {
            MessageBox.Show("This is simple web server!", "Simple web server");
        }

        private void menuWarning_Click(object sender, EventArgs e)
        {
            // Toggles the flag, then WritePromptToINI updates both the menu check mark and the INI
            // value from it.
            this.__prompt = !this.__prompt;
            this.WritePromptToINI();
        }

        /// <summary>
        /// Public so the flag can be saved from outside this form after it changes; it always
        /// writes "1" or "0".
        /// </summary>
        public void WritePromptToINI()
        {
            this.menuWarning.Checked = this.__prompt;
            WritePrivateProfileString("set", "Prompt", this.__prompt ? "1" : "0");
        }

        private void frmMain_Paint(object sender, PaintEventArgs e)
        {
            //分割线画两遍，形成凹陷效果
            Graphics g = e.Graphics;
            // A gray line with a white one a pixel lower gives a sunken divider 12 pixels above
            // the Start button, inset 5 pixels on the left and 10 on the right.
            g.DrawLine(Pens.Gray, 5, this.btnStart.Top - 12, this.ClientRectangle.Width - 10, this.btnStart.Top - 12);
            g.DrawLine(Pens.White, 5, this.btnStart.Top - 11, this.ClientRectangle.Width - 10, this.btnStart.Top - 11);
        }

        private void btnSelectDir_Click(object sender, EventArgs e)
        {
            // The button's bottom-left corner in screen coordinates makes the menu drop down just
            // below the button; btnBrowMore and btnWriteLog place their menus the same way.
            Point _point = this.btnSelectDir.PointToScreen(new Point(0, this.btnSelectDir.Height));
            contextMenuStrip2.Show(_point);
        }

        private void btnBrowMore_Click(object sender, EventArgs e)
        {
            Point _point = this.btnBrowMore.PointToScreen(new Point(0, this.btnBrowMore.Height));
            contextMenuStrip3.Show(_point);
        }

        private void tsmiSelDir_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog _dlg= new FolderBrowserDialog();
            // Cancelling the dialog leaves the root unchanged.
            if (_dlg.ShowDialog()!= DialogResult.OK)
	        {
		        return;
	        }

            //添加到下拉框中
            string _seldirPath = _dlg.SelectedPath;
            if (!this.comboRoot.Items.Contains(_seldirPath))
            {
                this.comboRoot.Items.Add(_seldirPath);
            }
            //选中项
            this.comboRoot.Text = _seldirPath;
        }

        private void tsmiOpenDir_Click(object sender, EventArgs e)
        {
            //开启WWW目录
            SrvInfo.wwwroot = this.comboRoot.Text;
            // The typed root is stored in SrvInfo first so GetBaseDir resolves the folder the user
            // sees, even when the server has not been started.
            string dir = SrvInfo.GetBaseDir();

            if (! Directory.Exists(dir))
            {
                // A missing folder is created so the shell has something to open.
                Directory.CreateDirectory(dir);
            }

            Process.Start(dir);
        }

        /// <summary>
        /// 打开记录日志
        /// </summary>
        private void tsmiOpenLogFile_Click(object sender, EventArgs e)
        {
            // Same data-folder join and backslash collapse as the INI path, here for WebSrv.log.
            string _filename = RequestProcessor.GetDataFolder() + @"\WebSrv.log";
            _filename = _filename.Replace(@"\\", @"\");
            if (!File.Exists(_filename))
            {
                MessageBox.Show("Can't find the file\n" + _filename, "Simple web server");
                return;
            }

            // The log file is opened by the shell with whatever program is associated with .log
            // files.
            Process.Start(_filename);

        }

        private void btnWriteLog_Click(object sender, EventArgs e)
        {
            Point _point = this.btnWriteLog.PointToScreen(new Point(0, this.btnWriteLog.Height));
            contextMenuStrip5.Show(_point);
        }

        /// <summary>
        /// 打开记录日志的路径
        /// </summary>
        private void tsmiOpenDir3_Click(object sender, EventArgs e)
        {
            //获取数据根目录
            Process.Start(RequestProcessor.GetDataFolder());
           
        }
    }
}
