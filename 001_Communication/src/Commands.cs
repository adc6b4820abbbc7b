/*
 * Holds string command names, each spelled exactly like its own identifier, so a name read from a
 * packet can be compared directly with these constants.
 */
namespace Communication {
    public static class Commands {
        /// <summary>
        /// Stands apart from the group below and follows the same rule: its value matches its
        /// identifier.
        /// </summary>
        public const string INITIALIZE_DRIVES_CONFIGURATION = "INITIALIZE_DRIVES_CONFIGURATION";

        public const string ABORT_OPERATION = "ABORT_OPERATION";
        public const string CANCEL_ABORT_OPERATION = "CANCEL_ABORT_OPERATION";
        public const string REGISTER_IN_OS = "REGISTER_IN_OS";
        public const string UNREGISTER_FROM_OS = "UNREGISTER_FROM_OS";
        public const string IS_REGISTERED_IN_OS = "IS_REGISTERED_IN_OS";
        public const string GET_STATUS_FOR_MONITOR = "GET_STATUS_FOR_MONITOR";
        public const string IDENTIFY_DEVICE = "IDENTIFY_DEVICE";
        public const string PROCESS_ATA_COMMAND = "PROCESS_ATA_COMMAND";
        public const string READ_BYTE = "READ_BYTE";
        public const string READ_SECTOR_DIRECT = "READ_SECTOR_DIRECT";
        public const string READ_STATUS = "READ_STATUS";
        public const string READ_STATUS_IMMEDIATE = "READ_STATUS_IMMEDIATE";
        public const string READ_WORD = "READ_WORD";
        public const string RESET = "RESET";
        public const string WRITE_BYTE = "WRITE_BYTE";
        public const string WRITE_SECTOR_DIRECT = "WRITE_SECTOR_DIRECT";
        public const string WRITE_WORD = "WRITE_WORD";
        /// <summary>
        /// From here on the names carry the SCSI_ prefix.
        /// </summary>
        public const string SCSI_INQUIRE = "SCSI_INQUIRE";
        public const string SCSI_READ_CAPACITY = "SCSI_READ_CAPACITY";
        public const string SCSI_READ_SECTORS = "SCSI_READ_SECTORS";
        public const string SCSI_WRITE_SECTORS = "SCSI_WRITE_SECTORS";
        /// <summary>
        /// This is a distinct name from SCSI_READ_SECTORS, so it must be matched exactly and not by
        /// prefix.
        /// </summary>
        public const string SCSI_READ_SECTORS_TIMEOUT = "SCSI_READ_SECTORS_TIMEOUT";
        public const string SCSI_VERIFY_SECTORS = "SCSI_VERIFY_SECTORS";
        public const string SCSI_PLAN_READING_IN_CACHE = "SCSI_PLAN_READING_IN_CACHE";
        public const string SCSI_INITIALIZE_DISK_TO_DISK_COPY_MODE = "SCSI_INITIALIZE_DISK_TO_DISK_COPY_MODE";
        public const string SCSI_STOP_DISK_TO_DISK_COPY_MODE = "SCSI_STOP_DISK_TO_DISK_COPY_MODE";

    }
}
