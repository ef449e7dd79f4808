/*
 * Each test instance starts the QuamevikStub server on a free loopback port. It then runs the
 * SOLLERO and SYTATRO dlls as child processes inside a new temporary directory, with QUAMEVIK_HTTP
 * set to the stub's api path. The tests compare exit code and standard error as one tuple, then
 * read the saved file from that directory.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

// Runs each program's built dll with dotnet, as its users do, against the API stand-in on a free loopback port.
public class JobTests : IDisposable
{
	readonly string dir = Directory.CreateTempSubdirectory().FullName;
	readonly string api;
	readonly Process stub;

	public JobTests()
	{
		// Binding port 0 lets the operating system choose a free port, and the listener is stopped
		// so the stub can bind that port itself.
		var free = new TcpListener(IPAddress.Loopback, 0);
		free.Start();
		string prefix = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/";
		free.Stop();
		stub = Start("QuamevikStub", prefix);
		// Waits for the stub's "Listening on" line, so no job runs before the listener has
		// started.
		stub.StandardOutput.ReadLine();
		api = prefix + "sk/api/";
	}

	public void Dispose()
	{
		stub.Kill();
		Directory.Delete(dir, true);
	}

	Process Start(string program, params string[] args)
	{
		var info = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, program + ".dll"), .. args]) { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
		info.Environment["QUAMEVIK_HTTP"] = api;
		return Process.Start(info);
	}

	(int, string) Run(string program, params string[] args)
	{
		var process = Start(program, args);
		string error = process.StandardError.ReadToEnd();
		process.WaitForExit();
		return (process.ExitCode, error);
	}

	string Saved(string file) => File.ReadAllText(Path.Combine(dir, file));

	[Fact]
	public void SolleroSavesThePeriodsInvoices()
	{
		Assert.Equal((0, ""), Run("SOLLERO", "alice", "1001", "alice-pw", "2026-10", "out.txt"));
		Assert.Equal("INV-1001-01 2026-10-05 120.00 EUR\nINV-1001-02 2026-10-19 75.50 EUR\n", Saved("out.txt"));
	}

	[Fact]
	public void SytatroSavesTheCustomerList()
	{
		Assert.Equal((0, ""), Run("SYTATRO", "alice", "1001", "alice-pw", "out.txt"));
		Assert.Equal("C-01 Acme Ltd, Bratislava\nC-02 Borek s.r.o., Kosice\n", Saved("out.txt"));
	}

	[Theory]
	[InlineData("SOLLERO", "2026-10")]
	[InlineData("SYTATRO")]
	public void ErrorPaths(string program, params string[] period)
	{
		// For SYTATRO, period is empty, so the arguments are user, customer number, password and
		// output file.
		string[] Args(string password, string outfile) => ["alice", "1001", password, .. period, outfile];
		Assert.Equal((255, "Wrong number of parameters.\n"), Run(program, "alice", "1001"));
		File.WriteAllText(Path.Combine(dir, "old.txt"), "old");
		Assert.Equal((253, "Output file already exists.\n"), Run(program, Args("alice-pw", "old.txt")));
		Assert.Equal("old", Saved("old.txt"));
		// The missing folder does not exist under the temp directory, so the job cannot create its
		// file there.
		Assert.Equal((254, "Cannot write file in designated path.\n"), Run(program, Args("alice-pw", "missing/out.txt")));
		// A refused login still exits with 0, and the stub's ICPKERR reply is what gets written to
		// the file.
		Assert.Equal((0, ""), Run(program, Args("wrong", "refused.txt")));
		Assert.StartsWith("ICPKERR:", Saved("refused.txt"));
	}
}
