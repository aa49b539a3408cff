using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;

namespace AlreTro.Steps.Resolution
{
    public abstract class BaseResolveStep : IStep
    {
        public abstract void Process(LinkContext context);

        protected void MarkMethod(LinkContext context, MethodDefinition method)
        {
            context.Annotations.Mark(method.DeclaringType);
            context.Annotations.Mark(method);
            context.Annotations.SetAction(method, MethodAction.ForceParse);
        }

        protected void MarkMethods(LinkContext context, IEnumerable<MethodDefinition> methods)
        {
            foreach (var method in methods)
                MarkMethod(context, method);
        }

        protected void MarkMethodsIf(LinkContext context, IEnumerable<MethodDefinition> methods, Func<MethodDefinition, bool> predicate)
        {
            MarkMethods(context, methods.Where(predicate));
        }

        protected void MarkFields(LinkContext context, IEnumerable<FieldDefinition> fields)
        {
            foreach (var field in fields)
            {
                context.Annotations.Mark(field.DeclaringType);
                context.Annotations.Mark(field);
            }
        }

        protected void MarkProperties(LinkContext context, IEnumerable<PropertyDefinition> properties)
        {
            foreach (var property in properties)
            {
                context.Annotations.Mark(property);
                MarkAccessors(context, property.GetMethod, property.SetMethod);
            }
        }

        protected void MarkEvents(LinkContext context, IEnumerable<EventDefinition> events)
        {
            foreach (var evt in events)
            {
                context.Annotations.Mark(evt);
                MarkAccessors(context, evt.AddMethod, evt.RemoveMethod, evt.InvokeMethod);
            }
        }

        private void MarkAccessors(LinkContext context, params MethodDefinition[] accessors)
        {
            MarkMethods(context, accessors.Where(accessor => accessor != null));
        }
    }
}
