using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Security.Principal;
using System.Windows.Forms;
using Melretro.SQLsafe.Shared.Application.Installers.SiteManager;

namespace Melretro.SQLsafe.Shared.Application.Installers
{
    /// <summary>
    /// Base class for installing components on remote machines.
    /// </summary>
    public abstract class InstallerBase
    {
        #region Constructors

        /// <summary>
        /// Sets the hostname, and the credentials for accessing the resources on the machine when modifying features.
        /// </summary>
        /// <param name="hostName">The host name of the computer that will have features modified.</param>
        /// <exception cref="ArgumentNullException">hostname is a null reference.</exception>
        protected InstallerBase(string hostName)
        {
            if (hostName == null)
            {
                throw new ArgumentNullException("hostName");
            }

            // An empty name, "." and "localhost" all stand for the local machine and are replaced
            // by its real name, so share lookups use that name.
            if (hostName == string.Empty || hostName == "." || hostName.ToLower() == "localhost")
            {
                hostName = Environment.MachineName;
            }

            this.hostName = hostName;

            windowsIdentity = null;
            verifyHostAccess = true;
            this.wmi        = new WmiHelper();
        }       

        /// <summary>
        /// Sets the hostname, and the credentials for accessing the resources on the machine when modifying features.
        /// </summary>
        /// <param name="hostName">The host name of the computer that will have features modified.</param>
        /// <param name="windowsIdentity">WindowsIdentityToken for accessing the machine.</param>
        /// <param name="upgradeAgent">Indicates that an existing agent should be upgraded.</param>
        /// <exception cref="ArgumentNullException">hostname is a null reference.</exception>
        protected InstallerBase(string hostName, WindowsIdentityToken windowsIdentity, bool upgradeAgent)
        {
            if (hostName == null)
            {
                throw new ArgumentNullException("hostName");
            }

            if (hostName == string.Empty || hostName == "." || hostName.ToLower() == "localhost")
            {
                hostName = Environment.MachineName;
            }

            this.hostName = hostName;
            this.upgradeAgent = upgradeAgent;

            // Assigns the field, not the property, so neither the WMI authentication nor a next
            // installer is touched here.
            this.windowsIdentity = windowsIdentity;
            this.verifyHostAccess = true;
            this.wmi = new WmiHelper();
        }

        #endregion

        #region Properties

        /// <summary>
        /// The host name of the computer that the features are being installed on.
        /// </summary>
        public string HostName
        {
            get { return hostName; }
        }

        /// <summary>
        /// WindowsIdentityToken for accessing the machine.
        /// </summary>
        public WindowsIdentityToken WindowsIdentity
        {
            get { return windowsIdentity; }

            set
            {
                windowsIdentity = value;
                // Keeps the WMI credentials in step with the identity; a null identity clears
                // them, and WMI then uses the caller's own credentials.
                wmi.Authentication = windowsIdentity != null ? windowsIdentity.GetAuthToken() : null;

                if (nextInstaller != null)
                {
                    nextInstaller.WindowsIdentity = value;
                }
            }
        }

        /// <summary>
        /// Indicates whether the the hostname and WindowsIdentityToken should be verified when setting features to be installed. Default is true.
        /// </summary>        
        public bool VerifyHostAccess
        {
            get { return verifyHostAccess; }
            set { verifyHostAccess = value; }
        }

        /// <summary>
        /// <see cref="WmiHelper"/> used when setting features and checking their status. This object sets the machine name,
        /// and access credentials that are used in the management scope.
        /// </summary>
        public WmiHelper Wmi
        {
            get { return wmi; }
        }

        /// <summary>
        /// Next <see cref="InstallerBase"/> to process after current one is complete.
        /// </summary>
        public InstallerBase NextInstaller
        {
            get { return nextInstaller; }
            set
            {
                //  find end of the installers chain
                var tail = value;
                if (tail != null)
                {
                    while (tail.nextInstaller != null)
                    {
                        tail = tail.nextInstaller;
                    }
                }
                //  if there is another installer in the new chain ...
                if (tail != null)
                {
                    //  ... append existing chain to it
                    tail.nextInstaller = nextInstaller;
                }

                nextInstaller = value;
                if (nextInstaller != null)
                {
                    // The WindowsIdentity setter passes the value on down the chain, so every
                    // installer after this one shares this identity.
                    nextInstaller.WindowsIdentity = windowsIdentity;
                }
            }
        }
        
        #endregion

        #region Operations

        /// <summary>
        /// Installs all of the components of this Installer on the target computer.
        /// </summary>
        public abstract void Install();

        #endregion

        #region Events

        public event EventHandler<InstallerEventArgs> StatusChanged;

        protected void OnStatusChanged(InstallerEventArgs eventArgs)
        {
            if (StatusChanged != null)
            {
                StatusChanged(this, eventArgs);
            }

        }

        protected void OnStatusChanged(string message, Boolean noAbort)
        {
            OnStatusChanged(new InstallerEventArgs(message, noAbort));
        }

        protected void OnStatusChanged(String message)
        {
            OnStatusChanged(message, false);
        }

        public event EventHandler<InstallerProgressEventArgs> ProgressChanged;

        public void OnProgressChanged(int percent)
        {
            if (ProgressChanged != null)
            {
                ProgressChanged(this, new InstallerProgressEventArgs(percent));
            }
        }


        public event EventHandler<InstallerWindowsIdentityRequestEventArgs> WindowsIdentityRequest;

        protected bool OnWindowsIdentityRequest()
        {
            if (WindowsIdentityRequest != null)
            {
                var e = new InstallerWindowsIdentityRequestEventArgs(windowsIdentity);

                WindowsIdentityRequest(this, e);

                // On cancel the current identity is kept. On accept the new identity, which may be
                // null, replaces it and is passed on down the chain.
                if(!e.Cancel)
                {
                    WindowsIdentity = e.NewIdentity;
                }
                
                return !e.Cancel;
            }

            // Without a handler no new credentials can be obtained, so the retry loop stops.
            return false;
        }


        public event EventHandler<InstallerCpuFamilyRequestEventArgs> CpuFamilyRequest;

        protected void OnCpuFamilyRequest(InstallerCpuFamilyRequestEventArgs e)
        {
            if(CpuFamilyRequest != null)
            {
                CpuFamilyRequest(this, e);
            }            
        }


        public event EventHandler<InstallerPromptEventArgs> PromptUser;

        protected bool OnPromptUser(string message)
        {
            return OnPromptUser(message, true);
        }

        protected bool OnPromptUser(string message, bool showCancel)
        {
            if (PromptUser != null)
            {
                var e = new InstallerPromptEventArgs(message, DialogResult.None);
                e.ShowCancel = showCancel;

                PromptUser(this, e);

                // Only OK or Yes count as consent. Without a handler the answer is no.
                return (e.DialogResult == DialogResult.OK || e.DialogResult == DialogResult.Yes);
            }

            return false;
        }

        protected DialogResult OnPromptUserForDialogResult(string message)
        {
            if (PromptUser != null)
            {
                var e = new InstallerPromptEventArgs(message, DialogResult.None);

                PromptUser(this, e);

                return e.DialogResult;
            }

            // Without a handler the answer is OK, so the caller goes on.
            return DialogResult.OK;
        }

        protected bool OnPromptUserForError(string message, bool showOK)
        {
            if (PromptUser != null)
            {
                var e = new InstallerPromptEventArgs(message, DialogResult.OK);
                e.ShowOnlyOK = showOK;

                PromptUser(this, e);

                return (e.DialogResult == DialogResult.OK);
            }

            // Without a handler the error is not confirmed.
            return false;
        }

        /// <summary>
        /// Verifies that the host name, and WindowsIdentityToken can access resources on the target computer.
        /// To disable verification the <see cref="VerifyHostAccess"/> property must be set to false.
        /// </summary>
        protected virtual void TryVerifyHostAccess()
        {
            if (verifyHostAccess)
            {
                try
                {
                    OnStatusChanged("Connecting To Host");
                    var sharePath = wmi.GetSharePath(HostName, "ADMIN$");

                    // A missing ADMIN$ share is treated the same as denied access, which leads to
                    // a request for new credentials.
                    if (sharePath == null)
                    {
                        throw new UnauthorizedAccessException();
                    }
                }
                catch (ManagementException mex)
                {
                    // Only access-denied WMI errors lead to a credential request; any other WMI
                    // error is passed on unchanged.
                    if (mex.ErrorCode == ManagementStatus.AccessDenied)
                    {
                        throw new UnauthorizedAccessException();
                    }
                    else
                    {
                        throw;
                    }
                }
                catch (InvalidOperationException)
                {
                    // Treated as an access failure, so it also leads to a credential request.
                    throw new UnauthorizedAccessException();
                }
            }
        }

        protected bool ExecuteTasks<TSettings>(TSettings settings, IList<InstallTask<TSettings>> tasks, out Exception exception)
        {
            try
            {
                ExecutePrivilegedMethod(() =>
                    {
                        for (var i = 0; i < tasks.Count; i++)
                        {
                            Exception ex;
                            if (!tasks[i].Invoke(settings, out ex))
                            {
                                Logger.Debug(ex);      // logged the mesasge of the exception that just happened.
                                throw ex;
                            }

                            // Progress is the share of tasks done after task i, spread so the
                            // first reports 0 and the last 100; with 5 tasks the reports are 0,
                            // 25, 50, 75, 100. A single task reports 100 directly, avoiding a
                            // division by zero.
                            OnProgressChanged(tasks.Count > 1 ? (int)(((float)i / (float)(tasks.Count - 1)) * 100) : 100);
                        }

                        OnStatusChanged("Complete");
                    });

                exception = null;
                // Failures are reported through the out parameter and the return value, never
                // thrown to the caller.
                return true;
            }
            catch (Exception ex)
            {
                Logger.Debug(ex);      // logged the mesasge of the exception that just happened.
                exception = ex;
                return false;
            }
        }

        protected void ExecutePrivilegedMethod(InstallMethod method)
        {
            // Repeats until the method completes or the user declines new credentials. Each pass
            // impersonates again with the identity current at that time, reruns the host check and
            // restarts the whole method, so every task in ExecuteTasks runs again from the first
            // one.
            while (true)
            {
                WindowsImpersonationContext impersonationContext = null;
                try
                {
                    //if impersonation fails with UnauthorizedAccessException, windows user will be 
                    //asked to input credentials and call will be tried again
                    if (windowsIdentity != null)
                    {
                        impersonationContext = windowsIdentity.Identity.Impersonate();
                    }

                    TryVerifyHostAccess();

                    method();

                    break; //install successully stop loop
                }
                catch (UnauthorizedAccessException unauthorizedEx)
                {
                    // if we are impersonating, a false UnauthorizedAccessException might be thrown from a remote machine
                    if (impersonationContext != null)
                    {
                        // Impersonation is ended before asking for credentials so the request
                        // handler runs under the process's own identity. The field is cleared so
                        // the finally block does not dispose it a second time.
                        impersonationContext.Dispose();
                        impersonationContext = null;
                    }

                    var response = OnWindowsIdentityRequest();

                    //if windows user clicks cancel, leave the method
                    if (!response)
                    {
                        // Reached when the user cancels or no handler is attached. The access
                        // failure is kept as the inner exception.
                        throw new InvalidOperationException(string.Format("Could not access {0}.", hostName), unauthorizedEx);
                    }
                }
                finally
                {
                    if (impersonationContext != null)
                    {
                        impersonationContext.Dispose();
                        impersonationContext = null;
                    }
                }
            }
        }

        protected delegate void InstallMethod();

        protected delegate bool InstallTask<TSettings>(TSettings settings, out Exception exception);

        #endregion

        #region Members

        private readonly string hostName;
        private readonly bool upgradeAgent;
        private WindowsIdentityToken windowsIdentity;
        private bool verifyHostAccess;
        protected WmiHelper wmi;
        private InstallerBase nextInstaller = null;

        #endregion
    }
}
