using Mapster;
using RenneVik.HardCost.DataEntity;

namespace RenneVik.HardCost.Mapper;

/// <summary>
/// Mapster picks up IRegister types at startup; this one adds no mappings, so Adapt calls rely on
/// Mapster's name-based mapping, where a null request value leaves the destination's value, so a
/// request mapped onto a loaded entity changes only what it carries.
/// </summary>
public class AutoMapper : IRegister
{
    public AutoMapper()
     {
    }

    public void Register(TypeAdapterConfig config)
    {
        config.Default.IgnoreNullValues(true);
    }
}
