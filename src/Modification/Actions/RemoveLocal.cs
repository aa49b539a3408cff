using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification.Actions
{
    class RemoveLocal : IModificationAction
    {
        private readonly VariableDefinition _variable;

        private RemoveLocal(VariableDefinition variable)
        {
            _variable = variable;
        }

        public static IModificationAction Create(VariableDefinition variable)
        {
            return new RemoveLocal(variable);
        }

        public string Name => "RemoveLocal";

        public BaseAppliedAction CaptureAction()
        {
            return new RemoveLocalAppliedAction(this, _variable);
        }

        public void Apply(MethodDefinition method)
        {
            new SmartILProcessor(method.Body).RemoveLocal(_variable);
        }
    }
}
