/*
 * The gunship's three guns. Their values 0, 1 and 2 are relied on: weapon cycling wraps them
 * modulo 3, and network messages carry them as integers.
 */
namespace GaltaRia.Combat
{
    public enum Ac130Weapon
    {
        Howitzer105mm,
        Bofors40mm,
        Gatling25mm
    }
}
