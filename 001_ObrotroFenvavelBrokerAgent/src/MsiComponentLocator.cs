/*
 * Looks up an MSI component's install path in the constructor, retrying with a bigger buffer while
 * more data is reported; Location stays null unless the state is local.
 */
namespace Obrotro.Fenvavel.BrokerAgent
{
    using System.Text;

    public sealed class MsiComponentLocator
    {
        public MsiComponentLocator(string componentId)
        {
            var size = 0;
            var machineType = MsiNativeMethods.MsiInstallstate.INSTALLSTATE_MOREDATA;
            var sb = new StringBuilder();
            while (machineType == MsiNativeMethods.MsiInstallstate.INSTALLSTATE_MOREDATA)
            {
                // Grows by 1024 on each pass, starting from 1024.
                size = size + 1024;
                sb.EnsureCapacity(size);
                machineType = MsiNativeMethods.MsiLocateComponent(componentId, sb, ref size);
                if (machineType == MsiNativeMethods.MsiInstallstate.INSTALLSTATE_LOCAL)
                {
                    this.Location = sb.ToString();
                }
            }
        }

        public string Location { get; private set; }
    }
}
