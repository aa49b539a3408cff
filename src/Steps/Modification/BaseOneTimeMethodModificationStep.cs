/*
 * Hands each method definition to ProcessOnce at most once per step instance. Any later visit to
 * the same method returns NoneAvailable without doing any work.
 */
using System.Collections.Generic;
using Mono.Cecil;
using AlreTro.Modification;

namespace AlreTro.Steps.Modification
{
    public abstract class BaseOneTimeMethodModificationStep : BaseMethodModificationStep
    {
        private readonly HashSet<MethodDefinition> _processed = new HashSet<MethodDefinition>();

        protected sealed override PassResult Process(MethodDefinition method)
        {
            if (_processed.Contains(method))
                return PassResult.NoneAvailable;

            _processed.Add(method);
            return ProcessOnce(method);
        }

        protected abstract PassResult ProcessOnce(MethodDefinition method);
    }
}
