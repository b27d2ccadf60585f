using Encore.MediaController.Common;
using Encore.PatientDeviceMessage.BC;
using Encore.PatientDeviceMessage.Contract;
using System;
namespace Encore.PatientDeviceMessage.BW
{
    /// <summary>
    /// Public wrapper that sends each call to a new ProcessPatientMessagesBC with no extra logic.
    /// </summary>
    public class ProcessPatientMessagesBW : IProcessPatientMessages
    {
        /// <summary>
        /// Add new Interaction for all the messages that are in draft status
        /// </summary>
        /// <param name="patientMesssages">PatientMessages</param>
        /// <param name="userName">User</param>
        public void AddNewInteractionForPatientMessage(MessageInteraction patientMesssages, string userName)
        {
            var processMessagesBC = new ProcessPatientMessagesBC();
            processMessagesBC.AddNewInteractionForPatientMessage(patientMesssages, userName);
        }

        /// <summary>
        /// Delete the patient messages for the given patient
        /// </summary>
        /// <param name="patientID">PatientID for which the messages have to be deleted</param>
        /// <param name="userName">User name for audit purpose</param>
        public void DeletePatientMessagesByPatient(int patientID, string userName)
        {
            var processMessagesBC = new ProcessPatientMessagesBC();
            processMessagesBC.DeletePatientMessagesByPatient(patientID, userName);

        }

        /// <summary>
        /// Update the Patient Message delivery status to the given MessageStatus
        /// </summary>
        /// <param name="patientID">Interaction ID for which the status has to be updated</param>
        /// <param name="messageStatus">Status to which it should be updated</param>
        /// <param name="userName">User for audit purpose</param>
        public void UpdatePatientMessageDeliveryStatus(int interactionID, MessageStatus messageStatus, string userName = "")
        {
            var processMessagesBC = new ProcessPatientMessagesBC();
            // When the caller leaves out userName, an empty string is stored as the user.
            processMessagesBC.UpdatePatientMessageDeliveryStatus(interactionID, messageStatus, userName);
        }

        public void UpdatePatientMessageDeliveryStatusByPatient(int patientID, MessageStatus messageStatus, string userName = "")
        {
            var processMessagesBC = new ProcessPatientMessagesBC();
            processMessagesBC.UpdatePatientMessageDeliveryStatusByPatient(patientID, messageStatus, userName);
        }
        /// <summary>
        /// Update the Patient Message delivery status to QueuedDeviceCleared if their effective date range (effective date, recurrence interval and count) spans  the device clear date
        /// </summary>
        /// <param name="patientID">PatientID</param>
        /// <param name="deviceClearFromDownloadDate">DeviceClearFromDownloadDate</param>
        /// <param name="serialNumber">SerialNumber</param>
        /// <param name="companyID">CompanyID</param>
        public void UpdateDueToDeviceClearedPatientMessages(int patientID, DateTime deviceClearFromDownloadDate, string serialNumber,int companyID)
        {
            var processMessagesBC = new ProcessPatientMessagesBC();
            // The device-cleared status change is made entirely in the data access layer.
            processMessagesBC.UpdateDueToDeviceClearedPatientMessages(patientID, deviceClearFromDownloadDate, serialNumber,companyID);
        }

        /// <summary>
        /// Encodes and Sends Patient Messages to Media
        /// </summary>
        /// <param name="patientID">Patient ID</param>
        /// <param name="messageSet">PatientMessages to send</param>
        /// <param name="mediaDescriptor">Media descriptor to send the patient messages to</param>
        /// <returns>Media controller status for the op</returns>
        public MediaControllerStatus SendMessagesToMedia(int patientID, PatientMessageSet messageSet, MediaDescriptor mediaDescriptor, bool keepPrescriptionOnMediaAfterDelivery)
        {
            var processMessagesBC = new ProcessPatientMessagesBC();
            // Keeping messages on the media after delivery turns off UseOnce for both written
            // settings. Failures come back as a status, not as exceptions.
            return processMessagesBC.SendMessagesToMedia(patientID, messageSet, mediaDescriptor, keepPrescriptionOnMediaAfterDelivery);
        }
    }
}
