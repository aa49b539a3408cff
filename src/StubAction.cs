/*
 * Stub action choices; None is zero and the default value.
 */
namespace AlreTro
{
    public enum StubAction
    {
        None,
        IfNotUsed,
        Force
    }
}
