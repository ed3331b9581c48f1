/*
 * Runs a WPF app with one configuration window over a shared view model, applying any saved UI
 * culture first. Restart swaps in a new window over the same model at the old one's place and
 * size.
 */
using System;
using MFRConfig.Properties;
using System.Threading;
using System.Windows;

namespace MFRConfig
{
	public class Program
	{
		private static MFRConfigWindow wnd;
		private static vmMFRconfig     cfg;

        public static void Restart()
        {
            MFRConfigWindow oldwnd = wnd;
            wnd = new MFRConfigWindow(cfg);
            wnd.Top = oldwnd.Top;
            wnd.Left = oldwnd.Left;
            wnd.Width = oldwnd.Width;
            wnd.Height = oldwnd.Height;
            wnd.Show();
            // The new window is shown before the old one closes so that, under OnLastWindowClose,
            // the application never has zero windows and keeps running.
            oldwnd.Close();
            Application.Current.MainWindow = wnd;
        }

		[STAThread]
		public static void Main(params string[] args)
		{
			// An empty culture name leaves the thread's default UI culture in place.
			if (!string.IsNullOrEmpty(Settings.Default.lang.Name))
			{
				Thread.CurrentThread.CurrentUICulture = Settings.Default.lang;
			}
			var app = new Application();
			app.ShutdownMode = ShutdownMode.OnLastWindowClose;
			cfg = new vmMFRconfig();
            wnd = new MFRConfigWindow(cfg);
            wnd.Show();
			app.Run();
		}
	}
}
