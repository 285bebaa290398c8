/*
 * Contract for turning backup or restore operation configs into command-line script text, with
 * CliVersion settable by callers; one backup overload takes a single config plus separate database
 * include and exclude lists.
 */
using System;
using System.Collections.Generic;
using Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared.Application.CommandLine
{
    public interface IScriptGenerator
    {
        bool AllowExtendedServerNames { get; }
        CommandLineArgumentCollection ManditoryArguments { get; }
        Version CliVersion { get; set; }
        string GetScript(params BackupOperationConfig[] configs);
        string GetScript(BackupOperationConfig config, IList<string> includeDatabases, IList<string> excludeDatabases);
        string GetScript(params RestoreOperationConfig[] configs);
    }
}
