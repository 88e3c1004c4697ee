/*
 * Holds the connection details for one database as five plain string properties, each backed
 * directly by its own field with no checks, so null or empty values pass through unchanged to
 * whoever builds connection strings or command lines from them.
 */
using System;

namespace TorraDex.SqlAzureBackup.Client.Code
{
    [Serializable]
    public class BackupProfile
    {
        private string _name;
        private string _server;
        private string _catalog;
        private string _user;
        private string _password;

        public string ProfileName
        {
            get { return _name; }
            set { _name = value; }
        }
        public string Server
        {
            get { return _server; }
            set { _server = value; }
        }
        public string Catalog
        {
            get { return _catalog; }
            set { _catalog = value; }
        }
        public string User
        {
            get { return _user; }
            set { _user = value; }
        }
        public string Password
        {
            get { return _password; }
            set { _password = value; }
        }
    }
}
