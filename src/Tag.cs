namespace RenneVik.HardCost;

/// <summary>The API group of the module.</summary>
public static class Tag
{
    public const string HardCost = "HardCost";
}
