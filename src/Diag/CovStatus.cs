/*
 * Four status values stored in one byte; Instant is the zero default.
 */
namespace NetworkSync.Diag
{
    internal enum CovStatus : byte
    {
        Instant,
        Partly,
        NeedSetting,
        Vanilla
    }
}
