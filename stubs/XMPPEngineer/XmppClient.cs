// Stand-in for XMPPEngineer's XmppClient, which no registry here serves: only what ConnectivityTestDRASANOR
// calls. Connect() is a real RFC 6120 client login: STARTTLS, SASL PLAIN and resource binding.
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Text.RegularExpressions;

namespace XMPPEngineer.Client
{
	public class XmppClient : IDisposable
	{
		public enum AvailableExtensions
		{
			None,
			All
		}

		private static readonly Regex Refusal = new Regex(@"<(?:failure|stream:error|error)\b[^>]*>\s*<([\w-]+)");
		private readonly string hostname, username, password, server;
		private readonly int port;
		private TcpClient tcp;
		private Stream stream;
		private string received = "";

		public XmppClient(string hostname, string username, string password, string server, AvailableExtensions extensions, int port = 5222)
		{
			this.hostname = hostname;
			this.username = username;
			this.password = password;
			this.server = server;
			this.port = port;
		}

		public SslProtocols Protocols { get; set; }
		public bool DebugStanzas { get; set; }
		public bool Connected { get; private set; }

		public void Connect()
		{
			tcp = new TcpClient(server, port);
			stream = tcp.GetStream();
			OpenStream();
			Send("<starttls xmlns='urn:ietf:params:xml:ns:xmpp-tls'/>");
			Expect("<proceed");
			var tls = new SslStream(stream);
			tls.AuthenticateAsClient(hostname, null, Protocols, true);
			stream = tls;
			OpenStream();
			var plain = Convert.ToBase64String(Encoding.UTF8.GetBytes("\0" + username + "\0" + password));
			Send("<auth xmlns='urn:ietf:params:xml:ns:xmpp-sasl' mechanism='PLAIN'>" + plain + "</auth>");
			Expect("<success");
			OpenStream();
			Send("<iq type='set' id='bind'><bind xmlns='urn:ietf:params:xml:ns:xmpp-bind'/></iq>");
			Expect("</jid>");
			Connected = true;
		}

		public void Close()
		{
			try
			{
				if (Connected)
					Send("</stream:stream>");
			}
			catch (IOException)
			{
			}
			Connected = false;
			tcp?.Close();
		}

		public void Dispose()
		{
			Close();
		}

		private void OpenStream()
		{
			Send("<?xml version='1.0'?><stream:stream xmlns='jabber:client' xmlns:stream='http://etherx.jabber.org/streams' version='1.0' to='" + hostname + "'>");
			Expect("</stream:features>");
		}

		private void Send(string xml)
		{
			if (DebugStanzas)
				Debug.WriteLine("SENT: " + xml);
			var bytes = Encoding.UTF8.GetBytes(xml);
			stream.Write(bytes, 0, bytes.Length);
			stream.Flush();
		}

		// Reads until the server has sent the text awaited, and throws when it refuses or ends the stream.
		private void Expect(string awaited)
		{
			var buffer = new byte[4096];
			int end;
			while ((end = received.IndexOf(awaited, StringComparison.Ordinal)) < 0 || (end = received.IndexOf('>', end)) < 0)
			{
				var refusal = Refusal.Match(received);
				if (refusal.Success)
					throw new AuthenticationException("The server refused: " + refusal.Groups[1].Value);
				var read = stream.Read(buffer, 0, buffer.Length);
				if (read == 0)
					throw new IOException("The server closed the stream.");
				received += Encoding.UTF8.GetString(buffer, 0, read);
			}
			if (DebugStanzas)
				Debug.WriteLine("RECEIVED: " + received.Substring(0, end + 1));
			received = received.Substring(end + 1);
		}
	}
}
