/*
 * Wraps a native cover status struct, copying Id, operational and functional status but no error
 * code.
 */
namespace BNRNativeWrapper.Module.Element
{
    public class CoverStatus : ElementStatus
    {
        public CoverStatus(CoverStatusStruct data)
        {
            this.Id = data.Id;
            this.OperationalStatus = data.OperationalStatus;
            this.FunctionalStatus = data.FunctionalStatus;
        }
    }
}
