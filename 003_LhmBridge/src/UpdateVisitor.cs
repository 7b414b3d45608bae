/*
 * Refreshes readings for the bridge: VisitComputer walks the top-level hardware, VisitHardware
 * calls Update and then descends into each subhardware node, and sensor and parameter visits do
 * nothing.
 */
using LibreHardwareMonitor.Hardware;

namespace LhmBridge
{
    internal sealed class UpdateVisitor : IVisitor
    {
        public void VisitComputer(IComputer computer)
        {
            computer.Traverse(this);
        }

        public void VisitHardware(IHardware hardware)
        {
            hardware.Update();
            foreach (IHardware sub in hardware.SubHardware)
                sub.Accept(this);
        }

        public void VisitSensor(ISensor sensor)
        {
        }

        public void VisitParameter(IParameter parameter)
        {
        }
    }
}
