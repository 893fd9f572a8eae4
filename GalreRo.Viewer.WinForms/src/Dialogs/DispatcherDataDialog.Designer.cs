namespace GalreRo.Viewer.WinForms.Dialogs
{
    partial class DispatcherDataDialog
    {
        /// <summary>
        /// Необходимая переменная конструктора.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Освободить все используемые ресурсы.
        /// </summary>
        /// <param name="disposing">истинно, если управляемый ресурс должен быть удален; иначе ложно.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Код, автоматически созданный конструктором форм Windows

        /// <summary>
        /// Требуемый метод для поддержки конструктора — не изменяйте 
        /// содержимое этого метода с помощью редактора кода.
        /// </summary>
        private void InitializeComponent()
        {
            this.hostIdLabel = new System.Windows.Forms.Label();
            this.submitButton = new System.Windows.Forms.Button();
            this.hostIdBox = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // hostIdLabel
            // 
            this.hostIdLabel.AutoSize = true;
            this.hostIdLabel.Location = new System.Drawing.Point(26, 40);
            this.hostIdLabel.Name = "hostIdLabel";
            this.hostIdLabel.Size = new System.Drawing.Size(46, 13);
            this.hostIdLabel.TabIndex = 2;
            this.hostIdLabel.Text = "Host ID:";
            // 
            // submitButton
            // 
            this.submitButton.Location = new System.Drawing.Point(158, 97);
            this.submitButton.Name = "submitButton";
            this.submitButton.Size = new System.Drawing.Size(75, 23);
            this.submitButton.TabIndex = 4;
            this.submitButton.Text = "OK";
            this.submitButton.UseVisualStyleBackColor = true;
            this.submitButton.Click += new System.EventHandler(this.SubmitButtonClick);
            // 
            // hostIdBox
            // 
            this.hostIdBox.Location = new System.Drawing.Point(100, 37);
            this.hostIdBox.Name = "hostIdBox";
            this.hostIdBox.Size = new System.Drawing.Size(133, 20);
            this.hostIdBox.TabIndex = 3;
            this.hostIdBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.HostIdBoxKeyDown);
            this.hostIdBox.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.HostIdBoxKeyPress);
            // 
            // DispatcherDataDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(246, 132);
            this.Controls.Add(this.submitButton);
            this.Controls.Add(this.hostIdBox);
            this.Controls.Add(this.hostIdLabel);
            this.Name = "DispatcherDataDialog";
            this.Text = "Dispatcher";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
        private System.Windows.Forms.Label hostIdLabel;
        private System.Windows.Forms.Button submitButton;
        private System.Windows.Forms.TextBox hostIdBox;
    }
}
