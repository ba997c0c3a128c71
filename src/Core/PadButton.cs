/*
 * Names gamepad buttons, with None first so the default value means no button.
 */
namespace VCC.Core
{
    public enum PadButton
    {
        None,
        A,
        B,
        X,
        Y,
        LB,
        RB,
        RT,
        LeftStick,
        RightStick,
        DPadUp,
        DPadDown,
        DPadLeft,
        DPadRight,
        View
    }
}
