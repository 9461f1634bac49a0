// Stand-in for the Azure role runtime (Microsoft.WindowsAzure.ServiceRuntime)
namespace Microsoft.WindowsAzure.ServiceRuntime
{
    /// <summary>
    /// Base class of a role that the host starts with OnStart, then Run, and stops with OnStop
    /// </summary>
    public abstract class RoleEntryPoint
    {
        public virtual bool OnStart()
        {
            return true;
        }

        /// <summary>
        /// Abstract in this stub, while Azure's RoleEntryPoint.Run is virtual and by default blocks
        /// forever.
        /// </summary>
        public abstract void Run();

        public virtual void OnStop()
        {
        }
    }
}
