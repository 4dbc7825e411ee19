/*
 * Font choices, each pinned to an explicit int value.
 */
namespace RentaRia
{
    public enum NativeFontType : int
    {
        Axis = 0,
        MiedingerMed = 1,
        Miedinger = 2,
        TrumpGothic = 3,
        Jupiter = 4,
        JupiterLarge = 5
    }
}
