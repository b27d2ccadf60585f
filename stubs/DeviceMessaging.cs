// Stand-in for the therapy device's message library (the DeviceMessaging namespaces below), outside
// code that can't be had here. It builds settings, messages and packets as the business components
// do, and Encode() lays every value given out as type-length-value items: a tag byte, a two-byte
// big-endian length and the value's bytes. It is not the device's own byte layout.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Zentevik.Obtedex.TherapyDataContainers.DeviceMessaging.Settings;

namespace Zentevik.Obtedex.TherapyDataContainers.DeviceMessaging
{
    public static class Conversions
    {
        /// <summary>
        /// The date as C time: seconds since 1970-01-01.
        /// </summary>
        public static uint DateTimeToCtimeStructure(DateTime value)
        {
            return (uint)(value - DateTime.UnixEpoch).TotalSeconds;
        }
    }

    public abstract class BaseSetting
    {
        private readonly byte tag;
        private readonly byte[] value;

        protected BaseSetting(byte tag, params byte[] value)
        {
            this.tag = tag;
            this.value = value;
        }

        public List<byte> Encode()
        {
            return Item(tag, value);
        }

        internal static List<byte> Item(byte tag, IEnumerable<byte> value)
        {
            var bytes = value.ToList();
            var item = new List<byte> { tag, (byte)(bytes.Count >> 8), (byte)bytes.Count };
            item.AddRange(bytes);
            return item;
        }

        protected static byte[] Number(uint value)
        {
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }
    }

    public abstract class BaseMessage
    {
        private readonly byte tag;
        private readonly IEnumerable<BaseSetting> settings;

        protected BaseMessage(byte tag, IEnumerable<BaseSetting> settings)
        {
            this.tag = tag;
            this.settings = settings;
        }

        public List<byte> Encode()
        {
            return BaseSetting.Item(tag, settings.SelectMany(setting => setting.Encode()));
        }
    }

    public abstract class BasePacket
    {
        private readonly IEnumerable<BaseSetting> settings;
        private readonly IEnumerable<BaseMessage> messages;

        protected BasePacket(IEnumerable<BaseSetting> settings, IEnumerable<BaseMessage> messages)
        {
            this.settings = settings;
            this.messages = messages;
        }

        /// <summary>
        /// The packet's settings, then its messages.
        /// </summary>
        public IEnumerable<byte> Encode()
        {
            return settings.SelectMany(setting => setting.Encode()).Concat(messages.SelectMany(message => message.Encode())).ToList();
        }
    }
}

namespace Zentevik.Obtedex.TherapyDataContainers.DeviceMessaging.Settings
{
    public enum DateTimeFormat
    {
        MonthDayYear = 0,
        DayMonthYear = 1,
        YearMonthDay = 2
    }

    public class DateTimeSetting : BaseSetting
    {
        public DateTimeSetting(uint ctime) : base(0x01, Number(ctime)) { }
    }

    public class RepetitionSetting : BaseSetting
    {
        public RepetitionSetting(uint intervalDays, uint count) : base(0x02, Number(intervalDays).Concat(Number(count)).ToArray()) { }
    }

    public class MessageTemplateIDSetting : BaseSetting
    {
        public MessageTemplateIDSetting(int templateID) : base(0x03, Number((uint)templateID)) { }
    }

    public class CannedMessageControlSetting : BaseSetting
    {
        public CannedMessageControlSetting(bool preemptive) : base(0x04, preemptive ? (byte)1 : (byte)0) { }
    }

    public class GlobalControlSetting : BaseSetting
    {
        public GlobalControlSetting(DateTimeFormat dateTimeFormat, uint numberOfMessages) : base(0x05, new[] { (byte)dateTimeFormat }.Concat(Number(numberOfMessages)).ToArray()) { }
    }

    public class EraseFactoryMessagesSetting : BaseSetting
    {
        public EraseFactoryMessagesSetting() : base(0x06) { }
    }

    public class CustomMessageControlSetting : BaseSetting
    {
        public CustomMessageControlSetting() : base(0x07) { }
    }

    public class MessageTextSetting : BaseSetting
    {
        public MessageTextSetting(string text) : base(0x08, Encoding.UTF8.GetBytes(text)) { }
    }

    public class NumberOfMessagesSetting : BaseSetting
    {
        public NumberOfMessagesSetting(int numberOfMessages) : base(0x09, Number((uint)numberOfMessages)) { }
    }
}

namespace Zentevik.Obtedex.TherapyDataContainers.DeviceMessaging.CannedMessages
{
    public class CannedMessage : BaseMessage
    {
        public CannedMessage(MessageTemplateIDSetting templateID, CannedMessageControlSetting control, List<BaseSetting> settings)
            : base(0x10, new BaseSetting[] { templateID, control }.Concat(settings)) { }
    }

    public class CannedMessagePacket : BasePacket
    {
        public CannedMessagePacket(GlobalControlSetting globalSetting, List<BaseMessage> messages)
            : base(new BaseSetting[] { globalSetting }, messages) { }

        public CannedMessagePacket(GlobalControlSetting globalSetting, EraseFactoryMessagesSetting eraseSetting, List<BaseMessage> messages)
            : base(new BaseSetting[] { globalSetting, eraseSetting }, messages) { }
    }
}

namespace Zentevik.Obtedex.TherapyDataContainers.DeviceMessaging.CustomMessages
{
    public class CustomMessage : BaseMessage
    {
        public CustomMessage(CustomMessageControlSetting control, MessageTextSetting text, List<BaseSetting> settings)
            : base(0x11, new BaseSetting[] { control, text }.Concat(settings)) { }
    }

    public class CustomMessagePacket : BasePacket
    {
        public CustomMessagePacket(NumberOfMessagesSetting numberOfMessages, List<BaseMessage> messages)
            : base(new BaseSetting[] { numberOfMessages }, messages) { }
    }
}
