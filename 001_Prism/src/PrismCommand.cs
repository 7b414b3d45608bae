/*
 * Rhino command named Prism that opens a main window bound to a new PrismViewModel and reports
 * success once the window is shown.
 */
using Prism.View;
using Prism.ViewModel;
using Rhino;
using Rhino.Commands;

namespace Prism;

/// <summary>
/// Opens the Prism window.
/// </summary>
public class PrismCommand : Command
{
    public override string EnglishName => "Prism";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var window = new MainWindow { DataContext = new PrismViewModel() };
        window.Show();
        return Result.Success;
    }
}
