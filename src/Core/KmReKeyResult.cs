/*
 * Integer result codes 0 to 5 kept as constants, with Ok as zero and the rest as failure reasons.
 */
namespace ValriNo.Core
{
    internal static class KmReKeyResult
    {
        public const int Ok = 0;
        public const int NotFound = 1;
        public const int Corrupt = 2;
        public const int BadSig = 3;
        public const int WrongMachine = 4;
        public const int IoError = 5;
    }
}
