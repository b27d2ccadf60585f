using Encore.BL.Facades;
using Encore.DataContainers;
using Encore.MediaController.Common;
using Encore.SqlServer.Contract;
using Encore.Utilities;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;

namespace Encore.BL.Facades
{
    /// <summary>
    /// The signed-in user. Sign-in itself belongs to the host program, which sets the thread's principal.
    /// </summary>
    public static class SecurityFacade
    {
        public static EncoreIdentity CurrentIdentity => (EncoreIdentity)Thread.CurrentPrincipal?.Identity;
    }

    /// <summary>
    /// Patient facts kept by the patient management part of the product.
    /// </summary>
    public static class PatientManagementFacade
    {
        public static int GetPatientCompanyID(int patientID)
        {
            return GetValue("GetPatient", "@PatientID", patientID, "@CompanyID");
        }

        /// <summary>
        /// Runs a procedure that takes one ID and returns one value.
        /// </summary>
        internal static int GetValue(string procedureName, string idName, int id, string outputName)
        {
            var database = new SqlDatabase();
            try
            {
                using (ISqlCommandWrapper command = database.CreateCommand(procedureName))
                {
                    command.AddInParameter(idName, SqlDbType.Int, id);
                    command.AddOutParameter(outputName, SqlDbType.Int);
                    database.ExecuteNonQuery(command);
                    return Utility.GetSafeInt(command.GetParameterValue(outputName));
                }
            }
            finally
            {
                database.Disconnect();
            }
        }
    }

    /// <summary>
    /// Office facts kept by the office management part of the product.
    /// </summary>
    public static class OfficeManagementFacade
    {
        /// <summary>
        /// The office of the user given.
        /// </summary>
        public static int GetOfficeIdByUserIdForAuditLogging(int userID)
        {
            return PatientManagementFacade.GetValue("GetUser", "@UserID", userID, "@OfficeID");
        }
    }
}

namespace Encore.Auditor
{
    /// <summary>
    /// The actions that are audited.
    /// </summary>
    public enum UserAction
    {
        PatientMessageDelivery = 1
    }

    /// <summary>
    /// Stores audit rows under the signed-in user's name.
    /// </summary>
    public static class AuditBL
    {
        public static void LogAudit(UserAction userAction, int companyID, int officeID, int referenceID, int patientID, string details)
        {
            var database = new SqlDatabase();
            try
            {
                using (ISqlCommandWrapper command = database.CreateCommand("InsertAudit"))
                {
                    command.AddInParameter("@UserActionID", SqlDbType.Int, (int)userAction);
                    command.AddInParameter("@CompanyID", SqlDbType.Int, companyID);
                    command.AddInParameter("@OfficeID", SqlDbType.Int, officeID);
                    command.AddInParameter("@ReferenceID", SqlDbType.Int, referenceID);
                    command.AddInParameter("@PatientID", SqlDbType.Int, patientID);
                    command.AddInParameter("@Details", SqlDbType.NVarChar, details);
                    command.AddInParameter("@Username", SqlDbType.NVarChar, SecurityFacade.CurrentIdentity.Name);
                    database.ExecuteNonQuery(command);
                }
            }
            finally
            {
                database.Disconnect();
            }
        }
    }
}

namespace Encore.BL.DataParsing
{
    /// <summary>
    /// Frames payloads as the card's set-config packets.
    /// </summary>
    public static class DataEncodeDecode
    {
        /// <summary>
        /// Frames the payload as one set-config packet: the setting type (1 byte), the patient ID and a new
        /// config ID (4 bytes each), the payload's length (2 bytes), the payload, and a checksum byte that
        /// brings the sum of all bytes to zero. Returns false when the payload does not fit the length field.
        /// </summary>
        public static bool EncodeMessagesIntoUDFSetConfigPacket(List<byte> payload, MediaControllerSettingType settingType, int patientId, ref List<byte> encodedConfig, ref int newConfigId)
        {
            if (payload.Count > ushort.MaxValue)
            {
                return false;
            }

            newConfigId = Random.Shared.Next(1, int.MaxValue);
            var packet = new List<byte> { (byte)settingType };
            packet.AddRange(BigEndian((uint)patientId, 4));
            packet.AddRange(BigEndian((uint)newConfigId, 4));
            packet.AddRange(BigEndian((uint)payload.Count, 2));
            packet.AddRange(payload);
            var sum = 0;
            packet.ForEach(value => sum += value);
            packet.Add((byte)-sum);
            encodedConfig = packet;
            return true;
        }

        private static IEnumerable<byte> BigEndian(uint value, int length)
        {
            for (var shift = 8 * (length - 1); shift >= 0; shift -= 8)
            {
                yield return (byte)(value >> shift);
            }
        }
    }
}
