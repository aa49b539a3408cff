/*
 * Extends the linker's Tracer so tracing can start with a chosen output file. It also adds
 * disposable scopes that push a dependency when created and pop it when disposed, so a using block
 * keeps each push paired with its pop.
 */
using Mono.Linker;
using NiceIO;
using System;

namespace AlreTro
{
    public class UnityTracer : Tracer
    {
        public UnityTracer(LinkContext context) : base(context)
        {
        }

        public void Start(NPath outputPath)
        {
            // Set before calling Start, so the base tracer writes to this path.
            DependenciesFileName = outputPath.ToString();
            Start();
        }

        public IDisposable PushScoped(object o)
        {
            return new AnnotationsDependency(this, o);
        }

        class AnnotationsDependency : IDisposable
        {
            readonly Tracer _tracer;

            public AnnotationsDependency(Tracer tracer, object dep)
            {
                _tracer = tracer;
                tracer.Push(dep);
            }

            public void Dispose()
            {
                _tracer.Pop();
            }
        }
    }
}
