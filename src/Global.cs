using System.Configuration;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ASLauncherUpdater
{
	internal static class Global
	{
		internal static readonly string BaseDir = Application.StartupPath;
		internal static readonly string LauncherExe = BaseDir + "\\ASLauncher.exe";
		internal static readonly string VersionsAddress = ConfigurationManager.AppSettings["VersionsAddress"];
		/// <summary>
		/// The spinner's frames, embedded from Frames/ (blank placeholders: the art is missing).
		/// </summary>
		internal static readonly Bitmap[] Bitmaps = Enumerable.Range(0, 4).Select(i => new Bitmap(typeof(Global), $"Frames.Load{i}.png")).ToArray();
	}
}
