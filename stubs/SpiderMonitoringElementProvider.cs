// Stand-in for the unpublished Spider monitoring framework: only the members MonitoringService calls.
// Start opens the telnet port on loopback and answers each connection with a line holding the base
// name; Stop closes the port.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Alrinor.Spider.MonitoringFramework.Abstractions;

namespace Alrinor.Spider.MonitoringFramework.Spider
{
	public class SpiderMonitoringElementProvider : IMonitoringElementProvider
	{
		private readonly string _baseName;
		private readonly TcpListener _listener;

		public SpiderMonitoringElementProvider(string baseName, int telnetPort)
		{
			_baseName = baseName;
			_listener = new TcpListener(IPAddress.Loopback, telnetPort);
		}

		public void Start()
		{
			// Throws when the port is already in use.
			_listener.Start();
			_ = AnswerAsync();
		}

		public void Stop()
		{
			_listener.Stop();
		}

		private async Task AnswerAsync()
		{
			byte[] line = Encoding.UTF8.GetBytes(_baseName + "\r\n");
			while (true)
			{
				TcpClient client;
				try
				{
					client = await _listener.AcceptTcpClientAsync();
				}
				catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
				{
					// Stop closed the listener.
					return;
				}

				using (client)
				{
					try
					{
						await client.GetStream().WriteAsync(line, 0, line.Length);
					}
					catch (IOException)
					{
						// The client left before the line was written.
					}
				}
			}
		}
	}
}
