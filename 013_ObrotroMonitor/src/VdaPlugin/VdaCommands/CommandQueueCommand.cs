/*
 * Holds one command name constant, a fixed string for patch data collection.
 */
namespace Obrotro.Monitor.VdaPlugin.VdaCommands
{
    public static class CommandQueueCommand
    {
        #region RegistryConstants
        public const string CollectPatchData = "CollectHotfixInformation";
        #endregion
    }
}
