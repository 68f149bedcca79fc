/*
 * Collects the shop URL, client id and client secret, prefilled from Settings, and checks them in
 * this order: the URL parses, the server answers, authentication succeeds, the plugin answers a
 * ping, and TesteZweiterConnector passes. Each failed step shows a message, puts focus on the URL
 * field and leaves the window open. Only when every step passes are the three values written back
 * to Settings and the window closed as successful. Closing the window any other way ends the whole
 * module through ModulHandling.BeendeModul.
 */
using System;
using System.Windows;
using brideTor;
using ShopwareConnector.SCSettings;
using System.Windows.Controls;
using ShopwareConnector.ShopwareApi.v6;

namespace ShopwareConnector.MsgDialoge
{
    /// <summary>
    /// Interaktionslogik für ShopVerbinden.xaml
    /// </summary>
    public partial class ShopVerbinden : Window
    {
        /// <summary>
        /// Set only after the values were saved, and read by Window_Closed to decide whether the
        /// module must end.
        /// </summary>
        private bool ok;

        public ShopVerbinden(bool urlEingeben)
        {
            InitializeComponent();

            shopUrl.Text = Settings.ShopURL;
            client_id.Text = Settings.ClientId;
            client_secret.Text = Settings.ClientSecret;
            // When urlEingeben is false the URL is shown but cannot be edited or focused, so only
            // the credentials can change.
            shopUrl.IsReadOnly = !urlEingeben;
            shopUrl.IsEnabled = !shopUrl.IsReadOnly;

            shopUrl.Focus();
        }

        private void Button_Click(object sender, RoutedEventArgs re)
        {
            // Trailing slashes are removed before any check, so a URL ending in one or more '/' is
            // tested and stored without them.
            shopUrl.Text = shopUrl.Text.TrimEnd('/');

            Uri uri;

            // The Uri constructor throws on relative or malformed text, which is why the message
            // asks for the scheme.
            try { uri = new Uri(shopUrl.Text); } catch
            {
                MessageBox.Show("Bitte geben Sie eine gültige URL (inklusive https:// bzw. http://) ein.", "Falsche URL", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                shopUrl.Focus();
                return;
            }

            if (!Internet.TesteInternetVerbindung(shopUrl.Text))
            {
                MessageBox.Show("Der Server unter der von Ihnen eingegebenen URL antwortet entweder nicht, oder mit einer Fehlermeldung.", "Falsche URL", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                shopUrl.Focus();
                return;
            }

            var client = new ApiClient(uri.ToString(), client_id.Text, client_secret.Text);

            try
            {
                // A false result is turned into an exception so the single catch handles both a
                // refused login and a failed call.
                if (!client.TesteAuth()) throw new Exception();
            }
            catch
            {
                MessageBox.Show("Mit den von Ihnen eingegebenen Werten konnte leider keine Verbindung zu Ihrem shopware-Shop aufgebaut werden.\n\nBitte überprüfen Sie Ihre Eingabe.", "Falsche Daten", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                shopUrl.Focus();
                return;
            }

            try
            {
                client.PingResource.Add();
            }
            catch
            {
                MessageBox.Show("Beim Versuch, das Plugin sytavik ShopwareConnector Ihres Online-Shops aufzurufen ist ein Fehler aufgetreten.\n\nBitte überprüfen Sie, ob diese Plugin installiert UND aktiviert wurde.", "Plugin nicht gefunden", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                shopUrl.Focus();
                return;
            }

            // Returns true when setup must stop; it has already shown its own message, so only
            // focus is reset here.
            if (SCTools.Tools.TesteZweiterConnector(shopUrl.Text, client_id.Text, client_secret.Text))
            {
                shopUrl.Focus();
                return;
            }


            // Settings are changed only at this point, after all checks, so a failed attempt
            // leaves the stored values untouched.
            Settings.ShopURL = shopUrl.Text;
            Settings.ClientId = client_id.Text;
            Settings.ClientSecret = client_secret.Text;

            ok = true;
            Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            if (!ok)
            {
                SCTools.ModulHandling.BeendeModul();
            }
        }
    }
}
