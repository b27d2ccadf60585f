/*
 * Reads and writes patient device message data by calling stored procedures on the DBEncore
 * connection inherited from DALBase. Read methods build Message, MessageInteraction, ConfigWork or
 * PatientMessageSet objects from data reader rows and output parameters. Write methods send scalar
 * or table-valued parameters and copy generated IDs back onto the objects passed in. Entry points
 * that change data wrap private helpers such as AddInteraction, QueueModemMessages and
 * DeletePatientMessages in BeginTransaction and CommitTransaction, and each method disconnects in
 * a finally block whether it succeeds or throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Encore.PatientDeviceMessage.Contract;
using Encore.Utilities;
using Encore.Logger;
using Encore.Exception;
using Encore.SqlServer.Contract;
using Encore.DataContainers;
using Encore.PatientDeviceMessage.Contract.Interfaces;
using Encore.DataContainers.RDAS;

namespace Encore.PatientDeviceMessage
{
    /// <summary>
    /// Data Access for all patient device messaging
    /// </summary>
    public class PatientMessagesDataAccess : DALBase, IPatientMessagesDataAccess
    {
        #region Interactions

        /// <summary>
        /// Inserts a new interaction for patient message data
        /// </summary>
        /// <param name="messageInteraction">Interaction for the message interaction</param>
        /// <param name="username">User Name</param>
        /// <returns>The message interaction with its new interaction ID</returns>
        internal MessageInteraction AddNewInteractionForPatientMessage(MessageInteraction messageInteraction, string username)
        {
            // Only AddInteraction runs inside this transaction. If it throws, CommitTransaction is
            // skipped and the exception reaches the caller, while the finally block still
            // disconnects.
            try
            {
                // Begin transaction
                DBEncore.BeginTransaction();

                //Log interation to Encore
                AddInteraction(messageInteraction, username);

                // Commit transaction
                DBEncore.CommitTransaction();
            }
            finally
            {
                // Disconnect
                DBEncore.Disconnect();
            }

            // The object passed in is the one returned. AddInteraction has already written the new
            // InteractionID and InteractionGUID onto it, so the caller's reference and the return
            // value hold the same data.
            return messageInteraction;
        }

        #endregion

        #region RDAS methods
        /// <summary>
        /// Calls to Encore to Get the Modem Queue Request from the Modem Queue database
        /// </summary>
        /// <param name="companyId">Company ID</param>
        /// <param name="deviceSerialNumber">Device Serial Number</param>
        /// <returns>ConfigWork Modem Queue Requests from Modem Queue table</returns>
        internal IList<ConfigWork> GetModemQueueRequests(int companyId, string deviceSerialNumber)
        {
            // The list starts empty, so a device with no queued rows yields an empty list rather
            // than null.
            List<ConfigWork> configWork = new List<ConfigWork>();
            try
            {
                // Each row of GetModemQueue names one piece of queued work by its queue type and a
                // reference ID. QueueModemMessages inserts that reference ID as the interaction
                // ID.
                using (ISqlCommandWrapper command = this.DBEncore.CreateCommand("GetModemQueue"))
                {
                    // The company ID is sent as SmallInt, so values outside -32768..32767 cannot
                    // be passed through this parameter.
                    command.AddInParameter("@CompanyID", SqlDbType.SmallInt, companyId);
                    command.AddInParameter("@DeviceSerialNumber", SqlDbType.NVarChar, deviceSerialNumber);

                    using (IDataReader dataReader = this.DBEncore.GetDataReader(command))
                    {
                        // One ConfigWork is built per row, in the order the procedure returns
                        // them.
                        while (dataReader.Read())
                        {
                            ConfigWork nextConfigWork = new ConfigWork();
                            // The integer cast to ConfigTypes does not validate. A type ID with no
                            // matching enum member becomes an unnamed enum value instead of
                            // raising an error.
                            nextConfigWork.Type = (ConfigTypes)Utility.GetSafeInt(dataReader["ModemQueueTypeID"]);                            
                            nextConfigWork.ReferenceId = Utility.GetSafeInt(dataReader["ReferenceID"]);

                            configWork.Add(nextConfigWork);
                        }
                    }
                }
            }
            finally
            {
                // The using blocks have already disposed the reader and the command by the time
                // Disconnect runs here.
                DBEncore.Disconnect();
            }

            return configWork;
        }
        #endregion


        #region Messages Retrieval

        /// <summary>
        /// Gets the messages for a patient
        /// </summary>
        /// <param name="patientID">Patient ID</param>        
        /// <returns>List of Patient Messages with Message Details</returns>
        internal List<Message> GetPatientMessages(int CountryCode, int patientID, string userName)
        {
            // The list stays empty when the patient has no messages, and the caller receives it as
            // is.
            List<Message> patientMessageSet = new List<Message>();
            try
            {
                // The inner try turns any failure into a DataAccessException that keeps the
                // original as its inner exception. This covers command creation, parameter
                // binding, reading and field mapping. The outer finally disconnects after that
                // wrapping.
                try
                {
                    using (ISqlCommandWrapper command = this.DBEncore.CreateCommand("[pdm].[GetPatientMessagesByPatient]"))
                    {
                        command.AddInParameter("@UserName", SqlDbType.NVarChar, userName);
                        // The country code is sent as the @NumericCode parameter, typed SmallInt.
                        command.AddInParameter("@NumericCode", SqlDbType.SmallInt, CountryCode);
                        command.AddInParameter("@PatientID", SqlDbType.Int, patientID);

                        using (IDataReader dataReader = this.DBEncore.GetDataReader(command))
                        {
                            while (dataReader.Read())
                            {
                                Message message = new Message();
                                // MessageTypeID is cast straight to MessageType, with no check
                                // that the value is defined.
                                message.MessageType = (MessageType)Utility.GetSafeInt(dataReader["MessageTypeID"]);
                                message.MessageID = Utility.GetSafeInt(dataReader["MessageID"]);
                                message.MessageText = Utility.GetSafeString(dataReader["MessageText"]);
                                // The Active bit collapses to two states: true gives
                                // MessageState.Active and false gives MessageState.Inactive.
                                message.MessageState = Utility.GetSafeBoolean(dataReader["Active"]) ? MessageState.Active : MessageState.Inactive;
                                message.EffectiveDate = Utility.GetSafeDateTime(dataReader["EffectiveDate"]);
                                // The stored interval is cast unchecked to MessageIntervalDays, so
                                // it must match one of that enum's integer values to have a name.
                                message.RecurrenceInterval = (MessageIntervalDays)Utility.GetSafeInt(dataReader["RecurrenceInterval"]);
                                message.RecurrenceCount = Utility.GetSafeInt(dataReader["RecurrenceCount"]);
                                message.PreemptiveMessage = Utility.GetSafeBoolean(dataReader["PreemptiveMessage"]);

                                patientMessageSet.Add(message);
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // GetInteractionMessages uses the same text, so the message alone does not
                    // tell the two retrievals apart. The inner exception does.
                    throw new DataAccessException("DB - Could not retrieve patient message.", ex);
                }
            }
            finally
            {
                DBEncore.Disconnect();
            }

            return patientMessageSet;
        }

        /// <summary>
        /// Gets the messages for a Interaction
        /// </summary>
        /// <param name="CountryCode">Country Id</param>
        /// <param name="interactionID">interactionID</param>
        /// <param name="userName">userName</param>
        /// <returns>List of Patient Messages with Message Details</returns>
        public List<Message> GetInteractionMessages(int CountryCode, int interactionID, string userName)
        {
            // This method maps columns exactly as GetPatientMessages does. The rows come from a
            // procedure keyed by interaction ID instead of patient ID.
            List<Message> patientMessageSet = new List<Message>();
            try
            {
                try
                {
                    // The user name and country code are sent along with the interaction ID,
                    // matching the parameter set of the by-patient retrieval.
                    using (ISqlCommandWrapper command = this.DBEncore.CreateCommand("[pdm].[GetPatientMessagesByInteraction]"))
                    {
                        command.AddInParameter("@UserName", SqlDbType.NVarChar, userName);
                        command.AddInParameter("@NumericCode", SqlDbType.SmallInt, CountryCode);
                        command.AddInParameter("@InteractionID", SqlDbType.Int, interactionID);

                        using (IDataReader dataReader = this.DBEncore.GetDataReader(command))
                        {
                            while (dataReader.Read())
                            {
                                Message message = new Message();
                                message.MessageType = (MessageType)Utility.GetSafeInt(dataReader["MessageTypeID"]);
                                message.MessageID = Utility.GetSafeInt(dataReader["MessageID"]);
                                message.MessageText = Utility.GetSafeString(dataReader["MessageText"]);
                                message.MessageState = Utility.GetSafeBoolean(dataReader["Active"]) ? MessageState.Active : MessageState.Inactive;
                                message.EffectiveDate = Utility.GetSafeDateTime(dataReader["EffectiveDate"]);
                                message.RecurrenceInterval = (MessageIntervalDays)Utility.GetSafeInt(dataReader["RecurrenceInterval"]);
                                message.RecurrenceCount = Utility.GetSafeInt(dataReader["RecurrenceCount"]);
                                message.PreemptiveMessage = Utility.GetSafeBoolean(dataReader["PreemptiveMessage"]);

                                patientMessageSet.Add(message);
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // Any failure inside the inner try, including an invalid cast while mapping,
                    // comes out as this DataAccessException.
                    throw new DataAccessException("DB - Could not retrieve patient message.", ex);
                }
            }
            finally
            {
                DBEncore.Disconnect();
            }

            return patientMessageSet;
        }

        /// <summary>
        /// Gets the message interaction of a patient
        /// </summary>
        /// <param name="patientID">Patient ID</param>        
        /// <returns>Patient Messages Interaction</returns>
        internal MessageInteraction GetPatientMessagesInteractionByPatient(int patientID)
        {
            // The object is created up front, so fields this procedure does not return keep their
            // defaults, for example CreatedByPersonID and InteractionTime.
            MessageInteraction messageInteraction = new MessageInteraction();

            try
            {
                using (ISqlCommandWrapper command = this.DBEncore.CreateCommand("[pdm].[GetPatientMessageInteractionByPatient]"))
                {
                    command.AddInParameter("@PatientID", SqlDbType.Int, patientID);
                    // These locals only seed the initial values of the output parameters. They are
                    // value types and never change, so the results are read back through
                    // GetParameterValue.
                    int clearFactoryMessages = 0;
                    int deliveryState = 0;
                    int patientMessageInteractionID = 0;

                    // The initial value is the InteractionID of a freshly constructed
                    // MessageInteraction. The procedure supplies the real ID as output.
                    command.AddOutParameter("@InteractionID", SqlDbType.Int, messageInteraction.InteractionID);
                    command.AddOutParameter("@ClearFactoryMessages", SqlDbType.Int, clearFactoryMessages);
                    command.AddOutParameter("@DeliveryStateID", SqlDbType.Int, deliveryState);
                    command.AddOutParameter("@PatientMessageInteractionID", SqlDbType.Int, patientMessageInteractionID);
                    command.AddOutParameter("@DeliveryStateTime", SqlDbType.DateTime);

                    // No result set is read. Every value comes back through the output parameters
                    // once the command has run.
                    this.DBEncore.ExecuteNonQuery(command);

                    messageInteraction.InteractionID = Utility.GetSafeInt(command.GetParameterValue("@InteractionID"));
                    // ClearFactoryMessages comes back as an Int output and is turned into a bool
                    // by Utility.GetSafeBoolean.
                    messageInteraction.ClearFactoryMessages = Utility.GetSafeBoolean(command.GetParameterValue("@ClearFactoryMessages"));
                    // The delivery state ID is cast unchecked to MessageStatus.
                    messageInteraction.DeliveryStatus = (MessageStatus)Utility.GetSafeInt(command.GetParameterValue("@DeliveryStateID"));
                    messageInteraction.DeliveryStateTime = Utility.GetSafeDateTime(command.GetParameterValue("@DeliveryStateTime"));
                    messageInteraction.PatientID = patientID;
                    // The company ID is taken from the data access object's CompanyID, not from
                    // the database row.
                    messageInteraction.InteractionCompanyID = this.CompanyID;
                }
            }
            finally
            {
                DBEncore.Disconnect();
            }

            return messageInteraction;
        }

        /// <summary>
        /// Loads one interaction header by its ID using output parameters only. PatientID, creator
        /// and times therefore all come from the procedure, while the company comes from this
        /// object.
        /// </summary>
        public MessageInteraction GetPatientMessagesInteraction(int interactionID)
        {
            MessageInteraction messageInteraction = new MessageInteraction();

            try
            {
                using (ISqlCommandWrapper command = this.DBEncore.CreateCommand("[pdm].[GetPatientMessageInteraction]"))
                {
                    // The interaction ID is the only input. Everything else on the returned object
                    // is output or copied from this instance.
                    command.AddInParameter("@InteractionID", SqlDbType.Int, interactionID);
                    
                    int clearFactoryMessages = 0;
                    int deliveryState = 0;
                    int patientMessageInteractionHistoryID = 0;

                    command.AddOutParameter("@ClearFactoryMessages", SqlDbType.Int, clearFactoryMessages);
                    command.AddOutParameter("@DeliveryStateID", SqlDbType.Int, deliveryState);
                    command.AddOutParameter("@PatientMessageInteractionHistoryID", SqlDbType.Int, patientMessageInteractionHistoryID);
                    // DeliveryStateTime, PatientID, InteractionTime and CreatedBy are declared
                    // without a seed value. Their types alone describe what the procedure hands
                    // back.
                    command.AddOutParameter("@DeliveryStateTime", SqlDbType.DateTime);
                    command.AddOutParameter("@PatientID", SqlDbType.Int);
                    command.AddOutParameter("@InteractionTime", SqlDbType.DateTime);
                    command.AddOutParameter("@CreatedBy", SqlDbType.Int);

                    // The procedure must set these outputs before any of them are read back.
                    this.DBEncore.ExecuteNonQuery(command);

                    // The procedure returns no InteractionID output, so the ID is copied from the
                    // argument.
                    messageInteraction.InteractionID = interactionID;
                    messageInteraction.ClearFactoryMessages = Utility.GetSafeBoolean(command.GetParameterValue("@ClearFactoryMessages"));
                    messageInteraction.DeliveryStatus = (MessageStatus)Utility.GetSafeInt(command.GetParameterValue("@DeliveryStateID"));
                    messageInteraction.DeliveryStateTime = Utility.GetSafeDateTime(command.GetParameterValue("@DeliveryStateTime"));
                    messageInteraction.PatientID = Utility.GetSafeInt(command.GetParameterValue("@PatientID"));
                    messageInteraction.InteractionCompanyID = this.CompanyID;
                    // The creator comes back as the CreatedBy output and is stored as
                    // CreatedByPersonID.
                    messageInteraction.CreatedByPersonID = Utility.GetSafeInt(command.GetParameterValue("@CreatedBy"));
                    messageInteraction.InteractionTime = Utility.GetSafeDateTime(command.GetParameterValue("@InteractionTime"));
                }


            }
            finally
            {
                DBEncore.Disconnect();
            }

            return messageInteraction;
        }

        /// <summary>
        /// Returns a patient's active messages together with the interaction header they belong to.
        /// Rows come from the result set, and the interaction fields come from output parameters of
        /// the same call.
        /// </summary>
        internal PatientMessageSet GetActiveMessagesOnPatient(int patientID)
        {
            PatientMessageSet patientMessageSet = new PatientMessageSet();
            MessageInteraction messageInteraction = new MessageInteraction();
            List<Message> messages = new List<Message>();

            try
            {
                // A single call produces both the message rows and three output parameters: the
                // clear-factory flag, the company and the interaction ID.
                using (ISqlCommandWrapper command = this.DBEncore.CreateCommand("[pdm].[GetActiveDeviceMessagesByPatient]"))
                {
                    command.AddInParameter("@PatientID", SqlDbType.Int, patientID);
                    command.AddOutParameter("@ClearFactoryMessages", SqlDbType.Bit);
                    command.AddOutParameter("@CompanyID", SqlDbType.Int);
                    command.AddOutParameter("@InteractionID", SqlDbType.Int);

                    // Output parameter values from a data reader become available only after the
                    // reader is closed. That is why the GetParameterValue reads come after this
                    // using block.
                    using (IDataReader dataReader = this.DBEncore.GetDataReader(command))
                    {
                        while (dataReader.Read())
                        {
                            Message message = new Message();
                            // Here MessageID is taken from the DeviceIdentifierID column, unlike
                            // the other retrievals, which read a MessageID column.
                            message.MessageID = Utility.GetSafeInt(dataReader["DeviceIdentifierID"]);
                            message.EffectiveDate = Utility.GetSafeDateTime(dataReader["EffectiveDate"]);
                            message.RecurrenceInterval = (MessageIntervalDays)Utility.GetSafeInt(dataReader["RecurrenceInterval"]);
                            // The stored count is shifted by Common.AdjustRecurrenceCount. A
                            // stored count of 3 reaches the caller as 3 plus that constant.
                            message.RecurrenceCount = Utility.GetSafeInt(dataReader["RecurrenceCount"]) + Common.AdjustRecurrenceCount;
                            message.PreemptiveMessage = Utility.GetSafeBoolean(dataReader["PreemptiveMessage"]);
                            message.MessageState = Utility.GetSafeBoolean(dataReader["Active"]) ? MessageState.Active : MessageState.Inactive;
                            message.MessageText = Utility.GetSafeString(dataReader["MessageText"]);
                            message.MessageType = (MessageType)Utility.GetSafeInt(dataReader["MessageTypeID"]);

                            messages.Add(message);
                        }
                    }

                    // The company here comes from the procedure's @CompanyID output rather than
                    // from this object's CompanyID.
                    messageInteraction.ClearFactoryMessages = Utility.GetSafeBoolean(command.GetParameterValue("@ClearFactoryMessages"));
                    messageInteraction.InteractionCompanyID = Utility.GetSafeInt(command.GetParameterValue("@CompanyID"));
                    messageInteraction.InteractionID = Utility.GetSafeInt(command.GetParameterValue("@InteractionID"));
                    // The patient ID is copied from the argument, because the procedure does not
                    // return it.
                    messageInteraction.PatientID = patientID;
                }

                // The set is filled only after the command has finished. An exception leaves the
                // method without returning a partial set.
                patientMessageSet.Messages = messages;
                patientMessageSet.MessageInteraction = messageInteraction;
            }
            finally
            {
                DBEncore.Disconnect();
            }

            return patientMessageSet;
        }

        /// <summary>
        /// Refreshes DeliveryStatus in place on the objects in the list given and returns that same
        /// list. Only interactions with rows in the delivery state history are changed.
        /// </summary>
        internal List<MessageInteraction> GetPatientMessagesInteractionCurrentStatus(List<MessageInteraction> currentInteractions)
        {
            // IDs are taken in list order, and any duplicates are passed to the database
            // unchanged.
            List<int> newInteractionIds = currentInteractions.Select(item => item.InteractionID).ToList();


            try
            {
                // The IDs become a DataTable with an InteractionID column. It is sent in one call
                // as a table-valued parameter instead of one query per interaction.
                DataTable tblNewInteractions = Utility.GetTableFromIDS(newInteractionIds, "udtInteractions", "InteractionID");

                using (ISqlCommandWrapper command = this.DBEncore.CreateCommand("[pdm].[GetDeliveryStateHistoryByInteraction]"))
                {
                    // The SQL type name given here, dbo.udtInteractions, must match a user-defined
                    // table type known to the database.
                    command.AddInParameter("@udtInteractions", "dbo.udtInteractions", tblNewInteractions);

                    using (var dr = this.DBEncore.GetDataReader(command))
                    {
                        // Each history row updates the matching interaction. If several rows share
                        // an ID, the last one read wins: rows for ID 7 with states 1 and then 3
                        // leave status 3.
                        while (dr.Read())
                        {
                            // First throws InvalidOperationException when a returned InteractionID
                            // has no object in the input list. With duplicate IDs in the input,
                            // only the first matching object is updated.
                            MessageInteraction first = currentInteractions.First(item => item.InteractionID == Utility.GetSafeInt(dr["InteractionID"]));
                            if (first != null)
                            {
                                // The state ID is cast unchecked to MessageStatus.
                                first.DeliveryStatus = (MessageStatus)Utility.GetSafeInt(dr["DeliveryStateID"]);
                            }
                        }
                    }
                }
            }
            finally
            {
                DBEncore.Disconnect();
            }

            // The returned list is the same instance that was passed in, now holding the updated
            // statuses.
            return currentInteractions;
        }

        #endregion
        #region InteractionOperations

        /// <summary>
        /// Queues a message to be sent to the device
        /// </summary>
        /// <param name="messageInteraction">Interaction of the message to be sent</param>
        /// <param name="configType">configType</param>
        /// <param name="deviceSerialNumber">deviceSerialNumber</param>
        internal void QueueModemSendPatientMessage(MessageInteraction messageInteraction, ConfigTypes configType, string deviceSerialNumber)
        {
            // The queue insert runs inside this transaction. If it throws, CommitTransaction is
            // skipped and the exception propagates.
            try
            {
                // Begin transaction
                this.DBEncore.BeginTransaction();
                
                //Classify communication method and queue device in specific queue table
                this.QueueModemMessages(messageInteraction, configType, deviceSerialNumber);
                
                // Commit transaction
                this.DBEncore.CommitTransaction();
            }
            finally
            {
                // Disconnect runs whether or not the commit was reached.
                DBEncore.Disconnect();
            }
        }


        /// <summary>
        /// Deletes all current patient messages of a patient
        /// </summary>
        internal void DeletePatientMessagesByPatient(int patientID, string userName)
        {
            // The delete is wrapped in a transaction so it is committed as one unit of work.
            try
            {
                // Begin transaction
                DBEncore.BeginTransaction();

                // DeletePatientMessages is the helper also used by
                // UpdateDueToDeviceClearedPatientMessages. There it runs inside a larger
                // transaction.
                this.DeletePatientMessages(patientID, userName);

                // Commit transaction
                DBEncore.CommitTransaction();
            }
            finally
            {
                // Disconnect
                DBEncore.Disconnect();
            }
        }

        #endregion

        #region Modem Queue Delete Methods

        /// <summary>
        /// Inserts a Modem Queue event for the message interaction.
        /// </summary>
        /// <param name="messageInteraction">messageInteraction</param>
        /// <param name="configType">configType</param>
        /// <param name="deviceSerialNumber">deviceSerialNumber</param>
        private void QueueModemMessages(MessageInteraction messageInteraction, ConfigTypes configType, string deviceSerialNumber)
        {
            // Inserts one modem queue event. The interaction ID is stored as ReferenceID, which
            // GetModemQueueRequests later reads back as ConfigWork.ReferenceId.
            try
            {
                using (ISqlCommandWrapper command = this.DBEncore.CreateCommand("InsertModemQueueEvent"))
                {
                    // The user name comes from this object's Username rather than from a
                    // parameter.
                    command.AddInParameter("@Username", SqlDbType.NVarChar, this.Username);
                    command.AddInParameter("@ReferenceID", SqlDbType.Int, messageInteraction.InteractionID);
                    command.AddInParameter("@PatientID", SqlDbType.Int, messageInteraction.PatientID);
                    // The configType integer is stored as ModemQueueTypeID. GetModemQueueRequests
                    // casts it back to ConfigTypes.
                    command.AddInParameter("@ModemQueueTypeID", SqlDbType.Int, (int)configType);
                    command.AddInParameter("@DeviceSerialNumber ", SqlDbType.NVarChar, deviceSerialNumber);

                    // No output is read. The procedure's effect is the inserted queue row.
                    this.DBEncore.ExecuteNonQuery(command);
                }
            }
            finally
            {
                DBEncore.Disconnect();
            }
        }

        /// <summary>
        /// Deletes the queued Modem Queue entries of a type for a device
        /// </summary>
        /// <param name="companyID">companyID</param>
        /// <param name="deviceSerialNumber">deviceSerialNumber</param>
        /// <param name="configType">configType</param>
        internal void DeleteQueuedPatientMessage(int companyID, string deviceSerialNumber, ConfigTypes configType)
        {
            // The delete runs inside this transaction and is committed only when
            // DeleteQueuedMessages returns normally.
            try
            {
                // Begin transaction
                DBEncore.BeginTransaction();
                //Delete mesage in Queue
                this.DeleteQueuedMessages(companyID, deviceSerialNumber, configType);
                // Commit transaction
                DBEncore.CommitTransaction();
            }
            finally
            {
                // Disconnect
                DBEncore.Disconnect();
            }
        }

        /// <summary>
        /// Deletes the queued Modem Queue entries of a type for a device
        /// </summary>
        /// <param name="companyID">companyID</param>
        /// <param name="deviceSerialNumber">deviceSerialNumber</param>
        /// <param name="configType">configType</param>
        private void DeleteQueuedMessages(int companyID, string deviceSerialNumber, ConfigTypes configType)
        {
            // Removes queued entries matched by company, device serial number and queue type.
            try
            {
                //Delete queued passed in connectivity setting
                using (ISqlCommandWrapper command = this.DBEncore.CreateCommand("DeleteModemQueueByTypeID"))
                {
                    // The company ID and the queue type are both sent as SmallInt here, so both
                    // must fit in 16 bits.
                    command.AddInParameter("@CompanyID", SqlDbType.SmallInt, companyID);
                    command.AddInParameter("@DeviceSerialNumber ", SqlDbType.NVarChar, deviceSerialNumber);
                    // The same ConfigTypes value that QueueModemMessages inserts selects which
                    // queued entries are removed.
                    command.AddInParameter("@ModemQueueTypeID", SqlDbType.SmallInt, (int)configType);

                    this.DBEncore.ExecuteNonQuery(command);
                }
            }
            finally
            {
                DBEncore.Disconnect();
            }
        }

        /// <summary>
        /// Deletes all the patient messages for a patient.
        /// </summary>
        /// <param name="patientID">Id of the Patient</param>
        /// <param name="userName">User Name</param>
        private void DeletePatientMessages(int patientID, string userName)
        {
            // Removes every current message of a patient, recorded under the given user name.
            try
            {
                using (ISqlCommandWrapper command = this.DBEncore.CreateCommand("[pdm].[DeletePatientMessagesByPatient]"))
                {
                    command.AddInParameter("@UserName", SqlDbType.NVarChar, userName);
                    command.AddInParameter("@PatientID", SqlDbType.Int, patientID);

                    // ExecuteNonQuery returns no result set, and the affected row count is not
                    // read.
                    this.DBEncore.ExecuteNonQuery(command);
                }
            }
            finally
            {
                DBEncore.Disconnect();
            }
        }

        #endregion

        #region Interaction Methods
        /// <summary>
        /// Creates an interaction for another table to use
        /// and sets its new ID and GUID on it
        /// </summary>
        /// <param name="interaction">The interaction to insert</param>
        /// <param name="userName">User Name</param>
        private void AddInteraction(InteractionData interaction, string userName)
        {
            // Inserts an interaction for any InteractionData, including MessageInteraction and
            // MessagesClearedOnDeviceInteraction. Unset optional fields are sent as NULL, and the
            // new ID and GUID are written back onto the object passed in.
            try
            {
                using (ISqlCommandWrapper command = this.DBEncore.CreateCommand("InsertInteraction"))
                {
                    command.AddInParameter("@Username", SqlDbType.NVarChar, userName);

                    // The interaction type enum is sent as its integer value, typed SmallInt.
                    command.AddInParameter("@InteractionTypeID", SqlDbType.SmallInt, (int)interaction.InteractionType);
                    command.AddInParameter("@PatientID", SqlDbType.Int, interaction.PatientID);

                    // A creator ID of 0 or less counts as unset and goes to the database as NULL.
                    if (interaction.CreatedByPersonID > 0)
                    {
                        command.AddInParameter("@CreatedBy", SqlDbType.Int, interaction.CreatedByPersonID);
                    }
                    else
                    {
                        command.AddInParameter("@CreatedBy", SqlDbType.Int, DBNull.Value);
                    }

                    // An empty GUID counts as unset and is sent as NULL. The GUID is read back
                    // from @InteractionGUIDout either way.
                    if (interaction.InteractionGUID == Guid.Empty)
                    {
                        command.AddInParameter("@InteractionGUID", SqlDbType.UniqueIdentifier, DBNull.Value);
                    }
                    else
                    {
                        command.AddInParameter("@InteractionGUID", SqlDbType.UniqueIdentifier, interaction.InteractionGUID);
                    }

                    // Interaction times rejected by Utility.IsSqlDateTime are sent as NULL rather
                    // than passed through.
                    if (Utility.IsSqlDateTime(interaction.InteractionTime))
                    {
                        command.AddInParameter("@InteractionTime", SqlDbType.DateTime, interaction.InteractionTime);
                    }
                    else
                    {
                        command.AddInParameter("@InteractionTime", SqlDbType.DateTime, DBNull.Value);
                    }

                    // The last update time follows the same rule as the interaction time.
                    if (Utility.IsSqlDateTime(interaction.LastUpdateTime))
                    {
                        command.AddInParameter("@LastUpdateTime", SqlDbType.DateTime, interaction.LastUpdateTime);
                    }
                    else
                    {
                        command.AddInParameter("@LastUpdateTime", SqlDbType.DateTime, DBNull.Value);
                    }

                    // Output parameters
                    command.AddOutParameter("@InteractionID", SqlDbType.Int, 4);
                    // The sizes 4 and 16 are the byte widths of an int and a uniqueidentifier.
                    command.AddOutParameter("@InteractionGUIDout", SqlDbType.UniqueIdentifier, 16);


                    // The output parameters hold values only after the command has executed.
                    this.DBEncore.ExecuteNonQuery(command);

                    // Gets the output parameters
                    interaction.InteractionID = Utility.GetSafeInt(command.GetParameterValue("InteractionID"));
                    // The GUID returned by the procedure replaces any GUID the interaction carried
                    // before.
                    interaction.InteractionGUID = Utility.GetSafeGuid(command.GetParameterValue("@InteractionGUIDout"));
                }
            }
            finally
            {
                DBEncore.Disconnect();
            }
        }

        #endregion

        #region Update Methods

        /// <summary>
        /// Inserts the patient message interaction header for a set and returns the new header ID.
        /// Only MessageInteraction fields and the serial number are sent; the set's Messages are
        /// not read here.
        /// </summary>
        internal int InsertPatientMessageID(PatientMessageSet patientMessageSet, string deviceSerialNumber, string userName)
        {
            int patientMessageInteractionID = 0;

            try
            {
                using (ISqlCommandWrapper command = this.DBEncore.CreateCommand("[pdm].[InsertPatientMessageInteraction]"))
                {
                    // Patient, company and interaction IDs all come from the set's
                    // MessageInteraction, so it must be filled in before this call.
                    command.AddInParameter("@PatientID", SqlDbType.Int, patientMessageSet.MessageInteraction.PatientID);
                    command.AddInParameter("@CompanyID", SqlDbType.SmallInt, patientMessageSet.MessageInteraction.InteractionCompanyID);
                    command.AddInParameter("@InteractionID", SqlDbType.Int, patientMessageSet.MessageInteraction.InteractionID);
                    command.AddInParameter("@SerialNumber", SqlDbType.NVarChar, deviceSerialNumber);
                    command.AddInParameter("@ClearFactoryMessages", SqlDbType.Bit, patientMessageSet.MessageInteraction.ClearFactoryMessages);
                    // The delivery status is sent as TinyInt, so MessageStatus values must lie
                    // between 0 and 255.
                    command.AddInParameter("@DeliveryStateID", SqlDbType.TinyInt, (int)patientMessageSet.MessageInteraction.DeliveryStatus);
                    command.AddInParameter("@UserName", SqlDbType.NVarChar, userName);
                    command.AddOutParameter("@PatientMessageInteractionID", SqlDbType.Int);

                    this.DBEncore.ExecuteNonQuery(command);

                    // This ID is the one InsertPatientMessageMapping stamps on each message row it
                    // writes.
                    patientMessageInteractionID = Utility.GetSafeInt(command.GetParameterValue("@PatientMessageInteractionID"));

                }
            }
            finally
            {
                this.DBEncore.Disconnect();
            }

            return patientMessageInteractionID;
        }

        /// <summary>
        /// Inserts a Patient Message in the database.
        /// </summary>
        /// <param name="patientMessageSet">PatientMessageSet object type contains Messages list and SendInteraction</param>
        /// <param name="patientMessageInteractionID">Patient Message Interaction ID</param>
        internal void InsertPatientMessageMapping(PatientMessageSet patientMessageSet, int patientMessageInteractionID, string userName)
        {
            // Builds one DataTable row per message and sends them all in a single call as a
            // table-valued parameter. The columns are added in the order the udtPatientMessage
            // table type is given here.
            try
            {
                // The table is named after the SQL table type, which is also passed explicitly
                // when the parameter is added.
                DataTable tableMessage = new DataTable("[pdm].[udtPatientMessage]");
                tableMessage.Columns.Add("PatientMessageInteractionID", typeof(int));
                tableMessage.Columns.Add("MessageTypeID", typeof(Int16));
                tableMessage.Columns.Add("MessageID", typeof(int));
                tableMessage.Columns.Add("Active", typeof(bool));
                tableMessage.Columns.Add("EffectiveDate", typeof(DateTime));
                tableMessage.Columns.Add("RecurrenceInterval", typeof(int));
                tableMessage.Columns.Add("RecurrenceCount", typeof(int));

                // An empty Messages list still produces an empty table and one call to the
                // procedure.
                foreach (Message message in patientMessageSet.Messages)
                {
                    DataRow row = tableMessage.NewRow();
                    row["PatientMessageInteractionID"] = patientMessageInteractionID;
                    // MessageType is cast to int and stored in the Int16 column, so its values
                    // must fit in 16 bits.
                    row["MessageTypeID"] = (int)message.MessageType;
                    // A custom message without an ID has its text inserted first. The new ID is
                    // written back onto the caller's Message object, which means the Messages list
                    // is changed by this call.
                    if (message.MessageType == MessageType.CustomMessage)
                    {
                        if (message.MessageID == null)
                        {
                            //inserts new custom messages
                            message.MessageID = InsertCustomMessage(patientMessageSet.MessageInteraction.PatientID, message.MessageText);
                        }
                    }
                    row["MessageID"] = (int)message.MessageID;
                    row["Active"] = (int)message.MessageState;
                    if (message.EffectiveDate == DateTime.MinValue) //if no date sent for effective date, send NULL to db
                    {
                        row["EffectiveDate"] = DBNull.Value;
                    }
                    else
                    {
                        row["EffectiveDate"] = message.EffectiveDate;
                    }
                    // The interval enum is stored as its integer value.
                    row["RecurrenceInterval"] = (int)message.RecurrenceInterval;
                    row["RecurrenceCount"] = message.RecurrenceCount;
                    tableMessage.Rows.Add(row);
                }
                // All rows go to the database in this single command, together with the user name.
                using (ISqlCommandWrapper command = this.DBEncore.CreateCommand("[pdm].[InsertPatientMessageMapping]"))
                {
                    command.AddInParameter("@PatientMessage", "[pdm].[udtPatientMessage]", tableMessage);
                    command.AddInParameter("@UserName", SqlDbType.NVarChar, userName);
                    this.DBEncore.ExecuteNonQuery(command);
                }
            }
            finally
            {
                this.DBEncore.Disconnect();
            }
        }

        /// <summary>
        /// Inserts the text of a custom message for a patient and returns the ID the procedure
        /// assigns. The user name comes from this object's Username rather than from a parameter.
        /// </summary>
        internal int InsertCustomMessage(int patientID, string messageText)
        {
            int customMessageID = 0;
            try
            {
                using (ISqlCommandWrapper command = this.DBEncore.CreateCommand("[pdm].[InsertCustomMessage]"))
                {
                    command.AddInParameter("@PatientID", SqlDbType.Int, patientID);
                    command.AddInParameter("@CustomMessageText", SqlDbType.NVarChar, messageText);
                    command.AddInParameter("@UserName", SqlDbType.NVarChar, Username);
                    command.AddOutParameter("@CustomMessageID", SqlDbType.Int);
                    this.DBEncore.ExecuteNonQuery(command);

                    // The new ID comes from the @CustomMessageID output, and
                    // InsertPatientMessageMapping puts it into the row's MessageID.
                    customMessageID = Utility.GetSafeInt(command.GetParameterValue("@CustomMessageID"));

                }
            }
            finally
            {
                this.DBEncore.Disconnect();
            }

            return customMessageID;
        }

        /// <summary>
        /// Updates a the state of an interaction.
        /// </summary>
        /// <param name="interactionID">Interaction ID</param>
        /// <param name="messageStatus">Message status</param>
        internal void UpdatePatientMessageDeliveryStatus(int interactionID, MessageStatus messageStatus, string userName)
        {
            // Changes the delivery state of a single interaction with one command and no
            // transaction of its own.
            try
            {
                using (ISqlCommandWrapper command = this.DBEncore.CreateCommand("[pdm].[UpdatePatientMessageDeliveryState]"))
                {
                    command.AddInParameter("@UserName", SqlDbType.NVarChar, userName);
                    command.AddInParameter("@InteractionID", SqlDbType.Int, interactionID);
                    // MessageStatus is sent as TinyInt, the same type InsertPatientMessageID uses
                    // for this state.
                    command.AddInParameter("@DeliveryStateID", SqlDbType.TinyInt, (int)messageStatus);

                    this.DBEncore.ExecuteNonQuery(command);
                }
            }
            finally
            {
                this.DBEncore.Disconnect();
            }
        }

        /// <summary>
        /// Updates a the state of the interactions for a patient.
        /// </summary>
        /// <param name="patientID">Patient ID</param>
        /// <param name="messageStatus">Message status</param>
        internal void UpdatePatientMessageDeliveryStatusByPatient(int patientID, MessageStatus messageStatus, string userName)
        {
            // Changes the delivery state of a patient's interactions in one command, selected by
            // patient ID instead of interaction ID.
            try
            {
                using (ISqlCommandWrapper command = this.DBEncore.CreateCommand("[pdm].[UpdatePatientMessageDeliveryStateByPatient]"))
                {
                    command.AddInParameter("@UserName", SqlDbType.NVarChar, userName);
                    command.AddInParameter("@patientID", SqlDbType.Int, patientID);
                    // The delivery state is sent as the same TinyInt value as in the
                    // single-interaction update.
                    command.AddInParameter("@DeliveryStateID", SqlDbType.TinyInt, (int)messageStatus);

                    this.DBEncore.ExecuteNonQuery(command);
                }
            }
            finally
            {
                this.DBEncore.Disconnect();
            }
        }

        /// <summary>
        /// Records that a device cleared its messages, in one transaction with three steps. It adds
        /// a cleared-on-device interaction, deletes the patient's current messages, then inserts a
        /// header with status MessageCancelled that points at the new interaction.
        /// </summary>
        internal void UpdateDueToDeviceClearedPatientMessages(int patientID, DateTime deviceClearFromDownloadDate, string serialNumber, int companyID)
        {
            try
            {
                // Begin transaction
                DBEncore.BeginTransaction();

                // The creator comes from this object's UserID. AddInteraction sends NULL when that
                // ID is 0 or less.
                MessagesClearedOnDeviceInteraction nextInteraction = new MessagesClearedOnDeviceInteraction()
                {
                    InteractionTime = deviceClearFromDownloadDate,
                    PatientID = patientID,
                    CreatedByPersonID = this.UserID
                };

                // This must run first, because it sets nextInteraction.InteractionID, which the
                // new header copies below.
                AddInteraction(nextInteraction, this.Username);
                // The messages are deleted under this object's Username, the same user that
                // created the interaction.
                DeletePatientMessages(patientID, this.Username);


                // The set carries no Messages list, which InsertPatientMessageID does not read.
                // The header marks the clear as cancelled delivery without factory clearing.
                PatientMessageSet newPatientMessageSet = new PatientMessageSet()
                {       
                    MessageInteraction = new MessageInteraction()
                    {
                        ClearFactoryMessages = false,
                        InteractionID = nextInteraction.InteractionID,
                        InteractionTime = deviceClearFromDownloadDate,
                        PatientID = patientID,
                        DeliveryStatus = MessageStatus.MessageCancelled,
                        InteractionCompanyID =  companyID
                    }
                };

                // The header ID this returns is not kept, since no message mapping follows in this
                // transaction.
                InsertPatientMessageID(newPatientMessageSet, serialNumber, Username);

                // Commit transaction
                DBEncore.CommitTransaction();
            }
            catch (System.Exception)
            {
                // A failed step leaves no interaction, deletion or record of this clear behind.
                DBEncore.RollbackTransaction();
                // A bare throw rethrows the original exception with its stack trace after the
                // rollback.
                throw;
            }
            finally
            {
                // Disconnect runs after either the commit or the rollback.
                DBEncore.Disconnect();
            }
        }
        #endregion
    }
}
