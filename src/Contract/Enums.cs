namespace Encore.PatientDeviceMessage.Contract
{
    /// <summary>
    /// Kind of a patient message; stored as MessageTypeID.
    /// </summary>
    public enum MessageType
    {
        CannedMessage = 1,
        CustomMessage = 2
    }

    /// <summary>
    /// State of a patient message; the Active bit is read into it and written from it.
    /// </summary>
    public enum MessageState
    {
        Inactive = 0,
        Active = 1
    }

    /// <summary>
    /// Recurrence interval of a message. Each value is its number of days.
    /// </summary>
    public enum MessageIntervalDays
    {
        None = 0,
        Daily = 1,
        Weekly = 7
    }

    /// <summary>
    /// Delivery state of a message interaction; stored as DeliveryStateID.
    /// </summary>
    public enum MessageStatus
    {
        Draft = 0,
        Queued = 1,
        Sent = 2,
        MessageCancelled = 3
    }

    /// <summary>
    /// A rule that a message fails in validation.
    /// </summary>
    public enum MessageValidationResult
    {
        DateRangeInvalid,
        RecurrenceCountInvalid,
        EmptyCustomMessage,
        CustomMessageTooBig
    }
}
