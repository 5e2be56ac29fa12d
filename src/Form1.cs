/*
 * Shows presence, mobility and a free text line in three labels stacked 30 pixels apart;
 * SetPresent and SetImmobile turn each bool into a word, and all three setters write through
 * SetLabel.
 */
using System;
using System.Windows.Forms;

namespace BedMonitoring
{
	public class Form1 : Form
	{
		Device device;
		Label present = new Label { Text = "Presence unknown", AutoSize = true };
		Label immobile = new Label { Text = "Mobility unknown", Top = 30, AutoSize = true };
		Label text = new Label { Text = "No text yet", Top = 60, AutoSize = true };

		public Form1(Options options)
		{
			Text = "BedMonitoring on port " + options.Port;
			Controls.AddRange(new Control[] { present, immobile, text });
		}

		public void setDevice(Device device)
		{
			this.device = device;
		}

		public void SetPresent(bool present)
		{
			SetLabel(this.present, present ? "Present" : "Absent");
		}

		public void SetImmobile(bool immobile)
		{
			SetLabel(this.immobile, immobile ? "Immobile" : "Moving");
		}

		public void SetText(string line)
		{
			SetLabel(text, line);
		}

		void SetLabel(Label label, string line)
		{
			// Invoke runs the assignment on the form's own thread and waits for it, so the setters
			// may be called from any thread.
			if (InvokeRequired)
				Invoke((Action)(() => label.Text = line));
			else
				label.Text = line;
		}
	}
}
