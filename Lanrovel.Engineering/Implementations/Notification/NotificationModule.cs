using Lanrovel.Engineering;

namespace Lanrovel.Implementations.Notification
{
    /// <summary>The module of the notifications; the repository holds no service of it.</summary>
    public class NotificationModule : ModuleWithoutServices
    {
    }
}
