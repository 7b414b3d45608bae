/*
 * Routes the launcher view's button clicks and check box changes to a host through two callback
 * interfaces. The host must call SetCallbacks after construction; until then every handler does
 * nothing, because the callback fields are still null. Each button click passes whether both the
 * EULA and Privacy boxes are checked, so the host decides how to react when consent is missing.
 */
using System.Windows;
using System.Windows.Controls;
using static System.Net.WebRequestMethods;

namespace TALNOVIO.AutoUpdate
{
    public interface ILauncherButtonsCallback
    {
        void OnInstallClicked(bool state);
        void OnCancelClicked(bool state);
        void OnExitClicked(bool state);
        void OnRetryClicked(bool state);

    }
    public interface ILauncherContentCallback
    {
        void OnEulaChanged(bool status);
        void OnPrivacyChanged(bool status);
    }

    /// <summary>
    /// The launcher's buttons and check boxes; each click reports whether EULA and Privacy are both
    /// accepted, and each check box change reports its checked state.
    /// </summary>
    public partial class LauncherView : UserControl
    {
        private ILauncherButtonsCallback? _buttonsCallback;
        private ILauncherContentCallback? _contentCallback;

        public LauncherView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// IsChecked is a nullable bool, so comparing with true treats an unset or indeterminate
        /// box as not accepted.
        /// </summary>
        private bool Accepted => EulaCheckBox.IsChecked == true && PrivacyCheckBox.IsChecked == true;

        /// <summary>
        /// A later call replaces both callbacks at once.
        /// </summary>
        public void SetCallbacks(ILauncherButtonsCallback buttonsCallback, ILauncherContentCallback contentCallback)
        {
            _buttonsCallback = buttonsCallback;
            _contentCallback = contentCallback;
        }

        private void InstallButton_Click(object sender, RoutedEventArgs e) => _buttonsCallback?.OnInstallClicked(Accepted);

        private void CancelButton_Click(object sender, RoutedEventArgs e) => _buttonsCallback?.OnCancelClicked(Accepted);

        private void ExitButton_Click(object sender, RoutedEventArgs e) => _buttonsCallback?.OnExitClicked(Accepted);

        private void RetryButton_Click(object sender, RoutedEventArgs e) => _buttonsCallback?.OnRetryClicked(Accepted);

        /// <summary>
        /// Passes only this box's own state, not the combined Accepted value.
        /// </summary>
        private void EulaCheckBox_Changed(object sender, RoutedEventArgs e) => _contentCallback?.OnEulaChanged(EulaCheckBox.IsChecked == true);

        private void PrivacyCheckBox_Changed(object sender, RoutedEventArgs e) => _contentCallback?.OnPrivacyChanged(PrivacyCheckBox.IsChecked == true);
    }
}
