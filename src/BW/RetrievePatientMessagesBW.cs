using Encore.PatientDeviceMessage.BC;
using Encore.PatientDeviceMessage.Contract;
using System.Collections.Generic;

namespace Encore.PatientDeviceMessage.BW
{
    /// <summary>
    /// Public wrapper that sends each call to a new RetrievePatientMessagesBC.
    /// </summary>
    public class RetrievePatientMessagesBW : IRetrievePatientMessages
    {
        /// <summary>
        /// Get all the Patient Messages
        /// </summary>
        /// <param name="userName">userName</param>
        /// <param name="CountryCode">countryCode</param>
        /// <param name="patientID">Patient ID</param>
        /// <returns>PatientMessageSet</returns>
        public PatientMessageSet GetPatientMessages(string userName, int CountryCode, int patientID)
        {
            var retrievePatientMessagesBC = new RetrievePatientMessagesBC();
            // Each message comes back with ExpectedEndDate already set.
            return retrievePatientMessagesBC.GetPatientMessages(userName, CountryCode, patientID);
        }

        /// <summary>
        /// Get all the Patient Messages with the given interaction id
        /// </summary>
        /// <param name="userName">userName</param>
        /// <param name="CountryCode">faking country code</param>
        /// <param name="patientID">interaction id</param>
        /// <returns>PatientMessageSet</returns>
        public PatientMessageSet GetInteractionMessages(string userName, int CountryCode, int interactionID)
        {
            var retrievePatientMessagesBC = new RetrievePatientMessagesBC();
            // The set carries the interaction looked up by ID, not the latest one for the patient.
            return retrievePatientMessagesBC.GetInteractionMessages(userName, CountryCode, interactionID);
        }

        /// <summary>
        /// Get MessageInteraction based on the interactionID
        /// </summary>
        /// <param name="interactionID">InteractionID</param>
        /// <returns>MessageInteraction</returns> 
        public MessageInteraction GetPatientMessagesInteraction(int interactionID)
        {
            var retrievePatientMessagesBC = new RetrievePatientMessagesBC();
            return retrievePatientMessagesBC.GetPatientMessagesInteraction(interactionID);
        }

        /// <summary>
        /// Get MessageInteraction for the given patient
        /// </summary>
        /// <param name="patientID">PatientID</param>
        /// <returns>MessageInteraction</returns> 
        public MessageInteraction GetPatientMessagesInteractionByPatient(int patientID)
        {
            var retrievePatientMessagesBC = new RetrievePatientMessagesBC();
            // Returns the latest interaction for the patient.
            return retrievePatientMessagesBC.GetPatientMessagesInteractionByPatient(patientID);
        }

        /// <summary>
        /// Get the active messages on the patient provided
        /// </summary>
        /// <param name="patientId">Patient ID</param>
        /// <returns>PatientMessageSet</returns>
        public PatientMessageSet GetActiveMessagesOnPatient(int patientId)
        {
            var retrievePatientMessagesBC = new RetrievePatientMessagesBC();
            // No expected end dates are computed on this path.
            return retrievePatientMessagesBC.GetActiveMessagesOnPatient(patientId);
        }        

        /// <summary>
        /// Gets the Messages Interactions' current status based on each message's current statuses (probably there was config change after last status pull)
        /// </summary>
        /// <param name="messageInteractions">Message interactions on which the current status has to be pulled</param>
        /// <returns>Message interactions with the current status</returns>
        public List<MessageInteraction> GetPatientMessagesInteractionCurrentStatus(List<MessageInteraction> currentInteractions)
        {
            var retrievePatientMessagesBC = new RetrievePatientMessagesBC();
            // The interactions given are checked again against their messages' current statuses.
            return retrievePatientMessagesBC.GetPatientMessagesInteractionCurrentStatus(currentInteractions);
        }
    }
}
