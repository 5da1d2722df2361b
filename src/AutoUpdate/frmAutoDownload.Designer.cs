namespace AutoUpdater
{
    partial class frmAutoDownload
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnCheckDownload = new System.Windows.Forms.Button();
            this.btnWriteRegistry = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // btnCheckDownload
            // 
            this.btnCheckDownload.FlatAppearance.BorderColor = System.Drawing.Color.Black;
            this.btnCheckDownload.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnCheckDownload.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.btnCheckDownload.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnCheckDownload.Location = new System.Drawing.Point(27, 40);
            this.btnCheckDownload.Name = "btnCheckDownload";
            this.btnCheckDownload.Size = new System.Drawing.Size(164, 27);
            this.btnCheckDownload.TabIndex = 5;
            this.btnCheckDownload.Text = "Check for Update";
            this.btnCheckDownload.UseVisualStyleBackColor = true;
            this.btnCheckDownload.Click += new System.EventHandler(this.btnCheckDownload_Click);
            // 
            // btnWriteRegistry
            // 
            this.btnWriteRegistry.Location = new System.Drawing.Point(32, 68);
            this.btnWriteRegistry.Name = "btnWriteRegistry";
            this.btnWriteRegistry.Size = new System.Drawing.Size(164, 26);
            this.btnWriteRegistry.TabIndex = 6;
            this.btnWriteRegistry.Text = "Write Registry";
            this.btnWriteRegistry.UseVisualStyleBackColor = false;
            this.btnWriteRegistry.Visible = false;
            this.btnWriteRegistry.Click += new System.EventHandler(this.btnWriteRegistry_Click);
            // 
            // frmAutoDownload
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.WhiteSmoke;
            this.ClientSize = new System.Drawing.Size(218, 106);
            this.Controls.Add(this.btnWriteRegistry);
            this.Controls.Add(this.btnCheckDownload);
            this.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmAutoDownload";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Auto Download";
            this.Load += new System.EventHandler(this.frmAutoDownload_Load);
            this.ResumeLayout(false);

        }

        #endregion
        private System.Windows.Forms.Button btnCheckDownload;
        private System.Windows.Forms.Button btnWriteRegistry;
    }
}
