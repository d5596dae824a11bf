using System.Data;
using Dapper;

namespace GarviLio.Pro.Api.Data;

/// <summary>
/// Npgsql 10 reads a PostgreSQL date as DateOnly, where the API's rows (for example
/// "entry_date::date AS EntryDate") hold a DateTime, as earlier Npgsql versions gave.
/// Parameters are written as Dapper writes a DateTime.
/// </summary>
public sealed class DateOnlyDateTimeHandler : SqlMapper.TypeHandler<DateTime>
{
    public override DateTime Parse(object value) => value is DateOnly date ? date.ToDateTime(TimeOnly.MinValue) : (DateTime)value;

    public override void SetValue(IDbDataParameter parameter, DateTime value)
    {
        parameter.DbType = DbType.DateTime;
        parameter.Value = value;
    }
}
