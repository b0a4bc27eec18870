/*
 * Wraps a native pressure plate status struct, copying its Id, operational and functional status
 * and error code onto inherited properties.
 */
namespace BNRNativeWrapper.Module.Element
{
    public class PressurePlateStatus : ElementStatus
    {
        public PressurePlateStatus(PressurePlateStatusStruct data)
        {
            this.Id = data.Id;
            this.OperationalStatus = data.OperationalStatus;
            this.FunctionalStatus = data.FunctionalStatus;
            this.ErrorCode = data.ErrorCode;
        }
    }
}
