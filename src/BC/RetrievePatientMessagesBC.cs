using Encore.DI;
using Encore.PatientDeviceMessage.Contract;
using Encore.PatientDeviceMessage.Contract.Interfaces;
using System;
using System.Collections.Generic;
namespace Encore.PatientDeviceMessage.BC
{
    /// <summary>
    /// Business component that loads messages, interactions and expected end dates.
    /// </summary>
    public class RetrievePatientMessagesBC
    {
        /// <summary>
        /// Get all the patient messages for a given patientID
        /// </summary>
        /// <param name="userName">UserName</param>
        /// <param name="countryCode">CountryCode</param>
        /// <param name="patientID">patientID</param>
        /// <returns>List of PatientMessages</returns>
        internal Contract.PatientMessageSet GetPatientMessages(string userName, int countryCode, int patientID)
        {
            var messageSet = new Contract.PatientMessageSet();
            var patientMessagesDataAccess = new PatientMessagesDataAccess();

            //Get Message List
            var patientMessages = patientMessagesDataAccess.GetPatientMessages(countryCode, patientID, userName);

            //Optimization: Pre-Calculate Expected End dates
            if (patientMessages != null && patientMessages.Count > 0)
            {
                // End dates are computed here, so every returned message already has
                // ExpectedEndDate filled in. A null or empty list is returned without change.
                patientMessages.ForEach(item =>
                  {
                      item.ExpectedEndDate = CalculateExpectedEndDate(item.EffectiveDate.Date, (int)item.RecurrenceInterval, item.RecurrenceCount);
                  });
            }

            //Get Interaction
            var messageInteraction = patientMessagesDataAccess.GetPatientMessagesInteractionByPatient(patientID);
            // The interaction is loaded even when no messages are found, so the set can hold an
            // interaction together with null or empty messages.
            messageSet.MessageInteraction = messageInteraction;
            messageSet.Messages = patientMessages;
            return messageSet;
        }

        /// <summary>
        /// Get all the patient messages for a given patientID
        /// </summary>
        /// <param name="userName">userName</param>
        /// <param name="countryCode">countryCode</param>
        /// <param name="interactionID">interactionID</param>
        /// <returns>List of PatientMessages</returns>
        internal Contract.PatientMessageSet GetInteractionMessages(string userName, int countryCode, int interactionID)
        {
            var messageSet = new Contract.PatientMessageSet();
            // This method gets data access through the DI container, while GetPatientMessages
            // creates it directly.
            var patientMessagesDataAccess = (IPatientMessagesDataAccess)DIContext.GetObject("PatientMessagesDataAccess");
            //Get Message List
            var patientMessages = patientMessagesDataAccess.GetInteractionMessages(countryCode, interactionID, userName);

            //Optimization: Pre-Calculate Expected End dates
            if (patientMessages != null && patientMessages.Count > 0)
            {
                patientMessages.ForEach(item =>
                {
                    item.ExpectedEndDate = CalculateExpectedEndDate(item.EffectiveDate.Date, (int)item.RecurrenceInterval, item.RecurrenceCount);
                });
            }
           
            //Get Interaction                            
            var messageInteraction = patientMessagesDataAccess.GetPatientMessagesInteraction(interactionID);
            messageSet.MessageInteraction = messageInteraction;
            messageSet.Messages = patientMessages;
            return messageSet;
        }

        /// <summary>
        /// Get all the patient messages for a given patientID
        /// </summary>
        /// <param name="interactionID">InteractionID</param>
        /// <returns>MessageInteraction</returns>
        internal Contract.MessageInteraction GetPatientMessagesInteraction(int interactionID)
        {
            var patientMessagesDataAccess = (IPatientMessagesDataAccess)DIContext.GetObject("PatientMessagesDataAccess");
            //Get Interaction                            
            return patientMessagesDataAccess.GetPatientMessagesInteraction(interactionID);
        }

        /// <summary>
        /// Get the active Messages on the patient, for 'Print Report'
        /// </summary>
        /// <param name="patientID">patientID</param>
        /// <returns>Message Set</returns>
        internal Contract.PatientMessageSet GetActiveMessagesOnPatient(int patientID)
        {
            //Get the active message on the patient
            var patientMessagesDataAccess = new PatientMessagesDataAccess();
            return patientMessagesDataAccess.GetActiveMessagesOnPatient(patientID);
        }

        /// <summary>
        /// Get all the patient messages interaction (latest) for a patient
        /// </summary>
        /// <param name="patientID">patientID for which messages has to be retrieved</param>
        /// <returns>MessageInteraction</returns>
        internal Contract.MessageInteraction GetPatientMessagesInteractionByPatient(int patientID)
        {
            var patientMessagesDataAccess = new PatientMessagesDataAccess();
            return patientMessagesDataAccess.GetPatientMessagesInteractionByPatient(patientID);
        }

        /// <summary>
        /// Calculate Expected End Date from Epoch
        /// </summary>
        /// <returns>ExpectedEndDate</returns>
        internal DateTime CalculateExpectedEndDate(double epochValue, int recurrenceInterval, int recurrenceCount)
        {
            // The value is read as seconds since 1970-01-01 UTC, so the start date is in UTC.
            var startEpochValue = DateTime.UnixEpoch.AddSeconds(epochValue);
            return CalculateEndDate(startEpochValue, recurrenceInterval, recurrenceCount);
        }

        /// <summary>
        /// Create a new method with startEpochValue DateTime object directly and avoid the conversion
        /// Calculate Expected End Date from Epoch
        /// </summary>
        /// <returns>ExpectedEndDate</returns>
        internal DateTime CalculateExpectedEndDate(DateTime humanDateTimeValue, int recurrenceInterval, int recurrenceCount)
        {
            return CalculateEndDate(humanDateTimeValue, recurrenceInterval, recurrenceCount);
        }

        /// <summary>
        /// Calculates the expected end date
        /// </summary>
        /// <param name="humanDateTime"></param>
        /// <param name="recurrenceInterval"></param>
        /// <param name="recurrenceCount"></param>
        /// <returns></returns>
        private DateTime CalculateEndDate(DateTime humanDateTime, int recurrenceInterval, int recurrenceCount)
        {
            //Check for Null DateTime dBValue, i.e. DefaultDate in DB = GetDate()
            //Return default end date 1970-1-1 to use for comparison purpose
            if (humanDateTime != DateTime.MinValue)
            {
                // This is the number of seconds in one day, 86400.
                const double ScalingFactor = 24 * 3600;
                //Recurrence count in ICD starts with '0', which means originally scheduled day, followed by interval.
                var updateRecurrenceCount = recurrenceCount > 0 ? recurrenceCount + Contract.Common.AdjustRecurrenceCount : 0;
                // This is the number of recurrence days before the final interval and the extra
                // inclusive day are added.
                var expectedEndDate = recurrenceInterval * updateRecurrenceCount;

                //Calculate expected end date (RecurrenceInterval * RecurrenceCount + recurrenceInterval) * 24 * 3600 [+ 24*3600 for inclusive of current date]
                var daysInSeconds = (expectedEndDate + recurrenceInterval + 1) * ScalingFactor;

                //Add the number of seconds from desired start date which calculates the desired end date
                humanDateTime = humanDateTime.AddSeconds(daysInSeconds);
            }

            // A MinValue date is returned unchanged, and callers rely on it as a marker for an
            // empty date.
            return humanDateTime;
        }

        /// <summary>
        /// Converts a human dateTime (yyyy-mm-dd) date into EpochValue
        /// </summary>
        /// <param name="expectedEndDateTime">End Date in human readable format</param>
        /// <returns>Seconds value in EpochFormat</returns>
        internal double ConvertDateToEpoch(DateTime expectedEndDateTime)
        {
            // The subtraction does not take the input's kind into account, so a local time is
            // treated like UTC.
            return (expectedEndDateTime - DateTime.UnixEpoch).TotalSeconds;
        }

        /// <summary>
        /// Gets the Messages Interactions' current status based on each message's current statuses (probably there was config change after last status pull)
        /// </summary>
        /// <param name="messageInteractions">Message interactions on which the current status has to be pulled</param>
        /// <returns>Message interactions with the current status</returns>
        internal List<MessageInteraction> GetPatientMessagesInteractionCurrentStatus(List<MessageInteraction> currentInteractions)
        {
            var patientMessagesDataAccess = new PatientMessagesDataAccess();
            return patientMessagesDataAccess.GetPatientMessagesInteractionCurrentStatus(currentInteractions);
        }
    }
}
