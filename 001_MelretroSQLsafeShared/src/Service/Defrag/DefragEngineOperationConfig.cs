/*
 * Holds the per-run state a defrag operation carries while it works against one SQL Server
 * instance: the wrapped operation settings, the detected version and case sensitivity, start and
 * end times, the operation guid and the canonical host and instance names. Most members are plain
 * get/set pairs. The name members build an upper-cased HOST\INSTANCE form and fall back to the
 * operation's configured host name when no canonical host has been set.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared.Service.Defrag
{
	public sealed class DefragEngineOperationConfig : ISqlEngineOperationConfig
	{
		private readonly BackupServiceConfig _serviceConfig;

		private SqlServerVersion _sqlServerVersion;
		private SqlServerVersionMajor _sqlServerVersionMajor;
		private bool _isCaseSensitive;
		private DateTime _startTime;
		private DateTime _endTime;
		private DefragOperationConfig _operationConfig;
		private string _hostNameCanonical;
		private string _instanceNameCanonical;
		private Guid _opGuid;

		/// <summary>
		/// operationConfig is read at once for its guid, so it must not be null; a null
		/// serviceConfig is replaced by a default one. Start and end times begin at the same UTC
		/// instant.
		/// </summary>
		public DefragEngineOperationConfig(DefragOperationConfig operationConfig, BackupServiceConfig serviceConfig)
		{
			_serviceConfig = serviceConfig ?? new BackupServiceConfig();
			_operationConfig = operationConfig;
			_startTime = _endTime = DateTime.UtcNow;
			_opGuid = operationConfig.OperationConfigGuid;
		}

		public SqlServerVersion SqlServerVersion
		{
			get { return _sqlServerVersion; }
			set { _sqlServerVersion = value; }
		}

		public SqlServerVersionMajor SqlServerVersionMajor
		{
			get { return _sqlServerVersionMajor; }
			set { _sqlServerVersionMajor = value; }
		}

		public bool IsInstanceCaseSensitive
		{
			get { return _isCaseSensitive; }
			set { _isCaseSensitive = value; }
		}

		/// <summary>
		/// Uses the configured SQL login when it is set; otherwise the name of the current thread's
		/// principal.
		/// </summary>
		public string OperationUsername
		{
			get
			{
				if (_operationConfig.SqlServerUsername != null)
					return _operationConfig.SqlServerUsername;

				return Thread.CurrentPrincipal.Identity.Name;
			}
		}

		public DateTime StartTime
		{
			get { return _startTime; }
			set { _startTime = value; }
		}

		public DateTime EndTime
		{
			get { return _endTime; }
			set { _endTime = value; }
		}

		public string InstanceNameCanonical
		{
			get { return _instanceNameCanonical; }
			set { _instanceNameCanonical = value == null ? null : value.ToUpper(); }
		}

		public string HostNameCanonical
		{
			get { return _hostNameCanonical; }
			set { _hostNameCanonical = value; }
		}

		public string SqlServerNameCanonical
		{
			get
			{
				// Host "srv1" with instance "sql01" gives "SRV1\SQL01"; with no instance it is
				// just "SRV1".
				return (_instanceNameCanonical == null) ?
					(_hostNameCanonical ?? _operationConfig.HostName).ToUpper() :
					(_hostNameCanonical ?? _operationConfig.HostName).ToUpper() + "\\" + _instanceNameCanonical.ToUpper();
			}
			set
			{
				ArgumentHelper.AssertNotNullOrEmpty(value, "CompleteServerInstanceNameCanonical");
				_hostNameCanonical = SqlServerHelper.GetHostName(value);
				string instanceName = SqlServerHelper.GetInstanceName(value);
				// An empty instance is stored as null so the getter returns the host name alone.
				_instanceNameCanonical = string.IsNullOrEmpty(instanceName) ? null : instanceName;
			}
		}

		public DefragOperationConfig OperationConfig
		{
			get { return _operationConfig; }
		}

		public Guid OperationGuid
		{
			get { return _opGuid; }
			set { _opGuid = value; }
		}

		IOperationConfig ISqlEngineOperationConfig.OperationConfig
		{
			get { return _operationConfig; }
		}
	}
}
