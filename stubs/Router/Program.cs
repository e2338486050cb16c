// Stand-in for a home router and NetLib's update server, for the tests and the example: not a real device.
// On 127.0.0.1 it answers SSDP M-SEARCHes for the IGD, serves the device description, records AddPortMapping
// at the control URL, and serves a web interface with Basic login, a path that switches its UPnP on, a forwarding
// path, and the update file /updates.txt.
// Usage: Router <ssdpPort> <httpPort> [--no-upnp] [--user NAME --password PASSWORD]
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

var options = new List<string>(args);
string Option(string name) => options.IndexOf(name) is var i and >= 0 ? options[i + 1] : null;
using var router = new Router.RouterStandIn(int.Parse(args[0]), int.Parse(args[1]), !options.Contains("--no-upnp"), Option("--user"), Option("--password"));
Console.WriteLine($"Router stand-in: SSDP on 127.0.0.1:{args[0]}, HTTP on 127.0.0.1:{args[1]}");
Thread.Sleep(Timeout.Infinite);

namespace Router
{
	public class RouterStandIn : IDisposable
	{
		private readonly UdpClient m_ssdp;
		private readonly HttpListener m_http = new();
		private readonly int m_httpPort;
		private readonly string m_authorization;

		public bool Upnp { get; private set; }

		public List<string> Records { get; } = new();

		public RouterStandIn(int ssdpPort, int httpPort, bool upnp, string user, string password)
		{
			(m_httpPort, Upnp) = (httpPort, upnp);
			m_authorization = user == null ? null : "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
			m_ssdp = new UdpClient(new IPEndPoint(IPAddress.Loopback, ssdpPort));
			m_http.Prefixes.Add($"http://127.0.0.1:{httpPort}/");
			m_http.Start();
			new Thread(AnswerSearches) { IsBackground = true }.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		private void AnswerSearches()
		{
			try
			{
				while (true)
				{
					IPEndPoint sender = null;
					var search = Encoding.ASCII.GetString(m_ssdp.Receive(ref sender));
					if (Upnp && search.StartsWith("M-SEARCH") && search.Contains("InternetGatewayDevice"))
					{
						var answer = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nST: urn:schemas-upnp-org:device:InternetGatewayDevice:1\r\nLOCATION: http://127.0.0.1:{m_httpPort}/device.xml\r\n\r\n");
						m_ssdp.Send(answer, answer.Length, sender);
					}
				}
			}
			catch (ObjectDisposedException)
			{
			}
			catch (SocketException)
			{
			}
		}

		private void Serve()
		{
			while (m_http.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = m_http.GetContext();
				}
				catch (Exception)
				{
					return;
				}
				var (status, body) = Answer(context.Request);
				if (status == 401)
				{
					context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"router\"");
				}
				var bytes = Encoding.UTF8.GetBytes(body);
				context.Response.StatusCode = status;
				context.Response.ContentLength64 = bytes.Length;
				context.Response.OutputStream.Write(bytes);
				context.Response.Close();
			}
		}

		private (int, string) Answer(HttpListenerRequest request)
		{
			switch (request.Url.AbsolutePath)
			{
				case "/device.xml":
					return (200, "<?xml version=\"1.0\"?><root xmlns=\"urn:schemas-upnp-org:device-1-0\"><device><deviceType>urn:schemas-upnp-org:device:InternetGatewayDevice:1</deviceType>"
						+ "<deviceList><device><deviceType>urn:schemas-upnp-org:device:WANDevice:1</deviceType><deviceList><device><deviceType>urn:schemas-upnp-org:device:WANConnectionDevice:1</deviceType>"
						+ "<serviceList><service><serviceType>urn:schemas-upnp-org:service:WANIPConnection:1</serviceType><serviceId>urn:upnp-org:serviceId:WANIPConn1</serviceId>"
						+ "<controlURL>/upnp/control</controlURL></service></serviceList></device></deviceList></device></deviceList></device></root>");
				case "/upnp/control" when Upnp && request.HttpMethod == "POST":
					var soap = new System.IO.StreamReader(request.InputStream).ReadToEnd();
					string Arg(string name) => Regex.Match(soap, $"<{name}>(.*?)</{name}>").Groups[1].Value;
					Record($"mapping {Arg("NewProtocol")} {Arg("NewExternalPort")} -> {Arg("NewInternalClient")}:{Arg("NewInternalPort")}");
					return (200, "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>"
						+ "<u:AddPortMappingResponse xmlns:u=\"urn:schemas-upnp-org:service:WANIPConnection:1\"/></s:Body></s:Envelope>");
				case "/updates.txt":
					return (200, "HttpEnableUpnp=/upnp/enable\nHttpSetForwarding=/forward?ip=%IP%&port=%PORT%\n");
			}
			if (m_authorization != null && request.Headers["Authorization"] != m_authorization)
			{
				return (401, "login");
			}
			switch (request.Url.AbsolutePath)
			{
				case "/":
					return (200, "router");
				case "/upnp/enable":
					Upnp = true;
					return (200, "UPnP on");
				case "/forward":
					Record($"forwarding TCP {request.QueryString["port"]} -> {request.QueryString["ip"]}:{request.QueryString["port"]}");
					return (200, "forwarded");
			}
			return (404, "not found");
		}

		private void Record(string record)
		{
			lock (Records)
			{
				Records.Add(record);
			}
			Console.WriteLine(record);
		}

		public void Dispose()
		{
			m_ssdp.Dispose();
			m_http.Close();
		}
	}
}
