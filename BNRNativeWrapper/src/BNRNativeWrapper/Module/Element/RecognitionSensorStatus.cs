/*
 * Wraps a native recognition sensor status struct, copying Id, operational status and error code.
 */
namespace BNRNativeWrapper.Module.Element
{
    public class RecognitionSensorStatus : ElementStatus
    {
        /// <summary>
        /// Up and down functional statuses stay raw; the inherited FunctionalStatus is left unset.
        /// </summary>
        internal uint upFunctionalStatus;
        internal uint downFunctionalStatus;

        public RecognitionSensorStatus(RecognitionSensorStatusStruct data)
        {
            this.Id = data.Id;
            this.OperationalStatus = data.OperationalStatus;
            this.upFunctionalStatus = data.upFunctionalStatus;
            this.downFunctionalStatus = data.downFunctionalStatus;
            this.ErrorCode = data.ErrorCode;
        }
    }
}
