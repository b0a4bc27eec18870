/*
 * Wraps a native flap status struct, copying its Id, operational and functional status and error
 * code.
 */
namespace BNRNativeWrapper.Module.Element
{
    public class FlapStatus : ElementStatus
    {
        public FlapStatus(FlapStatusStruct data)
        {
            this.Id = data.Id;
            this.OperationalStatus = data.OperationalStatus;
            this.FunctionalStatus = data.FunctionalStatus;
            this.ErrorCode = data.ErrorCode;
        }
    }
}
