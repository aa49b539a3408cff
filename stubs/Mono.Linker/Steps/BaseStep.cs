// Stand-in for the Mono linker's API (Mono.Linker.Steps): written from AlreTro's call sites.
namespace Mono.Linker.Steps
{
	public interface IStep
	{
		void Process(LinkContext context);
	}

	public abstract class BaseStep : IStep
	{
		public LinkContext Context { get; private set; }

		public AnnotationStore Annotations => Context.Annotations;

		public void Process(LinkContext context)
		{
			Context = context;
			Process();
		}

		protected virtual void Process()
		{
		}
	}
}
