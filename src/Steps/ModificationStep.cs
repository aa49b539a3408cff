/*
 * Applies a modification pipeline to every method body it is allowed to edit, repeating until each
 * method stops being queued. Methods of linkable assemblies are first processed in type order;
 * after that, a linked-list work queue holds methods to revisit. A modified method goes to the
 * back, and a method waiting on dependencies goes to the back with its still-processable
 * dependencies pushed to the front. Dependencies come from ReenqueueAfter and are stored per
 * method in a table. The recursion check searches that table, and methods it flags are never again
 * pushed forward as anyone's dependency.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using Unity.IL2CPP.Common;
using AlreTro.Modification;

namespace AlreTro.Steps
{
    public class ModificationStep : BaseUnityStep, IModificationPass
    {
        readonly ModificationPipeline _pipeline;
        /// <summary>
        /// Front entries run next, which lets dependencies be processed before the method waiting
        /// on them.
        /// </summary>
        readonly LinkedList<MethodDefinition> _reprocessing = new LinkedList<MethodDefinition>();
        /// <summary>
        /// Maps a method to the methods it waits on; filled by ReenqueueAfter and cleared whenever
        /// that method is reprocessed.
        /// </summary>
        readonly Dictionary<MethodDefinition, HashSet<MethodDefinition>> _waitingOnDependenciesTable = new Dictionary<MethodDefinition, HashSet<MethodDefinition>>();
        readonly HashSet<MethodDefinition> _flaggedAsRecursive = new HashSet<MethodDefinition>();
        /// <summary>
        /// Methods whose last pipeline run reported NoneAvailable; they are skipped on later visits
        /// and never queued as dependencies.
        /// </summary>
        readonly HashSet<MethodDefinition> _completed = new HashSet<MethodDefinition>();

        public ModificationStep(ModificationPipeline pipeline)
        {
            _pipeline = pipeline;
        }

        protected override void Process()
        {
            foreach (var assembly in Context.GetAssemblies())
            {
                if (!IsLinkable(assembly))
                    continue;

                foreach (var type in assembly.AllDefinedTypes())
                    ProcessType(type);
            }

            // Until cycles are removed or singular methods are terminated we process the entire queue all at once.
            ProcessEntireQueue();
        }

        void ProcessEntireQueue()
        {
            while (_reprocessing.Count > 0)
            {
                var entry = _reprocessing.First;
                _reprocessing.RemoveFirst();

                // True lets ProcessMethod clear the method's stored dependency set and run the
                // recursion check.
                ProcessMethodWithChecks(entry.Value, true);
            }
        }

        void ProcessType(TypeDefinition type)
        {
            foreach (var method in type.Methods)
                ProcessMethodWithChecks(method);
        }

        protected void ProcessMethodWithChecks(MethodDefinition method, bool reprocessing = false)
        {
            if (!method.HasBody)
                return;

            if (!IsLinkableMethod(method))
                return;
            // avoid doing repeated work
            if (_completed.Contains(method))
                return;
            ProcessMethod(method, reprocessing);
        }

        /// <summary>
        /// Matches on the simple type name only, then follows the resolved base type chain. An
        /// attribute deriving from any type named PreserveBodyAttribute also counts; an
        /// unresolvable type ends the search with false.
        /// </summary>
        public static bool IsPreserveBodyAttribute(TypeReference attributeType)
        {
            if (attributeType.Name == "PreserveBodyAttribute")
                return true;

            var attributeTypeDefinition = attributeType.Resolve();
            if (attributeTypeDefinition == null)
                return false;

            var baseType = attributeTypeDefinition.BaseType;
            return baseType != null && IsPreserveBodyAttribute(baseType);
        }

        protected void ProcessMethod(MethodDefinition method, bool reprocessing)
        {
            try
            {
                if (reprocessing)
                {
                    HashSet<MethodDefinition> reprocessingThisMethod;
                    if (_waitingOnDependenciesTable.TryGetValue(method, out reprocessingThisMethod))
                        reprocessingThisMethod.Clear();
                }

                var methodContext = new MethodModificationContext(Context, method);
                var result = _pipeline.Apply(Context, this, methodContext, methodContext);

                if (result == PassResult.Modified)
                {
                    // Queued at the back so the pipeline runs on it again, until a run reports
                    // NoneAvailable.
                    Enqueue(method);
                }
                else if (result == PassResult.NoneAvailable)
                {
                    _completed.Add(method);
                }
                else if (result == PassResult.WaitingOnDependencies)
                {
                    // if it has been reprocessed once already and still wants to wait on
                    // dependencies, we need to figure out if it's an infinitely recursive situation
                    if (reprocessing && IsMethodWaitingOnDependenciesRecursive(method))
                        _flaggedAsRecursive.Add(method);

                    EnqueueDependencies(method);
                }
                else
                {
                    throw new ArgumentException($"Unhandled outcome {result}");
                }
            }
            catch (NonFatalNotImplementedEditException e)
            {
                // This exception and BadEditException are logged and swallowed. The method is then
                // neither completed nor re-queued, though it can still return to the queue as
                // another method's dependency.
                Context.LogMessage($"NonFatalNotImplementedEditException processing : `{method.FullName}`");
                Context.LogMessage(e.ToString());
                Context.LogMessage(e.StackTrace);
            }
            catch (BadEditException e)
            {
                Context.LogMessage(MessageImportance.High, $"BadEditException processing : `{method.FullName}`");
                Context.LogMessage(MessageImportance.High, e.ToString());
                Context.LogMessage(MessageImportance.High, e.StackTrace);
            }
            catch (AbortedEditException e)
            {
                Context.LogMessage($"AbortedEditException processing : `{method.FullName}`");
                Context.LogMessage(e.ToString());
                Context.LogMessage(e.StackTrace);
                // Rethrown, ending the step, unless SkipModificationExceptions is set; then it is
                // swallowed like the two cases above.
                if (!LinkerOptions.SkipModificationExceptions)
                    throw;
            }
            catch (Exception e)
            {
                Context.LogMessage(MessageImportance.High, $"Exception processing : `{method.FullName}`");
                Context.LogMessage(MessageImportance.High, e.ToString());
                Context.LogMessage(MessageImportance.High, e.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Breadth-first search over the dependency table starting at current; it returns true once
        /// a reached method's set contains current. Example: A waits on B and B waits on A;
        /// dequeuing A enqueues B, and B's set contains A, so the result is true. Methods without a
        /// table entry act as leaves.
        /// </summary>
        bool IsMethodWaitingOnDependenciesRecursive(MethodDefinition current)
        {
            // An infinite dependency loop here means a method dependent on itself at some point
            if (!_waitingOnDependenciesTable.ContainsKey(current))
                throw new ArgumentException($"No dependenies found for `{current}` which claims to be waiting on dependencies");

            var unsearchedMethods = new Queue<MethodDefinition>();
            var alreadyChecked = new HashSet<MethodDefinition>();
            unsearchedMethods.Enqueue(current);
            while (unsearchedMethods.Count > 0)
            {
                var method = unsearchedMethods.Dequeue();
                HashSet<MethodDefinition> dependencies;
                if (_waitingOnDependenciesTable.TryGetValue(method, out dependencies))
                {
                    if (dependencies.Contains(current))
                        return true;
                    foreach (var dependency in dependencies.Where(d => !alreadyChecked.Contains(d)))
                        unsearchedMethods.Enqueue(dependency);
                }
                alreadyChecked.Add(method);
            }
            return false;
        }

        void Enqueue(MethodDefinition method)
        {
            _reprocessing.AddLast(method);
        }

        void EnqueueFront(IEnumerable<MethodDefinition> collection)
        {
            foreach (var method in collection)
                _reprocessing.AddFirst(method);
        }

        void EnqueueDependencies(MethodDefinition method)
        {
            HashSet<MethodDefinition> dependencies;
            // With no recorded dependencies the method is not re-queued, so it leaves the queue
            // without being marked completed.
            if (!_waitingOnDependenciesTable.TryGetValue(method, out dependencies) || dependencies.Count <= 0)
                return;

            Enqueue(method);
            // AddFirst per item reverses enumeration order: dependencies enumerated B then C leave
            // the queue starting C, B, with the waiting method at the back.
            EnqueueFront(dependencies.Where(CouldBeProcessedFurther));
        }

        public void ReenqueueAfter(MethodDefinition method, IEnumerable<MethodDefinition> dependencies)
        {
            HashSet<MethodDefinition> list;
            if (!_waitingOnDependenciesTable.TryGetValue(method, out list))
                _waitingOnDependenciesTable[method] = list = new HashSet<MethodDefinition>();
            foreach (var d in dependencies)
                list.Add(d);
        }

        public bool CouldBeProcessedFurther(MethodDefinition method)
        {
            // Excluding flagged methods keeps a dependency cycle from being pushed to the front
            // again.
            if (_completed.Contains(method) || _flaggedAsRecursive.Contains(method))
                return false;
            return true;
        }

        public bool IsLinkableMethod(MethodDefinition method)
        {
            // A method is editable only if its assembly's action permits body changes, it has no
            // preserve-body attribute and at least one feature is enabled for it.
            if (!AssemblyUtils.AllowBodyModificationForAssemblyAction(Context, method.Module.Assembly))
                return false;

            if (method.CustomAttributes.Any(ca => IsPreserveBodyAttribute(ca.AttributeType)))
                return false;

            if (!Context.Features.AnyEnabledFor(method))
                return false;

            return true;
        }

        public bool IsLinkable(AssemblyDefinition assembly)
        {
            if (!AssemblyUtils.AllowBodyModificationForAssemblyAction(Context, assembly))
                return false;

            if (!Context.Features.AnyEnabledFor(assembly))
                return false;

            return true;
        }
    }
}
