using Encore.DataContainers;
using Encore.PatientDeviceMessage.BW;
using Encore.PatientDeviceMessage.Contract;
using Encore.SqlServer.Contract;
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Threading;

// The database tests share tables, so test classes run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Encore.PatientDeviceMessage.Tests
{
    /// <summary>
    /// Makes the patients and companies that other parts of the product would make, and signs a user in.
    /// </summary>
    internal static class TestDatabase
    {
        internal const int UserID = 42;

        /// <summary>
        /// A new patient of a new company in the country given, with a user of that company, in office 7, signed in.
        /// </summary>
        internal static int NewPatient(int numericCode = 840)
        {
            var companyID = (int)Execute("INSERT INTO Company (Name, NumericCode) VALUES ('Test company', @value)", numericCode);
            Execute("REPLACE INTO User (UserID, OfficeID) VALUES (@value, 7)", UserID);
            Thread.CurrentPrincipal = new GenericPrincipal(new EncoreIdentity("tester", UserID, companyID), null);
            return (int)Execute("INSERT INTO Patient (CompanyID) VALUES (@value)", companyID);
        }

        internal static int CompanyID => ((EncoreIdentity)Thread.CurrentPrincipal.Identity).CompanyID;

        /// <summary>
        /// Runs a statement with one parameter and returns the new row's ID, or the first value it selects.
        /// </summary>
        internal static long Execute(string sql, object value)
        {
            using var connection = new MySqlConnection(SqlDatabase.ConnectionString);
            connection.Open();
            using var command = new MySqlCommand(sql, connection);
            command.Parameters.AddWithValue("@value", value);
            var result = command.ExecuteScalar();
            return result == null ? command.LastInsertedId : Convert.ToInt64(result);
        }

        /// <summary>
        /// Saves a set of one canned and one custom message for the patient through the wrapper.
        /// </summary>
        internal static PatientMessageSet SaveSet(int patientID, string serialNumber = "SN1", bool clearFactoryMessages = false)
        {
            var set = new PatientMessageSet
            {
                MessageInteraction = new MessageInteraction { PatientID = patientID, InteractionCompanyID = CompanyID, ClearFactoryMessages = clearFactoryMessages, CreatedByPersonID = UserID },
                Messages = new List<Message>
                {
                    new Message { MessageType = MessageType.CannedMessage, MessageID = 1, MessageState = MessageState.Active, EffectiveDate = DateTime.Today.AddDays(2), RecurrenceInterval = MessageIntervalDays.Weekly, RecurrenceCount = 3 },
                    new Message { MessageType = MessageType.CustomMessage, MessageText = "Bring your card on Friday", MessageState = MessageState.Active, EffectiveDate = DateTime.Today.AddDays(1) },
                }
            };
            new CreatePatientMessagesBW().InsertPatientMessages(set, serialNumber, "tester");
            return set;
        }
    }
}
