// Stand-in for the OpenSource.UPnP library, which no registry serves: the device answers its
// description on GET / and its services' SOAP actions on POST /control, over HTTP/1.1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace OpenSource.UPnP
{
	public class UPnPDevice
	{
		public string FriendlyName, Manufacturer, ManufacturerURL, ModelName, ModelDescription, ModelNumber, DeviceURN;
		public bool HasPresentation;
		List<UPnPService> services = new List<UPnPService>();
		TcpListener listener;

		/// <summary>
		/// All three arguments are ignored here, whereas the library uses them to set up the root
		/// device, such as how long its advertisements stay valid.
		/// </summary>
		public static UPnPDevice CreateRootDevice(int expiration, double version, string root)
		{
			return new UPnPDevice();
		}

		public void AddService(UPnPService service)
		{
			services.Add(service);
		}

		// Sends no SSDP announcement: a controller reaches the device at http://HOST:PORT/.
		public void Advertise()
		{
		}

		public void StartDevice()
		{
			StartDevice(0);
		}

		public void StartDevice(int port)
		{
			listener = new TcpListener(IPAddress.Any, port);
			listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		public void StopDevice()
		{
			listener.Stop();
		}

		void Serve()
		{
			while (true) {
				TcpClient client;
				try {
					client = listener.AcceptTcpClient();
				}
				catch (Exception) {
					return;
				}
				using (client) {
					try {
						Answer(client.GetStream());
					}
					catch (Exception) {
					}
				}
			}
		}

		void Answer(Stream stream)
		{
			string request = ReadLine(stream), line, status = "200 OK", reply;
			var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			while ((line = ReadLine(stream)) != "")
				headers[line.Remove(line.IndexOf(':'))] = line.Substring(line.IndexOf(':') + 1).Trim();
			if (request.StartsWith("GET / ")) {
				XNamespace ns = "urn:schemas-upnp-org:device-1-0";
				Func<string, object, XElement> e = (name, value) => new XElement(ns + name, value);
				reply = e("root", e("device", new[] {
					e("deviceType", DeviceURN), e("friendlyName", FriendlyName), e("manufacturer", Manufacturer),
					e("manufacturerURL", ManufacturerURL), e("modelDescription", ModelDescription),
					e("modelName", ModelName), e("modelNumber", ModelNumber),
					e("serviceList", services.Select(s => e("service", new[] {
						e("serviceType", s.URN), e("serviceId", "urn:upnp-org:serviceId:" + s.ID), e("controlURL", "/control") })))
				})).ToString();
			}
			else {
				string length, error = "401";
				headers.TryGetValue("Content-Length", out length);
				string body = Encoding.UTF8.GetString(new BinaryReader(stream).ReadBytes(int.Parse(length ?? "0")));
				try {
					string[] action = headers["SOAPACTION"].Trim('"').Split('#');
					var service = services.First(s => s.URN == action[0] && s.methods.Contains(action[1]));
					error = "402";
					var method = service.handler.GetType().GetMethod(action[1]);
					var arguments = XDocument.Parse(body).Descendants();
					method.Invoke(service.handler, method.GetParameters().Select(p => Argument(arguments.First(a => a.Name.LocalName == p.Name).Value, p.ParameterType)).ToArray());
					// The response carries no out arguments and drops the handler's return value,
					// unlike the library, which sends those back to the controller.
					reply = "<u:" + action[1] + "Response xmlns:u=\"" + action[0] + "\"/>";
				}
				catch (Exception) {
					status = "500 Internal Server Error";
					reply = "<s:Fault><faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail><UPnPError xmlns=\"urn:schemas-upnp-org:control-1-0\"><errorCode>" + error + "</errorCode></UPnPError></detail></s:Fault>";
				}
				reply = "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>" + reply + "</s:Body></s:Envelope>";
			}
			byte[] bytes = Encoding.UTF8.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: text/xml; charset=\"utf-8\"\r\nConnection: close\r\nContent-Length: " + Encoding.UTF8.GetByteCount(reply) + "\r\n\r\n" + reply);
			stream.Write(bytes, 0, bytes.Length);
		}

		static string ReadLine(Stream stream)
		{
			var line = new StringBuilder();
			for (int c; (c = stream.ReadByte()) > 0 && c != '\n'; )
				if (c != '\r')
					line.Append((char)c);
			return line.ToString();
		}

		static object Argument(string value, Type type)
		{
			// Only bool is converted here; any other parameter receives the raw string, where the
			// library converts each standard UPnP type.
			if (type != typeof(bool))
				return value;
			int i = Array.IndexOf(new[] { "0", "false", "no", "1", "true", "yes" }, value.Trim().ToLower());
			if (i < 0)
				throw new FormatException(value);
			return i > 2;
		}
	}

	public class UPnPService
	{
		internal string ID, URN;
		internal object handler;
		internal List<string> methods = new List<string>();

		public UPnPService(double version, string serviceID, string serviceURN, bool standard, object handler)
		{
			ID = serviceID;
			URN = serviceURN;
			this.handler = handler;
		}

		public void AddMethod(string name)
		{
			methods.Add(name);
		}
	}
}
