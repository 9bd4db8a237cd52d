namespace Jallevex.ExtendPort.Data
{
    /// <summary>
    /// The customer types (entity 290) by ID: personal and unit owners (numbers 001 and 002) and
    /// personal and unit tenants (003 and 004).
    /// </summary>
    public enum CustomerType
    {
        PersonalLandlord = 1,
        UnitLandlord = 2,
        PersonalTenant = 3,
        UnitTenant = 4
    }
}
