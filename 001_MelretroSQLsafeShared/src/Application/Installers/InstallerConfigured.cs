/*
 * Event-argument types for an installer, each carrying data between the code that raises an event
 * and its handlers. They follow two patterns. InstallerEventArgs and InstallerProgressEventArgs
 * are immutable notices whose values are fixed in the constructor. The prompt, CPU-family,
 * SQL-auth and Windows-identity types instead hold read-only inputs next to settable members, so a
 * handler can write back an answer such as a dialog result, a replacement credential or a Cancel
 * flag. The raiser reads those members once the handlers return.
 */
using System;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Security.Permissions;
using System.Management;
using System.IO.Compression;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Server.License;
using Melretro.SQLsafe.Shared.Utility;

using Melretro.SQLsafe.Shared.Server;

using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;

namespace Melretro.SQLsafe.Shared.Application.Installers
{
    /// <summary>
    /// Cancel starts false, while CpuFamily stays at the enum's default value until a handler
    /// assigns it. A reader therefore cannot tell an unset family from one that was explicitly set
    /// to that default.
    /// </summary>
    public class InstallerCpuFamilyRequestEventArgs : EventArgs
    {
        private WmiHelper.CpuFamily cpuFamily;
        private Boolean cancel;

        public InstallerCpuFamilyRequestEventArgs()
        {
            cancel = false;
        }


        public WmiHelper.CpuFamily CpuFamily
        {
            get
            {
                return cpuFamily;
            }
            set
            {
                cpuFamily = value;
            }
        }


        public Boolean Cancel
        {
            get
            {
                return cancel;
            }
            set
            {
                cancel = value;
            }
        }
    }


    /// <summary>
    /// All three values are readonly and set only in the constructor, so an instance cannot change
    /// after it is raised.
    /// </summary>
    public sealed class InstallerEventArgs : EventArgs
    {
        readonly string message;
        readonly Boolean noAbort;
        readonly object data;

        /// <summary>
        /// This two-argument form forwards to the full constructor with null data, so Data is null
        /// unless the caller supplies it.
        /// </summary>
        public InstallerEventArgs(string message, Boolean noAbort) : this(message, noAbort, null) { }
        

        public InstallerEventArgs( string message, Boolean noAbort, object data )
        {
            // Only message is checked; data may be null, while a null message throws
            // ArgumentNullException.
            if( message == null )
                throw new ArgumentNullException( "message" );

            this.message = message;
            this.noAbort = noAbort;
            this.data = data;
        }


        public string Message { get { return message; } }

        public object Data { get { return data; } }

        public Boolean NoAbort { get { return noAbort; } }
    }


    public sealed class InstallerProgressEventArgs : EventArgs
    {
        readonly int percent;

        public InstallerProgressEventArgs( int percent )
        {
            this.percent = percent;
        }

        public int Percent { get { return percent; } }
    }


    /// <summary>
    /// Message is fixed, but DialogResult and the two display flags are mutable so a handler can
    /// read them and write its choice back. The constructor never sets ShowCancel or ShowOnlyOK, so
    /// both start false until someone sets them.
    /// </summary>
    public class InstallerPromptEventArgs : EventArgs
    {
        readonly String message;
        DialogResult dialogResult;
        Boolean showCancel;
        Boolean showOK;

        public InstallerPromptEventArgs( String message, DialogResult dialogResult )
        {
            if( message == null )
            {
                throw new ArgumentNullException( "message" );
            }

            this.message = message;
            this.dialogResult = dialogResult;
        }


        public String Message { get { return message; } }

        public DialogResult DialogResult
        {
            get
            {
                return dialogResult;
            }
            set
            {
                dialogResult = value;
            }
        }

        public Boolean ShowCancel
        {
            get
            {
                return showCancel;
            }
            set
            {
                showCancel = value;
            }
        }

        /// <summary>
        /// This property reads and writes the showOK field; no other member touches that field.
        /// </summary>
        public Boolean ShowOnlyOK
        {
            get
            {
                return showOK;
            }
            set
            {
                showOK = value;
            }  
        }
    }


    /// <summary>
    /// The constructor rejects a null or empty instance name and a null token. NewAuthToken starts
    /// null and Cancel starts false, so a handler that does nothing leaves both at those values.
    /// </summary>
    public class InstallerSqlAuthRequestEventArgs : EventArgs
    {
        private readonly string instanceName;
        private readonly SqlServerAuthToken authToken;
        private SqlServerAuthToken newAuthToken;
        private Boolean cancel;


        public InstallerSqlAuthRequestEventArgs(string instanceName, SqlServerAuthToken token)
        {
            ArgumentHelper.AssertNotNullOrEmpty( instanceName, "instanceName" );
            ArgumentHelper.AssertNotNull( token, "token" );

            this.instanceName = instanceName;
            this.authToken = token;
            this.newAuthToken = null;
            this.cancel = false;
        }


        public string InstanceName
        {
            get
            {
                return instanceName;
            }
        }

        public SqlServerAuthToken AuthToken
        {
            get
            {
                return authToken;
            }
        }

        public SqlServerAuthToken NewAuthToken
        {
            get
            {
                return newAuthToken;
            }
            set
            {
                // Because the setter rejects null, NewAuthToken can only move from null to a token
                // and never back. A non-null value after the handlers run means at least one of
                // them supplied a replacement.
                ArgumentHelper.AssertNotNull( value, "NewAuthToken" );
                newAuthToken = value;
            }
        }


        public Boolean Cancel
        {
            get
            {
                return cancel;
            }
            set
            {
                cancel = value;
            }
        }
    }


    /// <summary>
    /// Unlike the SQL-auth request, the constructor does not validate its argument, so
    /// CurrentIdentity may be null. NewIdentity and Hostname accept any value, including null, and
    /// both start null.
    /// </summary>
    public class InstallerWindowsIdentityRequestEventArgs : EventArgs
    {
        private readonly WindowsIdentityToken identity;
        private WindowsIdentityToken newIdentity;
        private Boolean cancel;
        private string hostName;

        public InstallerWindowsIdentityRequestEventArgs(WindowsIdentityToken identity)
        {
            this.identity = identity;
            this.cancel = false;
        }


        public WindowsIdentityToken CurrentIdentity
        {
            get
            {
                return identity;
            }
        }

        public WindowsIdentityToken NewIdentity
        {
            get
            {
                return newIdentity;
            }
            set
            {
                newIdentity = value;
            }
        }


        public Boolean Cancel
        {
            get
            {
                return cancel;
            }
            set
            {
                cancel = value;
            }
        }

        public string Hostname
        {
            get
            {
                return hostName;
            }
            set
            {
                hostName = value;
            }
        }
    }
}
