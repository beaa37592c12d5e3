namespace Lanrovel.Engineering.ApplicationController.Contracts.Services
{
    /// <summary>Frames an engineering application runs in.</summary>
    public enum ApplicationFrames
    {
        /// <summary>The application on its own.</summary>
        Standard
    }
}
