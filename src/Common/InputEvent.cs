namespace GarteDor.Common
{
    // Entrée pour l'hôte : [type][x][y][code], x, y et code en 16 bits big-endian
    public sealed class InputEvent
    {
        public InputKind Kind;
        public int X, Y, Code;

        public byte[] Encode() { return new[] { (byte)Kind, (byte)(X >> 8), (byte)X, (byte)(Y >> 8), (byte)Y, (byte)(Code >> 8), (byte)Code }; }
    }
}
