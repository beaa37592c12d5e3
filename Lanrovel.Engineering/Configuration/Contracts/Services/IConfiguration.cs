namespace Lanrovel.Engineering.Configuration.Contracts.Services
{
    /// <summary>The settings of the program, by key.</summary>
    public interface IConfiguration
    {
        /// <summary>The setting of the key, or the default when it is not set or not of type T.</summary>
        T GetValue<T>(string key, T defaultValue);
    }
}
