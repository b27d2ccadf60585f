using Encore.DataContainers;
using Encore.PatientDeviceMessage.Contract;
using Encore.SqlServer.Contract;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
namespace Encore.PatientDeviceMessage.BC
{
    /// <summary>
    /// Business component for saving and validating patient messages. A new instance is created per
    /// call and it keeps no state.
    /// </summary>
    public class CreatePatientMessagesBC
    {
        /// <summary>
        /// Begins a transaction and inserts the patient messages via calls to the DAL
        /// </summary>
        /// <param name="patientMessageSet">PatientMessageSet</param>
        /// <param name="deviceSerialNumber">DeviceSerialNumber</param>
        /// <param name="userName">UserName</param>
        /// <returns>Patient Message InteractionID</returns>
        internal int InsertPatientMessages(Contract.PatientMessageSet patientMessageSet, string deviceSerialNumber, string userName)
        {
            // The data access object and the transaction are created separately. Each call below
            // relies on the shared transaction begun here to make the whole sequence atomic.
            var patientMessagesDataAccess = new PatientMessagesDataAccess();
            var dbTransaction = SqlFactory.GetObject<IDALTransaction>();
            try
            {
                // The transaction must begin before the interaction is added, so the interaction
                // row can be undone if any later step fails.
                dbTransaction.BeginTransaction();

                // The returned interaction replaces the caller's one. The InteractionID used by
                // the status update and by the return value comes from this assignment.
                patientMessageSet.MessageInteraction = patientMessagesDataAccess.AddNewInteractionForPatientMessage(
                    patientMessageSet.MessageInteraction, userName);

                // The message ID from this insert is needed by the mapping insert below, so these
                // two calls must stay in this order.
                var patientMessageId = patientMessagesDataAccess.InsertPatientMessageID(
                    patientMessageSet, deviceSerialNumber, userName);
                
                patientMessagesDataAccess.InsertPatientMessageMapping(patientMessageSet, patientMessageId,
                    userName);

                // The status is set to Queued only after the messages and their mapping exist for
                // this interaction.
                patientMessagesDataAccess.UpdatePatientMessageDeliveryStatus(patientMessageSet.MessageInteraction.InteractionID,
                    MessageStatus.Queued, userName);

                //delete the obsolete interactionID mapping from QueueManagement Table to avoid inconsistent states
                patientMessagesDataAccess.DeleteQueuedPatientMessage(patientMessageSet.MessageInteraction.InteractionCompanyID, 
                    deviceSerialNumber, Encore.DataContainers.RDAS.ConfigTypes.FancyMessaging);

                // Commit happens only after every step has succeeded. Any exception skips it and
                // goes to the rollback.
                dbTransaction.CommitTransaction();
            }
            catch (System.Exception)
            {
                // Rolling back leaves no partial interaction, message or mapping rows. The rethrow
                // keeps the original exception and stack trace for the caller.
                dbTransaction.RollbackTransaction();
                throw;
            }

            // This reads the interaction assigned inside the transaction, so it returns the ID of
            // the newly committed interaction.
            return patientMessageSet.MessageInteraction.InteractionID;
        }

        /// <summary>
        /// Validate the Lis of Patient Messages
        /// </summary>
        /// <param name="patientMessages">list of Patient Messages</param>
        /// <returns>List of MessageValidationResult</returns>
        internal List<MessageValidationResult> ValidatePatientMessages(List<Message> patientMessages)
        {
            //Initialize Result List
            var validationResult = new List<MessageValidationResult>();

            // Each message receives only its own results. The returned list joins all of them, so
            // it is empty only when every message passed.
            foreach (Message message in patientMessages)
            {
                //Validate Each message
                var eachMessageValidationResult = ValidateMessage(message);
                // Results are stored on the message itself, so callers can show errors per message
                // and also use the combined list.
                message.ValidationResults = eachMessageValidationResult;
                validationResult.AddRange(eachMessageValidationResult);
            }

            return validationResult;
        }

        /// <summary>
        /// Validates a single patient Message
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public List<MessageValidationResult> ValidateMessage(Contract.Message message)
        {
            //Initialize Result List
            var validationResult = new List<MessageValidationResult>();

            // Only the date part is used, so a message dated today is valid at any time of day.
            // The upper bound is five years from today, e.g. 2030-03-10 when today is 2025-03-10.
            var currentDate = DateTime.Now.Date;
            var effectiveMaxDate = currentDate.AddYears(5);

            //Validate Effective Date and Recurrence only for New or active messages
            if (message.MessageState == MessageState.Active)
            {
                //Validate EffectiveDate
                if ((DateTime.Now.Date.CompareTo(message.EffectiveDate.Date) > 0) ||
                    (effectiveMaxDate.CompareTo(message.EffectiveDate.Date) < 0))
                {
                    // The date fails if it is before today or after the five-year limit. Both
                    // limits are inclusive.
                    validationResult.Add(MessageValidationResult.DateRangeInvalid);
                }

                //If Recurrence is set, validate Recurrence Count
                if (message.RecurrenceInterval != MessageIntervalDays.None)
                {
                    //Validate Recurrence                    
                    if (message.RecurrenceCount < 2 || message.RecurrenceCount > 100)
                    {
                        // With recurrence on, the count must be 2 to 100 inclusive. With interval
                        // None the count is not checked.
                        validationResult.Add(MessageValidationResult.RecurrenceCountInvalid);
                    }
                }

                //For Custom message, validate the custom message length, non 8-bit
               if (message.MessageType == MessageType.CustomMessage)
                {
                    // Text that is null, empty or only whitespace is treated as empty.
                    if (string.IsNullOrEmpty(message.MessageText) || message.MessageText.Trim().Length == 0)
                    {
                        validationResult.Add(MessageValidationResult.EmptyCustomMessage);
                    }
                    else if (Encoding.UTF8.GetByteCount(message.MessageText) > 90)
                    {
                        // The limit is 90 bytes of UTF-8, not 90 characters, so non-ASCII text
                        // fails sooner. For example, 45 two-byte characters already reach the
                        // limit.
                        validationResult.Add(MessageValidationResult.CustomMessageTooBig);
                    }
                }
            }

            // Messages that are not Active are never checked, so they always return an empty list.
            return validationResult;
        }
    }
}
