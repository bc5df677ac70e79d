namespace SplitToHDDDS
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
            this.labelSource = new System.Windows.Forms.Label();
            this.textBoxSource = new System.Windows.Forms.TextBox();
            this.labelCache = new System.Windows.Forms.Label();
            this.textBoxCache = new System.Windows.Forms.TextBox();
            this.checkBoxCacheOnly = new System.Windows.Forms.CheckBox();
            this.checkBoxNotUseCache = new System.Windows.Forms.CheckBox();
            this.buttonSplit = new System.Windows.Forms.Button();
            this.buttonClearRecord = new System.Windows.Forms.Button();
            this.labelStatus = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // labelSource
            // 
            this.labelSource.AutoSize = true;
            this.labelSource.Location = new System.Drawing.Point(12, 15);
            this.labelSource.Name = "labelSource";
            this.labelSource.Size = new System.Drawing.Size(120, 12);
            this.labelSource.TabIndex = 0;
            this.labelSource.Text = "源目录或list文件:";
            // 
            // textBoxSource
            // 
            this.textBoxSource.Location = new System.Drawing.Point(140, 12);
            this.textBoxSource.Name = "textBoxSource";
            this.textBoxSource.Size = new System.Drawing.Size(420, 21);
            this.textBoxSource.TabIndex = 1;
            // 
            // labelCache
            // 
            this.labelCache.AutoSize = true;
            this.labelCache.Location = new System.Drawing.Point(12, 45);
            this.labelCache.Name = "labelCache";
            this.labelCache.Size = new System.Drawing.Size(120, 12);
            this.labelCache.TabIndex = 2;
            this.labelCache.Text = "Cache目录:";
            // 
            // textBoxCache
            // 
            this.textBoxCache.Location = new System.Drawing.Point(140, 42);
            this.textBoxCache.Name = "textBoxCache";
            this.textBoxCache.Size = new System.Drawing.Size(420, 21);
            this.textBoxCache.TabIndex = 3;
            // 
            // checkBoxCacheOnly
            // 
            this.checkBoxCacheOnly.AutoSize = true;
            this.checkBoxCacheOnly.Location = new System.Drawing.Point(140, 72);
            this.checkBoxCacheOnly.Name = "checkBoxCacheOnly";
            this.checkBoxCacheOnly.Size = new System.Drawing.Size(150, 16);
            this.checkBoxCacheOnly.TabIndex = 4;
            this.checkBoxCacheOnly.Text = "仅Cache (cache only)";
            // 
            // checkBoxNotUseCache
            // 
            this.checkBoxNotUseCache.AutoSize = true;
            this.checkBoxNotUseCache.Location = new System.Drawing.Point(320, 72);
            this.checkBoxNotUseCache.Name = "checkBoxNotUseCache";
            this.checkBoxNotUseCache.Size = new System.Drawing.Size(200, 16);
            this.checkBoxNotUseCache.TabIndex = 5;
            this.checkBoxNotUseCache.Text = "不使用Cache (don't use cache)";
            // 
            // buttonSplit
            // 
            this.buttonSplit.Location = new System.Drawing.Point(140, 100);
            this.buttonSplit.Name = "buttonSplit";
            this.buttonSplit.Size = new System.Drawing.Size(120, 28);
            this.buttonSplit.TabIndex = 6;
            this.buttonSplit.Text = "拆分 (Split)";
            this.buttonSplit.Click += new System.EventHandler(this.buttonSplit_Click);
            // 
            // buttonClearRecord
            // 
            this.buttonClearRecord.Location = new System.Drawing.Point(320, 100);
            this.buttonClearRecord.Name = "buttonClearRecord";
            this.buttonClearRecord.Size = new System.Drawing.Size(160, 28);
            this.buttonClearRecord.TabIndex = 7;
            this.buttonClearRecord.Text = "清除SQLite缓存记录";
            this.buttonClearRecord.Click += new System.EventHandler(this.buttonClearRecord_Click);
            // 
            // labelStatus
            // 
            this.labelStatus.AutoSize = true;
            this.labelStatus.Location = new System.Drawing.Point(12, 140);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.Size = new System.Drawing.Size(0, 12);
            this.labelStatus.TabIndex = 8;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(580, 170);
            this.Controls.Add(this.labelSource);
            this.Controls.Add(this.textBoxSource);
            this.Controls.Add(this.labelCache);
            this.Controls.Add(this.textBoxCache);
            this.Controls.Add(this.checkBoxCacheOnly);
            this.Controls.Add(this.checkBoxNotUseCache);
            this.Controls.Add(this.buttonSplit);
            this.Controls.Add(this.buttonClearRecord);
            this.Controls.Add(this.labelStatus);
            this.Name = "Form1";
            this.Text = "SplitToHDDDS";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label labelSource;
        private System.Windows.Forms.TextBox textBoxSource;
        private System.Windows.Forms.Label labelCache;
        private System.Windows.Forms.TextBox textBoxCache;
        private System.Windows.Forms.CheckBox checkBoxCacheOnly;
        private System.Windows.Forms.CheckBox checkBoxNotUseCache;
        private System.Windows.Forms.Button buttonSplit;
        private System.Windows.Forms.Button buttonClearRecord;
        private System.Windows.Forms.Label labelStatus;
    }
}
