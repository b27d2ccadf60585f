using Encore.BL.DataParsing;
using Encore.BL.Facades;
using Encore.DAL.Interface.ProductSupport;
using Encore.DataContainers;
using Encore.DI;
using Encore.Exception;
using Encore.Logger;
using Encore.MediaController;
using Encore.MediaController.Common;
using Encore.Auditor;
using Encore.PatientDeviceMessage.Contract;
using Encore.Utilities;
using Zentevik.Obtedex.TherapyDataContainers.DeviceMessaging;
using Zentevik.Obtedex.TherapyDataContainers.DeviceMessaging.CannedMessages;
using Zentevik.Obtedex.TherapyDataContainers.DeviceMessaging.CustomMessages;
using Zentevik.Obtedex.TherapyDataContainers.DeviceMessaging.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Encore.PatientDeviceMessage.BC
{
    /// <summary>
    /// Business component that encodes messages into card settings and updates delivery status. The
    /// status methods pass straight through to the data access layer.
    /// </summary>
    internal class ProcessPatientMessagesBC
    {
        /// <summary>
        /// Add new Interaction for all the messages that are in draft status
        /// </summary>
        /// <param name="patientMesssages">PatientMessages</param>
        /// <param name="userName">User</param>
        internal void AddNewInteractionForPatientMessage(MessageInteraction patientMesssages, string userName)
        {
            var patientMessagesDataAccess = new PatientMessagesDataAccess();
            patientMessagesDataAccess.AddNewInteractionForPatientMessage(patientMesssages, userName);
        }

        /// <summary>
        /// Delete the patient messages for the given patient
        /// </summary>
        /// <param name="patientID">PatientID for which the messages have to be deleted</param>
        /// <param name="userName">User name for audit purpose</param>
        internal void DeletePatientMessagesByPatient(int patientID, string userName)
        {
            var patientMessagesDataAccess = new PatientMessagesDataAccess();
            patientMessagesDataAccess.DeletePatientMessagesByPatient(patientID, userName);
        }

        /// <summary>
        /// Update the Patient Message delivery status to the given MessageStatus
        /// </summary>
        /// <param name="patientID">Interaction ID for which the status has to be updated</param>
        /// <param name="messageStatus">Status to which it should be updated</param>
        /// <param name="userName">User for audit purpose</param>
        internal void UpdatePatientMessageDeliveryStatus(int interactionID, MessageStatus messageStatus, string userName)
        {
            var patientMessagesDataAccess = new PatientMessagesDataAccess();
            patientMessagesDataAccess.UpdatePatientMessageDeliveryStatus(interactionID, messageStatus, userName);
        }

        internal void UpdatePatientMessageDeliveryStatusByPatient(int patientID, MessageStatus messageStatus, string userName)
        {
            var patientMessagesDataAccess = new PatientMessagesDataAccess();
            patientMessagesDataAccess.UpdatePatientMessageDeliveryStatusByPatient(patientID, messageStatus, userName);
        }
        /// <summary>
        /// Update the Patient Message delivery status to QueuedDeviceCleared if their effective date range (effective date, recurrence interval and count) spans  the device clear date
        /// </summary>
        /// <param name="patientID">PatientID</param>
        /// <param name="deviceClearFromDownloadDate">DeviceClearFromDownloadDate</param>
        /// <param name="serialNumber">SerialNumber</param>
        /// <param name="companyID">CompanyID</param>
        internal void UpdateDueToDeviceClearedPatientMessages(int patientID, DateTime deviceClearFromDownloadDate, string serialNumber, int companyID)
        {
            var patientMessagesDataAccess = new PatientMessagesDataAccess();
            patientMessagesDataAccess.UpdateDueToDeviceClearedPatientMessages(patientID, deviceClearFromDownloadDate, serialNumber, companyID);
        }

        /// <summary>
        /// Encodes and Sends Patient Messages to Media
        /// </summary>
        /// <param name="patientId">Patient ID</param>
        /// <param name="messageSet">PatientMessages to send</param>
        /// <param name="mediaDescriptor">Media descriptor to send the patient messages to</param>
        /// <returns>Media controller status for the op</returns>
        internal MediaControllerStatus SendMessagesToMedia(int patientId, PatientMessageSet messageSet, MediaDescriptor mediaDescriptor, bool keepMessagesOnMediaAfterDelivery)
        {
            // The starting status is an error value. If the media controller cannot be created,
            // the method returns this error and nothing is written.
            var encoder_status = MediaControllerStatus.ErrorEncodingConfigPacket;
            var settings = new List<Setting>();
            try
            {
                //Get List of Canned Messages from Message Set
                var cannedMessagePacket = MapMessageSetToCannedMessagePacket(messageSet.Messages.Where(
                    x => x.MessageState == MessageState.Active && x.MessageType == MessageType.CannedMessage).ToList(), 
                    messageSet.MessageInteraction.InteractionCompanyID, 
                    messageSet.MessageInteraction.ClearFactoryMessages);

                //Get List of CustomMessage from Message Set
                var customMessagePacket = MapMessageSetToCustomMessagePacket(messageSet.Messages.Where(
                    x => x.MessageState == MessageState.Active && x.MessageType == MessageType.CustomMessage).ToList());

                // The cast assumes Encode returns a List<byte>. Any other type throws here and is
                // handled by the outer catch.
                var cannedMessagePayload = (List<byte>)cannedMessagePacket.Encode();
                // A null setting comes back if the payload is empty or encoding fails, and it is
                // still added to the list sent to WriteSettings.
                Setting setUpMessageSetting = GetMediaControllerSettingFromPayload(cannedMessagePayload, MediaControllerSettingType.CannedPatientMessages, patientId, keepMessagesOnMediaAfterDelivery);
                settings.Add(setUpMessageSetting);

                var customMessagePayload = (List<byte>)customMessagePacket.Encode();
                Setting customMessageSetting = GetMediaControllerSettingFromPayload(customMessagePayload, MediaControllerSettingType.CustomPatientMessages, patientId, keepMessagesOnMediaAfterDelivery);
                settings.Add(customMessageSetting);

                MediaController.MediaController mediaController;
                try
                {
                    // This step has its own catch so that a controller startup failure gets its
                    // own log message. The service hint in that message describes this case.
                    mediaController = MediaController.MediaController.Factory();
                }
                catch (EncoreNetException ex)
                {
                    Log.LogError("Error initializing the MediaController. Please check that the Smart Card Windows service is running.", ex, MethodBase.GetCurrentMethod().DeclaringType);
                    return encoder_status;
                }

                // Both the canned and the custom settings are written in one call to the chosen
                // media.
                encoder_status = mediaController.WriteSettings(mediaDescriptor.MediaID, settings, true);

                // Status is set to Sent and the audit entry is recorded only after a successful
                // write. A failed write leaves the stored status unchanged.
                if (encoder_status == MediaControllerStatus.DeviceOperationIsSuccess)
                {

                    // Sent is recorded under the current security identity rather than a user name
                    // from the caller.
                    UpdatePatientMessageDeliveryStatus(messageSet.MessageInteraction.InteractionID, MessageStatus.Sent, SecurityFacade.CurrentIdentity.Name);
                    //Audit the status update
                    AuditBL.LogAudit(UserAction.PatientMessageDelivery,
                        PatientManagementFacade.GetPatientCompanyID(messageSet.MessageInteraction.PatientID),
                        OfficeManagementFacade.GetOfficeIdByUserIdForAuditLogging(SecurityFacade.CurrentIdentity.UserID),
                        0,
                        messageSet.MessageInteraction.PatientID,
                        string.Empty);
                }
            }
            catch (System.Exception ex)
            {
                // Any other failure, including in the database update or audit after a successful
                // write, is logged and reported as an encoding error. The caller cannot tell these
                // cases apart.
                Log.LogError("Error sending messages to card.", ex, MethodBase.GetCurrentMethod().DeclaringType);
                return MediaControllerStatus.ErrorEncodingConfigPacket;
            }

            return encoder_status;
        }

        /// <summary>
        /// Method to map a list of CannedMessages to CannedMessagePacket and encode a canned message packet
        /// </summary>
        /// <param name="cannedMessages">CannedMessages</param>
        /// <returns>CannedMessagePacket encoded</returns>
        internal static CannedMessagePacket MapMessageSetToCannedMessagePacket(List<Message> cannedMessages, int companyId, bool clearFactoryMessages)
        {
        	// Settings are built per message in this order: date first, then the optional
        	// repetition. The ID and control settings are passed separately to the constructor.
        	CannedMessagePacket messagePacket;
        	//Construct a list of message templates
            var cannedMessagesList = new List<BaseMessage>();
            // An empty list still produces a packet, with a global count of zero.
            foreach (var message in cannedMessages)
            {
                //Initialize a message setting list
                var settingsList = new List<BaseSetting>();
                
                // EffectiveDate and Expiration
                var dateTimeSetting = new DateTimeSetting(Conversions.DateTimeToCtimeStructure(message.EffectiveDate));
                settingsList.Add(dateTimeSetting);

                //Recurrence Setting
                if (message.RecurrenceInterval != MessageIntervalDays.None)
                {
                    // The interval enum's numeric value is sent as its unsigned number, and so is
                    // the count. Negative values would wrap around.
                    var repetitionSetting = new RepetitionSetting((uint)message.RecurrenceInterval, (uint)message.RecurrenceCount);
                    settingsList.Add(repetitionSetting);
                }

                //MessageID Setting
                var idSetting = new MessageTemplateIDSetting(message.MessageID.Value);

                //Preemptive
                var preemptiveSetting = new CannedMessageControlSetting(message.PreemptiveMessage);

                //ConstructMessage
                var newMessage = new CannedMessage(idSetting, preemptiveSetting, settingsList);
                cannedMessagesList.Add(newMessage);
            }

            // The company's country date format goes into the global setting, so the device shows
            // dates the way that country expects.
            var dai = (ICompanyDataAccess)DIContext.GetObject("ProductSupport.CompanyDataAccess");
            DateTimeFormat companyDateTimeFormat = dai.GetCountryDateTimeFormatByCompanyID(companyId);
            //Encode Canned Setting Packet
            var globalSetting = new GlobalControlSetting(companyDateTimeFormat, (uint)cannedMessagesList.Count);
            
            // Only when ClearFactoryMessages is set does the packet carry the
            // erase-factory-messages setting.
            if (clearFactoryMessages)
            {
            	messagePacket = new CannedMessagePacket(globalSetting, new EraseFactoryMessagesSetting(), cannedMessagesList);
            }
            else
            {
            	messagePacket = new CannedMessagePacket(globalSetting, cannedMessagesList);
            }

            return messagePacket;
        }

        /// <summary>
        /// Method to map a list of CustomMessages to CustomMessagePacket and encode a custom message packet
        /// </summary>
        /// <param name="customMessages">CustomMessages</param>
        /// <returns>CustomMessagePacket encoded</returns>
        internal static CustomMessagePacket MapMessageSetToCustomMessagePacket(List<Message> customMessages)
        {
            //Construct a list of message templates
            var customMessagesList = new List<BaseMessage>();
            // Custom messages are built like canned ones, but with a message text setting and no
            // template ID.
            foreach (var message in customMessages)
            {
                //Initialize a message setting list
                var settingsList = new List<BaseSetting>();

                // EffectiveDate and Expiration
                var dateTimeSetting = new DateTimeSetting(Conversions.DateTimeToCtimeStructure(message.EffectiveDate));
                settingsList.Add(dateTimeSetting);

                //Recurrence Setting
                if (message.RecurrenceInterval != MessageIntervalDays.None)
                {
                    var repetitionSetting = new RepetitionSetting((uint)message.RecurrenceInterval, (uint)message.RecurrenceCount);
                    settingsList.Add(repetitionSetting);
                }

                //Message Control
                var customMessageControl = new CustomMessageControlSetting();

                //Message Text
                var messageTextSetting = new MessageTextSetting(message.MessageText);

                //ConstructMessage
                var newMessage = new CustomMessage(customMessageControl, messageTextSetting, settingsList);
                customMessagesList.Add(newMessage);                
            }
            
            //Encode Custom Setting Packet
            var globalSetting = new NumberOfMessagesSetting(customMessagesList.Count);
            // The count setting uses the list length, so it always matches the number of messages
            // in the packet.
            var messagePacket = new CustomMessagePacket(globalSetting, customMessagesList);

            return messagePacket;
        }

        /// <summary>
        /// Takes a list of integer values and uses the TherapyServices to encode the values
        /// Takes that value and creates a patient datum for the card
        /// </summary>
        /// <param name="messagePayload"></param>
        /// <param name="messageType"></param>
        /// <param name="patientId"></param>
        /// <returns></returns>
        private static Setting GetMediaControllerSettingFromPayload(List<byte> messagePayload, MediaControllerSettingType messageType, int patientId, bool keepMessagesOnMediaAfterDelivery)
        {
            //Initialize Outputs
            int newConfigId = -1;
            // Both outputs start with placeholder values and are filled by reference from the
            // encoder. They are only used once encoding succeeds.
            List<byte> encoded_config = null;

            //Check for empty value
            if (messagePayload != null && messagePayload.Count > 0)
            {
                // An empty payload never reaches the encoder. It is logged and returns null, the
                // same as an encoding failure.
                if (!DataEncodeDecode.EncodeMessagesIntoUDFSetConfigPacket(messagePayload, messageType, patientId, ref encoded_config, ref newConfigId))
                {
                    Log.LogError("Unknown error occured while encoding messages in to set config packet, method returned false", MethodBase.GetCurrentMethod().DeclaringType);
                    return null;
                }
            }
            else
            {
                Log.LogError("Unknown error, Set config payload is null", MethodBase.GetCurrentMethod().DeclaringType);
                return null;
            }

            //construct Setting
            var setting = new Setting { Type = messageType };
            // The encoder can return true and still leave the packet null. That case is also
            // treated as a failure.
            if (encoded_config != null)
            {
                setting.Value = encoded_config.ToArray();
                // UseOnce is the opposite of keeping messages on the media. When keep is false,
                // the setting is written for a single use.
                setting.UseOnce = !keepMessagesOnMediaAfterDelivery;
                setting.ConfigID = newConfigId;
            }
            else
            {
                Log.LogError("Unknown error occured while encoding messages in to set config packet, pacekt was null", MethodBase.GetCurrentMethod().DeclaringType);
                return null;
            }

            return setting;
        }
    }
}
