// Stand-in for the Azure role runtime (Microsoft.WindowsAzure.ServiceRuntime)
namespace Microsoft.WindowsAzure.ServiceRuntime
{
    using System.Threading;

    /// <summary>
    /// Base class of a role that the host starts with OnStart, then Run, and stops with OnStop
    /// </summary>
    public abstract class RoleEntryPoint
    {
        public virtual bool OnStart()
        {
            return true;
        }

        public virtual void Run()
        {
            Thread.Sleep(Timeout.Infinite);
        }

        public virtual void OnStop()
        {
        }
    }
}
