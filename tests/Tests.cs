/*
 * CommandLine runs the entry point with console output captured and checks the help text, the
 * conversion error and the default port; ControllerCallsReachTheForm starts a Device on a free
 * port, posts SOAP calls to it and checks the form's labels.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace BedMonitoring
{
	public class Tests
	{
		static string Run(params string[] args)
		{
			var output = new StringWriter();
			var console = Console.Out;
			Console.SetOut(output);
			typeof(Options).Assembly.EntryPoint.Invoke(null, new object[] { args });
			Console.SetOut(console);
			return output.ToString();
		}

		[Fact]
		public void CommandLine()
		{
			string help = Run("--help");
			Assert.Contains("Usage: BedMonitoring", help);
			Assert.Contains("-p, --port=VALUE", help);
			Assert.Contains("-h, --help", help);
			string error = Run("-p", "x");
			Assert.Contains("Could not convert string `x'", error);
			Assert.Contains("Try `BedMonitoring --help' for more information.", error);
			var options = new Options();
			options.Port = 0;
			Assert.Equal(50022, options.Port);
		}

		/// <summary>
		/// Returns 200 when the post succeeds and otherwise the status of the error reply; the
		/// header's URN has to match the service URN that Device registers, or every call faults.
		/// </summary>
		static int Call(int port, string action, string argument, string value)
		{
			var client = new WebClient { Encoding = Encoding.UTF8 };
			client.Headers["SOAPACTION"] = "\"urn:schemas-upnp-org:service:Action:1#" + action + "\"";
			try {
				client.UploadString("http://127.0.0.1:" + port + "/control", "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><" + action + "><" + argument + ">" + value + "</" + argument + "></" + action + "></s:Body></s:Envelope>");
				return 200;
			}
			catch (WebException e) {
				return (int)((HttpWebResponse)e.Response).StatusCode;
			}
		}

		[Fact]
		public void ControllerCallsReachTheForm()
		{
			// Port 0 lets the system pick a free port, which is released at once so the device can
			// bind it.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			var options = new Options { Port = port };
			var form = new Form1(options);
			var device = new Device("BedMonitoring", options, form);
			form.setDevice(device);
			device.Start(port);
			try {
				// Each of these faults with status 500: an unknown action fails the service lookup
				// (error 401), while a wrong argument name or an unparsable bool fails after it
				// (error 402).
				Assert.Equal(500, Call(port, "SetFoo", "line", "x"));
				Assert.Equal(500, Call(port, "SetText", "other", "x"));
				Assert.Equal(500, Call(port, "SetPresent", "present", "maybe"));
				// Non-ASCII text checks that the UTF-8 body reaches the label intact.
				Assert.Equal(200, Call(port, "SetText", "line", "Zimmer 3 – Müller"));
				Assert.Equal(200, Call(port, "SetPresent", "present", "1"));
				Assert.Equal(200, Call(port, "SetImmobile", "immobile", "no"));
				Assert.Equal(new[] { "Present", "Moving", "Zimmer 3 – Müller" }, form.Controls.Cast<Control>().Select(c => c.Text));
				// The first device still holds the port, so binding it again throws.
				Assert.Throws<SocketException>(() => new Device("BedMonitoring", options, form).Start(port));
			}
			finally {
				device.Stop();
			}
		}
	}
}
