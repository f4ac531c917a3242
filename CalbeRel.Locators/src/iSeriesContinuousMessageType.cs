/*
 * Continuous message kinds; Invalid is zero, the default for unset values.
 */
namespace CalbeRel.Locators
{
    public enum iSeriesContinuousMessageType
    {
        Invalid,
        BT1,
        BT2
    }
}
