' Generic Script cluster resource for the filter service, as "SQLvdbCmd Cluster FilterService"
' configures it: when the resource comes online on a node, the virtual server's metadata folder
' is mounted with the filter service there; when it goes offline, it is dismounted.
' Private properties read: FilterServiceVirtualServerName, MountLocation.

Function RunCmd(arguments)
    Dim shell, folder
    Set shell = CreateObject("WScript.Shell")
    folder = CreateObject("Scripting.FileSystemObject").GetParentFolderName(Resource.ScriptFilepath)
    RunCmd = shell.Run("""" & folder & "\SQLvdbCmd.exe"" " & arguments, 0, True)
End Function

Function Open()
    Open = 0
End Function

Function Online()
    Resource.LogInformation "Mounting " & Resource.MountLocation & " for " & Resource.FilterServiceVirtualServerName
    Online = RunCmd("Cluster Mount """ & Resource.FilterServiceVirtualServerName & """ """ & Resource.MountLocation & """")
End Function

Function LooksAlive()
    LooksAlive = True
End Function

Function IsAlive()
    IsAlive = True
End Function

Function Offline()
    Resource.LogInformation "Dismounting " & Resource.FilterServiceVirtualServerName
    Offline = RunCmd("Cluster Dismount """ & Resource.FilterServiceVirtualServerName & """")
End Function

Function Terminate()
    Terminate = Offline()
End Function

Function Close()
    Close = 0
End Function
