namespace Soltano.ErrorCodes
{
    public static class SoltanoErr
    {
        /// <summary> every code but Good and the warnings (top bits 01) is an error </summary>
        public static bool IsError(uint code) => code != LSD.Good && (code >> 30) != 1;
    }
}
