/*
 * Each test loads the program's type by reflection, invokes one of its non-public static jobs by
 * name and asserts on the text it produced. That text is what the job printed followed by what it
 * returned. Two tests change the local servers through bash run from the repository root: one
 * deletes a user account, the other kills the processes listed in pid files. Both then rerun the
 * start script in a finally block. Parallel runs are disabled because console redirection is
 * process-wide and the server changes would otherwise leak into other tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ConnectivityTestDRASANOR.Tests
{
	// Runs the program's own jobs against the servers that stubs/servers/start runs on this machine.
	public class ProgramTests
	{
		/// <summary>
		/// Type.GetType returns null when the program assembly cannot be loaded, and every Run call
		/// would then fail on GetMethod.
		/// </summary>
		private static readonly Type Program = Type.GetType("ConnectivityTestDRASANOR.Program, ConnectivityTestDRASANOR");

		// Calls the job with the console captured, and returns what it printed and then what it returned.
		private static string Run(string job, params object[] args)
		{
			var console = Console.Out;
			var output = new StringWriter();
			Console.SetOut(output);
			try
			{
				// Void jobs return null, which StringWriter writes as nothing, while PingHost's
				// bool appends "False"; so that job must print nothing for the Equal check to
				// hold.
				output.Write(Program.GetMethod(job, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args));
			}
			finally
			{
				// Restoring in finally keeps a throwing job from leaving later tests writing into
				// this discarded writer.
				Console.SetOut(console);
			}
			return output.ToString();
		}

		private static void Shell(string command)
		{
			// BaseDirectory is the build output three folders below the test project; five ".."
			// steps climb back to the repository root so the relative stubs/servers paths resolve.
			var root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
			var shell = Process.Start(new ProcessStartInfo("bash", new[] { "-c", command }) { WorkingDirectory = root });
			shell.WaitForExit();
			Assert.Equal(0, shell.ExitCode);
		}

		[Fact]
		public void AddressResolutionIsTrueForEachHostAndFalseForAnUnknownOne()
		{
			Assert.Equal(5, Regex.Matches(Run("HostResolution"), @"\.\.\. \t\tTrue").Count);
			Assert.Equal("False", Run("PingHost", "nowhere.invalid"));
		}

		[Fact]
		public void BothRemoteAccessServersAreAccessible()
		{
			var output = Run("XmppCheck");
			Assert.Contains("LannoFen Remote Access Server is accessible.", output);
			Assert.Contains("LannoFen Beta Remote Access Server is accessible.", output);
			Assert.DoesNotContain("outbound", output);
		}

		[Fact]
		public void LoginWorksOnBothRemoteAccessServers()
		{
			var output = Run("XmppFullCheck");
			Assert.Contains("Connection to LannoFen Remote Access Server worked.", output);
			Assert.Contains("Connection to LannoFen Beta Remote Access Server worked!", output);
		}

		[Fact]
		public void RefusedLoginPrintsFailedAndTheReason()
		{
			// With the account gone, the login is refused; the pattern wants the failed line
			// followed by the not-authorized reason.
			Shell("prosodyctl --config stubs/servers/prosody.cfg.lua deluser YOUR_USERNAME@relayhub.example");
			try
			{
				Assert.Matches("Connection to LannoFen Remote Access Server failed!\n.*not-authorized", Run("XmppFullCheck"));
			}
			finally
			{
				Shell("stubs/servers/start");
			}
		}

		[Fact]
		public void BothP2PServersAreAccessible()
		{
			Assert.Contains("LannoFen P2P Server is accessible.", Run("StunCheck"));
			Assert.Contains("LannoFen Android P2P Server is accessible.", Run("StunBetaCheck"));
		}

		[Fact]
		public void EachStunClientRunIsRelayed()
		{
			foreach (var (job, alternate) in new[] { ("ExternalStunCheck", "127.0.0.6:3479"), ("ExternalBetaStunCheck", "127.0.0.7:81") })
			{
				var output = Run(job);
				// The lazy middle makes each match end at the nearest reflexive-address line, so
				// two matches mean two responses each reporting loopback.
				Assert.Equal(2, Regex.Matches(output, @"response 1\n(?:.*\n)*?.*reflexive addr: 127\.0\.0\.1:\d+").Count);
				Assert.Contains("Other addr: : " + alternate, output);
			}
		}

		[Fact]
		public void WithTheServersDownTheOutboundPortIsTestedAndThePortsToOpenAreNamed()
		{
			// Each process is polled with kill -0 until it has exited, so the checks meet closed
			// ports rather than dying servers.
			Shell("for p in $(cat /tmp/relayhub/*.pid); do kill $p; while kill -0 $p 2>/dev/null; do sleep 0.1; done; done");
			try
			{
				var output = Run("XmppCheck");
				Assert.Contains("LannoFen Remote Access Server is not accessible!", output);
				Assert.Contains("LannoFen Beta Remote Access Server is not accessible!", output);
				// Either verdict is accepted because the outbound probe depends on this machine's
				// network.
				Assert.Matches("Testing if outbound port is blocked...\nOutbound port is (working|possibly being blocked!)", output);
				Assert.Contains("not accessible! Make sure you are not blocking outbound port 3478", Run("StunCheck"));
				Assert.Contains("not accessible! Make sure you are not blocking outbound port 80", Run("StunBetaCheck"));
			}
			finally
			{
				Shell("stubs/servers/start");
			}
		}
	}
}
