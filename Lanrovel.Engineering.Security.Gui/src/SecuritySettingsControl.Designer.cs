
namespace Lanrovel.Engineering.Security.Gui
{
    partial class SecuritySettingsControl
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button buttonChangePassword;
        private Lanrovel.Gui.ParameterToolbox.ParameterControl parameterControlActiveUserName;
        private Lanrovel.Gui.ParameterToolbox.ParameterMonitorComponent parameterMonitorComponent;
        private System.Windows.Forms.TextBox textBoxActiveUserName;
        private System.Windows.Forms.Label labelActiveUsername;
        private Lanrovel.Gui.ParameterToolbox.ParameterControl parameterControlActiveUserRights;
        private System.Windows.Forms.Label labelAccessInfoWithoutLogIn;
        private Lanrovel.Gui.ParameterToolbox.ParameterControl parameterControlSecurityStatus;
        private System.Windows.Forms.Button buttonChangeSecurityStatus;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Button buttonResetDevice;
        private Lanrovel.Gui.ParameterToolbox.ExpandablePanel expandablePanelResetDevice;
        private Lanrovel.Gui.ParameterToolbox.ExpandablePanel expandablePanelDeviceSecurityStatus;
        private Lanrovel.Gui.ParameterToolbox.ExpandablePanel expandablePanelActiveUser;
        private System.Windows.Forms.ToolTip toolTip;
        private System.Windows.Forms.PictureBox pictureBoxInfoResetDevice;
        private System.Windows.Forms.PictureBox pictureBoxInfoChangeSecurityStatus;
        private System.Windows.Forms.PictureBox pictureBoxInfoChangePassword;
        private System.Windows.Forms.Label labelAccessInfoWithLogIn;

        /// <summary>
        /// Verwendete Ressourcen bereinigen.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SecuritySettingsControl));
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.pictureBoxInfoChangeSecurityStatus = new System.Windows.Forms.PictureBox();
            this.pictureBoxInfoChangePassword = new System.Windows.Forms.PictureBox();
            this.expandablePanelResetDevice = new Lanrovel.Gui.ParameterToolbox.ExpandablePanel();
            this.pictureBoxInfoResetDevice = new System.Windows.Forms.PictureBox();
            this.label3 = new System.Windows.Forms.Label();
            this.buttonResetDevice = new System.Windows.Forms.Button();
            this.expandablePanelDeviceSecurityStatus = new Lanrovel.Gui.ParameterToolbox.ExpandablePanel();
            this.label2 = new System.Windows.Forms.Label();
            this.labelAccessInfoWithoutLogIn = new System.Windows.Forms.Label();
            this.parameterControlSecurityStatus = new Lanrovel.Gui.ParameterToolbox.ParameterControl();
            this.parameterMonitorComponent = new Lanrovel.Gui.ParameterToolbox.ParameterMonitorComponent(this.components);
            this.buttonChangeSecurityStatus = new System.Windows.Forms.Button();
            this.expandablePanelActiveUser = new Lanrovel.Gui.ParameterToolbox.ExpandablePanel();
            this.textBoxActiveUserName = new System.Windows.Forms.TextBox();
            this.labelActiveUsername = new System.Windows.Forms.Label();
            this.parameterControlActiveUserName = new Lanrovel.Gui.ParameterToolbox.ParameterControl();
            this.parameterControlActiveUserRights = new Lanrovel.Gui.ParameterToolbox.ParameterControl();
            this.buttonChangePassword = new System.Windows.Forms.Button();
            this.labelAccessInfoWithLogIn = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxInfoChangeSecurityStatus)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxInfoChangePassword)).BeginInit();
            this.expandablePanelResetDevice.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxInfoResetDevice)).BeginInit();
            this.expandablePanelDeviceSecurityStatus.SuspendLayout();
            this.expandablePanelActiveUser.SuspendLayout();
            this.SuspendLayout();
            // 
            // pictureBoxInfoChangeSecurityStatus
            // 
            this.pictureBoxInfoChangeSecurityStatus.Image = Resources.info_tooltip;
            resources.ApplyResources(this.pictureBoxInfoChangeSecurityStatus, "pictureBoxInfoChangeSecurityStatus");
            this.pictureBoxInfoChangeSecurityStatus.Name = "pictureBoxInfoChangeSecurityStatus";
            this.pictureBoxInfoChangeSecurityStatus.TabStop = false;
            this.toolTip.SetToolTip(this.pictureBoxInfoChangeSecurityStatus, resources.GetString("pictureBoxInfoChangeSecurityStatus.ToolTip"));
            // 
            // pictureBoxInfoChangePassword
            // 
            this.pictureBoxInfoChangePassword.Image = Resources.info_tooltip;
            resources.ApplyResources(this.pictureBoxInfoChangePassword, "pictureBoxInfoChangePassword");
            this.pictureBoxInfoChangePassword.Name = "pictureBoxInfoChangePassword";
            this.pictureBoxInfoChangePassword.TabStop = false;
            this.toolTip.SetToolTip(this.pictureBoxInfoChangePassword, resources.GetString("pictureBoxInfoChangePassword.ToolTip"));
            // 
            // expandablePanelResetDevice
            // 
            this.expandablePanelResetDevice.Controls.Add(this.pictureBoxInfoResetDevice);
            this.expandablePanelResetDevice.Controls.Add(this.label3);
            this.expandablePanelResetDevice.Controls.Add(this.buttonResetDevice);
            resources.ApplyResources(this.expandablePanelResetDevice, "expandablePanelResetDevice");
            this.expandablePanelResetDevice.ExpandedHeight = 150;
            this.expandablePanelResetDevice.Name = "expandablePanelResetDevice";
            // 
            // pictureBoxInfoResetDevice
            // 
            this.pictureBoxInfoResetDevice.Image = Resources.info_tooltip;
            resources.ApplyResources(this.pictureBoxInfoResetDevice, "pictureBoxInfoResetDevice");
            this.pictureBoxInfoResetDevice.Name = "pictureBoxInfoResetDevice";
            this.pictureBoxInfoResetDevice.TabStop = false;
            // 
            // label3
            // 
            resources.ApplyResources(this.label3, "label3");
            this.label3.Name = "label3";
            // 
            // buttonResetDevice
            // 
            resources.ApplyResources(this.buttonResetDevice, "buttonResetDevice");
            this.buttonResetDevice.Name = "buttonResetDevice";
            this.buttonResetDevice.UseVisualStyleBackColor = true;
            this.buttonResetDevice.Click += new System.EventHandler(this.buttonResetDevice_Click);
            // 
            // expandablePanelDeviceSecurityStatus
            // 
            this.expandablePanelDeviceSecurityStatus.Controls.Add(this.labelAccessInfoWithLogIn);
            this.expandablePanelDeviceSecurityStatus.Controls.Add(this.pictureBoxInfoChangeSecurityStatus);
            this.expandablePanelDeviceSecurityStatus.Controls.Add(this.label2);
            this.expandablePanelDeviceSecurityStatus.Controls.Add(this.labelAccessInfoWithoutLogIn);
            this.expandablePanelDeviceSecurityStatus.Controls.Add(this.parameterControlSecurityStatus);
            this.expandablePanelDeviceSecurityStatus.Controls.Add(this.buttonChangeSecurityStatus);
            resources.ApplyResources(this.expandablePanelDeviceSecurityStatus, "expandablePanelDeviceSecurityStatus");
            this.expandablePanelDeviceSecurityStatus.ExpandedHeight = 130;
            this.expandablePanelDeviceSecurityStatus.Name = "expandablePanelDeviceSecurityStatus";
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // labelAccessInfoWithoutLogIn
            // 
            resources.ApplyResources(this.labelAccessInfoWithoutLogIn, "labelAccessInfoWithoutLogIn");
            this.labelAccessInfoWithoutLogIn.Name = "labelAccessInfoWithoutLogIn";
            // 
            // parameterControlSecurityStatus
            // 
            this.parameterControlSecurityStatus.LanrovelLayout = 1;
            resources.ApplyResources(this.parameterControlSecurityStatus, "parameterControlSecurityStatus");
            this.parameterControlSecurityStatus.Name = "parameterControlSecurityStatus";
            this.parameterControlSecurityStatus.ParameterId = "I5905:10";
            this.parameterControlSecurityStatus.ParameterMonitor = this.parameterMonitorComponent;
            // 
            // buttonChangeSecurityStatus
            // 
            resources.ApplyResources(this.buttonChangeSecurityStatus, "buttonChangeSecurityStatus");
            this.buttonChangeSecurityStatus.Name = "buttonChangeSecurityStatus";
            this.buttonChangeSecurityStatus.UseVisualStyleBackColor = true;
            this.buttonChangeSecurityStatus.Click += new System.EventHandler(this.buttonChangeSecurityStatus_Click);
            // 
            // expandablePanelActiveUser
            // 
            this.expandablePanelActiveUser.Controls.Add(this.pictureBoxInfoChangePassword);
            this.expandablePanelActiveUser.Controls.Add(this.textBoxActiveUserName);
            this.expandablePanelActiveUser.Controls.Add(this.labelActiveUsername);
            this.expandablePanelActiveUser.Controls.Add(this.parameterControlActiveUserName);
            this.expandablePanelActiveUser.Controls.Add(this.parameterControlActiveUserRights);
            this.expandablePanelActiveUser.Controls.Add(this.buttonChangePassword);
            resources.ApplyResources(this.expandablePanelActiveUser, "expandablePanelActiveUser");
            this.expandablePanelActiveUser.ExpandedHeight = 120;
            this.expandablePanelActiveUser.Name = "expandablePanelActiveUser";
            // 
            // textBoxActiveUserName
            // 
            resources.ApplyResources(this.textBoxActiveUserName, "textBoxActiveUserName");
            this.textBoxActiveUserName.Name = "textBoxActiveUserName";
            this.textBoxActiveUserName.ReadOnly = true;
            // 
            // labelActiveUsername
            // 
            resources.ApplyResources(this.labelActiveUsername, "labelActiveUsername");
            this.labelActiveUsername.Name = "labelActiveUsername";
            // 
            // parameterControlActiveUserName
            // 
            this.parameterControlActiveUserName.LanrovelLayout = 1;
            resources.ApplyResources(this.parameterControlActiveUserName, "parameterControlActiveUserName");
            this.parameterControlActiveUserName.Name = "parameterControlActiveUserName";
            this.parameterControlActiveUserName.ParameterId = "I5905:4";
            this.parameterControlActiveUserName.ParameterMonitor = this.parameterMonitorComponent;
            // 
            // parameterControlActiveUserRights
            // 
            this.parameterControlActiveUserRights.LanrovelLayout = 17;
            resources.ApplyResources(this.parameterControlActiveUserRights, "parameterControlActiveUserRights");
            this.parameterControlActiveUserRights.Name = "parameterControlActiveUserRights";
            this.parameterControlActiveUserRights.ParameterId = "I5905:3";
            this.parameterControlActiveUserRights.ParameterMonitor = this.parameterMonitorComponent;
            // 
            // buttonChangePassword
            // 
            resources.ApplyResources(this.buttonChangePassword, "buttonChangePassword");
            this.buttonChangePassword.Name = "buttonChangePassword";
            this.buttonChangePassword.UseVisualStyleBackColor = true;
            this.buttonChangePassword.Click += new System.EventHandler(this.changePasswordButton_Click);
            // 
            // labelAccessInfoWithLogIn
            // 
            resources.ApplyResources(this.labelAccessInfoWithLogIn, "labelAccessInfoWithLogIn");
            this.labelAccessInfoWithLogIn.Name = "labelAccessInfoWithLogIn";
            // 
            // SecuritySettingsControl
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.expandablePanelResetDevice);
            this.Controls.Add(this.expandablePanelDeviceSecurityStatus);
            this.Controls.Add(this.expandablePanelActiveUser);
            this.Name = "SecuritySettingsControl";
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxInfoChangeSecurityStatus)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxInfoChangePassword)).EndInit();
            this.expandablePanelResetDevice.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxInfoResetDevice)).EndInit();
            this.expandablePanelDeviceSecurityStatus.ResumeLayout(false);
            this.expandablePanelActiveUser.ResumeLayout(false);
            this.expandablePanelActiveUser.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
