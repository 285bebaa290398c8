using System;
using System.Collections.Generic;


namespace Core.Server
{
    [Serializable]
    public class RemoteServerInfoCollection : List<RemoteServerInfo>
    { 
        /// <summary>
        /// Only Adds the given server if it is not there already - case insensitive
        /// </summary>
        /// <param name="server"></param>
        public void AddNotThere(string server, int p)
        {
             // A case-insensitive name match updates the existing entry's port instead of adding a
             // second entry for the same server.
             foreach (RemoteServerInfo info in this)
            {
                if (0 == string.Compare(info.Name, server, true)) // case insensitive equey check
                {
                    info.Port = p;
                    return;// found it 
                }
            }

             Add(new RemoteServerInfo(server, p));
        }
    }
}
