/*
 * Mutable data holder for an activation result. It carries the request's product, serial and
 * machine fields and adds a result code, a start/end date pair and an unsigned extra value. A
 * constructor taking an ActivationErrorTypes value turns it into the numeric result code, so an
 * error response can be built in one step.
 */
using System;

namespace BinsWeb.Old
{
    public class ActivationResponse
    {
        private bool _IsTrial = false;
        public bool IsTrial { get { return _IsTrial; } set { _IsTrial = value; } }
        
        /// <summary>
        /// ResultCode starts at -1, and the parameterless constructor sets -1 again; the other
        /// constructor replaces it with the error enum's integer value.
        /// </summary>
        private int _ResultCode = -1;
        public int ResultCode { get { return _ResultCode; } set { _ResultCode = value; } }
        
        /// <summary>
        /// With DateStart at MinValue and DateEnd at MaxValue, an unfilled response spans the whole
        /// representable date range.
        /// </summary>
        private DateTime _DateStart = DateTime.MinValue;
        public DateTime DateStart { get { return _DateStart; } set { _DateStart = value; } }
        
        private DateTime _DateEnd = DateTime.MaxValue;
        public DateTime DateEnd { get { return _DateEnd; } set { _DateEnd = value; } }
        
        private int _ProductID = 0;
        public int ProductID { get { return _ProductID; } set { _ProductID = value; } }
        
        private string _SerialNum = "";
        public string SerialNum { get { return _SerialNum; } set { _SerialNum = value; } }

        private string _CPUSID = "";
        public string CPUSID { get { return _CPUSID; } set { _CPUSID = value; } }

        private string _CPUName = "";
        public string CPUName { get { return _CPUName; } set { _CPUName = value; } }

        private string _CPUUser = "";
        public string CPUUser { get { return _CPUUser; } set { _CPUUser = value; } }

        private string _IP = "";
        public string IP { get { return _IP; } set { _IP = value; } }

        private UInt32 _ExtraData = 0;
        public UInt32 ExtraData { get { return _ExtraData; } set { _ExtraData = value; } }

        public ActivationResponse()
        {
            _ResultCode = -1;
        }

        public ActivationResponse(TaskbarDockUI.Services.Activation.SerialNumberEntry.ActivationErrorTypes ErrorCode)
        {
            _ResultCode = (int)ErrorCode;
        }
    }
}
