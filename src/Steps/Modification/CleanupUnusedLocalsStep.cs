using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification;
using AlreTro.Modification.Extensions;

namespace AlreTro.Steps.Modification
{
    public class CleanupUnusedLocalsStep : BaseMethodModificationStep
    {
        public override Feature AssociatedFeature
        {
            get { return Feature.CleanupUnusedLocals; }
        }

        protected override PassResult Process(MethodDefinition method)
        {
            var used = new HashSet<VariableDefinition>(Inspector.Scan.LocalsUsages.Select(ins => method.Body.GetVariableDefinitionForLocal(ins)));

            using (var editor = Edit())
            {
                foreach (var variable in method.Body.Variables)
                    if (!used.Contains(variable))
                        editor.Remove(variable);

                return editor.Apply();
            }
        }
    }
}
