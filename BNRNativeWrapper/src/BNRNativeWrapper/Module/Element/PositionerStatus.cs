/*
 * Wraps a native positioner status struct, copying its Id, operational and functional status and
 * error code.
 */
namespace BNRNativeWrapper.Module.Element
{
    public class PositionerStatus : ElementStatus
    {
        public PositionerStatus(PositionerStatusStruct data)
        {
            this.Id = data.Id;
            this.OperationalStatus = data.OperationalStatus;
            this.FunctionalStatus = data.FunctionalStatus;
            this.ErrorCode = data.ErrorCode;
        }
    }
}
