using System.Data;
using Dapper;

namespace GarviLio.Pro.Api.Data;

/// <summary>
/// Npgsql reads a date column (such as entry_date::date) as DateOnly, while the rows declare it as
/// DateTime; DateTime parameters are sent as before.
/// </summary>
internal sealed class DateOnlyAsDateTimeHandler : SqlMapper.TypeHandler<DateTime>
{
    public override DateTime Parse(object value) => value is DateOnly date ? date.ToDateTime(TimeOnly.MinValue) : (DateTime)value;

    public override void SetValue(IDbDataParameter parameter, DateTime value)
    {
        parameter.DbType = DbType.DateTime;
        parameter.Value = value;
    }
}
