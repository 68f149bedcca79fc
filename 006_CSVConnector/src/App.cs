using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using brideTor;

namespace CSVConnector
{
	public class App : System.Windows.Application
	{
		public App()
			: base()
		{
			Hilfe.Produkt = "zaltetix/zaltetix-csv";
			Hilfe.Handbuch = "admin";
			Hilfe.Version = "1.6.0";
		}
		protected override void OnStartup(StartupEventArgs e)
		{
			CultureInfo newCI = new CultureInfo("de-DE");
			Thread.CurrentThread.CurrentCulture = newCI;
			Thread.CurrentThread.CurrentUICulture = newCI;

			CultureInfo.DefaultThreadCurrentCulture = newCI;
			CultureInfo.DefaultThreadCurrentUICulture = newCI;

			FrameworkElement.LanguageProperty.OverrideMetadata(
				typeof(FrameworkElement),
				new FrameworkPropertyMetadata(
					System.Windows.Markup.XmlLanguage.GetLanguage(
						CultureInfo.CurrentCulture.IetfLanguageTag)));

			base.OnStartup(e);
		}

		public void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
		{
			SimpleLog.Log(e.Exception);
			e.Handled = true;
		}

		/// <summary>
		/// InitializeComponent
		/// </summary>
		[DebuggerNonUserCode]
		[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
		public void InitializeComponent()
		{
			#pragma warning disable 436
			this.StartupUri = new System.Uri("MainWindow.xaml", System.UriKind.Relative);
			#pragma warning restore 436
		}

		/// <summary>
		/// Application Entry Point.
		/// </summary>
		[System.STAThreadAttribute()]
		[DebuggerNonUserCode()]
		[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
		public static void Main()
		{
			App app = new App();
			app.InitializeComponent();
			app.Run();
		}
	}
}
