/*
 * Dapper type handler that stores DateTime parameters as UTC tick counts and reads them back as
 * UTC DateTime values. IndexDatabase registers it once for the whole process.
 */
using System;
using System.Data;
using Dapper;

namespace IxriVex.IndexDb
{
    public class DateTimeHandler : SqlMapper.TypeHandler<DateTime>
    {
        //
        // Summary:
        //     Parse a database value back to a typed value
        //
        // Parameters:
        //   value:
        //     The value from the database.
        //
        // Returns:
        //     The typed value
        public override DateTime Parse(object value)
        {
            // The database value must box a long. A value of any other boxed type makes this
            // unboxing cast throw.
            return new DateTime((long)value, DateTimeKind.Utc);
        }

        //
        // Summary:
        //     Assign the value of a parameter before a command executes.
        //
        // Parameters:
        //   parameter:
        //     The parameter to configure
        //
        //   value:
        //     Parameter value.
        public override void SetValue(IDbDataParameter parameter, DateTime value)
        {
            // ArgumentExceptionの回避のためタイムゾーンを指定
            parameter.Value = value.AsUtc().Ticks;
        }
    }
}
