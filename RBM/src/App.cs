/*
 * Runs the WPF application: it keeps a single running instance through a named pipe, sends
 * unhandled exceptions from the app domain and the dispatcher to an exception dialog, and opens
 * the local help page in a browser. OnStartup either becomes the pipe server and listens for
 * activation messages, or sends "activate" to the running instance and shuts down. LaunchHelp
 * finds the default http handler in the registry, caches it in _activeBrowser, and uses it only
 * when an anchor must be passed. Otherwise it hands the plain file URL to the shell through
 * PerformLaunch.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;

namespace RBM
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application
	{
		public const string ApplicationName = "Real-Time Bandwidth Monitor";
		
		public static void LaunchHelp()
		{
			LaunchHelp(string.Empty);
		}

		public static void LaunchHelp(string landingAnchor)
		{
			string request = string.Empty;
			try
			{
				// The registry is read only while the cache is empty, so a lookup that found
				// nothing is tried again on the next call.
				if (_activeBrowser == string.Empty)
				{
					Microsoft.Win32.RegistryKey rk = null;
					try
					{
						rk = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"\http\shell\open\command\");
						if (rk != null)
						{
							object oValue = rk.GetValue(null);
							if (oValue != null)
							{
								// Example: "C:\B\b.exe" -- "%1" is lowercased, its quotes are
								// removed, and it is cut after the last ".exe", leaving
								// c:\b\b.exe.
								string value = oValue.ToString().ToLowerInvariant().Trim();
								Logger.Log.DebugFormat("Browser string = '{0}'", value);
								value = value.Replace("\"", "");
								Logger.Log.DebugFormat("Browser string = '{0}'", value);
								if (!value.EndsWith(".exe"))
								{
									value = value.Substring(0, value.LastIndexOf(".exe") + 4);
								}

								Logger.Log.DebugFormat("Browser string = '{0}'", value);
								_activeBrowser = value;
							}
						}
					}
					catch (Exception ex)
					{
						Logger.Log.Error(ex.Message, ex);
					}
					finally
					{
						if (rk != null)
						{
							rk.Close();
						}
					}
				}

				request = System.IO.Path.GetDirectoryName(typeof(App).Assembly.Location);
				request = System.IO.Path.Combine(request, "RBMHelp.htm");
				request = "file:///" + request.Replace("\\", "/");

				if (landingAnchor == null)
				{
					landingAnchor = string.Empty;
				}
				landingAnchor = landingAnchor.Trim();
				// The anchor is normalised so that "usage" becomes "#usage", while null or blank
				// input gives no anchor.
				if (landingAnchor.Length > 0 && !landingAnchor.StartsWith("#"))
				{
					landingAnchor = "#" + landingAnchor;
				}

				// With an anchor and a known browser executable, the browser gets the quoted URL
				// plus anchor. In every other case the plain URL without the anchor goes to the
				// shell.
				if (landingAnchor.Length > 0 && _activeBrowser.EndsWith(".exe", StringComparison.InvariantCultureIgnoreCase))
				{
					var p = new System.Diagnostics.Process();
					p.StartInfo.FileName = "\"" + _activeBrowser + "\"";
					p.StartInfo.Arguments = "\"" + request + landingAnchor + "\"";
					Logger.Log.DebugFormat("Filename='{0}', arguments='{1}'", p.StartInfo.FileName, p.StartInfo.Arguments);
					p.Start();
				}
				else
				{
					PerformLaunch(request);
				}
			}
			catch (Exception ex)
			{
				Logger.Log.Error(ex.Message, ex);
				// If anything above throws after the URL was built, the plain URL is still opened
				// through the shell.
				if (request != null && request.Trim().Length > 0)
				{
					PerformLaunch(request);
				}
			}
		}

		/// <summary>
		/// Errors are logged and swallowed, so callers never see a launch failure.
		/// </summary>
		public static void PerformLaunch(string request)
		{
			try
			{
				System.Diagnostics.Process.Start(request);
			}
			catch (Exception ex)
			{
				Logger.Log.Error(ex.Message, ex);
			}
		}

		public static void LaunchValteMexWebsite()
		{
			PerformLaunch("www.valtemex.com");
		}

		protected override void OnStartup(StartupEventArgs e)
		{
			AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

			// Attach to the dispatcher exception handler
			Application.Current.DispatcherUnhandledException += Current_DispatcherUnhandledException;

			// When StartServer returns false, this instance tells the one already holding the pipe
			// to activate. It then shuts down before the logger is set up or the base startup
			// runs.
			if (_pipeSingleton.StartServer())
			{
			    _pipeSingleton.MessageReceived += OnActivateWindow;
			}
			else
			{
				_pipeSingleton.SendSingletonMessage("activate");
				Shutdown();
				return;
			}

			Logger.InitLogger();
			base.OnStartup(e);
		}

		static IEnumerable<string> _pendingServers = Enumerable.Empty<string>();
		static readonly object _lock = new object();
		/// <summary>
		/// Cached browser executable path. An empty value means it has not been found yet.
		/// </summary>
		static string _activeBrowser = string.Empty;
		
		void Current_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
		{
			if(e != null)
			{
				ShowUnhandledException(e.Exception);
			}
		}

		void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			ShowUnhandledException(e.ExceptionObject as Exception);
			// The exception dialog appears for every exception, and the closing message box
			// appears only when the runtime is terminating.
			if (e.IsTerminating)
			{
				MessageBox.Show(string.Format("ValteMex {0} has encountered an error and must close. We are sorry for the inconvenience.", ApplicationName), ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}
		
		static void ShowUnhandledException(Exception ex)
		{
			ExceptionWindow.ShowExceptionDialog(ex);
		}

	    static NamedPipeSingleton _pipeSingleton = new NamedPipeSingleton("RealTimeBandwidthMonitor");

	    public static void OnActivateWindow(object sender, EventArgs args)
	    {
	        if (Application.Current == null)
            {
                return;
            }

	        var dispatcher = Application.Current.Dispatcher;
	        if (dispatcher == null)
            {
                return;
            }

            // The window work is queued on the application dispatcher, so it runs on that
            // dispatcher's thread whatever thread raised the message.
            Action action = delegate
            {
                var window = Application.Current.MainWindow;
                if (Application.Current.MainWindow == null)
                {
                    return;
                }

                // Restores a hidden or minimised window. Failures here are ignored so that
                // Activate still runs.
                try
                {
                    window.Visibility = Visibility.Visible;
                    window.WindowState = WindowState.Normal;
                }
                catch
                {
                    /* nothing to do */
                }

                window.Activate();
            };
            dispatcher.BeginInvoke(action);
	    }
	}
}
