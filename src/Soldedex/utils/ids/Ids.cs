namespace Soldedex.utils.ids
{
    /// <summary>
    /// Identifies an ability. The library reads and writes it as an object and calls no member.
    /// </summary>
    public class AbilityID
    {
    }

    /// <summary>
    /// Identifies an entity. The library reads and writes it as an object and calls no member.
    /// </summary>
    public class EntityID
    {
    }

    /// <summary>
    /// Identifies an archetype. The library reads and writes it as an object and calls no member.
    /// </summary>
    public class ArchetypeID
    {
    }
}
