#region Using Directives


using DalnoLia.Helper_Dialogs;
using DalnoLia.Settings;
using DalnoLia.Utils;

using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

#endregion Using Directives

namespace DalnoLia;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public class App : Application
{
	public static Mutex mutexAppInstances;
	private bool closed;
	private bool _contentLoaded;

	//--------------------------------------------------------------
	public App()
	{
		// 25.07.2025 - Added: Program can't continue running on ARM processors
		var arch = RuntimeInformation.ProcessArchitecture;
		if (arch == Architecture.Arm || arch == Architecture.Arm64)
		{
			MessageBox.Show("Dorrilix Registry Cleaner can't run, because ARM processors are not supported.", "Dorrilix Registry Cleaner", MessageBoxButton.OK, MessageBoxImage.Error);

			Environment.Exit(0);
			return;
		}

		Dispatcher.UnhandledException += Dispatcher_UnhandledException;
		AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
		Current.DispatcherUnhandledException += Dispatcher_UnhandledException;
		TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

		//get the current app language, saved in settings and then set the matching dictionary resource
		//in case the user selected a language, that is no longer available
		//set the default language English
		VSSettings.InitSettings();
		ResourceDictionary dic = new();
		dic.Source = new Uri(@"..\Res\Langs\English.xaml", UriKind.Relative);
		Application.Current.Resources.MergedDictionaries.Add(dic);
		VSSettings.VSGetSettings(VSSettings.CAT_GENERAL, VSSettings.VAL_LANGUAGE, out string language, VSSettings.DEF_LANGUAGE);
		Utils.Utils.SetLanguageDictionary(language);

		//prevent multiple application instances running
		mutexAppInstances = new Mutex(true, "DalnoLia", out bool createdNew);
		if (!createdNew)
		{
			closed = true;
			try
			{
				mutexAppInstances.ReleaseMutex();
				mutexAppInstances.Dispose();
			}
			catch { }
			MessageBox.Show((string)Application.Current.Resources["Dorrilix Registry Cleaner is already running!"], "Dorrilix Registry Cleaner");
			Environment.Exit(0);
			return;
		}

		//check the current app instance has administrative rights
		//required to finish the work proper
		if (!System.Security.Principal.WindowsIdentity.GetCurrent().Owner
				.IsWellKnown(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid))
		{
			try
			{
				mutexAppInstances.ReleaseMutex();
				mutexAppInstances.Dispose();
			}
			catch { }
			MessageBox.Show("Dorrilix Registry Cleaner requires administrative rights!\nHold Shift while Right-clicking on the application and select Run as a different user.\nThen use your Administrator user name and password to authenticate", "Dorrilix Registry Cleaner", MessageBoxButton.OK, MessageBoxImage.Error);
			Environment.Exit(0);
			return;
		}

		//signal the window is openning, so program can know main window state
		VSSettings.evAppOpening.Set();
	}

	//--------------------------------------------------------------
	protected override void OnStartup(StartupEventArgs e)
	{
		// Use software rendering
		RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
	}

	//--------------------------------------------------------------
	protected override void OnExit(ExitEventArgs e)
	{
		//if app is closing, make sure the watcher mode is back to normal, after we turn off
		//the thread in this method is the GUI thread, so we need to signal the app is closing
		if (!closed)
		{
			VSSettings.VSSetSettings(VSSettings.CAT_WATCHER, VSSettings.VAL_PAUSE_REALTIME_WATCHER, 1);
			VSSettings.evWatchedPauseChanged.Set();
		}
		if (VSSettings.evAppClosing != null) VSSettings.evAppClosing.Set();

		base.OnExit(e);
	}

	//--------------------------------------------------------------
	void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs args)
	{
		try
		{
			this.Dispatcher.Invoke(() =>
			{
				try
				{
					Helper_Dialogs.Dlg_UnhandledException dialog = new(args.Exception.Message + "\n" + args.Exception.StackTrace,
						System.Drawing.SystemIcons.Warning, true);
					dialog.Owner = Current.MainWindow;
					Current.MainWindow.Effect = new System.Windows.Media.Effects.BlurEffect();
					dialog.ShowDialog();
					if (Current != null) Current.MainWindow.Effect = null;
				}
				catch
				{
					LogError(args.Exception);

					//make sure we are not leaving a background process
					Environment.Exit(0);
				}
			});
		}
		catch { }
	}

	//--------------------------------------------------------------
	void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs args)
	{
		try
		{
			this.Dispatcher.Invoke(() =>
			{
				try
				{
					Helper_Dialogs.Dlg_UnhandledException dialog = new(((Exception)args.ExceptionObject).Message + "\n" + ((Exception)args.ExceptionObject).StackTrace,
						System.Drawing.SystemIcons.Warning, true);
					dialog.Owner = Current.MainWindow;
					Current.MainWindow.Effect = new System.Windows.Media.Effects.BlurEffect();
					dialog.ShowDialog();
					if (Current != null) Current.MainWindow.Effect = null;
				}
				catch
				{
					MessageBox.Show(((Exception)args.ExceptionObject).Message, "Dorrilix Registry Cleaner");
					LogError((Exception)args.ExceptionObject);

					//make sure we are not leaving a background process
					Environment.Exit(0);
				}
			});
		}
		catch { }
	}

	//--------------------------------------------------------------
	void Dispatcher_UnhandledException(object sender,
		System.Windows.Threading.DispatcherUnhandledExceptionEventArgs args)
	{
		// Attached to the dispatcher and to the application's event, this runs twice for one
		// exception: the second call finds it handled and shows nothing.
		if (args.Handled) return;
		try
		{
			this.Dispatcher.Invoke(() =>
			{
				try
				{
					Helper_Dialogs.Dlg_UnhandledException dialog = new(args.Exception.Message + "\n" + args.Exception.StackTrace,
						System.Drawing.SystemIcons.Warning, true);
					dialog.Owner = Current.MainWindow;
					Current.MainWindow.Effect = new System.Windows.Media.Effects.BlurEffect();
					dialog.ShowDialog();
					if (Current != null) Current.MainWindow.Effect = null;
				}
				catch
				{
					LogError(args.Exception);

					//make sure we are not leaving a background process
					Environment.Exit(0);
				}
			});
		}
		catch { }
		args.Handled = true;
	}

	//--------------------------------------------------------------
	public void LogError(Exception ex)
	{
		string error = ex.Message + "\n" + ex.StackTrace + "\n\n\n";
		string msgError = ex.Message + "\n\n\n";
		if (ex.InnerException != null)
		{
			error += ex.InnerException.Message + "\n" + ex.InnerException.StackTrace;
			if (ex.InnerException.InnerException != null)
			{
				error += "\n\n\n" + ex.InnerException.InnerException.Message + "\n" + ex.InnerException.InnerException.StackTrace;
				msgError += "\n\n\n" + ex.InnerException.InnerException.Message + "\n" + ex.InnerException.InnerException.StackTrace;
			}
			else msgError += ex.InnerException.Message + "\n" + ex.InnerException.StackTrace;
		}
		else msgError = ex.Message + "\n" + ex.StackTrace;

		try
		{
			string filenameFull = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
				"lastError.txt");
			if (File.Exists(filenameFull))
			{
				try
				{
					FileInfo fi = new FileInfo(filenameFull);
					fi.IsReadOnly = false;
				}
				catch { }
				File.Delete(filenameFull);
			}
			using (StreamWriter sw = new(filenameFull))
			{
				sw.Write(error);
			}
			System.Windows.MessageBox.Show(ex.Message + "\n\nMore details are written in : " + filenameFull, "Dorrilix Registry Cleaner");
		}
		catch
		{
			MessageBox.Show(msgError);
		}
	}

	//--------------------------------------------------------------
	/// <summary>
	/// InitializeComponent
	/// </summary>
	[System.Diagnostics.DebuggerNonUserCode()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "8.0.18.0")]
	public void InitializeComponent()
	{
		if (_contentLoaded)
		{
			return;
		}
		_contentLoaded = true;

		this.StartupUri = new System.Uri("MainWindow.xaml", System.UriKind.Relative);
		System.Uri resourceLocater = new System.Uri("/DalnoLia;component/app.xaml", System.UriKind.Relative);
		System.Windows.Application.LoadComponent(this, resourceLocater);
	}

	/// <summary>
	/// Application Entry Point.
	/// </summary>
	[System.STAThreadAttribute()]
	[System.Diagnostics.DebuggerNonUserCode()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "8.0.18.0")]
	public static void Main()
	{
		DalnoLia.App app = new DalnoLia.App();
		app.InitializeComponent();
		app.Run();
	}
}

#region Converters
//-------------------------------------------------------------------------------------

/// <summary>
/// BooleanToVisibilityConverter class
///
/// This is very helpfull to bind boolean values to UI visibility properties
/// </summary>
public sealed class BooleanToVisibilityConverter : System.Windows.Data.IValueConverter
{
	private bool _IsReversed, _UseHidden;
	public bool IsReversed
	{
		get => _IsReversed;
		set => _IsReversed = value;
	}
	public bool UseHidden
	{
		get => _UseHidden;
		set => _UseHidden = value;
	}

	//-------------------------------------
	public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
	{
		bool boolValue = System.Convert.ToBoolean(value, System.Globalization.CultureInfo.InvariantCulture);
		if (IsReversed) boolValue = !boolValue;
		if (boolValue) return System.Windows.Visibility.Visible;
		return UseHidden ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Collapsed;
	}

	//-------------------------------------
	public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
	{
		throw new NotSupportedException();
	}
}
#endregion Converters
