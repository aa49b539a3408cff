/*
 * Extends the lazy mark step with rules that keep code the Windows Runtime interop layer can reach
 * only through projections, activation factories or runtime adapters. As items are marked, the
 * mark step calls DoAdditionalTypeProcessing, DoAdditionalMethodProcessing and ProcessMethod. Each
 * rule recognises a pattern by namespace, name or Windows.Foundation.Metadata attribute and marks
 * related members with MarkType, MarkMethod or MarkMethods. Projections between CLR and Windows
 * Runtime types come from the context's shared WindowsRuntimeProjections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.Metadata;

namespace AlreTro.Steps.Marking
{
    public class WindowsRuntimeMarking : BaseLazyMarkStepExtension
    {
        WindowsRuntimeProjections WindowsRuntimeProjections
        {
            get { return Context.WindowsRuntimeProjections; }
        }

        /// <summary>
        /// Windows metadata is recognised only by the .winmd file name suffix; one marked main
        /// module among them is enough.
        /// </summary>
        private bool AreAnyWinmdAssembliesMarked()
        {
            return Context.GetAssemblies()
                .Where(asm => asm.MainModule.FileName.EndsWith(".winmd"))
                .Any(asm => Annotations.IsMarked(asm.MainModule));
        }

        public WindowsRuntimeMarking(IMarkStepCallbacks callbacks)
            : base(callbacks)
        {
        }

        /// <summary>
        /// Recomputed on each read by scanning all assemblies, and false until some .winmd main
        /// module has been marked.
        /// </summary>
        protected override bool ShouldProcessQueue
        {
            get
            {
                return AreAnyWinmdAssembliesMarked();
            }
        }

        /// <summary>
        /// Both helpers run for every type and filter on their own; the interop-override rules go
        /// first, then the projection and interface rules for the type itself.
        /// </summary>
        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            DoAdditionalTypeProcessingForOverridenInteropMethods(type);
            DoAdditionalTypeProcessingForWindowsRuntimeType(type);
        }

        public override void DoAdditionalMethodProcessing(MethodDefinition method)
        {
            if (method.DeclaringType.IsWindowsRuntime)
            {
                if (method.IsStatic)
                {
                    // A Windows Runtime static method is implemented through an interface named by
                    // the type's StaticAttribute. The query collects that interface's methods with
                    // the same name and a signature matching apart from staticness, together with
                    // any explicit overrides of the method.
                    var staticMethods =
                        (from ca in method.DeclaringType.CustomAttributes
                         where ca.AttributeType.FullName == "Windows.Foundation.Metadata.StaticAttribute"
                         let i = (TypeReference)ca.ConstructorArguments[0].Value
                         let interfaceType = i.Resolve()
                         from m in interfaceType.Methods
                         where m.Name == method.Name && VirtualMethodResolution.MethodSignaturesMatchIgnoreStaticness(m, method)
                         select m).Concat(method.Overrides);

                    foreach (var m in staticMethods)
                    {
                        MarkMethod(m);
                    }
                }
                else if (method.IsConstructor)
                {
                    // Constructors are reached through activation factory methods, so the matching
                    // factory method is marked instead.
                    MarkWindowsRuntimeFactory(method);
                    return;
                }
            }
            else
            {
                // A projection result equal to the input means the type has no Windows Runtime
                // counterpart. Otherwise every method of the counterpart is kept.
                var projectedType = WindowsRuntimeProjections.ProjectToWindowsRuntime(method.DeclaringType);
                if (projectedType != method.DeclaringType)
                    MarkMethods(projectedType);
            }
        }

        public override void ProcessMethod(MethodDefinition method)
        {
            // The three blocks below are independent checks on the declaring type and method name.
            // GetView triggers the two collection rules, while any method of ICommand triggers the
            // last block.
            var type = method.DeclaringType;

            // We need to keep the type that implements IMap<K,V> and IVector<T> interfaces,
            //   plus the adapters referenced by these types (IDictionary<K,V> and IList<T>)
            // https://developer.xamarin.com/guides/cross-platform/application_fundamentals/backend_services/part_2_windows/#Projecting_back_to_the_.NET_type
            if (type.IsWindowsRuntime &&
                type.Namespace == "Windows.Foundation.Collections" &&
                method.Name == "GetView")
            {
                // For IMap`2 the rule keeps ReadOnlyDictionary`2's instance constructor taking
                // IDictionary`2; for IVector`1 it keeps ReadOnlyCollection`1's constructor taking
                // IList`1.
                bool map = type.Name == "IMap`2";
                bool vector = type.Name == "IVector`1";
                if (map || vector)
                {
                    string ctorType = map ? "ReadOnlyDictionary`2" : "ReadOnlyCollection`1";
                    string paramType = map ? "IDictionary`2" : "IList`1";

                    // The reference is scoped to the same assembly as the module's Void type, so
                    // Resolve looks the read-only collection types up in the core library.
                    TypeReference readOnlyType = new TypeReference(
                        "System.Collections.ObjectModel",
                        ctorType,
                        type.Module,
                        type.Module.TypeSystem.Void.Scope);
                    foreach (var m in readOnlyType.Resolve().Methods)
                    {
                        // Only one-argument instance constructors qualify. The parameter is
                        // compared by namespace and generic name after resolving, so its type
                        // arguments do not matter.
                        if (!m.HasThis || !m.IsConstructor || m.Parameters.Count != 1)
                            continue;
                        var param = m.Parameters[0].ParameterType.Resolve();
                        if (param.Namespace == "System.Collections.Generic" && param.Name == paramType)
                        {
                            MarkMethod(m);
                        }
                    }
                }
            }

            if (type.IsWindowsRuntime &&
                type.Namespace == "Windows.UI.Xaml.Interop" &&
                type.Name == "IBindableVector" &&
                method.Name == "GetView")
            {
                // projected to System.Runtime.InteropServices.WindowsRuntime.Xaml.ListToBindableVectorViewAdapter;
                // https://github.com/Microsoft/referencesource/blob/master/System.Runtime.WindowsRuntime.UI.Xaml/System/Runtime/InteropServices/WindowsRuntime/Xaml/Helpers/ListToBindableVectorViewAdapter.cs
                AssemblyNameReference reference = new AssemblyNameReference("System.Runtime.WindowsRuntime.UI.Xaml", new Version(4, 0, 0, 0));
                TypeReference listToBindableVectorViewAdapter = new TypeReference("System.Runtime.InteropServices.WindowsRuntime.Xaml", "ListToBindableVectorViewAdapter", type.Module, reference);
                // Resolve may also return null, in which case nothing is marked; otherwise every
                // constructor of the adapter is kept regardless of its parameters.
                try
                {
                    TypeDefinition adapter = listToBindableVectorViewAdapter.Resolve();
                    if (adapter != null)
                    {
                        foreach (var m in adapter.Methods)
                        {
                            if (m.IsConstructor)
                                MarkMethod(m);
                        }
                    }
                }
                catch (AssemblyResolutionException)
                {
                    // hide Cecil exception: The type will be stripped later on
                }
            }

            if (type.IsWindowsRuntime &&
                type.Namespace == "Windows.UI.Xaml.Input" &&
                type.Name == "ICommand")
            {
                // ICommand has an event, so we need to keep the dummy event type ICommandEventHelper
                TypeReference commandHelperType = new TypeReference(
                    "Windows.UI.Xaml.Input",
                    "ICommandEventHelper",
                    type.Module,
                    new AssemblyNameReference("System.Runtime.WindowsRuntime.UI.Xaml", new Version(4, 0, 0, 0)));
                try
                {
                    // All methods of the helper type are kept, not just its constructors.
                    TypeDefinition resolvedCommandHelper = commandHelperType.Resolve();
                    if (resolvedCommandHelper != null)
                    {
                        MarkMethods(resolvedCommandHelper);
                    }
                }
                catch (AssemblyResolutionException)
                {
                    // hide Cecil exception: ICommand should always be available but the type will be stripped later on
                }

                // WindowsRuntimeMarshal is looked up in the assembly that defines Object. Only its
                // AddEventHandler overload with three parameters and its RemoveEventHandler
                // overload with two are kept; SingleOrDefault yields null when no such overload
                // exists, and that mark is skipped.
                TypeDefinition wrMarshal = new TypeReference(
                    "System.Runtime.InteropServices.WindowsRuntime",
                    "WindowsRuntimeMarshal",
                    type.Module,
                    type.Module.TypeSystem.Object.Scope)
                    .Resolve();
                MethodDefinition marshalSetCommandEventHandler = wrMarshal.Methods.SingleOrDefault(m => m.Name == "AddEventHandler" && m.Parameters.Count == 3);
                if (marshalSetCommandEventHandler != null)
                {
                    MarkMethod(marshalSetCommandEventHandler);
                }
                MethodDefinition marshalUnsetCommandEventHandler = wrMarshal.Methods.SingleOrDefault(m => m.Name == "RemoveEventHandler" && m.Parameters.Count == 2);
                if (marshalUnsetCommandEventHandler != null)
                {
                    MarkMethod(marshalUnsetCommandEventHandler);
                }
            }
        }

        /// <summary>
        /// For a Windows Runtime type this keeps its CLR projection and, for classes, the factories
        /// behind every constructor, then handles overridable interfaces. For a CLR type it keeps
        /// the Windows Runtime projection. The DateTime rule runs afterwards.
        /// </summary>
        void DoAdditionalTypeProcessingForWindowsRuntimeType(TypeDefinition type)
        {
            if (type.IsWindowsRuntime)
            {
                TypeDefinition projectedType = WindowsRuntimeProjections.ProjectToClr(type);
                if (projectedType != type)
                {
                    MarkType(projectedType);

                    // Since requests for activating WinRT types are directed towards Windows.Foundation.Activation.IActivationFactory,
                    // we need to account for the fact that non-projected implementations of WinRT types can be constructed from stripped-away code
                    // by preserving all default constructors.
                    if (!type.IsInterface && !type.IsValueType)
                    {
                        foreach (var m in type.Methods)
                        {
                            if (!m.IsConstructor)
                                continue;
                            MarkWindowsRuntimeFactory(m);
                        }
                    }
                }

                var interfaceImpls = type.Interfaces;
                // For each implemented interface only the first OverridableAttribute counts; if
                // the interface cannot be resolved it is skipped without marking.
                for (int i = 0, n = interfaceImpls.Count; i < n; i++)
                {
                    var attributes = interfaceImpls[i].CustomAttributes;
                    for (int j = 0, m = attributes.Count; j < m; j++)
                    {
                        var attrType = attributes[j].AttributeType;
                        if (attrType.Namespace == "Windows.Foundation.Metadata" && attrType.Name == "OverridableAttribute")
                        {
                            TypeDefinition interfaceType = ResolveTypeDefinition(interfaceImpls[i].InterfaceType);
                            if (interfaceType == null)
                                break;

                            // The resolved interface is recorded in the annotations as
                            // overridable, and the value-type parameter types of all its methods
                            // are marked along with it.
                            Annotations.AddOverridableWindowsRuntimeInterface(interfaceType);
                            MarkStructParameterTypes(interfaceType.Methods);
                            break;
                        }
                    }
                }
            }
            else
            {
                var projectedType = WindowsRuntimeProjections.ProjectToWindowsRuntime(type);
                if (projectedType != type)
                    MarkType(projectedType);
            }

            if (type.IsWindowsRuntime && type.Namespace == "Windows.Foundation" && type.Name == "DateTime")
            {
                // On Windows.Foundation.DateTime the rule keeps the one DateTimeOffset.ToLocalTime
                // overload taking a single bool, looked up in the assembly that defines Object. If
                // none is found, nothing is marked.
                var getOffsetForDateTime = new TypeReference("System", "DateTimeOffset", type.Module, type.Module.TypeSystem.Object.Scope)
                    .Resolve()
                    .Methods.SingleOrDefault(m => m.Name == "ToLocalTime" &&
                        m.Parameters.Count == 1 && m.Parameters[0].ParameterType.MetadataType == MetadataType.Boolean);
                if (getOffsetForDateTime != null)
                {
                    MarkMethod(getOffsetForDateTime);
                }
            }
        }

        /// <summary>
        /// Types that are themselves imported or Windows Runtime are left to the other helper. This
        /// one looks at CLR types whose interfaces or base classes cross into interop.
        /// </summary>
        void DoAdditionalTypeProcessingForOverridenInteropMethods(TypeDefinition type)
        {
            if (type.IsImport || type.IsWindowsRuntime)
                return;

            // Cases where type derives from imported interface or .NET interface
            // projected to WinRT interface:
            if (!type.HasMethods)
                return;
            if (type.HasInterfaces)
            {
                foreach (var ii in type.Interfaces)
                {
                    // Only CLR interfaces that have a Windows Runtime projection count. For them,
                    // all methods of both the interface and its projection are kept.
                    TypeDefinition iface = ResolveTypeDefinition(ii.InterfaceType);
                    if (iface == null || iface.IsImport || iface.IsWindowsRuntime)
                        continue;

                    TypeDefinition projected = WindowsRuntimeProjections.ProjectToWindowsRuntime(iface);
                    if (projected != iface)
                    {
                        MarkMethods(iface);
                        MarkMethods(projected);
                    }
                }
            }

            // Cases where WinRT type overrides virtual method on imported subclass
            // or .NET subclass projected to WinRT subclass
            if (type.IsValueType || type.BaseType == null)
                return;
            // Each method that overrides an existing slot (virtual but not newslot) is checked
            // against the base methods recorded in the annotations; a null list means none were
            // recorded.
            foreach (MethodDefinition m in type.Methods)
            {
                if (!m.IsVirtual || m.IsNewSlot)
                    continue;

                var baseMethodOverrides = Annotations.GetBaseMethods(m);
                if (baseMethodOverrides == null)
                    continue;

                foreach (var b in baseMethodOverrides)
                {
                    // Only base methods that introduce the slot are considered. The override is
                    // marked only if such a method is declared on an imported or Windows Runtime
                    // type carrying ComposableAttribute, and it may be marked once per such base
                    // method.
                    if (!b.IsNewSlot)
                        continue;

                    TypeDefinition baseType = b.DeclaringType;
                    if (!baseType.IsImport && !baseType.IsWindowsRuntime)
                        continue;

                    if (baseType.CustomAttributes.Select(ca => ca.AttributeType).Any(
                            a => a.Namespace == "Windows.Foundation.Metadata" && a.Name == "ComposableAttribute"))
                    {
                        MarkMethod(m);
                    }
                }
            }
        }

        /// <summary>
        /// Parameters whose MetadataType is ValueType are marked. Primitives such as int or bool
        /// have their own MetadataType values in Cecil and are skipped.
        /// </summary>
        void MarkStructParameterTypes(Mono.Collections.Generic.Collection<MethodDefinition> methods)
        {
            for (int i = 0, n = methods.Count; i < n; i++)
            {
                var parameters = methods[i].Parameters;
                for (int j = 0, m = parameters.Count; j < m; j++)
                {
                    var paramType = parameters[j].ParameterType;
                    if (paramType.MetadataType == MetadataType.ValueType)
                    {
                        MarkType(paramType);
                    }
                }
            }
        }

        /// <summary>
        /// Finds the factory methods that build instances for this constructor. Each
        /// ActivatableAttribute or ComposableAttribute whose first argument is a System.Type names
        /// a factory type, and its instance methods returning the declaring type's CLR projection
        /// are candidates. A candidate matches when its leading parameters equal the constructor's
        /// in type and order; for ComposableAttribute it also needs two trailing parameters of type
        /// object and object&amp;. Each match marks both the attribute and the factory method.
        /// </summary>
        void MarkWindowsRuntimeFactory(MethodDefinition method)
        {
            IEnumerable<CustomAttribute> activatableAttributes = method.DeclaringType.CustomAttributes
                .Where(a => a.AttributeType.FullName == "Windows.Foundation.Metadata.ActivatableAttribute" || a.AttributeType.FullName == "Windows.Foundation.Metadata.ComposableAttribute");
            // Projected once, outside the loop, because factory return types are compared with the
            // CLR view of the declaring type rather than the Windows Runtime one.
            TypeDefinition declaringTypeProjectedToClr = WindowsRuntimeProjections.ProjectToClr(method.DeclaringType);
            foreach (var attr in activatableAttributes)
            {
                CustomAttributeArgument factoryType = attr.ConstructorArguments[0];
                if (factoryType.Type.FullName == "System.Type")
                {
                    IEnumerable<MethodDefinition> mds = ((TypeReference)factoryType.Value).Resolve().Methods.Where(m => !m.IsStatic);
                    IEnumerable<MethodDefinition> callables = mds.Where(m => TypeReferenceEqualityComparer.AreEqual(m.ReturnType, declaringTypeProjectedToClr));
                    foreach (MethodDefinition callable in callables)
                    {
                        // Example: a constructor with one string parameter on a composable type
                        // needs a three-parameter factory (string, object, object&); on an
                        // activatable type it needs exactly one parameter (string).
                        int inputCountKludge = attr.AttributeType.Name == "ComposableAttribute" ? 2 : 0;
                        if (callable.Parameters.Count == method.Parameters.Count + inputCountKludge)
                        {
                            bool parameterTypesMatch = true;
                            for (int i = 0; i < method.Parameters.Count; ++i)
                            {
                                if (!TypeReferenceEqualityComparer.AreEqual(callable.Parameters[i].ParameterType, method.Parameters[i].ParameterType))
                                {
                                    parameterTypesMatch = false;
                                    break;
                                }
                            }
                            if (parameterTypesMatch)
                            {
                                // Types are compared by full name here, so object& is the
                                // by-reference object that an out parameter has in metadata.
                                if (inputCountKludge == 0 || (callable.Parameters[callable.Parameters.Count - 2].ParameterType.FullName == "System.Object" && callable.Parameters[callable.Parameters.Count - 1].ParameterType.FullName == "System.Object&"))
                                {
                                    MarkCustomAttribute(attr);
                                    MarkMethod(callable);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
