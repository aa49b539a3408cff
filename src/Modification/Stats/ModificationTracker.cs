/*
 * Collects statistics about body edits during a link: applied edits grouped by assembly and
 * method, the pass results for each method, and log messages for applied and aborted edits. When
 * LinkerOptions.EnableReport is off, the recording methods return at once and the query methods
 * throw NotSupportedException. Record both stores an edit and logs its formatted text.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using Unity.IL2CPP.Common;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Stats
{
    /// <summary>
    /// Used to track any modifications (currently done via <see cref="BodyEditor"/>s) made by the linker.<br/>
    /// Designed such that the tracking of details doesn't have a performance impact when null. (E.g. use
    /// ?. and there is no class calling instance, or all methods early exit if set to null)<br/>
    /// Most data is also only tracked when <see cref="LinkerOptions.EnableReport"/> is set to true
    /// </summary>
    public class ModificationTracker
    {
        private readonly UnityLinkContext _context;
        
        /// <summary>
        /// Maps assembly to method to edits, in the order they were recorded. A list is created
        /// only together with its first edit, so no list is ever empty.
        /// </summary>
        private readonly Dictionary<AssemblyDefinition, Dictionary<MethodDefinition, List<AppliedBodyEdit>>> _methodsEdited = new Dictionary<AssemblyDefinition, Dictionary<MethodDefinition, List<AppliedBodyEdit>>>();
        private readonly Dictionary<MethodDefinition, List<PassResult>> _processingResults = new Dictionary<MethodDefinition, List<PassResult>>();


        public ModificationTracker(UnityLinkContext context)
        {
            _context = context;
        }

        internal void RecordMethodProcessed(MethodDefinition method, PassResult result)
        {
            if (!LinkerOptions.EnableReport)
            {
                return;
            }

            // Creates the list on a method's first result, so results from several passes
            // accumulate in call order.
            if (!_processingResults.TryGetValue(method, out var results))
            {
                _processingResults[method] = results = new List<PassResult>();
            }
            
            results.Add(result);
        }
        
        internal void Record(AppliedBodyEdit appliedEdit)
        {
            if (!LinkerOptions.EnableReport)
            {
                return;
            }
            
            // Keys on the assembly of the edited method's own module, so EditsInAssembly finds an
            // edit under the assembly that defines the method.
            if (!_methodsEdited.TryGetValue(appliedEdit.Method.Module.Assembly, out var editsInAssembly))
            {
                _methodsEdited[appliedEdit.Method.Module.Assembly] = editsInAssembly = new Dictionary<MethodDefinition, List<AppliedBodyEdit>>();
            }
            
            if (!editsInAssembly.TryGetValue(appliedEdit.Method, out var edits))
            {
                editsInAssembly[appliedEdit.Method] = edits = new List<AppliedBodyEdit>();
            }
            edits.Add(appliedEdit);

            // Applied edits are logged at Low importance, while aborted ones use Normal.
            _context.Logger.LogMessage(MessageImportance.Low,
                appliedEdit.FormatForLogging(true));
            
        }

        internal void RecordAborted(AbortedAction abortedAction)
        {
            if (!LinkerOptions.EnableReport)
            {
                return;
            }
            _context.Logger.LogMessage(MessageImportance.Normal, abortedAction.FormatForLogging(true));
        }

        internal bool WasModified(MethodDefinition method)
        {
            if (!LinkerOptions.EnableReport)
            {
                throw new System.NotSupportedException(
                    $"This method is only supported when {LinkerOptions.NameFor(nameof(LinkerOptions.EnableReport))} is used");
            }

            // Returns true when any assembly's map holds the method.
            return _methodsEdited.Values.Any(v => v.ContainsKey(method));
        }
        
        internal Dictionary<MethodDefinition, List<AppliedBodyEdit>> EditsInAssembly(AssemblyDefinition assembly)
        {
            if (!LinkerOptions.EnableReport)
            {
                throw new System.NotSupportedException(
                    $"This method is only supported when {LinkerOptions.NameFor(nameof(LinkerOptions.EnableReport))} is used");
            }

            // Returns null, not an empty map, for an assembly with no recorded edits.
            return _methodsEdited.TryGetValue(assembly, out var value) ? value : null;
        }

        internal Dictionary<MethodDefinition, List<PassResult>> GetProcessingResults()
        {
            if (!LinkerOptions.EnableReport)
            {
                throw new System.NotSupportedException(
                    $"This method is only supported when {LinkerOptions.NameFor(nameof(LinkerOptions.EnableReport))} is used");
            }

            // Returns the live dictionary, so later recordings show up in it.
            return _processingResults;
        }

        public int CalculateNetInstructionsRemoved(bool linkedMethodsOnly = true)
        {
            if (!LinkerOptions.EnableReport)
            {
                throw new System.NotSupportedException(
                    $"This method is only supported when {LinkerOptions.NameFor(nameof(LinkerOptions.EnableReport))} is used");
            }

            var removedCount = 0;
            foreach (var v in _methodsEdited.Values)
            {
                foreach (var editList in v.Values)
                {
                    // Each list holds the edits for one method, so its first entry stands for all
                    // of them. With linkedMethodsOnly set, only methods the linker annotations
                    // mark are counted. The sign is flipped so that removals count up: edits with
                    // Net -3 and +1 add 2.
                    if (!linkedMethodsOnly ||
                        _context.Annotations.IsMarked(editList.First().Method))
                    {
                        removedCount -= editList.Sum(item => item.Net);
                    }
                }
            }

            return removedCount;
        }
    }
}
