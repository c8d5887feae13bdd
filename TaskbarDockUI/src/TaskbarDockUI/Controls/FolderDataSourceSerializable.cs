/*
 * Holds a folder path and a list of file names as plain fields, which the Serializable attribute
 * lets runtime serializers copy; the empty constructor leaves both null.
 */
using System;
using System.Collections.Generic;

namespace TaskbarDockUI.Controls
{
    [Serializable]
    public class FolderDataSourceSerializable
    {
        private string _FolderPath;
        private List<string> _Files;

        public string FolderPath
        {
            get { return _FolderPath; }
            set { _FolderPath = value; }
        }

        public List<string> Files
        {
            get { return _Files; }
            set { _Files = value; }
        }

        public FolderDataSourceSerializable()
        { }
    }
}
