namespace Lanrovel.AddIn.EASYStarter.DeviceI500.Security
{
    partial class SecurityControl
    {
        private System.ComponentModel.IContainer components = null;

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SecurityControl));
            this.securitySettingsControl = new Lanrovel.Engineering.Security.Gui.SecuritySettingsControl();
            this.SuspendLayout();
            // 
            // securitySettingsControl
            // 
            this.securitySettingsControl.ApplicationController = null;
            this.securitySettingsControl.ConnectionManager = null;
            resources.ApplyResources(this.securitySettingsControl, "securitySettingsControl");
            this.securitySettingsControl.Name = "securitySettingsControl";
            this.securitySettingsControl.SecurityService = null;
            // 
            // SecurityControl
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.securitySettingsControl);
            this.Name = "SecurityControl";
            this.ResumeLayout(false);
        }

        private Lanrovel.Engineering.Security.Gui.SecuritySettingsControl securitySettingsControl;
    }
}
