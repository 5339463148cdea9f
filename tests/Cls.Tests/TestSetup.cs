using System.Runtime.CompilerServices;
using Cls.Any;

namespace Cls.Tests;

internal static class TestSetup
{
	/// <summary>Settings, log and cache go to a temp folder, never to the user's own.</summary>
	[ModuleInitializer]
	internal static void Init()
	{
		Functions.PathBase = Path.Combine(Path.GetTempPath(), "galberia-tests-" + Environment.ProcessId);
	}
}
