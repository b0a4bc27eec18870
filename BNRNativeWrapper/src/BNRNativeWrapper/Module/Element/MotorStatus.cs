/*
 * Wraps a native motor status struct, copying its Id, operational and functional status and error
 * code.
 */
namespace BNRNativeWrapper.Module.Element
{
    public class MotorStatus : ElementStatus
    {
        public MotorStatus(MotorStatusStruct data)
        {
            this.Id = data.Id;
            this.OperationalStatus = data.OperationalStatus;
            this.FunctionalStatus = data.FunctionalStatus;
            this.ErrorCode = data.ErrorCode;
        }
    }
}
