/*
 * Builds a RotationSettings object from the settings file, one Rotation.-prefixed key per field.
 * Each call reads the values through Config afresh, so a changed file shows in the next load but
 * not in an object already returned.
 */
namespace selmcrmi.DatabaseMaintenance
{
    /// <summary>
    /// When the main database is rotated, and how many rotated databases are kept (0: all).
    /// </summary>
    public class RotationSettings
    {
        public bool Enabled;
        public int Databases;
        public bool DeleteDatabases;
        public bool RotateOnRecordLimit;
        public long RecordLimit;
        public bool RotateOnSpaceLimit;
        public long SpaceLimit;
        public bool RotateAfterXWeeks;
        public int AfterXWeeks;
        public bool RotateEachXMonths;
        public int EachXMonths;
    }

    public static class MaintenanceSettingsMgr
    {
        /// <summary>
        /// The rotation settings (keys Rotation.Enabled, Rotation.Databases, ...); off by default.
        /// </summary>
        public static RotationSettings LoadRotationSettings()
        {
            RotationSettings s = new RotationSettings();
            // bool.TryParse accepts only true or false, in any letter case, so a value such as 1
            // or yes leaves the default false.
            s.Enabled = Config.GetBool("Rotation.Enabled", false);
            // A missing or unparsable number gives 0; the value is read as long and then cast to
            // int for the count fields.
            s.Databases = (int)Config.GetLong("Rotation.Databases", 0);
            s.DeleteDatabases = Config.GetBool("Rotation.DeleteDatabases", false);
            s.RotateOnRecordLimit = Config.GetBool("Rotation.RotateOnRecordLimit", false);
            s.RecordLimit = Config.GetLong("Rotation.RecordLimit", 0);
            s.RotateOnSpaceLimit = Config.GetBool("Rotation.RotateOnSpaceLimit", false);
            s.SpaceLimit = Config.GetLong("Rotation.SpaceLimit", 0);
            s.RotateAfterXWeeks = Config.GetBool("Rotation.RotateAfterXWeeks", false);
            s.AfterXWeeks = (int)Config.GetLong("Rotation.AfterXWeeks", 0);
            s.RotateEachXMonths = Config.GetBool("Rotation.RotateEachXMonths", false);
            s.EachXMonths = (int)Config.GetLong("Rotation.EachXMonths", 0);
            return s;
        }
    }
}
