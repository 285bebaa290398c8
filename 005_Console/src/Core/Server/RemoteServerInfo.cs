using System;

namespace Core.Server
{
    /// <summary>
    /// A server the console talks to, by name, and the port its service listens on.
    /// </summary>
    [Serializable]
    public class RemoteServerInfo
    {
        private readonly string _name;
        private int _port;

        public RemoteServerInfo(string name, int port)
        {
            _name = name;
            _port = port;
        }

        public string Name
        {
            get { return _name; }
        }

        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }
    }
}
