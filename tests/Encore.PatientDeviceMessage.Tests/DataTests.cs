/*
 * Runs the patient message components end to end against the test database. Each test makes its
 * own patient through TestDatabase, so rows left by other tests don't matter. Each one then acts
 * through the BW classes and checks the outcome by reading back through RetrievePatientMessagesBW,
 * PatientMessagesDataAccess or plain SQL. Together they cover saving and its rollback, new
 * interactions, deletion, status changes, a cleared device, reads in several languages and the
 * expected end date arithmetic.
 */
using Encore.DataContainers.RDAS;
using Encore.PatientDeviceMessage.BC;
using Encore.PatientDeviceMessage.BW;
using Encore.PatientDeviceMessage.Contract;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Encore.PatientDeviceMessage.Tests
{
    public class DataTests
    {
        [Fact]
        public void InsertPatientMessages_SavesTheSetQueuedAndClearsTheDeviceQueue()
        {
            var patientID = TestDatabase.NewPatient();
            // A queued modem send for device SN1 goes in first, so the test can show that saving a
            // set removes it.
            new PatientMessagesDataAccess().QueueModemSendPatientMessage(new MessageInteraction { PatientID = patientID, InteractionID = 5 }, ConfigTypes.FancyMessaging, "SN1");

            var set = TestDatabase.SaveSet(patientID);

            var saved = new RetrievePatientMessagesBW().GetPatientMessages("tester", 840, patientID);
            Assert.True(set.MessageInteraction.InteractionID > 0);
            Assert.Equal(set.MessageInteraction.InteractionID, saved.MessageInteraction.InteractionID);
            Assert.Equal(MessageStatus.Queued, saved.MessageInteraction.DeliveryStatus);
            // The texts come back in the order the set was saved: the canned message first, then
            // the custom one.
            Assert.Equal(new[] { "Please clean your mask.", "Bring your card on Friday" }, saved.Messages.Select(m => m.MessageText));
            // The custom message's ID held on the saved set is the one read back, and the empty
            // queue for SN1 shows the earlier request was cleared.
            Assert.Equal(set.Messages[1].MessageID, saved.Messages[1].MessageID);
            Assert.Empty(new PatientMessagesDataAccess().GetModemQueueRequests(TestDatabase.CompanyID, "SN1"));
        }

        [Fact]
        public void InsertPatientMessages_WhenAStepFails_LeavesNothingAndRethrows()
        {
            var patientID = TestDatabase.NewPatient();
            new PatientMessagesDataAccess().QueueModemSendPatientMessage(new MessageInteraction { PatientID = patientID, InteractionID = 5 }, ConfigTypes.FancyMessaging, "SN1");
            // The canned message has neither an ID nor a text; the test expects the insert to
            // throw InvalidOperationException for this set.
            var set = new PatientMessageSet
            {
                MessageInteraction = new MessageInteraction { PatientID = patientID, InteractionCompanyID = TestDatabase.CompanyID },
                Messages = new List<Message>
                {
                    new Message { MessageType = MessageType.CustomMessage, MessageText = "Saved first", MessageState = MessageState.Active },
                    new Message { MessageType = MessageType.CannedMessage, MessageState = MessageState.Active },
                }
            };

            Assert.Throws<InvalidOperationException>(() => new CreatePatientMessagesBW().InsertPatientMessages(set, "SN1", "tester"));

            // None of the rows written before the failure remain, and the queue request made above
            // is still there, so the queue clearing and the inserts are undone together.
            Assert.Equal(0, TestDatabase.Execute("SELECT COUNT(*) FROM Interaction WHERE PatientID = @value", patientID));
            Assert.Equal(0, TestDatabase.Execute("SELECT COUNT(*) FROM pdm.CustomMessage WHERE PatientID = @value", patientID));
            Assert.Equal(0, TestDatabase.Execute("SELECT COUNT(*) FROM pdm.PatientMessageInteraction WHERE PatientID = @value", patientID));
            Assert.Single(new PatientMessagesDataAccess().GetModemQueueRequests(TestDatabase.CompanyID, "SN1"));
            // The thread's next call works outside any transaction that was left behind.
            Assert.True(TestDatabase.SaveSet(patientID).MessageInteraction.InteractionID > 0);
        }

        [Fact]
        public void AddNewInteractionForPatientMessage_SetsTheNewIDAndGuid()
        {
            var interaction = new MessageInteraction { PatientID = TestDatabase.NewPatient() };

            // The method writes the new ID and GUID into the object it is given and returns
            // nothing.
            new ProcessPatientMessagesBW().AddNewInteractionForPatientMessage(interaction, "tester");

            Assert.True(interaction.InteractionID > 0);
            Assert.NotEqual(Guid.Empty, interaction.InteractionGUID);
        }

        [Fact]
        public void DeletePatientMessagesByPatient_RemovesTheMessages()
        {
            var patientID = TestDatabase.NewPatient();
            TestDatabase.SaveSet(patientID);

            new ProcessPatientMessagesBW().DeletePatientMessagesByPatient(patientID, "tester");

            Assert.Empty(new RetrievePatientMessagesBW().GetPatientMessages("tester", 840, patientID).Messages);
        }

        [Fact]
        public void UpdatePatientMessageDeliveryStatus_ByInteractionAndByPatient()
        {
            var patientID = TestDatabase.NewPatient();
            var interactionID = TestDatabase.SaveSet(patientID).MessageInteraction.InteractionID;
            var process = new ProcessPatientMessagesBW();
            var retrieve = new RetrievePatientMessagesBW();

            // The first update addresses one interaction by its ID, the second the patient's
            // latest interaction.
            process.UpdatePatientMessageDeliveryStatus(interactionID, MessageStatus.Sent);
            Assert.Equal(MessageStatus.Sent, retrieve.GetPatientMessagesInteraction(interactionID).DeliveryStatus);

            process.UpdatePatientMessageDeliveryStatusByPatient(patientID, MessageStatus.MessageCancelled);
            Assert.Equal(MessageStatus.MessageCancelled, retrieve.GetPatientMessagesInteractionByPatient(patientID).DeliveryStatus);
        }

        [Fact]
        public void UpdateDueToDeviceClearedPatientMessages_RemovesMessagesAndCancelsAtTheClearDate()
        {
            var patientID = TestDatabase.NewPatient();
            var saved = TestDatabase.SaveSet(patientID).MessageInteraction.InteractionID;
            // A time of day is included so the check shows that the clear date is kept to the
            // minute, not just the day.
            var clearDate = new DateTime(2026, 12, 1, 8, 30, 0);

            new ProcessPatientMessagesBW().UpdateDueToDeviceClearedPatientMessages(patientID, clearDate, "SN1", TestDatabase.CompanyID);

            var retrieve = new RetrievePatientMessagesBW();
            var latest = retrieve.GetPatientMessagesInteractionByPatient(patientID);
            // The device clear records a new interaction, cancelled at the clear date, instead of
            // changing the saved one, and the saved interaction's messages are gone.
            Assert.NotEqual(saved, latest.InteractionID);
            Assert.Equal(MessageStatus.MessageCancelled, latest.DeliveryStatus);
            Assert.Equal(clearDate, latest.DeliveryStateTime);
            Assert.Equal(clearDate, retrieve.GetPatientMessagesInteraction(latest.InteractionID).InteractionTime);
            Assert.Empty(retrieve.GetInteractionMessages("tester", 840, saved).Messages);
        }

        [Fact]
        public void RetrievePatientMessages_ReadsSetsInteractionsAndStatus()
        {
            var patientID = TestDatabase.NewPatient(276);
            var set = TestDatabase.SaveSet(patientID, clearFactoryMessages: true);
            var interactionID = set.MessageInteraction.InteractionID;
            var retrieve = new RetrievePatientMessagesBW();

            // The same canned message reads in Swedish with code 752 and in German with 276, so
            // the text follows the country code passed in.
            var byPatient = retrieve.GetPatientMessages("tester", 752, patientID);
            Assert.Equal("Rengör din mask.", byPatient.Messages[0].MessageText);
            // The canned message starts two days from today and repeats weekly three times, so it
            // ends 2 + 7 × 3 + 1 days out, written here as 2 + 7 × 2 + 7 + 1; the second message
            // ends 1 + 1 days out.
            Assert.Equal(DateTime.Today.AddDays(2 + 7 * 2 + 7 + 1), byPatient.Messages[0].ExpectedEndDate);
            Assert.Equal(DateTime.Today.AddDays(1 + 1), byPatient.Messages[1].ExpectedEndDate);

            var byInteraction = retrieve.GetInteractionMessages("tester", 276, interactionID);
            Assert.Equal("Bitte reinigen Sie Ihre Maske.", byInteraction.Messages[0].MessageText);
            Assert.Equal(patientID, byInteraction.MessageInteraction.PatientID);

            var interaction = retrieve.GetPatientMessagesInteraction(interactionID);
            // The interaction keeps the clear-factory flag given to SaveSet and records the
            // signed-in test user as its creator.
            Assert.True(interaction.ClearFactoryMessages);
            Assert.Equal(TestDatabase.UserID, interaction.CreatedByPersonID);
            Assert.Equal(interactionID, retrieve.GetPatientMessagesInteractionByPatient(patientID).InteractionID);

            new ProcessPatientMessagesBW().UpdatePatientMessageDeliveryStatus(interactionID, MessageStatus.Sent);
            // The interaction passed in still holds the status it had when read; the returned copy
            // shows the Sent status set just above.
            var current = retrieve.GetPatientMessagesInteractionCurrentStatus(new List<MessageInteraction> { interaction });
            Assert.Equal(MessageStatus.Sent, current.Single().DeliveryStatus);

            var active = retrieve.GetActiveMessagesOnPatient(patientID);
            // The active read takes no country code, yet for this patient, made with 276, it
            // returns the canned text in German.
            Assert.Equal(new[] { "Bitte reinigen Sie Ihre Maske.", "Bring your card on Friday" }, active.Messages.Select(m => m.MessageText));
            // The active read adds Common.AdjustRecurrenceCount to every stored count: 3 for the
            // canned message and 0 for the custom one.
            Assert.Equal(new[] { 3 + Common.AdjustRecurrenceCount, Common.AdjustRecurrenceCount }, active.Messages.Select(m => m.RecurrenceCount));
            Assert.Equal(TestDatabase.CompanyID, active.MessageInteraction.InteractionCompanyID);
            Assert.Equal(interactionID, active.MessageInteraction.InteractionID);
        }

        [Fact]
        public void ExpectedEndDate_CountsTheScheduledDayAsZeroAndIncludesTheLastDay()
        {
            var start = new DateTime(2026, 1, 10);
            var retrieve = new RetrievePatientMessagesBC();

            // From 10 January: with no interval the end is the next day; weekly with a count of 0
            // ends 8 days on, as a count of 1 would; weekly three times ends 7 × 3 + 1 = 22 days
            // on, on 1 February; an unset start, MinValue, comes back unchanged.
            Assert.Equal(new DateTime(2026, 1, 11), retrieve.CalculateExpectedEndDate(start, (int)MessageIntervalDays.None, 0));
            Assert.Equal(new DateTime(2026, 1, 18), retrieve.CalculateExpectedEndDate(start, (int)MessageIntervalDays.Weekly, 0));
            Assert.Equal(new DateTime(2026, 2, 1), retrieve.CalculateExpectedEndDate(start, (int)MessageIntervalDays.Weekly, 3));
            Assert.Equal(DateTime.MinValue, retrieve.CalculateExpectedEndDate(DateTime.MinValue, (int)MessageIntervalDays.Weekly, 3));
        }
    }
}
