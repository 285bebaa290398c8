/*
 * Serializable holder for a username and password; both start as empty strings. The private
 * parameterless constructor leaves the two-argument constructor as the only public way to create
 * one.
 */
using System;

namespace Core
{
    [Serializable()]
    public class UsernamePassword
    {
        private string _username = string.Empty;
        private string _password = string.Empty;

        private UsernamePassword()
        {

        }
        public UsernamePassword(string username, string password)
        {
            _username = username;
            _password = password;
        }


        public string Username
        {
            get { return _username; }
            set { _username = value; }
        }


        public string Password
        {
            get { return _password; }
            set { _password = value; }
        }

    }
}
