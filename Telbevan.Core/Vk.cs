/*
 * Holds the Windows virtual-key codes the trigger code uses, plus tests that sort keys into
 * modifiers, mask-needing keys and extended keys.
 */
namespace Telbevan.Core;

public static class Vk
{
    public const int Shift = 0x10, Control = 0x11, Menu = 0x12, Pause = 0x13, CapsLock = 0x14;
    public const int Return = 0x0D, Delete = 0x2E;
    public const int Escape = 0x1B, Space = 0x20;
    public const int PrintScreen = 0x2C, Insert = 0x2D;
    public const int LWin = 0x5B, RWin = 0x5C, Apps = 0x5D;
    public const int F1 = 0x70, F12 = 0x7B, F13 = 0x7C, F24 = 0x87;
    public const int ScrollLock = 0x91;
    public const int LShift = 0xA0, RShift = 0xA1, LControl = 0xA2, RControl = 0xA3, LMenu = 0xA4, RMenu = 0xA5;
    public const int Mask = 0xE8;
    public const int Home = 0x24, End = 0x23;

    /// <summary>
    /// Generic and left/right-specific codes both count, since a hook may report either form.
    /// </summary>
    public static bool IsModifier(int vk) =>
        vk is Shift or Control or Menu or LWin or RWin or LShift or RShift or LControl or RControl or LMenu or RMenu;

    /// <summary>
    /// Only the Alt and Windows keys qualify; TriggerMatcher answers FireMask for these and
    /// FirePass for Ctrl and Shift.
    /// </summary>
    public static bool NeedsMask(int vk) =>
        vk is Menu or LWin or RWin or LMenu or RMenu;

    /// <summary>
    /// The right Ctrl and right Alt keys are extended; their left counterparts are not.
    /// </summary>
    public static bool IsExtended(int vk) => vk is
        Home or End or PrintScreen or Insert or LWin or RWin or Apps or RControl or RMenu;
}
