using System;

namespace MELMELIN.SmartCoin
{
    /// <summary>
    /// Data of one note channel involved in an error
    /// </summary>
    [Serializable()]
    public class ChannelData
    {
    }
}
