using Mapster;
using RenneVik.HardCost.DataEntity;

namespace RenneVik.HardCost.Mapper;

/// <summary>
/// Mapster picks up IRegister types at startup; this one adds no mappings, so Adapt calls below
/// rely on Mapster's default name-based mapping.
/// </summary>
public class AutoMapper : IRegister
{
    public AutoMapper()
     {
    }

    public void Register(TypeAdapterConfig config)
    {
    }
}
