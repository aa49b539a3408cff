/*
 * Walks Annotations.RequiredByNative once per DoAdditionalProcessing call and marks each entry not
 * already marked, provided the module holding it is marked. A context flag can turn off fields and
 * properties. Properties also mark their getter and setter, and methods can pull in their
 * overloads. Events, modules, assemblies and any other kind of entry throw.
 */
using System;

using Mono.Cecil;

using Unity.IL2CPP.Common;
using System.Linq;
using System.Collections.Generic;

namespace AlreTro.Steps.Marking
{
    public class RequiredByNativeMarking : BaseMarkStepExtension
    {
        /// <summary>
        /// Properties already expanded by this instance. A property that gets past the IsMarked
        /// check again is not passed to MarkProperty or its accessors a second time.
        /// </summary>
        readonly HashSet<PropertyDefinition> _markedProperties = new HashSet<PropertyDefinition>();

        public RequiredByNativeMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {

        }

        public override void DoAdditionalProcessing()
        {
            foreach (var obj in  Annotations.RequiredByNative)
            {
                if (Annotations.IsMarked(obj))
                    continue;

                // The scope wraps all marking for one entry. Each continue leaves the using block,
                // so the scope is disposed before the next entry starts.
                using (Tracer.PushScoped($"RequiredByNative : {obj}"))
                {
                    if (obj is FieldDefinition fd)
                    {
                        if (Context.DisableRequiredByNativeForFieldsAndProperties)
                            continue;

                        // Entries in unmarked modules are skipped rather than marked, so this
                        // attribute never pulls an unmarked module in on its own.
                        if (!Annotations.IsMarked(fd.Module))
                            continue;

                        MarkField(fd);
                        continue;
                    }

                    if (obj is PropertyDefinition pd)
                    {
                        if (Context.DisableRequiredByNativeForFieldsAndProperties)
                            continue;

                        if (!Annotations.IsMarked(pd.Module))
                            continue;

                        if (_markedProperties.Contains(pd))
                            continue;

                        _markedProperties.Add(pd);

                        MarkProperty(pd);
                        // Either accessor may be null, for a read-only or a write-only property.
                        MarkMethodIfNotNull(pd.GetMethod);
                        MarkMethodIfNotNull(pd.SetMethod);
                        continue;
                    }

                    if (obj is EventDefinition) {
                        throw new NotSupportedException("RequiredByNativeCodeAttribute is not supported on events");
                    }

                    if (obj is MethodDefinition md)
                    {
                        if (Annotations.IsMarked(md.Module))
                        {
                            MarkMethod(md);

                            // With KeepOverloadsOfRequiredByNative set, every overload returned by
                            // Overloads() is marked too. A separate trace scope for them is pushed
                            // only when there is at least one overload.
                            if (Context.KeepOverloadsOfRequiredByNative)
                            {
                                var overloads = md.Overloads().ToArray();

                                if (overloads.Length > 0)
                                {
                                    using (Tracer.PushScoped($"RequiredByNative Overload : {obj}"))
                                    {
                                        foreach (var overload in overloads)
                                        {
                                            MarkMethod(overload);
                                        }
                                    }
                                }
                            }
                        }
                        continue;
                    }

                    if (obj is TypeDefinition td)
                    {
                        if (!Annotations.IsMarked(td.Module))
                            continue;

                        MarkType(td);
                        continue;
                    }

                    if (obj is ModuleDefinition)
                        throw new NotSupportedException("RequiredByNativeCodeAttribute is not supported on modules");

                    if (obj is AssemblyDefinition)
                        throw new NotSupportedException("RequiredByNativeCodeAttribute is not supported on assemblies");

                    // Reached only by an entry that is none of the seven kinds tested above.
                    throw new InvalidOperationException($"Unhandled ICustomAttributeProvider type during RequiredByNativeCodeAttribute processing : {obj}");
                }
            }
        }
    }
}
