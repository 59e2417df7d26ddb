/*
 * Where a laptop is: on the ground, held out by the King, carried by a player, or used up. CASES
 * messages carry it as its integer value.
 */
namespace GaltaRia.World
{
    public enum BriefcaseState
    {
        WorldGround,
        KingHeld,
        Carried,
        Consumed
    }
}
