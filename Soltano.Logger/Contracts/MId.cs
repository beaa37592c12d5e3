namespace Soltano.Logger.Contracts
{
    /// <summary> The entry kinds that open a log line: a method's start, its end, an object's creation. </summary>
    public static class MId
    {
        public const string create = "create";
        public const string enter = "enter";
        public const string leave = "leave";
    }
}
