// Stand-in for the maker's framework (ColossalFramework and its sub-namespaces): the game's files
// import these namespaces but call nothing in them, so only the namespaces are given. Each holds an
// internal, empty placeholder so that the namespace exists in the library and the imports resolve.
namespace ColossalFramework
{
	internal static class NamespacePlaceholder
	{
	}
}

namespace ColossalFramework.Globalization
{
	internal static class NamespacePlaceholder
	{
	}
}

namespace ColossalFramework.IO
{
	internal static class NamespacePlaceholder
	{
	}
}

namespace ColossalFramework.Math
{
	internal static class NamespacePlaceholder
	{
	}
}

namespace ColossalFramework.Steamworks
{
	internal static class NamespacePlaceholder
	{
	}
}
