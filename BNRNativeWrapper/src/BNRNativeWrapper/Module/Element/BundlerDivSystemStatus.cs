/*
 * Wraps a native bundler status struct, copying its Id, operational status, functional status and
 * error code onto the inherited properties.
 */
namespace BNRNativeWrapper.Module.Element
{
    public class BundlerDivSystemStatus : ElementStatus
    {
        public BundlerDivSystemStatus(BundlerDivSystemStatusStruct data)
        {
            this.Id = data.Id;
            this.OperationalStatus = data.OperationalStatus;
            this.FunctionalStatus = data.FunctionalStatus;
            this.ErrorCode = data.ErrorCode;
        }
    }
}
