using Encore.DataContainers;
using System;
using System.Collections.Generic;

namespace Encore.PatientDeviceMessage.Contract
{
    /// <summary>
    /// Values shared by the message components.
    /// </summary>
    public static class Common
    {
        /// <summary>
        /// The device counts the originally scheduled day as 0.
        /// </summary>
        public const int AdjustRecurrenceCount = -1;
    }

    /// <summary>
    /// One canned or custom message of a patient.
    /// </summary>
    public class Message
    {
        public int? MessageID { get; set; }
        public MessageType MessageType { get; set; }
        public string MessageText { get; set; }
        public MessageState MessageState { get; set; }
        public DateTime EffectiveDate { get; set; }
        public DateTime ExpectedEndDate { get; set; }
        public MessageIntervalDays RecurrenceInterval { get; set; }
        public int RecurrenceCount { get; set; }
        public bool PreemptiveMessage { get; set; }
        public List<MessageValidationResult> ValidationResults { get; set; }
    }

    /// <summary>
    /// The messages of a patient together with the interaction that saved them.
    /// </summary>
    public class PatientMessageSet
    {
        public MessageInteraction MessageInteraction { get; set; }
        public List<Message> Messages { get; set; }
    }

    /// <summary>
    /// The interaction of a patient's message set and its delivery state.
    /// </summary>
    public class MessageInteraction : InteractionData
    {
        public override InteractionType InteractionType => InteractionType.PatientMessage;
        public int InteractionCompanyID { get; set; }
        public bool ClearFactoryMessages { get; set; }
        public MessageStatus DeliveryStatus { get; set; }
        public DateTime DeliveryStateTime { get; set; }
    }

    /// <summary>
    /// The interaction recorded when a device reports that its messages were cleared.
    /// </summary>
    public class MessagesClearedOnDeviceInteraction : InteractionData
    {
        public override InteractionType InteractionType => InteractionType.MessagesClearedOnDevice;
    }
}
