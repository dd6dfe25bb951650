/// <summary>
/// What an archetype builds: the player, a non-player human (zombie), or an animal.
/// </summary>
public enum ArchetypeType
{
    Player,
    Zombie,
    Bear,
    Wolf
}
