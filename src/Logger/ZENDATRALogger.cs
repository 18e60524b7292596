using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Misc.SimpleCollection.Logger
{
    /// <summary>
    /// Writes the plugin's debug messages to a text file under App_Data
    /// </summary>
    public class ZENDATRALogger
    {
        #region Fields

        private readonly bool _enabled;

        #endregion

        #region Ctor

        public ZENDATRALogger(bool enabled)
        {
            _enabled = enabled;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Appends a timestamped line to the log file
        /// </summary>
        public async Task LogMessageAsync(string message)
        {
            if (!_enabled)
                return;

            var path = GetLogFilePath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            await File.AppendAllTextAsync(path, $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
        }

        /// <summary>
        /// Deletes the log file
        /// </summary>
        public void ClearLogFile()
        {
            var path = GetLogFilePath();
            if (File.Exists(path))
                File.Delete(path);
        }

        /// <summary>
        /// Reads the log file; null when there is no file
        /// </summary>
        public async Task<byte[]> ReadAllBytesAsync()
        {
            var path = GetLogFilePath();
            return File.Exists(path) ? await File.ReadAllBytesAsync(path) : null;
        }

        /// <summary>
        /// Gets the full path of the log file
        /// </summary>
        public string GetLogFilePath()
        {
            return EngineContext.Current.Resolve<INopFileProvider>().MapPath("~/App_Data/SimpleCollection.log");
        }

        #endregion
    }
}
