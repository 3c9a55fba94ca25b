/*
 * Defines where cannons take ammunition from and the byte code recorded for each kind of cannon
 * hit.
 */

namespace JalneTix.Cannons;

enum AmmoSourceOrder
{
    HelmsmanThenHold,
    HoldThenHelmsman,
    HelmsmanOnly,
    HoldOnly
}

enum CannonHit : byte
{
    None = 0,
    Stone = 230,
    Grausten = 231,
    Iron = 232,
    Blackmetal = 233,
    BombImpact = 234,
    BombDirectBlast = 235,
    BombAreaBlast = 236
}
