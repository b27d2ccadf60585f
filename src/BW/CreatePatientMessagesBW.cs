using Encore.PatientDeviceMessage.BC;
using Encore.PatientDeviceMessage.Contract;
using System.Collections.Generic;
namespace Encore.PatientDeviceMessage.BW
{
    /// <summary>
    /// Public wrapper that sends each call to a new CreatePatientMessagesBC.
    /// </summary>
    public class CreatePatientMessagesBW : ICreatePatientMessages
    {
        /// <summary>
        /// Inserts patient messages for a given patientID
        /// </summary>
        /// <param name="patientMessageSet">PatientMessages to be inserted</param>
        /// <param name="deviceSerialNumber">DeviceSerialNumber</param>
        /// <param name="userName">UserName</param>
        /// <returns></returns>
        public int InsertPatientMessages(Contract.PatientMessageSet patientMessageSet, string deviceSerialNumber, string userName = "")
        {
            var createMessageBC = new CreatePatientMessagesBC();
            // The transaction, rollback and rethrow all happen in the business component.
            // Exceptions reach the caller unchanged.
            return createMessageBC.InsertPatientMessages(patientMessageSet, deviceSerialNumber, userName);
        }

        /// <summary>
        /// Validate the Lis of Patient Messages
        /// </summary>
        /// <param name="patientMessages">list of Patient Messages</param>
        /// <returns>List of MessageValidationResult</returns>
        public List<MessageValidationResult> ValidatePatientMessages(List<Message> patientMessages)
        {
            var createMessageBC = new CreatePatientMessagesBC();
            // Each message's ValidationResults is also set, not only the returned list.
            return createMessageBC.ValidatePatientMessages(patientMessages);
        }

        /// <summary>
        /// Validate a Patient Messages
        /// </summary>
        /// <param name="patientMessages">Individual Patient Messages</param>
        /// <returns>List of MessageValidationResult</returns>
        public List<MessageValidationResult> ValidatePatientMessage(Message patientMessages)
        {            
            var createMessageBC = new CreatePatientMessagesBC();
            // The result is an empty list for any message that is not Active.
            return createMessageBC.ValidateMessage(patientMessages);
        }
    }
}
