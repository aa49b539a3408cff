/*
 * Internal collector kinds; None is zero, the default value.
 */
namespace AlreTro.Modification.Stack
{
    internal enum CollectorType
    {
        None,
        Dup,
        Skip,
        Collect,
    }
}
