namespace Lanrovel.Engineering.Security.Gui
{
    partial class ChangePasswordForm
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
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ChangePasswordForm));
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.elementHostNewPassword = new System.Windows.Forms.Integration.ElementHost();
            this.elementHostConfirmPassword = new System.Windows.Forms.Integration.ElementHost();
            this.groupBoxPasswordRestrictions = new System.Windows.Forms.GroupBox();
            this.richTextBoxPasswordRestrictions = new System.Windows.Forms.RichTextBox();
            this.panelErrorMessage = new System.Windows.Forms.Panel();
            this.labelErrorMessage = new System.Windows.Forms.Label();
            this.pictureBoxError = new System.Windows.Forms.PictureBox();
            this.groupBoxPasswordRestrictions.SuspendLayout();
            this.panelErrorMessage.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxError)).BeginInit();
            this.SuspendLayout();
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // elementHostNewPassword
            // 
            resources.ApplyResources(this.elementHostNewPassword, "elementHostNewPassword");
            this.elementHostNewPassword.Name = "elementHostNewPassword";
            this.elementHostNewPassword.TabStop = false;
            this.elementHostNewPassword.Child = null;
            // 
            // elementHostConfirmPassword
            // 
            resources.ApplyResources(this.elementHostConfirmPassword, "elementHostConfirmPassword");
            this.elementHostConfirmPassword.Name = "elementHostConfirmPassword";
            this.elementHostConfirmPassword.TabStop = false;
            this.elementHostConfirmPassword.Child = null;
            // 
            // groupBoxPasswordRestrictions
            // 
            resources.ApplyResources(this.groupBoxPasswordRestrictions, "groupBoxPasswordRestrictions");
            this.groupBoxPasswordRestrictions.Controls.Add(this.richTextBoxPasswordRestrictions);
            this.groupBoxPasswordRestrictions.Name = "groupBoxPasswordRestrictions";
            this.groupBoxPasswordRestrictions.TabStop = false;
            // 
            // richTextBoxPasswordRestrictions
            // 
            resources.ApplyResources(this.richTextBoxPasswordRestrictions, "richTextBoxPasswordRestrictions");
            this.richTextBoxPasswordRestrictions.BackColor = System.Drawing.SystemColors.Control;
            this.richTextBoxPasswordRestrictions.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.richTextBoxPasswordRestrictions.Name = "richTextBoxPasswordRestrictions";
            this.richTextBoxPasswordRestrictions.ReadOnly = true;
            this.richTextBoxPasswordRestrictions.TabStop = false;
            // 
            // panelErrorMessage
            // 
            resources.ApplyResources(this.panelErrorMessage, "panelErrorMessage");
            this.panelErrorMessage.Controls.Add(this.labelErrorMessage);
            this.panelErrorMessage.Controls.Add(this.pictureBoxError);
            this.panelErrorMessage.Name = "panelErrorMessage";
            // 
            // labelErrorMessage
            // 
            resources.ApplyResources(this.labelErrorMessage, "labelErrorMessage");
            this.labelErrorMessage.Name = "labelErrorMessage";
            // 
            // pictureBoxError
            // 
            resources.ApplyResources(this.pictureBoxError, "pictureBoxError");
            this.pictureBoxError.Image = global::Lanrovel.Engineering.Security.Gui.Resources.message_abort_40x40;
            this.pictureBoxError.InitialImage = global::Lanrovel.Engineering.Security.Gui.Resources.message_abort_40x40;
            this.pictureBoxError.Name = "pictureBoxError";
            this.pictureBoxError.TabStop = false;
            // 
            // ChangePasswordForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.panelErrorMessage);
            this.Controls.Add(this.groupBoxPasswordRestrictions);
            this.Controls.Add(this.elementHostConfirmPassword);
            this.Controls.Add(this.elementHostNewPassword);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Name = "ChangePasswordForm";
            this.Load += new System.EventHandler(this.ChangePasswordForm_Load);
            this.groupBoxPasswordRestrictions.ResumeLayout(false);
            this.panelErrorMessage.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxError)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Integration.ElementHost elementHostNewPassword;
        private System.Windows.Forms.Integration.ElementHost elementHostConfirmPassword;
        private System.Windows.Forms.GroupBox groupBoxPasswordRestrictions;
        private System.Windows.Forms.RichTextBox richTextBoxPasswordRestrictions;
        private System.Windows.Forms.Panel panelErrorMessage;
        private System.Windows.Forms.PictureBox pictureBoxError;
        private System.Windows.Forms.Label labelErrorMessage;
    }
}
