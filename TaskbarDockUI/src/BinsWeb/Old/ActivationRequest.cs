/*
 * Plain mutable data holder for an activation request: a trial flag, a product number, a serial
 * string, several machine-describing strings and a timestamp, each kept in a backing field behind
 * a get/set property.
 */
using System;

namespace BinsWeb.Old
{
    public class ActivationRequest
    {
        private bool _IsTrial = false;
        public bool IsTrial { get { return _IsTrial; } set { _IsTrial = value; } }
        
        private int _ProductID = 0;
        public int ProductID { get { return _ProductID; } set { _ProductID = value; } }
        
        /// <summary>
        /// String fields start as "" rather than null, so callers can compare or concatenate them
        /// without a null check.
        /// </summary>
        private string _SerialNum = "";
        public string SerialNum { get { return _SerialNum; } set { _SerialNum = value; } }

        private string _CPUSID = "";
        public string CPUSID { get { return _CPUSID; } set { _CPUSID = value; } }

        private string _CPUName = "";
        public string CPUName { get { return _CPUName; } set { _CPUName = value; } }

        private string _CPUUser = "";
        public string CPUUser { get { return _CPUUser; } set { _CPUUser = value; } }

        private DateTime _CPUDate = DateTime.MinValue;
        public DateTime CPUDate { get { return _CPUDate; } set { _CPUDate = value; } }

        private string _IP = "";
        public string IP { get { return _IP; } set { _IP = value; } }
    }
}
