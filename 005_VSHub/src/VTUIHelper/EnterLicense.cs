/*
 * Builds a fixed-size dialog with name and key boxes. On OK it asks LicenceServer.CheckKey whether
 * the pair is valid, and it writes the pair to the current user's registry and closes only when
 * the pair passes that check. Cancel closes the dialog without a check and writes nothing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using NGBridge;

namespace VTUIHelper
{
    /// <summary>
    /// Asks for the licensee's name and key and hands them to the licence server; only a key it
    /// accepts is kept.
    /// </summary>
    public class EnterLicense : Window
    {
        readonly TextBox m_qName = new TextBox();
        readonly TextBox m_qKey = new TextBox();

        public EnterLicense()
        {
            Title = "Enter license";
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            StackPanel qPanel = new StackPanel();
            qPanel.Margin = new Thickness(12);
            qPanel.Children.Add(new Label() { Content = "Name:" });
            // Only the name box gets a minimum width. The key box stretches across the vertical
            // StackPanel, so it takes the same width.
            m_qName.MinWidth = 300;
            qPanel.Children.Add(m_qName);
            qPanel.Children.Add(new Label() { Content = "Key:" });
            qPanel.Children.Add(m_qKey);

            StackPanel qButtons = new StackPanel();
            qButtons.Orientation = Orientation.Horizontal;
            qButtons.HorizontalAlignment = HorizontalAlignment.Right;
            qButtons.Margin = new Thickness(0, 12, 0, 0);
            // When the window is shown with ShowDialog, IsDefault lets Enter trigger OK, and
            // IsCancel lets Esc close the dialog with a false result.
            Button qOK = new Button() { Content = "OK", IsDefault = true, MinWidth = 75 };
            qOK.Click += OnOK;
            Button qCancel = new Button() { Content = "Cancel", IsCancel = true, MinWidth = 75, Margin = new Thickness(8, 0, 0, 0) };
            qButtons.Children.Add(qOK);
            qButtons.Children.Add(qCancel);
            qPanel.Children.Add(qButtons);

            Content = qPanel;
        }

        void OnOK(object sender, RoutedEventArgs e)
        {
            // A refused pair returns before the registry is touched and leaves DialogResult unset,
            // so the dialog stays open for another try.
            if (!LicenceServer.CheckKey(m_qName.Text, m_qKey.Text))
            {
                MessageBox.Show(this, "The license key was not accepted.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // CreateSubKey opens the key if it already exists, so a new pair overwrites the
            // earlier values.
            using (RegistryKey qKey = Registry.CurrentUser.CreateSubKey(@"Software\" + LicenseData.ShortNameForNewKey))
            {
                qKey.SetValue("LicenseName", m_qName.Text);
                qKey.SetValue("LicenseKey", m_qKey.Text);
            }
            // DialogResult is set last, so success is reported only after both values are stored.
            DialogResult = true;
        }
    }
}
