/*
 * Code-behind of the updater window. It hands itself to the Launcher control as both the button
 * callback and the content callback. It shows the Progress control when install or retry reports
 * true, hides it on cancel, and closes on exit.
 */
using System.Windows;

namespace TALNOVIO.AutoUpdate
{
    /// <summary>
    /// Holds the launcher and the progress control, and answers the launcher's callbacks.
    /// </summary>
    public partial class MainWindow : Window, ILauncherButtonsCallback, ILauncherContentCallback
    {
        private bool _eulaAccepted;
        private bool _privacyAccepted;

        public MainWindow()
        {
            InitializeComponent();
            Launcher.SetCallbacks(this, this);
        }

        public void OnInstallClicked(bool state) => ShowProgress(state);

        public void OnRetryClicked(bool state) => ShowProgress(state);

        public void OnCancelClicked(bool state) => Progress.Visibility = Visibility.Collapsed;

        public void OnExitClicked(bool state) => Close();

        /// <summary>
        /// Install is enabled only while both agreements are accepted; each handler stores its own
        /// flag and recomputes from both, and both flags start false.
        /// </summary>
        public void OnEulaChanged(bool status)
        {
            _eulaAccepted = status;
            Launcher.InstallButton.IsEnabled = _eulaAccepted && _privacyAccepted;
        }

        public void OnPrivacyChanged(bool status)
        {
            _privacyAccepted = status;
            Launcher.InstallButton.IsEnabled = _eulaAccepted && _privacyAccepted;
        }

        /// <summary>
        /// A false state leaves the progress control as it was.
        /// </summary>
        private void ShowProgress(bool accepted)
        {
            if (accepted)
                Progress.Visibility = Visibility.Visible;
        }
    }
}
