/*
 * Three compatibility levels; Supported is the zero default.
 */
namespace NetworkSync.Core
{
    internal enum CompatStatus
    {
        Supported,
        Warning,
        Conflict
    }
}
