/*
 * Shows the device's present version next to the new file's version, and returns the user's OK or
 * Cancel through the window's DialogResult.
 */
using System;
using System.Windows;

namespace HPA8000B_Update
{
    public partial class VersionDialog : Window
    {
        public VersionDialog(string presentversion, string newversion)
        {
            InitializeComponent();
            HPAVersion(presentversion);
            HEXVersion(newversion);
        }

        /// <summary>
        /// Shows a four-character value as two pairs joined by a dot, e.g. "0102" as "01.02"; null
        /// or any other length leaves the label unchanged.
        /// </summary>
        internal void HPAVersion(string value)
        {
            String Version;

            if (value == null)
            {
                return;
            }

            if(value.Length != 4)
            {
                return;
            }

            Version = value.Substring(0, 2) + "." + value.Substring(2, 2);
            lbl_hpaversion.Content = Version;

            return;
        }

        /// <summary>
        /// Same format and checks, for the new version label.
        /// </summary>
        internal void HEXVersion(string value)
        {
            String Version;

            if (value == null)
            {
                return;
            }

            if (value.Length != 4)
            {
                return;
            }

            Version = value.Substring(0, 2) + "." + value.Substring(2, 2);
            lbl_newversion.Content = Version;

            return;
        }

        private void bt_OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            this.Close();
        }

        private void bt_Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
