// Stand-in for the engine's UnityEngine.Scripting namespace: the game imports it and uses nothing
// from it, so it only needs to exist.
namespace UnityEngine.Scripting
{
	internal static class NamespaceHolder
	{
	}
}
