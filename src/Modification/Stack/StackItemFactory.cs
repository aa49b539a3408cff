/*
 * Builds stack items tied to one method body. Concrete and dup items take the collection stack's
 * top meta at the moment they are created, while exception items get none.
 */
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Stack
{
	/// <summary>
	/// _body and _collectionStack are shared by every item this instance creates.
	/// </summary>
	internal class StackItemFactory
	{
		private readonly MethodBody _body;

		private readonly CollectionStack _collectionStack;

		public StackItemFactory(MethodBody body, CollectionStack collectionStack)
		{
			_body = body;
			_collectionStack = collectionStack;
		}

		public StackItem CreateConcrete(Instruction instruction)
		{
			return new ConcreteStackItem(_body, instruction, _collectionStack.PeekMeta());
		}

		public StackItem CreateConcrete(Instruction instruction, StackItem[] loads)
		{
			return new ConcreteStackItem(_body, instruction, loads, _collectionStack.PeekMeta());
		}

		public StackItem CreateDup(Instruction instruction, StackItem duppedItem)
		{
			return new DupStackItem(_body, instruction, _collectionStack.PeekMeta(), duppedItem);
		}

		/// <summary>
		/// Takes the handler whose start receives the exception, and reads no meta from the
		/// collection stack.
		/// </summary>
		public StackItem CreateException(ExceptionHandler matchingHandlerStart)
		{
			return new ExceptionStackItem(_body, matchingHandlerStart);
		}
	}
}
