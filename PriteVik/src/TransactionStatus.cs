namespace PriteVik
{
    /// <summary>
    /// Values start at 80, not zero, so default(TransactionStatus) matches neither member.
    /// </summary>
    public enum TransactionStatus
    {
        /// <summary>OPEN 状態を意味します。</summary>
        OPEN = 80,
        /// <summary>CLOSE 状態を意味します。</summary>
        CLOSE = 81,
    }
}
