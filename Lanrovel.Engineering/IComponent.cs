namespace Lanrovel.Engineering
{
    /// <summary>
    /// A service that is told when SystemManager has created it and filled its dependencies.
    /// </summary>
    public interface IComponent
    {
        void StartUp();
    }
}
