using NUnit.Framework;

namespace BNRNativeWrapper.Helpers
{
    /// <summary>Checks the wrapper's tests share.</summary>
    public static class TestHelpers
    {
        /// <summary>A cash type has a three-letter currency code and a positive value.</summary>
        public static void CheckCashTypeValidity(CashUnit.CashType cashType)
        {
            Assert.AreEqual(3, cashType.CurrencyCode.Length, "currency code of {0}", cashType);
            Assert.Greater(cashType.Value, 0, "value of {0}", cashType);
        }
    }
}
