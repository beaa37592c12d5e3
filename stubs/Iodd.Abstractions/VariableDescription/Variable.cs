// Stand-in for Iodd.Abstractions' description of an IO-Link variable: where the device holds it and who may access it.
namespace Iodd.Abstractions.VariableDescription
{
    public class Variable
    {
        public Variable(int index, int subIndex, string name, AccessRights accessRights)
        {
            this.Index = index;
            this.SubIndex = subIndex;
            this.Name = name;
            this.AccessRights = accessRights;
        }

        public int Index { get; }

        public int SubIndex { get; }

        public string Name { get; }

        public AccessRights AccessRights { get; }
    }
}
