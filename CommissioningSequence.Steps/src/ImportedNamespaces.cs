// Namespaces that CurrentCtrlStep.cs imports without using a type of them; declared here so that its usings resolve.
namespace Lanrovel.Engineering.Communication.Contracts.Statistics
{
}

namespace Lanrovel.Engineering.GciManager.Contracts.Models
{
}
