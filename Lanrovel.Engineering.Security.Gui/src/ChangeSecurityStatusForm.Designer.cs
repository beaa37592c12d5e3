namespace Lanrovel.Engineering.Security.Gui
{
    partial class ChangeSecurityStatusForm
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
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ChangeSecurityStatusForm));
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.labelDefaultSecurity = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.parameterControl1 = new Lanrovel.Gui.ParameterToolbox.ParameterControl();
            this.parameterMonitorComponent = new Lanrovel.Gui.ParameterToolbox.ParameterMonitorComponent(this.components);
            this.label4 = new System.Windows.Forms.Label();
            this.panelErrorMessage = new System.Windows.Forms.Panel();
            this.labelErrorMessage = new System.Windows.Forms.Label();
            this.pictureBoxError = new System.Windows.Forms.PictureBox();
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
            // labelDefaultSecurity
            // 
            resources.ApplyResources(this.labelDefaultSecurity, "labelDefaultSecurity");
            this.labelDefaultSecurity.Name = "labelDefaultSecurity";
            // 
            // label3
            // 
            resources.ApplyResources(this.label3, "label3");
            this.label3.Name = "label3";
            // 
            // parameterControl1
            // 
            resources.ApplyResources(this.parameterControl1, "parameterControl1");
            this.parameterControl1.LanrovelLayout = (int)Lanrovel.Gui.ParameterToolbox.LanrovelLayout.DropDown;
            this.parameterControl1.Name = "parameterControl1";
            this.parameterControl1.ParameterId = "I5905:10";
            this.parameterControl1.ParameterMonitor = this.parameterMonitorComponent;
            // 
            // label4
            // 
            resources.ApplyResources(this.label4, "label4");
            this.label4.Name = "label4";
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
            // ChangeSecurityStatusForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.panelErrorMessage);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.labelDefaultSecurity);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.parameterControl1);
            this.Name = "ChangeSecurityStatusForm";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ChangeSecurityStatusForm_FormClosing);
            this.Load += new System.EventHandler(this.ChangeSecurityStatusForm_Load);
            this.panelErrorMessage.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxError)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private Lanrovel.Gui.ParameterToolbox.ParameterControl parameterControl1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label labelDefaultSecurity;
        private Lanrovel.Gui.ParameterToolbox.ParameterMonitorComponent parameterMonitorComponent;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Panel panelErrorMessage;
        private System.Windows.Forms.Label labelErrorMessage;
        private System.Windows.Forms.PictureBox pictureBoxError;
    }
}
