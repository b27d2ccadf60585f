/*
 * Tests for the patient message validation in CreatePatientMessagesBW, run through xUnit. Each
 * test builds an active message with the Active helper, changes one field, and checks which
 * MessageValidationResult values come back. The bounds covered are: effective date from today to
 * five years ahead, recurrence count from 2 to 100 unless the interval is None, and custom text
 * that is not blank and fits 90 UTF-8 bytes. Inactive messages are skipped.
 */
using Encore.PatientDeviceMessage.BW;
using Encore.PatientDeviceMessage.Contract;
using System;
using System.Collections.Generic;
using Xunit;

namespace Encore.PatientDeviceMessage.Tests
{
    public class ValidationTests
    {
        /// <summary>
        /// The defaults (today's date, no recurrence, count 0) make a canned message that passes
        /// every check, so each test only needs to break the field it is testing.
        /// </summary>
        private static Message Active(MessageType type, string text = "Hello", DateTime? date = null, MessageIntervalDays interval = MessageIntervalDays.None, int count = 0)
        {
            return new Message { MessageType = type, MessageState = MessageState.Active, MessageText = text, EffectiveDate = date ?? DateTime.Today, RecurrenceInterval = interval, RecurrenceCount = count };
        }

        private static List<MessageValidationResult> Validate(Message message)
        {
            return new CreatePatientMessagesBW().ValidatePatientMessage(message);
        }

        [Fact]
        public void ValidatePatientMessages_ReturnsAllResultsAndSetsEachMessages()
        {
            // This canned message is valid (null text, three days ahead, weekly, 4 times), so any
            // result in the combined list must come from the blank custom message.
            var canned = Active(MessageType.CannedMessage, null, DateTime.Today.AddDays(3), MessageIntervalDays.Weekly, 4);
            var custom = Active(MessageType.CustomMessage, " ");

            var results = new CreatePatientMessagesBW().ValidatePatientMessages(new List<Message> { canned, custom });

            // The returned list holds the results of all messages together, while each message
            // keeps only its own results.
            Assert.Equal(new[] { MessageValidationResult.EmptyCustomMessage }, results);
            Assert.Empty(canned.ValidationResults);
            Assert.Equal(new[] { MessageValidationResult.EmptyCustomMessage }, custom.ValidationResults);
        }

        [Fact]
        public void EffectiveDate_MustBeFromTodayToFiveYearsAhead()
        {
            Assert.Empty(Validate(Active(MessageType.CannedMessage, date: DateTime.Today)));
            Assert.Empty(Validate(Active(MessageType.CannedMessage, date: DateTime.Today.AddYears(5))));
            Assert.Equal(new[] { MessageValidationResult.DateRangeInvalid }, Validate(Active(MessageType.CannedMessage, date: DateTime.Today.AddDays(-1))));
            // Adding one day to the five-year bound is the first date that is rejected, so both
            // ends of the range are inclusive.
            Assert.Equal(new[] { MessageValidationResult.DateRangeInvalid }, Validate(Active(MessageType.CannedMessage, date: DateTime.Today.AddYears(5).AddDays(1))));
        }

        [Fact]
        public void RecurrenceCount_MustBeTwoToHundred_UnlessIntervalIsNone()
        {
            Assert.Empty(Validate(Active(MessageType.CannedMessage, interval: MessageIntervalDays.Daily, count: 2)));
            Assert.Empty(Validate(Active(MessageType.CannedMessage, interval: MessageIntervalDays.Daily, count: 100)));
            Assert.Equal(new[] { MessageValidationResult.RecurrenceCountInvalid }, Validate(Active(MessageType.CannedMessage, interval: MessageIntervalDays.Daily, count: 1)));
            Assert.Equal(new[] { MessageValidationResult.RecurrenceCountInvalid }, Validate(Active(MessageType.CannedMessage, interval: MessageIntervalDays.Daily, count: 101)));
            // With interval None the count is not checked, so 101 passes here.
            Assert.Empty(Validate(Active(MessageType.CannedMessage, interval: MessageIntervalDays.None, count: 101)));
        }

        [Fact]
        public void CustomText_MustNotBeBlank_AndFitNinetyUtf8Bytes()
        {
            Assert.Equal(new[] { MessageValidationResult.EmptyCustomMessage }, Validate(Active(MessageType.CustomMessage, "")));
            Assert.Equal(new[] { MessageValidationResult.EmptyCustomMessage }, Validate(Active(MessageType.CustomMessage, " \t ")));
            Assert.Empty(Validate(Active(MessageType.CustomMessage, new string('a', 90))));
            Assert.Equal(new[] { MessageValidationResult.CustomMessageTooBig }, Validate(Active(MessageType.CustomMessage, new string('a', 91))));
            // 'é' takes two UTF-8 bytes, so 45 of them make 90 bytes and fit, while 46 make 92 and
            // are rejected. The limit counts bytes, not characters.
            Assert.Empty(Validate(Active(MessageType.CustomMessage, new string('é', 45))));
            Assert.Equal(new[] { MessageValidationResult.CustomMessageTooBig }, Validate(Active(MessageType.CustomMessage, new string('é', 46))));
            // A canned message's text is not checked.
            Assert.Empty(Validate(Active(MessageType.CannedMessage, "")));
        }

        [Fact]
        public void MessageThatIsNotActive_IsNeverChecked()
        {
            // Text, date and count would each fail if checked, so an empty result shows the state
            // test comes before every other check.
            var message = Active(MessageType.CustomMessage, "", DateTime.Today.AddDays(-1), MessageIntervalDays.Daily, 1);
            message.MessageState = MessageState.Inactive;

            Assert.Empty(Validate(message));
        }
    }
}
