using Lanrovel.Engineering;

namespace Lanrovel.Implementations.ServiceDataUpload
{
    /// <summary>The module of the service data upload; the repository holds no service of it (the logbooks are device strategies).</summary>
    public class ServiceDataUploadModule : ModuleWithoutServices
    {
    }
}
