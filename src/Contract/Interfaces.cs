/*
 * Declares the contracts of the patient message components: one saves and validates message sets,
 * one changes their delivery state, deletes them and writes them to media, and one reads sets and
 * interactions back. Two data access reads, looked up through DIContext, are declared as well.
 */
using Encore.MediaController.Common;
using System;
using System.Collections.Generic;

namespace Encore.PatientDeviceMessage.Contract
{
    /// <summary>
    /// Saves and validates patient messages.
    /// </summary>
    public interface ICreatePatientMessages
    {
        /// <summary>
        /// Program prints the returned number as the interaction the set was saved under.
        /// </summary>
        int InsertPatientMessages(PatientMessageSet patientMessageSet, string deviceSerialNumber, string userName = "");
        List<MessageValidationResult> ValidatePatientMessages(List<Message> patientMessages);
        List<MessageValidationResult> ValidatePatientMessage(Message patientMessages);
    }

    /// <summary>
    /// Changes the state of patient messages and sends them to media.
    /// </summary>
    public interface IProcessPatientMessages
    {
        void AddNewInteractionForPatientMessage(MessageInteraction patientMesssages, string userName);
        void DeletePatientMessagesByPatient(int patientID, string userName);
        void UpdatePatientMessageDeliveryStatus(int interactionID, MessageStatus messageStatus, string userName = "");
        void UpdatePatientMessageDeliveryStatusByPatient(int patientID, MessageStatus messageStatus, string userName = "");
        /// <summary>
        /// The tests expect a new interaction, cancelled at deviceClearFromDownloadDate, and the
        /// earlier interaction's messages to be removed.
        /// </summary>
        void UpdateDueToDeviceClearedPatientMessages(int patientID, DateTime deviceClearFromDownloadDate, string serialNumber, int companyID);
        /// <summary>
        /// On success the tests expect the interaction's status to become Sent; when a failure
        /// status comes back, the status stays as it was.
        /// </summary>
        MediaControllerStatus SendMessagesToMedia(int patientID, PatientMessageSet messageSet, MediaDescriptor mediaDescriptor, bool keepPrescriptionOnMediaAfterDelivery);
    }

    /// <summary>
    /// Reads patient messages and their interactions.
    /// </summary>
    public interface IRetrievePatientMessages
    {
        /// <summary>
        /// CountryCode chooses the language of the returned texts: the tests read the same canned
        /// message in Swedish with 752 and in German with 276.
        /// </summary>
        PatientMessageSet GetPatientMessages(string userName, int CountryCode, int patientID);
        PatientMessageSet GetInteractionMessages(string userName, int CountryCode, int interactionID);
        MessageInteraction GetPatientMessagesInteraction(int interactionID);
        MessageInteraction GetPatientMessagesInteractionByPatient(int patientID);
        PatientMessageSet GetActiveMessagesOnPatient(int patientId);
        /// <summary>
        /// Returns the given interactions with their delivery status as it is stored now, not as it
        /// was passed in.
        /// </summary>
        List<MessageInteraction> GetPatientMessagesInteractionCurrentStatus(List<MessageInteraction> currentInteractions);
    }
}

namespace Encore.PatientDeviceMessage.Contract.Interfaces
{
    /// <summary>
    /// The reads of the patient message data access that are looked up through DIContext.
    /// </summary>
    public interface IPatientMessagesDataAccess
    {
        List<Message> GetInteractionMessages(int CountryCode, int interactionID, string userName);
        MessageInteraction GetPatientMessagesInteraction(int interactionID);
    }
}
