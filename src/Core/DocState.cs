namespace Britevex.Core
{
    /// <summary>
    /// Document states as SMDOCUMENTS.DOCSTATE stores them.
    /// </summary>
    public static class DocState
    {
        public const int Done = 3;
    }
}
