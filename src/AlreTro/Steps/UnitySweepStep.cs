using Mono.Linker.Steps;

namespace AlreTro.Steps
{
	public class UnitySweepStep : SweepStep
	{
		protected override void Process()
		{
			if (!((UnityLinkContext)Context).NoSweepMode)
				base.Process();
		}
	}
}
