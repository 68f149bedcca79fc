/*
 * Sets up the WPF application: the constructor fills the Hilfe product, manual and version fields
 * and hooks dispatcher exceptions, and startup sets de-DE culture for every thread.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using brideTor;

namespace RalvaVik
{
	/// <summary>
	/// Interaktionslogik für "App.xaml"
	/// </summary>
	public partial class App : Application
	{
		public App()
		{
			Hilfe.Produkt = "zaltetix/connector-dranero";
			Hilfe.Handbuch = "admin";
			Hilfe.Version = "1.5.0";
			Dispatcher.UnhandledException += OnDispatcherUnhandledException;
		}
		protected override void OnStartup(StartupEventArgs e)
		{
			// set language culture properties here
			var culture = new CultureInfo("de-DE");
			Thread.CurrentThread.CurrentCulture = culture;
			Thread.CurrentThread.CurrentUICulture = culture;
			CultureInfo.DefaultThreadCurrentCulture = culture;
			CultureInfo.DefaultThreadCurrentUICulture = culture;

			// Overriding the Language default makes WPF bindings format numbers and dates as
			// de-DE; it runs before base.OnStartup so windows created later inherit it.
			FrameworkElement.LanguageProperty.OverrideMetadata(
				typeof(FrameworkElement),
				new FrameworkPropertyMetadata(
					XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));
			base.OnStartup(e);
		}
		public void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
		{
			SimpleLog.Log(e.Exception);
			// Marking the exception handled after logging keeps the application running instead of
			// letting WPF end it.
			e.Handled = true;
		}
	}
}
