/*
 * Notice shown when the window hides to the tray. Ticking the box and pressing OK turns off the
 * main window's prompt and stores that choice before the dialog closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WebSrv
{
    /// <summary>
    /// Tells the user that the window hid to the tray and the server goes on running.
    /// </summary>
    public class frmTryIconMsg : Form
    {
        private System.Windows.Forms.Label labelMsg;
        private System.Windows.Forms.CheckBox chkNoPrompt;
        private System.Windows.Forms.Button btnOK;

        private frmMain __main;

        public frmTryIconMsg(frmMain main)
        {
            this.__main = main;
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.labelMsg = new System.Windows.Forms.Label();
            this.chkNoPrompt = new System.Windows.Forms.CheckBox();
            this.btnOK = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labelMsg
            // 
            this.labelMsg.Location = new System.Drawing.Point(12, 12);
            this.labelMsg.Name = "labelMsg";
            this.labelMsg.Size = new System.Drawing.Size(300, 48);
            this.labelMsg.TabIndex = 0;
            this.labelMsg.Text = "The web server goes on running in the background.\nDouble-click the tray icon to show the window again.";
            // 
            // chkNoPrompt
            // 
            this.chkNoPrompt.Location = new System.Drawing.Point(12, 68);
            this.chkNoPrompt.Name = "chkNoPrompt";
            this.chkNoPrompt.Size = new System.Drawing.Size(200, 24);
            this.chkNoPrompt.TabIndex = 1;
            this.chkNoPrompt.Text = "Don't show this again";
            this.chkNoPrompt.UseVisualStyleBackColor = true;
            // 
            // btnOK
            // 
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(237, 68);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 24);
            this.btnOK.TabIndex = 2;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // frmTryIconMsg
            // 
            this.AcceptButton = this.btnOK;
            this.ClientSize = new System.Drawing.Size(324, 104);
            this.Controls.Add(this.labelMsg);
            this.Controls.Add(this.chkNoPrompt);
            this.Controls.Add(this.btnOK);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmTryIconMsg";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Simple web server";
            this.ResumeLayout(false);
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            //不再提示
            if (this.chkNoPrompt.Checked)
            {
                // The field governs this run, and the INI entry is what the window reads when it
                // is next created.
                this.__main.__prompt = false;
                this.__main.WritePromptToINI();
            }
            this.Close();
        }
    }
}
