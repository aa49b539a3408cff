namespace AlreTro.Steps.Modification
{
    public class CleanupUnusedLocalsStep : BaseMethodModificationStep
    {
        public override Feature AssociatedFeature
        {
            get { return Feature.CleanupUnusedLocals; }
        }
    }
}
