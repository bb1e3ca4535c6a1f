namespace IXVEVO
{
    using System;
    using System.Windows;

    /// <summary>
    /// Modal warning shown before an update. ret is 0 when the user continues and 1 when the
    /// user cancels or closes the window any other way.
    /// </summary>
    public partial class WindowWarning : Window
    {
        public int ret;

        private bool continuePressed;

        public WindowWarning(string message, string title, string product)
        {
            InitializeComponent();

            Title = title;
            TextProduct.Text = product;
            TextMessage.Text = message;
        }

        private void ButtonContinue_Click(object sender, RoutedEventArgs e)
        {
            continuePressed = true;
            Close();
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Cancel, Escape and the close box all count as cancel.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            ret = continuePressed ? 0 : 1;
            base.OnClosed(e);
        }
    }
}
