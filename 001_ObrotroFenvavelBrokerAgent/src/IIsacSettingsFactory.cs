/*
 * Builds the stack control object from an information manager and sets up its callback.
 */
namespace Obrotro.Fenvavel.BrokerAgent
{
    public interface IIsacSettingsFactory
    {
        IIcaStackControl CreateIcaStackControl(IInformationManager iInformationManager);

        void InitializeStackControlCallback();
    }
}
