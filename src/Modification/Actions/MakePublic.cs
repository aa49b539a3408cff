using Mono.Cecil;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification.Actions
{
    class MakePublic : IModificationAction
    {
        private readonly FieldDefinition _field;

        private MakePublic(FieldDefinition field)
        {
            _field = field;
        }

        public static IModificationAction Create(FieldDefinition field)
        {
            return new MakePublic(field);
        }

        public string Name => "MakePublic";

        public BaseAppliedAction CaptureAction()
        {
            return new MakePublicAppliedAction(this, _field);
        }

        public void Apply(MethodDefinition method)
        {
            _field.IsPublic = true;
        }
    }
}
