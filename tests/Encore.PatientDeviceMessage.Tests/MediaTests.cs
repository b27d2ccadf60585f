/*
 * Sends a saved set to a card folder under a temporary media root and checks the written files
 * byte by byte, then the interaction's status and the audit row. A card is a folder named by its
 * MediaID under the root given in ENCORE_MEDIA_ROOT. Each setting type is written there as a JSON
 * Setting whose Value holds a header followed by the encoded packet.
 */
using Encore.MediaController.Common;
using Encore.PatientDeviceMessage.BW;
using Encore.PatientDeviceMessage.Contract;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Encore.PatientDeviceMessage.Tests
{
    /// <summary>
    /// The media root is a process-wide setting, so every test that sets it stays in this class.
    /// </summary>
    public class MediaTests
    {
        /// <summary>
        /// xUnit makes a new instance of the class for every test, so each test gets its own empty
        /// root.
        /// </summary>
        private readonly string root = Directory.CreateTempSubdirectory("media").FullName;

        private (int PatientID, PatientMessageSet Set) SavedSet(bool clearFactoryMessages = false)
        {
            // Set on every call, since the branch test points it at a missing folder in between.
            Environment.SetEnvironmentVariable("ENCORE_MEDIA_ROOT", root);
            Directory.CreateDirectory(Path.Combine(root, "card1"));
            var patientID = TestDatabase.NewPatient(276);
            TestDatabase.SaveSet(patientID, clearFactoryMessages: clearFactoryMessages);
            return (patientID, new RetrievePatientMessagesBW().GetPatientMessages("tester", 276, patientID));
        }

        private Setting ReadCard(MediaControllerSettingType type)
        {
            return JsonSerializer.Deserialize<Setting>(File.ReadAllText(Path.Combine(root, "card1", type + ".json")));
        }

        private static bool Carries(byte[] bytes, params byte[] part)
        {
            // Slides a window over every start position and compares part.Length bytes; for a
            // 10-byte value and a 3-byte part it tries starts 0 to 7.
            return Enumerable.Range(0, bytes.Length - part.Length + 1).Any(i => bytes.Skip(i).Take(part.Length).SequenceEqual(part));
        }

        private static byte[] Number(uint value)
        {
            // Four bytes, most significant first, matching how the encoded numbers are laid out.
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        [Fact]
        public void SendMessagesToMedia_WritesBothSettingsAndRecordsSent()
        {
            var (patientID, set) = SavedSet();

            var status = new ProcessPatientMessagesBW().SendMessagesToMedia(patientID, set, new MediaDescriptor { MediaID = "card1" }, false);

            Assert.Equal(MediaControllerStatus.DeviceOperationIsSuccess, status);
            var canned = ReadCard(MediaControllerSettingType.CannedPatientMessages);
            var custom = ReadCard(MediaControllerSettingType.CustomPatientMessages);
            Assert.True(canned.UseOnce && custom.UseOnce);
            // The header: byte 0 is the setting type, bytes 1 to 4 the patient ID and bytes 5 to 8
            // the ConfigID, and all the bytes together sum to a multiple of 256.
            Assert.Equal((byte)MediaControllerSettingType.CannedPatientMessages, canned.Value[0]);
            Assert.Equal(Number((uint)patientID), canned.Value.Skip(1).Take(4));
            Assert.Equal(Number((uint)canned.ConfigID), canned.Value.Skip(5).Take(4));
            Assert.Equal(0, canned.Value.Sum(b => b) % 256);
            // Germany's date format (1) and one canned message; template 1, its date, weekly three times.
            Assert.True(Carries(canned.Value, 0x05, 0, 5, 1, 0, 0, 0, 1));
            Assert.True(Carries(canned.Value, 0x03, 0, 4, 0, 0, 0, 1));
            Assert.True(Carries(canned.Value, new byte[] { 0x01, 0, 4 }.Concat(Number((uint)(DateTime.Today.AddDays(2) - DateTime.UnixEpoch).TotalSeconds)).ToArray()));
            Assert.True(Carries(canned.Value, 0x02, 0, 8, 0, 0, 0, 7, 0, 0, 0, 3));
            // Without clearFactoryMessages there is no erase item, which would be tag 6 with
            // length 0.
            Assert.False(Carries(canned.Value, 0x06, 0, 0));
            // The custom packet opens with its message count, here 1, and carries the text as
            // UTF-8.
            Assert.True(Carries(custom.Value, 0x09, 0, 4, 0, 0, 0, 1));
            Assert.True(Carries(custom.Value, Encoding.UTF8.GetBytes("Bring your card on Friday")));

            Assert.Equal(MessageStatus.Sent, new RetrievePatientMessagesBW().GetPatientMessagesInteractionByPatient(patientID).DeliveryStatus);
            // Exactly one audit row with these values is expected for this patient's send.
            Assert.Equal(1, TestDatabase.Execute("SELECT COUNT(*) FROM Audit WHERE Username = 'tester' AND OfficeID = 7 AND PatientID = @value", patientID));
        }

        [Fact]
        public void SendMessagesToMedia_Branches()
        {
            var process = new ProcessPatientMessagesBW();
            var retrieve = new RetrievePatientMessagesBW();

            // Clearing factory messages adds the erase setting; keeping the messages turns UseOnce off.
            var (patientID, set) = SavedSet(clearFactoryMessages: true);
            Assert.Equal(MediaControllerStatus.DeviceOperationIsSuccess, process.SendMessagesToMedia(patientID, set, new MediaDescriptor { MediaID = "card1" }, true));
            Assert.True(Carries(ReadCard(MediaControllerSettingType.CannedPatientMessages).Value, 0x06, 0, 0));
            Assert.False(ReadCard(MediaControllerSettingType.CannedPatientMessages).UseOnce);

            // A card that is not there: its failure status, and the status is unchanged.
            (patientID, set) = SavedSet();
            // card2 is never created under the root.
            Assert.Equal(MediaControllerStatus.MediaNotFound, process.SendMessagesToMedia(patientID, set, new MediaDescriptor { MediaID = "card2" }, false));
            Assert.Equal(MessageStatus.Queued, retrieve.GetPatientMessagesInteractionByPatient(patientID).DeliveryStatus);

            // The card service not running.
            Environment.SetEnvironmentVariable("ENCORE_MEDIA_ROOT", Path.Combine(root, "missing"));
            // With the root missing altogether, the status is ErrorEncodingConfigPacket rather
            // than MediaNotFound.
            Assert.Equal(MediaControllerStatus.ErrorEncodingConfigPacket, process.SendMessagesToMedia(patientID, set, new MediaDescriptor { MediaID = "card1" }, false));
            Assert.Equal(MessageStatus.Queued, retrieve.GetPatientMessagesInteractionByPatient(patientID).DeliveryStatus);
        }
    }
}
