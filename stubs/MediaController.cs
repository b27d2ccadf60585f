// Stand-in for the smart-card media controller: the card service and its cards are devices that
// can't be had here. The folder named by the setting ENCORE_MEDIA_ROOT stands for the running
// service, and each sub-folder for a card, named by its MediaID. A setting written to a card is a
// JSON file named after its type, replacing the one of that type already there.
using Encore.Exception;
using Encore.MediaController.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Encore.MediaController.Common
{
    public enum MediaControllerStatus
    {
        DeviceOperationIsSuccess,
        ErrorEncodingConfigPacket,
        MediaNotFound
    }

    public enum MediaControllerSettingType
    {
        CannedPatientMessages = 1,
        CustomPatientMessages = 2
    }

    public class MediaDescriptor
    {
        public string MediaID { get; set; }
    }

    public class Setting
    {
        public MediaControllerSettingType Type { get; set; }
        public byte[] Value { get; set; }
        public bool UseOnce { get; set; }
        public int ConfigID { get; set; }
    }
}

namespace Encore.MediaController
{
    public class MediaController
    {
        private readonly string root;

        private MediaController(string root)
        {
            this.root = root;
        }

        /// <summary>
        /// Connects to the card service; throws EncoreNetException when it is not running.
        /// </summary>
        public static MediaController Factory()
        {
            var root = Environment.GetEnvironmentVariable("ENCORE_MEDIA_ROOT");
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
            {
                throw new EncoreNetException("The media controller service is not running.");
            }
            return new MediaController(root);
        }

        public MediaControllerStatus WriteSettings(string mediaID, List<Setting> settings, bool replaceExisting)
        {
            var card = Path.Combine(root, mediaID);
            if (!Directory.Exists(card))
            {
                return MediaControllerStatus.MediaNotFound;
            }
            foreach (var setting in settings)
            {
                File.WriteAllText(Path.Combine(card, setting.Type + ".json"), JsonSerializer.Serialize(setting));
            }
            return MediaControllerStatus.DeviceOperationIsSuccess;
        }
    }
}
