// Stand-in for Iodd.Abstractions' access rights of an IO-Link variable.
namespace Iodd.Abstractions.VariableDescription
{
    public enum AccessRights
    {
        ReadOnly,
        WriteOnly,
        ReadWrite,
    }
}
