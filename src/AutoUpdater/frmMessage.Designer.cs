namespace AutoUpdater
{
    partial class frmMessage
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

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmMessage));
            this.panel1 = new System.Windows.Forms.Panel();
            this.label2 = new System.Windows.Forms.Label();
            this.lblTime = new System.Windows.Forms.Label();
            this.lblStatus = new System.Windows.Forms.Label();
            this.flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
            this.btnDownload = new System.Windows.Forms.Button();
            this.btnApplyToPos = new System.Windows.Forms.Button();
            this.lblProgress = new System.Windows.Forms.Label();
            this.prgMain = new System.Windows.Forms.ProgressBar();
            this.btnClose = new System.Windows.Forms.Button();
            this.lblVersionMsg = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.ntfyUpdate = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.panel1.SuspendLayout();
            this.flowLayoutPanel1.SuspendLayout();
            this.contextMenuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.Color.WhiteSmoke;
            this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel1.Controls.Add(this.label2);
            this.panel1.Controls.Add(this.lblTime);
            this.panel1.Controls.Add(this.lblStatus);
            this.panel1.Controls.Add(this.flowLayoutPanel1);
            this.panel1.Controls.Add(this.lblProgress);
            this.panel1.Controls.Add(this.prgMain);
            this.panel1.Controls.Add(this.btnClose);
            this.panel1.Controls.Add(this.lblVersionMsg);
            this.panel1.Controls.Add(this.label1);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel1.Location = new System.Drawing.Point(2, 2);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(407, 211);
            this.panel1.TabIndex = 0;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.BackColor = System.Drawing.Color.Transparent;
            this.label2.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            this.label2.ForeColor = System.Drawing.Color.FromArgb(235, 96, 31);
            this.label2.Location = new System.Drawing.Point(102, 140);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(135, 21);
            this.label2.TabIndex = 10;
            this.label2.Text = "Time Remaining";
            // 
            // lblTime
            // 
            this.lblTime.AutoSize = true;
            this.lblTime.BackColor = System.Drawing.Color.Transparent;
            this.lblTime.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            this.lblTime.ForeColor = System.Drawing.Color.FromArgb(235, 96, 31);
            this.lblTime.Location = new System.Drawing.Point(236, 140);
            this.lblTime.Name = "lblTime";
            this.lblTime.Size = new System.Drawing.Size(0, 21);
            this.lblTime.TabIndex = 9;
            // 
            // lblStatus
            // 
            this.lblStatus.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.lblStatus.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            this.lblStatus.ForeColor = System.Drawing.Color.Gray;
            this.lblStatus.Location = new System.Drawing.Point(0, 170);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(405, 39);
            this.lblStatus.TabIndex = 8;
            this.lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // flowLayoutPanel1
            // 
            this.flowLayoutPanel1.Controls.Add(this.btnDownload);
            this.flowLayoutPanel1.Controls.Add(this.btnApplyToPos);
            this.flowLayoutPanel1.Location = new System.Drawing.Point(104, 64);
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            this.flowLayoutPanel1.Size = new System.Drawing.Size(197, 38);
            this.flowLayoutPanel1.TabIndex = 7;
            // 
            // btnDownload
            // 
            this.btnDownload.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.btnDownload.BackColor = System.Drawing.Color.FromArgb(235, 96, 31);
            this.btnDownload.FlatAppearance.BorderColor = System.Drawing.Color.LightGray;
            this.btnDownload.FlatAppearance.BorderSize = 0;
            this.btnDownload.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnDownload.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            this.btnDownload.ForeColor = System.Drawing.Color.White;
            this.btnDownload.Location = new System.Drawing.Point(3, 3);
            this.btnDownload.Name = "btnDownload";
            this.btnDownload.Size = new System.Drawing.Size(190, 31);
            this.btnDownload.TabIndex = 0;
            this.btnDownload.Text = "Click here to download";
            this.btnDownload.UseVisualStyleBackColor = false;
            this.btnDownload.Click += new System.EventHandler(this.btnDownload_Click);
            // 
            // btnApplyToPos
            // 
            this.btnApplyToPos.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.btnApplyToPos.BackColor = System.Drawing.Color.FromArgb(235, 96, 31);
            this.btnApplyToPos.FlatAppearance.BorderColor = System.Drawing.Color.LightGray;
            this.btnApplyToPos.FlatAppearance.BorderSize = 0;
            this.btnApplyToPos.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnApplyToPos.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            this.btnApplyToPos.ForeColor = System.Drawing.Color.White;
            this.btnApplyToPos.Location = new System.Drawing.Point(3, 40);
            this.btnApplyToPos.Name = "btnApplyToPos";
            this.btnApplyToPos.Size = new System.Drawing.Size(190, 31);
            this.btnApplyToPos.TabIndex = 1;
            this.btnApplyToPos.Text = "&Apply To POS";
            this.btnApplyToPos.UseVisualStyleBackColor = false;
            this.btnApplyToPos.Click += new System.EventHandler(this.btnApplyToPos_Click);
            // 
            // lblProgress
            // 
            this.lblProgress.BackColor = System.Drawing.Color.Transparent;
            this.lblProgress.ForeColor = System.Drawing.Color.FromArgb(255, 128, 0);
            this.lblProgress.Location = new System.Drawing.Point(14, 107);
            this.lblProgress.Name = "lblProgress";
            this.lblProgress.Size = new System.Drawing.Size(29, 23);
            this.lblProgress.TabIndex = 6;
            this.lblProgress.Text = "00";
            this.lblProgress.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.lblProgress.Visible = false;
            // 
            // prgMain
            // 
            this.prgMain.BackColor = System.Drawing.Color.WhiteSmoke;
            this.prgMain.ForeColor = System.Drawing.Color.FromArgb(235, 96, 31);
            this.prgMain.Location = new System.Drawing.Point(46, 109);
            this.prgMain.Name = "prgMain";
            this.prgMain.Size = new System.Drawing.Size(344, 23);
            this.prgMain.Step = 1;
            this.prgMain.TabIndex = 5;
            this.prgMain.Visible = false;
            // 
            // btnClose
            // 
            this.btnClose.FlatAppearance.BorderSize = 0;
            this.btnClose.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnClose.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            this.btnClose.Location = new System.Drawing.Point(369, 3);
            this.btnClose.Margin = new System.Windows.Forms.Padding(0);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(33, 26);
            this.btnClose.TabIndex = 4;
            this.btnClose.Text = "X";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // lblVersionMsg
            // 
            this.lblVersionMsg.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblVersionMsg.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            this.lblVersionMsg.ForeColor = System.Drawing.Color.Gray;
            this.lblVersionMsg.Location = new System.Drawing.Point(0, 36);
            this.lblVersionMsg.Name = "lblVersionMsg";
            this.lblVersionMsg.Size = new System.Drawing.Size(405, 20);
            this.lblVersionMsg.TabIndex = 3;
            this.lblVersionMsg.Text = "A new version of POS (1.0.0.5) is available for download";
            this.lblVersionMsg.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // label1
            // 
            this.label1.BackColor = System.Drawing.Color.FromArgb(235, 96, 31);
            this.label1.Dock = System.Windows.Forms.DockStyle.Top;
            this.label1.Font = new System.Drawing.Font("Calibri", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            this.label1.ForeColor = System.Drawing.Color.White;
            this.label1.Location = new System.Drawing.Point(0, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(405, 36);
            this.label1.TabIndex = 1;
            this.label1.Text = "Software Latest Version (1.0.0.15)";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // ntfyUpdate
            // 
            this.ntfyUpdate.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            this.ntfyUpdate.BalloonTipText = "Update Version";
            this.ntfyUpdate.BalloonTipTitle = "Update Version";
            this.ntfyUpdate.ContextMenuStrip = this.contextMenuStrip1;
            this.ntfyUpdate.Icon = ((System.Drawing.Icon)(resources.GetObject("ntfyUpdate.Icon")));
            this.ntfyUpdate.Text = "POS Update";
            this.ntfyUpdate.Visible = true;
            this.ntfyUpdate.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.ntfyUpdate_MouseDoubleClick);
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.exitToolStripMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(94, 26);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(93, 22);
            this.exitToolStripMenuItem.Text = "Exit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            // 
            // frmMessage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(235, 96, 31);
            this.ClientSize = new System.Drawing.Size(411, 215);
            this.Controls.Add(this.panel1);
            this.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "frmMessage";
            this.Padding = new System.Windows.Forms.Padding(2);
            this.ShowIcon = false;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmMessage_FormClosing);
            this.Load += new System.EventHandler(this.frmMessage_Load);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.flowLayoutPanel1.ResumeLayout(false);
            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Button btnDownload;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label lblVersionMsg;
        private System.Windows.Forms.Button btnClose;
        private System.Windows.Forms.ProgressBar prgMain;
        private System.Windows.Forms.Label lblProgress;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel1;
        private System.Windows.Forms.Button btnApplyToPos;
        private System.Windows.Forms.NotifyIcon ntfyUpdate;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.Label lblTime;
        private System.Windows.Forms.Label label2;
    }
}
