using Encore.DAL.Interface.ProductSupport;
using Encore.SqlServer.Contract;
using Encore.Utilities;
using System.Data;
using Zentevik.Obtedex.TherapyDataContainers.DeviceMessaging.Settings;

namespace Encore.DAL.Interface.ProductSupport
{
    /// <summary>
    /// Company facts kept by the product support part of the product.
    /// </summary>
    public interface ICompanyDataAccess
    {
        DateTimeFormat GetCountryDateTimeFormatByCompanyID(int companyID);
    }
}

namespace Encore.DAL.ProductSupport
{
    /// <summary>
    /// Reads company facts from the database.
    /// </summary>
    public class CompanyDataAccess : DALBase, ICompanyDataAccess
    {
        /// <summary>
        /// The date format of the company's country.
        /// </summary>
        public DateTimeFormat GetCountryDateTimeFormatByCompanyID(int companyID)
        {
            try
            {
                using (ISqlCommandWrapper command = this.DBEncore.CreateCommand("GetCountryDateFormatByCompany"))
                {
                    command.AddInParameter("@CompanyID", SqlDbType.Int, companyID);
                    command.AddOutParameter("@DateFormatID", SqlDbType.Int);
                    this.DBEncore.ExecuteNonQuery(command);
                    return (DateTimeFormat)Utility.GetSafeInt(command.GetParameterValue("@DateFormatID"));
                }
            }
            finally
            {
                DBEncore.Disconnect();
            }
        }
    }
}
