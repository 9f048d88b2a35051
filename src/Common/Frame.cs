namespace GarteDor.Common
{
    // Type d'un datagramme du lien UDP (son premier octet).
    public enum Frame : byte { Punch = 1, Video = 2, Audio = 3, H264 = 4, InData = 5, Stats = 6 }
}
