/*
 * A console diagnostic that checks whether this machine can reach a fixed set of relay, XMPP and
 * STUN hosts. Main runs the checks in a fixed order, each writing its own result lines. They first
 * test name resolution by ping, then raw TCP connects, then full XMPP client sessions, then TCP
 * reachability of the STUN hosts. Last, an external stunclient.exe runs and its output is echoed.
 * The only shared state is the console foreground colour, which each result line sets and which
 * stays in effect until the next one changes it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using XMPPEngineer.Client;

namespace ConnectivityTestDRASANOR
{
	internal static class Program
	{

		/// <summary>
		/// The hosts pinged by HostResolution, each reported in array order.
		/// </summary>
		private static readonly string[] ServerList = {"relayhub.example", "xmpp.relayhub.example", "stun.relayhub.example", "stun2.relayhub.example", "xmpp2.relayhub.example"};
	
		
		/// <summary>
		/// The checks run in sequence and none of them stops the rest, so a failure in one still
		/// leaves the later results on screen.
		/// </summary>
		private static void Main()
        {
	        Console.ForegroundColor = ConsoleColor.Green;
			HostResolution();
			Console.WriteLine("");
	        XmppCheck();
            Console.WriteLine("");
	        XmppFullCheck();
	        Console.WriteLine("");
            StunCheck();
            Console.WriteLine("");
            StunBetaCheck();
            Console.WriteLine("");
	        ExternalStunCheck();
            Console.WriteLine("");
	        ExternalBetaStunCheck();
            Console.WriteLine("");
            Console.WriteLine("Press any key to close...");
	        // Sets white before the final key wait so the console is not left in the last result
	        // colour.
	        Console.ForegroundColor = ConsoleColor.White;
			Console.ReadKey();
		}

	    /// <summary>
	    /// Opens two real XMPP sessions with the same credentials. The first uses the primary
	    /// server with no extensions on the client's default port. The second uses the secondary
	    /// server with all extensions on port 80. A success is judged only by the client's
	    /// Connected flag after Connect returns.
	    /// </summary>
	    private static void XmppFullCheck()
	    {
		    const string hostname = "relayhub.example";
		    const string username = "YOUR_USERNAME";
		    const string password = "YOUR_PASSWORD";
			const string xmppServer1 = "relayhub.example";
		    const string xmppServer2 = "xmpp2.relayhub.example";
		    
		    using (var c = new XmppClient(hostname, username, password, xmppServer1,XmppClient.AvailableExtensions.None) { Protocols = SslProtocols.Tls12, DebugStanzas = true }){
			    try
			    {
				    c.Connect();
				    if (c.Connected)
				    {
					    Console.ForegroundColor = ConsoleColor.Green;
					    Console.WriteLine("Connection to LannoFen Remote Access Server worked.");
				    }
				    else
				    {
					    Console.ForegroundColor = ConsoleColor.Red;
					    Console.WriteLine("Connection to LannoFen Remote Access Server failed!");
				    }
				    c.Close();
			    }
			    catch (Exception e)
			    {
				    Console.ForegroundColor = ConsoleColor.Red;
				    Console.WriteLine("Connection to LannoFen Remote Access Server failed!");
                    // The exception message is printed so the user can see why the handshake
                    // failed, not just that it did.
                    Console.WriteLine(e.Message);
			    }
		    }



		    // Port 80 is passed for the second server, matching the port that XmppCheck probes for
		    // it.
		    using (var c = new XmppClient(hostname, username, password, xmppServer2, XmppClient.AvailableExtensions.All, 80) { Protocols = SslProtocols.Tls12, DebugStanzas = true }){
			    try
			    {
				    c.Connect();
				    if (c.Connected)
				    {
					    Console.ForegroundColor = ConsoleColor.Green;
					    Console.WriteLine("Connection to LannoFen Beta Remote Access Server worked!");
				    }
				    else
				    {
					    Console.ForegroundColor = ConsoleColor.Red;
					    Console.WriteLine("Connection to LannoFen Beta Remote Access Server failed!");
				    }
			    }
			    catch (Exception e)
			    {
				    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("LannoFen Beta Remote Access Server is not accessible!");
                    Console.WriteLine(e.Message);
			    }
					c.Close();
			    
		    }

	    }

	

	    /// <summary>
	    /// Tests plain TCP reachability only, with no XMPP handshake, against the primary server on
	    /// 5222 and the secondary server on 80.
	    /// </summary>
	    private static void XmppCheck()
        {
	        Console.WriteLine("Testing access to Remote Access Server....");
		    Console.Write("\t");

		    // Set by either successful connect, so the fallback probe below runs only when both
		    // servers are unreachable.
		    bool success = false;

		    using (var client = new TcpClient())
		    {
			    try
			    {
				    client.Connect("xmpp.relayhub.example", 5222);
                    Console.ForegroundColor = ConsoleColor.Green;
				    Console.WriteLine("LannoFen Remote Access Server is accessible.");
				    success = true;
			    }
			    catch (Exception)
			    {
					Console.ForegroundColor = ConsoleColor.Red;
				    Console.WriteLine("LannoFen Remote Access Server is not accessible!");
                }


		    }

		    using (var client = new TcpClient()){
			    try
			    {

				    client.Connect("xmpp2.relayhub.example", 80);
                    Console.ForegroundColor = ConsoleColor.Green;
				    Console.WriteLine("LannoFen Beta Remote Access Server is accessible.");
				    success = true;
			    }
			    catch (Exception)
			    {
				    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("LannoFen Beta Remote Access Server is not accessible!");
                }
		    }

		    
			// With both servers down, a connect to a public XMPP server on 5222 shows whether the
			// outbound port itself is blocked. If that connect succeeds, the trouble lies with the
			// servers, not the local network.
			if (success)
				return;
			Console.Write("\t");
	        Console.WriteLine("Testing if outbound port is blocked...");
	        using (var client = new TcpClient())
	        {
		        try
		        {
			        client.Connect("jabber.org", 5222);
			        Console.ForegroundColor = ConsoleColor.Green;
					Console.WriteLine("Outbound port is working.");
				}
		        catch (Exception)
		        {
			        Console.ForegroundColor = ConsoleColor.Red;
					Console.WriteLine("Outbound port is possibly being blocked!");
                }
	        }


        }

	    /// <summary>
	    /// Only a TCP connect to port 3478 is tried, so this shows the port is open but not that
	    /// STUN answers over UDP.
	    /// </summary>
	    private static void StunCheck()
	    {
		    
		    Console.WriteLine("Testing access to P2P Server....");
		    Console.Write("\t");
		    using (var client = new TcpClient())
		    {
			    try
			    {
				    client.Connect("stun.relayhub.example", 3478);
				    Console.ForegroundColor = ConsoleColor.Green;
				    Console.WriteLine("LannoFen P2P Server is accessible.");

			    }
			    catch (Exception)
			    {
				    Console.ForegroundColor = ConsoleColor.Red;
				    Console.WriteLine("LannoFen P2P Server is not accessible! Make sure you are not blocking outbound port 3478");
			    }
		    }
		    
		    
	    }

	    /// <summary>
	    /// Same TCP-only probe as StunCheck, but against the second STUN host on port 80.
	    /// </summary>
	    private static void StunBetaCheck()
	    {
		    
		    Console.WriteLine("Testing access to Beta P2P Server....");
		    Console.Write("\t");
		    using (var client = new TcpClient())
		    {
			    try
			    {
				    client.Connect("stun2.relayhub.example", 80);
				    Console.ForegroundColor = ConsoleColor.Green;
				    Console.WriteLine("LannoFen Android P2P Server is accessible.");

			    }
			    catch (Exception)
			    {
				    Console.ForegroundColor = ConsoleColor.Red;
				    Console.WriteLine("LannoFen Android P2P Server is not accessible! Make sure you are not blocking outbound port 80");
			    }
		    }

	    }


	    /// <summary>
	    /// Runs stun_client/stunclient.exe from the folder beside the running assembly and blocks
	    /// until it exits. Its standard output is relayed line by line through OutputData.
	    /// </summary>
	    private static void RunStunClient(string args)
	    {
		    var uBuilder = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
		    // UriBuilder.Path keeps URL escapes such as %20, so it is unescaped before being used
		    // as a file system path.
		    var path = Path.Combine(Path.GetDirectoryName(Uri.UnescapeDataString(uBuilder.Path)), "stun_client", "stunclient.exe");
		    var process = new Process
		    {
			    StartInfo =
			    {
				    FileName = path, WindowStyle = ProcessWindowStyle.Hidden, RedirectStandardOutput = true,
				    UseShellExecute = false
			    },
			    EnableRaisingEvents = true

		    };

		    // The argument string is passed to the tool exactly as given by the caller.
		    process.StartInfo.Arguments = args;
		    process.OutputDataReceived += OutputData;
		    process.Start();
		    // Must follow Start, because asynchronous reads can only begin on a running process
		    // with redirected output.
		    process.BeginOutputReadLine();
		    
		    

		    
		    // Waiting here keeps the output of one run from mixing with the next run or with the
		    // following check.
		    process.WaitForExit();


		}


	    /// <summary>
	    /// Runs the tool twice against the first STUN host on 3478, once with no mode and once with
	    /// "--mode behavior".
	    /// </summary>
	    private static void ExternalStunCheck()
	    {
		    RunStunClient("stun.relayhub.example 3478");
		    Console.WriteLine("");
		    RunStunClient("--mode behavior stun.relayhub.example 3478");
		    Console.WriteLine("");


	    }

		/// <summary>
		/// Same pair of runs as ExternalStunCheck, against the second STUN host on port 80.
		/// </summary>
		private static void ExternalBetaStunCheck()
	    {
		    RunStunClient("stun2.relayhub.example 80");
			Console.WriteLine("");
		    RunStunClient("--mode behavior stun2.relayhub.example 80");
		    Console.WriteLine("");
			

	    }

		private static void OutputData(object sender, DataReceivedEventArgs e) {
            // A null line marks the end of the redirected stream, and printing it would add a
            // stray blank line.
            if (e.Data == null) return;
            Console.WriteLine(e.Data);
        }


        private static void HostResolution()
        {
            foreach (var server in ServerList)
            {

	            Console.Write("Testing address resolution of " + server + "... \t\t");
				// Console.WriteLine on a bool prints True or False after the tab-padded label.
				Console.WriteLine(PingHost(server));

            }


        }

        /// <summary>
        /// Returns true only when a reply comes back with Success status. A timeout or unreachable
        /// status returns false without changing the colour.
        /// </summary>
        private static Boolean PingHost(string server)
        {
            var pingStatus = false;
            var p = new Ping();
            try
            {
				var reply = p.Send(server);
                if (reply != null)
                	pingStatus = (reply.Status == IPStatus.Success);
            }
            catch (PingException)
            {
	            // Ping.Send throws PingException when the request cannot be sent, for example when
	            // the name does not resolve. The colour change then turns the printed False and
	            // all later output red until another check sets it.
	            Console.ForegroundColor = ConsoleColor.Red;
            }

            return pingStatus;

        }
    }
}
