/*
 * Outcome of a pass; NoneAvailable is first, hence the default.
 */
namespace AlreTro.Modification
{
    public enum PassResult
    {
        NoneAvailable,
        Modified,
        WaitingOnDependencies,
    }
}
