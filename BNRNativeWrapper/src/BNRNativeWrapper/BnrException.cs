using System;

namespace BNRNativeWrapper
{
    /// <summary>
    /// Error reported by the native library; the subclass tells which range the code is from.
    /// </summary>
    public abstract class BnrException : Exception
    {
        protected BnrException(string message) : base(message) { }
    }

    public class BnrApiException : BnrException
    {
        public BnrApiErrorCode Code { get; private set; }

        public BnrApiException(BnrApiErrorCode code) : base("BNR API error " + code) { Code = code; }
    }

    public class BnrUsbException : BnrException
    {
        public BnrUsbErrorCode Code { get; private set; }

        public BnrUsbException(BnrUsbErrorCode code) : base("BNR USB error " + code) { Code = code; }
    }

    public class BnrXfsException : BnrException
    {
        public BnrXfsErrorCode Code { get; private set; }

        public BnrXfsException(BnrXfsErrorCode code) : base("BNR XFS error " + code) { Code = code; }
    }

    public static class BnrExceptionFactory
    {
        /// <summary>
        /// Codes 1 to 6 are API errors, codes from 0x2711 (10001) up USB errors, and every other code
        /// an XFS error.
        /// </summary>
        public static Exception CreateException(int code)
        {
            if (code >= (int)BnrApiErrorCode.NotOpened && code <= (int)BnrApiErrorCode.MissingDependency)
                return new BnrApiException((BnrApiErrorCode)code);
            if (code >= (int)BnrUsbErrorCode.Crc)
                return new BnrUsbException((BnrUsbErrorCode)code);
            return new BnrXfsException((BnrXfsErrorCode)code);
        }
    }
}
