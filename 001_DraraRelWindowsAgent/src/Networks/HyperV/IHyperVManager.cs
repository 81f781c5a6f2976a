/*
 * Reports whether a service is active, and starts or stops it.
 */
namespace DraraRel.WindowsAgent.Networks.HyperV
{
    public interface IHyperVManager
    {
        bool IsServiceActive { get; }

        void StartService();

        void StopService();
    }
}
