using System.Windows;
using System.Windows.Controls;
using static System.Net.WebRequestMethods;

namespace TALNOVIO.AutoUpdate
{
    /// <summary>
    /// Each click handler receives a bool state, so one implementer covers every launcher button.
    /// </summary>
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
}
