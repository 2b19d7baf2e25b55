namespace ETReporterServer
{
    partial class Form1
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
            this.listViewTraffic = new System.Windows.Forms.ListView();
            this.columnHost = new System.Windows.Forms.ColumnHeader();
            this.columnKind = new System.Windows.Forms.ColumnHeader();
            this.columnName = new System.Windows.Forms.ColumnHeader();
            this.columnBytes = new System.Windows.Forms.ColumnHeader();
            this.buttonAttackMap = new System.Windows.Forms.Button();
            this.textBoxAttackMap = new System.Windows.Forms.TextBox();
            this.textBoxLog = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // listViewTraffic
            // 
            this.listViewTraffic.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHost,
            this.columnKind,
            this.columnName,
            this.columnBytes});
            this.listViewTraffic.Location = new System.Drawing.Point(12, 12);
            this.listViewTraffic.Name = "listViewTraffic";
            this.listViewTraffic.Size = new System.Drawing.Size(460, 220);
            this.listViewTraffic.TabIndex = 0;
            this.listViewTraffic.UseCompatibleStateImageBehavior = false;
            this.listViewTraffic.View = System.Windows.Forms.View.Details;
            // 
            // columnHost
            // 
            this.columnHost.Text = "Host";
            this.columnHost.Width = 120;
            // 
            // columnKind
            // 
            this.columnKind.Text = "Kind";
            this.columnKind.Width = 80;
            // 
            // columnName
            // 
            this.columnName.Text = "Name";
            this.columnName.Width = 120;
            // 
            // columnBytes
            // 
            this.columnBytes.Text = "Bytes";
            this.columnBytes.Width = 120;
            // 
            // buttonAttackMap
            // 
            this.buttonAttackMap.Location = new System.Drawing.Point(12, 238);
            this.buttonAttackMap.Name = "buttonAttackMap";
            this.buttonAttackMap.Size = new System.Drawing.Size(100, 23);
            this.buttonAttackMap.TabIndex = 1;
            this.buttonAttackMap.Text = "Attack map";
            this.buttonAttackMap.UseVisualStyleBackColor = true;
            this.buttonAttackMap.Click += new System.EventHandler(this.buttonAttackMap_Click);
            // 
            // textBoxAttackMap
            // 
            this.textBoxAttackMap.Location = new System.Drawing.Point(12, 267);
            this.textBoxAttackMap.Multiline = true;
            this.textBoxAttackMap.Name = "textBoxAttackMap";
            this.textBoxAttackMap.ReadOnly = true;
            this.textBoxAttackMap.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textBoxAttackMap.Size = new System.Drawing.Size(460, 150);
            this.textBoxAttackMap.TabIndex = 2;
            // 
            // textBoxLog
            // 
            this.textBoxLog.Location = new System.Drawing.Point(12, 423);
            this.textBoxLog.Multiline = true;
            this.textBoxLog.Name = "textBoxLog";
            this.textBoxLog.ReadOnly = true;
            this.textBoxLog.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textBoxLog.Size = new System.Drawing.Size(460, 100);
            this.textBoxLog.TabIndex = 3;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(484, 535);
            this.Controls.Add(this.textBoxLog);
            this.Controls.Add(this.textBoxAttackMap);
            this.Controls.Add(this.buttonAttackMap);
            this.Controls.Add(this.listViewTraffic);
            this.Name = "Form1";
            this.Text = "ETReporterServer";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.Load += new System.EventHandler(this.Form1_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.ListView listViewTraffic;
        private System.Windows.Forms.ColumnHeader columnHost;
        private System.Windows.Forms.ColumnHeader columnKind;
        private System.Windows.Forms.ColumnHeader columnName;
        private System.Windows.Forms.ColumnHeader columnBytes;
        private System.Windows.Forms.Button buttonAttackMap;
        private System.Windows.Forms.TextBox textBoxAttackMap;
        private System.Windows.Forms.TextBox textBoxLog;
    }
}
