namespace Lanrovel.Engineering.ApplicationController.Contracts.Services
{
    /// <summary>States of the running tool that other parts check before they act.</summary>
    public enum ApplicationSwitches
    {
        /// <summary>The tool is generating the Codesys project of a controller.</summary>
        IsGeneratingCodesys,
    }
}
