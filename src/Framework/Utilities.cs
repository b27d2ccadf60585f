using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;

namespace Encore.Utilities
{
    /// <summary>
    /// Conversions of database values; null and DBNull give the type's empty value.
    /// </summary>
    public static class Utility
    {
        public static int GetSafeInt(object value)
        {
            return IsNull(value) ? 0 : Convert.ToInt32(value);
        }

        public static string GetSafeString(object value)
        {
            return IsNull(value) ? string.Empty : Convert.ToString(value);
        }

        public static bool GetSafeBoolean(object value)
        {
            return !IsNull(value) && Convert.ToBoolean(value);
        }

        public static DateTime GetSafeDateTime(object value)
        {
            return IsNull(value) ? DateTime.MinValue : Convert.ToDateTime(value);
        }

        public static Guid GetSafeGuid(object value)
        {
            return IsNull(value) ? Guid.Empty : value is Guid guid ? guid : Guid.Parse(value.ToString());
        }

        /// <summary>
        /// Whether the value fits SQL Server's datetime range.
        /// </summary>
        public static bool IsSqlDateTime(DateTime value)
        {
            return value >= new DateTime(1753, 1, 1) && value <= new DateTime(9999, 12, 31, 23, 59, 59, 997);
        }

        /// <summary>
        /// A one-column table of the IDs.
        /// </summary>
        public static DataTable GetTableFromIDS(List<int> ids, string tableName, string columnName)
        {
            var table = new DataTable(tableName);
            table.Columns.Add(columnName, typeof(int));
            ids.ForEach(id => table.Rows.Add(id));
            return table;
        }

        private static bool IsNull(object value)
        {
            return value == null || value == DBNull.Value;
        }
    }
}

namespace Encore.Logger
{
    /// <summary>
    /// Writes errors to the trace.
    /// </summary>
    public static class Log
    {
        public static void LogError(string message, System.Exception exception, Type type)
        {
            Trace.TraceError("{0}: {1} {2}", type, message, exception);
        }

        public static void LogError(string message, Type type)
        {
            LogError(message, null, type);
        }
    }
}

namespace Encore.Exception
{
    /// <summary>
    /// A failure of the data access layer.
    /// </summary>
    public class DataAccessException : System.Exception
    {
        public DataAccessException(string message, System.Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// A failure to reach a service of the product.
    /// </summary>
    public class EncoreNetException : System.Exception
    {
        public EncoreNetException(string message) : base(message)
        {
        }
    }
}

namespace Encore.DI
{
    /// <summary>
    /// Creates the objects registered under a name.
    /// </summary>
    public static class DIContext
    {
        private static readonly Dictionary<string, Func<object>> registry = new Dictionary<string, Func<object>>
        {
            ["PatientMessagesDataAccess"] = () => new PatientDeviceMessage.PatientMessagesDataAccess(),
            ["ProductSupport.CompanyDataAccess"] = () => new DAL.ProductSupport.CompanyDataAccess(),
        };

        public static object GetObject(string name)
        {
            return registry[name]();
        }
    }
}
