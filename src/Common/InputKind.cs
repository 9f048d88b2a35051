/*
 * Input event kinds, stored as one byte.
 */
namespace GarteDor.Common
{
    public enum InputKind : byte { MouseMove = 1, MouseDown = 2, MouseUp = 3, Wheel = 4, KeyDown = 5, KeyUp = 6 }
}
