using Obrotro.Fenvavel.BrokerAgent;

namespace Obrotro.Fenvavel.Isac
{
    /// <summary>
    /// The session stack of Linux: IcaStackControl over libisacs, and its callback server.
    /// </summary>
    public class IsacSettingsFactory : IIsacSettingsFactory
    {
        public IIcaStackControl CreateIcaStackControl(IInformationManager iInformationManager)
        {
            return new IcaStackControl(iInformationManager);
        }

        /// <summary>
        /// Runs the stack's callback server; returns only when the server thread ends.
        /// </summary>
        public void InitializeStackControlCallback()
        {
            StackControlCallback.Initialize();
        }
    }
}
