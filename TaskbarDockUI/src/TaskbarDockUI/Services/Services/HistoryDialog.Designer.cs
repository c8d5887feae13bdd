namespace TaskbarDockUI.Services.Services {
    partial class HistoryDialog {
        private System.Windows.Forms.TextBox UpdateText;
        private System.Windows.Forms.Button OKBtn;
        
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        
        #region Windows Form Designer generated code
        
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.UpdateText = new System.Windows.Forms.TextBox();
            this.OKBtn = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // UpdateText
            // 
            this.UpdateText.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.UpdateText.BackColor = System.Drawing.Color.White;
			this.UpdateText.ForeColor = System.Drawing.Color.FromArgb(64, 64, 64);
			this.UpdateText.Location = new System.Drawing.Point(9, 9);
			this.UpdateText.MaxLength = 65534;
			this.UpdateText.Multiline = true;
			this.UpdateText.Name = "UpdateText";
			this.UpdateText.ReadOnly = true;
			this.UpdateText.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.UpdateText.Size = new System.Drawing.Size(392, 268);
			this.UpdateText.TabIndex = 1;
			this.UpdateText.Text = "Please wait, loading...";
            // 
            // OKBtn
            // 
            this.OKBtn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.OKBtn.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.OKBtn.Location = new System.Drawing.Point(316, 285);
            this.OKBtn.Name = "OKBtn";
            this.OKBtn.Size = new System.Drawing.Size(86, 29);
            this.OKBtn.TabIndex = 0;
            this.OKBtn.Text = "OK";
            this.OKBtn.UseVisualStyleBackColor = true;
            this.OKBtn.Click += new System.EventHandler(this.OKBtn_Click);
            // 
            // HistoryDialog
            // 
            this.AcceptButton = this.OKBtn;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.CancelButton = this.OKBtn;
            this.ClientSize = new System.Drawing.Size(410, 319);
            this.Controls.Add(this.OKBtn);
            this.Controls.Add(this.UpdateText);
            this.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Icon = TaskbarDockUI.Services.Properties.Resources.Bins;
            this.Name = "HistoryDialog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Bins History";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        
        #endregion
    }
}
