/*
 * Gives analysis code a single shared entry point to a method under modification. The evaluators
 * are created once, and each receives this inspector so it can reach the body and the scan through
 * it. The scan is built lazily on first use and dropped by ResetOnBodyChanged, so the next access
 * rescans the current body.
 */
using Mono.Cecil.Cil;
using AlreTro.Modification.Branching;
using AlreTro.Modification.Stack;

namespace AlreTro.Modification
{
	public class BodyInspector : IBodyInspector, IResetOnBodyChanged
	{
		private readonly MethodModificationContext _methodContext;

		private readonly StackEvaluator _stackEvaluator;
		private readonly CallEvaluator _callEvaluator;
		private readonly BranchEvaluator _branchEvaluator;
		private readonly SideEffectEvaluator _sideEffectEvaluator;
		private readonly StaticConstructorAnalyzer _staticConstructorAnalyzer;
		private BodyScan _scan;

		public BodyInspector(MethodModificationContext methodContext)
		{
			_methodContext = methodContext;

			_stackEvaluator = new StackEvaluator(this);
			_callEvaluator = new CallEvaluator(this, methodContext.Context);
			_branchEvaluator = new BranchEvaluator(this);
			_sideEffectEvaluator = new SideEffectEvaluator(this);
			_staticConstructorAnalyzer = new StaticConstructorAnalyzer(this);
		}

		public MethodBody Body
		{
			// Read through the context on every access rather than cached, so it always reflects
			// the method's current body.
			get { return _methodContext.Method.Body; }
		}

		public BodyScan Scan
		{
			get
			{
				if (_scan == null)
				{
					_scan = new BodyScan(Body);
				}

				return _scan;
			}
		}

		public StackEvaluator StackEvaluator
		{
			get { return _stackEvaluator; }
		}

		public CallEvaluator CallEvaluator
		{
			get { return _callEvaluator; }
		}

		public BranchEvaluator BranchEvaluator
		{
			get { return _branchEvaluator; }
		}

		public StaticConstructorAnalyzer StaticConstructorAnalyzer
		{
			get { return _staticConstructorAnalyzer; }
		}

		public SideEffectEvaluator SideEffectEvaluator
		{
			get { return _sideEffectEvaluator; }
		}

		public void ResetOnBodyChanged()
		{
			_scan = null;
		}
	}
}
