using System;
using System.IO;
namespace Melretro.SQLsafe.Shared.Service
{
    /// <summary>
    /// contains parameters that control the service functionality
    /// </summary>
    [Serializable]
    public abstract class ServiceConfig
    {
        private bool prevalenceFlushAfterCommand;
        private string statusCacheDir;
        protected ServiceConfig()
        {
            this.prevalenceFlushAfterCommand = false;
        }
        /// <summary>
        /// Gets or sets whether the prevalence engine flushes after each command.
        /// </summary>
        public bool PrevalenceFlushAfterCommand
        {
            get { return prevalenceFlushAfterCommand; }
            set { prevalenceFlushAfterCommand = value; }
        }
        /// <summary>
        /// Gets or sets the status cache directory.
        /// </summary>
        /// <value>The status cache dir.</value>
        public string StatusCacheDir
        {
            // The stored folder is always joined to RegistrySettings.SharedPath when read, so a
            // relative value ends up under the shared path.
            get { return Path.Combine(RegistrySettings.SharedPath, statusCacheDir); }
            // A null value is stored as an empty string, so the Path.Combine in the getter gets an
            // empty string rather than null.
            protected set { statusCacheDir = value ?? string.Empty; }
        }
        /// <summary>
        /// Copies to.
        /// </summary>
        /// <param name="config">The config.</param>
        protected void CopyTo(ServiceConfig config)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }
            // The fields are copied directly, so the stored relative folder is carried over
            // instead of the combined path the getter returns.
            config.prevalenceFlushAfterCommand = this.prevalenceFlushAfterCommand;
            config.statusCacheDir = this.statusCacheDir;
        }
    }
}
