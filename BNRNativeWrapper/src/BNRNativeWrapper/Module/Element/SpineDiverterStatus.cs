/*
 * Wraps a native DiverterStatusStruct as spine-diverter status, copying its Id, operational and
 * functional status and error code.
 */
namespace BNRNativeWrapper.Module.Element
{
    public class SpineDiverterStatus : ElementStatus
    {
        public SpineDiverterStatus(DiverterStatusStruct data)
        {
            this.Id = data.Id;
            this.OperationalStatus = data.OperationalStatus;
            this.FunctionalStatus = data.FunctionalStatus;
            this.ErrorCode = data.ErrorCode;
        }
    }
}
