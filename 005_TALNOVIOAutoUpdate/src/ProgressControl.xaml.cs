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
}
