using System;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using brideTor;

namespace KontrollZentrum
{
	/// <summary>
	/// Application-Klasse, die unbehandelte Ausnahmen ins Log schreibt
	/// </summary>
	public partial class App : Application
	{
		public App()
		{
			brideTor.Hilfe.Produkt = "zaltetix/kontrollzentrum";
			brideTor.Hilfe.Handbuch = "admin";
			brideTor.Hilfe.Version = "1.0.0";
		}

		protected override void OnStartup(StartupEventArgs e)
		{
			//Datum-Format-Erkennung (global für den ganzen Programmablauf, auch für die Hintergrund-Threads)
			CultureInfo culture = new CultureInfo("de-DE");
			Thread.CurrentThread.CurrentCulture = culture;
			Thread.CurrentThread.CurrentUICulture = culture;
			CultureInfo.DefaultThreadCurrentCulture = culture;
			CultureInfo.DefaultThreadCurrentUICulture = culture;

			//Sprache der WPF-Elemente auf die aktuelle Kultur setzen
			FrameworkElement.LanguageProperty.OverrideMetadata(
				typeof(FrameworkElement),
				new FrameworkPropertyMetadata(
					XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));

			base.OnStartup(e);
		}

		/// <summary>
		/// Behandelt alle Exceptions, die im Hauptprogramm nicht mit try catch abgefangen wurden
		/// </summary>
		/// <remarks>
		/// Schreibt die Exception ins Log
		/// </remarks>
		public void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
		{
			SimpleLog.Log(e.Exception, true);
			e.Handled = true;
		}
	}
}
