/*
 * Exposes one shared LoadContext through static calls, so all callers report into the same loading
 * run and stage stack.
 */
namespace Core;

public static class Loader
{
	private static readonly LoadContext Context = new();

	public static void Reset(string inScope)
	{
		Context.Reset(inScope);
	}

	public static void Push(string inMessage)
	{
		Context.Push(inMessage);
	}

	public static void Pop()
	{
		Context.Pop();
	}

	public static void Finish()
	{
		Context.Finish();
	}

	public static string Text => Context.Text;
	public static float Fraction => Context.GetProgress();
	public static long EstimatedTicks => Context.EstimatedTicks;
}
