// Stand-in for the Mono linker's API (Mono.Linker): written from AlreTro's call sites.
namespace Mono.Linker
{
	public class UnintializedContextFactory
	{
		public virtual AnnotationStore CreateAnnotationStore(LinkContext context)
		{
			return new AnnotationStore(context);
		}

		public virtual Tracer CreateTracer(LinkContext context)
		{
			return new Tracer(context);
		}
	}
}
