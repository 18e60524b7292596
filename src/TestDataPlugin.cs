/*
 * Works out the plugin's licence state as a 30-day trial counted from a start time stored in
 * settings. It also builds the licence message, the debug text and the error list shown with it.
 * GetTrialStartAsync loads the start, or creates it on first use, and caches it in the instance.
 * GetLicenseStatusAsync compares the current time with the start plus TrialDays, and the other
 * methods build on that call. A configured serial number never yields Registered here; it only
 * adds a not-verified note.
 */
using System.Globalization;
using Nop.Core;
using Nop.Services.Configuration;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.SimpleCollection
{
    /// <summary>
    /// Licence check of the plugin: a 30-day trial from the first check after install; a serial number needs the licence server,
    /// which this installation cannot reach, so it is never accepted
    /// </summary>
    public class TestDataPlugin
    {
        #region Constants

        private const string TrialStartKey = "MelveVo.SimpleCollection.TrialStart";
        private const int TrialDays = 30;

        #endregion

        #region Fields

        private readonly ISettingService _settingService;
        private readonly ILocalizationService _localizationService;
        private readonly IStoreContext _storeContext;
        private readonly CollectionSettings _collectionSettings;
        private readonly List<string> _errors = new();
        private DateTime? _trialStart;
        private string _debug = string.Empty;

        #endregion

        #region Ctor

        public TestDataPlugin(ISettingService settingService,
            ILocalizationService localizationService,
            IStoreContext storeContext,
            CollectionSettings collectionSettings)
        {
            _settingService = settingService;
            _localizationService = localizationService;
            _storeContext = storeContext;
            _collectionSettings = collectionSettings;
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Reads the stored start once per instance. If the setting is missing or does not parse,
        /// the current UTC time is saved in round-trip format so that later checks reuse it.
        /// </summary>
        private async Task<DateTime> GetTrialStartAsync()
        {
            if (_trialStart.HasValue)
                return _trialStart.Value;

            var stored = await _settingService.GetSettingByKeyAsync<string>(TrialStartKey);
            // RoundtripKind keeps the UTC kind written by the "o" format, so comparisons with
            // DateTime.UtcNow stay in UTC.
            if (!DateTime.TryParse(stored, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var trialStart))
            {
                trialStart = DateTime.UtcNow;
                await _settingService.SetSettingAsync(TrialStartKey, trialStart.ToString("o", CultureInfo.InvariantCulture));
            }

            _trialStart = trialStart;
            return trialStart;
        }

        #endregion

        #region Methods

        public async Task<LicenseStatus> GetLicenseStatusAsync()
        {
            var trialEnd = (await GetTrialStartAsync()).AddDays(TrialDays);
            // Example: a start at 10:00 UTC on day 1 gives a trial end of 10:00 on day 31. Before
            // that moment the status is Trial, and from then on it is TrialExpired.
            var status = DateTime.UtcNow < trialEnd ? LicenseStatus.Trial : LicenseStatus.TrialExpired;
            // The debug text shows the serial number only as none or not verified, never its
            // value.
            _debug = $"status={status}; trial end={trialEnd:o}; serial number={(string.IsNullOrEmpty(_collectionSettings.SerialNumber) ? "none" : "not verified")}";

            return status;
        }

        public async Task<string> GetMessageAboutLicenceAsync()
        {
            var status = await GetLicenseStatusAsync();
            if (status == LicenseStatus.Registered)
                return string.Empty;

            // The resource name is chosen by status name, for example Licence.Trial or
            // Licence.TrialExpired, and its {0} placeholder is filled with the trial end date.
            var message = string.Format(await _localizationService.GetResourceAsync($"Plugins.MelveVo.SimpleCollection.Licence.{status}"), GetTrialPeriodEnd());
            if (!string.IsNullOrEmpty(_collectionSettings.SerialNumber))
                message += " " + await _localizationService.GetResourceAsync("Plugins.MelveVo.SimpleCollection.Licence.SerialNumberNotVerified");

            return message;
        }

        public async Task<string> GetStoreUrlAsync()
        {
            return (await _storeContext.GetCurrentStoreAsync()).Url;
        }

        public string GetTrialPeriodEnd()
        {
            // Blocks on the async start lookup so it can be called from synchronous code. Once the
            // start is cached, it returns without waiting on storage.
            return GetTrialStartAsync().GetAwaiter().GetResult().AddDays(TrialDays).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        public async Task RefreshRegisterAsync()
        {
            // Clearing the cache forces the next status check to reread the stored start, and the
            // error list is rebuilt from scratch.
            _trialStart = null;
            _errors.Clear();
            if (!string.IsNullOrEmpty(_collectionSettings.SerialNumber))
                _errors.Add(await _localizationService.GetResourceAsync("Plugins.MelveVo.SimpleCollection.Licence.SerialNumberNotVerified"));
            await GetLicenseStatusAsync();
        }

        public async Task<bool> RenewTrialPeriodAsync()
        {
            await GetLicenseStatusAsync();
            // Renewal is always refused: the call refreshes the debug text, adds a refusal error
            // and returns false.
            _errors.Add(await _localizationService.GetResourceAsync("Plugins.MelveVo.SimpleCollection.Licence.RenewRefused"));

            return false;
        }

        public string GetDebug()
        {
            return _debug;
        }

        public bool HasErrors()
        {
            return _errors.Any();
        }

        public IList<string> GetErrors()
        {
            // Returns the live list, not a copy, so callers see errors added later.
            return _errors;
        }

        #endregion
    }
}
