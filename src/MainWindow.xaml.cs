namespace IXVEVO
{
    using System.Threading.Tasks;
    using System.Windows;

    using IXVEVO.FirmwareInstaller;

    /// <summary>
    /// Main installer window. Shows the firmware list and status from the view model and lets
    /// the user start the install, unless the window was opened non-interactively.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly MainViewModel vm;
        private readonly bool nonInteractive;
        private readonly bool userNotify;

        public MainWindow(MainViewModel vm, bool nonInteractive, bool userNotify, bool autoLaunchAfterShutdownUpdate)
        {
            InitializeComponent();

            this.vm = vm;
            this.nonInteractive = nonInteractive;
            this.userNotify = userNotify;
            DataContext = vm;

            // After a shutdown update the window only reports the result.
            if (autoLaunchAfterShutdownUpdate)
            {
                OptionsPanel.Visibility = Visibility.Collapsed;
                ButtonInstall.Visibility = Visibility.Collapsed;
            }

            // App drives the install, so the user gets no controls.
            if (nonInteractive)
            {
                SetInputEnabled(false);
            }
        }

        /// <summary>
        /// Disabling the panels overrides the IsEnabled bindings of the controls inside them.
        /// </summary>
        private void SetInputEnabled(bool enabled)
        {
            OptionsPanel.IsEnabled = enabled;
            ButtonsPanel.IsEnabled = enabled;
        }

        private async void ButtonInstall_Click(object sender, RoutedEventArgs e)
        {
            SetInputEnabled(false);
            ProgressBarStatus.Visibility = Visibility.Visible;

            // The install blocks, so it runs on a worker thread; the rest continues on the UI thread.
            await Task.Run(() => vm.Install(userNotify));

            ProgressBarStatus.Visibility = Visibility.Hidden;

            if (vm.RemainUserToShutDownUpdate)
            {
                vm.CanUpdateAutoShutDown = true;
                vm.CanUpdateClose = true;
            }

            SetInputEnabled(!nonInteractive);
        }

        private void ButtonShutDownNow_Click(object sender, RoutedEventArgs e)
        {
            vm.SetUpdateShutDown(true);
        }

        private void ButtonShutDownLater_Click(object sender, RoutedEventArgs e)
        {
            vm.SetUpdateShutDown(false);
            Close();
        }

        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
