/*
 * Parses the command line, builds a Windows Forms window and a UPnP root device with one Action
 * service, then runs the window until it closes. Calls to the device's SetText, SetPresent and
 * SetImmobile methods are passed on to the window. The window and device refer to each other, so
 * the window is built first and given the device through setDevice before the device starts. Pair
 * and StringPairCollection keep an ordered list of string pairs that can be enumerated or copied
 * to an array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Mono.Options;
using OpenSource.UPnP;
using System.Collections;

namespace BedMonitoring
{
	public class Options{
	    /// <summary>
	    /// The setter ignores zero and negative values, so "-p 0" leaves the port at its default of
	    /// 50022.
	    /// </summary>
	    public int Port {
	      get { return port; }
	      set { if (value > 0) port = value; }
	    }

			private int port = 50022;
	}

	static class Program
    {
				const string prog_name = "BedMonitoring";
        [STAThread]
        static void Main(string[] args)
        {
	        bool show_help = false;
					Options options = new Options();


		    // "p=" makes the value mandatory and the int lambda has Mono.Options convert it, so a
		    // missing or non-numeric port raises OptionException below.
		    var p = new OptionSet () {
		      { "p=|port=", "port of the UPnP device",
		         (int v) => options.Port = v },
		      { "h|help",  "show this message and exit",
		         v => show_help = v != null },
		    };

		    try {
		      p.Parse (args);
		    }
		    catch (OptionException e) {
		      Console.Write (prog_name + ": ");
		      Console.WriteLine (e.Message);
		      Console.WriteLine ("Try `" + prog_name + " --help' for more information.");
		      // Returning here exits before any window or device is created, so nothing needs
		      // stopping.
		      return;
		    }

		    if (show_help) {
		      ShowHelp (p);
		      return;
		    }

						Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

						var form = new Form1(options);
						// The window must already exist, because the device keeps it and forwards
						// every action call to it.
						var device = new Device(prog_name, options, form);
						form.setDevice(device);
						// Stop and Exit below run both after the window closes and after a
						// SocketException, but any other exception skips them.
						try {
							device.Start(options.Port);
							Application.Run(form);
						}
						catch (System.Net.Sockets.SocketException) {
							MessageBox.Show ("UPnP " + prog_name + " already running on this host", "Port already in use", MessageBoxButtons.OK, MessageBoxIcon.Error);
						}
						device.Stop();
						Application.Exit();
        }

    		static void ShowHelp (OptionSet p)
		    {
		      Console.WriteLine ("Usage: "+ prog_name + " [OPTIONS]+");
		      Console.WriteLine ();
		      Console.WriteLine ("Options:");
		      p.WriteOptionDescriptions (Console.Out);
		    }
    }

    public class Device
    {
        UPnPDevice device;
        public UPnPService serviceConfig;
        public UPnPService serviceAction;
        Form1 form;

        public Device(string prog_name, Options options, Form1 form)
        {
            this.form = form;
            // Device related
            device = UPnPDevice.CreateRootDevice(1800, 1.0, @"\");
            device.FriendlyName = prog_name;
            device.Manufacturer = "Example Lab";
            device.ManufacturerURL = "http://lab.example/";
            device.ModelName = prog_name;
            device.ModelDescription = prog_name;
            device.ModelNumber = "X1";
            device.HasPresentation = false;
            device.DeviceURN = "urn:schemas-upnp-org:device:"+prog_name+":1";
            // The device itself is passed as the service's instance, and each AddMethod name
            // matches one of its public methods below.
            serviceAction = new UPnPService(1.0, prog_name+":1", "urn:schemas-upnp-org:service:Action:1", true, this);
            serviceAction.AddMethod("SetText");
            serviceAction.AddMethod("SetPresent");
            serviceAction.AddMethod("SetImmobile");
            device.AddService(serviceAction);
            device.Advertise();
        }

        public void Start ()
	    {
	      device.StartDevice ();
	    }

        /// <summary>
        /// Program passes options.Port here, which is 50022 unless a positive --port value was
        /// given.
        /// </summary>
        public void Start (int port)
	    {
	      device.StartDevice (port);
	    }


        public void Stop ()
	    {
	      device.StopDevice();
	    }

        public void SetPresent(bool present)
	    {
	      form.SetPresent(present);
	    }

        public void SetImmobile(bool immobile)
	    {
	      form.SetImmobile(immobile);
	    }

        public void SetText(string line)
	    {
	      form.SetText(line);
	    }
    }

    /// <summary>
    /// Both values are fixed at construction because the setters are private.
    /// </summary>
    class Pair<T1, T2>
	{
		public Pair (T1 x, T2 y)
		{
			Function = x;
			Param = y;
		}

		public T1 Function { get; private set; }
		public T2 Param { get; private set; }
	}

	/// <summary>
	/// Because the class has an Add method and implements IEnumerable, collection initializer
	/// syntax such as { { "a", "b" } } can fill it, and pairs stay in the order they were added.
	/// </summary>
	class StringPairCollection: IEnumerable
	{
		private List<Pair<string, string>> _Pairs;

		public StringPairCollection() {
			_Pairs = new List<Pair<string, string>>();
		}

		public void Add(string x, string y) {
			_Pairs.Add(new Pair<string, string>(x, y));
		}

		/// <summary>
		/// List.ToArray copies the pairs into a new array, so later Add calls do not change an
		/// array already returned.
		/// </summary>
		public Pair<string, string>[] ToArray() {
			return _Pairs.ToArray();
		}

		IEnumerator IEnumerable.GetEnumerator ()
		{
			return _Pairs.GetEnumerator ();
		}
	}

}
