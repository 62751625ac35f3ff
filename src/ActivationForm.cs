/*
 * Shows a dialog that takes a license key, trims it, and accepts it only when it begins with the
 * add-in's ProductKeyPrefix, compared ordinally. An empty or refused key only changes messageLabel
 * and leaves DialogResult unset, so the window stays open. An accepted key is stored in
 * ProductKey, and setting DialogResult to OK closes a dialog opened with ShowDialog. Cancel or
 * Escape closes it with Cancel and leaves ProductKey null.
 */
using System;
using System.Windows.Forms;

namespace SyteRen
{
    /// <summary>
    /// Asks for an add-in's license key; closes with OK only for a key with its product key prefix.
    /// </summary>
    class ActivationForm : Form
    {
        private AddinProtInfo addinProtInfo;
        /// <summary>
        /// Internal, and the tests type into this box and read messageLabel directly.
        /// </summary>
        internal TextBox keyTextBox = new TextBox();
        internal Label messageLabel = new Label();

        public string ProductKey;

        public ActivationForm(AddinProtInfo addinProtInfo, int windowWidth, int windowHeight)
        {
            this.addinProtInfo = addinProtInfo;
            Text = "Activate " + addinProtInfo.MarketingName;
            Width = windowWidth;
            Height = windowHeight;
            Label promptLabel = new Label { Text = "Please enter the license key:", Left = 10, Top = 10, AutoSize = true };
            // The width leaves a margin so the box fits the window, e.g. a window width of 420
            // gives a box 380 wide.
            keyTextBox.SetBounds(10, 35, windowWidth - 40, 20);
            Button activateButton = new Button { Text = "Activate", Left = 10, Top = 65 };
            Button cancelButton = new Button { Text = "Cancel", Left = 95, Top = 65, DialogResult = DialogResult.Cancel };
            messageLabel.SetBounds(10, 95, windowWidth - 40, 40);
            activateButton.Click += ActivateButton_Click;
            Controls.AddRange(new Control[] { promptLabel, keyTextBox, activateButton, cancelButton, messageLabel });
            // Enter runs ActivateButton_Click through AcceptButton, and Escape presses Cancel,
            // whose DialogResult closes the form.
            AcceptButton = activateButton;
            CancelButton = cancelButton;
        }

        private void ActivateButton_Click(object sender, EventArgs e)
        {
            string productKey = keyTextBox.Text.Trim();
            // A key of only spaces trims to length 0 and lands here.
            if (productKey.Length == 0)
            {
                messageLabel.Text = "Please enter the license key.";
            }
            else if (!productKey.StartsWith(addinProtInfo.ProductKeyPrefix, StringComparison.Ordinal))
            {
                // The ordinal check is case-sensitive, so "mt-1" fails against the prefix "MT-".
                messageLabel.Text = "This license key is not for " + addinProtInfo.MarketingName + ".";
            }
            else
            {
                // ProductKey is set only here, before the DialogResult that closes the window.
                ProductKey = productKey;
                DialogResult = DialogResult.OK;
            }
        }
    }
}
