// Stand-in for OBS Studio 30.1.2's obs64.exe: BrinoZo only reads its file version (30.1.2).
// Built by stubs/build.sh with Mono's mcs into stubs/obs-studio/bin/64bit/obs64.exe.
using System.Reflection;

[assembly: AssemblyTitle("OBS Studio (stand-in)")]
[assembly: AssemblyProduct("OBS Studio")]
[assembly: AssemblyVersion("30.1.2.0")]
[assembly: AssemblyFileVersion("30.1.2.0")]
[assembly: AssemblyInformationalVersion("30.1.2")]

static class Obs64
{
	static int Main()
	{
		System.Console.Error.WriteLine("obs64.exe: a stand-in for OBS Studio 30.1.2; it does nothing.");
		return 1;
	}
}
