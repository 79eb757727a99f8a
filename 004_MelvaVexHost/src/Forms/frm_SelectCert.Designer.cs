namespace MelvaVex.Host.Forms
{
    partial class frm_SelectCert
    {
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
            this.lvCert = new System.Windows.Forms.ListView();
            this.colCN = new System.Windows.Forms.ColumnHeader();
            this.colIssuer = new System.Windows.Forms.ColumnHeader();
            this.colSerial = new System.Windows.Forms.ColumnHeader();
            this.colValidFrom = new System.Windows.Forms.ColumnHeader();
            this.colValidTo = new System.Windows.Forms.ColumnHeader();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lvCert
            // 
            this.lvCert.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colCN,
            this.colIssuer,
            this.colSerial,
            this.colValidFrom,
            this.colValidTo});
            this.lvCert.FullRowSelect = true;
            this.lvCert.HideSelection = false;
            this.lvCert.Location = new System.Drawing.Point(23, 63);
            this.lvCert.MultiSelect = false;
            this.lvCert.Name = "lvCert";
            this.lvCert.Size = new System.Drawing.Size(634, 250);
            this.lvCert.TabIndex = 0;
            this.lvCert.UseCompatibleStateImageBehavior = false;
            this.lvCert.View = System.Windows.Forms.View.Details;
            this.lvCert.DoubleClick += new System.EventHandler(this.btnOK_Click);
            // 
            // colCN
            // 
            this.colCN.Text = "Chủ sở hữu";
            this.colCN.Width = 180;
            // 
            // colIssuer
            // 
            this.colIssuer.Text = "Nhà cung cấp";
            this.colIssuer.Width = 140;
            // 
            // colSerial
            // 
            this.colSerial.Text = "Số serial";
            this.colSerial.Width = 140;
            // 
            // colValidFrom
            // 
            this.colValidFrom.Text = "Hiệu lực từ";
            this.colValidFrom.Width = 80;
            // 
            // colValidTo
            // 
            this.colValidTo.Text = "Hiệu lực đến";
            this.colValidTo.Width = 80;
            // 
            // btnOK
            // 
            this.btnOK.Location = new System.Drawing.Point(441, 325);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(100, 26);
            this.btnOK.TabIndex = 1;
            this.btnOK.Text = "Chọn";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(557, 325);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(100, 26);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "Hủy";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // frm_SelectCert
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(680, 370);
            this.Controls.Add(this.lvCert);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frm_SelectCert";
            this.Resizable = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Style = MetroFramework.MetroColorStyle.Purple;
            this.Text = "Chọn chứng thư số";
            this.TopMost = true;
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.ListView lvCert;
        private System.Windows.Forms.ColumnHeader colCN;
        private System.Windows.Forms.ColumnHeader colIssuer;
        private System.Windows.Forms.ColumnHeader colSerial;
        private System.Windows.Forms.ColumnHeader colValidFrom;
        private System.Windows.Forms.ColumnHeader colValidTo;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;
    }
}
