namespace lanvaTro2IIS6Config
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
            InstallButton = new System.Windows.Forms.Button();
            UninstallButton = new System.Windows.Forms.Button();
            InstallLabel = new System.Windows.Forms.Label();
            UninstallLabel = new System.Windows.Forms.Label();
            SuspendLayout();
            // 
            // InstallButton
            // 
            InstallButton.Location = new System.Drawing.Point(261, 33);
            InstallButton.Name = "InstallButton";
            InstallButton.Size = new System.Drawing.Size(75, 23);
            InstallButton.TabIndex = 1;
            InstallButton.Text = "Install";
            InstallButton.UseVisualStyleBackColor = true;
            InstallButton.Click += new System.EventHandler(InstallButton_Click);
            // 
            // UninstallButton
            // 
            UninstallButton.Location = new System.Drawing.Point(261, 79);
            UninstallButton.Name = "UninstallButton";
            UninstallButton.Size = new System.Drawing.Size(75, 23);
            UninstallButton.TabIndex = 2;
            UninstallButton.Text = "Uninstall";
            UninstallButton.UseVisualStyleBackColor = true;
            UninstallButton.Click += new System.EventHandler(UninstallButton_Click);
            // 
            // InstallLabel
            // 
            InstallLabel.AutoSize = true;
            InstallLabel.Location = new System.Drawing.Point(31, 38);
            InstallLabel.Name = "InstallLabel";
            InstallLabel.Size = new System.Drawing.Size(190, 13);
            InstallLabel.TabIndex = 3;
            InstallLabel.Text = "Create application pool and website:";
            // 
            // UninstallLabel
            // 
            UninstallLabel.AutoSize = true;
            UninstallLabel.Location = new System.Drawing.Point(31, 84);
            UninstallLabel.Name = "UninstallLabel";
            UninstallLabel.Size = new System.Drawing.Size(190, 13);
            UninstallLabel.TabIndex = 4;
            UninstallLabel.Text = "Delete application pool and website:";
            // 
            // Form1
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(369, 138);
            Controls.Add(UninstallLabel);
            Controls.Add(InstallLabel);
            Controls.Add(UninstallButton);
            Controls.Add(InstallButton);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            Name = "Form1";
            Text = "IIS6 Configuration";
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Button InstallButton;
        private System.Windows.Forms.Button UninstallButton;
        private System.Windows.Forms.Label InstallLabel;
        private System.Windows.Forms.Label UninstallLabel;
    }
}
