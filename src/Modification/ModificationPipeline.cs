/*
 * Runs an ordered list of modification steps over one method and repeats full passes until a pass
 * changes nothing, then records the outcome with the context's modification tracker. Each pass
 * skips steps whose associated feature is disabled for the method. Any step reporting
 * WaitingOnDependencies ends both the pass and the repetition at once.
 */
using System.Collections.Generic;
using AlreTro.Steps.Modification;

namespace AlreTro.Modification
{
    public class ModificationPipeline
    {
        private List<BaseMethodModificationStep> _steps = new List<BaseMethodModificationStep>();

        public void AppendStep(BaseMethodModificationStep step)
        {
            _steps.Add(step);
        }

        public PassResult Apply(UnityLinkContext context, IModificationPass pass, MethodModificationContext methodContext, MethodModificationContext.IPrivateContextCallbacks callbacks)
        {
            var result = RealApply(context, pass, methodContext, callbacks);
            // This records every outcome, WaitingOnDependencies included; calling RealApply
            // directly skips the tracker.
            context.ModificationTracker.RecordMethodProcessed(methodContext.Method, result);
            return result;
        }

        public PassResult RealApply(UnityLinkContext context, IModificationPass pass, MethodModificationContext methodContext, MethodModificationContext.IPrivateContextCallbacks callbacks)
        {
            PassResult allResult = PassResult.NoneAvailable;
            // It is seeded with Modified so the loop runs at least once; e.g. passes returning
            // Modified, Modified, then NoneAvailable make three passes and an overall Modified.
            PassResult stepResult = PassResult.Modified;
            
            while(stepResult == PassResult.Modified) 
            {
                stepResult = Process(context, pass, methodContext, callbacks);
                if (stepResult == PassResult.Modified)
                {
                    allResult = PassResult.Modified;
                }
                else if (stepResult == PassResult.WaitingOnDependencies)
                {
                    // Returns at once and drops the fact that earlier passes may have modified the
                    // method.
                    return PassResult.WaitingOnDependencies;
                }
            } 

            return allResult;
        }
        
        PassResult Process(UnityLinkContext context, IModificationPass pass, MethodModificationContext methodContext, MethodModificationContext.IPrivateContextCallbacks callbacks)
        {
            PassResult allResult = PassResult.NoneAvailable;
            // Steps run in append order, so each step sees the body as left by the steps before it
            // in the same pass.
            foreach(var step in _steps) 
            {
                if (context.Features.IsEnabledFor(step.AssociatedFeature, methodContext.Method))
                {
                    PassResult result = step.Process(context, pass, methodContext, callbacks);
                    if (result == PassResult.Modified)
                    {
                        allResult = PassResult.Modified;
                    }
                    else if (result == PassResult.WaitingOnDependencies)
                    {
                        return PassResult.WaitingOnDependencies;
                    }
                }
            }

            return allResult;
        }
    }
}
