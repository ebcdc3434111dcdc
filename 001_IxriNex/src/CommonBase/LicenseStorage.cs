using IxriNex.Common;

namespace IxriNex.CommonBase
{
    /// <summary>
    /// Keeps the trial record as small files in the machine-wide IxriNex folder under
    /// CommonApplicationData, shared by every instance: the day of the first run and the day of the
    /// last trial extension, each stored as the ticks of that date.
    /// </summary>
    public class LicenseStorage : ILicenseStore
    {
        private const string FirstRunName = "TrialStart";
        private const string ExtendedName = "TrialExtended";

        private readonly string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), App.APP_NAME);

        public bool Exists(string name) => File.Exists(PathOf(name));

        public byte[] Get(string name) => File.ReadAllBytes(PathOf(name));

        public void Set(string name, byte[] data)
        {
            Directory.CreateDirectory(directory);
            File.WriteAllBytes(PathOf(name), data);
        }

        public void Delete(string name) => File.Delete(PathOf(name));

        /// <summary>
        /// Trial days left on the given date (0 on the last day), counted from the first run or the
        /// last extension, whichever is later; the first call records the first run. Otherwise -1
        /// when no date was given, -2 when the trial is over, -3 when the date lies before the
        /// recorded start or the record is unreadable (clock set back or record altered), -4 when
        /// the record cannot be read or written.
        /// </summary>
        public int IsValidSerial(DateTime testdate)
        {
            if (testdate == default)
                return -1;

            try
            {
                DateTime today = testdate.Date;
                if (!Exists(FirstRunName))
                    SetDate(FirstRunName, today);

                DateTime? start = GetDate(FirstRunName);
                DateTime? extended = Exists(ExtendedName) ? GetDate(ExtendedName) : start;
                if (start == null || extended == null)
                    return -3;

                if (extended > start)
                    start = extended;

                if (today < start)
                    return -3;

                int days = Settings.TrialPeriodDays - (today - start.Value).Days;
                return days >= 0 ? days : -2;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return -4;
            }
        }

        /// <summary>
        /// Starts a new trial period on the given day.
        /// </summary>
        public bool ExtendTrial(DateTime date)
        {
            SetDate(ExtendedName, date.Date);
            return true;
        }

        /// <summary>
        /// This store has no earlier format on any platform, so there is nothing to remove.
        /// </summary>
        public void CleanupLegacyArtifacts()
        {
        }

        private string PathOf(string name) => Path.Combine(directory, name);

        private void SetDate(string name, DateTime date) => Set(name, BitConverter.GetBytes(date.Ticks));

        private DateTime? GetDate(string name)
        {
            byte[] data = Get(name);
            if (data.Length != sizeof(long))
                return null;

            long ticks = BitConverter.ToInt64(data, 0);
            return ticks >= DateTime.MinValue.Ticks && ticks <= DateTime.MaxValue.Ticks ? new DateTime(ticks) : null;
        }
    }
}
