namespace TALNOVIO.AutoUpdate
{
    public interface IProgressControl
    {
        public void UpdatePercentage(int percentage);
        /// <summary>
        /// Omitted arguments default to percentage zero and the default speed text.
        /// </summary>
        public void UpdateController(string controlName, int percentage = 0, string speed="");
    }

    /// <summary>
    /// A progress bar with its percentage, the name of the controller at work and the speed text.
    /// </summary>
    public partial class ProgressControl : System.Windows.Controls.UserControl, IProgressControl
    {
        public ProgressControl()
        {
            InitializeComponent();
        }

        public void UpdatePercentage(int percentage)
        {
            ProgressBar.Value = percentage;
            PercentageText.Text = percentage + "%";
        }

        public void UpdateController(string controlName, int percentage = 0, string speed = "")
        {
            ControllerText.Text = controlName;
            UpdatePercentage(percentage);
            SpeedText.Text = speed;
        }
    }
}
