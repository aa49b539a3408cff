using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification.Actions
{
    class ReplaceBody : IModificationAction
    {
        private readonly MethodBody _body;
        private readonly ReplacementInstruction[] _replacementSequence;

        private ReplaceBody(MethodBody body, ReplacementInstruction[] replacementSequence)
        {
            _body = body;
            _replacementSequence = replacementSequence;
        }

        public static IModificationAction Create(MethodBody body, ReplacementInstruction[] replacementSequence)
        {
            return new ReplaceBody(body, replacementSequence);
        }

        public string Name => "ReplaceBody";

        public BaseAppliedAction CaptureAction()
        {
            return new AppliedAction(this,
                _body.Instructions.Select(ins => ins.ToStats()).ToArray(),
                _replacementSequence.Select(r => new StatsInstruction(r)).ToArray(),
                _body.ExceptionHandlers.ToStats().ToArray());
        }

        public void Apply(MethodDefinition method)
        {
            new SmartILProcessor(method.Body).ReplaceBody(_replacementSequence);
        }
    }
}
