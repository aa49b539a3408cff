// Stand-in for the Mono linker's API (Mono.Linker.Steps): written from AlreTro's call sites.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Mono.Linker.Steps
{
	public struct AttributeProviderPair
	{
		public AttributeProviderPair(CustomAttribute attribute, ICustomAttributeProvider provider)
		{
			Attribute = attribute;
			Provider = provider;
		}

		public CustomAttribute Attribute { get; }

		public ICustomAttributeProvider Provider { get; }
	}

	// Marks what the roots reach: items wait in a queue once marked and are processed (their dependencies marked) in turn.
	public class MarkStep : IStep
	{
		protected LinkContext _context;
		private readonly Queue<IMetadataTokenProvider> _queue = new Queue<IMetadataTokenProvider>();
		private readonly List<AttributeProviderPair> _topLevelAttributes = new List<AttributeProviderPair>();
		private readonly List<AttributeProviderPair> _lateAttributes = new List<AttributeProviderPair>();

		public LinkContext Context => _context;

		public AnnotationStore Annotations => _context.Annotations;

		public Tracer Tracer => _context.Tracer;

		public virtual void Process(LinkContext context)
		{
			_context = context;
			Scan();
			while (_queue.Count > 0)
			{
				while (_queue.Count > 0)
					ProcessItem(_queue.Dequeue());
				_lateAttributes.RemoveAll(a => Annotations.IsMarked(ResolveTypeDefinition(a.Attribute.AttributeType)) && MarkCustomAttribute(a));
				_topLevelAttributes.RemoveAll(a => Resolve(a.Attribute.Constructor.Resolve) is MethodDefinition ctor && ShouldMarkTopLevelCustomAttribute(a, ctor) && MarkCustomAttribute(a));
				if (_queue.Count == 0)
					DoAdditionalProcessing();
				// Picks up what was marked without this step (resolution, extensions).
				if (_queue.Count == 0)
					Scan();
			}
		}

		private void Scan()
		{
			foreach (var assembly in _context.GetAssemblies())
			{
				var action = Annotations.GetAction(assembly);
				var whole = action == AssemblyAction.Copy || action == AssemblyAction.Save || action == AssemblyAction.AddBypassNGen;
				Root(assembly, false);
				foreach (var module in assembly.Modules)
				{
					Root(module, whole);
					foreach (var type in module.GetTypes())
					{
						Root(type, whole);
						foreach (var method in type.Methods)
							Root(method, whole || Annotations.GetAction(method) == MethodAction.ForceParse);
						foreach (var field in type.Fields)
							Root(field, whole);
						foreach (var property in type.Properties)
							Root(property, whole);
						foreach (var @event in type.Events)
							Root(@event, whole);
					}
				}
			}
		}

		private void Root(IMetadataTokenProvider item, bool mark)
		{
			if (mark && !Annotations.IsMarked(item))
				Annotations.Mark(item);
			if (!Annotations.IsMarked(item) || Annotations.IsProcessed(item))
				return;
			_queue.Enqueue(item);
			if (item is PropertyDefinition property)
			{
				MarkMethod(property.GetMethod);
				MarkMethod(property.SetMethod);
			}
		}

		private void Enqueue(IMetadataTokenProvider item)
		{
			var isNew = !Annotations.IsMarked(item);
			Annotations.Mark(item);
			if (isNew)
				_queue.Enqueue(item);
		}

		private void ProcessItem(IMetadataTokenProvider item)
		{
			if (Annotations.IsProcessed(item))
				return;
			Annotations.Processed(item);
			Tracer.Push(item, false);
			switch (item)
			{
				case TypeDefinition type:
					ProcessType(type);
					break;
				case MethodDefinition method:
					ProcessMethod(method);
					break;
				case FieldDefinition field:
					MarkType(field.DeclaringType);
					MarkType(field.FieldType);
					MarkCustomAttributes(field, field.Module);
					break;
				case PropertyDefinition property:
					MarkType(property.DeclaringType);
					MarkType(property.PropertyType);
					MarkCustomAttributes(property, property.Module);
					break;
				case EventDefinition @event:
					MarkType(@event.DeclaringType);
					MarkType(@event.EventType);
					MarkMethod(@event.AddMethod);
					MarkMethod(@event.RemoveMethod);
					MarkMethod(@event.InvokeMethod);
					MarkCustomAttributes(@event, @event.Module);
					break;
				case ModuleDefinition module:
					Enqueue(module.Assembly);
					MarkTopLevelCustomAttributes(module, module);
					break;
				case AssemblyDefinition assembly:
					Enqueue(assembly.MainModule);
					MarkTopLevelCustomAttributes(assembly, assembly.MainModule);
					break;
			}
			Tracer.Pop();
		}

		// Those of swept assemblies wait until the queue is empty (see ShouldMarkTopLevelCustomAttribute).
		private void MarkTopLevelCustomAttributes(ICustomAttributeProvider provider, ModuleDefinition module)
		{
			foreach (var attribute in provider.CustomAttributes)
			{
				if (IsSwept(module))
					_topLevelAttributes.Add(new AttributeProviderPair(attribute, provider));
				else
					MarkCustomAttribute(attribute);
			}
		}

		private void ProcessType(TypeDefinition type)
		{
			Enqueue(type.Module);
			MarkType(type.BaseType);
			MarkType(type.DeclaringType);
			foreach (var implementation in type.Interfaces)
				MarkType(implementation.InterfaceType);
			MarkGenericParameters(type, type.Module);
			MarkCustomAttributes(type, type.Module);
			foreach (var method in type.Methods)
			{
				if (method.IsConstructor && method.IsStatic || method.IsVirtual && OverridesKeptMethod(method))
					MarkMethod(method);
			}
			if (type.BaseType?.FullName == "System.MulticastDelegate")
				MarkMethods(type);
			var preserve = Annotations.GetPreserve(type);
			foreach (var field in type.Fields)
			{
				// Value types and explicit layouts keep their instance fields, enums all of theirs.
				if (preserve == TypePreserve.All || preserve == TypePreserve.Fields || type.IsEnum || (type.IsValueType || !type.IsAutoLayout) && !field.IsStatic)
					MarkField(field);
			}
			if (preserve == TypePreserve.All || preserve == TypePreserve.Methods)
				MarkMethods(type);
			DoAdditionalTypeProcessing(type);
		}

		// A virtual method is needed when a method it overrides is marked, or lives where nothing is removed.
		private bool OverridesKeptMethod(MethodDefinition method)
		{
			return Annotations.GetBaseMethods(method)?.Any(b => Annotations.IsMarked(b) || !IsSwept(b.Module)) == true;
		}

		private bool IsSwept(ModuleDefinition module)
		{
			return SweepStep.IsSwept(Annotations.GetAction(module.Assembly));
		}

		protected virtual void ProcessMethod(MethodDefinition method)
		{
			MarkType(method.DeclaringType);
			MarkType(method.ReturnType);
			MarkCustomAttributes(method, method.Module);
			MarkCustomAttributes(method.MethodReturnType, method.Module);
			foreach (var parameter in method.Parameters)
			{
				MarkType(parameter.ParameterType);
				MarkCustomAttributes(parameter, method.Module);
			}
			MarkGenericParameters(method, method.Module);
			foreach (var overridden in method.Overrides)
				MarkMethod(overridden);
			foreach (var @base in Annotations.GetBaseMethods(method) ?? new List<MethodDefinition>())
				MarkMethod(@base);
			foreach (var @override in Annotations.GetOverrides(method) ?? new List<MethodDefinition>())
			{
				if (Annotations.IsMarked(@override.DeclaringType))
					MarkMethod(@override);
			}
			// Mono's runtime runs the constructors of String as its CreateString methods.
			if (method.IsConstructor && method.DeclaringType.FullName == "System.String")
			{
				foreach (var create in method.DeclaringType.Methods.Where(m => m.Name == "CreateString"))
					MarkMethod(create);
			}
			if (method.SemanticsAttributes != MethodSemanticsAttributes.None)
			{
				foreach (var property in method.DeclaringType.Properties.Where(p => p.GetMethod == method || p.SetMethod == method))
					Enqueue(property);
				foreach (var @event in method.DeclaringType.Events.Where(e => e.AddMethod == method || e.RemoveMethod == method || e.InvokeMethod == method))
					Enqueue(@event);
			}
			if (ShouldParseMethodBody(method))
				MarkBody(method.Body);
			DoAdditionalMethodProcessing(method);
		}

		private void MarkBody(MethodBody body)
		{
			foreach (var variable in body.Variables)
				MarkType(variable.VariableType);
			foreach (var handler in body.ExceptionHandlers)
				MarkType(handler.CatchType);
			foreach (var instruction in body.Instructions)
			{
				switch (instruction.Operand)
				{
					case TypeReference type:
						MarkType(type);
						break;
					case MethodReference method:
						MarkMethod(method);
						break;
					case FieldReference field:
						MarkField(field);
						break;
					case CallSite site:
						MarkSignature(site);
						break;
				}
			}
			MarkThingsUsedViaReflection(body);
		}

		private void MarkSignature(IMethodSignature signature)
		{
			MarkType(signature.ReturnType);
			foreach (var parameter in signature.Parameters)
				MarkType(parameter.ParameterType);
		}

		private void MarkGenericParameters(IGenericParameterProvider provider, ModuleDefinition module)
		{
			foreach (var parameter in provider.GenericParameters)
			{
				MarkCustomAttributes(parameter, module);
				foreach (var constraint in parameter.Constraints)
					MarkType(constraint.ConstraintType);
			}
		}

		private void MarkCustomAttributes(ICustomAttributeProvider provider, ModuleDefinition module)
		{
			if (!provider.HasCustomAttributes)
				return;
			// Attributes of assemblies that are not swept stay in the output, so all of them are marked.
			var swept = IsSwept(module);
			foreach (var attribute in provider.CustomAttributes)
			{
				if (swept && !ShouldMarkCustomAttribute(attribute, provider))
					continue;
				var pair = new AttributeProviderPair(attribute, provider);
				// With KeepUsedAttributeTypesOnly an attribute waits until something else uses its type.
				if (swept && _context.KeepUsedAttributeTypesOnly && !IsRuntimeAttribute(attribute) && !Annotations.IsMarked(ResolveTypeDefinition(attribute.AttributeType)))
					_lateAttributes.Add(pair);
				else
					MarkCustomAttribute(pair);
			}
		}

		private static bool IsRuntimeAttribute(CustomAttribute attribute)
		{
			return attribute.AttributeType.FullName == "System.ThreadStaticAttribute" || attribute.AttributeType.FullName == "System.ContextStaticAttribute";
		}

		private static bool IsDebuggerAttribute(CustomAttribute attribute, string name)
		{
			return attribute.AttributeType.Namespace == "System.Diagnostics" && attribute.AttributeType.Name == name;
		}

		private bool MarkCustomAttribute(AttributeProviderPair pair)
		{
			MarkCustomAttribute(pair.Attribute);
			var type = pair.Provider as TypeDefinition;
			if (!_context.KeepMembersForDebugger || type == null)
				return true;
			var value = pair.Attribute.HasConstructorArguments ? pair.Attribute.ConstructorArguments[0].Value : null;
			if (IsDebuggerAttribute(pair.Attribute, "DebuggerDisplayAttribute") && value is string display)
			{
				foreach (Match match in Regex.Matches(display, @"\{(\w+)"))
				{
					var name = match.Groups[1].Value;
					foreach (var field in type.Fields.Where(f => f.Name == name))
						MarkField(field);
					foreach (var property in type.Properties.Where(p => p.Name == name))
						MarkMethod(property.GetMethod);
					foreach (var method in type.Methods.Where(m => m.Name == name && !m.HasParameters))
						MarkMethod(method);
				}
			}
			var proxy = IsDebuggerAttribute(pair.Attribute, "DebuggerTypeProxyAttribute") ? ResolveTypeDefinition(value as TypeReference) : null;
			if (proxy != null)
			{
				MarkType(proxy);
				MarkMethods(proxy);
			}
			return true;
		}

		protected void MarkCustomAttribute(CustomAttribute ca)
		{
			Annotations.Mark(ca);
			MarkMethod(ca.Constructor);
			foreach (var argument in ca.ConstructorArguments)
				MarkArgument(argument);
			var type = ResolveTypeDefinition(ca.AttributeType);
			foreach (var named in ca.Properties)
			{
				MarkMethod(FindMember(type, t => t.Properties, named.Name)?.SetMethod);
				MarkArgument(named.Argument);
			}
			foreach (var named in ca.Fields)
			{
				MarkField(FindMember(type, t => t.Fields, named.Name));
				MarkArgument(named.Argument);
			}
		}

		private T FindMember<T>(TypeDefinition type, Func<TypeDefinition, IEnumerable<T>> members, string name) where T : class, IMemberDefinition
		{
			for (; type != null; type = ResolveTypeDefinition(type.BaseType))
			{
				var member = members(type).FirstOrDefault(m => m.Name == name);
				if (member != null)
					return member;
			}
			return null;
		}

		private void MarkArgument(CustomAttributeArgument argument)
		{
			MarkType(argument.Type);
			switch (argument.Value)
			{
				case TypeReference type:
					MarkType(type);
					break;
				case CustomAttributeArgument boxed:
					MarkArgument(boxed);
					break;
				case CustomAttributeArgument[] array:
					foreach (var element in array)
						MarkArgument(element);
					break;
			}
		}

		protected virtual void MarkMethods(TypeDefinition type)
		{
			foreach (var method in type.Methods)
				MarkMethod(method);
		}

		protected virtual bool ShouldParseMethodBody(MethodDefinition method)
		{
			if (!method.HasBody)
				return false;
			var action = Annotations.GetAction(method.Module.Assembly);
			return Annotations.GetAction(method) == MethodAction.ForceParse || action != AssemblyAction.Skip && action != AssemblyAction.Delete;
		}

		protected virtual void DoAdditionalProcessing()
		{
		}

		protected virtual void DoAdditionalTypeProcessing(TypeDefinition type)
		{
		}

		protected virtual void DoAdditionalMethodProcessing(MethodDefinition method)
		{
		}

		protected virtual void HandleUnresolvedType(TypeReference reference)
		{
		}

		protected virtual void HandleUnresolvedMethod(MethodReference reference)
		{
		}

		protected virtual bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider)
		{
			// Debugger display and proxy attributes only matter when the members they name are kept for the debugger.
			return _context.KeepMembersForDebugger || !IsDebuggerAttribute(ca, "DebuggerDisplayAttribute") && !IsDebuggerAttribute(ca, "DebuggerTypeProxyAttribute");
		}

		// Assembly and module attributes stay when their type's assembly is in use (with KeepUsedAttributeTypesOnly: their type).
		protected virtual bool ShouldMarkTopLevelCustomAttribute(AttributeProviderPair app, MethodDefinition resolvedConstructor)
		{
			return ShouldMarkCustomAttribute(app.Attribute, app.Provider) && Annotations.IsMarked(_context.KeepUsedAttributeTypesOnly ? resolvedConstructor.DeclaringType : (IMetadataTokenProvider)resolvedConstructor.Module);
		}

		// Types named by a string constant passed to Type.GetType.
		protected virtual void MarkThingsUsedViaReflection(MethodBody body)
		{
			Instruction previous = null;
			foreach (var instruction in body.Instructions)
			{
				if (previous?.OpCode.Code == Code.Ldstr && instruction.Operand is MethodReference method && method.Name == "GetType" && method.DeclaringType.FullName == "System.Type")
				{
					TypeDefinition type = null;
					try
					{
						type = _context.GetType((string)previous.Operand);
					}
					catch (Exception)
					{
						// Names that do not parse or resolve are not followed.
					}
					if (type != null)
					{
						MarkType(type);
						MarkDefaultConstructor(type);
					}
				}
				previous = instruction;
			}
		}

		protected MethodDefinition MarkMethod(MethodReference reference)
		{
			if (reference == null)
				return null;
			if (reference is GenericInstanceMethod instance)
			{
				foreach (var argument in instance.GenericArguments)
					MarkType(argument);
				reference = instance.ElementMethod;
			}
			MarkType(reference.DeclaringType);
			var method = Resolve(reference.Resolve);
			if (method == null)
				HandleUnresolvedMethod(reference);
			else
				Enqueue(method);
			return method;
		}

		protected TypeDefinition MarkType(TypeReference reference)
		{
			switch (reference)
			{
				case null:
				case GenericParameter _:
					return null;
				case FunctionPointerType pointer:
					MarkSignature(pointer);
					return null;
				case GenericInstanceType instance:
					foreach (var argument in instance.GenericArguments)
						MarkType(argument);
					break;
				case IModifierType modified:
					MarkType(modified.ModifierType);
					break;
			}
			if (reference is TypeSpecification specification)
				return MarkType(specification.ElementType);
			var type = ResolveTypeDefinition(reference);
			if (type == null)
				HandleUnresolvedType(reference);
			else
				Enqueue(type);
			return type;
		}

		protected void MarkField(FieldReference reference)
		{
			if (reference == null)
				return;
			MarkType(reference.DeclaringType);
			var field = Resolve(reference.Resolve);
			if (field != null)
				Enqueue(field);
		}

		protected void MarkProperty(PropertyDefinition prop)
		{
			Enqueue(prop);
		}

		protected void MarkDefaultConstructor(TypeDefinition type)
		{
			MarkMethod(type.Methods.FirstOrDefault(m => m.IsConstructor && !m.IsStatic && !m.HasParameters));
		}

		protected TypeDefinition ResolveTypeDefinition(TypeReference type)
		{
			return type == null ? null : Resolve(type.Resolve);
		}

		private static T Resolve<T>(Func<T> resolve) where T : class
		{
			try
			{
				return resolve();
			}
			catch (AssemblyResolutionException)
			{
				return null;
			}
		}
	}
}
