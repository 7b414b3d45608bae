namespace Prism.View.Utility;

/// <summary>
/// Abstracts away the method to close a window.
/// </summary>
public interface ICloseable {
    /// <summary>
    /// Closes the given window.
    /// </summary>
    void Close();
}
