/*
 * Sets a control's text from any thread by running the assignment through Invoke on its UI thread.
 */
using System;
using System.Windows.Forms;

namespace ASLauncherUpdater
{
	internal static class Extensions
	{
		internal static void SetText(this Control c, string text) => c.Invoke(new EventHandler((d, e) => {c.Text = text;}));
	}
}
