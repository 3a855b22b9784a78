namespace GalroRa.WinMLib.FormProgramProgress {
    partial class FormProgramProgress {
        /// <summary>
        /// 必要なデザイナー変数です。
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.TextBox _ctrlMessages;
        private System.Windows.Forms.ProgressBar _ctrlProgress;
        private System.Windows.Forms.Button _btnCancel;
        /// <summary>
        /// 使用中のリソースをすべてクリーンアップします。
        /// </summary>
        /// <param name="disposing">マネージ リソースを破棄する場合は true を指定し、その他の場合は false を指定します。</param>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows フォーム デザイナーで生成されたコード

        /// <summary>
        /// デザイナー サポートに必要なメソッドです。このメソッドの内容を
        /// コード エディターで変更しないでください。
        /// </summary>
        private void InitializeComponent() {
            this._ctrlMessages = new System.Windows.Forms.TextBox();
            this._ctrlProgress = new System.Windows.Forms.ProgressBar();
            this._btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // _ctrlMessages
            // 
            this._ctrlMessages.Location = new System.Drawing.Point(16, 14);
            this._ctrlMessages.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this._ctrlMessages.Multiline = true;
            this._ctrlMessages.Name = "_ctrlMessages";
            this._ctrlMessages.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this._ctrlMessages.Size = new System.Drawing.Size(745, 312);
            this._ctrlMessages.TabIndex = 0;
            // 
            // _ctrlProgress
            // 
            this._ctrlProgress.Location = new System.Drawing.Point(16, 333);
            this._ctrlProgress.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this._ctrlProgress.Name = "_ctrlProgress";
            this._ctrlProgress.Size = new System.Drawing.Size(747, 27);
            this._ctrlProgress.TabIndex = 1;
            // 
            // _btnCancel
            // 
            this._btnCancel.Location = new System.Drawing.Point(641, 377);
            this._btnCancel.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this._btnCancel.Name = "_btnCancel";
            this._btnCancel.Size = new System.Drawing.Size(117, 36);
            this._btnCancel.TabIndex = 2;
            this._btnCancel.Text = "Cancel";
            this._btnCancel.UseVisualStyleBackColor = true;
            this._btnCancel.Click += new System.EventHandler(this._btnCancel_Click);
            // 
            // FormProgramProgress
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(775, 427);
            this.Controls.Add(this._btnCancel);
            this.Controls.Add(this._ctrlProgress);
            this.Controls.Add(this._ctrlMessages);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormProgramProgress";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Program Progress";
            this.Load += new System.EventHandler(this.OnLoad);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
