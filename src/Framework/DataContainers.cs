using System;
using System.Security.Principal;

namespace Encore.DataContainers
{
    /// <summary>
    /// Kind of an interaction; stored as InteractionTypeID.
    /// </summary>
    public enum InteractionType
    {
        PatientMessage = 1,
        MessagesClearedOnDevice = 2
    }

    /// <summary>
    /// An event in a patient's record. Each interaction class names its own InteractionType.
    /// </summary>
    public abstract class InteractionData
    {
        public abstract InteractionType InteractionType { get; }
        public int InteractionID { get; set; }
        public Guid InteractionGUID { get; set; }
        public int PatientID { get; set; }
        public int CreatedByPersonID { get; set; }
        public DateTime InteractionTime { get; set; }
        public DateTime LastUpdateTime { get; set; }
    }

    /// <summary>
    /// The signed-in user, carried by the thread's current principal.
    /// </summary>
    public class EncoreIdentity : GenericIdentity
    {
        public EncoreIdentity(string name, int userID, int companyID) : base(name)
        {
            UserID = userID;
            CompanyID = companyID;
        }

        public int UserID { get; }
        public int CompanyID { get; }
    }
}

namespace Encore.DataContainers.RDAS
{
    /// <summary>
    /// Type of a modem queue entry; stored as ModemQueueTypeID.
    /// </summary>
    public enum ConfigTypes
    {
        FancyMessaging = 1
    }

    /// <summary>
    /// One entry of a device's modem queue.
    /// </summary>
    public class ConfigWork
    {
        public ConfigTypes Type { get; set; }
        public int ReferenceId { get; set; }
    }
}
