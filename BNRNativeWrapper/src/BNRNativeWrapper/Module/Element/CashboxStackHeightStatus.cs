/*
 * Wraps a native cashbox stack-height status struct, keeping functional status and error code as
 * raw uint fields behind typed enum properties.
 */
namespace BNRNativeWrapper.Module.Element
{
    public class CashboxStackHeightStatus : ElementStatus
    {
        /// <summary>
        /// Casting either way keeps numbers with no matching member, so an unknown device code
        /// reads back as an unnamed enum value.
        /// </summary>
        internal uint functionalStatus;
        internal uint errorCode;

        public CashboxStackHeightFunctionalStatus FunctionalStatus
        {
            get { return (CashboxStackHeightFunctionalStatus)functionalStatus; }
            set { functionalStatus = (uint)value; }
        }

        public CashboxStackHeightErrorCode ErrorCode
        {
            get { return (CashboxStackHeightErrorCode)errorCode; }
            set { errorCode = (uint)value; }
        }

        public CashboxStackHeightStatus(CashboxStackHeightStatusStruct data)
        {
            this.Id = data.Id;
            this.OperationalStatus = data.OperationalStatus;
            this.FunctionalStatus = data.FunctionalStatus;
            this.ErrorCode = data.ErrorCode;
        }
    }
}
