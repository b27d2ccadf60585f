/*
 * Sets up a company, a user and a patient straight in the database, signs the thread in as that
 * user, then takes two messages through the patient message components in turn: validation,
 * saving, reading back and sending to a card. Each step uses what the step before it gave: the
 * inserted IDs, the read-back set and the card's MediaID.
 */
using Encore.DataContainers;
using Encore.MediaController.Common;
using Encore.PatientDeviceMessage.BW;
using Encore.PatientDeviceMessage.Contract;
using Encore.SqlServer.Contract;
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Threading;

// A user, a patient and its company are made by other parts of the product; here they are inserted directly.
long Insert(string sql, int value)
{
    // Each insert opens and closes its own connection, so these rows are committed at once and
    // never join a SqlDatabase transaction.
    using var connection = new MySqlConnection(SqlDatabase.ConnectionString);
    connection.Open();
    using var command = new MySqlCommand(sql, connection);
    command.Parameters.AddWithValue("@value", value);
    command.ExecuteNonQuery();
    // LastInsertedId is the auto-increment key MySQL gave the new row; the callers narrow it to
    // int.
    return command.LastInsertedId;
}

// The same code is stored as the company's NumericCode and is later passed as the country code
// when the messages are read back.
const int Germany = 276;
var companyID = (int)Insert("INSERT INTO Company (Name, NumericCode) VALUES ('Example clinic', @value)", Germany);
var userID = (int)Insert("INSERT INTO User (OfficeID) VALUES (@value)", 1);
var patientID = (int)Insert("INSERT INTO Patient (CompanyID) VALUES (@value)", companyID);

// Sign-in belongs to the host program: it sets the thread's principal.
Thread.CurrentPrincipal = new GenericPrincipal(new EncoreIdentity("example.user", userID, companyID), null);

// The canned message names template 1, starts tomorrow and repeats weekly four times; the custom
// message carries its own text and starts today.
var messages = new List<Message>
{
    new Message { MessageType = MessageType.CannedMessage, MessageID = 1, MessageState = MessageState.Active, EffectiveDate = DateTime.Today.AddDays(1), RecurrenceInterval = MessageIntervalDays.Weekly, RecurrenceCount = 4 },
    new Message { MessageType = MessageType.CustomMessage, MessageText = "Please bring your device to the next visit.", MessageState = MessageState.Active, EffectiveDate = DateTime.Today },
};
var create = new CreatePatientMessagesBW();
Console.WriteLine($"Validation of the set: {create.ValidatePatientMessages(messages).Count} problem(s)");
var empty = new Message { MessageType = MessageType.CustomMessage, MessageText = "", MessageState = MessageState.Active, EffectiveDate = DateTime.Today };
// Prints whatever results the single-message check returns, joined with commas.
Console.WriteLine($"Validation of an empty custom message: {string.Join(", ", create.ValidatePatientMessage(empty))}");

var set = new PatientMessageSet { MessageInteraction = new MessageInteraction { PatientID = patientID, InteractionCompanyID = companyID }, Messages = messages };
var interactionID = create.InsertPatientMessages(set, "DEVICE-0001", "example.user");
Console.WriteLine($"Saved as interaction {interactionID}");

var retrieve = new RetrievePatientMessagesBW();
// The read-back set, not the one built above, is what gets sent, so it carries the IDs that the
// insert saved.
var saved = retrieve.GetPatientMessages("example.user", Germany, patientID);
foreach (var message in saved.Messages)
{
    Console.WriteLine($"  {message.MessageType} {message.MessageID}: \"{message.MessageText}\" from {message.EffectiveDate:yyyy-MM-dd}, expected end {message.ExpectedEndDate:yyyy-MM-dd}");
}
Console.WriteLine($"Status: {saved.MessageInteraction.DeliveryStatus}");

// false is passed for keepPrescriptionOnMediaAfterDelivery; the status is then read again to show
// what sending changed.
var result = new ProcessPatientMessagesBW().SendMessagesToMedia(patientID, saved, new MediaDescriptor { MediaID = "card1" }, false);
Console.WriteLine($"Sent to card1: {result}");
Console.WriteLine($"Status: {retrieve.GetPatientMessagesInteractionByPatient(patientID).DeliveryStatus}");
