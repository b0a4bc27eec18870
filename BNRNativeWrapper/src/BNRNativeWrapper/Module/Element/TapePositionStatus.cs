/*
 * Wraps a native tape position status struct, copying its Id, operational and functional status
 * and error code.
 */
namespace BNRNativeWrapper.Module.Element
{
    public class TapePositionStatus : ElementStatus
    {
        public TapePositionStatus(TapePositionStatusStruct data)
        {
            this.Id = data.Id;
            this.OperationalStatus = data.OperationalStatus;
            this.FunctionalStatus = data.FunctionalStatus;
            this.ErrorCode = data.ErrorCode;
        }
    }
}
