/*
 * Both checks hold only for RuleSet.Conservative; validation uses SupportedWithOldMono to reject
 * other rule sets.
 */
namespace AlreTro
{
    public static class RuleSetExtensions
    {
        public static bool SupportedWithOldMono(this RuleSet rules) => rules == RuleSet.Conservative;

        public static bool UseDefaultDescriptorDirectory(this RuleSet rules) => rules == RuleSet.Conservative;
    }
}
